/*
 * Read-only diagnostics for an installer. TunnelAdapters scans the network adapter class key in
 * the registry, reads each adapter's connection name, counts the "priredor-" ones into
 * OwnRegistered, and keeps the rest that look like VPN or TUN adapters; Named and Diag turn that
 * list into text. DefenderLog asks Defender's WMI namespace for detections from the last 24 hours
 * that touch the install root, the installer cache or an installer-named file, then looks up
 * threat names. Select filters these into newest-first records, which Text and Health format. Each
 * WMI query gets two seconds, and any failure yields an empty list. Diag reports OwnRegistered, so
 * Find should run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using Microsoft.Win32;

namespace Priredor
{
    // TUN 是代理软件普遍用的模式 用户经常还开着代理
    // 别让人误以为是蜂速自己的通道在偷偷吃流量
    // 只读 不改驱动
    public static class TunnelAdapters
    {
        public sealed class Adapter
        {
            // 注册表“连接名”（用户在“网络连接”看到的名字），为空就回退到描述
            public string Name;
            public string Description;
            // 能识别出的软件名 识别不出为空
            public string Owner;
            // 网卡当前是否在系统里枚举得到
            public bool Present;
        }

        const string NetClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
        const string Network = @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}";

        // 这些驱动名/描述出现 就是由 VPN 类软件占用的
        static readonly string[] Drivers = {
            "wintun", "tap0901", "tap0801", "tapprotonvpn", "wireguard", "tap-windows", "letstap",
        };
        static readonly string[] Hints = {
            "Wintun", "TAP-Windows", "WireGuard", "Meta Tunnel", "Mihomo", "Clash", "sing-box",
            "singbox", "LetsTAP", "OpenVPN", "Hiddify", "nekoray", "NekoBox", "v2ray",
        };

        // 诊断里记数 蜂速自己登记了几块 否则说不清是没装上还是没登记上
        public static int OwnRegistered;

        // 能叫出名字的才叫出 叫不出的不写“某个 VPN”——叫错软件是替人背锅
        // Meta Tunnel 是 Clash Verge 的 TUN 名字 TAP-ProtonVPN / tap0901 只能说是 OpenVPN 类
        public static string Owner(string name, string description)
        {
            // The space joins both fields so a hint can match in either. Checks run in order and
            // the first hit wins, so an adapter named "Clash" with a Wintun description returns
            // "Clash" rather than the generic TUN text.
            string t = (name ?? "") + " " + (description ?? "");
            Func<string, bool> hit = (h) => t.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0;
            if (hit("Clash") || hit("Mihomo") || hit("Meta Tunnel") || hit("Verge")) return "Clash";
            if (hit("Hiddify")) return "Hiddify";
            if (hit("nekoray") || hit("NekoBox")) return "NekoBox";
            if (hit("v2ray")) return "v2rayN";
            if (hit("LetsTAP") || hit("LetsVPN") || hit("快连")) return "快连";
            if (hit("sing-box") || hit("singbox")) return "sing-box 类代理软件";
            if (hit("ProtonVPN")) return "ProtonVPN";
            if (hit("NordLynx")) return "NordVPN";
            if (hit("WireGuard")) return "WireGuard";
            if (hit("OpenVPN") || hit("TAP-Windows")) return "OpenVPN 类 VPN 软件";
            if (hit("Wintun")) return "某个代理软件的 TUN 模式";
            return "";
        }

        public static bool Tunnel(string componentId, string name, string description)
        {
            // Any name starting with "priredor", dashed or not, is never treated as someone else's
            // tunnel.
            if ((name ?? "").StartsWith("priredor", StringComparison.OrdinalIgnoreCase)) return false;
            // Drivers entries are all lowercase, so lowercasing the id is enough. An id matches
            // exactly or as its last backslash segment: "root\tap0901" matches tap0901, but
            // "tap0901x" does not.
            string id = (componentId ?? "").ToLowerInvariant();
            foreach (string d in Drivers)
            {
                if (id == d || id.EndsWith("\\" + d, StringComparison.Ordinal)) return true;
            }

            // Falls back to case-insensitive substring hints when the component id is unknown or
            // missing.
            string t = (name ?? "") + " " + (description ?? "");
            foreach (string h in Hints)
            {
                if (t.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }

            return false;
        }

        public static List<Adapter> Find()
        {
            var list = new List<Adapter>();
            int ours = 0;
            // Interface ids are compared with each adapter's NetCfgInstanceId, ignoring case. If
            // enumeration throws, the set stays empty and every adapter reports Present false.
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces()) present.Add(i.Id);
            }
            catch { }
            try
            {
                using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(NetClass))
                {
                    // This early return skips the assignment at the end, so OwnRegistered keeps
                    // its previous value.
                    if (cls == null) return list;
                    foreach (string sub in cls.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey k = cls.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                string guid = k.GetValue("NetCfgInstanceId") as string;
                                // Without an instance GUID there is no Connection key to read a
                                // name from, so the subkey is skipped.
                                if (string.IsNullOrEmpty(guid)) continue;
                                string desc = k.GetValue("DriverDesc") as string;
                                // ComponentId is preferred, with MatchingDeviceId as the fallback.
                                // Either may be null, which Tunnel treats as an empty id.
                                string cid = k.GetValue("ComponentId") as string ?? k.GetValue("MatchingDeviceId") as string;
                                string name = null;
                                // 显示名从 Network GUID \Connection 的 Name 里读
                                try
                                {
                                    // A missing or unreadable Connection key leaves name null, so
                                    // matching relies on the description alone.
                                    using (RegistryKey c = Registry.LocalMachine.OpenSubKey(Network + "\\" + guid + "\\Connection"))
                                    {
                                        name = c == null ? null : c.GetValue("Name") as string;
                                    }
                                }
                                catch { }
                                // 我们自己的不算别人的
                                if ((name ?? "").StartsWith("priredor-", StringComparison.OrdinalIgnoreCase)) { ours++; continue; }
                                // A name with the "priredor-" prefix is counted and skipped above.
                                // Tunnel also drops any "priredor" name, so only the dashed form
                                // adds to the count.
                                if (!Tunnel(cid, name, desc)) continue;
                                // Empty strings stand in for null so Named and Diag can test
                                // Length; Owner already returns "" when nothing is recognized.
                                list.Add(new Adapter { Name = name ?? "", Description = desc ?? "", Owner = Owner(name, desc), Present = present.Contains(guid) });
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // Set after the scan. If the outer catch fires mid-scan, this stores the partial
            // count.
            OwnRegistered = ours;
            return list;
        }

        // 诊断里要点名 别人家的 tun 才写得出位置
        public static string Named(List<Adapter> adapters)
        {
            // Only the first four adapters are named. For example, Owner "Clash" and Name "Meta"
            // give "Clash（网卡 Meta）". The description is used when the connection name is empty.
            if (adapters == null || adapters.Count == 0) return "";
            return string.Join("、", adapters.Take(4).Select(
                (a) => (a.Owner.Length > 0 ? a.Owner : "别的软件") + "（网卡 " + (a.Name.Length > 0 ? a.Name : a.Description) + "）"));
        }

        // 诊断里列出其他虚拟网卡 最多 8 块
        public static string Diag(List<Adapter> adapters)
        {
            // The own-adapter count is appended even when no other adapters were found.
            string ours = "；蜂速登记过的网卡 " + OwnRegistered.ToString(CultureInfo.InvariantCulture) + " 个";
            if (adapters == null || adapters.Count == 0) return "其他虚拟网卡：无" + ours;
            // Up to eight entries. An adapter not among the enumerated interfaces gets a "no
            // longer in use" marker.
            return "其他虚拟网卡：" + string.Join("；", adapters.Take(8).Select(
                (a) => a.Name + " / " + a.Description + (a.Present ? "" : "（已不在用）")
            )) + ours;
        }
    }

    // 从 Defender 的历史检出里找和蜂速有关的拦截
    public static class DefenderLog
    {
        public static bool Ours(string path, string root, string cache)
        {
            if (string.IsNullOrEmpty(path)) return false;
            foreach (string dir in new string[] { root, cache })
            {
                if (string.IsNullOrEmpty(dir)) continue;
                // Trimming and re-adding a single backslash means root "C:\App" matches
                // "C:\App\x.exe" but not "C:\Apps\x.exe". Empty or null dirs are skipped.
                if (path.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }
            // Outside both directories, only the file name decides. For example,
            // "D:\Downloads\priredor-setup.exe" counts as ours.
            return InstallerName.IsMatch(Name(path));
        }

        /// <summary>
        /// \z, unlike $, does not allow a trailing newline. The character class keeps the match
        /// within the final path segment.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex InstallerName = new System.Text.RegularExpressions.Regex(
            @"^(priredor|lanrera)[^\\/]*\.(exe|zip)\z",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        static string Name(string path)
        {
            // With no separator, LastIndexOfAny gives -1, so +1 yields 0 and the whole string is
            // returned.
            return path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        // 路径里的用户名不进日志
        static readonly System.Text.RegularExpressions.Regex Profile = new System.Text.RegularExpressions.Regex(
            @"^([A-Za-z]:\\Users\\)[^\\]+",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        public const int Hours = 24;
        /// <summary>
        /// Caps both the number of threat-name lookups and the number of records returned.
        /// </summary>
        public const int Max = 10;

        // The installer's %ProgramData%\PriredorInstallerCache: CommonApplicationData on Windows,
        // where Mono's is /usr/share whatever the variable says (as ProxyCleanupService.Folder).
        public static string CacheDir
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "PriredorInstallerCache");
            }
        }

        public sealed class Record
        {
            public string Threat;
            public string Path;
            public DateTime At;
        }

        // 读 Defender 的检出记录 只留近 24 小时里碰到我们文件的
        public static List<Record> Read(string root)
        {
            try
            {
                // Within returns null on timeout or exception, which becomes an empty result.
                var rows = Within(() => Query("SELECT ThreatID,Resources,InitialDetectionTime FROM MSFT_MpThreatDetection"));
                if (rows == null) return new List<Record>();
                DateTime now = DateTime.UtcNow;
                var detections = new List<SecurityProducts.Detection>();
                foreach (var row in rows)
                {
                    try
                    {
                        // The WMI datetime string is converted to UTC. A missing time becomes
                        // MinValue, which fails the window check and is dropped.
                        string time = row.ContainsKey("InitialDetectionTime") ? row["InitialDetectionTime"] as string : null;
                        var d = new SecurityProducts.Detection
                        {
                            ThreatId = Convert.ToInt64(row["ThreatID"], CultureInfo.InvariantCulture),
                            Resources = row["Resources"] as string[],
                            At = time != null ? ManagementDateTimeConverter.ToDateTime(time).ToUniversalTime() : DateTime.MinValue
                        };
                        // Pre-filtering here limits name lookups to relevant threats; Select
                        // applies the window and path checks again.
                        if (d.At >= now.AddHours(-Hours) && d.Resources != null
                            && d.Resources.Any((r) => Ours(SecurityProducts.ResourcePath(r), root, CacheDir)))
                            detections.Add(d);
                    }
                    catch { }
                }

                var names = new Dictionary<long, string>();
                // Only the first ten distinct ids get a name lookup. Detections with other ids
                // have no name, so Select discards them.
                foreach (long id in detections.Select((d) => d.ThreatId).Distinct().Take(Max))
                {
                    // The id is formatted as an invariant long, so only digits (and possibly a
                    // minus sign) enter the query text. Each lookup has its own two-second limit.
                    var found = Within(() => Query("SELECT ThreatName FROM MSFT_MpThreat WHERE ThreatID=" + id.ToString(CultureInfo.InvariantCulture)));
                    if (found != null && found.Count > 0 && found[0].ContainsKey("ThreatName")) names[id] = found[0]["ThreatName"] as string;
                }
                return Select(detections, names, root, CacheDir, now);
            }
            catch
            {
                // Any unexpected failure yields no records, so diagnostics can continue.
                return new List<Record>();
            }
        }

        // 检出时间是 UTC
        public static List<Record> Select(IEnumerable<SecurityProducts.Detection> detections, IDictionary<long, string> names,
                                          string root, string cache, DateTime now)
        {
            var rs = new List<Record>();
            if (detections == null) return rs;

            foreach (var d in detections)
            {
                if (d == null || d.Resources == null) continue;
                // The window runs from 24 hours before now to one hour after. With now at 12:00
                // UTC, 13:30 today is dropped and 12:00 yesterday is kept.
                if (d.At < now.AddHours(-Hours) || d.At > now.AddHours(1)) continue;
                string name;
                // A detection without a name, or whose name SafeThreat returns as null, is skipped
                // entirely.
                if (names == null || !names.TryGetValue(d.ThreatId, out name) || (name = SecurityProducts.SafeThreat(name)) == null) continue;
                foreach (string r in d.Resources)
                {
                    string path = SecurityProducts.ResourcePath(r);
                    if (path == null || !Ours(path, root, cache)) continue;
                    // Each matching resource becomes its own record, so one detection touching two
                    // of our files yields two records.
                    rs.Add(new Record { Threat = name, Path = path, At = d.At });
                }
            }
            // Sorted newest first, then cut to Max.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(
                System.Linq.Enumerable.OrderByDescending(rs, (r) => r.At), Max));
        }

        // 把用户目录下的用户名换成省略号
        public static string Shown(string path)
        {
            // Keeps the drive and "\Users\" through $1 and replaces the next segment:
            // "C:\Users\someone\a.exe" becomes "C:\Users\…\a.exe". A null path gives "".
            return Profile.Replace(path ?? "", "$1…");
        }

        // 一行一条
        public static string Text(List<Record> records)
        {
            if (records == null || records.Count == 0) return "";
            // Times are shown in local time as MM-dd HH:mm, one CRLF-separated line per record
            // after the header.
            return "Defender 最近 " + Hours + " 小时拦截（与蜂速有关）：\r\n"
                 + string.Join("\r\n", System.Linq.Enumerable.Select(records,
                     (r) => r.At.ToLocalTime().ToString("MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                          + " " + r.Threat + " " + Shown(r.Path)));
        }

        // 拦截记录转成传给控制台的健康项
        public static List<HealthEntry> Health(List<Record> records, string root)
        {
            var rs = new List<HealthEntry>();
            if (records == null) return rs;
            // Root gets exactly one trailing backslash, so the Substring below leaves a path with
            // no leading separator.
            string top = (root ?? "").TrimEnd('\\') + "\\";
            foreach (Record r in records)
            {
                // A path outside the root (a cache or installer-name match) is reported as
                // "download/" plus its file name.
                string rel = r.Path.StartsWith(top, StringComparison.OrdinalIgnoreCase) ? r.Path.Substring(top.Length) : "download/" + Name(r.Path);
                string n = Name(rel).ToLowerInvariant();
                // The check is chosen by the lowercased file name alone, whatever folder it sits
                // in.
                string check = n == "sing-box.exe" || n == "wstunnel.exe" ? "core_files"
                             : n == "brinotra.exe" ? "service_files"
                             : "app_files";
                var detail = new System.Text.StringBuilder();
                // 只留可打印的 ASCII 子集 最多 80 字
                string raw = r.Threat + " " + rel.Replace('\\', '/');
                // Characters outside ASCII letters, digits, space and the listed punctuation
                // become '_', and output stops at 80 characters. For example, threat
                // "Trojan:Win32/X" with rel "core\sing-box.exe" gives "Trojan:Win32/X
                // core/sing-box.exe".
                for (int i = 0; i < raw.Length; i++)
                {
                    char c = raw[i];
                    if (detail.Length >= 80) break;
                    detail.Append(c < 128 && (Char.IsLetterOrDigit(c) || " _.:;,/!+()-".IndexOf(c) >= 0) ? c : '_');
                }
                // Unix seconds; a value at or before the epoch causes the entry to be skipped.
                long at = (long)(r.At - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                if (at > 0) rs.Add(new HealthEntry { Check = check, State = "blocked", Culprit = "defender", Detail = detail.ToString(), At = at });
            }
            return rs;
        }

        static List<Dictionary<string, object>> Query(string query)
        {
            var rows = new List<Dictionary<string, object>>();
            // Queries the Defender WMI namespace. Each returned object is disposed once its
            // properties are copied.
            using (var searcher = new ManagementObjectSearcher(new ManagementScope(@"root\Microsoft\Windows\Defender"), new ObjectQuery(query)))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject o in results)
                {
                    using (o)
                    {
                        // Case-insensitive keys, so lookups like "ThreatID" and "ThreatName" work
                        // regardless of how WMI cases property names.
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (PropertyData p in o.Properties) row[p.Name] = p.Value;
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        // WMI 可能卡住 最多等 2 秒
        static T Within<T>(Func<T> read) where T : class
        {
            T result = null;
            var worker = new Thread(() =>
            {
                // Exceptions from read are swallowed, leaving result null.
                try { result = read(); }
                catch { }
            }) { IsBackground = true };
            worker.Start();
            // If Join times out, null is returned and the thread is left running; anything it
            // produces later is ignored.
            return worker.Join(2000) ? result : null;
        }
    }
}
