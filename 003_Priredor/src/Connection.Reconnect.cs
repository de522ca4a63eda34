/*
 * Reconnects a running connection in one of two ways. ReconnectOnce leases a new session from the
 * server, loads account settings and routing domains, and passes them with a direct-connect plan
 * to the local service. It then checks the exit and the local status. RenewInPlace extends the
 * current lease and keeps the tunnel up. Both write shared fields such as LastReconnectStep,
 * ReconnectReason, RenewFailures and HealthyLocal, and clear the reason and failure counters only
 * on success. InterruptionBatch sends recorded interruptions to the server through the owner's
 * Api.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Priredor
{
    public sealed partial class Connection
    {
        /// <summary>
        /// Returns null on success and the caught exception on failure, so the caller decides
        /// whether to retry. The local step feeds the failure log line, while LastReconnectStep
        /// uses its own labels.
        /// </summary>
        private async System.Threading.Tasks.Task<Exception> ReconnectOnce(int attempt, bool switching)
        {
            if (switching) Show("正在换到" + LineTitle(Prefs.Line), "断线保护一直开着，几秒后就好。");
            else Show("正在重新连接" + LineTitle(Prefs.Line), QuietReconnect ? Stable.QuietReconnectDetail(ReconnectReason == "wake", attempt) : RenewalPolicy.ReconnectDetail(attempt));
            var phase = System.Diagnostics.Stopwatch.StartNew();
            var step = "lease";
            LastReconnectStep = "connect";
            try
            {
                // The proxy verdict starts here without being awaited, so it runs alongside the
                // lease and settings calls until it is awaited before planning.
                var pacTask = ProxyVerdictForDirect(false);
                Dictionary<string, object> grant = null;
                // Only gateway_unavailable is retried. When f is 0 or 1 the error is swallowed and
                // the loop waits 3 seconds; at f = 2 it is rethrown. That allows at most three
                // Connect calls.
                for (int f = 0; ; f++)
                {
                    try
                    {
                        grant = await Connect(false, string.IsNullOrEmpty(ReconnectReason) ? "unknown" : ReconnectReason);
                        break;
                    }
                    catch (ServerError e) { if (e.Name != "gateway_unavailable" || f >= 2) throw; }
                    await System.Threading.Tasks.Task.Delay(3000);
                }
                Log.Append("reconnect", "attempt=" + attempt + " lease " + phase.ElapsedMilliseconds + "ms");
                // Pending interruptions are pushed only on a plain reconnect, not when switching
                // lines.
                if (!switching) await PushInterruptions();
                step = "config";
                LastReconnectStep = "settings";
                var settings = await AccountSettings(grant);
                // A changed exit aborts the reconnect with ai_apps_open unless the AI apps can be
                // closed silently first.
                if (ExitChanged(SessionSettings, settings) && !await CloseAIAppsSilently("线路出口 IP 变了")) throw new ServerError("ai_apps_open", null);
                var domains = await RoutingDomains(grant);
                step = "service";
                LastReconnectStep = "local";
                Log.Append("reconnect", "attempt=" + attempt + " settings " + phase.ElapsedMilliseconds + "ms");
                // Progress stays on screen until followCancel is cancelled in the finally block,
                // which runs even if LocalDirect throws.
                var followCancel = new System.Threading.CancellationTokenSource(); var progress = ShowConnectProgress(LineTitle(Prefs.Line), DateTime.UtcNow, followCancel);
                ConnectAttempts++;
                // UsableApps and PlanDirect run on the thread pool so they stay off the calling
                // context.
                var usableApps = await System.Threading.Tasks.Task.Run<string[]>(UsableApps);
                var pac = await pacTask;
                var plan = await System.Threading.Tasks.Task.Run<DirectConnect.Plan>(() => PlanDirect(usableApps, pac));
                Dictionary<string, object> r;
                try
                {
                    var fields = new Dictionary<string, object>
                    {
                        { "op", "reconnect" }, { "session_id", Session }, { "private_key", State.PrivateKey },
                        { "settings", settings },
                        { "routing", Prefs.RoutingRequest(usableApps, domains) }
                    };
                    // The reconnect request is wrapped first by WithDownlink, then by WithDirect
                    // with the plan.
                    r = await LocalDirect(WithDirect(WithDownlink(fields), plan));
                }
                finally { followCancel.Cancel(); }
                // A reply without ok becomes a ServerError named by its error field, or
                // service_reconnect_failed if that is absent.
                if (!B(r, "ok")) throw new ServerError(S(r, "error") ?? "service_reconnect_failed", null);
                step = "verify";
                LastReconnectStep = "verify";
                Log.Append("reconnect", "attempt=" + attempt + " service " + phase.ElapsedMilliseconds + "ms");
                // The gateway may still be waking after the service handshake,
                // so a transient verify failure gets one retry; a verification
                // mismatch fails at once.
                var confirmed = false;
                try { await VerifyExit(settings); confirmed = true; }
                catch (VerificationError) { throw; }
                catch { }
                // This is the single retry after a 2 second pause. A second failure of any kind
                // propagates to the outer catch.
                if (!confirmed)
                {
                    await System.Threading.Tasks.Task.Delay(2000);
                    await VerifyExit(settings);
                }
                LastReconnectStep = "status";
                var status = await Status();
                // A passing exit check is not enough; the local status must also report connected.
                if (!IsConnected(status)) throw new VerificationError("not_connected");
                // Settings are stored only after every check passes, so the next ExitChanged
                // compares against the last confirmed exit.
                SessionSettings = settings;
                HealthyLocal = status;
                RenewFailures = 0; WokeUp = false; WaitingForNetwork = false;
                Log.Append("reconnect", "ok attempt=" + attempt + " " + phase.ElapsedMilliseconds + "ms reason=" + ReconnectReason);
                ReconnectReason = "";
                // An earlier ConnectedAt is kept, so the connected time survives reconnects.
                if (ConnectedAt == null) ConnectedAt = DateTime.UtcNow;
                Show("已连接 · " + LineTitle(Prefs.Line), ClaudeGuardNote + DirectNote);
                // The guard note appears in one success message and is then cleared.
                ClaudeGuardNote = "";
                return null;
            }
            catch (Exception e) { Log.Append("reconnect", "attempt=" + attempt + " failed at " + step + " after " + phase.ElapsedMilliseconds + "ms"); return e; }
        }
        // Renews the lease without tearing the tunnel down. Any doubt
        // (service status, verifier, or an unconfirmed server expiry)
        // returns false and records why in inPlaceFailure.
        private async System.Threading.Tasks.Task<bool> RenewInPlace()
        {
            LastReconnectStep = "renew";
            inPlaceFailure = "";
            // With no session this returns false and leaves inPlaceFailure empty.
            if (SessionSettings == null || Session == null || State == null) return false;
            var reached = false;
            try
            {
                var outer = await Status();
                // Renewal needs state "connecting", active protection, a verified handshake and
                // lease time left; otherwise it reports not_connected.
                if (S(outer, "state") != "connecting" || !B(outer, "protection_active") || !B(outer, "handshake_verified") || RenewalPolicy.LeaseRemaining(outer, DateTime.UtcNow) <= 0)
                {
                    inPlaceFailure = "not_connected";
                    return false;
                }
                // The reached flag is true only around the server renewal call, so
                // Stable.FailureCode can tell whether an exception came from that call.
                reached = true;
                var r = await Api(new { op = "renew_lease", token = State.Token }, false);
                reached = false;
                var expires = S(r, "expires_at");
                if (expires == null) { inPlaceFailure = "renew_unconfirmed"; return false; }
                // The local service gets the server's new expiry; a missing expiry already stopped
                // the renewal as renew_unconfirmed.
                var local = await Local(new { op = "renew", session_id = Session, expires_at = expires });
                if (!B(local, "ok")) { inPlaceFailure = "renew_rejected"; return false; }
                // VerifyExit throws on failure, and the catch below turns that into a failure
                // code.
                await VerifyExit(SessionSettings);
                var status = await Status();
                if (!IsConnected(status)) { inPlaceFailure = "not_connected"; return false; }
                HealthyLocal = status;
                LinesAfterRenewal(r);
            }
            catch (Exception e)
            {
                inPlaceFailure = Stable.FailureCode(e, reached);
                Log.Append("reconnect", "renew in place: " + (e is ServerError ? ((ServerError)e).Name : e.GetType().Name));
                return false;
            }
            // Counters and the reason are reset only here, after every renewal step succeeded.
            RenewFailures = 0; WokeUp = false; WaitingForNetwork = false;
            Log.Append("reconnect", "ok tunnel kept reason=" + ReconnectReason);
            ReconnectReason = "";
            Show("已连接 · " + LineTitle(Prefs.Line), "");
            return true;
        }
        /// <summary>
        /// Holds the items sent, the token and protocol version used, and the Connection whose Api
        /// carries the request.
        /// </summary>
        private sealed class InterruptionBatch
        {
            public List<Interruption> sent;
            public string token; public string version;
            public Connection owner;

            /// <summary>
            /// The level is passed to each item's Wire to build the items list.
            /// </summary>
            public async System.Threading.Tasks.Task Send(int level)
            {
                await owner.Api(new
                {
                    op = "interruptions",
                    token = token,
                    protocol = version,
                    platform = "windows",
                    items = sent.Select(i => i.Wire(level)).ToList()
                }, false);
            }
        }
    }
}
