/*
 * Helpers on the daemon connection that turn account, settings and reply maps into request bodies
 * and yes/no decisions. Request builders add an optional field only when there is a value for it.
 * Grant readers pull settings and domains out of a reply. Comparison helpers reduce maps to
 * versions or fingerprints, so the caller can tell whether adopted state is stale. LinePaths and
 * Latency load their records on first read and keep them, and a renewal reply can refresh, adopt
 * or fetch the line list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Priredor {
    /// The daemon connection and its single source of truth.  One Refresh
    /// asks the daemon where things stand; every place that used to work
    /// it out for itself now reads the answer.
    public sealed partial class Connection {
        /// A topped-up account is genuinely a different account - same
        /// code, different server-side binding - so its keys are held
        /// apart, exactly as with a top-up ticket.  The recovery path for
        /// "I have an email account now": sign in to bind, and the next
        /// Resync finds those keys waiting and adopts them seamlessly.
        public void KeepAccountKeys() {
            // Keys are saved only when there is a state and the confirmed account has an email;
            // any storage failure is swallowed, so the caller is never interrupted.
            var email = AccountPolicy.Text(Account, "email");
            if (State != null && !string.IsNullOrEmpty(email))
                try { this.storage.ForEmail(email).Save(State); } catch {}
        }
        public Dictionary<string, object> Account {
            get { return this.accountStatus.Confirmed; }
            // Reads return accountStatus.Confirmed and writes go through Confirm, so what comes
            // back after a set depends on accountStatus.
            set { this.accountStatus.Confirm(value); }
        }
        /// WHERE the latency record persists.  Every window over one Connection shares the ONE record (SPEC §19.1a /
        /// §19.1b: one record that all views share, one schedule that all consumers share).  SetProperty wires the path
        /// at start-up; a path change re-reads.
        public string LatencyPath {
            get { return this.latencyPath; }
            // Clearing latencyLoaded makes the next Latency read load from the new path instead of
            // serving the record cached from the old one.
            set { this.latencyPath = value; this.latencyLoaded = false; }
        }
        public LinePaths LinePaths {
            // The record is loaded on the first read and the same instance is returned afterwards.
            get { if (this.linePaths == null) this.linePaths = LinePaths.Load(this.LinePathsPath); return this.linePaths; }
        }
        public LatencyRecord Latency {
            // The flag is set even when Load yields null, so a null record is not retried until
            // LatencyPath is assigned again.
            get { if (!this.latencyLoaded) { this.latency = LatencyRecord.Load(this.LatencyPath); this.latencyLoaded = true; } return this.latency; }
        }
        /// Adds the measured downlink to a request when there is one; "not measured" adds nothing.
        private Dictionary<string, object> WithDownlink(Dictionary<string, object> request) {
            // A null rate means nothing has been measured, and then the key stays out of the
            // request.
            int? rate = Downlink.Rate(DateTimeOffset.UtcNow, DownlinkPath);
            if (rate.HasValue) request["down_mbps"] = rate.Value;
            // 设置里的「人在国外」：下次连接起直接连线路。
            if (LaunchPrefs.Load(null).Abroad) request["abroad"] = true;
            return request;
        }
        private static bool Usable(string path, ref DirectProbe probe) {
            // The probe is built on first need and passed by ref, so every path checked during one
            // PlanDirect shares a single live probe.
            if (probe == null) probe = DirectProbe.Live();
            string verdict = DirectApps.Check(path, probe, null);
            // Both "ok" and "unsigned" count as usable; any other verdict rejects the app.
            return verdict == "ok" || verdict == "unsigned";
        }
        private DirectConnect.Plan PlanDirect(string[] routed, ProxyVerdict pac) {
            DirectProbe probe = null;
            // The anonymous delegate captures the local probe, so it is created at most once per
            // plan, however many apps Build checks.
            DirectConnect.Plan plan = DirectConnect.Build(Prefs, DirectRemote, pac, routed, delegate (string path) { return Usable(path, ref probe); });
            LastDirect = plan;
            // Repeated notes collapse to one, and the rest are joined with no separator.
            DirectNote = string.Join("", plan.Notes.Distinct());
            // An empty plan with no notes is not logged.
            if (plan.Body != null || plan.Notes.Count > 0)
                Log.Append("direct", "apps=" + plan.Apps.Length + " corp=" + plan.Corp + " pac_block=" + plan.PacBlocked + " notes=" + plan.Notes.Count);
            return plan;
        }
        public static Dictionary<string, object> WithDirect(Dictionary<string, object> request, DirectConnect.Plan plan) {
            // The caller's map is changed in place and returned for chaining.
            if (plan != null && plan.Body != null) request["direct"] = plan.Body;
            return request;
        }
        public void UpdateAccountTime() {
            string fresh, text;
            // Summary changes only with no session, not busy, and a display that TryDisplay
            // produced; Show runs in every case.
            if (Session == null && !Busy && this.accountStatus.TryDisplay(DateTimeOffset.UtcNow, out fresh, out text))
                Summary = fresh;
            Show();
        }
        /// <summary>
        /// Idle with last 10:00:00 and now 10:01:00 gives 60 s, which is due; at 10:00:59 it is not
        /// due.
        /// </summary>
        public static bool RefreshDue(bool idle, DateTime last, DateTime now) { return idle && (now - last).TotalSeconds >= 60; }
        Action directHintSeen;
        /// <summary>
        /// Add and remove swap the delegate with a compare-and-exchange loop, retrying whenever
        /// another thread replaced it between the read and the swap.
        /// </summary>
        public event Action DirectHintSeen { add { Action h; Action d = directHintSeen; do { h = d; Action u = (Action)Delegate.Combine(h, value); d = Interlocked.CompareExchange<Action>(ref directHintSeen, u, h); } while (d != h); } remove { Action h; Action d = directHintSeen; do { h = d; Action u = (Action)Delegate.Remove(h, value); d = Interlocked.CompareExchange<Action>(ref directHintSeen, u, h); } while (d != h); } }

        public static bool IdleForTicket(Dictionary<string, object> local) {
            // All four must hold: a successful reply, state "disconnected", no active protection
            // and no session id.
            return B(local, "ok") && S(local, "state") == "disconnected" && !B(local, "protection_active") && S(local, "session_id") == null;
        }

        public string LineTitle(string line) {
            ServerLine one = this.Lines.FirstOrDefault(delegate (ServerLine x) { return x.Id == line; });
            // An id with no matching line falls back to a fixed generic title.
            return one == null ? "所选线路" : AccountLook.Look(one).Name;
        }

        public static Dictionary<string, object> ConnectBody(string token, string device, bool switchAllowed, string line, string reason) {
            var body = new Dictionary<string, object>() {
                { "action", "connect" }, { "token", token }, { "device_id", device }, { "switch_allowed", switchAllowed }, { "line", line }
            };
            // A null or empty reason leaves the key out.
            if (!string.IsNullOrEmpty(reason)) body["reason"] = reason;
            return body;
        }

        public static Dictionary<string, object> SettingsFromGrant(Dictionary<string, object> grant) {
            object settings;
            // Returns null when the grant is null, has no "settings" key, or holds something other
            // than a map there.
            return grant != null && grant.TryGetValue("settings", out settings) ? settings as Dictionary<string, object> : null;
        }
        public static string[] DomainsFromGrant(Dictionary<string, object> grant) {
            object domains;
            // The check needs settings to be present, but ai_domains is read from the top level of
            // the grant; elements that are not strings become null entries.
            if (SettingsFromGrant(grant) == null || !grant.TryGetValue("ai_domains", out domains) || !(domains is IList)) return null;
            return ((IList)domains).Cast<object>().Select(delegate (object x) { return x as string; }).ToArray();
        }

        public string Plan {
            get { return AccountPolicy.Text(Account, "plan") ?? ""; }
        }
        public bool SVIP {
            get { return Plan == "dedicated"; }
        }

        /// True when the reply announces a node or entry list newer than the one adopted.
        public static bool ListsNewer(Dictionary<string, object> reply) {
            object nodes, entries;
            // A missing or non-int version counts as 0.
            int nodesV = reply != null && reply.TryGetValue("nodes_v", out nodes) && nodes is int ? (int)nodes : 0;
            int entriesV = reply != null && reply.TryGetValue("entries_v", out entries) && entries is int ? (int)entries : 0;
            // Either list being newer is enough.
            return nodesV > SignedNodes.Current.Version || entriesV > SignedEntries.Current.Version;
        }

        /// A fingerprint of the transport credentials in a settings map, so two maps can be compared.
        public static string TransportCredentials(Dictionary<string, object> s) {
            // A null map gives the empty string, which TransportCredentialsChanged treats as
            // unknown.
            if (s == null) return "";
            var parts = new List<string>();
            object value, port;
            if (s.TryGetValue("hy2", out value) && value is Dictionary<string, object>) {
                var hy2 = (Dictionary<string, object>)value;
                string password = S(hy2, "password");
                if (password != null) {
                    hy2.TryGetValue("port", out port);
                    // A hy2 block counts only with a password; a missing port turns into an empty
                    // segment through Convert.ToString.
                    parts.Add("h:" + password + ":" + Convert.ToString(port));
                }
            }
            if (s.TryGetValue("reality", out value) && value is Dictionary<string, object>) {
                var reality = (Dictionary<string, object>)value;
                string uuid = S(reality, "uuid");
                if (uuid != null) {
                    reality.TryGetValue("port", out port);
                    parts.Add("r:" + uuid + ":" + Convert.ToString(port));
                }
            }
            if (s.TryGetValue("cdnws", out value) && value is Dictionary<string, object>) {
                var cdn = (Dictionary<string, object>)value;
                string uuid = S(cdn, "uuid");
                object ips, tls, cdnPort;
                cdn.TryGetValue("ips", out ips);
                IList list = ips as IList;
                cdn.TryGetValue("tls", out tls);
                cdn.TryGetValue("port", out cdnPort);
                if (uuid != null)
                    parts.Add("c:" + uuid + ":" + S(cdn, "host") + ":" + S(cdn, "path") + ":" + Convert.ToString(cdnPort) + ":" + Convert.ToString(tls) + ":" + (list == null ? "" : string.Join(",", list.Cast<object>().Select<object, string>(Convert.ToString))));
            }
            // Parts always come in the order hy2, reality, cdnws, so equal credentials always
            // produce equal strings.
            return string.Join("|", parts);
        }
        public static bool TransportCredentialsChanged(Dictionary<string, object> running, Dictionary<string, object> current) {
            string was = TransportCredentials(running);
            string now = TransportCredentials(current);
            // If either side is empty the answer is false, so missing settings never count as a
            // change.
            return was.Length > 0 && now.Length > 0 && was != now;
        }


        private void LinesAfterRenewal(Dictionary<string, object> reply) {
            List<ServerLine> renewed = ServerLines.ApplyRenewOnline(reply, Lines);
            // The list is replaced and redrawn only when ServerLines reports changed counts.
            if (renewed != null && ServerLines.CountsChanged(Lines, renewed)) {
                Lines = renewed;
                Show();
            }
            string version = ServerLines.LinesVersion(reply);
            // The step is chosen from the reply's version, the adopted LinesV, LinesListed and the
            // seconds since the last fetch.
            switch (ServerLines.RenewalStep(version, LinesV, LinesListed, (DateTime.UtcNow - linesFetched).TotalSeconds)) {
                case LinesStep.Minute:
                    // The fetch time is reset before reloading, which restarts the interval.
                    linesFetched = DateTime.UtcNow;
                    LoadLines(false);
                    break;
                case LinesStep.Adopt:
                    LinesV = version;
                    break;
                case LinesStep.Fetch:
                    // The version is recorded before the fetch starts, so a later reply that
                    // carries the same version will not ask for it again.
                    LinesV = version;
                    linesFetched = DateTime.UtcNow;
                    FetchLinesVersion(version);
                    break;
            }
        }
    }
}
