/*
 * Keeps an established session alive and clears leftover connection state. Repair checks status
 * and, if a session remains, asks the server (best effort) and then the local service to
 * disconnect, and reports success only if the local reply confirms it. RenewalJob renews the lease
 * with the server, hands the new expiry to the local service and checks status. On success it
 * resets failure tracking and may refresh node lists or credentials. On failure it uses the
 * failing step to choose between a quiet reconnect, waiting for network, holding the local lease,
 * retrying, or faulting. Both methods share the Busy flag to keep runs from overlapping, and both
 * clear it in finally.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Priredor {
    public sealed partial class Connection {
        public async Task<bool> Repair() {
            // A call that arrives while another operation holds Busy counts as success, not
            // failure, so callers do not report an error.
            if (Busy) return true;
            Busy = true; Show(null, null);
            try {
                await Status();
                if (Session != null) {
                    if (State != null && !String.IsNullOrEmpty(State.Token)) {
                        // The server disconnect is best effort, and its exceptions are swallowed
                        // so the local cleanup below always runs.
                        try { await Api(new { action = "disconnect", token = State.Token, device_id = State.DeviceID }, false); } catch { }
                    }
                    var disconnected = await Local(new { action = "disconnect", session_id = Session });
                    // Success needs three things: an ok reply, Session now null, and protection no
                    // longer active. Any other result throws into the catch, which reports the
                    // repair as unconfirmed and returns false.
                    if (!B(disconnected, "ok") || Session != null || B(disconnected, "protection_active")) throw new VerificationError("repair_unconfirmed");
                    ExitVerified = false; Show("网络已修复", "蜂速的连接和断线保护已恢复。");
                } else {
                    ExitVerified = false; Show("准备连接", "未发现蜂速残留的连接或保护规则，网络由系统正常管理。");
                }
                await RestoreRegion(); return true;
            } catch { Show("修复未完成", "蜂速服务没有响应，网络保护状态未确认。"); return false; }
            finally { Busy = false; Show(null, null); }
        }
        /// <summary>
        /// Returns true only on failure paths that keep the session for another attempt. Success,
        /// and every path that hands off to a reconnect, wait or fault, returns false.
        /// </summary>
        internal async Task<bool> RenewalJob() {
            if (Reconnecting) return false;
            if (Asleep) return false;
            if (Busy || Session == null || State == null || String.IsNullOrEmpty(State.Token)) return false;
            // step records which stage was reached so the catch can classify the failure. RetryIn
            // starts at 5 and is changed only by some failure paths.
            Busy = true; BackgroundBusy = true; string step = "renew_api"; RetryIn = 5;
            try {
                var renewed = await Api(new { action = "renew_lease", token = State.Token }, false);
                string expiry = S(renewed, "expires_at");
                // A reply without expires_at cannot be passed to the local service, so it is
                // treated as a server failure at the renew_api step.
                if (expiry == null) throw new ServerError("renew_unconfirmed", null);
                step = "renew_local";
                var local = await Local(new { action = "renew", session_id = Session, expires_at = expiry });
                if (!B(local, "ok")) throw new ServerError(S(local, "error") ?? "renew_rejected", null);
                step = "renew_status";
                var health = await Status();
                if (!IsConnected(health)) throw new VerificationError("not_connected");
                bool settled = Flap.Healthy(DateTime.UtcNow);
                // The connected summary is rewritten only when the flap tracker reports healthy or
                // the screen was waiting for network. This keeps any other current message in
                // place.
                if (settled || WaitingForNetwork || Summary == "等待网络…") Show("已连接 · " + LineTitle(Prefs.Line), "");
                if (LeaseHeldSince.HasValue) { Log.Append("renew", "server renewed again: local lease hold ended after " + (int)(DateTime.UtcNow - LeaseHeldSince.Value).TotalSeconds + " s"); LeaseHeldSince = null; }
                RenewFailures = 0; WokeUp = false; WaitingForNetwork = false; offlineSince = null;
                HealthyLocal = health; SendInterruptions();
                if (ListsNewer(renewed)) { Log.Append("nodes", "newer list announced: fetching now"); _ = LoadNodes(true); }
                // Uses whichever is later, the last attempt or the last fetch. nodesTried is
                // stamped before the fire-and-forget load, so a failing fetch is retried after 30
                // minutes rather than on every renewal.
                DateTime last = nodesTried > nodesFetched ? nodesTried : nodesFetched;
                if ((DateTime.UtcNow - last).TotalMinutes >= 30) { nodesTried = DateTime.UtcNow; var _ = NodesThenLines(); }
                LinesAfterRenewal(renewed);
                if ((DateTime.UtcNow - credentialsChecked).TotalMinutes >= 5) {
                    // Stamped before the call, so a failed config request also waits five minutes
                    // before it is tried again.
                    credentialsChecked = DateTime.UtcNow;
                    try {
                        var config = await Api(new { action = "config", token = State.Token }, false);
                        if (TransportCredentialsChanged(SessionSettings, config)) {
                            Log.Append("renew", "transport credentials changed on the server: reconnecting with the new ones");
                            ReconnectReason = "credentials_changed"; forceFreshConnect = true; _ = ReconnectSoon();
                        }
                    } catch { }
                }
                return false;
            }
            catch (Exception e) {
                var serverFault = e as ServerError;
                // Server detail is attached only for server errors raised while calling the renew
                // API.
                string detail = step == "renew_api" && serverFault != null && !String.IsNullOrEmpty(serverFault.Detail) ? " detail=" + serverFault.Detail : "";
                string reason = serverFault != null ? serverFault.Name : null;
                string renewError = Stable.FailureCode(e, step == "renew_api");
                // trusted is true for an API-step failure that has no server error name, or whose
                // failure code is in ApiUnreachable.
                bool trusted = step == "renew_api" && (reason == null || Array.IndexOf(Stable.ApiUnreachable, renewError) >= 0);
                // Asleep is checked again because sleep may have started during one of the awaits
                // above.
                if (Asleep) { Log.Append(step, renewError + " while going to sleep: not counted"); return false; }
                string quiet = reason != null ? Stable.QuietReconnectReason(reason, WokeUp) : null;
                if (quiet != null) { LastRenewError = step + " " + renewError; ReconnectReason = quiet; QuietReconnect = true; forceFreshConnect = true; ExitVerified = false; Log.Append(step, renewError + " reconnecting quietly on the same line reason=" + quiet); Show("正在重新连接" + LineTitle(Prefs.Line), Stable.QuietReconnectDetail(WokeUp, 1)); return false; }
                if (trusted && Stable.JustWoke(WokeAt, DateTime.UtcNow)) { LastRenewError = step + " " + renewError + detail; Log.Append(step, renewError + detail + " not counted (just woke)"); if (!Online()) ShowWaitingForNetwork(); return true; }
                if (!Online()) {
                    // offlineSince marks the first failure seen while Windows reports offline.
                    // Until BelieveOffline accepts that duration, offline failures are still
                    // counted.
                    if (offlineSince == null) offlineSince = DateTime.UtcNow;
                    if (RenewalPolicy.BelieveOffline(offlineSince.Value, DateTime.UtcNow)) {
                        LastRenewError = step + " " + e.GetType().Name + " " + e.Message + detail;
                        Log.Append(step, e.GetType().Name + detail + " offline");
                        ShowWaitingForNetwork();
                        return false;
                    }
                    Log.Append(step, "offline for " + (int)(DateTime.UtcNow - offlineSince.Value).TotalSeconds + "s by Windows: counted as a failure");
                } else offlineSince = null;
                RenewFailures++;
                LastRenewError = step + " " + e.GetType().Name + " " + e.Message + detail;
                ReconnectReason = WokeUp ? "wake" : step;
                Log.Append(step, e.GetType().Name + " " + e.Message + detail + " failures=" + RenewFailures);
                // A failing status query leaves state null. HoldLeaseIfDue may replace it with the
                // reply from an extended local lease.
                Dictionary<string, object> state = null;
                try { state = await Status(); } catch { }
                state = await HoldLeaseIfDue(state, step, renewError);
                // If the tunnel still carries traffic, the session is kept and the retry delay
                // comes from the failure count and the lease time remaining.
                if (Stable.TunnelStillCarries(state, ExitVerified, renewError, DateTime.UtcNow)) {
                    RetryIn = Stable.TunnelKeepDelay(RenewFailures, RenewalPolicy.LeaseRemaining(state, DateTime.UtcNow));
                    Log.Append(step, "tunnel still carries: renewing again in " + (int)RetryIn + " s");
                    return true;
                }
                string status = e is ServerError ? ((ServerError)e).Name : e is VerificationError ? e.Message : null;
                // When state is null, LatestLocal supplies the lease time.
                if (RenewalPolicy.ShouldRetry(RenewFailures, RenewalPolicy.LeaseRemaining(state ?? LatestLocal, DateTime.UtcNow), step, status) && S(state, "state") == "connecting" && B(state, "protection_active")) return true;
                // When the flap tracker calls for a hold, the tunnel is left as it is and checked
                // again in 30 s instead of reconnecting.
                if (step == "renew_status" && status == "not_connected" && !WokeUp && S(state, "state") == "connecting" && B(state, "protection_active") && Flap.Hold(DateTime.UtcNow)) {
                    Log.Append(step, "tunnel not holding: no reconnect for now " + S(state, "probe_note") + " transport=" + S(state, "transport") + " relayed=" + B(state, "relayed"));
                    RetryIn = 30;
                    Show(null, "线路反复中断，重连没有改善。如果开着其他加速或代理软件，请先退出。蜂速过几分钟会自动再试。");
                    return true;
                }
                if (step == "renew_status" && status == "not_connected") {
                    Log.Append(step, "tunnel not carrying: reconnecting on the same line now " + S(state, "probe_note") + " transport=" + S(state, "transport") + " relayed=" + B(state, "relayed"));
                }
                // If EndForAccount handles the error, the method returns without calling Fault.
                if (Stable.RenewalEndsSession(e is ServerError ? ((ServerError)e).Name : null)) { if (await EndForAccount(e)) return false; }
                Fault(e);
                return false;
            }
            finally { Busy = false; BackgroundBusy = false; Show(null, null); }
        }
        /// <summary>
        /// Extends the local lease only when Stable.LeaseHoldDue allows it. LeaseHeldSince is set
        /// once at the start of a hold and cleared by a successful server renewal. Returns the
        /// local reply when it is ok, otherwise the health passed in.
        /// </summary>
        async Task<Dictionary<string, object>> HoldLeaseIfDue(Dictionary<string, object> health, string step, string code) {
            if (Session == null || !Stable.LeaseHoldDue(health, ExitVerified, code, LeaseHeldSince, DateTime.UtcNow)) return health;
            if (!LeaseHeldSince.HasValue) LeaseHeldSince = DateTime.UtcNow;
            try {
                var held = await Local(new { action = "renew", session_id = Session, expires_at = Stable.LeaseHoldExpiry(DateTime.UtcNow) });
                if (B(held, "ok")) { LatestLocal = held; Log.Append(step, code + ": server not renewing, tunnel verified: local lease kept " + 90 + " s (held " + (int)(DateTime.UtcNow - LeaseHeldSince.Value).TotalSeconds + " s)"); return held; }
                Log.Append(step, code + ": local lease hold refused " + (S(held, "error") ?? ""));
            } catch (Exception e) { Log.Append(step, code + ": local lease hold failed " + e.GetType().Name); }
            return health;
        }
    }
}
