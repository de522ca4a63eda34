using System;
using System.IO.Compression;
using System.Diagnostics.Eventing.Reader;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Priredor {
    public sealed partial class Connection {
        private async Task<Dictionary<string, object>> Connect(bool switchAllowed, string why) {
            if (pendingDisconnect != null) {
                // A disconnect still pending finishes first; its failure is ignored.
                var prior = pendingDisconnect;
                // The field is cleared before the await, so a Connect that runs meanwhile does not
                // wait on the same disconnect again.
                pendingDisconnect = null;
                try { await prior; } catch { }
            }
            var json = await Api(ConnectBody(State.Token, State.DeviceID, switchAllowed, Prefs.Line, why));
            // A refused grant (switch_required, line_full, plan_required ...) ends the request here.
            if (S(json, "error") != null) throw new ServerError(S(json, "error"), S(json, "detail"));
            FallbackReason = S(json, "fallback_reason");
            // An empty reason is turned into null, so callers only need to test for null.
            if (string.IsNullOrEmpty(FallbackReason)) FallbackReason = null;
            var tz = S(json, "exit_timezone") ?? "";
            // The zone is kept only if it is at most 64 characters and matches ServerLines.Zone.
            // Otherwise it becomes an empty string rather than null.
            ExitTimezone = (tz.Length <= 64 && ServerLines.Zone.IsMatch(tz)) ? tz : "";
            return json;
        }

        // The account's settings, from the grant or else from the service.
        // An endpoint that none of the approved lines knows reloads the catalogue.
        private async Task<Dictionary<string, object>> AccountSettings(Dictionary<string, object> grant) {
            var settings = SettingsFromGrant(grant);
            if (settings == null) {
                settings = await Api(new { action = "config", token = State.Token });
            }
            var endpoint = settings == null ? null : S(settings, "endpoint");
            // A null endpoint never triggers a reload. A reload here is forced, so it bypasses the
            // 30-minute brake.
            if (endpoint != null && !JapanLines.Approved().Any(l => l.Endpoint == endpoint))
                await LoadNodes(true);
            return settings;
        }

        // The domains sent through the line: from the grant, else from the rules service.
        private async Task<string[]> RoutingDomains(Dictionary<string, object> grant) {
            var domains = DomainsFromGrant(grant);
            if (domains != null) return domains;
            var routing = await Api(new { action = "rules", token = State.Token });
            object list;
            // A missing or non-list field gives an empty array, not null.
            if (!routing.TryGetValue("ai_domains", out list) || !(list is IList)) return new string[0];
            // Items that are not strings stay in the array as null.
            return ((IList)list).Cast<object>().Select(x => x as string).ToArray();
        }

        private async Task ReconnectAfterDelay() {
            // The pause is a fixed one second before the reconnect.
            await Task.Delay(1000);
            await Reconnect();
        }

        // Signed entries from the service, checked against the same key as the
        // nodes; the helper gets the same signed pair.
        private async Task LoadEntries() {
            try {
                var entriesJson = await Api(new { action = "entries" });
                var payload = S(entriesJson, "payload");
                var signature = S(entriesJson, "signature");
                // Both fields are needed. Without either, nothing is adopted or sent to the
                // helper.
                var entries = (payload != null && signature != null)
                    ? SignedEntries.Parse(payload, signature, DateTime.UtcNow, "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==") : null;
                if (entries != null) {
                    // The entries are adopted locally first. A helper failure is only logged and
                    // does not undo the adoption.
                    SignedEntries.Adopt(entries);
                    var reply = await Local(new {
                        action = "entries", payload = payload, signature = signature
                    });
                    if (!B(reply, "ok")) Log.Append("entries", "service: " + (S(reply, "error") ?? "?"));
                }
            } catch { }
        }

        internal async Task LoadNodes(bool force) {
            // Unless forced, a set fetched less than 30 minutes ago is kept. For example, a fetch
            // 12 minutes ago returns here.
            if (!force && (DateTime.UtcNow - nodesFetched).TotalMinutes < 30) return; // braked like the other config

            // Entries load first. Their failures are swallowed inside, so the nodes still load.
            await LoadEntries();
            try {
                var nodesJson = await Api(new { action = "nodes" });
                var payload = S(nodesJson, "payload");
                var signature = S(nodesJson, "signature");
                var n = (payload != null && signature != null)
                    ? SignedNodes.Parse(payload, signature, DateTime.UtcNow, "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==")
                    : null;
                if (n != null) {
                    // The stamp moves only after a parsed set, so a failed fetch is retried on the
                    // next call.
                    nodesFetched = DateTime.UtcNow; // braked only once it really arrived
                    // The pair is written to disk only when Adopt returns true.
                    if (SignedNodes.Adopt(n)) SaveNodes(payload, signature, NodesPath);
                    // the same signed pair goes to the helper
                    var nodesResult = await Local(new {
                        action = "nodes", payload = payload, signature = signature
                    });
                    if (!B(nodesResult, "ok"))
                        Log.Append("nodes", "service: " + (S(nodesResult, "error") ?? "?"));
                } else Log.Append("nodes", "not loaded");
            } catch (Exception x) { Log.Append("nodes", "not loaded " + x.GetType().Name); } // keep the last good set
        }

        // The helper's log; a failed call gives an empty string.
        private async Task<string> RunHelper() {
            try { var r = await Task.Run(() => ReadHelperLog()); return r.OK ? S(r.Data, "log") ?? "" : ""; }
            catch { return ""; }
        }

        // The same, but the helper's own test run: a silent result is no log.
        private async Task<string> RunHelperTest() {
            // Unlike RunHelper, an OK result without a log gives null here, not an empty string.
            try { var r = await Task.Run(() => RunHelperSelfTest()); return r.OK ? S(r.Data, "log") : null; }
            catch { return null; }
        }
    }
}
