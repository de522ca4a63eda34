/*
 * Handles device activation, password recovery and re-evaluation of the direct plan for a live
 * session. Both activation paths share the Busy flag and State. If no DeviceState exists yet, a
 * key pair is fetched with generate_key and saved before the activate call sends its public key.
 * DirectRecheck builds a fresh plan and compares it with SentDirect. It then either pushes a
 * refresh through the local direct_refresh op or returns true to signal a reconnect, throttled by
 * recheckKey and recheckAt. NetworkAdded waits for other work to finish, then runs one reconnect.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Priredor {
    public sealed partial class Connection {
        // Reconnects only when re-evaluating the proxy gives a different plan than was sent.
        public async Task<bool> DirectRecheck() {
            // Any operation in flight, no session, no token, or no connection yet rules out a
            // recheck; rechecking stops overlapping calls.
            if (rechecking || DirectOld || Session == null || Busy || Reconnecting || Connecting || ConnectedAt == null || State == null || string.IsNullOrEmpty(State.Token)) return false;
            rechecking = true;
            try {
                // A failed status refresh aborts quietly, and Session, Busy and Reconnecting are
                // checked again because they can change during the await.
                try { await Status(); } catch { return false; } if (Session == null || Busy || Reconnecting) return false;
                var seen = DirectConnect.Status(LatestLocal);
                var pac = await ProxyVerdictForDirect(true);
                string[] routed = await Task.Run(UsableApps);
                DirectProbe probe = null;
                // The plan is built off the calling thread, and probe is shared by ref across
                // every Usable call in one build.
                DirectConnect.Plan now = await Task.Run(() => DirectConnect.Build(Prefs, DirectRemote, pac, routed, p => Usable(p, ref probe)));
                // None ends here, and a successful Refresh also ends here. A Refresh answered with
                // reconnect_required, and any other step, fall through to the reconnect check
                // below.
                switch (DirectConnect.Recheck(SentDirect, pac, now.Corp, seen.Held, out var refreshed)) {
                    case DirectConnect.RecheckStep.None: return false;
                    case DirectConnect.RecheckStep.Refresh:
                        if (Session == null || Busy || Reconnecting) return false;
                        var res = await Local(new Dictionary<string, object> { ["op"] = "direct_refresh", ["session_id"] = Session, ["direct"] = refreshed });
                        // SentDirect changes only on an ok reply, so the next comparison starts
                        // from what the local side accepted.
                        if (B(res, "ok")) { SentDirect = refreshed; Log.Append("direct", "refreshed corp=" + (refreshed.TryGetValue("corp", out var corp) && corp is bool b && b) + " held=" + seen.Held); return false; }
                        Log.Append("direct", "refresh " + (S(res, "error") ?? "failed"));
                        if (S(res, "error") != "reconnect_required") return false;
                        break;
                }
                // Sorting makes the key independent of order, and null deny entries become
                // "<DIRECT>". For example, Block {b,a} and Deny {null} give "a,b|<DIRECT>".
                string block = string.Join(",", pac.Block.OrderBy(x => x, StringComparer.Ordinal));
                string found = block + "|" + string.Join(",", pac.Deny.Select(x => x ?? "<DIRECT>").OrderBy(x => x, StringComparer.Ordinal));
                // The same proxy verdict within 10 minutes of the last reconnect request returns
                // false, so an unchanged verdict cannot trigger reconnects again and again.
                if (found == recheckKey && DateTime.UtcNow - recheckAt < TimeSpan.FromMinutes(10)) return false;
                recheckKey = found; recheckAt = DateTime.UtcNow;
                Log.Append("direct", "proxy settings changed: reconnect block=" + pac.Block.Count + " deny=" + pac.Deny.Count);
                return true;
            } catch (Exception ex) { Log.Append("direct", "recheck failed " + ex.GetType().Name); return false; } finally { rechecking = false; }
        }

        private async Task<bool> NetworkAdded(string reason) {
            // Polls up to 100 times at 100 ms, about 10 seconds, and the next check gives up if
            // work is still running.
            for (int i = 0; i < 100 && (Busy || Reconnecting); i++) await Task.Delay(100);
            if (Session == null || Busy || Reconnecting || State == null || string.IsNullOrEmpty(State.Token)) return false;
            // Busy is held across the reconnect so other entry points back off, and it is released
            // in finally even if ReconnectOnce throws.
            Busy = true; Exception error;
            try { ReconnectReason = reason; Log.Append("direct", "applied now " + reason); error = await ReconnectOnce(1, false); }
            finally { Busy = false; }
            // ReconnectOnce reports failure as a returned exception rather than throwing it, so it
            // is logged by name here.
            if (error != null) Log.Append("direct", "apply failed " + (error is ServerError ? ((ServerError)error).Name : error.GetType().Name));
            return error == null;
        }

        public async Task GenerateAndActivate(string code) {
            if (Busy) return;
            if (string.IsNullOrWhiteSpace(code)) { Show(null, "请填写你的激活码。"); return; }
            Busy = true; Show(null, null);
            try {
                // The key pair is generated once and saved before activation, so a failed activate
                // reuses it on the next try.
                if (State == null) {
                    var g = await Api(new { op = "generate_key" }, false);
                    var ds = new DeviceState { PrivateKey = S(g, "private_key"), PublicKey = S(g, "public_key") };
                    storage.Save(ds);
                    State = ds;
                }
                var r = await Api(new { op = "activate", activation_code = code.Trim(), public_key = State.PublicKey, platform = "Windows" }, false);
                // SaveCredentials gets storage.Save so the updated state is persisted as well as
                // assigned.
                State = DeviceState.SaveCredentials(State, r, storage.Save);
                Show("设备已激活", "选择加速范围和线路，点击一键连接。");
            } catch (ServerError se) { ShowError(se.Name); }
            catch { Show(null, "开通结果未确认，请点「提交工单」核对。"); }
            finally { Busy = false; Show(null, null); }
        }

        public async Task<bool> ForgotPassword(string email) {
            // Normalizing comes before validation, so the server gets the same form that was
            // checked.
            email = AccountPolicy.NormalizeEmail(email);
            if (!AccountPolicy.ValidEmail(email)) { Show(null, "请填写有效邮箱。"); return false; }
            try {
                await Api(new { op = "forgot_password", email = email }, false);
                return true;
            } catch (ServerError se) { ShowError(se.Name); return false; } catch { Show(null, "发送没有完成，请稍后再试。"); return false; }
        }

        public async Task<bool> ResetPassword(string email, string code, string password) {
            email = AccountPolicy.NormalizeEmail(email);
            code = (code ?? "").Trim();
            // The code must be exactly six characters after trimming.
            if (!AccountPolicy.ValidEmail(email) || code.Length != 6) { Show(null, "请填写邮箱和邮件里的 6 位验证码。"); return false; }
            if (!AccountPolicy.ValidPassword(password)) { Show(null, "新密码至少 8 位，字母、数字、符号都可以。"); return false; }
            try {
                await Api(new { op = "reset_password", email = email, code = code, new_password = password }, false);
                return true;
            } catch (ServerError se) { ShowError(se.Name); return false; } catch { Show(null, "重设没有完成，请稍后再试。"); return false; }
        }

        public async Task<string> ActivateWithPassword(string email, string password) {
            if (Busy) return null;
            email = AccountPolicy.NormalizeEmail(email);
            if (!AccountPolicy.ValidEmail(email)) { Show(null, "请填写有效邮箱。"); return null; }
            if (!AccountPolicy.ValidPassword(password)) { Show(null, "密码至少 8 位，字母、数字、符号都可以。"); return null; }
            Busy = true;
            try {
                // Same key setup as in GenerateAndActivate.
                if (State == null) { var g = await Api(new { op = "generate_key" }, false); var ds = new DeviceState { PrivateKey = S(g, "private_key"), PublicKey = S(g, "public_key") }; storage.Save(ds); State = ds; }
                var r = await Api(new { op = "activate_with_password", email = email, password = password, public_key = State.PublicKey, platform = "Windows" }, false);
                State = DeviceState.SaveCredentials(State, r, storage.Save);
                // license_note is returned only when it is a string. Every failure also returns
                // null, so null alone does not mean activation failed.
                var note = r.TryGetValue("license_note", out var n) ? n as string : null;
                Show("设备已激活", "选择加速范围和线路，点击一键连接。");
                return note;
            } catch (ServerError se) { ShowError(se.Name); return null; } catch { Show(null, "开通结果未确认，请点「提交工单」核对。"); return null; } finally { Busy = false; Show(null, null); }
        }
    }
}
