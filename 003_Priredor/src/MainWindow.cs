using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor {
    public sealed partial class MainWindow : Form {
        internal void ShowSurvival() {
            using (var d = new Dialog("存活榜", 480)) {
                d.Text_("Claude 账号存活天数排行", 9, Palette.Ink3);
                d.Text_("正在读取…", 9.5F, Palette.Ink3);
                d.Shown += async delegate {
                    var r = await Survival.Load(link);
                    if (d.IsDisposed || !d.IsHandleCreated) return;
                    // The load finishes after an await and may land after the dialog was closed;
                    // BeginInvoke plus the IsDisposed check keeps the board from being built for a
                    // dismissed dialog.
                    d.BeginInvoke(new Action(() => {
                        if (d.IsDisposed) return;
                        // The loading dialog stays open underneath; the board opens as a new
                        // dialog on top of it rather than refilling this one.
                        ShowSurvivalBoard(r.Board, r.ErrorCode);
                    }));
                };
                Present(d);
            }
        }

        void ShowSurvivalBoard(SurvivalBoard board, string code) {
            using (var d = new Dialog("存活榜", 480)) {
                d.Text_("Claude 账号存活天数排行", 9, Palette.Ink3);
                if (board == null) {
                    d.Text_(Survival.Failure(code), 10, Palette.Ink2);
                    // A "not_found" result gets no refresh button, since refreshing would give the
                    // same answer.
                    if (code != "not_found") {
                        var refresh = new FlatButton("刷新", FlatButton.Kind.Outline) {
                            Size = new Size(90, 34), BackColor = Palette.Surface
                        };
                        // Refresh closes this dialog and starts a fresh load with a new loading
                        // dialog.
                        refresh.Click += delegate { d.Close(); ShowSurvival(); };
                        d.Add(refresh, 4);
                    }
                    Present(d);
                    return;
                }
                d.Text_(Survival.Totals(board), 10, Palette.Ink, true);
                if (board.Rows.Count == 0) {
                    d.Text_("榜上还没有号，过几天再来看看。", 10, Palette.Ink2);
                    Present(d);
                    return;
                }
                const int rowHeight = 54;
                // The list is capped at 400 px: 7 rows (378 px) fit, 8 rows (432 px) scroll.
                var height = Math.Min(400, board.Rows.Count * rowHeight);
                var scrolls = board.Rows.Count * rowHeight > height;
                var list = new Panel { Width = 432, Height = height, AutoScroll = scrolls, BackColor = Palette.Surface };
                var y = 0;
                foreach (var row in board.Rows) {
                    list.Controls.Add(new SurvivalLine(row) {
                        Bounds = new Rectangle(0, y, 432 - (scrolls ? SystemInformation.VerticalScrollBarWidth + 2 : 0), rowHeight)
                    });
                    y += rowHeight;
                }
                d.Add(list, 10);
                d.Text_("按存活天数排名，阵亡的号停在阵亡那天。每 10 分钟更新一次。", 9, Palette.Ink3, false, 4);
                Present(d);
            }
        }

        public Connection Link { get { return link; } }

        void Present(Form d) {
            // A preview hook, when set, takes the dialog in place of a modal ShowDialog.
            if (PreviewDialog != null) PreviewDialog(d); else d.ShowDialog(this);
        }

        /// <summary>
        /// Converts a logical size to pixels at the current DPI scale, rounding to the nearest
        /// pixel.
        /// </summary>
        int S(float logical) { return (int)Math.Round(logical * Palette.Scale); }

        /// 附到反馈里的图片。文件拖进来时返回文件名，否则返回 null。
        static string SupportImagePath(IDataObject data) {
            try {
                if (data == null || !data.GetDataPresent(DataFormats.FileDrop)) return null;
                var files = data.GetData(DataFormats.FileDrop) as string[];
                if (files == null) return null;
                // Only the first dropped file with a supported extension is used; the comparison
                // is on the lower-cased extension.
                return files.FirstOrDefault(f =>
                    supportImageTypes.Contains(Path.GetExtension(f).ToLowerInvariant()));
            } catch { return null; }
        }

        /// 有没有图片，不需要真读出来。取内容的那一步回头再挨一次，别在这里白做一遍。
        internal static bool SupportImageThere(IDataObject data) {
            if (data == null) return false;
            if (SupportImagePath(data) != null) return true;
            try {
                // Only checks that a bitmap is offered; it is fetched and shrunk later in
                // SupportImageData.
                return data.GetDataPresent(DataFormats.Bitmap);
            } catch { return false; }
        }

        internal static byte[] SupportImageData(IDataObject data) {
            var file = SupportImagePath(data);
            // A dropped file wins over a bitmap on the same data object.
            if (file != null) return SupportImageFile(file);
            try {
                // The image is disposed once shrunk; only the shrunk bytes are kept.
                using (var image = data.GetData(DataFormats.Bitmap) as Image)
                    return image == null ? null : SupportShots.Shrink(image);
            } catch { return null; }
        }

        internal static byte[] SupportImageFile(string path) {
            try {
                var file = new FileInfo(path);
                // The 40 MB cap is 40L << 20 bytes; larger or missing files yield null rather than
                // being read into memory.
                return file.Exists && file.Length <= 40L << 20
                    ? SupportShots.Shrink(File.ReadAllBytes(path)) : null;
            } catch { return null; }
        }

        void DropResume() { bool stale, late; if (launch.TakeResume(DateTimeOffset.UtcNow, out stale, out late)) link.Log.Append("update", "resume dropped: started by a sign-in link"); }

        void Balloon(string title, string text, Action click = null, int milliseconds = 6000) {
            try {
                // With no click action given, clicking the balloon brings the window back from the
                // tray.
                balloonAction = click ?? new Action(ShowFromTray);
                balloonShown = DateTime.UtcNow;
                tray.BalloonTipTitle = title;
                tray.BalloonTipText = text;
                tray.ShowBalloonTip(milliseconds);
            } catch { }
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            try {
                // 标题栏用深色
                var dark = 1;
                // Attribute 20 with value 1 asks DWM for a dark title bar; failure on systems
                // without it is ignored.
                DwmSetWindowAttribute(Handle, 20, ref dark, 4);
            } catch { }
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // Installed AI apps are found off the UI thread; the result is applied back on the UI
            // thread and a failed scan leaves the previous list in place.
            Task.Run<List<KnownAIApps.Found>>(() => {
                try { return KnownAIApps.Installed(); } catch { return null; }
            }).ContinueWith(t => {
                if (t.Result != null) aiApps = t.Result;
            }, TaskScheduler.FromCurrentSynchronizationContext());
            try {
                // Autostart and the URL protocol are only registered when running from the
                // installed copy.
                if (AutoStart.InstalledCopy(Application.ExecutablePath)) {
                    AutoStart.Apply(launch.StartWithWindows, Application.ExecutablePath);
                    try { UrlProtocol.Apply(Application.ExecutablePath); } catch { }
                }
            } catch { }
            ClientSize = new Size(S(540), S(770));
            Relayout();
            Render();
            Palette.Darken(this);
            var accountTimer = new Timer { Interval = 1000 };
            accountTimer.Tick += delegate {
                link.UpdateAccountTime();
                HeldOfflineNotice();
            };
            accountTimer.Start();
            // Both timers are stopped and disposed when the form closes so they cannot tick
            // against a closed form.
            FormClosed += delegate { accountTimer.Stop(); accountTimer.Dispose(); };
            _ = AutoStartup();
            StartTimers();
            Telemetry.Begin(link, AppDomain.CurrentDomain.BaseDirectory);
            StartSupportWatch();
            link.RefreshDirectPolicy();
            _ = DirectOffer();
            // The direct policy is refreshed again every 6 hours; failures are dropped and the
            // next tick retries.
            var policyTimer = new Timer { Interval = 6 * 60 * 60 * 1000 };
            policyTimer.Tick += async (s, a) => {
                try { await link.RefreshDirectPolicy(); } catch { }
            };
            policyTimer.Start();
            FormClosed += delegate { policyTimer.Stop(); policyTimer.Dispose(); };
        }

        protected override void OnActivated(EventArgs e) {
            base.OnActivated(e);
            // The Claude sign-in check runs at most once every 30 seconds of activations.
            if ((DateTime.UtcNow - claudeSignInChecked).TotalSeconds > 30) {
                claudeSignInChecked = DateTime.UtcNow;
                CheckClaudeSignIn();
            }
            if (Tab == MainTab.Claude) Render();
            _ = RefreshOnOpen();
        }

#if !MONO // Mono's WinForms has no OnDpiChanged: the override would stop the type from loading.
        protected override void OnDpiChanged(DpiChangedEventArgs e) {
            base.OnDpiChanged(e);
            // A DPI change recomputes the same logical 540 × 770 size at the new scale.
            ClientSize = new Size(S(540), S(770));
            Relayout();
            Render();
        }
#endif

        void OfferUpdate(UpdatePolicy.Installer installer, string current, List<string> notes = null) {
            // The flag blocks a second offer while one is pending; every path that declines resets
            // it so a later check can offer again.
            if (updating || updateOffered) return;
            updateOffered = true;
            // Captured before the dialog opens, so the update runs with the app state as it was
            // when offered, not after the user has waited on the prompt.
            var running = link.Session != null && new ClaudeDesktopApp().Running;
            if (notes != null && notes.Count > 0) {
                using (var d = new Dialog("蜂速 " + installer.Version + " 可以更新了", 440)) {
                    foreach (var note in notes) d.Text_("✦  " + note, 9.5F, Palette.Ink, false, 6);
                    // Size is rounded to the nearest MB by adding half a MB before shifting:
                    // 1,600,000 bytes shows as 2 MB, and anything under half a MB still shows as 1
                    // MB.
                    d.Row("大小", "约 " + Math.Max(1, (installer.Size + (512 << 10)) >> 20) + " MB · 约 1 分钟 · 当前 " + current);
                    var warning = link.Session != null ? "更新要断开一下，期间网络会先挡住、Claude 和 ChatGPT 会先关掉，装好后自动连回。" : "装好后蜂速会自动重新打开。";
                    d.Text_(warning + "需要在 Windows 弹窗里点一次「是」。", 9F, Palette.AmberText, false, 6);
                    d.Answers("稍后", "立即更新", 90);
                    if (PreviewDialog != null) {
                        PreviewDialog(d);
                        // A preview only shows the dialog and never installs, so the offer is
                        // released straight away.
                        updateOffered = false;
                        return;
                    }
                    if (d.ShowDialog(this) != DialogResult.OK) { updateOffered = false; return; }
                }
            } else {
                var r = MessageBox.Show(this,
                    "发现新版本 " + installer.Version + "（当前 " + current + "），约 " + Math.Max(1, (installer.Size + (512 << 10)) >> 20) + " MB。\n\n现在更新吗？"
                    + (link.Session != null ? "更新要断开一下，期间网络会先挡住、Claude 和 ChatGPT 会先关掉，装好后自动连回。" : "")
                    + "大约 1 分钟，完成后蜂速会自动重新打开。",
                    "蜂速更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r != DialogResult.Yes) { updateOffered = false; return; }
            }
            RunUpdate(installer, running, false);
        }

        void ConflictHintIfIdle(ProxyResult scan) {
            try {
                // The hint is shown only while idle: not connected, not connecting, not busy, and
                // with a successful scan.
                if (link.Session != null || link.Connecting || link.Busy || scan == null || !scan.ok || scan.found == null) return;
                var hint = Connection.ConflictHint(scan.found.Where(f => f.running).Select(delegate(ProxyFoundItem f) {
                    // A running process maps to a product by any of its process names or by its
                    // identifier, ignoring case; unknown processes become null.
                    ProxyProduct p = System.Linq.Enumerable.FirstOrDefault<ProxyProduct>(ProxySoftwareCatalog.Products, delegate(ProxyProduct q) { return q.Processes.Any(n => string.Equals(n, f.id, StringComparison.OrdinalIgnoreCase)) || string.Equals(q.Id, f.id, StringComparison.OrdinalIgnoreCase); });
                    return p == null ? (string)null : p.Name;
                }));
                if (hint == null) return;
                link.Log.Append("proxies", "idle hint");
                link.Detail = hint;
                Render();
            } catch { }
        }

        void HeldOfflineNotice() {
            // Leaving the reconnecting state re-arms the notice for the next reconnect.
            if (!link.Reconnecting) { heldOfflineSaid = false; return; }
            // The notice is given once per reconnect, and only after HeldOfflineDue says the wait
            // has been long enough.
            if (heldOfflineSaid || !Connection.HeldOfflineDue(link.ReconnectingSince, DateTime.UtcNow, link.Reconnecting)) return;
            heldOfflineSaid = true;
            link.Log.Append("reconnect", "held offline notice");
            // The balloon is shown only when the window cannot be seen; the log entry is written
            // either way.
            if (!Visible || WindowState == FormWindowState.Minimized)
                Balloon("蜂速正在重连，电脑暂时上不了网",
                    "为了不漏出你的真实网络，连回来之前其他软件也暂时上不了网。点这里查看；急用网络就点「断开」。",
                    () => ShowFromTray(), 10000);
        }

        internal void PreviewLines(bool on) { picking = on; Render(); }
        internal void PreviewLines(string country, bool expanded) { lineCountry = country; linesExpanded = expanded; picking = true; Render(); }
        internal void PreviewFreeAsk() { MoveToFreeLine(AccountPolicy.Free(link.Account)); }
        /// <summary>
        /// Clearing the shown marker lets the after-trial offer appear again for preview.
        /// </summary>
        internal void PreviewTrialEnded() { launch.TrialEndedShown = null; OfferAfterTrialOnce(); }
        internal void OpenSettings() { ShowSettings(); }
        internal void OpenHelp() { ShowHelp(); }

        internal void PreviewLogin(string mode, string mail, string password, string confirm) {
            SetLoginMode(mode);
            loginEmail.Value = mail;
            loginPassword.Value = password;
            loginConfirm.Value = confirm;
            UpdatePasswordRules();
            LayoutLogin();
        }
    }
}
