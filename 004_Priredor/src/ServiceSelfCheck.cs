/*
 * Answers two diagnostic requests from the service. Run reports file, service and filter-engine
 * states, passing every host-supplied string through Safe. It runs the leftover-rule check and the
 * WFP trial only after the engine opens, and only inside engine.WhenIdle. Health returns the
 * HealthWatch's last published issue list plus as many of the newest queued report bodies as fit a
 * byte budget. HealthWatch.Run makes one pass of its own: it finds missing or altered components
 * and an unexpected service start type, then blames a security product. It prompts and reports at
 * most once per issue per local day, publishes the list under its lock, and persists the day maps
 * through Save so the next pass can Read them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Priredor {
    /// <summary>
    /// files and services map each checked name to a sanitized state. start_type is the raw value
    /// from IHostChecks.StartType, which WindowsHostChecks gives as -1 when it cannot be read.
    /// </summary>
    public sealed class SelfCheckReply : VpnReply {
        public Dictionary<string, string> files;
        public Dictionary<string, string> services;
        public string filter_engine;
        public string trial;
        public bool leftover_rules;
        public int start_type;
    }

    /// <summary>
    /// Budget caps how much of the pending queue Health copies, counted as UTF-8 bytes plus 8 per
    /// body. pending_count still gives the full queue length.
    /// </summary>
    public sealed class HealthReply : VpnReply {
        public const int Budget = 10000;
        public List<Dictionary<string, object>> issues;
        public List<string> pending;
        public int pending_count;
        public string checked_at;
    }

    public static class ServiceSelfCheck {
        /// <summary>
        /// Each name is checked by FileState relative to the host's root, and the names double as
        /// the keys of SelfCheckReply.files.
        /// </summary>
        public static readonly string[] Files = {
            "Priredor.exe", "priredor-client.exe", "BrinoTra.exe",
            "wstunnel.exe", "sing-box.exe", "geosite-cn.srs", "geoip-cn.srs",
            "brand-logo-wide.png"
        };

        public static readonly string[] SystemServices = { "BFE", "MpsSvc" };

        /// <summary>
        /// Lets in callers that are interactive or administrators, and refuses any request that
        /// carries tunnel, key or payload fields.
        /// </summary>
        static void Authorize(VpnRequest r, Caller caller) {
            if (caller == null || string.IsNullOrEmpty(caller.Sid) ||
                (!caller.Interactive && !caller.Administrator)) {
                throw new ArgumentException("unauthorized_caller");
            }
            if (r.private_key != null || r.session_id != null || r.expires_at != null ||
                r.settings != null || r.routing != null || r.zone != null || r.payload != null ||
                r.signature != null || r.down_mbps != null)
                throw new ArgumentException("unexpected_fields");
        }

        /// <summary>
        /// The cheap checks always run. For example, a FilterEngine result of "access denied" fails
        /// Safe because of its space and becomes wfp_open_failed, so the reply returns early with
        /// trial "skipped".
        /// </summary>
        public static SelfCheckReply Run(VpnRequest r, Caller caller, IHostChecks host, TunnelEngine engine) {
            Authorize(r, caller);
            var reply = new SelfCheckReply {
                state = "selfcheck",
                files = new Dictionary<string, string>(StringComparer.Ordinal),
                services = new Dictionary<string, string>(StringComparer.Ordinal)
            };
            foreach (var f in Files) reply.files[f] = Safe(host.FileState(f), "unknown");
            foreach (var s in SystemServices) reply.services[s] = Safe(host.ServiceState(s), "unknown");
            reply.filter_engine = Safe(host.FilterEngine(), "wfp_open_failed");
            reply.start_type = host.StartType();
            if (reply.filter_engine != "ok") {
                reply.trial = "skipped";
                return reply;
            }
            // Both WFP probes run inside one WhenIdle callback. A null result is reported as
            // skipped_session and leaves leftover_rules false.
            var observed = engine.WhenIdle(delegate {
                return Tuple.Create(host.LeftoverRules(), Safe(host.Trial(), "wfp_trial_failed"));
            });
            if (observed == null) reply.trial = "skipped_session";
            else {
                reply.leftover_rules = observed.Item1;
                reply.trial = observed.Item2;
            }
            return reply;
        }

        // ---- health watch ----

        public static HealthReply Health(VpnRequest r, Caller caller, HealthWatch watch, StepReport.Queue queue) {
            // Reads the watch's last published list. checked_at stays null until a Run has
            // completed.
            Authorize(r, caller);
            var reply = new HealthReply {
                state = "health",
                issues = watch.Current().ConvertAll(i => i.Wire()),
                pending = new List<string>(),
                checked_at = watch.CheckedAt == DateTime.MinValue ? null : watch.CheckedAt.ToString("o")
            };
            var bodies = queue == null ? new List<string>() : queue.Bodies();
            reply.pending_count = bodies.Count;
            int used = 0;
            // Walks from the newest body back, adding each body's UTF-8 size plus 8, and stops at
            // the first body that would exceed Budget. Insert(0) keeps the bodies in queue order.
            // Example: three bodies of 4000 bytes cost 4008, 8016, then 12024, so only the newest
            // two are sent while pending_count is 3.
            for (int i = bodies.Count - 1; i >= 0; i--) {
                used += Encoding.UTF8.GetByteCount(bodies[i]) + 8;
                if (used > HealthReply.Budget) break;
                reply.pending.Insert(0, bodies[i]);
            }
            return reply;
        }

        /// <summary>
        /// Accepts only strings of at most 64 ASCII letters, digits and underscores. Null, or
        /// anything else, is replaced by the fallback, so free-form host text never reaches the
        /// reply.
        /// </summary>
        static string Safe(string v, string otherwise) {
            return v != null && v.Length <= 64 &&
                v.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')
                ? v : otherwise;
        }
    }

    /// <summary>
    /// Key joins check, state and file, and it is what the daily reported and prompted maps are
    /// keyed by. Both Wire and Entry leave File out.
    /// </summary>
    public sealed class HealthIssue {
        public string Check;
        public string State;
        public string Culprit = "unknown";
        public string Detail = "";
        public string File;
        public long At;

        public string Key { get { return Check + "|" + State + "|" + (File ?? ""); } }

        public Dictionary<string, object> Wire() {
            return new Dictionary<string, object>
            {
                { "check", Check }, { "state", State }, { "culprit", Culprit },
                { "detail", Detail }, { "at", At }
            };
        }

        public HealthEntry Entry() {
            return new HealthEntry { Check = Check, State = State, Culprit = Culprit, Detail = Detail, At = At };
        }
    }

    public sealed class HealthWatch {
        /// <summary>
        /// Marker key in the prompted map showing that a prompt was already shown today, which
        /// limits prompts to one per day across all issues.
        /// </summary>
        const string PromptedToday = "*";
        /// <summary>
        /// Components[0] is treated as the main program: Check maps it to app_files, and Prompt
        /// words its message differently when that file is gone.
        /// </summary>
        public static readonly string[] Components = {
            "Priredor.exe", "priredor-client.exe", "sing-box.exe", "wstunnel.exe" };

        /// <summary>
        /// A service report is sent only when one of these files is missing.
        /// </summary>
        public static readonly string[] Unreportable = {
            "Priredor.exe", "priredor-client.exe" };

        public IHostChecks Host;
        public Func<DateTime> Clock = () => DateTime.UtcNow;
        /// <summary>
        /// The hooks default to no-ops, so a watch with only Host set still runs. If Protected
        /// throws, the pass behaves as locked and sends neither reports nor pending items.
        /// </summary>
        public Func<bool> Protected = () => false;
        public Func<SecurityProducts.Snapshot> Look = () => new SecurityProducts.Snapshot();

        public Action<string> Notify = _ => { };

        public Action<StepBatch> Report = _ => { };
        public Action FlushPending = () => { };

        readonly object gate = new object();
        public Func<bool> PromptOn = () => true;
        public DateTime CheckedAt = DateTime.MinValue;
        // Writer-owned snapshot, replaced whole under gate.
        List<HealthIssue> current = new List<HealthIssue>();

        public Func<SecurityProducts.Snapshot, StepBatch> Batch =
            _ => new StepBatch { Source = "service" };
        public Func<string> Load = () => null;
        public Action<string> Save = _ => { };

        /// <summary>
        /// Maps the install value kept in saved state to the one to report. If it throws, the old
        /// value is kept.
        /// </summary>
        public Func<string, string> InstallOf = kept => kept;

        /// <summary>
        /// Returns a copy, so callers can enumerate it while Run swaps in a new list.
        /// </summary>
        public List<HealthIssue> Current() { lock (gate) return new List<HealthIssue>(current); }

        static string Check(string file) { return file == Components[0] ? "app_files" : "core_files"; }

        /// <summary>
        /// Names the service Start registry values. Find never passes 2, the automatic start it
        /// expects. Example: 4 gives disabled and 7 gives start_7.
        /// </summary>
        static string StartName(int start) {
            switch (start) {
                case 0: return "boot";
                case 1: return "system";
                case 3: return "demand";
                case 4: return "disabled";
                default: return "start_" + start.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // Everything wrong right now. Manifest hashes may be unavailable; files are still checked.
        public List<HealthIssue> Find() {
            // A missing manifest or a throwing Manifest call only disables the hash comparison;
            // files are still checked. An empty file counts as missing.
            long at = StepReport.Unix(Clock());
            var issues = new List<HealthIssue>();
            IDictionary<string, string> sums = null;
            try { sums = Host.Manifest(); } catch { }
            foreach (var file in Components) {
                string state = Host.FileState(file), digest = null;
                if (state == "missing" || state == "empty") {
                    issues.Add(new HealthIssue { Check = Check(file), State = "missing", File = file, Detail = file, At = at });
                } else {
                    // changed needs a manifest entry, a hash that could be computed and a
                    // case-insensitive mismatch. digest first holds the manifest value and is then
                    // overwritten with the computed hash, which is compared with sums[file].
                    bool altered = sums != null && sums.TryGetValue(file, out digest) && digest != null &&
                        (digest = Host.Sha256(file)) != null && !string.Equals(digest, sums[file], StringComparison.OrdinalIgnoreCase);
                    if (altered) issues.Add(new HealthIssue { Check = Check(file), State = "changed", File = file, Detail = file, At = at });
                }
            }
            int start = Host.StartType();
            // A value of -1 means the start type could not be read, so nothing is reported.
            if (start >= 0 && start != 2)
                issues.Add(new HealthIssue { Check = "service_start_type", State = "changed",
                    File = "BrinoTra", Detail = StartName(start), At = at });
            return issues;
        }

        /// <summary>
        /// A detection counts only when its file name matches the issue's file, ignoring case. The
        /// culprit then becomes defender and the detail becomes the threat name in place of the
        /// file name. Otherwise the culprit comes from SecurityProducts.Culprit.
        /// </summary>
        static void Blame(List<HealthIssue> issues, SecurityProducts.Snapshot s) {
            foreach (var issue in issues) {
                var threat = SecurityProducts.Caught(s, issue.File);
                if (threat != null && string.Equals(Path.GetFileName(threat.File ?? ""), issue.File,
                    StringComparison.OrdinalIgnoreCase)) {
                    issue.Culprit = "defender";
                    issue.Detail = threat.Name;
                } else issue.Culprit = SecurityProducts.Culprit(s, 0, issue.File);
            }
        }

        // One pass of the watch: find, blame, notify, report, publish, persist.
        public void Run() {
            var issues = Find();
            var snapshot = (SecurityProducts.Snapshot)null;
            if (issues.Count > 0) {
                // Only a damaged install pays for a process/WMI sweep.
                try { snapshot = Look(); } catch { }
                // If Look fails or returns null, an empty snapshot is still passed to Blame and
                // later to Prompt and Batch.
                if (snapshot == null) snapshot = new SecurityProducts.Snapshot();
                Blame(issues, snapshot);
            }

            // Every action below is keyed to one local day, so each runs at most once per
            // event per day.
            var local = Clock();
            local = local.ToLocalTime();
            string today = local.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var state = Read();
            // Days keeps only entries stamped with today, so an issue recorded on an earlier day
            // drops out of both maps and may prompt or report again.
            var reported = Days(state, "reported", today);
            var prompted = Days(state, "prompted", today);

            bool locked = false;
            // An exception counts as protected, which suppresses reporting and flushing but not
            // the prompt.
            try { locked = Protected(); } catch { locked = true; }
            object keptValue;
            var kept = state != null && state.TryGetValue("install", out keptValue) ? keptValue as string : null;
            bool allow = true;
            try { allow = PromptOn(); } catch { }
            var gone = issues.Where(i => i.State == "missing" && !prompted.ContainsKey(i.Key)).ToList();
            // Prompts only for missing files not yet prompted today, and at most once a day
            // overall. The keys are marked even when Notify throws, so a failed prompt is not
            // retried that day.
            if (gone.Count > 0 && allow && !prompted.ContainsKey(PromptedToday)) {
                try { Notify(Prompt(gone, snapshot)); } catch { }
                foreach (var i in gone) prompted[i.Key] = today;
                prompted[PromptedToday] = today;
            }

            // Reporting is triggered by a missing Unreportable file, but it then includes up to
            // ten not-yet-reported issues of any state. For example, a changed sing-box.exe is
            // sent alongside a missing Priredor.exe.
            if (!locked && issues.Any(i => i.State == "missing" && Unreportable.Contains(i.File))) {
                var fresh = issues.Where(i => !reported.ContainsKey(i.Key)).Take(10).ToList();
                if (fresh.Count > 0) {
                    try { kept = InstallOf(kept); } catch { }
                    try {
                        // Batch supplies the base, and install, source, steps and health are
                        // overwritten here. Nothing is sent unless StepReport.Valid accepts it,
                        // yet the issues are marked reported either way.
                        var steps = Batch(snapshot);
                        steps.Install = kept;
                        steps.Source = "service";
                        steps.Steps = new List<StepEntry>();
                        steps.Health = fresh.Select(i => i.Entry()).ToList();
                        if (StepReport.Valid(steps)) Report(steps);
                    } catch { }
                    foreach (var i in fresh) reported[i.Key] = today;
                }
            }

            if (!locked) { try { FlushPending(); } catch { } }

            bool held = false;
            // The issue list is replaced whole under gate, so Current never sees a partly built
            // list.
            Monitor.Enter(gate, ref held);
            try {
                current = issues;
                CheckedAt = Clock();
            } finally {
                if (held) Monitor.Exit(gate);
            }
            // Persists the day maps and the install value for the next pass's Read. A Save failure
            // is ignored, and the next pass reads whatever was saved before.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            try {
                Save(serializer.Serialize(new Dictionary<string, object>
                {
                    { "checked", CheckedAt.ToString("o") },
                    { "issues", issues.Select(i => i.Wire()).ToList() },
                    { "reported", reported },
                    { "prompted", prompted },
                    { "install", kept }
                }));
            } catch { }
        }

        /// <summary>
        /// Any load or parse failure yields null, which Days and the install lookup treat as no
        /// saved state.
        /// </summary>
        Dictionary<string, object> Read() {
            try {
                var text = Load();
                return text == null ? null : new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(text);
            } catch { return null; }
        }

        static Dictionary<string, string> Days(Dictionary<string, object> state, string name, string day) {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            object raw;
            if (state != null && state.TryGetValue(name, out raw)) {
                var dict = raw as Dictionary<string, object>;
                if (dict != null) foreach (var item in dict) if (item.Value as string == day) values[item.Key] = day;
            }
            return values;
        }

        // The culprit is named when known.
        public static string Prompt(List<HealthIssue> gone, SecurityProducts.Snapshot s) {
            // Picks the first known culprit among the missing issues. For defender, the text tells
            // the user to allow the program in the protection history and reinstall. Otherwise it
            // names the product from Display, if any, and asks the user to restore it from
            // quarantine, trust the install folder or reinstall.
            bool core = gone.Any(i => i.File == Components[0]);
            string what = core ? "主程序" : "组件";
            string culprit = gone.Select(i => i.Culprit).FirstOrDefault(c => c != null && c != "unknown") ?? "unknown";
            string location = SecurityProducts.Display(culprit, s);
            if (culprit == "defender")
                return "蜂速的" + what + "被 Windows 安全中心当成病毒删掉了（这是误报）。请打开「Windows 安全中心 → 病毒和威胁防护 → 保护历史记录」，找到蜂速点「允许」，再重新安装蜂速（下载地址 www.vpn-site.example/download）。";
            return "蜂速的" + what + "被安全软件删掉了" + (location.Length > 0 ? "（可能是：" + location + "）" : "")
                + "。请打开它的隔离区把蜂速恢复，并把蜂速的安装文件夹加入信任；或者重新安装蜂速（下载地址 www.vpn-site.example/download）。";
        }
    }
}
