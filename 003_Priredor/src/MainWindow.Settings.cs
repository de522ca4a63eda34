/*
 * Builds the main window's account and settings dialogs and the actions they start: network
 * repair, local sign-out, sharing the mobile subscription, binding an email, changing the
 * password, the order list, the paged settings dialog and the direct-list editor. Each dialog is
 * created in a using block and shown through Present. The code reads results captured in locals
 * only after Present returns, so it relies on Present being modal. Server calls run on Task.Run,
 * and every continuation checks IsDisposed before it touches a control. Preference toggles write
 * straight into launch, link.Prefs or Telemetry.Local and save on every change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Does nothing while the link is busy or if the user cancels. Otherwise it stops the
        /// heartbeat and retry timers so they cannot fire while the repair runs. It then starts
        /// RepairGateway without awaiting it, so any result or exception is left to RepairGateway.
        /// </summary>
        void RepairNetwork()
        {
            if (link.Busy) return;
            if (MessageBox.Show(this, "会先断开蜂速，再把蜂速改过的网络设置恢复原样，不动其他软件。", "修复网络？", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            heartbeat.Stop();
            retry.Stop();
            _ = RepairGateway();
        }

        /// <summary>
        /// True if any of three checks finds a running desktop app or an open web session. The ||
        /// operator short-circuits, so later checks are skipped once one succeeds.
        /// </summary>
        internal static bool AIAppsRunning()
        {
            return new ClaudeDesktopApp().Running || OpenAIDesktopApps.Running().Count > 0 || ClaudeWeb.Standard().OpenIds.Count > 0;
        }

        /// <summary>
        /// Clears the token, customer, device and local-session values on the shared state object.
        /// It persists that cleared state before switching the link to signed out, and clears
        /// Revoked after that call. It then returns the UI to login mode with the email prefilled;
        /// a null mail becomes empty. The note appears only when it is non-empty, and Render runs
        /// last so the screen shows the final state.
        /// </summary>
        void ForgetSignIn(string mail, string note)
        {
            DeviceState state = link.State;
            state.Token = "";
            state.CustomerID = "";
            state.DeviceID = "";
            state.LocalSessionID = null;
            // The file lives under the user's local application data, in a Priredor folder.
            new SecureState(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "state.dpapi"), false).Save(state);
            link.SignedOut();
            link.Revoked = false;
            SetLoginMode("login");
            loginEmail.Value = mail ?? "";
            link.Detail = "";
            if (!String.IsNullOrEmpty(note)) LoginMessage(note, false);
            Render();
        }

        /// <summary>
        /// Returns silently when no mobile setup is loaded. A clipboard failure is swallowed, so
        /// the instructions still appear. phoneAndroid chooses which set of instructions is shown.
        /// </summary>
        void CopySubscription()
        {
            MobileSetup mobile = link.Mobile;
            if (mobile == null) return;
            try { Clipboard.SetText(mobile.SubscriptionURL); }
            catch { }
            MessageBox.Show(this, phoneAndroid ? "发到手机上复制，再打开 v2rayNG 点右上角「+」→「从剪贴板导入」。地址就是凭据，别发给别人。" : "发到手机上，在小火箭右上角「+」里选「类型：Subscribe」粘贴。地址就是凭据，别发给别人。", "订阅地址已复制");
        }

        /// <summary>
        /// Exports the subscription QR image as a PNG. android is non-null only when phoneAndroid
        /// is set and AndroidQr exists; that one value picks both the default file name and the
        /// bytes. Example: phoneAndroid true but AndroidQr null gives the second file name and
        /// QrPng. A write failure shows a message instead of throwing.
        /// </summary>
        void SaveQRCode()
        {
            MobileSetup mobile = link.Mobile;
            if (mobile == null) return;
            byte[] android = phoneAndroid ? mobile.AndroidQr : null;
            using (SaveFileDialog picker = new SaveFileDialog { FileName = android != null ? "蜂速-安卓订阅.png" : "蜂速-小火箭订阅.png", Filter = "PNG 图片 (*.png)|*.png" })
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                try { File.WriteAllBytes(picker.FileName, android ?? mobile.QrPng); }
                catch { MessageBox.Show(this, "图片没有保存成功。", "保存二维码"); }
            }
        }

        /// <summary>
        /// Passes null for all three arguments, so feedback starts with no prefilled context.
        /// </summary>
        void ContactSupport()
        {
            CheckBeforeFeedback(null, null, null);
        }

        /// <summary>
        /// Opens only when the state carries a sign-in token. The bind routine validates input
        /// locally with BindEmail.Check, where null means no problem. It then submits off the UI
        /// thread and treats a null answer as failure. On success it stores the answer in bound and
        /// closes the dialog. Render and the confirmation run after Present returns, so they happen
        /// only after a real bind.
        /// </summary>
        void ShowBindEmail()
        {
            if (link.State == null || String.IsNullOrEmpty(link.State.Token)) return;
            using (Dialog dialog = new Dialog("绑定邮箱并设置密码", 440))
            {
                dialog.Text_("这个账号是用支付宝登录的，还没有自己的邮箱和密码。绑定一个你能收信的邮箱、设好密码后，换电脑也能用邮箱和密码登录；账号、套餐和这台电脑的登录都不变。", 9, Palette.Ink3, false, 8);
                dialog.Text_("邮箱", 9, Palette.Ink, false, 8);
                TextBox mail = new TextBox { Width = 360, MaxLength = 254, AccessibleName = "邮箱" };
                dialog.Add(mail, 8);
                dialog.Text_("密码（至少 8 位）", 9, Palette.Ink, false, 8);
                TextBox password = new TextBox { Width = 360, UseSystemPasswordChar = true, MaxLength = 128, AccessibleName = "密码" };
                dialog.Add(password, 8);
                dialog.Text_("再输一次密码", 9, Palette.Ink, false, 8);
                TextBox again = new TextBox { Width = 360, UseSystemPasswordChar = true, MaxLength = 128, AccessibleName = "再输一次密码" };
                dialog.Add(again, 8);
                Label note = dialog.Text_("", 8.5f, Palette.RedBanner, false, 8);
                note.Visible = false;
                FlatButton submit = new FlatButton("绑定", FlatButton.Kind.Primary) { Size = new Size(360, 44) };
                Dictionary<string, object> bound = null;
                Func<Task> bind = async delegate
                {
                    // Both a click and Enter in the last box call bind. The button stays disabled
                    // while a request is in flight, so a second trigger returns here instead of
                    // sending again.
                    if (!submit.Enabled) return;
                    string address = mail.Text.Trim(), secret = password.Text;
                    string problem = BindEmail.Check(address, secret, again.Text);
                    if (problem != null) { note.Text = problem; note.Visible = true; return; }
                    submit.Enabled = false;
                    note.Visible = false;
                    Dictionary<string, object> answer = await Task.Run(() => BindEmail.Submit(link, address, secret));
                    // If the user closed the dialog during the request, its controls are gone.
                    // Returning here leaves bound null, so no success message follows.
                    if (dialog.IsDisposed) return;
                    submit.Enabled = true;
                    if (answer == null) { note.Text = "绑定没有成功，请稍后再试。"; note.Visible = true; return; }
                    bound = answer;
                    dialog.Close();
                };
                submit.Click += async delegate { await bind(); };
                again.KeyDown += async delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await bind(); } };
                dialog.Add(submit, 8);
                // Clears both password boxes however the dialog closes: success, cancel or the
                // close box.
                dialog.FormClosed += delegate { password.Clear(); again.Clear(); };
                Present(dialog);
                // bound is set only by a successful submit, and it is read after Present has
                // returned.
                if (bound != null)
                {
                    Render();
                    MessageBox.Show(this, BindEmail.DoneText(bound), "绑定好了");
                }
            }
        }

        /// <summary>
        /// Requires an email on the account; accounts without one get no dialog. Sending a code and
        /// submitting the change are separate buttons, and each makes a server call off the UI
        /// thread. The note label doubles as status and error line.
        /// </summary>
        void ShowChangePassword()
        {
            string mail = AccountPolicy.Text(link.Account, "email");
            if (String.IsNullOrEmpty(mail)) return;
            using (Dialog dialog = new Dialog("修改密码", 440))
            {
                dialog.Text_("验证码会发到 " + mail + "，15 分钟内有效。改好后这台电脑保持登录。", 9, Palette.Ink3, false, 8);
                FlatButton send = new FlatButton("发送验证码", FlatButton.Kind.Outline) { Size = new Size(130, 34) };
                dialog.Add(send, 8);
                dialog.Text_("邮件里的验证码", 9, Palette.Ink, false, 8);
                TextBox code = new TextBox { Width = 360, MaxLength = 6, AccessibleName = "验证码" };
                dialog.Add(code, 8);
                dialog.Text_("新密码（至少 8 位）", 9, Palette.Ink, false, 8);
                TextBox password = new TextBox { Width = 360, UseSystemPasswordChar = true, MaxLength = 128, AccessibleName = "新密码" };
                dialog.Add(password, 8);
                Label note = dialog.Text_("没收到邮件时，看看垃圾邮件箱；1 分钟后可以重新发送。", 8.5f, Palette.Ink3, false, 8);
                FlatButton submit = new FlatButton("修改密码", FlatButton.Kind.Primary) { Size = new Size(360, 44) };
                send.Click += async delegate
                {
                    // Disabled during the send so repeated clicks cannot queue several emails.
                    send.Enabled = false;
                    bool sent = await Task.Run(() => BindEmail.SendCode(link, mail));
                    if (dialog.IsDisposed) return;
                    note.Text = sent ? "验证码已发送到 " + mail + "。" : "验证码没有发出去，请稍后再试。";
                    // On success the button stays disabled for 60000 ms, that is 60 seconds,
                    // matching the one-minute resend hint. On failure it is re-enabled at once.
                    if (sent) await Task.Delay(60000);
                    // The delay may outlast the dialog, so the re-enable is skipped once it is
                    // disposed.
                    if (!dialog.IsDisposed) send.Enabled = true;
                };
                submit.Click += async delegate
                {
                    if (!submit.Enabled) return;
                    string typed = code.Text.Trim(), secret = password.Text;
                    // Local check before any request. Example: a 5-character code or a 7-character
                    // password shows the prompt and sends nothing.
                    if (typed.Length != 6 || secret.Length < 8) { note.Text = "请填写 6 位验证码和至少 8 位的新密码。"; return; }
                    submit.Enabled = false;
                    bool changed = await Task.Run(() => BindEmail.ChangePassword(link, mail, typed, secret));
                    if (dialog.IsDisposed) return;
                    submit.Enabled = true;
                    // A false result keeps the dialog open so the user can fix the code and retry.
                    if (!changed) { note.Text = "密码没有改成，请检查验证码后再试。"; return; }
                    dialog.Close();
                };
                dialog.Add(submit, 8);
                dialog.FormClosed += delegate { password.Clear(); };
                Present(dialog);
            }
        }

        /// <summary>
        /// Never returns null. Null data, a missing key or a non-list value all give an empty list.
        /// Elements that are not string-keyed dictionaries are dropped silently.
        /// </summary>
        static List<Dictionary<string, object>> Items(Dictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) && value is System.Collections.IList
                ? ((System.Collections.IList)value).Cast<object>().OfType<Dictionary<string, object>>().ToList()
                : new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Turns cents into whole yuan with the "0" format, which rounds. Example: 2990 becomes
        /// 29.9, shown as "¥30". A null value converts to 0 and shows "¥0". A missing key gives a
        /// placeholder text instead.
        /// </summary>
        static string Money(Dictionary<string, object> item)
        {
            object value;
            return item.TryGetValue("amount_cents", out value) ? "¥" + (Convert.ToDecimal(value) / 100).ToString("0") : "金额未确认";
        }

        static string DisplayDate(string raw)
        {
            return AccountPolicy.DisplayDate(raw);
        }

        /// <summary>
        /// A null orders shows a load-error line, and an empty list shows a none-yet line. At most
        /// the first 8 orders get a row each: id (or a fallback word), product, price, and status
        /// on the right. An optional note line goes under a row.
        /// </summary>
        internal void OrdersDialog(Dictionary<string, object> orders)
        {
            using (Dialog info = new Dialog("我的订单", 440))
            {
                List<Dictionary<string, object>> list = Items(orders, "orders");
                // Items also returns an empty list for null, so null must be tested first to tell
                // a failed load from an account with no orders.
                if (orders == null) info.Text_("订单暂时无法读取，请稍后再试。", 9, Palette.Ink3, false, 8);
                else if (list.Count == 0) info.Text_("暂无订单。", 9, Palette.Ink3, false, 8);
                foreach (Dictionary<string, object> order in list.Take(8))
                {
                    int days = 0;
                    // Bad or missing duration_days leaves days at 0 instead of aborting the whole
                    // list.
                    try { object value; if (order.TryGetValue("duration_days", out value)) days = Convert.ToInt32(value); }
                    catch { }
                    info.Row((AccountPolicy.Text(order, "id") ?? "订单") + "  " + AccountPolicy.OrderProduct(AccountPolicy.Text(order, "plan_id"), days) + "  " + Money(order), AccountPolicy.OrderStatus(AccountPolicy.Text(order, "status")));
                    string note = AccountPolicy.OrderNote(order);
                    if (note != null) info.Text_(note, 9, Palette.Ink3, false, 8);
                }
                Present(info);
            }
        }

        // Settings: the launch preferences, a way to open the local log, and the app's
        // version and update status.
        void ShowSettings()
        {
            using (Dialog info = new Dialog("设置", 440))
            {
                // One control list per tab; the indexes 0, 1 and 2 follow the tab order given to
                // pageBar.
                List<Control>[] pages = { new List<Control>(), new List<Control>(), new List<Control>() };
                Segmented pageBar = new Segmented(new string[] { "常规", "线路", "维护" }, null, false);
                pageBar.BackColor = Palette.Surface;
                pageBar.Width = 392;
                pageBar.Height = 38;
                info.Add(pageBar, 14);
                Action<int, string, string, Control, string> row = delegate(int page, string title, string hint, Control control, string detail)
                {
                    int before = info.Body.Controls.Count;
                    info.Setting(title, hint, control);
                    // Every control that Setting added to the body after the recorded count belongs to
                    // this page, so showPage can hide a whole row, title and hint included, not
                    // just the control passed in.
                    for (int n = before; n < info.Body.Controls.Count; n++) pages[page].Add(info.Body.Controls[n]);
                    // A null detail adds no tooltip.
                    if (detail != null) new ToolTip().SetToolTip(control, detail);
                };
                ToggleSwitch show = new ToggleSwitch { Checked = launch.ShowWindow, AccessibleName = "启动后显示主界面" };
                show.CheckedChanged += delegate { launch.ShowWindow = show.Checked; launch.Save(); };
                row(0, "启动后显示主界面", "关闭后只在托盘运行。", show, "关闭后，蜂速启动时只在托盘运行；双击托盘图标可再次打开窗口。");
                ToggleSwitch boot = new ToggleSwitch { Checked = launch.StartWithWindows, AccessibleName = "开机自动启动" };
                // Usable only while start-with-Windows is on. The boot handler keeps this enabled
                // state in step, but it does not change the saved AutoConnect value.
                ToggleSwitch auto = new ToggleSwitch { Checked = launch.AutoConnect, AccessibleName = "开机后自动连接", Enabled = launch.StartWithWindows };
                boot.CheckedChanged += delegate {
                    launch.StartWithWindows = boot.Checked; auto.Enabled = boot.Checked; launch.Save();
                    // The Run key follows at once, not only at the next start; only the installed copy registers itself.
                    try { if (AutoStart.InstalledCopy(Application.ExecutablePath)) AutoStart.Apply(boot.Checked, Application.ExecutablePath); } catch { }
                };
                row(0, "开机自动启动", "登录 Windows 后自动运行。", boot, "登录 Windows 后蜂速自动在托盘运行。");
                auto.CheckedChanged += delegate { launch.AutoConnect = auto.Checked; launch.Save(); };
                row(0, "开机后自动连接", "自动连上次用的线路。", auto, "开机自动启动后，等网络就绪自动连上次用的线路，不用再点按钮。只在开机自动启动打开时有效。");
                ToggleSwitch zone = new ToggleSwitch { Checked = launch.FollowTimezone, AccessibleName = "时区跟随线路" };
                zone.CheckedChanged += delegate { launch.FollowTimezone = zone.Checked; launch.Save(); };
                ToggleSwitch region = new ToggleSwitch { Checked = launch.FollowRegion, AccessibleName = "地区跟随线路" };
                region.CheckedChanged += delegate { launch.FollowRegion = region.Checked; launch.Save(); };
                ToggleSwitch abroad = new ToggleSwitch { Checked = launch.Abroad, AccessibleName = "人在国外" };
                abroad.CheckedChanged += delegate { launch.Abroad = abroad.Checked; launch.Save(); };
                row(1, "人在国外", "在国外用蜂速时打开，连得更快。", abroad, "人在国外时打开：蜂速直接连线路，连得更快。人在国内请关着。关着时蜂速会自己判断。改了以后下次连接生效。");
                row(1, "时区跟随线路", "让网站看到的时区和 IP 一致。", zone, "连接后电脑时区自动改成线路所在地（美国线是美国时间，日本线是日本时间），让网站看到的时区和 IP 一致；断开后恢复。下次连接生效。");
                row(1, "地区跟随线路", "日期、数字格式也跟着线路变。", region, "连接后电脑的「国家或地区」和日期、数字格式改成线路所在地；断开后恢复。已经打开的软件可能要重开才显示新格式。");
                // The Chrome row is added only when ChromeTweaks.Executable finds a path.
                String chromeExe = ChromeTweaks.Executable();
                if (chromeExe != null)
                {
                    // The starting position is true when that executable is already among
                    // link.Prefs.Apps, compared case-insensitively. The handler then saves
                    // launch.ChromeAll and calls ApplyChromeAll.
                    ToggleSwitch chromeAll = new ToggleSwitch { Checked = link.Prefs.Apps.Any(app => String.Equals(app, chromeExe, StringComparison.OrdinalIgnoreCase)), AccessibleName = "Chrome 全部走线路" };
                    chromeAll.CheckedChanged += delegate { launch.ChromeAll = chromeAll.Checked; launch.Save(); ApplyChromeAll(); };
                    row(1, "Chrome 全部走线路", "用 Chrome 登录 Claude、ChatGPT 时打开。", chromeAll, "Chrome 里的国外网站都走线路，国内网站照常直连。主要用 Chrome 登录 Claude、ChatGPT 时建议打开。");
                }
                ToggleSwitch improve = new ToggleSwitch { Checked = Telemetry.Local.HelpImprove, AccessibleName = "帮助改进蜂速" };
                improve.CheckedChanged += delegate { Telemetry.Local.HelpImprove = improve.Checked; Telemetry.Local.Save(); };
                row(0, "帮助改进蜂速", "只发技术信息，不含账号和浏览内容。", improve, "只发送版本、安全软件名称、连接是否正常这类技术信息，不含账号密码和浏览内容。");
                FlatButton manage = new FlatButton("管理", FlatButton.Kind.Outline) { Size = new Size(72, 32) };
                // Settings closes first, and the app list dialog opens in its place.
                manage.Click += delegate { info.Close(); ShowDirectApps(); };
                List<string> direct = link.Prefs.DirectOn();
                // The hint shows up to four distinct app names, and the suffix depends on the raw
                // entry count. Example: 5 entries sharing 3 names show those 3 names plus the
                // suffix.
                row(1, "直连放行的应用", direct.Count == 0 ? "公司 VPN（飞连等）连不上时，在这里放行它。" : "已放行：" + String.Join("、", direct.Select(DirectConnect.NameOf).Distinct().Take(4)) + (direct.Count > 4 ? " 等" : ""), manage, null);
                FlatButton manageDirect = new FlatButton("管理", FlatButton.Kind.Outline) { Size = new Size(72, 32) };
                manageDirect.Click += delegate { info.Close(); ShowDirectList(); };
                row(1, "直连名单", DirectListCopy.RowSummary(link.Prefs.DirectList), manageDirect, null);
                FlatButton cleanupProxy = new FlatButton("管理", FlatButton.Kind.Outline) { Size = new Size(72, 32) };
                cleanupProxy.Click += delegate
                {
                    // While the link is busy the click is ignored and settings stays open.
                    if (link.Busy) return;
                    info.Close(); _ = ShowProxyCleanup();
                };
                // The hint stays empty until a proxy scan has produced a found list.
                row(1, "清理其他代理软件", link.LastProxyScan == null || link.LastProxyScan.found == null ? "" : ProxyCleanupCopy.RowText(link.LastProxyScan.found), cleanupProxy, null);
                // A fixed pill instead of a switch, so this row has no setting to change.
                row(1, "断线保护", "线路断开时，不会走本机网络。", new Pill("始终开启") { Size = new Size(72, 24) }, "线路断开时，不让电脑走本机网络，直到你点断开。");
                FlatButton repair = new FlatButton("修复网络", FlatButton.Kind.Outline) { Size = new Size(100, 32) };
                repair.Click += delegate { info.Close(); RepairNetwork(); };
                row(2, "网络不正常？", "恢复蜂速改过的网络设置。", repair, "把蜂速改过的网络设置恢复原样，不动其他软件。");
                FlatButton openLog = new FlatButton("打开", FlatButton.Kind.Outline) { Size = new Size(72, 32) };
                openLog.Click += delegate
                {
                    string folder = Path.GetDirectoryName(link.Log.Path);
                    // Creates the log folder so Explorer has something to open. It runs
                    // explorer.exe by its full path under the Windows directory, with the folder
                    // quoted so spaces survive. Failures are swallowed.
                    try { Directory.CreateDirectory(folder); Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + folder + "\"") { UseShellExecute = false }); }
                    catch { }
                };
                row(2, "诊断文件位置", "提交工单时自动附上，一般不用找。", openLog, "蜂速的运行记录在这里，自动限制大小。点「提交工单」会自动附上，一般不用自己找。");
                FlatButton version = new FlatButton("查看", FlatButton.Kind.Outline) { Size = new Size(72, 32) };
                version.Click += delegate { info.Close(); ShowAbout(); };
                row(0, "关于蜂速", "版本 " + AppVersion + " · 检查更新、看更新日志", version, null);
                // Stores the chosen tab in settingsPage so the next opening starts on it. It then
                // shows only that tab's controls and hides those of the others.
                Action<int> showPage = delegate(int picked)
                {
                    settingsPage = picked;
                    for (int p = 0; p < pages.Length; p++)
                        foreach (Control control in pages[p]) control.Visible = p == picked;
                };
                pageBar.Picked += delegate(int picked) { showPage(picked); };
                // Applies the remembered tab before the dialog appears, so other tabs never flash
                // into view.
                showPage(settingsPage);
                Present(info);
            }
        }

        /// <summary>
        /// Lets the user edit the direct list. The dialog is rebuilt after every add or delete: the
        /// handler saves at once, sets again and dismisses with Retry, and the loop opens a fresh
        /// copy showing the new list. Finish or a plain close leaves again false and ends the loop.
        /// A non-null PreviewDialog also ends it. changed spans all passes, so one reconnect hint
        /// covers every edit.
        /// </summary>
        void ShowDirectList()
        {
            var prefs = link.Prefs;
            bool changed = false;
            bool again;
            do
            {
                again = false;
            using (var dialog = new Dialog("直连名单", 460))
            {
                dialog.Text_("这里的网站和地址一直直连，不走线路，智能分流和全局加速都一样。可以填网址（如 example.com，它下面的网址也算）或 IP 地址（如 203.0.113.5，或 203.0.113.0/24 这样的一段）。Claude、ChatGPT 等 AI 服务始终走线路，加在这里也不会直连。", 9, Palette.Ink3, false, 12);
                if (prefs.DirectList.Count == 0) dialog.Text_("还没有添加。", 9.5f, Palette.Ink2, false, 12);
                // Builds rows from a snapshot of the list. current is the value each row's delete
                // handler captures.
                foreach (string entry in prefs.DirectList.ToList())
                {
                    string current = entry;
                    Panel row = new Panel { Size = new Size(412, 32), BackColor = Palette.Surface };
                    Label label = new Label { Text = current, Font = Palette.Font(10, true), ForeColor = Palette.Ink, AutoEllipsis = true, Location = new Point(0, 6), Size = new Size(340, 22), BackColor = Palette.Surface };
                    FlatButton delete = new FlatButton("删除", FlatButton.Kind.Link) { Size = new Size(52, 24), Location = new Point(352, 4), BackColor = Palette.Surface };
                    delete.AccessibleName = "删除 " + current;
                    // Delete saves immediately. There is no undo once the dialog reopens.
                    delete.Click += delegate { prefs.DirectList.Remove(current); prefs.Save(); changed = true; again = true; dialog.Dismiss(DialogResult.Retry); };
                    row.Controls.AddRange(new Control[] { label, delete });
                    dialog.Add(row, 4);
                }
                TextBox entryBox = new TextBox { Width = 412, MaxLength = 300, AccessibleName = "网址或 IP 地址，例如 example.com" };
                dialog.Add(entryBox, 8);
                Label invalid = dialog.Text_("网址或 IP 地址，例如 example.com", 8.5f, Palette.Ink3, false, 8);
                FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
                FlatButton add = new FlatButton("添加", FlatButton.Kind.Outline) { Size = new Size(dialog.D(96), dialog.D(34)) };
                FlatButton finish = new FlatButton("完成", FlatButton.Kind.Primary) { Size = new Size(dialog.D(96), dialog.D(34)), Margin = new Padding(dialog.D(12), 0, 0, 0) };
                Action addNow = delegate
                {
                    // DirectList.Entry returns the accepted form of the input, or null when it is
                    // rejected.
                    string accepted = DirectList.Entry(entryBox.Text);
                    if (accepted == null) { MessageBox.Show(this, "请输入 4 到 253 个字符的网址、IP 地址或 IP 地址段。", "直连名单"); return; }
                    // Existing entries go through the same Entry call, so a duplicate is caught by
                    // its accepted form, not by the raw text.
                    if (prefs.DirectList.Any(item => DirectList.Entry(item) == accepted))
                    {
                        MessageBox.Show(this, "这个应用已经在名单里，没有重复添加。", "直连名单");
                        return;
                    }
                    prefs.DirectList.Add(accepted);
                    prefs.Save();
                    entryBox.Clear();
                    invalid.Visible = false;
                    changed = true;
                    again = true;
                    dialog.Dismiss(DialogResult.Retry);
                };
                add.Click += delegate { addNow(); };
                entryBox.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; addNow(); } };
                finish.Click += delegate { dialog.Dismiss(DialogResult.OK); };
                buttons.Controls.AddRange(new Control[] { add, finish });
                dialog.Body.Controls.Add(buttons);
                Present(dialog);
            }
            } while (again && PreviewDialog == null);
            // Shown only when something changed while a session is active, because the new list
            // takes effect on the next connection.
            if (changed && link.Session != null)
                MessageBox.Show(this, "改好了，断开后重新连接就生效。", "直连名单");
        }
    }
}
