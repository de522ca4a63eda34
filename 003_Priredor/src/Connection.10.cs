/*
 * Connect works as a toggle. When the local service reports a session, it disconnects and restores
 * the network. Otherwise it checks activation and the chosen line, obtains a server grant, applies
 * the settings locally and verifies the exit before marking the connection up. Busy blocks
 * overlapping runs, and the outer finally always clears Busy, Connecting and CancelRequested. On
 * failure it either keeps protection up and leaves reconnection pending (when
 * RenewalPolicy.HoldFailedConnect agrees), or tears down the local and server sessions and records
 * at which ConnectStep it failed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Priredor {
    public sealed partial class Connection {
        async Task Connect() {
            Flap.Reset();
            // retryTry is consumed once per call. Any call not flagged as a retry ends an
            // outstanding connect-retry sequence.
            var attempt = retryTry;
            retryTry = false;
            if (!attempt) EndConnectRetry(true);
            // A click while reconnecting with a live session becomes a disconnect request. If no
            // run is Busy, control falls through to the disconnect branch below because Session is
            // set.
            if (Reconnecting && Session != null) {
                DisconnectRequested = true;
                Nudge();
                if (Busy) { Show("正在断开并恢复网络…", "本次重连结束后立即断开。"); return; }
            }
            if (Busy) return;
            Busy = true;
            Show(null, null);
            // proofObtained becomes true once the server grants the connection, and later decides
            // whether a server-side disconnect is sent on failure.
            var proofObtained = false; Exception failure = null;
            try {
            try {
                await Status();
                if (Session != null) {
                    var off = await Local(new { op = "disconnect", token = Session });
                    if (State != null && !String.IsNullOrEmpty(State.Token)) {
                        string token = State.Token, device = State.DeviceID;
                        // Token and device are copied into locals first, so the background request
                        // is unaffected by later changes to State. Its errors are swallowed and it
                        // is stored, not awaited.
                        pendingDisconnect = Task.Run(async () => {
                            try { await Post(new Fields{{"op", "disconnect"}, {"token", token}, {"device", device}}); } catch { }
                        });
                    }
                    // Disconnect counts as done only if ok is true, Session is cleared, state is
                    // "disconnected" and protection is no longer active. Otherwise the
                    // VerificationError goes to the failure handling below.
                    var freed = B(off, "ok") && Session == null && S(off, "state") == "disconnected" && !B(off, "protection_active");
                    if (!freed) throw new VerificationError("disconnect_unconfirmed");
                    ExitVerified = false; ConnectedAt = null; FallbackReason = null;
                    Show("准备连接", "已断开，网络已恢复。");
                    await RestoreRegion();
                    // The line-list refresh is started but not awaited, and the return still
                    // passes through the outer finally.
                    var lineListWait = LoadLines(false);
                    return;
                }
                if (State == null || String.IsNullOrEmpty(State.Token)) { Show(null, "请先激活当前设备。"); return; }
                // Unlisted means the list has not been loaded yet, so it is loaded once and the
                // pick is repeated on the next line.
                if (ServerLines.Pick(Prefs.Line, Lines, LinesListed) == LinePick.Unlisted) await LoadLines(true);
                var choice = ServerLines.Pick(Prefs.Line, Lines, LinesListed);
                if (choice != LinePick.Connect) ClearFailure();
                if (choice == LinePick.Unlisted) {
                    Log.Append("connect", "not started: line list not loaded (" + Prefs.Line + ")");
                    Show("还没拿到线路列表", "为保护账号，蜂速不会自己换线路。请检查网络后再点连接。");
                    return;
                }
                if (choice == LinePick.Gone) {
                    Log.Append("connect", "not started: line " + Prefs.Line + " no longer listed");
                    var gone = ServerLines.GoneText(Prefs.Line);
                    Show(gone[0], gone[1]);
                    return;
                }
                // Per-attempt progress and failure markers are reset before the first network
                // step.
                Connecting = true; CancelRequested = false; FallbackReason = null; ConnectStep = 0;
                LastFailure = ""; FailedStep = null; FullPeer = null;
                Show("正在申请连接", "正在向服务确认本机的在线权限。");
                // The PAC check starts now and is awaited only at the direct-connect probe, so it
                // runs alongside the grant request.
                var verdict = PacVerdict(false);
                var confirmedSwitch = false;
                Dictionary<string,object> granted = null;
                // switch_required asks ConfirmSwitch once and retries with the switch confirmed,
                // rethrowing if already confirmed or no callback is set. gateway_unavailable is
                // retried while grantTry is 0 or 1, so at most three requests are made. Any other
                // ServerError propagates.
                for (var grantTry = 0; ; grantTry++) {
                    string grantErr = null;
                    try {
                        granted = await RequestConnect(confirmedSwitch, null);
                        break;
                    } catch (ServerError e) {
                        grantErr = e.Name;
                        if (grantErr == "switch_required") {
                            if (confirmedSwitch || ConfirmSwitch == null) throw;
                        } else if (grantErr != "gateway_unavailable" || grantTry >= 2) throw;
                    }
                    if (grantErr == "switch_required") {
                        var agreed = await ConfirmSwitch();
                        if (!agreed) throw new VerificationError("switch_declined");
                        confirmedSwitch = true;
                    } else {
                        // The edge may simply be slow to answer. Waiting briefly
                        // turns a transient refusal into a connection instead of
                        // an error the user has to act on.
                        await Task.Delay(TimeSpan.FromSeconds(3 * ReconnectPace));
                    }
                }
                // Once set, a later failure also sends a server-side disconnect so the grant is
                // released.
                proofObtained = true;
                if (CancelRequested) throw new VerificationError("cancelled");
                // Cancellation is checked again after these awaits because both can take time.
                var service = await GrantedSettings(granted);
                var usable = await GrantedDomains(granted);
                AiDomainCount = usable.Length;
                if (CancelRequested) throw new VerificationError("cancelled");
                ConnectStep = 1;
                Show("正在连接" + LineTitle(Prefs.Line), "正在连接线路…");
                // The follow-up task is cancelled in the finally below whether the local connect
                // succeeds or throws.
                var following = FollowPhase(LineTitle(Prefs.Line));
                ConnectAttempts++;
                var usableApps = await Task.Run(delegate { return ChoosePeers(Routes, CurrentCandidate); });
                var pac = await verdict;
                var directPlan = await Task.Run(delegate { return DirectConnect.Probe(usableApps, pac); });
                Dictionary<string,object> b;
                try {
                    b = await LocalDirect(WithDirect(WithDownlink(new Dictionary<string,object>{{"op","connect"},{"private_key",State.PrivateKey},{"settings",service},{"routing",Prefs.RoutingRequest(usableApps, usable)}}), directPlan));
                } finally { following.Cancel(); }
                // A reply without an error name is reported as service_connect_failed.
                if (!B(b,"ok")) throw new ServerError(S(b,"error") ?? "service_connect_failed");
                Reached("first_protect", true);
                // Connect() returns only after this handshake. A cancel landing during
                // it must stop here and let the caller tear the bridge back down.
                if (CancelRequested) throw new VerificationError("cancelled");
                ConnectStep = 2; Show("正在核验所选出口", "正在确认实际出口与所选线路一致。");
                // ConnectStep 2 marks the exit-verification stage, which failure handling reports
                // as first_connect.
                await VerifyExitRetrying(service);
                var s = await Status();
                if (!IsConnected(s)) throw new VerificationError("not_connected");
                SessionSettings = service;
                HealthyLocal = s; RenewFailures = 0;
                // ConnectedAt is set only after Status confirms the connection.
                Connecting = false; ConnectStep = null; ConnectedAt = DateTime.UtcNow; Show("已连接 · " + LineTitle(Prefs.Line), DirectNote);
                var lineRefresh = LoadLines(false);
                AfterConnected();
                Reached("first_connect", true);
            } catch (Exception ex) { failure = ex; }
            Connecting = false;
            if (failure != null) {
                Dictionary<string,object> rollback = null;
                try { rollback = await Status(); } catch { }
                // interrupted covers user cancellation and a declined switch, both of which
                // HoldFailedConnect receives.
                var interrupted = Cancelled(failure) || (failure is VerificationError && failure.Message == "switch_declined");
                if (RenewalPolicy.HoldFailedConnect(interrupted, Session != null, rollback)) {
                    // LastError takes the server error name, or the exception type name for other
                    // failures.
                    LastError = failure is ServerError ? ((ServerError)failure).Name : failure.GetType().Name;
                    // A held connect returns with protection still up and no teardown, leaving
                    // ConnectHeld set for reconnection.
                    EndConnectRetry(false); ConnectStep = null; ConnectHeld = true;
                    ReconnectReason = "connect";
                    Log.Append("connect", "failed after the protection was up (" + LastError + "): protection kept, reconnecting");
                    Show("线路断开 · 已断网保护", "连接没成功，已断网保护，正在自动重连；也可以点「断开并恢复网络」。");
                    return;
                }
                // Teardown is best-effort, and errors are ignored so the failure reporting below
                // still runs.
                if (Session != null) { try { var off = await Local(new { op = "disconnect", token = Session }); } catch { } }
                // The server is told only if a grant was obtained and the local session is already
                // gone.
                if (proofObtained && Session == null && State != null) { try { var off = await Api(new { op = "disconnect", token = State.Token, device = State.DeviceID }, false); } catch { } }
                if (Session == null) { ConnectedAt = null; FallbackReason = null; }
                // The step is captured before clearing, so a grant-stage failure (0) reports
                // neither milestone below.
                var failedAt = ConnectStep; ConnectStep = null;
                if (Cancelled(failure) && Session == null) { EndConnectRetry(false); LastError = "cancelled"; Log.Append("cancel", "connect cancelled by user"); Show("准备连接", "已取消连接，网络已恢复。"); }
                else if (failure is VerificationError && failure.Message == "switch_declined" && Session == null) { LastError = "switch_declined"; Log.Append("cancel", "switch declined by user"); Show("准备连接", "没有切换，账号还在另一台电脑上用。要在这台用，再点连接并选「切换到本机」。"); }
                else { Fault(failure);
                // On a dedicated line with no session left, gateway_unavailable is re-reported as
                // dedicated_unavailable.
                if (Session == null && LastError == "gateway_unavailable" && ServerLines.IsDedicated(Prefs.Line)) { LastError = "dedicated_unavailable"; ShowError(LastError); }
                if (Session == null) { LastFailure = LastError; FailedStep = failedAt; FailedAt = DateTime.UtcNow; }
                AfterConnectFailure(failure, failedAt);
                // A ServiceTrouble code, when present, takes precedence over LastError for the
                // milestone report.
                var failPhase = ServiceTrouble.Code(failure) ?? LastError;
                if (failedAt == 1) Reached("first_protect", false, failPhase);
                else if (failedAt == 2) Reached("first_connect", false, failPhase);
                }
            }
            } finally {
                // This always runs, even after the early returns, so a new Connect is never
                // blocked by a stale Busy.
                Busy = false;
                Connecting = false;
                CancelRequested = false;
                Show(null, null);
            }
        }
    }
}
