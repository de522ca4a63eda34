using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor {
    public sealed partial class MainWindow : Form {
        // === One-click update ==============
        // Download the installer silently (progress in an in-form window), verify it,
        // then close the app and run the installer elevated.
        // =====================================
        public async void RunUpdate(UpdatePolicy.Installer installer, bool quitClaude, bool repair) {
            // Only one update runs at a time; a second call while one is in progress returns at
            // once.
            if (updating) return;
            updating = true;
            bool wasConnected = link.Session != null;
            link.Log.Append("update", "start connected=" + wasConnected);
            // Ask first: the update closes Claude, so warn while it is still working.
            if (quitClaude) {
                var live = claude.Profiles.Live;
                List<string> names;
                try { names = await Task.Run(() => ClaudeWork.Now(live)); } catch { names = new List<string>(); }
                if (names.Count > 0 && MessageBox.Show(this, WorkText(names) + "还在跑，关闭后会停在半路（对话不会丢，回来能接着聊）。"
                    + "更新要断开一下，期间网络会先挡住、Claude 和 ChatGPT 会先关掉，装好后自动连回。\n\n"
                    + "现在关闭 Claude 并更新吗？", "Claude 正在干活", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) {
                    // Declining leaves both flags cleared, so the update can be offered again
                    // later.
                    updating = false; updateOffered = false;
                    return;
                }
            }
            // Everything after the tap is timed and reported.
            var report = UpdatePolicy.NewInstallId();
            var from = Application.ProductVersion.Substring(0, Application.ProductVersion.LastIndexOf('.'));
            var clock = Stopwatch.StartNew();
            var av = Task.Run(() => Telemetry.AvNames(AppDomain.CurrentDomain.BaseDirectory));
            // Each call sends one update_result event; seconds is measured from the confirm, so it
            // covers download, checks and install start. The AV names are read without blocking,
            // falling back to empty.
            var send = (Func<bool, string, string, Thread>)((ok, step, code) => Telemetry.SendAsync("update_result", new Dictionary<string, string> {
                { "from", from }, { "to", installer.Version }, { "report", report }, { "ok", ok ? "1" : "0" },
                { "step", step }, { "code", code }, { "repair", repair ? "1" : "0" },
                { "seconds", clock.Elapsed.TotalSeconds.ToString("0.0") },
                { "connected_before", wasConnected ? "1" : "0" },
                { "av", SafeAwait(av, "") }
            }));
            bool retry = false;
            bool downloaded = false, started = false;
            using (var d = new Dialog(repair ? "修复蜂速" : "更新蜂速", 420))
            using (var cancel = new CancellationTokenSource()) {
                Centered(d, repair ? "正在修复蜂速（重新安装 " + installer.Version + "）" : "正在更新到 " + installer.Version, 13, true, Palette.Ink, 8);
                var status = Centered(d, "正在下载…", 10, false, Palette.Ink2, 4);
                var bar = new ProgressBar { Width = 372, Height = 8, Maximum = 1000, Style = ProgressBarStyle.Continuous, Margin = new Padding(0, 4, 0, 8) };
                d.Body.Controls.Add(bar);
                // The row that exists only when the job has failed: retry, or get the file by hand.
                var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false,
                    BackColor = Palette.Surface, Visible = false, Margin = new Padding(0, 8, 0, 0) };
                var retryBtn = new FlatButton("重试", FlatButton.Kind.Primary) { Size = new Size(d.D(96), d.D(34)) };
                var manual = new FlatButton("手动下载", FlatButton.Kind.Outline) { Size = new Size(d.D(110), d.D(34)), Margin = new Padding(d.D(12), 0, 0, 0) };
                retryBtn.Click += delegate { retry = true; d.Close(); };
                // Manual download opens the download page and closes the dialog without a retry.
                manual.Click += delegate { retry = false; try { Process.Start(new ProcessStartInfo("https://www.app-downloads.example/download") { UseShellExecute = true }); } catch { } d.Close(); };
                row.Controls.AddRange(new Control[] { retryBtn, manual });
                d.Body.Controls.Add(row);
                // While the job runs, a 取消 under the bar.
                var stopRow = new Panel { Width = 372, Height = UsageRowHeight, BackColor = Palette.Surface, Margin = new Padding(0, 4, 0, 0) };
                var stopBtn = new FlatButton("取消", FlatButton.Kind.Outline) { Size = new Size(84, 34), Location = new Point(288, 0) };
                stopBtn.Click += delegate { retry = false; d.Close(); };
                stopRow.Controls.Add(stopBtn);
                d.Body.Controls.Add(stopRow);
                // The 取消 row and the failure row are mutually exclusive: showing one hides the
                // other.
                row.VisibleChanged += delegate { stopRow.Visible = !row.Visible; };
                var claudeQuit = false;
                Task steps = null;
                string held = null; // break-reconnect hold taken for this update; lifted once we know what's next
                // Closing the dialog by any route, including Retry, 取消 or the final close after
                // launch, cancels the token, so every later ThrowIfCancellationRequested check
                // ends the job as cancelled.
                d.FormClosed += delegate { cancel.Cancel(); };
                Action<string> Say = delegate(string t) { try { status.Text = t; } catch { } };
                Func<Task> run = async delegate {
                    try {
                        var t = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "Update");
                        var shown = -1L;
                        var path = await UpdatePolicy.Download(installer, t,
                            delegate(long got, long total, double per) { if (got != shown) { shown = got; try { if (total > 0) bar.Value = (int)Math.Max(0L, Math.Min(1000L, got * 1000L / total)); status.Text = UpdatePolicy.ProgressText(got, total); } catch { } }
                            }, cancel.Token, null, 4194304L, null, null, null);
                        downloaded = true;
                        send(true, "update_download", "ok");
                        // Each cancellation check sits before a step with side effects (closing
                        // apps, taking the hold, saving the marker, starting the installer), so a
                        // cancel skips every step not yet begun.
                        cancel.Token.ThrowIfCancellationRequested();
                        if (!UpdatePolicy.Matches(path, installer)) throw new InvalidDataException("hash");
                        cancel.Token.ThrowIfCancellationRequested();
                        if (link.Session != null) {
                            // Close the AI apps first; they are reopened only when the job is really done.
                            Say("正在关闭 Claude 和 ChatGPT…");
                            var was = new ClaudeDesktopApp().Running;
                            if (!await CloseClaudeWithoutAsking("蜂速要更新")) {
                                link.ClaudeGuardNote = "";
                                throw new UpdateStopped("ai_apps_open", "Claude 或 ChatGPT 没能关闭，这次先不更新，当前版本可以照常使用。请手动退出它们后再更新。");
                            }
                            // claudeQuit records only whether Claude was running before the close,
                            // so only a Claude this update closed is reopened on failure.
                            claudeQuit = was;
                            link.ClaudeGuardNote = "";
                            // Hold the protection through the install; it is released below if the
                            // installer never starts.
                            var session = link.Session;
                            if (session != null) {
                                var hold = await link.HoldForUpdate();
                                // A non-null result from HoldForUpdate means the hold was not
                                // taken; held stays null so nothing is released for it.
                                if (hold != null) throw new UpdateStopped("hold_failed", "这次先不更新，当前版本可以照常使用，请稍后再试。");
                                held = session;
                                link.Log.Append("update", "protection held through the update");
                            }
                        } else {
                            // Not connected: nothing to switch. Just finish any damage a crashed
                            // session may have left so the installer closes clean.
                            Say("正在确认电脑能正常上网…");
                            var cleaned = await link.PrepareUpdate();
                            // When disconnected, leftover protection or no network stops the
                            // update so the computer is never left offline by a half-finished
                            // install.
                            if (cleaned == "protection") throw new UpdateStopped("protection", "没能解除蜂速的断线保护，为了不让电脑断网，这次先不更新。请点底部「修复网络」后再更新。");
                            if (cleaned == "offline") throw new UpdateStopped("offline", "这台电脑现在连不上网，为了不让电脑断网，这次先不更新。请检查网络后再试。");
                        }
                        cancel.Token.ThrowIfCancellationRequested();
                        Say("正在安装，请在 Windows 弹窗里点「是」…");
                        // The resume marker is saved before the installer runs so the next launch
                        // knows whether to reconnect and reopen Claude; a save failure is ignored
                        // and the update still goes ahead.
                        launch.ResumeReconnect = wasConnected;
                        launch.ResumeClaude = claudeQuit;
                        launch.ResumeAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        try { launch.Save(null); } catch { }
                        cancel.Token.ThrowIfCancellationRequested();
                        try {
                            Process.Start(new ProcessStartInfo(path, UpdatePolicy.InstallerArguments(report)) { UseShellExecute = true, Verb = "runas" });
                        } catch (Win32Exception ex) {
                            if (ex.NativeErrorCode == 1223) throw new UpdateStopped("cancelled", "已取消更新。"); // cancelled the UAC prompt
                            throw;
                        }
                        started = true;
                        // Join waits at most 2 seconds so the install report can leave before this
                        // process closes, without holding the exit indefinitely.
                        send(true, "update_install", "ok").Join(2000);
                        if (!d.IsDisposed) d.Close();
                    } catch (Exception ex) {
                        var f = ex as UpdatePolicy.UpdateFailure;
                        // Which step is reported depends on downloaded: a failure before the
                        // download finished counts as a download failure, anything after it as an
                        // install failure.
                        if (ex is OperationCanceledException) { link.Log.Append("update", "cancelled: window closed"); send(false, downloaded ? "update_install" : "update_download", "cancelled"); }
                        else {
                            link.Log.Append("update", "not done " + (f == null ? ex.GetType().Name : f.Message));
                            send(false, downloaded ? "update_install" : "update_download", f == null ? UpdateStopped.CauseOf(ex) : f.Message);
                            // Only non-cancel failures switch the dialog into the failure state,
                            // hiding the bar and revealing Retry and manual download.
                            if (!d.IsDisposed && d.Visible) {
                                Say(f != null ? UpdatePolicy.FailureText(f.Kind)
                                    : (ex is InvalidOperationException ? ex.Message
                                    : "更新没有完成，当前版本可以照常使用。可以点「重试」，或点「手动下载」。"));
                                status.ForeColor = Palette.RedBanner;
                                // The label was sized for one line of progress; the failure copy takes the lines it needs.
                                status.Height = TextRenderer.MeasureText(status.Text, status.Font, new Size(status.Width, 0), TextFormatFlags.WordBreak).Height + (int)(4 * Palette.Scale);
                                bar.Visible = false; row.Visible = true;
                                // The failure copy is only shown while the dialog is still open;
                                // after a close there is nothing to update.
                                d.Fit();  // the dialog was sized for the progress state; taller copy must not clip the buttons
                            }
                        }
                    }
                    // Once the installer process has started, nothing is handed back here: the
                    // hold, resume marker and closed apps are left for the relaunched version to
                    // pick up.
                    if (started) return;
                    // The installer is not up (cancelled, failed, or elevation refused): give
                    // back the hold.
                    if (held != null) { await link.ReleaseUpdate(held); held = null; }
                    // No relaunch is coming: clear the resume marker.
                    if (launch.ResumeAt != 0) { launch.ResumeAt = 0; launch.ResumeReconnect = launch.ResumeClaude = false; try { launch.Save(null); } catch { } }
                    // Hold released but no reconnect is coming (we only closed to install): back online
                    // exactly as the user left it.
                    if (wasConnected && link.Session == null) await ConnectOrDisconnectAsync(false);
                    // No reconnect is coming (update failed after Claude was closed): reopen it.
                    if (claudeQuit && link.Phase == UIPhase.Connected) new ClaudeDesktopApp().Open();
                };
                // The job starts on Shown, not before Present, so status, bar and row exist on
                // screen before any progress or failure text is written to them.
                d.Shown += delegate { steps = run(); };
                Present(d);
                // Wait for the job to finish before deciding what comes next.
                if (steps != null) { try { await steps; } catch { } }
                updating = false;
                updateOffered = false;
                // Installer is starting: this instance must be gone, not shut down.
                if (started && held != null) { quitReady = true; heartbeat.Stop(); this.retry.Stop(); }
                if (started) { exiting = true; Close(); }
            }
            // Retry reruns the whole update, including the prompt about working AI apps, after
            // this dialog and its token are disposed.
            if (retry && !started && !IsDisposed) RunUpdate(installer, quitClaude, repair);
        }

        public async void TrayShown() {
            ShowFromTray();
            try { await CheckForUpdate(true); } catch { }
        }

        // A broken install, offered from the tray; the repair itself is RunUpdate's.
        public async void OfferRepair() {
            // repairOffered is cleared in finally, so each offer can be made again once this one
            // ends, whatever the user chose.
            if (updating || updateOffered || repairOffered) return;
            // When hidden or minimised, the offer goes to a balloon whose click re-enters
            // OfferRepair on the UI thread instead of showing a dialog nobody can see.
            if (!Visible || WindowState == FormWindowState.Minimized) { Balloon("蜂速需要修复", "蜂速的文件被安全软件删了，点这里一键修复。", delegate { try { BeginInvoke((Action)delegate { OfferRepair(); }); } catch { } }, 8000); return; }
            repairOffered = true;
            try {
                bool claudeOpen = link.Session != null && new ClaudeDesktopApp().Running;
                using (var d = new Dialog("一键修复蜂速", 440)) {
                    d.Text_(ServiceTrouble.RepairText(link.Session != null, claudeOpen), 9.5f, Palette.Ink, false, 6);
                    d.Text_("修复前，最好先在安全软件里把蜂速的安装文件夹加入信任，不然它可能又删一次。", 9, Palette.AmberText, false, 6);
                    d.Answers("稍后", "一键修复", 90);
                    // A preview dialog only measures the layout; it returns before any repair is
                    // started.
                    if (PreviewDialog != null) { PreviewDialog(d); return; }   // min-width proof, no user
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                }
                if (InternalBuild.On) { MessageBox.Show(this, "内部版，不自动更新：新版本请重装内部版安装包。", "一键修复", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                var latest = await link.LatestRelease();
                var info = latest == null ? null : UpdatePolicy.InstallerOf(latest);
                if (info == null) {
                    if (MessageBox.Show(this, "暂时拿不到安装包" + (link.VersionAnswered ? "" : "（网络好像不通）") + "。\n\n现在打开下载页，手动下载安装吗？",
                        "一键修复", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
                        try { Process.Start(new ProcessStartInfo("https://www.app-downloads.example/download") { UseShellExecute = true }); } catch { }
                    }
                    return;
                }
                // Claude is asked about and closed only when it was open while connected, matching
                // what the repair text told the user.
                RunUpdate(info, claudeOpen, true);
            } finally { repairOffered = false; }
        }

        // A task's answer when it has come without fault, without waiting for it; else the fallback.
        static string SafeAwait(Task<string> task, string fallback)
        {
            return task.Status == TaskStatus.RanToCompletion ? task.Result ?? fallback : fallback;
        }
    }
}
