/*
 * Keeps the local side of the counts: the help-improve setting, the step request queue, health
 * assessment from raw service facts, and per-day conflict rows, each in its own JSON file under
 * Dir. Writers take gate around each load, change and save, so the read-modify-write steps of
 * QueueSteps, Count, CountAllowed and the other locked methods do not interleave. Conflict rows
 * are keyed by local day, app and kind, pruned to today and yesterday, and marked as uploaded
 * through their sent field. Assess and ConflictApp are pure and touch no file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Priredor
{
    public sealed partial class Telemetry
    {
        /// <summary>
        /// The field name is the JSON key; a file that lacks the key deserializes with help_improve
        /// left at its initial true.
        /// </summary>
        private sealed class Prefs { public bool help_improve = true; }

        /// <summary>
        /// One install's steps already counted, with at as the Unix time it was first seen;
        /// TakeFirst keeps the 20 newest by at.
        /// </summary>
        private sealed class SeenInstall
        {
            public string install;
            public long at;
            public List<string> steps = new List<string>();
        }

        /// <summary>
        /// A request stored as serialized JSON plus the time it was queued, which Trim uses to age
        /// it out after KeepDays.
        /// </summary>
        private sealed class Pending
        {
            public long queued;
            public string body;
        }

        /// <summary>
        /// sent_at is the time of the last claimed upload slot, which UploadConflicts uses to space
        /// uploads ConflictEvery seconds apart.
        /// </summary>
        private sealed class ConflictFile
        {
            public long sent_at;
            public List<ConflictRow> rows = new List<ConflictRow>();
        }

        /// <summary>The app's own settings file. Absent file means on.</summary>
        public bool HelpImprove
        {
            get
            {
                // Load returns null for a missing, unreadable or malformed file, so each of these
                // reads as on.
                var p = Load<Prefs>("telemetry.json");
                return p == null || p.help_improve;
            }
            set
            {
                lock (gate) { Save("telemetry.json", new Prefs { help_improve = value }); }
            }
        }

        public void QueueSteps(string body)
        {
            lock (gate)
            {
                // QueueSteps, FlushSteps and Forward all hold gate around their load and save of
                // this file, so none overwrites entries another just wrote.
                var queue = Load<List<Pending>>("pending-app-steps.json") ?? new List<Pending>();
                queue.Add(new Pending { queued = Now(), body = body });
                // The new entry is last in the list, so the KeepPending cap in Trim removes older
                // entries first.
                Save("pending-app-steps.json", Trim(queue));
            }
        }

        /// <summary>
        /// Set by Probe: the fixed checks plus any service-reported items, read by Facts for the
        /// diagnostic line.
        /// </summary>
        public static List<HealthItem> LastCheck;
        /// <summary>
        /// Step bodies the service listed as pending in its last health answer; Startup forwards
        /// them into the step queue.
        /// </summary>
        public static List<string> LastPending = new List<string>();

        /// <summary>
        /// The checks Probe always lists in LastCheck, in this order, filled in as ok when Assess
        /// found nothing for them.
        /// </summary>
        public static readonly string[] Checked = {
            "service_registered", "service_running", "service_start_type", "core_files" };
        /// <summary>
        /// Pairs of incoming key and outgoing key for Relay: a body's platform value is sent as
        /// client_os, version as client_version and os as os_version; keys not listed here are
        /// dropped.
        /// </summary>
        private static readonly string[][] RelayKeys = {
            new[]{"install", "install"}, new[]{"platform", "client_os"}, new[]{"source", "source"}, new[]{"version", "client_version"},
            new[]{"os", "os_version"}, new[]{"av", "av"}, new[]{"security", "security"}, new[]{"machine", "machine"},
            new[]{"upgrade", "upgrade"}, new[]{"attempt", "attempt"}, new[]{"steps", "steps"}, new[]{"health", "health"} };

        /// <summary>
        /// CauseShape accepts up to 32 lowercase letters, digits or underscores, the empty string
        /// included; \z rejects the trailing newline that $ would allow. CodeChars matches each
        /// character StepCode turns into an underscore.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex
            CauseShape = new System.Text.RegularExpressions.Regex("^[a-z0-9_]{0,32}\\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant),
            CodeChars = new System.Text.RegularExpressions.Regex("[^A-Za-z0-9_.:x-]",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>The kill switch is checked before the token, and nothing is read or
        ///     sent when it is off. At most 5 batches per call; a retryable error keeps the rest.</summary>
        public int FlushHealth(string version, string os, string av, string install)
        {
            // Checked first, so with telemetry off the token is not requested and the health file
            // is not read.
            if (!HelpImprove) return 0;
            string token = Token();
            if (string.IsNullOrEmpty(token)) return 0;
            int sent = 0;
            // At most five batches of MaxHealth items, so one call sends at most 50 items.
            for (int batch = 0; batch < 5; batch++)
            {
                var items = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Take(PendingHealth(), MaxHealth));
                if (items.Count == 0) break;
                string error = Send(TelemetryRequest(token, items, null, version, os, av, install));
                // Any error other than invalid_request stops the loop with the batch still queued
                // for the next call; invalid_request is treated as permanent, so that batch is
                // dropped below without being counted.
                if (error != null && error != "invalid_request") break;   // retryable: keep
                // Removes from the front, the same items Take read; Changes appends new items at
                // the end.
                DropHealth(items.Count);
                if (error == null) sent += items.Count;
            }
            return sent;
        }

        public static List<HealthItem> Assess(bool registered, bool running, int startType,
            bool answered, bool clientPresent, IEnumerable<Dictionary<string, object>> serviceIssues,
            string culprit, long at)
        {
            // Builds the problem list from raw facts; a healthy machine yields an empty list, and
            // locally found items take culprit unknown when none is given.
            var found = new List<HealthItem>();
            Func<string, string, string, HealthItem> item = (c, s, d) => new HealthItem
                { check = c, state = s, detail = d, culprit = culprit ?? "unknown", at = at };
            // The running and start-type checks are made only for a registered service.
            if (!registered) found.Add(item("service_registered", "missing", "BrinoTra"));
            else
            {
                // Not running is reported as missing; running but with no data from the status
                // call as blocked.
                if (!running) found.Add(item("service_running", "missing", "stopped"));
                else if (!answered) found.Add(item("service_running", "blocked", "no_answer"));
                // startType -1 means the value was not read and is skipped; 2 is the automatic
                // start value and passes. For example 3 gives demand, 4 disabled, and 0 gives
                // start_0.
                if (startType >= 0 && startType != 2)
                    found.Add(item("service_start_type", "changed",
                        startType == 3 ? "demand" : (startType == 4 ? "disabled" : "start_" + startType)));
            }
            if (!clientPresent) found.Add(item("core_files", "missing", "priredor-client.exe"));
            // Service issues need string check and state; detail defaults to empty, culprit to
            // unknown, and at to the caller's time unless an int or long is given.
            foreach (var i in serviceIssues ?? new Dictionary<string, object>[0])
            {
                object check, state;
                if (i == null || !i.TryGetValue("check", out check) || !i.TryGetValue("state", out state)
                    || !(check is string) || !(state is string)) continue;
                var h = new HealthItem { check = (string)check, state = (string)state,
                    culprit = i.TryGetValue("culprit", out var c) && c is string cs ? cs : "unknown",
                    detail = i.TryGetValue("detail", out var dt) && dt is string ds ? ds : "",
                    at = i.TryGetValue("at", out var a) && (a is int || a is long)
                        ? Convert.ToInt64(a, System.Globalization.CultureInfo.InvariantCulture) : at };
                // A service item whose Key matches one already listed, local or an earlier service
                // item, is dropped.
                if (!found.Any(x => x.Key() == h.Key())) found.Add(h);
            }
            return found;
        }

        /// <summary>A bare lowercase binary name ending in .exe, or null when the name is
        ///     empty, holds a path or control character, or is longer than 64.</summary>
        public static string ConflictApp(string name)
        {
            // Examples: " Tool.EXE " becomes tool.exe, foo becomes foo.exe, and C:\x.exe is null
            // for its colon and backslash.
            string app = (name ?? "").Trim().ToLowerInvariant();
            if (app.Length == 0 || app.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                || app.Any(ch => ch < ' ' || ch == 127)) return null;
            if (!app.EndsWith(".exe", StringComparison.Ordinal)) app += ".exe";
            // Length is checked after .exe is added, so a 61-character name without extension
            // becomes 65 and is rejected.
            return app.Length > 64 ? null : app;
        }

        private string Day(DateTime utc)
        {
            // The local calendar date of a UTC instant, formatted invariantly so rows compare as
            // plain strings.
            return utc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>Only today's and yesterday's rows are kept.</summary>
        private List<ConflictRow> Fresh(List<ConflictRow> rows)
        {
            DateTime now = Clock();
            // Both dates come from one Clock reading; rows for any other day, and null rows, are
            // dropped.
            string today = Day(now), yesterday = Day(now.AddDays(-1));
            return rows.Where(r => r != null && (r.day == today || r.day == yesterday)).ToList();
        }

        public void Count(IEnumerable<string> names, string kind = "proxy_seen")
        {
            // Adds one to each distinct valid name's row for today and kind, creating it at count
            // 1; a name listed twice in one call counts once. The file is rewritten even when no
            // name is valid, which also stores the pruning.
            if (!HelpImprove) return;
            lock (gate)
            {
                var file = Load<ConflictFile>("conflicts.json") ?? new ConflictFile();
                file.rows = Fresh(file.rows ?? new List<ConflictRow>());
                long now = Now();
                string day = Day(Clock());
                foreach (string app in names.Select(n => ConflictApp(n)).Where(n => n != null).Distinct())
                {
                    var row = file.rows.FirstOrDefault(x => x.day == day && x.app == app && x.kind == kind);
                    if (row == null)
                        file.rows.Add(new ConflictRow { day = day, app = app, kind = kind, count = 1, first = now, last = now });
                    else
                    {
                        row.count++;
                        row.last = now;
                    }
                }
                Save("conflicts.json", file);
            }
        }

        /// <summary>One "allowed" row per binary and day; a binary already counted today
        ///     is not counted again.</summary>
        public void CountAllowed(IEnumerable<string> paths)
        {
            if (!HelpImprove || paths == null) return;
            var names = new List<string>();
            foreach (string p in paths)
            {
                // Path.GetFileName can throw on characters invalid in a path; such entries are
                // skipped.
                try { string n = ConflictApp(Path.GetFileName(p ?? "")); if (n != null) names.Add(n); }
                catch { }
            }
            if (names.Count == 0) return;
            lock (gate)
            {
                var file = Load<ConflictFile>("conflicts.json") ?? new ConflictFile();
                file.rows = Fresh(file.rows ?? new List<ConflictRow>());
                long now = Now();
                string day = Day(Clock());
                bool changed = false;
                foreach (string app in System.Linq.Enumerable.Distinct(names))
                {
                    // An existing allowed row for today blocks a second one, so allowed rows keep
                    // count 1.
                    if (System.Linq.Enumerable.Any(file.rows, x => x.day == day && x.app == app && x.kind == "allowed")) continue;
                    file.rows.Add(new ConflictRow { day = day, app = app, kind = "allowed", count = 1, first = now, last = now });
                    changed = true;
                }
                // Saved only when a row was added, so pruning by Fresh alone is not written back.
                if (changed) Save("conflicts.json", file);
            }
        }

        /// <summary>
        /// Rows with count above sent, meaning occurrences added since the last recorded upload.
        /// </summary>
        public List<ConflictRow> ConflictRows()
        {
            lock (gate)
            {
                var f = Load<ConflictFile>("conflicts.json");
                return f == null || f.rows == null ? new List<ConflictRow>() :
                    System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Fresh(f.rows), r => r.count > r.sent));
            }
        }

        /// <summary>What the diagnostic line carries, as plain data so the line can be pure.</summary>
        public sealed class MetaFacts
        {
            public string Version;
            public string Os;
            public string Av;
            public string Security;
            public string Install;
            public string Api;
            public List<string> Bad = new List<string>();
            /// <summary>
            /// Stays null when no self-check has run; MetaLine then leaves selfcheck out of the
            /// line.
            /// </summary>
            public List<HealthItem> Check;
            /// <summary>
            /// Already flattened renewal entries as Facts builds them, each with at, ok, error, ms
            /// and ip.
            /// </summary>
            public List<Dictionary<string, object>> Renew = new List<Dictionary<string, object>>();
            public List<Interruption> Breaks = new List<Interruption>();
        }
    }
}
