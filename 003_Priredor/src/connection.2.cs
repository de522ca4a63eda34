using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Priredor {

public sealed partial class Connection {
    /// <summary>
    /// Setting the path clears the loaded flag, so the next Latency read reloads. A null load
    /// result is cached like any other.
    /// </summary>
    public string LatencyPath { get { return latencyPath; } set { latencyPath = value; latencyLoaded = false; } }
    public LatencyRecord Latency {
        get { if (!latencyLoaded) { latency = LatencyRecord.Load(LatencyPath); latencyLoaded = true; } return latency; }
    }
    public LinePaths LinePaths {
        get { if (linePaths == null) linePaths = Priredor.LinePaths.Load(LinePathsPath); return linePaths; }
    }
    Dictionary<string, object> WithDownlink(Dictionary<string, object> request) {
        // Launch prefs are reread on every request, and SessionAbroad follows them as a side
        // effect.
        SessionAbroad = LaunchPrefs.Load(LaunchPrefsPath).Abroad;
        if (SessionAbroad) request["abroad"] = true;
        int? rate = Downlink.Rate(DateTimeOffset.UtcNow, DownlinkPath);
        if (rate.HasValue) request["down_mbps"] = rate.Value;
        return request;
    }
    static bool Usable(string path, ref DirectProbe probe) {
        if (probe == null) probe = DirectProbe.Live();
        var check = DirectApps.Check(path, probe, null);
        // Only "ok" and "unsigned" count as usable; any other result excludes the path.
        return check == "ok" || check == "unsigned";
    }
    DirectConnect.Plan PlanDirect(string[] routed, ProxyVerdict pac) {
        DirectProbe probe = null;
        // The lambda passes the captured local by ref, so DirectProbe.Live() runs at most once per
        // plan, however many paths are checked.
        var plan = DirectConnect.Build(Prefs, DirectRemote, pac, routed, p => Usable(p, ref probe));
        LastDirect = plan;
        // Duplicate notes are dropped and the rest joined with no separator.
        DirectNote = string.Join("", plan.Notes.Distinct());
        if (plan.Body != null || plan.Notes.Count > 0) Log.Append("direct", "apps=" + plan.Apps.Length + " corp=" + plan.Corp + " pac_block=" + plan.PacBlocked + " notes=" + plan.Notes.Count);
        return plan;
    }
    public static Dictionary<string, object> WithDirect(Dictionary<string, object> request, DirectConnect.Plan plan) {
        if (plan != null && plan.Body != null) request["direct"] = plan.Body;
        return request;
    }
    /// <summary>
    /// Add and remove retry a compare-exchange until the delegate they read is still the current
    /// one, so concurrent subscribers are never lost and no lock is needed.
    /// </summary>
    public event Action DirectHintSeen { add { Action current = ake, seen; do { seen = current; Action combined = (Action)Delegate.Combine(seen, value); current = Interlocked.CompareExchange(ref ake, combined, seen); } while (current != seen); } remove { Action current = ake, seen; do { seen = current; Action combined = (Action)Delegate.Remove(seen, value); current = Interlocked.CompareExchange(ref ake, combined, seen); } while (current != seen); } }
    public void OnBlockedApps(IEnumerable<BlockedApp> items) {
        try {
            if (!DirectRemote.Enabled || items == null) return;
            var now = DirectBar.Now();
            DirectProbe probe = null; List<string> drives = null;
            var app = DirectHints.Pick(items.ToList(), Prefs, now,
                p => { probe = probe ?? DirectProbe.Live(); return DirectApps.Check(p, probe, null); },
                p => { drives = drives ?? DirectApps.UsableDrives(); return DirectApps.InferRoot(p, drives); });
            if (app == null) return;
            // Hints at least 30 days old (2,592,000 s) are pruned before the new one is recorded.
            // ToList takes the keys first so the dictionary is not changed while it is enumerated.
            foreach (var old in Prefs.DirectHinted.Where(h => now - h.Value >= (long)TimeSpan.FromDays(30).TotalSeconds).Select(h => h.Key).ToList()) Prefs.DirectHinted.Remove(old);
            Prefs.DirectHinted[app.Path.ToLowerInvariant()] = now;
            // A failed save is ignored; the hint is still shown and raised.
            try { Prefs.Save(null); } catch { }
            DirectHint = app; Log.Append("direct", "hint count=" + app.Count + " minutes=" + app.Minutes);
            // The handler is copied before the null check, so a concurrent remove cannot leave a
            // null to invoke.
            var handler = ake; if (handler != null) handler();
        } catch (Exception e) { Log.Append("direct", "hint failed " + e.GetType().Name); }
    }
    public async Task<bool> ApplyDirectNow(string reason = "direct_apps") {
        try {
            if (!DirectRemote.Enabled) return false;
            var key = AccountPolicy.ConfirmedKey(Account);
            var reply = await Task.Run(() => Router().Send(new Dictionary<string, object> {
                { "action", "recommended_apps" }, { "token", State.Token }, { "device_id", State.DeviceId }, { "key", key }
            })).ConfigureAwait(true);
            if (reply != null && reply.ContainsKey("key_refresh")) {
                State.Key = B64(Bytes(reply["key_refresh"])); storage.ForEmail(AccountPolicy.Text(Account, "email")).Save(State);
                // The retry sends the refreshed key, which is saved first so it survives even if
                // the retry fails.
                reply = await Task.Run(() => Router().Send(new Dictionary<string, object> { { "action", "recommended_apps" }, { "token", State.Token }, { "device_id", State.DeviceId }, { "key", State.Key } })).ConfigureAwait(true);
            }
            if (reply == null || N(reply, "code", 0) != 1) return false;
            var names = new List<string>();
            foreach (var item in List(reply, "apps")) {
                var row = item as Dictionary<string, object>; if (row == null) continue;
                // A name is adopted only if some handled app carries this reason and the name
                // matches no handled path yet.
                var name = S(row, "name"); if (!string.IsNullOrEmpty(name) && Prefs.DirectHandled.Any(h => string.Equals(h.Value, reason, StringComparison.OrdinalIgnoreCase)) && DirectApps.Paths(name, Prefs.DirectHandled.Keys) == null) names.Add(name);
            }
            // LastDirect is cleared so the next connect builds a fresh plan.
            var batch = DirectApps.AdoptMatching(Prefs, names.Distinct(StringComparer.OrdinalIgnoreCase), reason); if (batch.Count > 0) { Prefs.Save(null); LastDirect = null; } return batch.Count > 0;
        } catch (Exception e) { Log.Append("direct", reason + " failed " + (e.InnerException == null ? e.GetType().Name : e.InnerException.GetType().Name)); return false; }
    }
    public async Task<bool> DirectRecheck() {
        // Cached probe results are dropped first, so every Usable call below sees the current
        // state.
        Priredor.DirectProbe.Invalidate(); T08.Invalidate();
        DirectProbe probe = null;
        // The sets are rebuilt with case-insensitive comparers to keep path lookups
        // case-insensitive.
        Prefs.DirectHidden = new HashSet<string>(Prefs.DirectHidden.Where(p => Usable(p, ref probe)), StringComparer.OrdinalIgnoreCase);
        Prefs.DirectHandled = Prefs.DirectHandled.Where(h => Usable(h.Key, ref probe)).ToDictionary(h => h.Key, h => h.Value, StringComparer.OrdinalIgnoreCase);
        Prefs.DirectHinted = Prefs.DirectHinted.Where(h => Usable(h.Key, ref probe)).ToDictionary(h => h.Key, h => h.Value, StringComparer.OrdinalIgnoreCase);
        // The policy is captured before the refresh so the cutoffs can be compared. The count is
        // reset only when the earlier policy had a version and its cutoff differs.
        var policy = DirectRemote; await RefreshDirectPolicy(); if (policy.HasVersion && DirectRemote.CutoffEpoch != policy.CutoffEpoch) { Prefs.DirectCount = 0; Prefs.DirectCleanupCutoff = DirectRemote.CutoffEpoch; }
        foreach (var app in new DirectCleanup(DirectPolicyStore.CleanupStatePath(Prefs)).FromLedger(Prefs.DirectHandled.Values, () => DateTimeOffset.UtcNow, () => DirectTaskRegistry.CleanupTaskExists(), Prefs)) if (Usable(app.Path, ref probe)) DirectApps.Import(Prefs, app.Path, app.Name, "recheck");
        bool hinted = await ApplyDirectNow("recheck");
        Prefs.Save(null);
        // The recheck counts as changed while fewer than 5 apps are counted, or when the router's
        // list added any.
        var result = Prefs.DirectCount < 5 || hinted;
        Log.Append("direct", result ? "recheck changed" : "recheck unchanged");
        LastDirect = null;
        return result;
    }

    public async Task<TicketPeek> PeekTicket(string ticket) {
        try {
            var local = await Task.Run(() => ClientService.InstalledSend(new Dictionary<string, object> { { "action", "status" } }));
            var body = new Dictionary<string, object>{{"action","ticket_status"}, {"ticket", ticket}, {"idle", IdleForTicket(local)}};
            var t = await Task.Run(() => Router().Send(body));
            if (t == null || N(t, "code", 0) != 1) return TicketPeek.Bad;
            var info = new TicketInfo { Quota = N(t, "quota", 0), Used = N(t, "quota_used", 0), MaxDevices = N(t, "max_devices", 0), Plan = S(t, "plan"), InSwitchGrace = B(t, "in_switch_grace"), SwitchAllowed = B(t, "switch_allowed"), SwitchReason = S(t, "switch_reason") };
            foreach (var d in List(t, "devices")) { var m = d as Dictionary<string, object>; if (m != null) info.Devices.Add(new DeviceRow { Id = S(m, "id"), Now = B(m, "current") }); }
            return new TicketPeek { Ok = true, Info = info };
        } catch (Exception) { return TicketPeek.Bad; }
    }

    /// <summary>
    /// Idle requires an ok answer, a disconnected state, inactive protection and no session; a
    /// missing "ok" gives false.
    /// </summary>
    public static bool IdleForTicket(Dictionary<string, object> local) { return B(local, "ok") && S(local, "state") == "disconnected" && !B(local, "protection_active") && S(local, "session_id") == null; }
    public void KeepAccountKeys() { var e = AccountPolicy.Text(Account, "email"); if (State != null && !string.IsNullOrEmpty(e)) { try { storage.ForEmail(e).Save(State); } catch { } } }
    public Dictionary<string, object> Account { get { return accountStatus.Confirmed; } set { accountStatus.Confirm(value); } }
    public void UpdateAccountTime() { string text, tooltip; if (Session == null && !Busy && accountStatus.TryDisplay(DateTimeOffset.UtcNow, out text, out tooltip)) Summary = text; Show(); }
    /// <summary>
    /// With last at 10:00:00, a refresh is due at 10:01:00 or later, and never while not idle.
    /// </summary>
    public static bool RefreshDue(bool idle, DateTime last, DateTime now) { return idle && (now - last).TotalSeconds >= 60; }
    public async Task Refresh(bool quiet = false) {
        if (State.Token == null || State.DeviceId == null) {
            if (State.HasKey) try {
                var dark = await Task.Run(() => Router().Send(CONFIRM(State)));
                if (dark != null && N(dark, "code", 0) == 1 && B(dark, "signed_in")) ApplyAccount(dark);
            } catch { }
            Account = null; Show(); return;
        }
        var was = (bool?)Account["signed_in"];   // telling "just signed out" from "off at launch"
        try {
            var key = AccountPolicy.ConfirmedKey(Account) ?? State.Key;
            var reply = await Task.Run(() => Router().Send(new Dictionary<string, object>{
                {"action","status"}, {"token",State.Token}, {"device_id",State.DeviceId}, {"key",key}}));
            var served = reply == null ? null : S(reply, "key_served_id");
            // A reply served for another device id is dropped before its key_refresh is read, so a
            // key meant for a different device is never stored; ApplyAccount then gets null.
            if (served != null && served != State.DeviceId) { Log.Append("key", "key_refresh_not_applied"); reply = null; }
            if (reply != null && reply.ContainsKey("key_refresh")) {
                State.Key = B64(Bytes(reply["key_refresh"]));
                storage.ForEmail(AccountPolicy.Text(reply, "email")).Save(State);
                reply = await Task.Run(() => Router().Send(new Dictionary<string, object>{
                    {"action","status"}, {"token",State.Token}, {"device_id",State.DeviceId}, {"key",State.Key}}));
                served = reply == null ? null : S(reply, "key_served_id");
                if (served != null && served != State.DeviceId) { Log.Append("key", "key_refresh_not_applied"); reply = null; }
            }
            ApplyAccount(reply);
            // Nodes load only for a signed-in account whose confirmed key matches the stored key;
            // a failure here does not fail the refresh.
            if (Account != null && (bool?)Account["signed_in"] == true && AccountPolicy.ConfirmedKey(Account) == State.Key) { try { await LoadNodes(true); } catch { } }
            // SignedOut is noticed only when the account was signed in before and the token is now
            // gone.
            NoticeFor was2 = was == true && State.Token == null ? NoticeFor.SignedOut : NoticeFor.None;
            await Notice.After(reply, was2);
            if (AccountPolicy.Text(Account, "signed_in") == "true" && SignedPolicy.Current.Activation != null)
                Task.Run(() => SignedPolicy.SealToDpapi(Storage.DpapiPath(Session == null ? storage.Dir : Path.GetDirectoryName(Session))));
        } catch (Exception) {
            var record = (Dictionary<string, object>)Account["_record"];
            // Within 30 s of the last router failure, the last confirmed state is kept.
            // LastOffline is not updated on this path, so the window counts from the first
            // failure, not the latest.
            if ((record.ContainsKey("signed_in") || record.ContainsKey("reason")) && Session == null && DateTime.UtcNow < LastOffline.AddSeconds(30)) { Account["reason"] = "offline: kept last confirmed online account state"; Show(); return; }
            LastOffline = DateTime.UtcNow;
            // An account that had a boolean signed_in waits for the router; any other account
            // becomes an unrecoverable-device record.
            Account = Account["signed_in"] is bool ? AccountPolicy.Record("reason", "offline: waiting for router confirmation") : AccountPolicy.Record("descriptor", "unrecoverable_device", "deviceDetail", "当前设备缺少可解密的客户端密钥"); Log.Append("account", "load router unreachable");
        }
        if (!quiet && State.Key == null && State.Token != null) await Bootstrap(quiet);
        Show();
    }
    public async Task<bool> ConfirmAccount() {
        if (Account == null || Account["signed_in"] is bool == false || State == null || State.Token == null || State.DeviceId == null || !AccountPolicy.IsCurrent(Account, State.Key)) return false;
        try {
            var reply = await Task.Run(() => Router().Send(CONFIRM(State)));
            // The reply must be served for this device id, or it is not applied.
            if (reply == null || N(reply, "code", 0) != 1 || S(reply, "key_served_id") != State.DeviceId) return false;
            ApplyAccount(reply);
            return B(reply, "signed_in");
        } catch { return false; }
    }
    public async Task DisconnectForQuit() {
        // 120000 ms gives quit two minutes before the token cancels.
        OperationCancelToken = new System.Threading.CancellationTokenSource(120000); await ConfirmAccount();
        if (Session == null) {
            var status = await Task.Run(() => ClientService.InstalledSend(new Dictionary<string, object> { { "action", "status" } }));
            var now = status == null ? null : S(status, "session_id");
            // A session is adopted from the local service only if it has a proxy port and active
            // protection.
            if (now != null && status != null && N(status, "proxy_port", 0) > 0 && B(status, "protection_active")) Session = now;
        }
        if (Session == null) return;
        Busy = true;
        var partial = false; var stopDown = false;
        try {
            var link = await Task.Run(() => Link(OperationCancelToken.Token));
            await Task.Run(() => ClientService.InstalledSend(new Dictionary<string, object> { { "action", "proxy_disconnect" }, { "session_id", Session } }));
            if (State.HasKey) {
                var end = await Task.Run(() => Router().Send(new Dictionary<string, object> { { "action", "disconnect" }, { "token", State.Token }, { "device_id", State.DeviceId }, { "session_id", Session }, { "key", State.Key }, { "reason", "client_quit" }, { "idle_min", link.Idle }, { "mode", link.Mode }, { "active_ms", link.Active }, { "bytes_down", link.Down }, { "bytes_up", link.Up } }));
                // enable_downlink means 100%; otherwise the router's percent applies. With p = 25,
                // Next(100) returns 0..99, so about one quit in four measures throughput. A
                // session with no bytes down or no active time is never measured.
                if (B(end, "link_metrics_incomplete")) { partial = true; Log.Append("link", "metrics incomplete: " + (link.Warning ?? IncompleteWarning())); }
                else if ((B(end, "enable_downlink") || B(end, "downlink_probe_due")) && link.Down > 0 && link.Active > 0) { var p = B(end, "enable_downlink") ? 100 : N(end, "downlink_probe_percent", 0); if (p > 0 && new Random().Next(100) < p) { var result = await MeasureThroughput(new Random()); if (result != null) await Task.Run(() => Router().Send(new Dictionary<string, object> { { "action", "downlink_sample" }, { "token", State.Token }, { "device_id", State.DeviceId }, { "session_id", Session }, { "key", State.Key }, { "mbps", result.Mbps }, { "nonce", result.Nonce } })); } }
            }
            await CaptureLatency(State.HasKey, "quit");
            Session = null;
        } catch (Exception e) { Log.Append("disconnect", (e is OperationCanceledException ? "operation timeout" : "router unreachable") + "; quit local restore"); }
        finally { Busy = false; }
        // With incomplete metrics, the local service is left running and the session is not
        // cleared.
        if (partial) return;
        await DownlinkMeter.StopIfHeld(Log, Path.GetDirectoryName(Session));
        var stopped = await ClientService.StopWithRetry(Log, true);
        // If the service fails to stop, the session is kept so that disconnecting can be retried.
        if (!stopped) { Show("网络通道仍在恢复。请稍后再退出或重试断开。"); return; }
        ClearSession(); RefreshLoginButtons(); Show("已断开，窗口恢复当前状态。");
    }

    /// <summary>
    /// When the id matches no known line, a generic label is shown.
    /// </summary>
    public string LineTitle(string line) { var e = Lines.FirstOrDefault(x => x.Id == line); return e != null ? View06.Look(e).Name : "所选线路"; }
    public static Dictionary<string, object> ConnectBody(string token, string device, bool switchAllowed, string line, string reason) {
        var body = new Dictionary<string,object>{{"action","connect"},{"token",token},{"device_id",device},{"switch_allowed",switchAllowed},{"line",line}};
        if (!string.IsNullOrEmpty(reason)) body["reason"]=reason;
        return body;
    }
    async Task<Dictionary<string,object>> RequestConnect(bool switchAllowed, string why = null) {
        var body = new Dictionary<string,object>{{"action","connect"},{"token",State.Token},{"device_id",State.DeviceId},
            {"switch_allowed",switchAllowed},
            {"line",Line}};
        if (!string.IsNullOrEmpty(why)) body["reason"] = why;
        var reply = await Task.Run(() => Router().Send(body));
        // silent_settings asks for one retry carrying the reply's generation. If the retry still
        // asks, the first reply becomes code 5 with an explanation. If the retry returns null, the
        // first reply stands.
        if (reply != null && N(reply,"code",0) == 1 && B(reply,"silent_settings")) {
            var attempt = new Dictionary<string,object>(body);
            attempt["retry"] = true;
            attempt["generation"] = N(reply,"generation",0);
            // An empty stop_key is sent when no key is held, so the field is always present.
            attempt["stop_key"] = State.HasKey ? State.Key ?? "" : "";
            var second = await Task.Run(() => Router().Send(attempt));
            if (second != null) {
                if (!B(second,"silent_settings")) reply = second;
                else {
                    reply["code"] = 5;
                    reply["reason"] = "路由器仍要求这台设备确认设置。没有发布 DNS，本机已取消临时交还并恢复电脑原有设置，原网站保持可用。";
                }
            }
            var sessionId = reply == null ? null : S(reply,"session_id");
            var recovery = SessionStart.Recovery(reply == null ? null : S(reply,"reason"));
            // A recovery action goes to the local service only when there is a session id, a key
            // and a reason SessionStart maps to an action.
            if (sessionId != null && State.HasKey && State.Key != null && recovery != null)
                ClientService.InstalledSend(new Dictionary<string,object>{{"action",recovery},{"session_id",SessionStart.Basename(sessionId)},{"device_id",State.DeviceId},{"key",State.Key},{"token",State.Token}});
        }
        return reply;
    }

    public static Dictionary<string,object> SettingsFromGrant(Dictionary<string,object> grant) {
        object v; return grant != null && grant.TryGetValue("settings",out v) ? v as Dictionary<string,object> : null;
    }

    public static string[] DomainsFromGrant(Dictionary<string,object> grant) {
        object v;
        // Domains are read only when settings are present. Items that are not strings become null
        // entries.
        return SettingsFromGrant(grant) != null && grant.TryGetValue("ai_domains", out v) && v is System.Collections.IList
            ? ((System.Collections.IList)v).Cast<object>().Select(x=>x as string).ToArray() : null;
    }

    public string Plan {
        get { return AccountPolicy.Text(Account, "plan") ?? ""; }
    }
    public bool SVIP {
        get { return Plan == "dedicated"; }
    }

    public static bool ListsNewer(Dictionary<string,object> reply) {
        object n,e;
        // Only boxed int values count; a missing value or one of another numeric type reads as 0.
        int nodes = reply != null && reply.TryGetValue("nodes_v",out n) && n is int ? (int)n : 0;
        int entries = reply != null && reply.TryGetValue("entries_v",out e) && e is int ? (int)e : 0;
        return nodes > SignedNodes.Current.Version || entries > SignedEntries.Current.Version;
    }

    /// <summary>
    /// This is a comparable fingerprint: "r:uuid:port", then "c:uuid:host:path:port:tls:ips",
    /// joined by "|".
    /// </summary>
    public static string TransportCredentials(Dictionary<string,object> s) {
        if (s == null) return "";
        var r=new List<string>();
        object o;
        Dictionary<string,object> rl;
        if (s.TryGetValue("reality",out o) && o is Dictionary<string,object>) {
            rl=(Dictionary<string,object>)o;
            string ru=S(rl,"uuid"); if(ru!=null){ object rp; rl.TryGetValue("port",out rp); r.Add("r:"+ru+":"+Convert.ToString(rp)); }
        }
        if (s.TryGetValue("cdnws",out o) && o is Dictionary<string,object>) {
            var cf=(Dictionary<string,object>)o; string cu=S(cf,"uuid"); object ci,cp,ct;
            cf.TryGetValue("ips",out ci); var ipl=ci as System.Collections.IList; cf.TryGetValue("tls",out ct); cf.TryGetValue("port",out cp);
            if(cu!=null) r.Add("c:"+cu+":"+S(cf,"host")+":"+S(cf,"path")+":"+Convert.ToString(cp)+":"+Convert.ToString(ct)+":"+(ipl==null?"":string.Join(",",ipl.Cast<object>().Select(Convert.ToString))));
        }
        return string.Join("|", r);
    }
    public static bool TransportCredentialsChanged(Dictionary<string,object> running, Dictionary<string,object> current) {
        string rr=TransportCredentials(running), cc=TransportCredentials(current);
        // An empty fingerprint on either side never counts as a change.
        return rr.Length>0 && cc.Length>0 && rr!=cc;
    }
    async Task ReconnectSoon() {
        await LoadNodes(true);
        var r = await ClientService.InstalledSendAsync(new Dictionary<string, object>{{"action","start"},{"server_id",Line},{"line",Line}});
        if (r != null && N(r,"restarted",0) > 0) {
            await ClientService.InstalledSendAsync(new Dictionary<string, object>{{"action","stop"},{"enable","true"}});
        }
    }

    async Task<bool> LoadEntries() {
        var reply = await Task.Run(() => Router().Send(new Dictionary<string, object> { { "action", "status" }, { "entries_v3", true } }));
        var answered = reply != null && N(reply,"code",0) == 1 && S(reply,"signed_entries") != null;
        if (!answered) return false;
        bool adopted; try { adopted = MergeArtifacts(reply); } catch (Exception e) { Log.Append("entries", "merge " + e.GetType().Name); return false; }
        // An unadopted answer starts an entries test. A merge exception returns false without
        // testing.
        if (!adopted) await StartEntriesTestAsync();
        return adopted;
    }
}
}
