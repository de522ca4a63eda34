/*
 * Runs background measurements and direct-routing checks for a connection by sending requests
 * through the helper bridge off the UI thread, then saving or logging what comes back. Downlink
 * and latency runs are skipped while a session exists or a connect is under way, and the measuring
 * and timing flags stop overlapping runs of the same kind. The direct policy fetch, the proxy
 * check with its per-network cache and the retrying local request shape what is sent for direct
 * routing. ApplyDirectNow waits for other work to clear, then reconnects once so direct settings
 * take effect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Priredor {
    public sealed partial class Connection {
        public async Task MeasureDownlinkIfDue() {
            if (measuring || !Downlink.Due(DateTimeOffset.UtcNow, DownlinkPath) || Session != null || Busy || Connecting) return;
            measuring = true;
            // ConnectAttempts is captured here so that, if a connect starts while the helper is
            // measuring, the counts differ and the result is discarded as not measured.
            int connect = ConnectAttempts;
            try {
                HelperResult mr = await Task.Run(() => bridge.CallSeparate(new { req = "downlink" }));
                // The value counts only when "mbps" is a positive int; a missing key, another
                // type, or zero or a negative value is logged as not measured and nothing is
                // saved.
                if (connect != ConnectAttempts || Session != null || !mr.OK || mr.Data == null || !mr.Data.TryGetValue("mbps", out var m) || !(m is int) || (int)m <= 0)
                    Log.Append("downlink", "not measured"); else {
                        Downlink.Save((int)m, DateTimeOffset.UtcNow, DownlinkPath);
                        Log.Append("downlink", ((int)m).ToString(CultureInfo.InvariantCulture) + " Mbps");
                    }
            } catch (Exception e) { Log.Append("downlink", "not measured " + e.GetType().Name); }
            finally { measuring = false; }
        }

        public async Task<bool> MeasureLatencyIfDue() {
            // Fresh results only measure again after five minutes.
            long age = Latency == null ? long.MaxValue : DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Latency.At;
            // The age is negative when the stored time lies in the future, which forces a new run.
            // For example, a record taken 100 seconds ago gives an age of 100, which falls within
            // 0 to 300, so no run happens.
            if (timing || Session != null || Connecting || (age >= 0 && age <= 300)) return false;
            LineSpec[] lines = SignedNodes.Current.Lines;
            SignedEntries entries = SignedEntries.Current;
            // Once the relay entries have expired, an empty map is used, so their hosts are not
            // measured.
            Dictionary<string, string> relays = DateTime.UtcNow < entries.Expires ? entries.Relays : new Dictionary<string, string>();
            Dictionary<string, string> targets = DisplayLook.LatencyTargets(lines, relays, LinePaths.Reality);
            // Several lines can share one host, so Distinct and an ordinal sort send each host
            // once, in a stable order.
            string[] hosts = targets.Values.Distinct().OrderBy(h => h, StringComparer.Ordinal).ToArray();
            if (hosts.Length == 0) return false;
            timing = true;
            try {
                HelperResult mr = await Task.Run(() => bridge.CallSeparate(new { req = "latency", hosts }));
                if (Session != null || Connecting || !mr.OK || mr.Data == null || !mr.Data.TryGetValue("ms", out var raw) || !(raw is Dictionary<string, object> rows)) return false;
                var found = new Dictionary<string, int>();
                foreach (var r in rows)
                    if (r.Value is int && (int)r.Value >= 0 && (int)r.Value < 10000) found[r.Key] = (int)r.Value;
                Dictionary<string, int> each = DisplayLook.NodeLatency(lines, targets, found);
                if (each.Count == 0) return false;
                // The cached latency is replaced and saved only when at least one node got a
                // value, so a run where every host failed leaves the older record in place.
                latency = new LatencyRecord { Ms = each, At = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                latencyLoaded = true;
                latency.Save(LatencyPath);
                return true;
            } catch (Exception e) { Log.Append("latency", "not measured " + e.GetType().Name); return false; }
            finally { timing = false; }
        }

        async Task measureDirect() {
            try {
                HelperResult r = await Task.Run(() => bridge.CallSeparate(new { req = "fetchDirect" }));
                Dictionary<string, object> d = r.OK ? r.Data : null;
                DirectPolicy fresh = DirectPolicy.Next(d, DirectRemote);
                // This logs only when the enabled flag, the deny count or the office LAN setting
                // changes, so a deny list that changes at the same length goes unlogged.
                if (fresh.Enabled != DirectRemote.Enabled || fresh.Deny.Count != DirectRemote.Deny.Count || fresh.OfficeLan != DirectRemote.OfficeLan)
                    Log.Append("direct", "policy enabled=" + fresh.Enabled + " deny=" + fresh.Deny.Count + " office_lan=" + fresh.OfficeLan);
                DirectRemote = fresh;
            } catch (Exception e) { Log.Append("direct", "policy not fetched " + e.GetType().Name); }
        }

        async Task<ProxyVerdict> proxyCheck(bool fresh) {
            var allowed = Prefs.DirectOn();
            // One result per network and allowed list, unless a fresh check is asked for.
            Task<ProxyVerdict> probe = Task.Run(() => {
                // The key lowercases and sorts the allowed entries, so a change of case or order
                // alone reuses the cached verdict.
                string sig = NetworkWatch.Signature() + "|" + string.Join("|", allowed.Select(a => a.ToLowerInvariant()).OrderBy(a => a, StringComparer.Ordinal));
                ProxyVerdict cached = pacCache;
                if (!fresh && cached != null && sig == pacKey) return cached;
                ProxyVerdict v = ProxyLive(allowed);
                if (!v.Unknown) { // an unknown result is not kept
                    pacCache = v;
                    pacKey = sig;
                }
                return v;
            });
            // After 8 seconds or a fault, an Unknown verdict is returned; the probe task keeps
            // running and can still fill the cache later.
            if (await Task.WhenAny(probe, Task.Delay(8000)) != probe || probe.IsFaulted) { Log.Append("direct", "proxy check not finished"); return new ProxyVerdict { Unknown = true }; }
            if (probe.Result.Unknown || probe.Result.Block.Count > 0 || probe.Result.Deny.Count > 0)
                Log.Append("direct", "proxy check block=" + probe.Result.Block.Count + " deny=" + probe.Result.Deny.Count + " unknown=" + probe.Result.Unknown);
            return probe.Result;
        }

        async Task<Dictionary<string, object>> LocalDirect(Dictionary<string, object> request) {
            // At most three requests are made: after the failure with tries at 2, the last
            // response is returned.
            for (int tries = 0; ; tries++) {
                var r = await Local(request);
                // SentDirect records the direct block that actually went out, which may have been
                // cut down by earlier retries, or null when none was sent.
                if (B(r, "ok")) { SentDirect = request.TryGetValue("direct", out var d) ? d as Dictionary<string, object> : null; return r; }
                if (tries >= 2 || !request.TryGetValue("direct", out var dd)) return r;
                var cut = dd as Dictionary<string, object>;
                string reason = S(r, "error");
                DirectProbe pre = null;
                // Retry decides from the error reason whether another attempt is made, and can
                // replace cut with a smaller block or null and supply a note.
                if (!DirectConnect.Retry(reason, ref cut, out string note, p => Usable(p, ref pre) && DirectApps.AdminOnly(p))) return r;
                Log.Append("direct", "sent again after " + reason + (cut == null ? " without it" : " with the blocks only"));
                if (reason == "rejected_malformed_request") DirectOld = true;
                DirectNote += note;
                // A null cut removes the key, so the next request carries no direct block at all.
                if (cut == null) request.Remove("direct"); else request["direct"] = cut;
                // LastDirect is kept in step with the reduced request: apps and corp are cleared,
                // and the PAC block count is zeroed when direct is dropped entirely.
                if (LastDirect != null) { LastDirect.Apps = new string[0]; LastDirect.Corp = false; if (cut == null) LastDirect.PacBlocked = 0; }
            }
        }

        public async Task<bool> ApplyDirectNow(string reason = "direct_apps") {
            // This waits up to 100 times 100 ms, about ten seconds; if work is still pending, the
            // check below returns false.
            for (int waited = 0; waited < 100 && (Busy || Reconnecting); waited++) await Task.Delay(100);
            if (Session == null || Busy || Reconnecting || State == null || string.IsNullOrEmpty(State.Token)) return false;
            // Busy is set so that other callers back off, and the finally clears it even when
            // ReconnectOnce throws, although such an exception still propagates.
            Busy = true;
            Exception err;
            try {
                ReconnectReason = reason;
                Log.Append("direct", "applied now " + reason);
                err = await ReconnectOnce(1, false);
            } finally { Busy = false; }
            if (err != null) Log.Append("direct", "apply failed " + (err is ServerError se ? se.Name : err.GetType().Name));
            return err == null;
        }
    }
}
