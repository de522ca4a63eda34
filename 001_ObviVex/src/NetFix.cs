using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObviVex {

internal static class NetFix {
    const string Service = "BrinoTra";
    static readonly StringBuilder log = new StringBuilder();
    static bool Zh = CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
    static void Log(string line) => log.AppendLine(DateTime.Now.ToString("HH:mm:ss") + " " + line);
    static string T(string zh, string en) => Zh ? zh : en;

    [STAThread]
    static int Main(string[] args) {
        // With --quiet, no dialogs are shown and only the exit code and desktop log report the
        // outcome.
        var quiet = System.Linq.Enumerable.Contains(args, "--quiet");
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
            if (!quiet) MessageBox.Show(T("请右键「以管理员身份运行」修复断网。", "Please run this as administrator."),
                T("lanrera · 修复断网", "Priredor network fix"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Exit codes: 5 means not elevated, 2 means declined, 1 means leftovers remain, and 0
            // means cleared.
            return 5;
        }
        if (!quiet) {
            Application.EnableVisualStyles();
            if (MessageBox.Show(T(
                "这个小工具会清除蜂速留下的断线保护规则，并打开 Windows 的防火墙服务，让电脑恢复上网。\n\n不会改动其他软件的设置。蜂速如果正连着线，会被断开。\n\n现在修复吗？",
                "This clears the leak protection Priredor left behind and starts Windows' firewall services so this PC can reach the internet again.\n\nNothing else is changed. A Priredor connection, if any, is ended.\n\nFix now?"),
                T("lanrera · 修复断网", "Priredor network fix"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 2;
        }
        int wfp = -1, rules = -1; bool online = false;
        try {
            // The firewall services are started first, since the later clearing steps run after
            // them.
            Leftovers.StartFirewallServices(Log);
            var dir = InstalledRoot();
            Log("installed: " + (dir ?? "none"));
            bool svc = ServiceExists();
            // The service is stopped before its helpers are ended and protection is removed, so it
            // cannot put the rules back while they are being cleared.
            if (svc) StopService();
            if (dir != null) {
                foreach (var exe in new[] { "sing-box.exe", "wstunnel.exe" }) EndUnder(System.IO.Path.Combine(dir, exe));
                RemoveProtection(System.IO.Path.Combine(dir, "BrinoTra.exe"));
                var marker = System.IO.Path.Combine(dir, "Runtime", "owner.json");
                try {
                    // A marker that is a reparse point is left in place, so the delete never
                    // follows a link to another file.
                    if (System.IO.File.Exists(marker) && (System.IO.File.GetAttributes(marker) & System.IO.FileAttributes.ReparsePoint) == 0) {
                        System.IO.File.Delete(marker);
                        Log("session marker removed");
                    }
                } catch (Exception ex) { Log("marker: " + ex.GetType().Name); }
            }
            // The direct clear runs only when leftovers remain after the product's own
            // --remove-protection pass. An exception here is logged and does not stop the firewall
            // cleanup that follows.
            try { if (Leftovers.Wfp() > 0) { Leftovers.Clear(); Log("protection cleared directly"); } }
            catch (Exception ex) { Log("direct clear: " + ex.GetType().Name + " " + ex.Message); }
            try { Leftovers.ClearFirewall(dir ?? ""); }
            catch (Exception ex) { Log("firewall: " + ex.GetType().Name + " " + ex.Message); }
            // Both counts are taken after every clearing step has run, so the summary and the exit
            // code reflect what is still left.
            wfp = Leftovers.Wfp();
            rules = Leftovers.Rules();
            Log("left: wfp " + wfp + " rules " + rules);
            Leftovers.FlushDns();
            // The service is restarted only if it existed before and its executable is still
            // present, so a stale registration is not started.
            if (svc && dir != null && System.IO.File.Exists(System.IO.Path.Combine(dir, "BrinoTra.exe"))) StartService();
            online = Leftovers.Online();
            Log("online: " + online);
        } catch (Exception ex) { Log("unexpected: " + ex.GetType().Name + " " + ex.Message); }
        // The log is saved even after an unexpected exception, and a failed write is ignored.
        SaveLog();
        // Counts of -1 mean the check never ran, so the result counts as cleared only when the WFP
        // count reached exactly 0. A rules count of -1 still passes.
        var cleared = wfp == 0 && rules <= 0;
        if (!quiet) {
            var msg = cleared
                ? (online
                    ? T("修好了：蜂速留下的断线保护已经清除，电脑现在能上网了。",
                        "Done: Priredor's leak protection is gone and this PC reaches the internet.")
                    : T("蜂速留下的断线保护已经清除，但电脑现在还连不上网，这就不是蜂速的问题了：请检查网线或 Wi-Fi，或者重启电脑。",
                        "Priredor's leak protection is gone, but this PC still cannot reach the internet, which is not Priredor's doing: check the cable or Wi-Fi, or restart Windows."))
                : T("没能全部清除蜂速的断线保护（还剩 " + Math.Max(0, wfp) + " 条）。请重启电脑后再运行一次这个小工具；还不行请联系客服，并附上桌面上的「蜂速修复断网记录.txt」。",
                    "Not all of Priredor's leak protection could be cleared (" + Math.Max(0, wfp) + " left). Restart Windows and run this again; if it persists, contact support with the log on the desktop.");
            MessageBox.Show(msg, T("lanrera · 修复断网", "Priredor network fix"),
                MessageBoxButtons.OK, cleared ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        return cleared ? 0 : 1;
    }

    static string InstalledRoot() {
        try {
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + Service)) {
                // ImagePath may be quoted or padded. It is trimmed, then accepted only if it is a
                // rooted path ending in BrinoTra.exe. Otherwise the default Program Files
                // folder is tried.
                var img = k == null ? null : ((k.GetValue("ImagePath") as string) ?? "").Trim().Trim('"');
                if (!string.IsNullOrEmpty(img) && System.IO.Path.IsPathRooted(img) &&
                    string.Equals(System.IO.Path.GetFileName(img), "BrinoTra.exe", StringComparison.OrdinalIgnoreCase))
                    return System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(img));
            }
        } catch { }
        var guess = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Priredor");
        return System.IO.Directory.Exists(guess) ? guess : null;
    }
    static bool ServiceExists() {
        // Reading Status throws InvalidOperationException when no such service is registered.
        try { using (var sc = new System.ServiceProcess.ServiceController(Service)) { var _ = sc.Status; return true; } }
        catch (InvalidOperationException) { return false; }
    }
    static void StopService() {
        try {
            using (var sc = new System.ServiceProcess.ServiceController(Service)) {
                sc.Refresh();
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) return;
                // Stop is skipped while a stop is already pending, and the code just waits up to
                // 30 seconds for Stopped.
                if (sc.Status != System.ServiceProcess.ServiceControllerStatus.StopPending) sc.Stop();
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                Log("service stopped");
            }
        } catch (Exception ex) { Log("service stop: " + ex.GetType().Name + " " + ex.Message); }
    }
    static void StartService() {
        try {
            using (var sc = new System.ServiceProcess.ServiceController(Service)) {
                sc.Refresh();
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) sc.Start();
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                Log("service started again");
            }
        } catch (Exception ex) { Log("service start: " + ex.GetType().Name + " " + ex.Message); }
    }
    static void EndUnder(string path) {
        foreach (var p in Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(path)))
        using (p)
            try {
                // Matching by name alone could hit a same-named program elsewhere, so only
                // processes whose main module is exactly this path are killed. Access errors, such
                // as on processes that have already exited, are skipped.
                if (!string.Equals(p.MainModule.FileName, path, StringComparison.OrdinalIgnoreCase)) continue;
                p.Kill(); p.WaitForExit(5000); Log("ended " + System.IO.Path.GetFileName(path));
            } catch { }
    }
    static void RemoveProtection(string exe) {
        if (!System.IO.File.Exists(exe)) { Log("BrinoTra.exe not there"); return; }
        try {
            using (var p = Process.Start(new ProcessStartInfo(exe, "--remove-protection") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true })) {
                // stderr is read asynchronously before waiting, so a child that fills the pipe
                // cannot block WaitForExit.
                var err = p.StandardError.ReadToEndAsync();
                // The child gets 60 seconds and is then killed, so a hung helper cannot stall the
                // repair.
                if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } Log("remove-protection timed out"); return; }
                Log("remove-protection exit " + p.ExitCode + (err.Wait(2000) && err.Result.Trim().Length > 0 ? ": " + err.Result.Trim() : ""));
            }
        } catch (Exception ex) { Log("remove-protection: " + ex.GetType().Name + " " + ex.Message); }
    }
    static void SaveLog() {
        try {
            System.IO.File.WriteAllText(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                T("蜂速修复断网记录.txt", "Priredor network fix log.txt")), log.ToString(), Encoding.UTF8);
        } catch { }
    }
}
}
