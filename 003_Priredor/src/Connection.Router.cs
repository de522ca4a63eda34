using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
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
            var handler = directHintSeen; if (handler != null) handler();
        } catch (Exception e) { Log.Append("direct", "hint failed " + e.GetType().Name); }
    }
    public async Task<bool> ConfirmAccount() {
        if (Account == null || Account["signed_in"] is bool == false || State == null || State.Token == null || State.DeviceID == null || !AccountPolicy.IsCurrent(Account, State.Key)) return false;
        try {
            var reply = await Task.Run(() => Router().Send(CONFIRM(State)));
            // The reply must be served for this device id, or it is not applied.
            if (reply == null || N(reply, "code", 0) != 1 || S(reply, "key_served_id") != State.DeviceID) return false;
            ApplyAccount(reply);
            return B(reply, "signed_in");
        } catch { return false; }
    }





    async Task ReconnectSoon() {
        await LoadNodes(true);
        var r = await ClientService.InstalledSendAsync(new Dictionary<string, object>{{"action","start"},{"server_id",Prefs.Line},{"line",Prefs.Line}});
        if (r != null && N(r,"restarted",0) > 0) {
            await ClientService.InstalledSendAsync(new Dictionary<string, object>{{"action","stop"},{"enable","true"}});
        }
    }

    // The API server as the core reaches it: one request sent and its answer read, blocking
    // (the callers run it on the pool); a refusal comes back as a ServerError, as the connect
    // loop expects, without Api's error display.
    sealed class ApiRouter {
        readonly Connection link;
        public ApiRouter(Connection link) { this.link = link; }
        public Dictionary<string, object> Send(Dictionary<string, object> request) {
            HelperResult r = link.bridge.Call(WithClient(request));
            if (!r.OK) throw new ServerError(r.Error ?? "request_failed", r.Detail);
            return r.Data;
        }
    }
    ApiRouter Router() { return new ApiRouter(this); }

    // A whole number from a reply, or the fallback when the key is missing or not a number.
    static int N(Dictionary<string, object> d, string k, int fallback) {
        object v;
        return d != null && d.TryGetValue(k, out v) && (v is int || v is long || v is decimal || v is double) ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : fallback;
    }

    // The body that asks the router to confirm this device's account with its key.
    static Dictionary<string, object> CONFIRM(DeviceState state) {
        return new Dictionary<string, object> { { "action", "confirm_account" }, { "token", state.Token }, { "device_id", state.DeviceID }, { "key", state.Key } };
    }

    // A key as a reply carries it (base64 text or a list of byte values) and as it is saved.
    static byte[] Bytes(object v) {
        return v is string ? Convert.FromBase64String((string)v) : ((IEnumerable)v).Cast<object>().Select(b => Convert.ToByte(b, CultureInfo.InvariantCulture)).ToArray();
    }
    static string B64(byte[] bytes) { return Convert.ToBase64String(bytes); }

    // An object inside a reply; null when the key is missing or holds no object.
    static Dictionary<string, object> Sub(Dictionary<string, object> d, string k) {
        object v;
        return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
    }

    // The items of a list in a reply; none when the key is missing or holds no list.
    static IEnumerable<object> List(Dictionary<string, object> d, string k) {
        object v;
        return d != null && d.TryGetValue(k, out v) && v is IEnumerable && !(v is string) ? ((IEnumerable)v).Cast<object>() : Enumerable.Empty<object>();
    }

}
}
