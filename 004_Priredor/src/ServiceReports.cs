using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Priredor {
    /// <summary>What the service's own health reports say about it and this machine.</summary>
    public static class ServiceReports {
        public static string Version() { return typeof(ServiceReports).Assembly.GetName().Version.ToString(); }
        /// <summary>The installer's cache, where it leaves its log and unsent steps.</summary>
        public static string CacheDirectory { get { return DefenderLog.CacheDir; } }
        /// <summary>An anonymous id of this machine: a hash of its MachineGuid, never the Guid itself.</summary>
        public static string Machine() {
            string guid = null;
            try { using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) guid = key == null ? null : key.GetValue("MachineGuid") as string; } catch { }
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(guid ?? Environment.MachineName))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
        }
        /// <summary>The install's report id: the kept one, else the installer's (Runtime\install-id), else a new one.</summary>
        public static string Install(string root, string kept) {
            var shape = new Regex("^[0-9a-f]{16}\\z");
            if (kept != null && shape.IsMatch(kept)) return kept;
            try {
                var file = Path.Combine(root, "Runtime", "install-id");
                var saved = File.Exists(file) ? File.ReadAllText(file).Trim() : null;
                if (saved != null && shape.IsMatch(saved)) return saved;
            } catch { }
            var b = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>The product's own browser, which ships its own sing-box core.</summary>
    public static class BrowserEngine {
        /// <summary>(DisplayName, InstallLocation) of every uninstall entry, both registry views.</summary>
        public static IEnumerable<Tuple<string, string>> HklmUninstallEntries() {
            var list = new List<Tuple<string, string>>();
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32})
                try {
                    using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        foreach (var name in root == null ? new string[0] : root.GetSubKeyNames())
                            using (var k = root.OpenSubKey(name))
                                if (k != null && k.GetValue("DisplayName") is string display) list.Add(Tuple.Create(display, k.GetValue("InstallLocation") as string));
                } catch { }
            return list;
        }
        /// <summary>The browser's core, &lt;InstallLocation&gt;\core\sing-box.exe of the product's
        /// browser entry, when it is there; else null.</summary>
        public static string Find(IEnumerable<Tuple<string, string>> entries = null, Func<string, bool> exists = null) {
            exists = exists ?? File.Exists;
            foreach (var e in entries ?? HklmUninstallEntries()) {
                if (e.Item1 == null || !e.Item1.StartsWith(Brand.Product, StringComparison.Ordinal) || !(e.Item1.Contains("浏览器") || e.Item1.Contains("Browser")) || string.IsNullOrEmpty(e.Item2)) continue;
                var core = Path.Combine(e.Item2, "core", "sing-box.exe");
                if (exists(core)) return core;
            }
            return null;
        }
        /// <summary>True when a running sing-box is the browser's own core.</summary>
        public static bool Is(string exe, string browser) {
            return exe != null && browser != null && string.Equals(Path.GetFullPath(exe), Path.GetFullPath(browser), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Transport events for the app ({kind, why, at}), queued by the runtime and
    /// handed out once with the next reply.</summary>
    public static class TransportEvents {
        static readonly List<Dictionary<string, object>> queue = new List<Dictionary<string, object>>();
        static readonly Regex Why = new Regex("^[a-z_]{1,20}\\z");
        public static void Add(string kind, string why, DateTime at) {
            if (!Why.IsMatch(why ?? "")) why = "other";
            lock (queue) { queue.Add(new Dictionary<string, object> { { "kind", kind }, { "why", why }, { "at", StepReport.Unix(at) } }); if (queue.Count > 32) queue.RemoveAt(0); }
        }
        public static List<Dictionary<string, object>> Drain() {
            lock (queue) { var all = new List<Dictionary<string, object>>(queue); queue.Clear(); return all; }
        }
    }
}
