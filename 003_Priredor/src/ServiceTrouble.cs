using System;
using System.Net.NetworkInformation;
using System.ServiceProcess;

namespace Priredor
{
    /// <summary>What a service failure shows the person: a specific cause and its next step
    /// instead of a dead end.</summary>
    public static class ServiceTrouble
    {
        /// <summary>The words for this failure, null when the code has none. LOOK is a
        /// snapshot of the security products on the machine, used to name what removed the
        /// file.</summary>
        public static string Text(string code, SecurityProducts.Snapshot look)
        {
            string c = code ?? "";
            // The code can carry a file name after "component_removed:". A prefix match handles
            // both forms.
            if (c.StartsWith("component_removed", StringComparison.Ordinal))
            {
                // What follows the colon names the removed file, which helps to find the culprit.
                var extra = c.Length > "component_removed:".Length
                    ? c.Substring("component_removed:".Length) : null;
                // Without a snapshot, who stays "", and the generic text without a product name is
                // shown.
                string who = look == null ? "" : SecurityProducts.Display(SecurityProducts.Culprit(look, 0, extra), look);
                // Windows' own protection has a restore path in its history, so it gets its own
                // steps instead of the trust-zone advice.
                if (who == "Windows 安全中心")
                    return "蜂速的连接组件被 Windows 安全中心拦了，所以连不上。\n"
                      + "请打开「Windows 安全中心 → 病毒和威胁防护 → 保护历史记录」，"
                      + "找到蜂速的文件点「操作 → 还原」，再把蜂速的安装文件夹加进排除项；"
                      + "还原不了就点「一键修复」重新装一遍。\n还不行点「提交工单」。";
                return who.Length > 0
                    ? "蜂速的连接组件被安全软件删了（可能是 " + who + "）。\n"
                      + "请把蜂速的安装文件夹加入它的信任区，再点「一键修复」重新装一遍。\n"
                      + "还不行点「提交工单」。"
                    : "蜂速的连接组件被安全软件删了。\n"
                      + "请把蜂速的安装文件夹加入安全软件的信任区，再点「一键修复」重新装一遍。\n"
                      + "还不行点「提交工单」。";
            }
            switch (c)
            {
                case "service_not_installed":
                    return "蜂速的后台服务没有装上，可能被安全软件删掉了。"
                         + "请点「一键修复」重新装一遍。";
                case "service_not_running":
                    return "蜂速的后台服务没有运行。请重启电脑后再试；还不行请重新安装蜂速。";
                case "service_no_answer":
                    return "蜂速的后台服务没有响应。请重启电脑后再试；还不行请重新安装蜂速。";
                default:
                    return null;
            }
        }

        /// <summary>Whether a one-click repair can help with this failure — some failures are
        /// about the machine/OS, where reinstalling changes nothing.</summary>
        public static bool Repairable(string code)
        {
            // Only a removed file or a missing service gets the repair offer. A stopped or silent
            // service is left to a restart or reinstall.
            return code != null && (code.StartsWith("component_removed", StringComparison.Ordinal)
                || code == "service_not_installed");
        }

        /// <summary>The repair step described for the person before they confirm it,
        /// including what happens to a current connection and to an open Claude.</summary>
        public static string RepairText(bool connected, bool claudeOpen)
        {
            return "蜂速的文件被安全软件删了，连接用不了。一键修复会自动下载最新的蜂速"
                 + "安装包，重新装一遍（约 1 分钟，需要在 Windows 弹窗里点一次「是」）。"
                 + (connected
                    ? (claudeOpen
                        ? "\n会断开当前连接，Claude 会先被关闭；装好后自动重连、重开 Claude。"
                        : "\n会断开当前连接，装好后自动重连。")
                    : "\n装好后蜂速会自动重新打开。");
        }

        /// <summary>The failure code behind an exception from a service or activation call;
        /// null when the exception is not a recognised service failure (the caller keeps its
        /// generic path and current connection).</summary>
        public static string Code(Exception e)
        {
            if (e == null) return null;
            // A server error counts only when its name is a component_removed code. Any other
            // server error returns null and keeps the generic path.
            if (e is ServerError)
                return (((ServerError)e).Name ?? "").StartsWith("component_removed", StringComparison.Ordinal)
                    ? ((ServerError)e).Name : null;
            // The service layer reports these two by message text, so the strings must match
            // exactly.
            if (e is InvalidOperationException &&
                (e.Message == "service_not_installed" || e.Message == "service_not_running"))
                return e.Message;
            // The service answered something we could not parse or the call failed in a way
            // that means "cannot reach it".
            if (e is System.TimeoutException || e is System.IO.IOException || e is System.IO.InvalidDataException
                || (e is InvalidOperationException &&
                    (e.Message == "service_identity_mismatch" || e.Message == "service_manager_unavailable")))
                return "service_no_answer";
            return null;
        }

        /// <summary>After the service failed to release the protection: the core puts the
        /// network guard of this line back to a plain connection.</summary>
        public static void Reset(ServerLine line)
        {
            new GoBridge(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "priredor-client.exe"))
                .CallSeparate(new { action = "restore_network_guard", line = line == null ? "" : line.Id });
        }

        public static string Of(Exception e)
        {
            return Text(Code(e));
        }

        /// <summary>The words for a code itself. For a removed component a quick look at the
        /// machine's security products is taken to name the culprit.</summary>
        public static string Text(string code)
        {
            // The security products are only looked at for a removed component, because the other
            // texts never name anyone.
            return code == null ? null
                : Text(code, code.StartsWith("component_removed", StringComparison.Ordinal) ? Telemetry.QuickLook() : null);
        }
    }
}
