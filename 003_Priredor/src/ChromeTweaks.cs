/*
 * Locates Chrome's per-user data folder, its profiles and its executable, then reads or rewrites
 * each profile's accept_languages preference by regex edits on the Preferences text rather than by
 * parsing JSON. ApplyLanguage writes a target list into profiles while Chrome is closed, first
 * recording each profile's prior value in a state file under LocalApplicationData. RestoreLanguage
 * writes those recorded values back and deletes that file, so a restore only makes sense after an
 * apply, and LanguagePending reports whether one is outstanding. The class also names
 * proxy-capable extensions found in profiles and reports a secure-DNS template that matches a list
 * of resolver name fragments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Priredor
{
    /// Chrome-only aids. Reads (Installed, Running, Profiles) never write. Language writes
    /// require Chrome to be closed, keep bytes in UTF-8 without a BOM, and restore from
    /// nothing but our own memory of the prior values.
    public static class ChromeTweaks
    {
        public static string UserData { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data"); } }
        private static string StatePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "chrome-language.json"); } }

        public static bool Installed() { return Directory.Exists(UserData); }

        public static bool Running()
        {
            // Matches any process named chrome, whichever install started it; the handles are
            // disposed even though only the count is used.
            var procs = Process.GetProcessesByName("chrome");
            try { return procs.Length > 0; }
            finally { foreach (var p in procs) p.Dispose(); }
        }

        public static string Executable()
        {
            // Search order is Program Files, then the 32-bit Program Files, then the per-user
            // install, and the first chrome.exe found wins; null means none exists.
            foreach (var root in new[] { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
            {
                if (String.IsNullOrEmpty(root)) continue;
                var exe = Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe");
                if (File.Exists(exe)) return exe;
            }
            return null;
        }

        public static List<string> Profiles()
        {
            var result = new List<string>();
            try
            {
                // A subfolder counts as a profile only if it holds a Preferences file; any
                // enumeration error, such as a missing User Data folder, yields an empty list.
                foreach (var dir in Directory.GetDirectories(UserData))
                    if (File.Exists(Path.Combine(dir, "Preferences"))) result.Add(dir);
            }
            catch { }
            return result;
        }

        static readonly Regex AcceptLanguages = new Regex("\"accept_languages\"\\s*:\\s*\"([^\"]*)\"");

        public static string Languages(string profile)
        {
            // Null covers both a missing key and an unreadable file, so callers cannot tell them
            // apart; ApplyLanguage stores that null as the prior value.
            try { var m = AcceptLanguages.Match(File.ReadAllText(Path.Combine(profile, "Preferences"), Encoding.UTF8)); return m.Success ? m.Groups[1].Value : null; }
            catch { return null; }
        }

        // null removes the line (Chrome then derives the list from uiLanguage).
        private static void SetLanguages(string profile, string value)
        {
            var path = Path.Combine(profile, "Preferences");
            var json = File.ReadAllText(path, Encoding.UTF8);
            if (value == null)
            {
                // The line joins an intl object with a comma on either side ("...}," plus
                // "{" or "}"): removing only one of them leaves broken JSON.
                var interior = new Regex(",\\s*\"accept_languages\"\\s*:\\s*\"[^\"]*\"");
                // Used when the key is the first member, e.g. {"accept_languages":"x","a":1}
                // becomes {"a":1}, since interior needs a preceding comma.
                var lastKey = new Regex("\"accept_languages\"\\s*:\\s*\"[^\"]*\"\\s*,?");
                // Only the first occurrence is removed, matching the single replacement used for
                // writes.
                json = interior.IsMatch(json) ? interior.Replace(json, "", 1) : lastKey.Replace(json, "", 1);
            }
            else if (AcceptLanguages.IsMatch(json)) json = AcceptLanguages.Replace(json, "\"accept_languages\":\"" + value + "\"", 1);
            else
            {
                // The ordinal search needs the exact text "intl":{ with no whitespace; the key
                // becomes the object's first member and gets a trailing comma unless the object
                // was empty, e.g. "intl":{} becomes "intl":{"accept_languages":"en"}.
                var intl = json.IndexOf("\"intl\":{", StringComparison.Ordinal);
                if (intl >= 0)
                {
                    var at = intl + "\"intl\":{".Length;
                    json = json.Substring(0, at) + "\"accept_languages\":\"" + value + "\"" + (json[at] == '}' ? "" : ",") + json.Substring(at);
                }
                else
                {
                    // With no intl object, a new one is inserted as the first member of the
                    // outermost object.
                    var at = json.IndexOf('{') + 1;
                    json = json.Substring(0, at) + "\"intl\":{\"accept_languages\":\"" + value + "\"}" + (json[at] == '}' ? "" : ",") + json.Substring(at);
                }
            }
            File.WriteAllText(path, json, new UTF8Encoding(false));
        }

        public static bool LanguagePending() { return File.Exists(StatePath); }

        public static bool ApplyLanguage(string locale)
        {
            // False means nothing was written: Chrome is missing, running, or has no profiles.
            if (!Installed() || Running() || Profiles().Count == 0) return false;
            var target = RegionFollow.AcceptLanguage(locale);
            var state = LoadState();
            foreach (var profile in Profiles())
            {
                var now = Languages(profile);
                if (now == target) continue;
                // Only the first recorded prior value is kept, so a second apply cannot overwrite
                // the real original with our own earlier write.
                if (!state.ContainsKey(profile)) state[profile] = now;
                SetLanguages(profile, target);
            }
            // Saved even when every profile already matched, which still makes LanguagePending
            // true.
            SaveState(state);
            return true;
        }

        public static void RestoreLanguage()
        {
            // Returning here leaves the state file in place, so the restore stays pending for a
            // later call.
            if (Running()) return;
            var state = LoadState();
            foreach (var kv in state)
            {
                // Missing profiles and ones already at their prior value are skipped; a null prior
                // removes the key, and per-profile failures are swallowed.
                try { if (File.Exists(Path.Combine(kv.Key, "Preferences")) && Languages(kv.Key) != kv.Value) SetLanguages(kv.Key, kv.Value); }
                catch { }
            }
            // Deleted even if some restores failed, so those profiles are not retried.
            try { File.Delete(StatePath); }
            catch { }
        }

        private static Dictionary<string, string> LoadState()
        {
            // A missing or unreadable state file is treated as an empty record.
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(StatePath)) ?? new Dictionary<string, string>(); }
            catch { return new Dictionary<string, string>(); }
        }

        private static void SaveState(Dictionary<string, string> d)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
            File.WriteAllText(StatePath, new JavaScriptSerializer().Serialize(d));
        }

        /// Display names for well-known proxy extensions, by extension id.
        static readonly Dictionary<string, string> KnownNames = new Dictionary<string, string>
        {
            { "padekgcemlokbadohiahhhkgdbjnppme", "Proxy SwitchyOmega" },
            { "pfnededegaaopdmhkdmcofjmoldfiped", "ZeroOmega" },
            { "dpplabbmogkhghncfbfdeeokoefdjegm", "Proxy SwitchySharp" },
            { "gcknhkkoolaabfmlnjonogaaifnjlfnp", "FoxyProxy" },
            { "bihmplhobchoageeokmgbdihknkjbknd", "Touch VPN" },
            { "omghfjlpggmjjaagoclmmobgdodcjboh", "Browsec VPN" },
            { "eppiocemhmnlbhjplcgkofciiegomcon", "Urban VPN" }
        };

        public static List<string> ProxyExtensionsInstalled()
        {
            var names = new List<string>();
            foreach (var profile in Profiles())
            {
                var exts = Path.Combine(profile, "Extensions");
                if (!Directory.Exists(exts)) continue;
                foreach (var extDir in Directory.GetDirectories(exts))
                {
                    var id = Path.GetFileName(extDir);
                    // Only the first version folder with a readable manifest decides; both the
                    // break for no proxy permission and the one after recording stop checking
                    // further versions.
                    foreach (var verDir in Directory.GetDirectories(extDir))
                    {
                        var manifest = Path.Combine(verDir, "manifest.json");
                        string json;
                        try { json = File.ReadAllText(manifest, Encoding.UTF8); }
                        catch { continue; }
                        bool proxy = false;
                        // Matches every permissions array in the manifest, taking bracket contents
                        // up to the first closing bracket.
                        foreach (Match m in Regex.Matches(json, "\"permissions\"\\s*:\\s*\\[([^\\]]*)\\]"))
                            if (Regex.IsMatch(m.Groups[1].Value, "\"proxy\"")) proxy = true;
                        if (!proxy) break;
                        string name;
                        if (!KnownNames.TryGetValue(id, out name))
                        {
                            var nm = Regex.Match(json, "\"name\"\\s*:\\s*\"([^\"]+)\"");
                            // Localized names starting with __MSG_ are unreadable placeholders, so
                            // the extension id is shown instead.
                            name = nm.Success && !nm.Groups[1].Value.StartsWith("__MSG_") ? nm.Groups[1].Value : id;
                        }
                        // Names are deduplicated across profiles, so an extension installed in two
                        // profiles is listed once.
                        if (!names.Contains(name)) names.Add(name);
                        break;
                    }
                }
            }
            return names;
        }

        static readonly string[] MainlandDns = { "alidns", "doh.pub", "dnspod", "360.cn", "114dns", "onedns", "doh.360", "dns.pub", "rubyfish", "tencent" };

        /// Chrome's secure-DNS setting in Local State (shared by every profile), and whether its
        /// first template is an encrypted-DNS resolver aimed at mainland China. Read-only.
        public static string MainlandSecureDns()
        {
            try
            {
                var json = File.ReadAllText(Path.Combine(UserData, "Local State"), Encoding.UTF8);
                // The [^}]* span requires mode to appear inside dns_over_https before any closing
                // brace; templates follows the same rule.
                var mode = Regex.Match(json, "\"dns_over_https\"\\s*:\\s*\\{[^}]*\"mode\"\\s*:\\s*\"([a-z]+)\"");
                var templates = Regex.Match(json, "\"dns_over_https\"\\s*:\\s*\\{[^}]*\"templates\"\\s*:\\s*\"([^\"]*)\"");
                // Null when secure DNS is unset, off, or has no template string.
                if (!mode.Success || mode.Groups[1].Value == "off" || !templates.Success) return null;
                var url = templates.Groups[1].Value;
                // A case-insensitive substring test over the whole template string, so any listed
                // fragment anywhere in the URL counts.
                return MainlandDns.Any(x => url.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0) ? url : null;
            }
            catch { return null; }
        }
    }
}
