using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Priredor;

namespace ObviVex {

internal static class Program {
    internal static readonly bool Zh = CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
    internal static string T(string zh, string en) => Zh ? zh : en;
    /// <summary>%ProgramFiles%\Priredor, read the Windows way.</summary>
    internal static readonly string InstallRoot = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles%"), "Priredor");
    /// <summary>Set by --open: the client's updater started this run and reopens the client afterwards.</summary>
    internal static bool OpenAfter;
    static bool quiet;
    static string Title => T("lanrera 安装", "Priredor setup");
    static readonly string LogFile = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramData%"), "PriredorInstallerCache", "install-log.txt");

    [STAThread]
    static int Main(string[] args) {
        // --quiet shows no dialogs (the client's update and QuietUninstallString); the exit code
        // tells the outcome: 0 done, 1 failed, 2 declined, 3 installed but a part was kept out,
        // 5 not administrator.
        quiet = args.Contains("--quiet");
        OpenAfter = args.Contains("--open");
        Installer.Log = Log;
        if (args.Contains("--update-failsafe")) return Installer.UpdateFailsafe();
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
            Say(T("请右键「以管理员身份运行」。", "Please run this as administrator."), MessageBoxIcon.Warning);
            return 5;
        }
        if (!quiet) Application.EnableVisualStyles();
        // The installer copies itself as Uninstall.exe; under that name it uninstalls.
        if (string.Equals(Path.GetFileName(Assembly.GetExecutingAssembly().Location), "Uninstall.exe", StringComparison.OrdinalIgnoreCase))
            return Uninstall();
        return Install(args.Select(a => a.StartsWith("--report-id=") ? a.Substring(12) : null).LastOrDefault(a => a != null)
            ?? Guid.NewGuid().ToString("N").Substring(0, 16));
    }

    static int Install(string reportId) {
        bool upgrade = File.Exists(Path.Combine(InstallRoot, "BrinoTra.exe"));
        string missingBefore = upgrade ? Installer.MissingBefore(InstallRoot) : null;
        if (missingBefore != null) Log(missingBefore);
        var steps = new StepLog();
        string stage = "";
        for (;;) {
            try {
                Installer.Run(Package, s => { stage = s; steps.Begin(s); Log("step " + s); },
                    "{\"install\":" + Priredor.StepReport.Quote(reportId) + ",\"upgrade\":" + (upgrade ? "true" : "false") + "}");
                break;
            } catch (Exception e) {
                string cause = Installer.Cause(e), code = Installer.Code(e);
                steps.Fail(cause, code);
                Log("install failed: " + cause + " " + code + " at " + stage);
                var advice = Installer.Advice(cause, stage, code);
                var guide = Installer.Guide(cause, code);
                Log(advice);
                if (quiet || Ask(advice + (guide != null ? "\n\n" + guide : "") + "\n\n" + code, MessageBoxIcon.Error) != DialogResult.Retry) {
                    Report(reportId, upgrade, steps, null);
                    return 1;
                }
            }
        }
        var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        Installer.Register(version.FileVersion, version.CompanyName);
        int result = 0;
        bool reinstall = false;
        Installer.CheckResult check;
        for (;;) {
            // "Check again" runs the check once more; the first check waits for the service to settle.
            check = Installer.SelfCheck(1500);
            var findings = check.Shown;
            foreach (var f in check.Findings) Log("finding " + f.Key + " " + f.Code + " " + f.Culprit);
            if (check.Clean) break;
            string who = findings[0].Culprit;
            steps.Note("selfcheck", false, Installer.CheckCause(findings[0]), findings[0].Code);
            var title = Installer.KeptOutTitle(who, check.Look, upgrade);
            var advice = Installer.KeptOutAdvice(findings, who, check.Look, InstallRoot, quiet);
            Log(title + "\n" + advice);
            result = 3;
            // The buttons the advice names: Check again (Retry) and Reinstall (Yes), the install run again.
            var answer = quiet ? DialogResult.Cancel : Warn(advice, title);
            if (answer != DialogResult.Retry) { reinstall = answer == DialogResult.Yes; break; }
            result = 0;
        }
        Report(reportId, upgrade, steps, check.Health());
        if (reinstall) return Install(reportId);
        if (OpenAfter) {
            try { Process.Start(new ProcessStartInfo(Path.Combine(InstallRoot, "Priredor.exe")) { UseShellExecute = false, WorkingDirectory = InstallRoot }).Dispose(); }
            catch (Exception e) { Log("open: " + e.GetType().Name + " " + e.Message); }
        } else if (result == 0) Say(T("蜂速已经装好了。", "Priredor is installed."), MessageBoxIcon.Information);
        return result;
    }

    static int Uninstall() {
        if (!quiet && MessageBox.Show(T("要卸载蜂速吗？", "Uninstall Priredor?"), Title,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 2;
        var failures = Installer.Uninstall();
        foreach (var f in failures) Log("uninstall: " + f.Code + (f.InnerException != null ? " " + f.InnerException.Message : ""));
        if (failures.Count == 0) { Say(T("蜂速已经卸载了。", "Priredor is uninstalled."), MessageBoxIcon.Information); return 0; }
        Say(string.Join("\n", failures.Select(f => T(f.Zh, f.En))), MessageBoxIcon.Warning);
        return 1;
    }

    /// <summary>The package embedded in this exe; a new stream for each try.</summary>
    static Stream Package() => Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");

    /// <summary>Logs the steps and sends the install's step report, or queues it in the installer's
    /// cache (pending-steps.json), which the service flushes later.</summary>
    static void Report(string reportId, bool upgrade, StepLog steps, List<HealthEntry> health) {
        var entries = steps.Entries();
        foreach (var s in entries) Log("steplog " + s.Step + " ok=" + s.Ok + " ms=" + s.Ms + " " + s.Cause + " " + s.Code);
        var batch = new StepBatch { Install = reportId, Source = "installer", Upgrade = upgrade, Steps = entries,
            Version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion,
            Os = StepReport.OsName(), Av = Installer.SecuritySoftware(), Security = Installer.Security(),
            Health = health ?? new List<HealthEntry>() };
        if (!StepReport.Valid(batch)) return;
        bool sent = StepReport.SendOrQueue(StepReport.Json(batch), new StepReport.Queue(Path.Combine(Path.GetDirectoryName(LogFile), "pending-steps.json"), null, true));
        Log("step report " + (sent ? "sent" : "queued"));
    }

    static void Say(string text, MessageBoxIcon icon) {
        if (!quiet) MessageBox.Show(text, Title, MessageBoxButtons.OK, icon);
    }

    /// <summary>The install's warning in a plain form: its text, and Check again, Reinstall and Close.</summary>
    static DialogResult Warn(string text, string title) {
        using (var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink }) {
            var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(12) };
            var buttons = new FlowLayoutPanel { AutoSize = true };
            body.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new System.Drawing.Size(480, 0) });
            body.Controls.Add(buttons);
            buttons.Controls.Add(new Button { Text = T("重新检查", "Check again"), DialogResult = DialogResult.Retry, AutoSize = true });
            buttons.Controls.Add(new Button { Text = T("重新安装", "Reinstall"), DialogResult = DialogResult.Yes, AutoSize = true });
            buttons.Controls.Add(new Button { Text = T("关闭", "Close"), DialogResult = DialogResult.Cancel, AutoSize = true });
            form.Controls.Add(body);
            return form.ShowDialog();
        }
    }

    static DialogResult Ask(string text, MessageBoxIcon icon) => MessageBox.Show(text, Title, MessageBoxButtons.RetryCancel, icon);

    static void Log(string line) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
            File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss") + " " + line + "\n", Encoding.UTF8);
        } catch { }
    }
}
}
