/*
 * Signs this device in by redeeming a one-time ticket, keeps the account status current, confirms
 * an account before connecting, and disconnects. SignInWithTicket checks the ticket and that
 * nothing is busy or connected, then sends the ticket and the device public key to the server. On
 * success it saves the returned credentials, clears cached account and line data, and reloads both
 * through Refresh and LoadLines. SignInWithTicket and EnsureAccount both check and set Busy, so a
 * call made while the other holds it returns early.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Priredor {
    public sealed partial class Connection {

        // Redeems a one-time ticket with this device's public key and keeps the
        // credentials the server hands back. Only allowed while nothing is connected.
        public async Task<TicketReply> SignInWithTicket(string ticket) {
            // Cleared on every call so an earlier failure does not linger; only the catch blocks
            // set it again.
            AuthUnreachable = false;
            if (!WebLink.IsTicket(ticket)) return TicketReply.Failed("invalid_request");
            // This returns before Busy is set, so the finally block does not run and Busy keeps
            // its current value.
            if (Busy || FxisvWaiting) return TicketReply.Failed("busy");
            Busy = true; Show(null, null);
            try {
                Dictionary<string, object> s = await Status();
                // A return here is inside the try, so the finally block still clears Busy.
                if (Session != null || Connecting || Reconnecting || !IdleForTicket(s)) return TicketReply.Failed("busy");
                DeviceState keys = await DeviceKeysForSignIn();
                string device = keys.PublicKey;
                Dictionary<string, object> r = await Api(new {
                    action = "ticket_redeem", ticket = ticket,
                    device_public_key = device, platform = "Windows",
                }, false);
                TicketReply reply = TicketReply.Parse(r);
                // Any status other than "done" is returned as parsed, and nothing is saved.
                if (reply.Status != "done") return reply;
                DeviceState haveKeys = keys;
                Dictionary<string, object> creds = new Dictionary<string, object>();
                creds.Add("token", reply.Token);
                creds.Add("customer_id", reply.CustomerID);
                creds.Add("device_id", reply.DeviceID);
                // The lambda sets LocalSessionID to null on the state it is given.
                DeviceState next = DeviceState.SaveCredentials(haveKeys, creds, (Action<DeviceState>)(c => c.LocalSessionID = null));
                storage.Save(next);
                // Data cached under the previous credentials is dropped. Lines go back to the
                // built-in list until LoadLines fills them.
                State = next; Account = null; Mobile = null; MobileError = null;
                Lines = ServerLines.Builtin(); LinesListed = false; LinesV = null; Revoked = false;
                Log.Append("link", "signed in by link" + (reply.Registered ? " (new account)" : ""));
                Detail = "";
                await Refresh();
                string em = AccountPolicy.Text(Account, "email");
                if (!String.IsNullOrEmpty(em)) {
                    // The per-email copy is best effort. A failure is swallowed so the sign-in
                    // still succeeds.
                    try { storage.ForEmail(em).Save(State); } catch { }
                }
                await LoadLines(true);
                return reply;
            }
            catch (ServerError e) {
                // Only these two error names count as unreachable. Any other server error leaves
                // the false set at the start.
                AuthUnreachable = e.Name == "service_unavailable" || e.Name == "gateway_unavailable";
                Log.Append("link", "redeem failed " + e.Name);
                return TicketReply.Failed(e.Name);
            }
            catch (Exception e) {
                // Any error that is not a ServerError counts as unreachable, and the reply carries
                // no reason.
                AuthUnreachable = true;
                Log.Append("link", "redeem failed " + e.GetType().Name);
                return TicketReply.Failed(null);
            }
            finally { Busy = false; Show(null, null); }
        }

        public async Task Refresh(bool quiet = false) {
            // Without a token there is nothing to query, so LastRefresh is not updated.
            if (State == null || String.IsNullOrEmpty(State.Token)) { Show(null, "请先激活当前设备。"); return; }
            LastRefresh = DateTime.UtcNow;
            try {
                Dictionary<string, object> r = await Api(new { action = "status", token = State.Token }, quiet);
                Account = r; Revoked = false;
                Show(AccountPolicy.Title(r), null);
            }
            catch (ServerError e) {
                Revoked = e.Name == "unauthorized";
                // Quiet mode hides errors, but an "unauthorized" revocation is shown even when
                // quiet.
                if (quiet && !Revoked) Show(null, null); else ShowError(e.Name);
            }
            catch {
                if (quiet) Show(null, null);
                else Show(null, "状态暂时无法确认，请稍后刷新。");
            }
        }

        public async Task<bool> EnsureAccount() {
            if (Account != null) return true;
            if (Busy || State == null || String.IsNullOrEmpty(State.Token)) return false;
            Busy = true; Show("正在确认账号", "");
            try {
                await Refresh();
                await LoadLines(true);
            } finally { Busy = false; }
            // Refresh shows its failures instead of throwing, so success is judged by whether
            // Account was set.
            if (Account == null) Log.Append("account", "refresh failed before connect");
            return Account != null;
        }

        // Releases the local session first, then hands the server slot back in the background.
        public async Task DisconnectAsync() {
            if (Session == null) { await RestoreRegion(); return; }
            // The Local call may clear Session. The region is restored only if it did.
            try { await Local(new { action = "disconnect", token = Session }); } catch { }
            if (Session == null) await RestoreRegion();
            if (State != null && !String.IsNullOrEmpty(State.Token)) {
                // Capture by value: State may be cleared/replaced before this fire-and-forget call runs.
                var token = State.Token;
                var device = State.DeviceID;
                // This is not awaited, and errors are ignored. The task is kept in
                // pendingDisconnect.
                pendingDisconnect = Task.Run(async () => {
                    try { await Api(new { action = "disconnect", token = token, device_id = device }, false); } catch { }
                });
            }
        }
    }
}
