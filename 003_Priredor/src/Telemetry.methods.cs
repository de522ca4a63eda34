/*
 * Holds the file store and the send loops. Each file lives under Dir as JSON and is written whole
 * through a temporary copy; Load turns a missing or broken file into null, which callers treat as
 * empty. Step requests pass TakeFirst, are queued and flushed head first; health changes are
 * computed against stored states and flushed by FlushHealth; conflict rows go out through
 * UploadConflicts at most once per ConflictEvery. Each send loop reads the same error convention:
 * null is success, invalid_request is permanent and dropped, anything else keeps the data for a
 * later try.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.ServiceProcess;

namespace Priredor
{
    /// <summary>Every method returns instead of throwing: telemetry must never
    ///     be the reason a person's install fails.</summary>
    public sealed partial class Telemetry
    {
        private string F(string name) { return Path.Combine(Dir, name); }
        /// <summary>
        /// Catches everything, so a caller cannot tell a missing file from a malformed one; both
        /// read as null.
        /// </summary>
        private T Load<T>(string name) where T : class
        {
            try
            {
                string path = F(name);
                if (!File.Exists(path)) return null;
                return new JavaScriptSerializer().Deserialize<T>(
                    File.ReadAllText(path, System.Text.Encoding.UTF8));
            }
            catch { return null; }
        }
        /// <summary>
        /// Creates Dir on first use, writes name.new and then swaps it in with File.Replace, or
        /// moves it when no file exists yet, so the target is replaced whole rather than rewritten
        /// in place. Errors are swallowed and the caller gets no sign that nothing was stored.
        /// </summary>
        internal void Save(string name, object value)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                string path = F(name), tmp = path + ".new";
                // UTF-8 without a byte order mark.
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(value),
                    new System.Text.UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            catch { }
        }
        /// <summary>
        /// Unix time from the injected Clock, so tests can move time; the 86400-per-day arithmetic
        /// below treats it as seconds.
        /// </summary>
        private long Now() { return StepReport.Unix(Clock()); }
        /// <summary>
        /// Returns true only for the first sighting of a step within an install and records it at
        /// once. Only the 20 installs with the newest first-seen time are kept, so a step of an
        /// install pushed out of the list can count again.
        /// </summary>
        public bool TakeFirst(string install, string step)
        {
            lock (gate)
            {
                var seen = Load<List<SeenInstall>>("seen-installs.json") ?? new List<SeenInstall>();
                var mine = seen.FirstOrDefault(s => s.install == install);
                if (mine != null && mine.steps.Contains(step)) return false;
                if (mine == null) { mine = new SeenInstall { install = install, at = Now() }; seen.Add(mine); }
                mine.steps.Add(step);
                if (seen.Count > 20) seen = seen.OrderByDescending(s => s.at).Take(20).ToList();
                Save("seen-installs.json", seen);
                return true;
            }
        }

        /// <summary>
        /// Replaces each character other than letters, digits, underscore, dot, colon and hyphen
        /// with an underscore and cuts to 80; for example "connect failed: 10061" gives
        /// "connect_failed:_10061".
        /// </summary>
        public static string StepCode(string error)
        {
            string s = CodeChars.Replace(error ?? "", "_");
            return s.Length > 80 ? s.Substring(0, 80) : s;
        }

        /// <summary>
        /// Folds known error prefixes into a few causes; anything else is lowercased and kept when
        /// it fits CauseShape. For example SocketError gives socketerror, a message with a space
        /// gives unknown, and an empty error gives an empty cause.
        /// </summary>
        public static string StepCause(string error)
        {
            string s = error ?? "";
            if (s.StartsWith("component_removed", StringComparison.Ordinal)) return "component_removed";
            if (s.StartsWith("service_", StringComparison.Ordinal) || s == "TimeoutException")
                return "service_start";
            if (s.StartsWith("connect_failed_", StringComparison.Ordinal)) return "connect_failed";
            if (s == "exit_mismatch" || s == "not_connected"
                || s.StartsWith("VerificationError", StringComparison.Ordinal))
                return "exit_mismatch";
            string low = s.ToLowerInvariant();
            return CauseShape.IsMatch(low) ? low : "unknown";
        }

        /// <summary>
        /// Builds a one-step install_steps request; on success cause and code are blank, and ms is
        /// 0 and attempt 1 in every case. rec is dereferenced, so it must not be null.
        /// </summary>
        public Dictionary<string, object> FirstRequest(InstallRecord rec, string step, bool ok,
            string cause, string code, string version, string os, string av)
        {
            var s = new Dictionary<string, object>();
            s.Add("step", step);
            s.Add("at", Now());
            s.Add("ok", ok);
            s.Add("cause", ok ? "" : (cause ?? ""));
            s.Add("code", ok ? "" : (code ?? ""));
            s.Add("ms", 0);
            return new Dictionary<string, object> {
                { "action", "install_steps" }, { "client_version", version },
                { "client_os", "windows" }, { "install", rec.Install },
                { "source", "app" },
                { "os_version", os ?? "" }, { "av", av ?? "" },
                { "upgrade", rec.Upgrade },
                { "attempt", 1 },
                { "steps", new[] { s } } };
        }

        /// <summary>Counts a step once per install: queues its request and tries to send the queue.</summary>
        public bool First(InstallRecord rec, string step, bool ok, string error,
            string version, string os, string av)
        {
            // TakeFirst records the step before the request is queued; a repeat call for the same
            // install and step returns false without queuing.
            if (rec == null || !TakeFirst(rec.Install, step)) return false;
            QueueSteps(new JavaScriptSerializer().Serialize(FirstRequest(
                rec, step, ok, ok ? "" : StepCause(error), ok ? "" : StepCode(error), version, os, av)));
            // Flushing sends the whole queue, including requests left by earlier retryable
            // failures.
            FlushSteps();
            return true;
        }

        /// <summary>
        /// Keeps entries with a body queued within KeepDays (2592000 seconds), then the last
        /// KeepPending; entries are appended in order, so 53 fresh entries keep the newest 50.
        /// </summary>
        private List<Pending> Trim(List<Pending> list)
        {
            long oldest = Now() - KeepDays * 86400;
            var kept = list.Where(p => p != null && p.body != null && p.queued >= oldest).ToList();
            return kept.Count > KeepPending ? kept.GetRange(kept.Count - KeepPending, KeepPending) : kept;
        }
        /// <summary>
        /// A trimmed copy for reading; the file itself is not rewritten.
        /// </summary>
        public List<string> PendingSteps()
        {
            lock (gate)
            {
                return Trim(Load<List<Pending>>("pending-app-steps.json")
                    ?? new List<Pending>()).Select(p => p.body).ToList();
            }
        }
        public int FlushSteps()
        {
            // Sends from the head while holding gate, so other writers of these files wait for the
            // network. Until Begin wires Send, the default returns not_wired, which counts as
            // retryable and leaves the queue intact.
            lock (gate)
            {
                var queue = Trim(Load<List<Pending>>("pending-app-steps.json") ?? new List<Pending>());
                int sent = 0;
                while (queue.Count > 0)
                {
                    Dictionary<string, object> request = null;
                    try { request = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                         queue[0].body); }
                    catch { request = null; }
                    // A body that no longer parses is treated like invalid_request and dropped.
                    string error = request == null ? "invalid_request" : Send.Invoke(request);
                    // A retryable error stops at the head entry, keeping it and all behind it in
                    // order.
                    if (error != null && error != "invalid_request") break;
                    if (error == null) sent++;
                    queue.RemoveAt(0);
                }
                // Saved even when nothing was sent, which stores the trimmed queue.
                Save("pending-app-steps.json", queue);
                return sent;
            }
        }

        /// <summary>
        /// states maps each check key to its last state; pending holds changes waiting for
        /// FlushHealth.
        /// </summary>
        private sealed class HealthFile {
            public long checked_at;
            public Dictionary<string, string> states = new Dictionary<string, string>();
            public List<HealthItem> pending = new List<HealthItem>();
        }

        /// <summary>Compares the found items with the stored states, queues what changed
        ///     (a check no longer found is queued as restored) and returns the changes.</summary>
        public List<HealthItem> Changes(List<HealthItem> found)
        {
            lock (gate)
            {
                var file = Load<HealthFile>("health.json") ?? new HealthFile();
                if (file.states == null) file.states = new Dictionary<string, string>();
                if (file.pending == null) file.pending = new List<HealthItem>();
                long now = Now();
                var changes = new List<HealthItem>();
                var latest = new Dictionary<string, string>();
                foreach (var h in found)
                {
                    string key = h.Key();
                    // Only the first item per Key is persisted and compared.
                    if (latest.ContainsKey(key)) continue;   // one persisted row per check
                    latest[key] = h.state;
                    string prev;
                    // A key not stored before, or stored with another state, is a change.
                    if (!file.states.TryGetValue(key, out prev) || prev != h.state) changes.Add(h);
                }
                // Stored keys absent now become restored items; the key is split at its first bar,
                // so service_running|stopped gives check service_running and detail stopped, and a
                // key without a bar becomes the check with empty detail.
                foreach (var kv in file.states)
                {
                    if (latest.ContainsKey(kv.Key)) continue;
                    int bar = kv.Key.IndexOf('|');
                    string det = bar < 0 ? "" : kv.Key.Substring(bar + 1);
                    changes.Add(new HealthItem { check = bar < 0 ? kv.Key : kv.Key.Substring(0, bar),
                        detail = det, state = "restored", culprit = "unknown",
                        at = now });
                }
                file.pending.AddRange(changes);
                long oldest = now - KeepDays * 86400;
                // Pending changes older than KeepDays are dropped, then only the newest
                // KeepPending kept.
                file.pending = file.pending.Where(h => h.at >= oldest).ToList();
                if (file.pending.Count > KeepPending)
                    file.pending = file.pending.GetRange(file.pending.Count - KeepPending, KeepPending);
                // Replacing states with latest forgets restored keys, so each restoration is
                // reported once.
                file.states = latest;
                file.checked_at = now;
                Save("health.json", file);
                return changes;
            }
        }
        public List<HealthItem> PendingHealth()
        {
            lock (gate)
            {
                var file = Load<HealthFile>("health.json");
                return file == null || file.pending == null
                    ? new List<HealthItem>() : new List<HealthItem>(file.pending);
            }
        }
        private void DropHealth(int n)
        {
            lock (gate)
            {
                var file = Load<HealthFile>("health.json");
                if (file == null || file.pending == null) return;
                // Removes at most n from the front, the items FlushHealth took with Take.
                file.pending.RemoveRange(0, Math.Min(n, file.pending.Count));
                Save("health.json", file);
            }
        }

        public Dictionary<string, object> TelemetryRequest(string token,
            List<HealthItem> health, List<ConflictRow> conflicts,
            string version, string os, string av, string install)
        {
            // Null lists become empty arrays, so the request carries both health and conflicts
            // even when one is empty.
            return new Dictionary<string, object> {
                { "action", "telemetry" }, { "token", token },
                { "client_version", version }, { "client_os", "windows" },
                { "os_version", os ?? "" }, { "av", av ?? "" }, { "install", install ?? "" },
                { "health", (health ?? new List<HealthItem>()).Select(h =>
                    new Dictionary<string, object> { { "check", h.check }, { "state", h.state },
                        { "culprit", h.culprit }, { "detail", h.detail }, { "at", h.at } }).ToArray() },
                { "conflicts", (conflicts ?? new List<ConflictRow>()).Select(c =>
                    new Dictionary<string, object> { { "day", c.day }, { "app", c.app }, { "kind", c.kind },
                        { "count", c.count }, { "first", c.first }, { "last", c.last } }).ToArray() } };
        }

        /// <summary>At most once per ConflictEvery seconds; the slot is claimed before the
        ///     request and the sent counts are recorded afterwards.</summary>
        public int UploadConflicts(string version, string os, string av, string install)
        {
            if (!HelpImprove) return 0;
            string token = Token.Invoke();
            if (string.IsNullOrEmpty(token)) return 0;
            List<ConflictRow> batch;
            lock (gate)
            {
                var file = Load<ConflictFile>("conflicts.json") ?? new ConflictFile();
                file.rows = Fresh(file.rows ?? new List<ConflictRow>());
                long now = Now();
                var pending = file.rows.Where(r => r.count > r.sent).ToList();
                if (pending.Count == 0) return 0;
                // Skips when the last slot was claimed less than ConflictEvery seconds ago: with
                // sent_at 1000, now 4000 is 3000 seconds later and skips, now 4600 sends. A now
                // earlier than sent_at, after the clock moved back, does not hold the upload.
                if (file.sent_at > 0 && now - file.sent_at < ConflictEvery && now >= file.sent_at) return 0;
                // The copies leave sent at zero and freeze count, so increments made during the
                // send are not marked as sent.
                batch = pending.Take(MaxConflicts)
                    .Select(r => new ConflictRow { day = r.day, app = r.app, kind = r.kind,
                        count = r.count, first = r.first, last = r.last }).ToList();
                // The slot is claimed and saved before sending, so a failed send still waits a
                // full interval before the next try.
                file.sent_at = now;
                Save("conflicts.json", file);
            }
            string error = Send.Invoke(TelemetryRequest(token, null, batch, version, os, av, install));
            // A retryable error leaves sent unchanged, so the rows stay pending.
            if (error != null && error != "invalid_request") return 0;
            lock (gate)
            {
                var file = Load<ConflictFile>("conflicts.json") ?? new ConflictFile();
                file.rows = file.rows ?? new List<ConflictRow>();
                foreach (var b in batch)
                {
                    var row = file.rows.FirstOrDefault(
                        r => r.day == b.day && r.app == b.app && r.kind == b.kind);
                    // Max keeps a higher sent from another upload; counts added meanwhile stay
                    // above sent and go out next time.
                    if (row != null) row.sent = Math.Max(row.sent, b.count);
                }
                Save("conflicts.json", file);
            }
            // invalid_request marks the rows sent yet reports 0.
            return error == null ? batch.Count : 0;
        }

        /// <summary>The diagnostic line, at most MetaMax bytes: the recent disconnections
        ///     ride along capped at five, and an oversized line is shrunk and rebuilt.</summary>
        public static string MetaLine(MetaFacts f)
        {
            // Caps applied before the first build: five breaks, three renewals, four bad
            // addresses.
            var breaks = (f.Breaks ?? new List<Interruption>()).Take(5).ToList();
            var renew = (f.Renew ?? new List<Dictionary<string, object>>()).Take(3).ToList();
            var bad = (f.Bad ?? new List<string>()).Take(4).ToList();
            IEnumerable<HealthItem> health = f.Check;
            string leaveSelf = f.Security ?? "", leaveSingle = f.Av ?? "";
            for (int step = 0; ; step++)
            {
                var payload = new Dictionary<string, object> { { "version", f.Version ?? "" }, { "os", f.Os ?? "" },
                    { "av", leaveSingle }, { "security", leaveSelf }, { "install", f.Install ?? "" },
                    { "api", new Dictionary<string, object> { { "current", f.Api ?? "" },
                        { "bad", bad.ToArray() } } },
                    { "renew", renew.ToArray() } };
                if (health != null)
                {
                    // A check in state ok carries an empty culprit.
                    payload["selfcheck"] = health.Select(c => new Dictionary<string, object> {
                        { "check", c.check }, { "state", c.state },
                        { "culprit", c.state == "ok" ? "" : c.culprit } }).ToArray();
                }
                payload["breaks"] = breaks.Select(b => new Dictionary<string, object> {
                    { "at", b.at }, { "reason", b.reason }, { "outcome", b.outcome },
                    { "seconds", b.seconds }, { "line", b.line } }).ToArray();
                // blocked is an empty array on every build.
                payload["blocked"] = new object[0];
                string line = "#meta " + new JavaScriptSerializer().Serialize(payload);
                // Size counts UTF-8 bytes including the #meta prefix. When too big, one item goes
                // per pass and the line is rebuilt: breaks from the end, renewals down to one, bad
                // addresses, the whole selfcheck, security, then av; with nothing left to cut the
                // line carries only the version.
                if (System.Text.Encoding.UTF8.GetByteCount(line) <= MetaMax) return line;
                // Oversized: shrink and rebuild.
                if (breaks.Count > 0) breaks.RemoveAt(breaks.Count - 1);
                else if (renew.Count > 1) renew.RemoveAt(renew.Count - 1);
                else if (bad.Count > 0) bad.RemoveAt(bad.Count - 1);
                else if (health != null) health = null;
                else if (leaveSelf.Length > 0) leaveSelf = "";
                else if (leaveSingle.Length > 0) leaveSingle = "";
                else return "#meta {\"version\":" + new JavaScriptSerializer().Serialize(f.Version ?? "") + "}";
            }
        }
    }
}
