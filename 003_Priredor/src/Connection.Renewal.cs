using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor {
public sealed partial class Connection {
    /// <summary>
    /// Runs one lease renewal and sorts its outcome. Returns true only when the caller should renew
    /// again soon (held, tunnel still carries, retry allowed, or just woke); false on success,
    /// skip, quiet reconnect, offline wait or fault.
    /// </summary>
    async Task<bool> Verify() {
        // Skips without touching Busy or RetryIn, so a skipped call leaves the previous retry
        // delay in place.
        if (Reconnecting || Asleep || Busy || Session == null || State == null || string.IsNullOrEmpty(State.Token))
            return false;
        Busy = true; BackgroundBusy = true; string step = "renew_api";
        // Default delay for the next attempt; only the tunnel-still-carries and hold paths below
        // change it.
        RetryIn = 5;
        try {
            Dictionary<string, object> renewed = await Api(new { action = "renew_lease", token = State.Token }, false);
            string expiresAt = S(renewed, "expires_at");
            if (expiresAt == null) throw new ServerError("renew_unconfirmed", null);
            // step records how far the renewal got, and the catch block decides by it: only
            // "renew_api" failures can be verdicts of an unreachable plane.
            step = "renew_local";
            Dictionary<string, object> local = await Local(new { op = "renew", session_id = Session, expires_at = expiresAt });
            if (!B(local, "ok")) throw new ServerError(S(local, "error") ?? "renew_rejected", null);
            step = "renew_status";
            Dictionary<string, object> localStatus = await Status();
            if (!IsConnected(localStatus)) throw new VerificationError("not_connected");
            bool healthy = Flap.Healthy(DateTime.UtcNow);
            // The connected line is shown only when the flap breaker is healthy or the screen
            // still shows the waiting-for-network text, so a held warning is not overwritten by a
            // single good renewal.
            if (healthy || WaitingForNetwork || Summary == "等待网络…")
                Show("已连接 · " + LineTitle(Prefs.Line), "");
            // Success clears every failure marker, so the next failure starts counting from one.
            RenewFailures = 0;
            WokeUp = false;
            WaitingForNetwork = false;
            offlineSince = null;
            HealthyLocal = localStatus;
            SendInterruptions();
            if (ListsNewer(renewed)) {
                // The plane tells us a new list exists; fetch it now, not at the next probe.
                Log.Append("nodes", "newer list announced: fetching now");
                _ = LoadNodes(true);
            }
            // Compares with the later of the last attempt and the last fetch, so a failing fetch
            // is not retried on every renewal but again only after 30 minutes.
            if ((DateTime.UtcNow - (nodesTried > nodesFetched ? nodesTried : nodesFetched)).TotalMinutes
                >= 30) {
                // Stamped before the fetch starts, because the fetch is not awaited.
                nodesTried = DateTime.UtcNow;
                _ = NodesThenLines();                 // both lists, not nodes alone
            }
            LinesAfterRenewal(renewed);
            // Stamped before the request, so a failing config read waits five minutes like a good
            // one.
            if ((DateTime.UtcNow - credentialsChecked).TotalMinutes >= 5) {
                credentialsChecked = DateTime.UtcNow;
                try {
                    // Quiet if it fails: a transient network error must not surface as a renewal error.
                    Dictionary<string, object> fresh = await Api(new { action = "config", token = State.Token }, false);
                    if (TransportCredentialsChanged(SessionSettings, fresh)) {
                        Log.Append("renew", "transport credentials changed on the server: reconnecting with the new ones");
                        ReconnectReason = "credentials_changed";
                        forceFreshConnect = true;
                        _ = ReconnectSoon();
                    }
                } catch {}
            }
            // Success also returns false: the caller needs no early renewal.
            return false;
        } catch (Exception ex) {
            ServerError se = ex as ServerError;
            string detail = step == "renew_api" && se != null && !string.IsNullOrEmpty(se.Detail)
                ? " detail=" + se.Detail : "";
            string error = se != null ? se.Name : null;
            string before = Stable.FailureCode(ex, step == "renew_api");
            // verdict is true for an API-step failure that carried no server verdict, or whose
            // failure code is one of Stable's unreachable codes.
            bool verdict = step == "renew_api" && (error == null
                || Array.IndexOf(Stable.ApiUnreachable, before) >= 0);
            // Asleep, nobody asked us anything: the request we never made is nobody's failure.
            if (Asleep) { Log.Append(step, before + " while going to sleep: not counted"); return false; }
            // The breaker says this failure needs no alarm: reconnect on the same line and do
            // not count it. The rule is Stable's.
            string quiet = error != null ? Stable.QuietReconnectReason(error, WokeUp) : null;
            if (quiet != null) {
                LastRenewError = step + " " + before;
                ReconnectReason = quiet;
                QuietReconnect = true;
                forceFreshConnect = true;
                ExitVerified = false;
                Log.Append(step, before + " reconnecting quietly on the same line reason=" + quiet);
                Show("正在重新连接" + LineTitle(Prefs.Line), Stable.QuietReconnectDetail(WokeUp, 1));
                return false;
            }
            // Right after a wake, the network that came back is not the network the renewal went
            // out on: one failure then is the machine, not the line.
            if (verdict && Stable.JustWoke(WokeAt, DateTime.UtcNow)) {
                LastRenewError = step + " " + before + detail;
                Log.Append(step, before + detail + " not counted (just woke)");
                if (!Online()) ShowWaitingForNetwork();
                return true;
            }
            // The network is down, not the renewal: that is the machine failing, not the plane.
            if (!Online()) {
                // Keeps the first offline moment across failed renewals; any online failure resets
                // it.
                offlineSince = offlineSince ?? DateTime.UtcNow;
                // A short drop is not the line failing: give it a little longer before the count starts.
                if (RenewalPolicy.BelieveOffline(offlineSince.Value, DateTime.UtcNow)) {
                    LastRenewError = step + " " + ex.GetType().Name + " " + ex.Message + detail;
                    Log.Append(step, ex.GetType().Name + detail + " offline");
                    ShowWaitingForNetwork();
                    return false;
                }
                Log.Append(step, "offline for " + (int)(DateTime.UtcNow - offlineSince.Value).TotalSeconds +
                    "s by Windows: counted as a failure");
            } else offlineSince = null;
            // Counted only when neither sleep, a quiet reconnect, a fresh wake nor a believed
            // offline spell explains the failure.
            RenewFailures++;
            LastRenewError = step + " " + ex.GetType().Name + " " + ex.Message + detail;
            ReconnectReason = WokeUp ? "wake" : step;
            Log.Append(step, ex.GetType().Name + " " + ex.Message + detail + " failures=" + RenewFailures);
            // Renewal failed once; does the tunnel still carry? The worker answers from local
            // state, so an unreachable plane must not be mistaken for a dead tunnel. A failed
            // status read means unknown, and RenewalPolicy then takes its own path.
            Dictionary<string, object> still = null;
            // A throwing status read leaves still null, which the checks below read as unknown.
            try { still = await Status(); } catch {}
            if (Stable.TunnelStillCarries(still, ExitVerified, before, DateTime.UtcNow)) {
                RetryIn = Stable.TunnelKeepDelay(RenewFailures, RenewalPolicy.LeaseRemaining(still, DateTime.UtcNow));
                Log.Append(step, "tunnel still carries: renewing again in " + (int)RetryIn + " s");
                return true;
            }
            string planeVerdict = ex is ServerError ? ((ServerError)ex).Name : ex is VerificationError ? ex.Message : null;
            // Retrying also needs the worker to report "connecting" with protection active;
            // otherwise the code falls through to the hold and fault paths.
            if (RenewalPolicy.ShouldRetry(RenewFailures, RenewalPolicy.LeaseRemaining(still ?? LatestLocal, DateTime.UtcNow),
                step, planeVerdict) && S(still, "state") == "connecting" && B(still, "protection_active")) {
                return true;
            }
            // The tunnel is up but does not hold, and reconnecting on the same line is not
            // helping: stop reconnecting for now and tell the user why, so another accelerator
            // or proxy program can be closed.
            if (step == "renew_status" && planeVerdict == "not_connected" && !WokeUp
                && S(still, "state") == "connecting" && B(still, "protection_active")
                && Flap.Hold(DateTime.UtcNow)) {
                Log.Append(step, "tunnel not holding: no reconnect for now " + S(still, "probe_note")
                    + " transport=" + S(still, "transport") + " relayed=" + B(still, "relayed"));
                // The hold waits 30 s before the next attempt rather than the usual 5.
                RetryIn = 30;
                Show(null, "线路反复中断，重连没有改善。如果开着其他加速或代理软件，请先退出。蜂速过几分钟会自动再试。");
                return true;
            }
            if (step == "renew_status" && planeVerdict == "not_connected") {
                Log.Append(step, "tunnel not carrying: reconnecting on the same line now " + S(still, "probe_note")
                    + " transport=" + S(still, "transport") + " relayed=" + B(still, "relayed"));
            }
            // Some server verdicts end the session for the account rather than the line.
            if (Stable.RenewalEndsSession(ex is ServerError ? ((ServerError)ex).Name : null)) {
                // When ending the session for the account does not succeed, the failure is
                // reported as an ordinary fault.
                if (!await EndForAccount(ex)) Fault(ex);
            } else Fault(ex);
            return false;
        } finally {
            // Runs on every exit after the guard, including the early returns in the catch block,
            // so Busy never stays set.
            Busy = false; BackgroundBusy = false;
            Show(null, null);
        }
    }
}
}
