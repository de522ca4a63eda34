/*
 * Turns connection results into the text and state the window shows. A failure code is matched
 * against prefixes to pick one message. Connection flags map to a UIPhase, and a routing mode plus
 * counts becomes a one-line description.
 */
using System;
using System.Linq;

namespace Priredor {
    // Connection failure copy and UI state mapping.
    public static class UI {
        public static string ConnectFailureText(string failure, string country, string adapters = "") {
            // The "connect_failed_" prefix is stripped first, so
            // "connect_failed_start_tun_not_ready" is matched as "start_tun_not_ready".
            var code = (failure ?? "").StartsWith("connect_failed_", StringComparison.Ordinal)
                ? failure.Substring("connect_failed_".Length) : (failure ?? "");
            var report = "";
            // Checks run top-down and the first match wins. The specific TUN prefixes must stay
            // above "start_tun_not_ready", and everything beginning with "start" must stay above
            // the broad "start" branch.
            if (code.StartsWith("start_tun_not_ready_denied", StringComparison.Ordinal)
                || code.StartsWith("start_tun_not_ready_silent", StringComparison.Ordinal))
                return "这台电脑不允许新建虚拟网卡，蜂速没法建立通道，网络已恢复正常。\n"
                       + "可以试试 Windows「设置 → 网络和 Internet → 高级网络设置 → 网络重置」，重启电脑后再连；急用的话先用手机端。\n"
                       + "还不行点「提交工单」，会自动附上诊断。";
            if (code.StartsWith("start_tun_not_ready", StringComparison.Ordinal))
                return "蜂速的虚拟网卡没建起来，网络已恢复正常。\n"
                       + (string.IsNullOrEmpty(adapters) ? "" : $"发现别的软件留下的虚拟网卡：{adapters}。先把那个软件的「TUN 模式 / 虚拟网卡模式」关掉，或者把它卸载。\n")
                       + "请先重启电脑；装了杀毒软件的话，把蜂速的安装文件夹加进它的排除项（信任区），再连接。\n"
                       + "还不行点「提交工单」，会自动附上诊断。";
            if (code.StartsWith("start_component_", StringComparison.Ordinal) || code.StartsWith("component_", StringComparison.Ordinal))
                return "蜂速的核心文件被杀毒软件拦了，所以连不上，网络已恢复正常。\n"
                       + "打开「Windows 安全中心 → 病毒和威胁防护 → 保护历史记录」，找到蜂速的文件点「操作 → 还原」"
                       + "（用别的杀毒软件就去它的隔离区恢复），再把蜂速的安装文件夹加进排除项。\n"
                       + "还不行点「提交工单」，会自动附上诊断。";
            // Contains is used here, so "exit_mismatch" anywhere in the code selects this message.
            if (code.Contains("exit_mismatch") || code.StartsWith("VerificationError", StringComparison.Ordinal) || code == "verification")
                return "线路连上了，但出口 IP 和这条线路对不上。为保护账号已断开，网络已恢复。\n"
                       + "点「重新连接」再试。\n"
                       + "还不行点「提交工单」。";
            var localPrefixes = new[] { "route", "dns", "guard", "unguard", "reguard", "protect", "marker",
                                        "verify_protection", "restore_dns", "firewall", "wfp" };
            // These prefixes compare ordinally, so "dns_timeout" or "wfp_add" both land here.
            if (localPrefixes.Any(p => code.StartsWith(p, StringComparison.Ordinal)))
                return "这台电脑的网络设置没能完成，网络已恢复正常。\n"
                       + "请点底部「修复网络」后再连一次。\n"
                       + "还不行点「提交工单」。" + report;
            if (code.StartsWith("start", StringComparison.Ordinal) || code.StartsWith("probe", StringComparison.Ordinal) || code.Contains("tunnel_probe")) {
                // An empty country falls back to the generic word for "line".
                var where = string.IsNullOrEmpty(country) ? "线路" : country;
                return $"没能连上{where}的服务器，网络已恢复正常。\n"
                       + $"多半是你这边的网络到{where}不通：换个网络试试（比如手机开热点），或者先换一条线路。\n"
                       + $"还不行点「提交工单」。{report}";
            }
            return "连接没有成功，网络已恢复正常。\n请稍后重试，或换一条线路。\n还不行点「提交工单」。" + report;
        }

        // connecting wins; a session counts as active only once it is connected.
        public static UIPhase Phase(bool activated, bool connecting, string session, bool? connected) {
            // For example, (true, false, "s1", null) gives Probing, and (false, false, null, null)
            // gives NeedActivate.
            if (connecting) return UIPhase.Connecting;
            if (!string.IsNullOrEmpty(session)) return connected == true ? UIPhase.Active : UIPhase.Probing;
            return activated ? UIPhase.Ready : UIPhase.NeedActivate;
        }

        public static string ModeCopy(string mode, int apps, int aiDomains, string line = "datacenter") {
            // A full mode on a shared or dedicated line gets its own wording. Any mode other than
            // "full" or "global", including null, falls through to the count-based text, and zero
            // apps or zero domains drop their numbers.
            if (mode == "full" && (ServerLines.IsShared(line) || ServerLines.IsDedicated(line)))
                return "全部国外流量都走所选线路，国内服务始终直连。";
            if (mode == "full")
                return "全部公网流量都走所选线路，包括国内网站和应用。";
            if (mode == "global")
                return "只有 AI 服务和你选的应用走线路，其他直连。";
            var scope = aiDomains > 0 ? $"{aiDomains} 条 AI 服务域名规则" : "AI 服务域名规则";
            return apps > 0 ? $"已选的 {apps} 个应用和{scope}走所选线路，其他应用保持正常网络。"
                            : $"{scope}走所选线路，其他应用保持正常网络。";
        }
    }
}
