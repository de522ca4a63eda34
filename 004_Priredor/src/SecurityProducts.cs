using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Priredor {

    // Which security products are about, and whether Windows blocked this program.
    public static class SecurityProducts {

        public const string Defender = "Defender";   // Windows' own protection
        public const int RecentDays = 3;      // a detection of our own file counts this long
        public const int JustNowMinutes = 60;      // any detection this recent counts

        // each product's PROCESSES (running ones only -- their folders hold rules, not spyware),
        // then the name it carries when REGISTERED
        public static readonly string[][] Guards = {
            new[] { "360安全卫士", "360tray", "ZhuDongFangYu", "360safe" },
            new[] { "360杀毒", "360sd", "360rp" },
            new[] { "火绒", "HipsTray", "HipsDaemon", "usysdiag" },
            new[] { "腾讯电脑管家", "QQPCTray", "QQPCRTP" },
            new[] { "金山毒霸", "kxetray", "kxescore" },
            new[] { "2345安全卫士", "2345SafeTray", "2345SafeCenterSvc" },
            new[] { "卡巴斯基", "avp" },
            new[] { "诺顿", "NortonSecurity", "ns" },
            new[] { "迈克菲", "mcshield", "McUICnt" },
            new[] { "ESET", "ekrn", "egui" },
            new[] { "Avast", "AvastSvc", "AvastUI" },
            new[] { "AVG", "AVGSvc", "AVGUI" },
            new[] { "Bitdefender", "bdagent", "vsserv" },
        };

        // A registered display name, matched by substring, to the product's name (the first
        // entry). 360 ships several, so the more specific 360 names are checked first.
        static readonly string[][] Aliases = {
            new[] {
                Defender, "Windows Defender", "Microsoft Defender" },
            new[] { "360杀毒", "360杀毒", "360 Total Security Antivirus", "360sd" },
            new[] { "360安全卫士", "360安全卫士", "360 Total Security", "360" },
            new[] { "火绒", "火绒", "Huorong" },
            new[] { "腾讯电脑管家", "腾讯电脑管家", "电脑管家", "Tencent" },
            new[] { "金山毒霸", "金山毒霸", "毒霸", "Kingsoft" },
            new[] { "2345安全卫士", "2345" },
            new[] { "卡巴斯基", "Kaspersky", "卡巴斯基" },
            new[] { "诺顿", "Norton" },
            new[] { "迈克菲", "McAfee" },
            new[] { "ESET", "ESET" },
            new[] { "Avast", "Avast" },
            new[] { "AVG", "AVG" },
            new[] { "Bitdefender", "Bitdefender" },
        };

        // the key the program REPORTS for each commercial product it can name.
        // NOT Defender: that is the operating system's own protection, and only its OWN
        // detections (removed in quarantine) say that it was the one that blocked us.
        static readonly Dictionary<string, string> Culprits = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "360安全卫士", "360" }, { "360杀毒", "360" },
            { "金山毒霸", "kingsoft" }, { "火绒", "huorong" },
            { "腾讯电脑管家", "tencent" }, { "2345安全卫士", "2345" },
        };
        static readonly string[] CulpritOrder =
            { "360", "kingsoft", "huorong", "tencent", "2345", "other_av" };

        static readonly Regex ThreatShape =
            new Regex(@"^[A-Za-z0-9 _.:;,/!+()\-]{1,80}\z", RegexOptions.CultureInvariant);

        // Turn a product's registered name into the product name used here. A name we do
        // not recognise is cleaned up rather than sent on: tell us what is there.
        public static string Normalize(string displayName) {
            if (string.IsNullOrEmpty(displayName)) return null;
            // Lists are searched in order and the first substring hit wins. That is why Defender
            // comes first and the bare "360" comes after the specific 360 names.
            foreach (string[] alias in Aliases)
                for (int i = 1; i < alias.Length; i++)
                    if (displayName.IndexOf(alias[i], StringComparison.OrdinalIgnoreCase) >= 0) return alias[0];
            // a name we don't know, put through so a person can tell you what they have. Send
            // only printable characters without the field separator, and never more of it than
            // the report has room for.
            var b = new StringBuilder();
            var t = displayName.Trim();
            for (int i = 0; i < t.Length && b.Length < 40; i++) {
                char c = t[i];
                // 0x3B is ';', the report's field separator. It and control characters become
                // spaces, and at most 40 characters are kept.
                b.Append(c >= 0x20 && c != 0x3B ? c : ' ');
            }
            var clean = b.ToString().Trim();
            // A name that is all blanks or separators gives null, and Look then skips the row.
            return clean.Length == 0 ? null : clean;
        }
        // What is running and registered, for the report -- names only, never installed
        // version strings. The NAMES of the protection present, by PRODUCT (a multi-process
        // product counts once), and only what is there.
        public static string Names(Snapshot s) {
            // A null Running or Registered list is treated as empty. Process names are compared
            // case-insensitively and exactly.
            var running = new HashSet<string>(s.Running ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var shown = new List<string>();
            // exact process names, not substrings
            foreach (string[] g in Guards)
                if (g.Skip(1).Any(running.Contains)) shown.Add(g[0]);
            foreach (Product p in s.Registered ?? new List<Product>())
                if (p.On && p.Name != null && !shown.Contains(p.Name)) shown.Add(p.Name);
            return Join(shown);
        }
        public static string Security(Snapshot s) {
            var parts = new List<string>();
            if (s.DefenderRealtime.HasValue) parts.Add("defender=" + (s.DefenderRealtime.Value ? "on" : "off"));
            if (s.SmartAppControl.HasValue) parts.Add("sac=" + s.SmartAppControl.Value.ToString(CultureInfo.InvariantCulture));
            var caught = (s.Threats ?? new List<Threat>()).FirstOrDefault();
            // The threat name is stored unfiltered here, so any ';' in it is replaced to keep the
            // field separator unambiguous.
            if (caught != null) parts.Add("threat=" + caught.Name.Replace(";", ","));
            return Join(parts);
        }

        // Defender REMOVED something from this exact path recently, or anything just now.
        public static Threat Caught(Snapshot s, string file) {
            if (s == null || s.Threats == null) return null;
            foreach (Threat t in s.Threats) {
                // A detection stamped more than an hour after the snapshot is skipped. The hour
                // leaves room for clock differences between Defender and this machine.
                if (t == null || t.At > s.TakenAt.AddHours(1)) continue;
                // A null file makes every detection count as ours. Otherwise a match on the full
                // path or on the bare file name is enough, so a copy of our file in another folder
                // also counts.
                bool ours = file == null || String.Equals(t.File, file, StringComparison.OrdinalIgnoreCase)
                          || String.Equals(Path.GetFileName(t.File ?? ""), Path.GetFileName(file), StringComparison.OrdinalIgnoreCase);
                // This test must come before the just-now test so a recent match on our file wins.
                // Either way the first detection that passes is returned, in list order.
                if (t.At >= s.TakenAt.AddDays(-RecentDays) && ours) return t;  // recent, and OURS
                if (t.At >= s.TakenAt.AddMinutes(-JustNowMinutes)) return t;   // just now, and this run's
                // older detections are background noise
            }
            return null;
        }

        public static string Culprit(Snapshot s, int error = 0, string file = null) {
            if (Caught(s, file) != null) return "defender";   // OUR file, removed
            if (error == 4551) return "sac";               // Windows SAYS it was Smart App Control -- unambiguous
            // Names is built through Join and may have dropped products past its 160-byte limit,
            // so a product cut off there is not considered here.
            var names = new HashSet<string>(Names(s).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            var present = new HashSet<string>(
                names.Where(n => n != Defender).Select(n => Culprits.TryGetValue(n, out var c) ? c : "other_av"),
                StringComparer.Ordinal);
            // The first culprit in CulpritOrder wins. With 360 and 火绒 both present, the answer is
            // "360". Any product not in Culprits becomes "other_av" and ranks last.
            foreach (string c in CulpritOrder) if (present.Contains(c)) return c;
            // nothing but Defender present: it is not safe to say Defender
            return "unknown";
        }

        // The name a person reads for the culprit the program identified.
        public static string Display(string culprit, Snapshot s) {
            switch (culprit) {
                case "defender":  return "Windows 安全中心";
                // "360 杀毒" is shown only when 360杀毒 is present without 360安全卫士. Every other case
                // shows 安全卫士.
                case "360":       return s != null && Names(s).Contains("360杀毒") && !Names(s).Contains("360安全卫士") ? "360 杀毒" : "360 安全卫士";
                case "kingsoft":  return "金山毒霸";
                case "huorong":   return "火绒";
                case "tencent":   return "腾讯电脑管家";
                case "2345":      return "2345 安全卫士";
                case "sac":       return "Windows 智能应用控制";
                case "other_av":
                    // A product the table does not carry by its exact name: the first such name
                    // present, as a weak fallback, never Defender.
                    if (s == null) return "";
                    var raws = Names(s).Split(';');
                    // This returns the first name that is neither Defender nor in Culprits. A name
                    // dropped by Join is never shown.
                    string other = raws.FirstOrDefault(n => n.Length > 0 && n != Defender && !Culprits.ContainsKey(n));
                    return other ?? "";
            }
            return "";
        }

        // Defender's threat NAME, for naming an unsigned-package detection. Only names of the
        // shape Defender actually uses (e.g. Program:Win32/Wacapew.C!ml): vendor text goes to
        // the account and to the user's screen, so it is never passed on wholesale.
        public static string SafeThreat(string name) {
            // Null or anything outside the pattern gives null. The pattern allows 1 to 80 ASCII
            // letters, digits, spaces and a few punctuation marks.
            return name != null && ThreatShape.IsMatch(name) ? name : null;
        }

        // Defender's OWN removals under a folder, as {name, file} relative to it, newest first.
        // A detection counts once, by the first of its files under the folder; one whose threat
        // name is unknown or of an unexpected shape is left out.
        public static List<Threat> ThreatsUnder(string root, IEnumerable<Detection> detections, IDictionary<long, string> names) {
            var found = new List<Threat>();
            if (string.IsNullOrEmpty(root) || detections == null) return found;
            // The trailing backslash stops a root of C:\App from matching files under C:\AppData.
            string prefix = root.TrimEnd('\\') + "\\";
            foreach (Detection d in detections) {
                if (d == null || d.Resources == null) continue;
                // A detection with no known name, or a name that fails SafeThreat, is left out
                // entirely.
                if (names == null || !names.TryGetValue(d.ThreatId, out string name) || (name = SafeThreat(name)) == null)
                    continue;
                foreach (string r in d.Resources) {
                    string file = ResourcePath(r);
                    if (file == null || !file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    string rel = file.Substring(prefix.Length);
                    // A path that is the root itself, or that contains "..", is never reported as
                    // relative to the root.
                    if (rel.Length == 0 || rel.Contains("..")) {
                        continue;
                    }
                    found.Add(new Threat { Name = name, File = rel, At = d.At });
                    // Only the first matching resource is kept, so each detection appears once.
                    break;
                }
            }
            return found.OrderByDescending(t => t.At).ToList();
        }

        // "file:_C:\..." or "containerfile:_...->file:_C:\..." -> the FIRST real file named
        public static string ResourcePath(string resource) {
            if (resource == null) return null;
            int i = resource.IndexOf(":_", StringComparison.Ordinal);
            if (i < 0) return null;
            string scheme = resource.Substring(0, i);
            // Schemes other than file and containerfile name no file on disk and are ignored.
            if (scheme != "file" && scheme != "containerfile") return null;   // registry, amsi sample...
            string path = resource.Substring(i + 2);
            int arrow = path.IndexOf("->", StringComparison.Ordinal);
            // For a containerfile resource, only the part before "->" is kept, which is the outer
            // file.
            if (arrow >= 0) path = path.Substring(0, arrow);
            // Only a drive-letter path longer than three characters is accepted. A bare "C:\" or a
            // UNC path gives null.
            return path.Length > 3 && path[1] == ':' ? path : null;
        }

        // Every query stops on its own timeout, so a hung server cannot keep you from
        // installing. Produce only the low-volume summaries the report needs: process names,
        // product registration state, Defender realtime state, Defender detections under
        // the install, and Smart App Control's registry value.
        public static Snapshot Look(string root) {
            var s = new Snapshot();
            try {
                foreach (Process p in Process.GetProcesses()) {
                    using (p) {
                        // A process that exits or denies access while being read is skipped. The
                        // rest are still counted.
                        try { s.Running.Add(p.ProcessName); }
                        catch { }
                    }
                }
            }
            catch { }
            var rows = Within(2000, () => Query(
                "root\\SecurityCenter2", "SELECT displayName,productState FROM AntiVirusProduct"));
            if (rows != null) {
                foreach (var r in rows) {
                    string name = Normalize(r.ContainsKey("displayName") ? r["displayName"] as string : null);
                    if (name == null) continue;
                    uint state = 0;
                    // A productState that is missing or cannot be converted stays 0, which reads
                    // as off.
                    try { state = Convert.ToUInt32(r.ContainsKey("productState") ? r["productState"] : 0, CultureInfo.InvariantCulture); }
                    catch { }
                    var product = s.Registered.FirstOrDefault(p => p.Name == name);
                    // Several registered entries can map to the same product. The product counts
                    // as on if any of them is on.
                    if (product != null) product.On |= ProductOn(state); else
                        s.Registered.Add(new Product { Name = name, On = ProductOn(state) });
                }
            }
            var dfds = Within(2000, () => Query(
                "root\\Microsoft\\Windows\\Defender",
                "SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus"));
            // Realtime protection is taken from the first row only, and only when WMI returns a
            // real bool. Otherwise it stays null and is left out of the report.
            if (dfds != null && dfds.Count > 0 && dfds[0].ContainsKey("RealTimeProtectionEnabled")
                && dfds[0]["RealTimeProtectionEnabled"] is bool)
                s.DefenderRealtime = (bool)dfds[0]["RealTimeProtectionEnabled"];
            s.Threats = DefenderThreats(root);   // Defender's OWN removals under THIS install
            s.SmartAppControl = SmartAppControlState();
            return s;
        }

        // which threats Defender REMOVED under THIS install, newest first, capped and shape-
        // checked. MSFT_MpThreatDetection gives the detections; MSFT_MpThreat is asked only for
        // the names of at most 10 threats that touched the install, one query each.
        public static List<Threat> DefenderThreats(string root) {
            var rows = Within(2000, () => Query("root\\Microsoft\\Windows\\Defender",
                "SELECT ThreatID,Resources,InitialDetectionTime FROM MSFT_MpThreatDetection"));
            if (rows == null || rows.Count == 0) return new List<Threat>();
            var dets = new List<Detection>();
            foreach (var r in rows) {
                try {
                    // A row without ThreatID, or one that fails to convert, is dropped by the
                    // catch below.
                    var d = new Detection { ThreatId = Convert.ToInt64(r["ThreatID"], CultureInfo.InvariantCulture),
                                            Resources = r["Resources"] as string[] };
                    string when = r.ContainsKey("InitialDetectionTime") ? r["InitialDetectionTime"] as string : null;
                    // A missing detection time becomes DateTime.MinValue. That fails both time
                    // tests in Caught, so the detection is only reported, never blamed.
                    d.At = when != null ? ManagementDateTimeConverter.ToDateTime(when).ToUniversalTime() : DateTime.MinValue;
                    dets.Add(d);
                }
                catch { }   // a partial row is data for the report, never a crash in its path
            }
            // This prefix must match the one built in ThreatsUnder. Otherwise names would be
            // fetched for detections that are then dropped.
            var prefix = root.TrimEnd('\\') + "\\";
            var ids = dets.Where(d => d.Resources != null && d.Resources.Any(r => {
                    string p = ResourcePath(r);
                    return p != null && p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
                })).Select(d => d.ThreatId).Distinct().Take(10).ToList();
            var names = new Dictionary<long, string>();
            foreach (long id in ids) {
                var one = Within(2000, () => Query("root\\Microsoft\\Windows\\Defender",
                    "SELECT ThreatName FROM MSFT_MpThreat WHERE ThreatID=" + id.ToString(CultureInfo.InvariantCulture)));
                if (one != null && one.Count > 0 && one[0].ContainsKey("ThreatName"))
                    names[id] = one[0]["ThreatName"] as string;
            }
            return ThreatsUnder(root, dets, names);
        }

        // The product counts as ON when bit 0x10 of productState's second byte is set,
        // independent of definition age.
        public static bool ProductOn(uint productState) {
            // For example, 0x061000 >> 8 is 0x0610, and 0x0610 & 0x10 is 0x10, so the product is
            // on. For 0x060100, 0x0601 & 0x10 is 0, so it is off.
            return (productState >> 8 & 0x10) != 0;
        }

        // Microsoft's documented values (0 off, 1 evaluation, 2 on), as a number only.
        public static int? SmartAppControlState() {
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\CI\Policy")) {
                    object v = key == null ? null : key.GetValue("VerifiedAndReputablePolicyState");
                    // Only a DWORD of 0, 1 or 2 is returned. A missing key, another type or an
                    // out-of-range value gives null, so the report omits sac.
                    return v is int && (int)v >= 0 && (int)v <= 2 ? (int?)(int)v : null;
                }
            }
            catch { return null; }
        }

        static List<Dictionary<string, object>> Query(string scope, string query) {
            var rows = new List<Dictionary<string, object>>();
            using (var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(query)))
            using (ManagementObjectCollection results = searcher.Get()) {
                foreach (ManagementBaseObject o in results)
                using (o) {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    // Row keys are case-insensitive, so property lookups do not depend on how WMI
                    // cases the names.
                    foreach (PropertyData p in o.Properties) row[p.Name] = p.Value;
                    rows.Add(row);
                }
            }
            return rows;
        }

        // Runs `read` on a background thread and waits at most `ms` for it; a read that takes
        // longer, or fails, gives null and is abandoned.
        static T Within<T>(int ms, Func<T> read) where T : class {
            T result = null;
            var t = new Thread(() => { try { result = read(); } catch { } }) { IsBackground = true };
            t.Start();
            // On timeout the thread keeps running in the background and its result is ignored.
            // IsBackground stops it from holding the process open.
            return t.Join(ms) ? result : null;
        }

        // Keep each report field within 160 bytes, dropping parts from the end.
        static string Join(List<string> parts) {
            var list = new List<string>(parts);
            // For example, if three parts joined come to 170 bytes in UTF-8, the last part is
            // dropped and the check runs again. Chinese names count three bytes per character, so
            // they fill the 160 bytes faster.
            while (list.Count > 0 && Encoding.UTF8.GetByteCount(string.Join(";", list)) > 160)
                list.RemoveAt(list.Count - 1);
            return string.Join(";", list);
        }

        public sealed class Product { public string Name; public bool On; }
        public sealed class Threat { public string Name; public string File; public DateTime At; }
        public sealed class Snapshot {
            public List<string> Running = new List<string>();
            public List<Product> Registered = new List<Product>();
            public bool? DefenderRealtime;
            public List<Threat> Threats = new List<Threat>();
            public int? SmartAppControl;
            public DateTime TakenAt = DateTime.UtcNow;
        }
        // one row of MSFT_MpThreatDetection, reduced to the fields this program uses
        public sealed class Detection { public long ThreatId; public string[] Resources; public DateTime At; }
    }
}
