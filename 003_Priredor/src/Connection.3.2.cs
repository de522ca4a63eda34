using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;

namespace Priredor {
public sealed partial class Connection {
    static readonly Random jitter = new Random();
    public static string NodesPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "nodes.json");
    public event Action UpdateRequiredSeen { add { ajw += value; } remove { ajw -= value; } }
    public event Action<string> RepairSuggested { add { ajx += value; } remove { ajx -= value; } }
    public event Action<string, bool, string> Milestone { add { ajy += value; } remove { ajy -= value; } }
    /// <summary>
    /// Handler exceptions are swallowed so a faulty listener cannot break a connection step.
    /// </summary>
    void Reached(string step, bool ok, string error) { var m = ajy; if (m != null) { try { m(step, ok, error); } catch {} } }

    public void RefreshIdleLines() {
        // Skips while a session exists, a connect is busy, lines were never listed, there is no
        // token, or the last fetch was under 60 s ago.
        if (Session != null || Busy || Connecting || !LinesListed || State == null || string.IsNullOrEmpty(State.Token) || (DateTime.UtcNow - linesFetched).TotalSeconds < 60) return;
        // The timestamp is set before loading, so a failed load still waits 60 s before the next
        // try.
        linesFetched = DateTime.UtcNow;
        // Fire and forget: the task is not awaited and its errors are not observed here.
        var fetch = LoadLines(false);
    }
    async Task FetchLinesVersion(String version) {
        // A non-empty version builds lines from ServerLines.Versions with no server call. Any
        // failure leaves Lines unchanged.
        if (version != "") {
            try { Lines = ServerLines.Serverlines(ServerLines.Versions(version)); } catch {}
            return;
        }
        var result = await vpn.CallAsync(new Dictionary<string, object> { { "action", "lines" } });
        // Lines is replaced only when the reply carries "lines_version".
        if (result.OK && result.Data != null && result.Data.ContainsKey("lines_version")) Lines = ServerLines.Serverlines(result.Data as Dictionary<string, object>);
    }

    // Mobile reconnect state from the server.
    public async Task LoadMobile(bool force = false, bool reset = false) {
        if (Session != null || Busy || Connecting || State == null || string.IsNullOrEmpty(State.Token)) return;
        // A non-forced call refreshes only when there is no Mobile state yet or the plan tier is
        // "free".
        if (!force && Mobile != null && !AccountPolicy.Text(Mobile.Plan, "tier").Equals("free", StringComparison.OrdinalIgnoreCase)) return;
        try {
            var data = Connection.WithClient(new Dictionary<string, object>{{"action", "mobile_state"}});
            if (reset) data["reset"] = true;
            var r = await vpn.CallAsync(data);
            // A rejected reply returns early and keeps any earlier MobileError.
            if (!r.OK) return;
            if (r.Data.TryGetValue("mobile", out var m) && m is Dictionary<string, object> md) Mobile = MobileSetup.Read(md);
            MobileError = null;
        } catch (Exception e) { MobileError = e.Message; }
    }

    public void ClearFailure() { LastFailure = ""; FailedStep = null; FailedAt = null; FullPeer = null; }

    // The roomy line offered right now.
    public ServerLine FullPeerLine =>
        FullPeer == null ? null : Lines.FirstOrDefault(l => l.Id == FullPeer && l.Available && !l.Full && !l.Locked);

    // Signed out: forget everything about this account and show the defaults
    public void SignedOut() {
        // Lines go back to the built-in list, so the UI keeps something to show after sign-out.
        Account = null; Mobile = null; MobileError = null; Lines = ServerLines.Builtin();
        LinesListed = false; LinesV = null; FallbackReason = null; ConnectedAt = null; ClearFailure(); Show(null, null);
    }

    // Apply the account's rule lists and hosts to this PC.
    // Local Privacy switches override; switching accounts replaces the previous one.
    public async Task LoadRules() {
        string exclude = "", route = "", vanish = "", appsJson = "";
        bool vanishOn = false;
        try {
            // This first staging uses only the server's host excludes. The staging further down
            // replaces it once the privacy overrides are merged.
            var r = await vpn.CallAsync(new Dictionary<string, object> { { "action", "hosts" }, { "session_token", State.Token }, { "hosts_version", "" } });
            if (r.OK) { try { Priredor.Nudge("/v1/hosts"); Priredor.Reset(); } catch { } exclude = S(r.Data, "exclude_text"); }
            var h = J.Ser(new Dictionary<string, object> { { "exclude_hosts", EntriesIn(exclude) } });
            await vpn.RequestAsync(new Dictionary<string, object> { { "action", "stage_hosts" }, { "hosts_json", h } });
            await vpn.RequestAsync(new Dictionary<string, object> { { "action", "activate_hosts" } });
        } catch { }
        try {
            var r = await vpn.CallAsync(new Dictionary<string, object> { { "action", "priority" }, { "session_token", State.Token }, { "priority_version", "" } });
            if (r.OK) route = S(r.Data, "route_text");
            var q = new Dictionary<string, object> { { "core_hosts", EntriesIn(route) } };
            if (State.ComplianceProxy != null) q["mihomo_socks_port"] = State.Engine == "clash" ? State.ComplianceProxy.SocksPort : 0;
            var a = await bridge.CallAsync(q);
            if (a.OK) AppsJson = J.Ser(new Dictionary<string, object> { { "apps", a.Data["apps"] } });
        } catch { }
        try {
            var r = await vpn.CallAsync(new Dictionary<string, object> { { "action", "apps" }, { "session_token", State.Token }, { "apps_version", "" } });
            if (r.OK) {
                string sx = S(r.Data, "exclude_apps");
                string sr = S(r.Data, "route_apps");
                // Server app lists replace the text lists only when they are non-empty.
                if (sx != null && sx.Length > 0) exclude = sx;
                if (sr != null && sr.Length > 0) route = sr;
            }
        } catch { }
        try {
            var r = await vpn.CallAsync(new Dictionary<string, object> { { "action", "vanish" }, { "session_token", State.Token }, { "vanish_version", "" } });
            if (r.OK) {
                vanish = S(r.Data, "strings");
                object o;
                vanishOn = r.Data.TryGetValue("enabled", out o) && o is bool && (bool)o;
            }
        } catch { }
        // An empty token on a present State selects device-level overrides instead of account
        // overrides.
        bool signOut = State != null && (State.Token == null || State.Token.Length == 0);
        var merged = PrivacyState.ApplyOverrides(exclude, route, signOut ? PrivacyState.DeviceOverrides() : PrivacyState.Overrides());
        exclude = merged.Exclude; route = merged.Route;
        try {
            // Vanish hosts are staged only when the server reports "enabled" as true; otherwise an
            // empty list is sent.
            await vpn.RequestAsync(new Dictionary<string, object> { { "action", "stage_hosts" }, { "hosts_json", J.Ser(new Dictionary<string, object> { { "exclude_hosts", EntriesIn(exclude) }, { "vanish_hosts", vanishOn ? EntriesIn(vanish) : new List<object>() } }) } });
            await vpn.RequestAsync(new Dictionary<string, object> { { "action", "activate_hosts" } });
        } catch { }
        try {
            Exclude = EntriesIn(exclude);
            bridge.Call(new Dictionary<string, object> { { "exclude_hosts", Exclude } });
            if (State.Engine == "sing-box" && State.RouteRules != null) bridge.Call(WithClient(new Dictionary<string, object> { { "action", "route_hosts" }, { "route_hosts", EntriesIn(route) }, { "session_token", State.Token }, { "route_rules", State.RouteRules } })); else bridge.Call(new Dictionary<string, object> { { "core_hosts", EntriesIn(route) } });
            UserCleaner.HandOwnership(State.ProxyRecord);
            ReconcileProxy();
            var apps = await bridge.CallAsync(new Dictionary<string, object> { { "exclude_apps", AppsIn(exclude) } });
            if (apps.OK) AppsJson = J.Ser(new Dictionary<string, object> { { "apps", apps.Data["apps"] } });
            if (appsJson == null) { var v = await vpn.CallAsync(new Dictionary<string, object> { { "action", "apps" }, { "session_token", State.Token }, { "apps_version", "" } }); if (v.OK) appsJson = J.Ser(new Dictionary<string, object> { { "apps", v.Data["apps"] } }); }
            vpn.RequestAsync(new Dictionary<string, object> { { "action", "stage_apps" }, { "apps_json", appsJson } });
        } catch { }
    }

    public async Task<string> ClearForUpdate() {
        string before = State.Token;
        var r = await vpn.CallAsync(new Dictionary<string, object> { { "action", "update_hold" }, { "session_token", Session }, { "email", Account == null ? null : AccountPolicy.Text(Account, "email") }, { "clear", true } });
        if (ReleasedBy(before, r.Data, "update")) {
            State.Token = "";
            State.Save();
        }
        return r.OK ? null : "connect_failed";
    }

    public static bool ReleasedByUpdate(string before, Dictionary<string, object> reply) {
        return ReleasedBy(before, reply, "update");
    }
    public static bool ReleasedBy(string before, Dictionary<string, object> reply, string why) {
        object o;
        // A reply counts as stale when it is null or lacks a non-empty string "session_id".
        bool stale = reply == null || !reply.TryGetValue("session_id", out o) || !(o is string) || ((string)o).Length == 0;
        // A release is recognised only if a token existed before the call, the reply is stale, and
        // "released" equals why. With before "abc", a reply {released:"update"} gives true; adding
        // session_id "s1" gives false.
        return !string.IsNullOrEmpty(before) && stale && S(reply, "released") == why;
    }

    public async Task<string> HoldForUpdate() {
        string before = State.Token;
        var r = await vpn.CallAsync(new Dictionary<string, object> { { "action", "update_hold" }, { "session_token", Session } });
        if (ReleasedByUpdate(before, r.Data)) {
            // Persist first so the next launch of the old version sees it
            State.Token = "";
            try {
                State.Save();
            } catch {
            }
            // Writes the email, or an empty string when none, to the UpdateCleared marker as UTF-8
            // without a BOM. A failed write is ignored, like the save above.
            try { System.IO.File.WriteAllText(StateStore.UpdateCleared, State.Email ?? "", new System.Text.UTF8Encoding(false)); } catch {}
        }
        return r.OK ? null : "connect_failed";
    }

    public async Task ReleaseUpdateHold(string session) {
        await vpn.RequestAsync(new Dictionary<string, object> { { "action", "update_hold" }, { "session_token", session } });
    }

    public static bool Reachable(int seconds) {
        // Each round tries the fixed host for up to 3 s, then each Direct host for up to 1.5 s.
        // The deadline is checked only after a full round, so even seconds = 0 runs one round. The
        // total can pass the deadline by one round plus the 1.5 s sleep.
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (true) {
            if (Reach("jp.node.example", 3000)) return true;
            foreach (string h in StepReport.Direct) if (Reach(h, 1500)) return true;
            if (DateTime.UtcNow >= until) return false;
            System.Threading.Thread.Sleep(1500);
        }
    }
    static bool Reach(string host, int ms) {
        try {
            using (var c = new System.Net.Sockets.TcpClient()) {
                var a = c.BeginConnect(host, 443, null, null);
                // A timeout returns false. Disposing the client at the end of the using block
                // closes the socket while the connect is still pending.
                if (!a.AsyncWaitHandle.WaitOne(ms)) return false;
                c.EndConnect(a);
                return c.Connected;
            }
        } catch { return false; }
    }

    public async Task<Dictionary<string, object>> ServiceRequest(object request, bool quiet) {
        // The action is read through reflection from a public property named "action". Objects
        // without one, a dictionary included, never count as a status request.
        var action = request.GetType().GetProperty("action");
        bool status = action != null && action.GetValue(request, null) as string == "status";
        try {
            var named = WithClient(request);
            HelperResult r = await Task.Run(() => bridge.Call(named));
            if (!r.OK) throw new ServerError(r.Error ?? "request_rejected", r.Detail);
            var data = r.Data; if (data == null) data = new Dictionary<string, object>();
            // Only replies carrying both server_time and expires_at are treated as account data
            // and saved under the reply's email.
            if (data.ContainsKey("server_time") && data.ContainsKey("expires_at")) {
                data = AccountPolicy.Capture(data, DateTimeOffset.UtcNow);
                string email = AccountPolicy.Text(data, "email");
                if (State != null && !string.IsNullOrEmpty(email)) storage.ForEmail(email).Save(State);
            }
            return data;
        } catch {
            // A failed status request marks the account unconfirmed and, unless quiet, says so.
            // The exception is always rethrown to the caller.
            if (status) { accountStatus.Unconfirmed(); if (!quiet) Show("账号状态未确认", "请重新登录或稍后刷新账号。当前网络连接请以连接状态为准。"); }
            throw;
        }
    }

    public UIPhase Phase => UI.Phase(State != null && !string.IsNullOrEmpty(State.Token), Connecting, Session, LatestLocal == null ? (bool?)null : IsConnected(LatestLocal));

    // Ask the server to extend.
    public async Task<bool> Renew() {
        try {
            var r = (await bridge.CallAsync(Connection.WithClient(new Dictionary<string, object>{{"action","renew"},{"session", Session}}))).Data;
            if (WaitingForNetwork) await RenewInPlace();
            Dictionary<string,object> lease = Sub(r,"lease");
            string lineValue = S(r,"line");
            string sessionValue = S(r,"session");
            // True only when the reply holds "ack" as the boolean true.
            bool ack = r.TryGetValue("ack",out object current) && current is bool && (bool)current;
            bool exact = sessionValue != null && sessionValue.Length != 0 && ack;
            // Persisting needs all of these: a non-empty session, ack, a non-empty line, and a
            // lease whose session_id LeaseValidity accepts. A missing lease or any exception gives
            // false.
            bool persist = exact && lineValue != null && lineValue.Length != 0 && lease != null && LeaseValidity.UsableLease(lease.TryGetValue("session_id", out object id) ? id as string : null);
            return persist;
        } catch { return false; }
    }

    public async Task<bool> Reconnect() { return await ReconnectOnce(0) == null; }

    void FinishBreak(string outcome) {
        var ended = Breaks.End(outcome, DateTime.UtcNow);
        if (ended == null) return;
        // Example entry: "drop ok 12s attempts=3 transport=- relayed=False". The fail and step
        // parts appear only when fail is non-empty, and slept only when above zero.
        Log.Append("break", ended.reason + " " + ended.outcome + " " + ended.seconds + "s attempts=" + ended.attempts + " transport=" + (ended.transport.Length == 0 ? "-" : ended.transport) + " relayed=" + ended.relayed + (ended.fail.Length == 0 ? "" : " fail=" + ended.fail + " step=" + ended.step) + (ended.slept > 0 ? " slept=" + ended.slept + "s" : ""));
        Interruptions.Append(ended);
        // Clearing the timestamp lets this send get past the 60-second throttle in
        // SendInterruptions.
        interruptionsSentAt = DateTime.MinValue;
        SendInterruptions();
    }
    public void SendInterruptions() {
        // Sends at most once per 60 s, and only with a signed-in token. The send runs in the
        // background and is not awaited.
        if ((DateTime.UtcNow - interruptionsSentAt).TotalSeconds < 60 || State == null || string.IsNullOrEmpty(State.Token)) return;
        Task.Run(() => SendInterruptionsNow());
    }

    public bool LineSwitchable => Session != null && !Busy && !Connecting && !Reconnecting && Phase == UIPhase.Connected;

    // Show why recovery is waiting; block only when disconnected locally.
    public void ShowWaitingForNetwork() {
        WaitingForNetwork = true;
        Show("等待网络…", "网络暂时不可用，恢复后自动续上。断线保护保持开启，可点断开恢复网络。");
    }

    public async Task ResetApi() { string path = Path.Combine(Path.GetDirectoryName(StateStore.Path), "api-server"); try { if (File.Exists(path)) File.Delete(path); } catch { } await ApiServerHost.StopAsync(); Priredor.DropEndpoint(); Priredor.StopChowners(); bridge.CallEnd(Connection.WithClient(new Dictionary<string, object>{{"action","reset"}}), 15000); }

    // Wait up to `seconds` for the local network to appear, polling once a
    // second.  True if it comes back.
    public async Task<bool> WaitForNetwork(double seconds) {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        // Polls about once a second. The answer can come up to one delay plus one check after the
        // deadline, and a non-positive seconds value returns false at once.
        while (DateTime.UtcNow < until) {
            var step = StepReport.LocalError(10, true);
            if (step == null) return true;
            await Task.Delay(1000);
        }
        return false;
    }

    // Leave `reason` if not yet successful — false when waiting for the local network.
    public async Task<bool> ReleaseProtection(string reason) {
        StepReport.DebugPath("release_protection", StepReport.LocalError(10, true));
        // With no local network, nothing is sent to the service. The method returns false, leaves
        // Session set and shows the waiting message.
        if (StepReport.LocalError(10, true) != null) { WaitingForNetwork = true; LastFailure = "local_network_required"; ShowWaitingForNetwork(); return false; }
        LastError = reason; LastFailure = reason;
        // Disconnect comes before guarded. Each failure is ignored so the later release steps
        // still run.
        try { await vpn.RequestAsync(new Dictionary<string, object> { { "action", "disconnect" } }); } catch { }
        try { await vpn.RequestAsync(new Dictionary<string, object> { { "action", "guarded" } }); } catch { }
        try { if (string.IsNullOrEmpty(Prefs.Engine)) { var local = DefaultRouter.GetComputerAttribution() == "local"; bridge.Call(WithClient(new Dictionary<string, object> { { "action", "direct_policy" }, { "local_os_network", true }, { "local_os_network_attribution", DefaultRouter.GetComputerAttribution() }, { "local_os_network_follows_user", local }, { "direct_domains", local ? LocalDirect.Sorted : new List<string>() } })); bridge.CallEnd(new Dictionary<string, object>{{"action","route_hosts"},{"session_token",State.Token},{"route_rules",State.RouteRules},{"route_version",State.RouteVersion}},3000); } else bridge.CallEnd(new Dictionary<string, object> { { "core_hosts", EntriesIn(Sub(Privacy, "route_requested")) } }, 3000); } catch { }
        try { ReconcileProxy(); } catch { }
        Log.Append("protection", "released " + reason);
        Session = null;
        ClearFailure();
        SummaryTask = EndAccountTask(null);
        Detail = LineFull.Notice;
        Show(null, null);
        ShowError(reason);
        try { await Task.Run(() => { LatestLocal = null; Status(new Dictionary<string, object> { { "action", "status" } }); FallbackReason = null; ExitVerified = false; Show(null, null); }); } catch { }
        try
        {
            // Breaks.End is called here and again inside FinishBreak. FinishBreak logs and reports
            // only when its own End call returns a record.
            Breaks.End(reason, DateTime.UtcNow);
            FinishBreak(reason);
            try
            {
                // The disconnect and guarded requests are sent a second time. If either throws,
                // the local status is left cleared.
                await vpn.RequestAsync(new Dictionary<string, object> { { "action", "disconnect" } });
                await vpn.RequestAsync(new Dictionary<string, object> { { "action", "guarded" } });
                LatestLocal = null;
                FallbackReason = null;
                ExitVerified = false;
                try { await Task.Run(() => Status(new Dictionary<string, object> { { "action", "status" } })); } catch { LatestLocal = null; }
            }
            catch { }
            try { Priredor.SendLocalDebug(Priredor.CurrentState(), reason, LocalDebug.Diagnosis(null)); } catch { }
        }
        finally { Show(null, null); }
        return true;
    }
    async Task<bool> EndForAccount(Exception failure) {
        LastFailure = "account_required";
        SummaryTask = EndAccountTask(failure);
        try {
            // Only the guarded helper and proxy records are authorities.
            await vpn.RequestAsync(new Dictionary<string, object> { { "action", "disconnect" } });
            await vpn.RequestAsync(new Dictionary<string, object> { { "action", "guarded" } });
            ReconcileProxy();
            var status = await vpn.CallAsync(new Dictionary<string, object> { { "action", "status" } });
            if (status.Data != null && IsConnected(status.Data)) {
                LatestLocal = status.Data;
                // Keeps the previous session when the status reply has no session_id.
                Session = S(status.Data, "session_id") ?? Session;
                ExitVerified = B(status.Data, "proof_verified");
                FallbackReason = S(status.Data, "reason");
                // Keeps the previous line when the status reply has no line.
                Prefs.Line = S(status.Data, "line") ?? Prefs.Line;
                Summary = "账号需要重新登录 · 网络保护中";
                Detail = "请重新登录以更新连接状态。网络已继续由蜂速连接，请点断开取消。";
            } else {
                Summary = "账号需要重新登录 · 网络未保护";
                Detail = "登录已经失效，网络已恢复普通连接。请重新登录后再连接蜂速。";
            }
        } catch (Exception release) {
            Summary = "账号需要重新登录 · 网络未确认";
            Detail = "登录已经失效。请先重新启动蜂速清理连接状态；若网络仍断开，请重新安装。";
            LastError = "account_required " + release.GetType().Name + " " + release.Message;
            Log.Append("protection_release_error", release.GetType().Name + " " + release.Message);
            ServiceTrouble.Reset(Lines == null ? null : Lines.FirstOrDefault(l => l.Id == Prefs.Line));
        } finally {
            // Runs whether or not the release succeeded, so the session is always dropped and the
            // break always closed.
            Session = null;
            Breaks.End("account_required", DateTime.UtcNow);
            FinishBreak("account_required");
            Show(null, null);
        }
        return false;
    }

    public static bool ExitChanged(Dictionary<string, object> old, Dictionary<string, object> now) {
        object was;
        // Returns false when the old status had no non-empty expected exit address.
        if (old == null || !old.TryGetValue("expected_exit_ipv4", out was) || !(was is string) || ((string)was).Length == 0) return false;
        object exit;
        return !(now != null && now.TryGetValue("expected_exit_ipv4", out exit) && exit is string) || (string)exit != (string)was;
    }

    public void Fault(Exception error) {
        // A ServerError logs only its Name; other errors log their type name and message.
        LastError = error is ServerError ? ((ServerError)error).Name : error.GetType().Name + " " + error.Message;
        Log.Append("fault", LastError);
        string trouble = ServiceTrouble.Of(error);
        ExitVerified = false;
        // The summary depends on whether a session exists and the last local status reports
        // protection_active.
        Summary = Session != null ? (B(LatestLocal, "protection_active") ? "线路故障 · 网络保护中" : "线路故障 · 保护状态未确认") : "连接未完成";
        if (Session != null) Detail = B(LatestLocal, "protection_active") ? "网络已被保护，流量不会回落到本地网络。请点按钮断开后重试，或点底部「修复网络」。" : "请点按钮断开，或点底部「修复网络」完成恢复。";
        else if (error is ServerError && ((ServerError)error).Name.StartsWith("connect_failed_", StringComparison.Ordinal)) {
            var line = Lines.FirstOrDefault(l => l.Id == Prefs.Line);
            string adapters = "";
            if (LastError.Contains("tun_not_ready")) {
                try {
                    var found = TunnelAdapters.Find();
                    adapters = TunnelAdapters.Named(found);
                    Log.Append("adapters", TunnelAdapters.Diag(found));
                } catch { }
            }
            Detail = UI.ConnectFailureText(LastError, line != null ? Countries.Name(line.Region) : "", adapters);
            // Start or probe failures trigger NoteProxiesBack without awaiting it.
            if (LastError.Contains("_start_") || LastError.Contains("_probe")) { var pending = NoteProxiesBack(); }
        } else if (trouble != null) {
            Detail = trouble;
            string code = ServiceTrouble.Code(error);
            var suggest = ajx;
            // Only repairable codes are offered to RepairSuggested, and handler exceptions are
            // swallowed.
            if (ServiceTrouble.Repairable(code) && suggest != null) { try { suggest(code); } catch { } }
        } else if (error is ServerError) ShowError(((ServerError)error).Name);
        else if (error is TimeoutException || error.Message.StartsWith("service_", StringComparison.Ordinal)) Detail = "蜂速服务没有响应。请重新打开蜂速；仍不行请重新安装蜂速。";
        else if (error is VerificationError) {
            Detail = UI.ConnectFailureText("exit_mismatch", "", "");
            var pending = NoteProxiesBack();
        } else Detail = "连接没有成功，网络已恢复正常。请稍后重试或换一条线路；还不行点「提交工单」。";
        Show(null, null);
    }

    public void ShowError(string error) {
        switch (error) {
        case "line_full":
            var current = Lines.FirstOrDefault(l => l.Id == Prefs.Line);
            Summary = "线路满了";
            Detail = LineFull.Advice(current, Lines, false);
            var roomiest = LineFull.Roomiest(current, Lines, "");
            // FullPeer feeds FullPeerLine. It stays null when no roomier line exists.
            FullPeer = roomiest != null ? roomiest.Id : null;
            break;
        case "subscription_expired":
            Summary = "账号已到期";
            Detail = ErrorCopy.Text(error);
            break;
        case "plan_required":
            Summary = "这条线路要开通才能用";
            Detail = TierView.PlanRequiredText(Prefs.Line, AccountPolicy.Tier(Account), AccountPolicy.Free(Account));
            break;
        case "update_required":
            Summary = "需要更新";
            Detail = ErrorCopy.Text(error);
            var seen = ajw;
            // The handler runs without a try block, so its exceptions reach the caller of
            // ShowError.
            if (seen != null) seen();
            break;
        case "rejected_invalid_lease":
            Summary = "电脑时间不准";
            Detail = "这台电脑的时间不准，连接被拒绝。右键右下角的时间 →「调整日期和时间」→ 打开「自动设置时间」并点「立即同步」，再连接。";
            break;
        default:
            Detail = ErrorCopy.Text(error) ?? ServiceTrouble.Text(error) ?? "操作没完成，稍后再试；还不行点「提交工单」，会自动附上诊断。";
            break;
        }
        Show(null, null);
    }

    /// <summary>
    /// Cancels only the current nap. ObjectDisposedException is caught because Nap may dispose the
    /// source at the same moment.
    /// </summary>
    public void Nudge() { var s = nap; try { if (s != null) s.Cancel(); } catch (ObjectDisposedException) { } }
    async Task Nap(double seconds) {
        var cts = new CancellationTokenSource();
        // A newer Nap replaces the field, so Nudge always targets the latest wait.
        nap = cts;
        try { await Task.Delay(TimeSpan.FromSeconds(seconds), cts.Token); } catch (TaskCanceledException) { }
        finally { if (nap == cts) { nap = null; cts.Dispose(); } }
    }
}
}
