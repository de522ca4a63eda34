using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Priredor {

public sealed partial class Connection {
    public void OnBlockedApps(IEnumerable<BlockedApp> items) {
        try {
            if (!DirectRemote.Enabled || items == null) return;
            var now = DirectBar.Now();
            DirectProbe probe = null; List<string> drives = null;
            var app = DirectHints.Pick(items.ToList(), Prefs, now,
                p => { drives = drives ?? DirectApps.UsableDrives(); return DirectApps.InferRoot(p, drives); },
                p => { probe = probe ?? DirectProbe.Live(); return DirectApps.Check(p, probe, null); });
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
            var handler = ajv; if (handler != null) handler();
        } catch (Exception e) { Log.Append("direct", "hint failed " + e.GetType().Name); }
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





    async Task ReconnectSoon() {
        await LoadNodes(true);
        var r = await ClientService.InstalledSendAsync(new Dictionary<string, object>{{"action","start"},{"server_id",Line},{"line",Line}});
        if (r != null && N(r,"restarted",0) > 0) {
            await ClientService.InstalledSendAsync(new Dictionary<string, object>{{"action","stop"},{"enable","true"}});
        }
    }

}
}
