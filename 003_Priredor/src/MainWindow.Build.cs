/*
 * Sets up and drives the main window: asking before quitting, deciding whether a start stays in
 * the tray, and bringing the window back from the tray. It also picks up links handed over by
 * another copy, keeps the heartbeat timer running, and routes messages to the status area or the
 * login card. Build assembles every control into its card and page, wires each click and pick
 * handler, and adds the pages to the form last. The handlers share the window's state: link
 * (session, account, prefs, log), launch settings, PendingLink, Tab, picking and lineNote. The
 * handlers change that state and then call Render to redraw from it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Win32;
using System.Management;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        // Quitting a live session drops the connection, so ask first; the
        // safe answer is the default.
        void QuitFromMenu()
        {
            // With AI apps still running, the window closes without asking.
            var connected = link.Session != null || link.Connecting;
            // The question is asked only while a session exists or a connection is in progress and
            // no AI apps are running; every other case goes straight to closing.
            if (connected && !AIAppsRunning())
            {
                // The window is brought back first, so the question appears over a visible window
                // even when the quit came from the tray menu.
                ShowFromTray();
                // Button2, the "No" answer, is the default, so pressing Enter by reflex keeps the
                // connection.
                var ask = MessageBox.Show(this,
                    "退出会断开连接，这台电脑回到本机网络。下次打开蜂速再连接即可。\n\n确定退出吗？",
                    "蜂速还连着线路", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);
                // Any answer other than Yes, including closing the box, cancels the quit.
                if (ask != DialogResult.Yes) return;
            }
            // The flag is set before Close runs, so it is already true while the form goes through
            // closing.
            exiting = true;
            Close();
        }

        // A quiet start with a saved login, no pending link and no live
        // session is the one start that hides the window.
        public bool StartHidden
        {
            get
            {
                // Every condition must hold. Example: an auto-started launch with a saved
                // non-empty token and no session hides, but the same launch with a PendingLink
                // waiting shows the window so the link can be handled.
                return PendingLink == null && (AutoStarted || !launch.ShowWindow)
                    && link.State != null && !string.IsNullOrEmpty(link.State.Token)
                    && link.Session == null;
            }
        }

        internal void ShowFromTray()
        {
            Show();
            // The window state is reset to Normal before Activate, so a minimised window is
            // restored rather than focused while still minimised.
            WindowState = FormWindowState.Normal;
            Activate();
            // Returning is also the moment a just-elapsed trial can still be seen.
            trialEndedChecked.Clear();
            // The inbox is read only after the window is shown, so a handed-over link is acted on
            // in a visible window.
            ConsumeLinkInbox();
        }

        // A link handed over by a copy that could not take focus for it.
        internal void ConsumeLinkInbox()
        {
            string handed = null;
            // Any failure reading the inbox counts the same as an empty inbox.
            try { handed = LinkInbox.Consume(); } catch { }
            if (handed == null) return;
            link.Log.Append("link", "handed over by another copy");
            PendingLink = handed;
            // Until links are ready, the handed-over link stays in PendingLink for later;
            // TakeLinks runs here only once linksReady is true.
            if (linksReady) TakeLinks();
        }

        void KeepRenewing()
        {
            // Calling this repeatedly is harmless: the timer starts only when a session exists and
            // it is not already running.
            if (link.Session != null && !heartbeat.Enabled) heartbeat.Start();
        }

        // Signed in, the message goes to the status; otherwise to the login card.
        void LinkMessage(string text, bool error)
        {
            // "Signed in" means a state with a non-empty token. On that path the error flag is not
            // used; only the login card receives it.
            if (link.State != null && !string.IsNullOrEmpty(link.State.Token))
            {
                link.Detail = text;
                Render();
            }
            else
            {
                LoginMessage(text, error);
                Render();
            }
        }

        // One notice, once, per machine, and only to hidden-start launches.
        internal void HiddenStartNotice()
        {
            // The notice is skipped for launches that were not auto-started and for any launch
            // after the flag has been set once.
            if (!AutoStarted || launch.TrayNoticeShown) return;
            // The flag is set in memory before saving. If the save fails, this run still won't
            // repeat the notice, but a later launch may show it again.
            launch.TrayNoticeShown = true;
            try { launch.Save(); } catch { }
            Balloon("蜂速在托盘里运行", "开机后蜂速在右下角托盘运行。点这里，或再打开一次蜂速，就能看到窗口。", null, 6000);
        }

        // The brand icon out of the .exe, so the window title bar, the taskbar
        // and alt-tab all match.
        static Icon LoadIcon()
        {
            try
            {
                // The embedded "icon" resource is tried first. A missing resource or any failure
                // falls through to the executable's associated icon, and failure there returns
                // null.
                using (var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("icon"))
                    if (stream != null) return new Icon(stream);
            }
            catch { }
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { return null; }
        }

        // Windows hands the tray a shrunken copy of the app icon — a small
        // render of the big full-colour image comes out mushy. Ask the icon
        // directly for its native small sizes (crisp .ico frames, 16 px first),
        // and only shrink ourselves if the system didn't hand over a big
        // enough one.
        static Icon TrayIcon(Icon ico, int want)
        {
            // Sizes are tried in ascending order, skipping any below want. Example: want 20 skips
            // 16 and asks for 20 first, then 24, 32 and so on.
            foreach (var size in new[] { 16, 20, 24, 32, 40, 48, 64 })
            {
                if (size < want) continue;
                try
                {
                    var candidate = new Icon(ico, size, size);
                    // The constructor hands back the icon's closest frame, which may be narrower
                    // than asked. Such a frame is disposed and the next size is tried.
                    if (candidate.Width >= want) return candidate;
                    candidate.Dispose();
                }
                catch { }
            }
            // The fallback is reached when no listed size gives a frame at least want wide, for
            // example when want is above 64.
            return new Icon(ico, want, want);
        }

        void Build()
        {
            // The chrome swaps in the real wordmark.
            try
            {
                // The wordmark is loaded only if the file sits beside the executable. A missing or
                // unreadable file leaves the logo control as it was.
                var favicon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "brand-logo-wide.png");
                if (File.Exists(favicon)) logo.Image = Image.FromFile(favicon);
            }
            catch { }
            head.Controls.AddRange(new Control[] { logo, tabs, badge });
            head.Paint += (s, e) =>
            {
                using (var pen = new Pen(Palette.Line))
                    e.Graphics.DrawLine(pen, 0, head.Height - 1, head.Width, head.Height - 1);
            };
            foot.Controls.AddRange(new Control[] { repairLink, helpLink, settingsLink, ticketLink, survivalLink, updateLink, version });
            foot.Paint += (s, e) =>
            {
                using (var pen = new Pen(Palette.Line))
                    e.Graphics.DrawLine(pen, 0, 0, foot.Width, 0);
            };
            version.Text = Application.ProductVersion.Substring(0, Application.ProductVersion.LastIndexOf('.'));
            foreach (var l in new FlatButton[] { repairLink, helpLink, settingsLink, ticketLink, survivalLink, updateLink }) l.BackColor = Palette.Surface;
            tabs.BackColor = Palette.Surface;
            badge.BackColor = Palette.Surface;
            // Choosing a tab also leaves the line picker and clears the line note. The Phone tab
            // starts loading the mobile config without forcing a reload and without awaiting it;
            // for non-SVIP accounts it also loads plan options.
            tabs.Picked += i =>
            {
                Tab = (MainTab)i;
                picking = false;
                lineNote = null;
                Render();
                if (Tab == MainTab.Phone)
                {
                    _ = link.LoadMobile(false);
                    if (!link.SVIP) _ = LoadPlanOptions();
                }
            };
            // The minutes badge opens the account page.
            badge.Click += (s, e) => ShowAccount();
            repairLink.Click += (s, e) => RepairNetwork();
            helpLink.Click += (s, e) => ShowHelp();
            settingsLink.Click += (s, e) => ShowSettings();
            ticketLink.Click += (s, e) => ContactSupport();
            updateLink.Click += (s, e) => CheckForUpdate(true);
            version.Cursor = Cursors.Hand;
            version.Click += (s, e) => ShowAbout();
            new ToolTip().SetToolTip(version, "关于蜂速");
            survivalLink.Click += (s, e) => ShowSurvival();
            banner.Renew.Click += (s, e) => OpenBanner();
            status.CancelClicked += CancelConnectClick;
            // One tap on the action button runs whatever the prose said.
            status.ActionClicked += RunNextAction;
            status.KeyClicked += KeyClick;
            scopeCard.Controls.AddRange(new Control[] { scope, appsText, manageApps });
            scope.BackColor = Palette.Surface;
            scopeCard.Paint += (s, e) =>
            {
                using (var f = Palette.Font(10, true))
                    Palette.Draw(e.Graphics, "加速范围", f,
                        new Rectangle(S(14), S(10), S(200), S(22)), Palette.Ink2,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };
            // Index 1 maps to "full" and any other index to "global". The choice is saved at once
            // and clears the current note.
            scope.Picked += i =>
            {
                // Busy, connecting or connected: the scope stays as it is.
                if (link.Busy || link.Connecting || link.Session != null)
                {
                    // Render redraws from the stored prefs, so the control snaps back to the
                    // unchanged mode.
                    Render();
                    return;
                }
                link.Prefs.Mode = i == 1 ? "full" : "global";
                SavePrefs();
                ClearNote();
                Render();
            };
            // A locked choice says why instead of silently ignoring the tap.
            scope.LockedPick += i =>
            {
                // Tapping the option that is already selected stays silent.
                if (i == scope.Selected) return;
                // Here a pending key also counts as busy when choosing the refusal text.
                var why = LineGate.ScopeRefusal(link.Busy || keyPending != null,
                    link.Connecting, link.Session != null);
                // A null reason means there is nothing to explain, so no box and no log line.
                if (why == null) return;
                link.Log.Append("scope", "not changed (session=" + (link.Session != null)
                    + " busy=" + link.Busy + " connecting=" + link.Connecting + ")");
                MessageBox.Show(this, why, "加速范围");
            };
            manageApps.Click += (s, e) => ChooseApps();
            lineCard.BackColor = Palette.Bg;
            lineCard.Click += OpenLinePicker;
            countryMenu.Click += (s, e) => OpenCountryMenu();
            showAll.Click += (s, e) =>
            {
                // Toggles between the short and expanded line list; Render lays it out again.
                linesExpanded = !linesExpanded;
                Render();
            };
            linesCard.Controls.Add(showAll);
            linesBack.Click += (s, e) =>
            {
                picking = false;
                lineNote = null;
                Render();
            };
            lineHint.BackColor = Palette.Bg;
            // The line rows are synced before linesCard is placed on its page.
            SyncLineRows();
            linesPage.Controls.AddRange(new Control[] { linesBack, linesTitle, lineHint, countryStrip, countryMenu, linesCard });
            connectPage.Controls.AddRange(new Control[] { banner, directStrip, status, exitCard, lineCard, scopeCard });
            directStrip.BackColor = Palette.Bg;
            // The direct strip and the banner start hidden and appear only when later logic turns
            // them on.
            directStrip.Visible = false;
            banner.Visible = false;
            directStrip.Yes.Click += DirectStripYesClick;
            directStrip.No.Click += (s, e) => DirectStripLater();
            status.BackColor = Palette.Bg;
            exitCard.BackColor = Palette.Bg;
            connectPage.AutoScroll = true;
            // Swinging AutoScroll off and back with the horizontal bar shut
            // forces a fresh calculation, so these pages scroll only vertically.
            foreach (ScrollableControl surface in new ScrollableControl[] { connectPage, linesPage, claudePage, accountPage })
            {
                surface.AutoScroll = false;
                surface.HorizontalScroll.Maximum = 0;
                surface.HorizontalScroll.Enabled = false;
                surface.HorizontalScroll.Visible = false;
                surface.AutoScroll = true;
            }
            qrCard.Controls.AddRange(new Control[] { phoneOS, qr, qrNote, retryPhone, steps });
            phoneOS.BackColor = Palette.Surface;
            qrCard.Paint += (s, e) =>
            {
                using (var f = Palette.Font(13, true))
                    Palette.Draw(e.Graphics, phoneAndroid ? "安卓手机扫码就能用" : "iPhone 扫码就能用", f,
                        new Rectangle(0, S(58), qrCard.Width, S(28)), Palette.Ink,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };
            phoneOS.Picked += i =>
            {
                // Index 1 is Android. The step list is swapped, and the QR card is repainted
                // because its title text depends on phoneAndroid.
                phoneAndroid = i == 1;
                phoneOS.Selected = i;
                steps.Items = phoneAndroid ? Steps.Android : Steps.Phone;
                steps.Invalidate();
                qrCard.Invalidate();
                Render();
            };
            phoneHelp.Click += (s, e) =>
            {
                // iPhone users are sent to support. Android users get the client's release page in
                // the browser, and a failure to launch it is ignored.
                if (!phoneAndroid) ContactSupport();
                else { try { Process.Start("https://github.com/2dust/v2rayNG/releases/latest"); } catch { } }
            };
            // Retry forces a reload (true). ConfigureAwait(true) brings Render back onto the UI
            // thread after the await.
            retryPhone.Click += async (s, e) => { await link.LoadMobile(true).ConfigureAwait(true); Render(); };
            copySub.Click += (s, e) => CopySubscription();
            saveQR.Click += (s, e) => SaveQRCode();
            // Both phone cards are built with a null title, so they are plain row groups.
            phoneActions = new ListCard(null, phoneHelp, copySub, saveQR);
            phoneReset = new ListCard(null, resetPhone);
            hero.Buy.Click += (s, e) => ShowPlans(true);
            vipSteps.Controls.Add(flowSteps);
            vipSteps.Paint += (s, e) =>
            {
                using (var f = Palette.Font(9, true))
                    Palette.Draw(e.Graphics, "升级后 3 步用上手机", f,
                        new Rectangle(S(16), S(12), S(300), S(20)), Palette.Ink3,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };
            phonePage.Controls.AddRange(new Control[] { qrCard, phoneActions, phoneReset, phoneNote, hero, vipNote });
            accountHead.Controls.AddRange(new Control[] { email, accountBadge });
            accountBadge.BackColor = Palette.Surface;
            accountHead.Paint += (s, e) =>
            {
                using (var f = Palette.Font(9, false))
                    Palette.Draw(e.Graphics, "登录账号", f,
                        new Rectangle(S(16), S(14), S(200), S(18)), Palette.Ink3,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };
            // The info card is created here but hidden a few lines below, until other code turns
            // it on.
            accountInfo = new ListCard("账号信息", planRow, expiryRow, trafficRow, ipRow, deviceRow, phoneRow);
            accountActions = new ListCard(null, renewRow, extraRow, changeIPRow, packRow, cardRow, ordersRow, passwordRow, feedbackRow);
            accountSignOut = new ListCard(null, signOutRow);
            // Extras and changing the IP are for SVIP; everyone else sees the plans.
            renewRow.Click += (s, e) => ShowPlans(false);
            extraRow.Click += (s, e) => { if (link.SVIP) ShowExtras(); else ShowPlans(true); };
            changeIPRow.Click += (s, e) => { if (link.SVIP) ShowChangeIP(); else ShowPlans(true); };
            // Packs open only when the account is eligible at the current UTC time; otherwise the
            // renewal plans open, with false rather than the upgrade view.
            packRow.Click += (s, e) =>
            {
                if (PackCopy.Eligible(link.Account, DateTimeOffset.UtcNow)) ShowPacks();
                else ShowPlans(false);
            };
            ordersRow.Click += (s, e) => ShowOrders();
            cardRow.Click += (s, e) => ShowRedeemCard();
            passwordRow.Click += (s, e) =>
            {
                // The account's email value decides the screen: bind an email when BindEmail.Shows
                // approves it, otherwise change the password.
                if (BindEmail.Shows(AccountPolicy.Text(link.Account, "email")))
                    ShowBindEmail();
                else
                    ShowChangePassword();
            };
            supportRow.Click += (s, e) => ContactSupport();
            feedbackRow.Click += (s, e) => CheckBeforeFeedback(null, null, null);
            signOutRow.Click += SignOutClick;
            resetPhone.Click += ResetPhoneClick;
            accountPage.Controls.AddRange(new Control[] { accountHead, accountInfo, trafficCard, accountActions, devicesCard, accountSignOut, accountNote });
            accountInfo.Visible = false;
            BuildSupportThreads();
            devicesCard.SignOut += SignOutDeviceClick;
            loginTitle.BackColor = loginLead.BackColor = Palette.Surface;
            // Both gift labels use the amber colours and fixed scaled offsets inside the gift
            // panel.
            gift.Controls.Add(new Label { Text = "这台电脑首次注册送 1 小时 VIP", Font = Palette.Font(10, true), ForeColor = Palette.AmberText, BackColor = Palette.AmberBg, AutoSize = true, Location = new Point(S(12), S(8)) });
            gift.Controls.Add(new Label { Text = "不用付款，注册完就能连接", Font = Palette.Font(9, false), ForeColor = Palette.AmberText, BackColor = Palette.AmberBg, AutoSize = true, Location = new Point(S(12), S(30)) });
            loginCard.Controls.AddRange(new Control[] { loginTitle, loginLead, loginMode, loginEmail, emailHint, loginCode, sendCode, loginPassword, ruleLength, ruleKinds, loginConfirm, confirmHint, gift, loginMessage, loginSubmit, fxisvLogin, forgotLink, backLink, loginHint, loginSupportLead, loginSupport });
            loginPage.Controls.AddRange(new Control[] { loginLogo, loginTagline, loginCard, loginNote });
            try
            {
                // The same file is loaded a second time, so the login logo holds its own Image
                // instance separate from the header's.
                var logoImage = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "brand-logo-wide.png");
                if (File.Exists(logoImage)) loginLogo.Image = Image.FromFile(logoImage);
            }
            catch { }
            // The rules recolour as the visitor types, not only on a submit that fails.
            foreach (InputBox box in new InputBox[] { loginPassword, loginConfirm })
                box.Box.TextChanged += (s, e) => UpdatePasswordRules();
            // Index 1 of the mode switch is register and any other index is login.
            loginMode.Picked += i => SetLoginMode(i == 1 ? "register" : "login");
            forgotLink.Click += (s, e) => SetLoginMode("forgot");
            backLink.Click += (s, e) => SetLoginMode("login");
            loginSupport.Click += (s, e) => ContactSupport();
            sendCode.Click += async (s, e) => await SendResetCode().ConfigureAwait(true);
            loginSubmit.Click += async (s, e) => await SubmitLogin().ConfigureAwait(true);
            fxisvLogin.Click += SubmitFxisvClick;
            foreach (InputBox box in new InputBox[] { loginEmail, loginCode, loginPassword, loginConfirm })
                box.Box.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SubmitLogin().ConfigureAwait(true); } };
            loginMessage.Paint += (s, e) =>
            {
                // Non-error messages keep the label's default painting; only errors get the red
                // box.
                if (!loginError) return;
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Palette.Surface);
                // The rectangle is inset by half a pixel so the one-pixel stroke lands on whole
                // pixels instead of blurring across two.
                var r = new RectangleF(0.5f, 0.5f, loginMessage.Width - 1.5f, loginMessage.Height - 1.5f);
                Palette.Fill(g, r, S(10), Palette.RedBg);
                Palette.Stroke(g, r, S(10), Palette.RedLine, 1);
                TextRenderer.DrawText(g, loginMessage.Text, loginMessage.Font,
                    new Rectangle(S(12), 0, loginMessage.Width - S(24), loginMessage.Height),
                    Palette.RedBanner, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            };
            BuildClaude();
            // All pages are added to the form together, after each one has its children.
            Controls.AddRange(new Control[] { head, foot, connectPage, linesPage, claudePage, phonePage, accountPage, loginPage });
            // Login mode is set last, once every login control is parented, so the card starts in
            // sign-in mode.
            SetLoginMode("login");
        }
    }
}
