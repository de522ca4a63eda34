/*
 * Helpers for Connection's connect sequence. Authorize obtains a grant from the API and records
 * its fallback reason and exit timezone. CommissionGrant turns that grant into settings and
 * refreshes node and entry lists when they are stale. PollUntilDataplane then checks the exit,
 * with one delayed retry. LoadNodes and LoadEntries fetch signed payloads, adopt them in memory
 * and pass them to the local service, while nodesFetched and entriesSynced record success and gate
 * later reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Priredor {
public sealed partial class Connection {
    async Task<Dictionary<string, object>> Authorize(bool switchAllowed = false, string why = null) {
        // The field is cleared before awaiting, so a pending disconnect is waited on only once,
        // and its failure is swallowed so it cannot block the new grant request.
        if (pendingDisconnect != null) { var pending = pendingDisconnect; pendingDisconnect = null; try { await pending; } catch {} }
        var grant = await Api(ConnectBody(State.Token, State.DeviceID, switchAllowed, Prefs.Line, why));
        var reason = S(grant, "fallback_reason"); FallbackReason = string.IsNullOrEmpty(reason) ? null : reason;
        // A missing zone becomes "", and any zone longer than 64 characters or not matching
        // ServerLines.Zone is stored as "".
        var zone = S(grant, "exit_timezone"); if (zone == null) zone = ""; ExitTimezone = zone.Length <= 64 && ServerLines.Zone.IsMatch(zone) ? zone : "";
        return grant;
    }
    async Task<Dictionary<string, object>> CommissionGrant(Dictionary<string, object> grant) {
        var settings = SettingsFromGrant(grant);
        // When the grant carries no settings, they are fetched separately with the token.
        if (settings == null) { settings = await Api(new gh<string, string>("config", State.Token)); }
        var endpoint = settings != null ? S(settings, "endpoint") : null;
        // An endpoint absent from the approved lines forces a node reload that bypasses the
        // 30-minute throttle in LoadNodes.
        if (endpoint != null && !JapanLines.Approved().Any(l => l.Endpoint == endpoint)) await LoadNodes(true);
        // Entries reload when they were never synced or the adopted set has expired.
        if (!entriesSynced || DateTime.UtcNow >= SignedEntries.Current.Expires) await LoadEntries();
        return settings;
    }
    async Task PollUntilDataplane(Dictionary<string, object> settings) {
        var started = DateTime.UtcNow; var tried = false;
        try { await VerifyExit(settings); }
        catch (VerificationError) { throw; }
        catch (ServerError s) {
            // VerificationError always propagates. exit_unconfirmed is rethrown once
            // VerifyExitNoRetryAfterSeconds have passed, while earlier or other failures get one
            // retry after 2 seconds, whose errors propagate.
            if (s.Name == "exit_unconfirmed" && (DateTime.UtcNow - started).TotalSeconds >= VerifyExitNoRetryAfterSeconds) throw; tried = true; }
        catch { tried = true; }
        if (!tried) return;
        await Task.Delay(2000);
        await VerifyExit(settings);
    }
    async Task<string[]> LoadAIDomains(Dictionary<string, object> grant) {
        var domains = DomainsFromGrant(grant);
        if (domains != null) return domains;
        var rules = await Api(new gh<string, string>("rules", State.Token));
        // A missing or non-list ai_domains gives an empty array, and non-string items become null.
        if (!rules.TryGetValue("ai_domains", out var raw) || !(raw is System.Collections.IList)) return new string[0];
        return ((System.Collections.IList)raw).Cast<object>().Select(x => x as string).ToArray();
    }
    async Task ReconnectLater() {
        await Task.Delay(1000);
        await Reconnect();
    }
    async Task LoadNodes(bool force) {
        // Unforced calls within 30 minutes of nodesFetched return early: fetched at 10:00, a call
        // at 10:20 does nothing.
        if (!force && (DateTime.UtcNow - nodesFetched).TotalMinutes < 30) return;
        // nodesFetched advances only when this entries load succeeded, so a failed load leaves the
        // next call unthrottled.
        var entriesLoaded = await LoadEntries();
        try {
            var r = await Api(new du<string>("nodes"));
            var payload = S(r, "payload"); var signature = S(r, "signature");
            var s = payload != null && signature != null ? SignedNodes.Parse(payload, signature, DateTime.UtcNow, "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==") : null;
            if (s == null) { Log.Append("nodes", "not loaded"); return; }
            // The nodes are saved to NodesPath only when Adopt returns true.
            if (SignedNodes.Adopt(s)) SaveNodes(payload, signature, NodesPath);
            var resp = await Local(new hn<string, string, string>("nodes", payload, signature));
            if (!B(resp, "ok")) Log.Append("nodes", "service: " + (S(resp, "error") ?? "?"));
            else if (entriesLoaded) nodesFetched = DateTime.UtcNow;
        } catch (Exception e) { Log.Append("nodes", "not loaded " + e.GetType().Name); }
    }
    async Task<bool> LoadEntries() {
        // There are two attempts 500 ms apart: an invalid payload or a service error retries,
        // while a not_found server error returns false at once.
        for (var attempt = 0; attempt < 2; attempt++) {
            if (attempt > 0) await Task.Delay(500);
            try {
                var r = await Api(new du<string>("entries"));
                var payload = S(r, "payload"); var signature = S(r, "signature");
                var payload2 = S(r, "payload2"); var signature2 = S(r, "signature2");
                var s = payload != null && signature != null ? SignedEntries.ParsePair(payload, signature, payload2, signature2, DateTime.UtcNow, "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==") : null;
                if (s == null) { Log.Append("entries", "not loaded: invalid"); continue; }
                // When the pair was not taken as v2, the second payload is dropped and the service
                // gets the single-payload form.
                if (!s.FromV2) { payload2 = null; signature2 = null; }
                SignedEntries.Adopt(s);
                var resp = payload2 != null
                    ? await Local(new hp<string, string, string, string, string>("entries", payload, signature, payload2, signature2))
                    : await Local(new hn<string, string, string>("entries", payload, signature));
                var error = S(resp, "error");
                // The service's "entries_older" error counts as success, just like ok.
                if (B(resp, "ok") || error == "entries_older") { entriesSynced = true; return true; }
                Log.Append("entries", "service: " + (error ?? "?"));
            } catch (ServerError e) { Log.Append("entries", "not loaded " + e.Name); if (e.Name == "not_found") return false; }
            catch (Exception e) { Log.Append("entries", "not loaded " + e.GetType().Name); }
        }
        return false;
    }
}

}
