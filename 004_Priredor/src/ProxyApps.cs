/*
 * Finds, ranks and ends running proxy and VPN programs by process name, and turns the names that
 * survive into advice for the user. Running matches each process against Names case-insensitively,
 * leaves out this process and any sing-box it cannot show to be separate from the given engine and
 * the browser engine, and sorts the rest by their position in Names. Stop calls Running up to
 * twice, killing in that order, then reports what is still alive through RunningNames.
 * ServiceProgram, Product and ServiceAdvice map those names, or a service's image path, to a
 * product and an instruction taken from ServicePrograms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Priredor {
    // 会接管出口的代理、翻墙与 VPN 软件的进程名（界面程序在前，内核与服务在后）：和它们共存时连不上，需要先结束它们。
    public static class ProxyApps {
        /// <summary>
        /// Position in this array is the kill order Running sorts by, so where a new entry goes
        /// matters as well as its spelling; matching ignores case, so case variants such as Hiddify
        /// and hiddify match the same processes and the earlier one sets the rank.
        /// </summary>
        public static readonly string[] Names = new string[] {
            "Clash for Windows", "clash-verge", "Clash Verge", "clash-nyanpasu", "mihomo-party", "Mihomo Party", "FlClash",
            "v2rayN", "nekoray", "NekoBox", "nekobox", "Hiddify", "hiddify", "Karing", "karing", "Qv2ray", "Shadowsocks",
            "ShadowsocksR", "Netch", "SSTap", "LetsPRO", "LetsVPN", "Astrill", "ExpressVPN", "NordVPN", "ProtonVPN", "Surfshark", "Windscribe", "GoLink", "QuickQ",
            "Clash Party", "GUI.for.SingBox", "Trojan-Qt5", "karingService",
            "clash", "clash-win64", "clash-meta", "Clash.Meta", "verge-mihomo", "verge-mihomo-alpha", "mihomo", "mihomo-alpha", "mihomo-windows-amd64",
            "clash-core-service", "FlClashCore", "FlClashHelperService", "clash-verge-service", "clash-nyanpasu-service", "nyanpasu-service", "mihomo-party-service",
            "v2ray", "xray", "sing-box", "nekobox_core", "nekoray_core", "HiddifyCli", "ssr", "ss-local", "sslocal", "trojan", "trojan-go", "hysteria", "tuic-client", "naive", "brook",
            "expressvpnd", "nordvpn-service", "ProtonVPNService", "Surfshark.Service", "WindscribeService"
        };

        // 系统服务可执行文件 → 产品名与卸载服务的指引。
        private static readonly string[][] ServicePrograms = new string[][] {
            new[] { "clash-verge-service", "Clash Verge", "打开 Clash Verge →「设置」→「服务模式」→「卸载服务」" },
            new[] { "clash-nyanpasu-service", "Clash Nyanpasu", "打开 Clash Nyanpasu →「设置」→「服务模式」→「卸载服务」" },
            new[] { "nyanpasu-service", "Clash Nyanpasu", "打开 Clash Nyanpasu →「设置」→「服务模式」→「卸载服务」" },
            new[] { "FlClashHelperService", "FlClash", "打开 FlClash →「设置」里关掉「服务模式」（或卸载 FlClash）" },
            new[] { "mihomo-party-service", "Mihomo Party", "打开 Mihomo Party →「设置」里关掉「服务模式」或「系统服务」" }
        };

        public static bool Listed(string name) {
            // Exact match against Names with case ignored; null gives false, and a name differing
            // only in case, such as V2RAYN, counts as listed.
            return name != null && Names.Any(delegate(string n) { return string.Equals(n, name, StringComparison.OrdinalIgnoreCase); });
        }

        // 从服务的映像路径剪出可执行文件名：带引号的取引号内的部分，不带引号的截到 .exe 为止；剪不出时返回 null。
        public static string ServiceProgram(string imagePath) {
            if (string.IsNullOrWhiteSpace(imagePath)) return null;
            string path = imagePath.Trim();
            // A quoted image path such as "C:\Tools\clash-verge-service.exe" --run keeps only the
            // text between the quotes; an opening quote with no closing one yields null.
            if (path.StartsWith("\"", StringComparison.Ordinal)) {
                int close = path.IndexOf('"', 1);
                if (close < 0) return null;
                path = path.Substring(1, close - 1);
            } else {
                // Unquoted, as in C:\Tools\nyanpasu-service.exe --run, the text is cut right after
                // the first .exe so the arguments drop off; with no .exe the whole trimmed string
                // is used.
                int exe = path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (exe >= 0) path = path.Substring(0, exe + 4);
            }
            try {
                // Strips folder and extension, giving clash-verge-service; characters that are not
                // valid in a path can make it throw, which is turned into null.
                return Path.GetFileNameWithoutExtension(path);
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Returns live Process objects that the caller owns and must dispose; each process
        /// rejected inside the loop is disposed here.
        /// </summary>
        public static List<Process> Running(string ownEngine) {
            var found = new List<Process>();
            string browser = BrowserEngine.Find(null, null);
            foreach (Process p in Process.GetProcesses()) {
                string n;
                // Reading the name throws once a process has exited or cannot be queried, so such
                // processes are skipped.
                try { n = p.ProcessName; } catch { p.Dispose(); continue; }
                if (!Listed(n) || p.Id == Process.GetCurrentProcess().Id) { p.Dispose(); continue; }
                // sing-box 也可能是本工具自己或浏览器自带的内核：路径取不到、或是这两者之一的，都不算。
                if (string.Equals(n, "sing-box", StringComparison.OrdinalIgnoreCase)) {
                    string exe = null;
                    // MainModule throws for processes this one may not inspect; exe then stays
                    // null and that sing-box is skipped, so an unreadable one is never ended.
                    try { exe = p.MainModule.FileName; } catch { }
                    if (exe == null || string.Equals(Path.GetFullPath(exe), Path.GetFullPath(ownEngine), StringComparison.OrdinalIgnoreCase) || BrowserEngine.Is(exe, browser)) { p.Dispose(); continue; }
                }
                found.Add(p);
            }
            // 按 Names 的顺序排序：界面程序排在内核与服务前面，先被结束。
            List<Process> sorted = found.OrderBy(delegate(Process p) {
                string n; try { n = p.ProcessName; } catch { n = ""; }
                // Every entry found passed Listed, so its rank is its first case-insensitive index
                // in Names; a name that fails to read here becomes "" and gets int.MaxValue, going
                // last.
                int rank = Array.FindIndex(Names, delegate(string x) { return string.Equals(x, n, StringComparison.OrdinalIgnoreCase); });
                return rank < 0 ? int.MaxValue : rank;
            }).ToList();
            return sorted;
        }

        public static string[] RunningNames(string ownEngine) {
            List<Process> procs = Running(ownEngine);
            // Collapses processes to distinct names ignoring case and drops any whose name can no
            // longer be read; the finally disposes every Process even if the projection throws.
            try { return procs.Select(delegate(Process p) { try { return p.ProcessName; } catch { return null; } }).Where(delegate(string n) { return n != null; }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); }
            finally { foreach (Process p in procs) p.Dispose(); }
        }

        public static bool ServiceProgramKnown(string program) {
            // Each ServicePrograms row is {executable name, product name, uninstall instruction};
            // only column 0 is compared, ignoring case.
            return program != null && ServicePrograms.Any(delegate(string[] s) { return string.Equals(s[0], program, StringComparison.OrdinalIgnoreCase); });
        }

        // 可执行文件名对应的产品名：已知就用产品名，否则原样返回。
        public static string Product(string program) {
            // clash-verge-service gives Clash Verge; v2rayN, which has no row, comes back as
            // v2rayN; null stays null.
            string[] hit = ServicePrograms.FirstOrDefault(delegate(string[] x) { return string.Equals(x[0], program, StringComparison.OrdinalIgnoreCase); });
            return hit != null ? hit[1] : program;
        }

        // 名单里有已知的服务程序，就按它给出卸载服务的指引；否则按产品名提示关掉服务模式、TUN 模式或开机自启。
        public static string ServiceAdvice(IEnumerable<string> names) {
            // Null input counts as empty; blanks and duplicates that differ only in case are
            // dropped, and an empty result returns null, meaning no advice.
            List<string> list = (names ?? new string[0]).Where(delegate(string n) { return !string.IsNullOrEmpty(n); }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (list.Count == 0) return null;
            // The row is picked in ServicePrograms order, not input order: given nyanpasu-service
            // and clash-verge-service, the Clash Verge row wins because it comes first.
            string[] hit = ServicePrograms.FirstOrDefault(delegate(string[] s) { return list.Any(delegate(string n) { return string.Equals(n, s[0], StringComparison.OrdinalIgnoreCase); }); });
            if (hit != null) return hit[1] + " 的服务模式还开着：关掉它的开关、退出它都没用，它的系统服务会在后台把代理重新打开，蜂速就连不上。\n请" + hit[2] + "，再重启电脑后连接。\n还不行点「提交工单」。";
            // With no known service, up to three distinct product names are joined with 、, so
            // v2rayN and sing-box give v2rayN、sing-box.
            string who = string.Join("、",
                list.Select(delegate(string n) { return Product(n); }).Distinct().Take(3));
            return who + " 被关掉后又自己开起来了，多半是它装了系统服务或开机自启，蜂速就连不上。\n请到 " + who + " 的设置里关掉「服务模式」「TUN 模式」或「开机自启」，找不到就把它卸载，再重启电脑后连接。\n还不行点「提交工单」。";
        }

        // 结束后可能被服务重新拉起，故最多扫两遍；返回仍在运行的进程名。
        public static string[] Stop(string ownEngine) {
            // Each pass lists the processes again, kills them in Running's order and waits up to 3
            // s for each; the 800 ms pause gives a service time to restart its program so the next
            // pass or the final check sees it, and a pass that finds nothing returns an empty
            // array at once.
            for (int pass = 0; pass < 2; pass++) {
                List<Process> procs = Running(ownEngine);
                if (procs.Count == 0) return new string[0];
                foreach (Process p in procs) {
                    // Kill or the wait can throw for exited or protected processes; the error is
                    // ignored and a survivor shows up in the final list.
                    try { p.Kill(); p.WaitForExit(3000); } catch { }
                    p.Dispose();
                }
                Thread.Sleep(800);
            }
            // Names still running after two passes, including any restarted after the second kill.
            return RunningNames(ownEngine);
        }
    }
}
