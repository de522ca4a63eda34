/*
 * Implements the single connect/disconnect toggle. When a session exists, it tears the session
 * down and confirms the network is restored. Otherwise it checks the chosen line against the
 * server list, requests a grant from the API, fetches settings and routing domains, has the local
 * service connect, and verifies the exit. Busy serializes calls, while Connecting, ConnectStep and
 * CancelRequested expose progress and let a cancel stop the flow between steps. Every error lands
 * in one catch, which disconnects the local session, releases a granted server slot and records
 * the failed step.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Priredor
{
    public sealed partial class Connection
    {
        // Disconnects when a session is up; otherwise asks the server for a grant
        // on the chosen line, starts the service and verifies the exit.
        public async Task Connect()
        {
            Flap.Reset();
            // retryTry is consumed once: a call flagged as a retry keeps the retry cycle running,
            // and any other call ends it first.
            var wasRetry = retryTry;
            retryTry = false;
            if (!wasRetry) EndConnectRetry(true);
            // During a reconnect that has a session, the call becomes a disconnect request; if the
            // reconnect still holds Busy, the call shows a message and returns instead of acting
            // itself.
            if (Reconnecting && Session != null)
            {
                DisconnectRequested = true;
                Nudge();
                if (Busy)
                {
                    Show("正在断开并恢复网络…", "本次重连结束后立即断开。");
                    return;
                }
            }
            // A call arriving while another one runs is ignored.
            if (Busy) return;
            Busy = true; Show(null, null);
            var granted = false;
            Exception failure = null;
            try
            {
                try
                {
                    // Status is refreshed first so that Session reflects the local service before
                    // choosing between disconnect and connect.
                    await Status();
                    if (Session != null)
                    {
                        var status = await Local(new { op = "disconnect", session = Session });
                        if (State != null && !string.IsNullOrEmpty(State.Token))
                        {
                            var tok = State.Token; var dev = State.DeviceID;
                            // The server-side disconnect runs unawaited with its errors swallowed,
                            // so a slow or failing API does not delay local teardown; token and
                            // device id are copied into locals first.
                            pendingDisconnect = Task.Run(async () =>
                            {
                                try { await Api(new { op = "disconnect", token = tok, device_id = dev }, true); } catch { }
                            });
                        }
                        // Disconnect counts only when the reply is ok, its state is
                        // "disconnected", protection_active is false and Session has cleared;
                        // otherwise the failure path takes over.
                        if (!B(status, "ok") || Session != null || S(status, "state") != "disconnected" || B(status, "protection_active"))
                            throw new VerificationError("disconnect_unconfirmed");
                        ExitVerified = false;
                        ConnectedAt = null; FallbackReason = null;
                        Show("准备连接", "已断开，网络已恢复。");
                        await RestoreRegion();
                        // The line list reload is started but not awaited.
                        var linesReload = LoadLines(false);
                        return;
                    }
                    if (State == null || string.IsNullOrEmpty(State.Token))
                    {
                        Show(null, "请先激活当前设备。");
                        return;
                    }
                    // An unlisted line triggers one forced reload of the list before picking
                    // again; only a Connect pick proceeds, and Unlisted or Gone stop without
                    // switching lines.
                    if (ServerLines.Pick(Prefs.Line, Lines, LinesListed) == LinePick.Unlisted)
                        await LoadLines(true);
                    var pick = ServerLines.Pick(Prefs.Line, Lines, LinesListed);
                    if (pick != LinePick.Connect) ClearFailure();
                    if (pick == LinePick.Unlisted)
                    {
                        Log.Append("connect", "not started: line list not loaded (" + Prefs.Line + ")");
                        Show("还没拿到线路列表", "为保护账号，快帆不会自己换线路。请检查网络后再点连接。"); return;
                    }
                    if (pick == LinePick.Gone)
                    {
                        Log.Append("connect", "not started: line " + Prefs.Line + " no longer listed");
                        var goneText = ServerLines.GoneText(Prefs.Line);
                        Show(goneText[0], goneText[1]); return;
                    }
                    Connecting = true; CancelRequested = false; FallbackReason = null;
                    ConnectStep = 0;
                    LastFailure = "";
                    FailedStep = null;
                    FullPeer = null;
                    Show("正在申请连接", "正在向服务确认本机的在线权限。");
                    // The proxy verdict starts here and is awaited only before planning, so it
                    // overlaps the grant request.
                    var pacTask = ProxyVerdictForDirect(false);
                    var switchAlreadyAllowed = false;
                    Dictionary<string, object> g = null;
                    // The attempt counter is shared by both retry reasons. Example: attempt 0 gets
                    // switch_required and the user confirms, attempt 1 gets gateway_unavailable
                    // and waits 3 s times ReconnectPace, attempt 2 gets gateway_unavailable and
                    // throws.
                    for (var attempt = 0; ; attempt++)
                    {
                        string reason = null;
                        try
                        {
                            g = await Connect(switchAlreadyAllowed, null);
                            break;
                        }
                        catch (ServerError ge)
                        {
                            reason = ge.Name;
                            if (reason == "switch_required")
                            {
                                // switch_required is rethrown when no ConfirmSwitch handler exists
                                // or the switch was already approved, so the user is asked at most
                                // once.
                                if (switchAlreadyAllowed || ConfirmSwitch == null) throw;
                            }
                            else if (reason != "gateway_unavailable" || attempt >= 2) throw;
                        }
                        if (reason == "switch_required")
                        {
                            if (!await ConfirmSwitch()) throw new VerificationError("switch_declined");
                            switchAlreadyAllowed = true;
                            continue;
                        }
                        await Task.Delay(TimeSpan.FromSeconds(3.0 * ReconnectPace));
                    }
                    // granted tells the failure path that a server grant exists and must be
                    // released.
                    granted = true;
                    if (CancelRequested) throw new VerificationError("cancelled");
                    var settings = await AccountSettings(g);
                    var apps = await RoutingDomains(g);
                    AiDomainCount = apps.Length;
                    if (CancelRequested) throw new VerificationError("cancelled");
                    ConnectStep = 1;
                    Show("正在连接" + LineTitle(Prefs.Line), "正在启动引擎并建立加密隧道。");
                    // phaseWatch is cancelled in the finally below, ending the progress display
                    // whether LocalDirect returns or throws.
                    var phaseWatch = new System.Threading.CancellationTokenSource(); var progress = ShowConnectProgress(LineTitle(Prefs.Line), DateTime.UtcNow, phaseWatch);
                    ConnectAttempts++;
                    // Computing usable apps and the direct plan runs on the thread pool.
                    var usableApps = await Task.Run(() => UsableApps());
                    var pacVerdict = await pacTask;
                    var plan = await Task.Run(delegate { return PlanDirect(usableApps, pacVerdict); });
                    Dictionary<string, object> r;
                    try
                    {
                        r = await LocalDirect(WithDirect(WithDownlink(new Dictionary<string, object>
                        {
                            { "op", "connect" }, { "private_key", State.PrivateKey }, { "settings", settings },
                            { "routing", Prefs.RoutingRequest(usableApps, apps) }
                        }), plan));
                    }
                    finally { phaseWatch.Cancel(); }
                    // A reply without ok becomes a ServerError carrying the service's error code,
                    // or service_connect_failed when the reply has none.
                    if (!B(r, "ok")) throw new ServerError(S(r, "error") ?? "service_connect_failed", null);
                    Reached("first_protect", true, "");
                    if (CancelRequested) throw new VerificationError("cancelled");
                    ConnectStep = 2;
                    Show("正在核验所选出口", "正在确认实际出口与所选线路一致。");
                    var exitChecked = false;
                    // A VerificationError from the exit check fails at once; any other exception
                    // earns one retry after 2 s, and that retry's exception propagates.
                    try { await VerifyExit(settings); }
                    catch (VerificationError) { throw; }
                    catch { exitChecked = true; }
                    if (exitChecked)
                    {
                        await Task.Delay(2000);
                        await VerifyExit(settings);
                    }
                    // State is committed only after a fresh Status reports the link as connected.
                    var health = await Status();
                    if (!IsConnected(health)) throw new VerificationError("not_connected");
                    SessionSettings = settings;
                    HealthyLocal = health;
                    RenewFailures = 0;
                    Connecting = false;
                    ConnectStep = null;
                    ConnectedAt = DateTime.UtcNow;
                    Show("已连接 · " + LineTitle(Prefs.Line), DirectNote);
                    var linesRefresh = LoadLines(false);
                    AfterConnected();
                    Reached("first_connect", true, "");
                }
                catch (Exception e) { failure = e; }
                // Cleanup steps each swallow their own errors so one failing step cannot skip the
                // rest.
                Connecting = false;
                if (failure != null)
                {
                    try { await Status(); } catch { }
                    if (Session != null)
                    {
                        try { await Local(new { op = "disconnect", session = Session }); }
                        catch { }
                    }
                    // The server grant is released only when the local session is gone, so a
                    // session that refused to disconnect keeps its grant.
                    if (granted && Session == null && State != null)
                    {
                        try { await Api(new { op = "disconnect", token = State.Token, device_id = State.DeviceID }, false); }
                        catch { }
                    }
                    if (Session == null)
                    {
                        ConnectedAt = null; FallbackReason = null;
                    }
                    // The step is captured before clearing: 0 means the grant stage, 1 service
                    // start, 2 exit verification.
                    var step = ConnectStep;
                    ConnectStep = null;
                    // A user cancel and a declined switch are reported as user actions rather than
                    // faults; a cancel also ends the retry cycle.
                    if (Cancelled(failure) && Session == null)
                    {
                        EndConnectRetry(false);
                        LastError = "cancelled";
                        Log.Append("cancel", "connect cancelled by user");
                        Show("准备连接", "已取消连接，网络已恢复。");
                    }
                    else if (failure is VerificationError && failure.Message == "switch_declined" && Session == null)
                    {
                        LastError = "switch_declined";
                        Log.Append("cancel", "switch declined by user");
                        Show("准备连接", "没有切换，账号还在另一台电脑上用。要在这台用，再点连接并选「切换到本机」。");
                    }
                    else
                    {
                        Fault(failure);
                        // gateway_unavailable on a dedicated line is relabeled
                        // dedicated_unavailable and shown again.
                        if (Session == null && LastError == "gateway_unavailable" && ServerLines.IsDedicated(Prefs.Line))
                        {
                            LastError = "dedicated_unavailable";
                            ShowError(LastError);
                        }
                        // Failure details are recorded only when no session survived.
                        if (Session == null)
                        {
                            LastFailure = LastError;
                            FailedStep = step;
                            FailedAt = DateTime.UtcNow;
                        }
                        AfterConnectFailure(failure, step);
                        // The code from ServiceTrouble wins over LastError; a step 1 failure marks
                        // first_protect as failed, step 2 marks first_connect, and step 0 reports
                        // neither.
                        var failureCode = ServiceTrouble.Code(failure) ?? LastError;
                        if (step == 1) Reached("first_protect", false, failureCode);
                        else if (step == 2) Reached("first_connect", false, failureCode);
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early returns inside the try.
                Busy = false; Connecting = false; CancelRequested = false; Show(null, null);
            }
        }
    }
}
