/*
 * Collects read-only snapshots of the machine's network state: tunnel-looking adapters, proxy
 * environment variables, the per-user WinINet proxy, the IPv6 exit address, the answering DNS
 * resolver and registered browsers. Each reader swallows its own errors and returns null or an
 * empty list when it cannot tell. ClearDeadLoopbackProxy is the one method that writes. It
 * switches off a per-user proxy, or removes a PAC URL, only when every loopback port they name has
 * no listener. It then calls RefreshInternetSettings so running WinINet programs reread the
 * change. Trace fetches a key=value page either through the system proxy or with no proxy at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Priredor {
    public sealed class EnvItem {
        public string Title;
        public string Detail;
        public int Level;
        public string Fix;
    }

    // Static environment checks.
    public static class EnvCheck {
        // Adapters that are up and look like they belong to other VPN / proxy software.
        public static List<string> OtherAdapters() {
            var found = new List<string>();
            try {
                // GetAllNetworkInterfaces or a property read can throw; the empty catch below then
                // returns whatever was collected up to that point instead of failing.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    // Adapters whose name starts with "priredor" in any case are skipped, so the
                    // program's own tunnel is never reported as other software.
                    if ((nic.Name ?? "").StartsWith("priredor", StringComparison.OrdinalIgnoreCase)) continue;
                    var text = (nic.Name ?? "") + " " + (nic.Description ?? "");
                    // A hint matches as a case-insensitive substring anywhere in "name
                    // description", so the hint can sit in either the name or the description.
                    if (AdapterHints.Any(h => text.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0))
                        found.Add(nic.Name + "（" + nic.Description + "）");
                }
            } catch { }
            return found;
        }

        // Environment proxies only: user first, then machine.
        public static string EnvironmentProxy() {
            // Names are tried in this fixed order, and for each name the user scope comes before
            // the machine scope. The first non-blank value wins. For example, a machine-level
            // HTTPS_PROXY beats a user-level HTTP_PROXY. Process-only variables are never read,
            // because both targets are given explicitly.
            foreach (var name in new[] { "HTTPS_PROXY", "HTTP_PROXY", "ALL_PROXY" }) {
                var value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
                if (string.IsNullOrWhiteSpace(value))
                    value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
                if (!string.IsNullOrWhiteSpace(value)) return name + "=" + value;
            }
            return null;
        }

        /// <summary>
        /// A PAC URL is reported ahead of a manual proxy. A manual proxy counts only while
        /// ProxyEnable is non-zero. A missing key, neither setting, or any read error gives null.
        /// </summary>
        public static string SystemProxy() {
            try {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings")) {
                    if (key == null) return null;
                    var pac = key.GetValue("AutoConfigURL", "") as string;
                    if (!string.IsNullOrWhiteSpace(pac)) return "自动配置脚本 " + pac;
                    // Convert.ToInt32 accepts the stored DWORD. A non-numeric value throws, and
                    // the catch below turns that into null.
                    if (Convert.ToInt32(key.GetValue("ProxyEnable", 0)) != 0)
                        return "代理服务器 " + (key.GetValue("ProxyServer", "") as string);
                }
            } catch { }
            return null;
        }

        // hiddify 断开后残留的一种状态：用户级代理指着 127.0.0.1 上一个已经没有进程在监听的端口，
        // 所有应用（不止浏览器）都发不出请求。
        //
        // 只关 ProxyEnable，不碰 ProxyServer：端口恢复监听就自愈，之前手填的代理配置也不会被抹掉。
        public static bool ClearDeadLoopbackProxy() {
            var cleared = false;
            // The key is opened writable, and unlike SystemProxy there is no catch here, so
            // registry errors reach the caller.
            using (var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true)) {
                if (key == null) return false;
                // ProxyServer is left untouched even when the proxy is switched off, so the manual
                // settings survive.
                if (Convert.ToInt32(key.GetValue("ProxyEnable", 0)) != 0 &&
                    DeadLoopback(key.GetValue("ProxyServer", "") as string)) {
                    key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                    cleared = true;
                }
                // The PAC URL is checked on its own, so one call can clear both the manual proxy
                // and the PAC entry.
                var pac = key.GetValue("AutoConfigURL", "") as string;
                if (!string.IsNullOrWhiteSpace(pac) && DeadLoopback(pac)) {
                    // Passing false makes DeleteValue ignore a value that is already gone.
                    key.DeleteValue("AutoConfigURL", false);
                    cleared = true;
                }
            }
            // WinINet is only notified when something actually changed.
            if (cleared) RefreshInternetSettings();
            return cleared;
        }

        static bool DeadLoopback(string setting) {
            if (string.IsNullOrWhiteSpace(setting)) return false;
            var ports = new List<int>();
            foreach (System.Text.RegularExpressions.Match m in
                     System.Text.RegularExpressions.Regex.Matches(setting, @"(?:127\.0\.0\.1|localhost|\[::1\]):(\d{1,5})",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                if (int.TryParse(m.Groups[1].Value, out var p)) ports.Add(p);
            }
            if (ports.Count == 0) return false;
            IPEndPoint[] listening;
            // If the listener table cannot be read, the setting counts as alive, so nothing is
            // cleared on uncertain data.
            try { listening = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners(); }
            catch { return false; }
            // The setting is dead only when none of its ports has a listener on a loopback or
            // wildcard address. One live port among several keeps the whole setting in place.
            return ports.All(port => !listening.Any(l =>
                l.Port == port && (IPAddress.IsLoopback(l.Address) || l.Address.Equals(IPAddress.Any) || l.Address.Equals(IPAddress.IPv6Any))));
        }

        public static string IPv6Exit(int timeoutMs = 5000) {
            try {
                // OR-ing adds TLS 1.2 to the protocols the process already allows, without
                // dropping any. The setting is process-wide and applies to later requests too.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(DirectConnect.Traced("https://api6.ipify.org/"));
                // Proxy = null sends the request straight out, bypassing any system proxy.
                req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs; req.Proxy = null;
                using (var resp = req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream())) {
                    var ip = reader.ReadToEnd().Trim();
                    IPAddress parsed;
                    // Only a body that parses as an IPv6 address counts. It is returned in
                    // canonical form, and anything else gives null.
                    return IPAddress.TryParse(ip, out parsed) && parsed.AddressFamily == AddressFamily.InterNetworkV6 ? parsed.ToString() : null;
                }
            } catch { return null; }
        }

        // Asks Akamai's whoami TXT record which resolver answers, through nslookup.exe.
        public static string[] DnsResolver() {
            try {
                var psi = new System.Diagnostics.ProcessStartInfo(
                    System.IO.Path.Combine(Environment.SystemDirectory, "nslookup.exe"),
                    "-type=TXT -timeout=3 whoami.ds.akahelp.net") {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                    RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8,
                };
                using (var p = System.Diagnostics.Process.Start(psi)) {
                    // Both pipes are drained asynchronously, so a full stderr buffer cannot stall
                    // nslookup before WaitForExit. The stderr text is thrown away.
                    var output = p.StandardOutput.ReadToEndAsync();
                    p.StandardError.ReadToEndAsync();
                    // The process gets 10 seconds; after that it is killed and the result is null.
                    if (!p.WaitForExit(10000)) {
                        try { p.Kill(); } catch { }
                        return null;
                    }
                    // The raw stdout text is passed to Stable.AkamaiWhoami, and its result is
                    // returned unchanged.
                    return Stable.AkamaiWhoami(output.Result);
                }
            } catch { return null; }
        }

        public static List<string> RegisteredBrowsers() {
            var exes = new List<string>();
            // LocalMachine entries come first, then CurrentUser. Duplicates are dropped
            // case-insensitively, so the first hive's spelling and order are kept.
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser }) {
                try {
                    using (var key = hive.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet"))
                    {
                        if (key == null) continue;
                        foreach (var name in key.GetSubKeyNames()) {
                            using (var cmd = key.OpenSubKey(name + @"\shell\open\command")) {
                                var command = cmd == null ? null : cmd.GetValue("") as string;
                                if (string.IsNullOrWhiteSpace(command)) continue;
                                command = command.Trim();
                                // A quoted command keeps the text between the first two quotes,
                                // e.g. "\"C:\\Apps\\b.exe\" -- %1" gives C:\Apps\b.exe. An
                                // unquoted command is cut at its first space. If there is no
                                // closing quote, IndexOf returns -1, so the length becomes max(0,
                                // -2) = 0. The empty result is then skipped.
                                var exe = command.StartsWith("\"") ? command.Substring(1, Math.Max(0, command.IndexOf('"', 1) - 1)) : command.Split(' ')[0];
                                if (exe.Length > 0 && !exes.Any(e => string.Equals(e, exe, StringComparison.OrdinalIgnoreCase))) exes.Add(exe);
                            }
                        }
                    }
                } catch { }
            }
            return exes;
        }

        // Tells WinINet that the proxy settings changed so running programs pick them up.
        [DllImport("wininet.dll", SetLastError = true)]
        static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// The settings-changed notice is sent before the refresh; both return values are ignored.
        /// </summary>
        public static void RefreshInternetSettings() {
            InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);   // INTERNET_OPTION_SETTINGS_CHANGED
            InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);   // INTERNET_OPTION_REFRESH
        }

        // Reads a key=value trace page; null unless it reports an ip.
        public static Dictionary<string, string> Trace(string url, bool viaSystemProxy, int timeoutMs = 8000) {
            // Each line is split at its first '='. Keys and values are trimmed, lines without '='
            // or starting with '=' are skipped, and a repeated key keeps its last value.
            try {
                // This adds TLS 1.2 process-wide, the same as in IPv6Exit.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = "Mozilla/5.0 Priredor-EnvCheck";
                req.Proxy = viaSystemProxy ? WebRequest.GetSystemWebProxy() : null;  // null = no proxy
                using (var resp = req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream())) {
                    var map = new Dictionary<string, string>();
                    foreach (var line in reader.ReadToEnd().Split('\n')) {
                        var i = line.IndexOf('=');
                        if (i > 0) map[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                    }
                    // A page without an "ip" key yields null, even if other keys were parsed.
                    return map.ContainsKey("ip") ? map : null;
                }
            } catch { return null; }
        }

        /// <summary>
        /// These substrings are matched against "name description" in OtherAdapters; adding an
        /// entry widens what is reported there.
        /// </summary>
        static readonly string[] AdapterHints = {
            "TAP-Windows", "TAP-ProtonVPN", "Wintun", "WireGuard", "OpenVPN", "Clash", "Mihomo", "Meta Tunnel",
            "sing-box", "v2ray", "Netch", "LetsVPN", "NordLynx", "ExpressVPN", "Astrill", "SSTap", "Hiddify", "FlClash"
        };
    }
}
