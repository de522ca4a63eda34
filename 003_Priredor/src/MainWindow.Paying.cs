/*
 * Shows the payment waiting dialog, the support-ticket form and the success dialogs that follow a
 * purchase, along with helpers for label sizing, version strings and icon extraction. ShowWaiting
 * stores the order in the wait fields, and outside preview it opens the payment page and starts
 * FollowOrder. It then shows a dialog whose one-second timer redraws the countdown and whose paid
 * button asks CheckOrder for the state. ShowFeedback builds a form that depends on whether a
 * session token exists: signed-in users get screenshot attachment through the shots, strip and
 * note fields, and guests get an email box. ShowSuccess picks one of four success dialogs from the
 * option flags, and each one shows a green or amber disc depending on whether the purchase has
 * already taken effect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor {
    // The paying screen, the success dialogs and the feedback form.
    public sealed partial class MainWindow {
        // The dialog stays open while the order is followed; the clock counts down to the deadline.
        internal void ShowWaiting(string orderID, string url, PlanOption option, DateTimeOffset deadline) {
            // The reopen and copy handlers read waitURL rather than the url parameter, so a later
            // change to that field reaches those buttons while the dialog is open.
            waitOrder = orderID; waitURL = url; waitOption = option; waitDeadline = deadline;
            // The browser launch and order following happen only when PreviewDialog is null;
            // otherwise only the dialog is built and shown.
            if (PreviewDialog == null) {
                // A failed browser launch is swallowed, and the reopen and copy-link buttons below
                // remain as ways to reach the payment page.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
                // The task is not awaited, so following the order runs alongside the dialog
                // instead of blocking it.
                var _ = FollowOrder(orderID, link.State.Token);
            }
            // These are declared before the dialog is built so that the click and tick handlers
            // can capture them.
            Label clock = null;
            FlatButton copy = null;
            FlatButton paid = null;
            Timer tick = null;
            using (var dialog = new Dialog("等待付款", 420)) {
                waitDialog = dialog;
                dialog.Body.Controls.Add(new Disc { Fill = Palette.C(0x1677FF), Glyph = "支", Width = 52, Height = 52, Margin = new Padding(160, 4, 0, 12) });
                // Dividing by a decimal keeps the amount exact, so 1990 cents becomes 19.90 and is
                // shown as ¥19.90.
                Centered(dialog, string.Format("¥{0:0.00}", option.Cents / 100m), 19f, true, Palette.Ink, 2);
                // The subtitle is chosen in this order: a pack shows its name and 30-day validity;
                // an extra line or IP change shows the option name; anything else shows the tier
                // and the duration. An upgrade with Days of zero or less gets the
                // pay-the-difference label instead of a duration.
                Centered(dialog, option.Pack ? "流量包 " + option.Name + " · 30 天有效"
                                    : (option.Extra || option.ChangeIP) ? option.Name
                                    : (option.SVIP ? "SVIP" : "VIP") + " · "
                                        + (option.Upgrade ? (option.Days > 0 ? "升级 " + PlanPicker.DurationName(option.Days)
                                                                            : "补差价升级")
                                                          : PlanPicker.DurationName(option.Days)),
                    10f, false, Palette.Ink3, 14);
                Centered(dialog, "在浏览器里完成支付宝付款，付完会自动开通。", 10f, false, Palette.Ink2, 14);
                // The status label is kept in a field because the paid handler rewrites its text
                // while checking.
                waitStatus = Centered(dialog, "正在等待支付宝确认…", 10f, true, Palette.Blue, 16);
                waitStatus.BackColor = Palette.BlueBg;
                waitStatus.Height = 32;
                // The two 181-wide buttons plus the 10 px gap between them fill exactly the 372 px
                // content width.
                var beneath = new Panel { Width = 372, Height = 44, BackColor = Palette.Surface, Margin = Padding.Empty };
                var reopenButton = new FlatButton("重新打开付款页", FlatButton.Kind.Outline) { Bounds = new Rectangle(0, 0, 181, 44), BackColor = Palette.Surface, FontSize = 10f };
                paid = new FlatButton("我已付款", FlatButton.Kind.Primary) { Bounds = new Rectangle(191, 0, 181, 44), BackColor = Palette.Surface };
                reopenButton.Click += (s, e) => { try { Process.Start(new ProcessStartInfo(waitURL) { UseShellExecute = true }); } catch { } };
                // The button is disabled for the whole check so that repeated clicks cannot start
                // overlapping CheckOrder calls.
                paid.Click += async (s, e) => {
                    paid.Enabled = false;
                    waitStatus.Text = "正在查询付款结果…";
                    string state = await CheckOrder(orderID, link.State.Token);
                    // CheckOrder has already acted on a final state (the success dialog, or the
                    // reason on the status line). Null, including a failed check, shows the retry
                    // hint and re-enables the button.
                    if (state != null) return;
                    waitStatus.Text = "还没收到付款；付完了请稍等再点一次";
                    paid.Enabled = true;
                };
                beneath.Controls.AddRange(new Control[] { reopenButton, paid });
                beneath.Margin = new Padding(0, 0, 0, 10);
                dialog.Body.Controls.Add(beneath);
                // The countdown text is set once here so that it is correct before the timer's
                // first tick.
                clock = Centered(dialog, PayClock(deadline, DateTimeOffset.UtcNow), 9.5f, false, Palette.Ink3, 2);
                var below = new Panel { Width = 372, Height = 30, BackColor = Palette.Surface, Margin = Padding.Empty };
                // The two 130-wide links with a 20 px gap start at 46, which leaves 46 px on each
                // side of the 372 px row and centres the pair.
                copy = new FlatButton("复制付款链接", FlatButton.Kind.Link) { Bounds = new Rectangle(46, 0, 130, 30), BackColor = Palette.Surface, FontSize = 9.5f };
                var ask = new FlatButton("付了没到账？", FlatButton.Kind.Link) { Bounds = new Rectangle(196, 0, 130, 30), BackColor = Palette.Surface, FontSize = 9.5f };
                copy.Click += (s, e) => {
                    // Clipboard.SetText can throw when another process holds the clipboard, so the
                    // link text changes to "copied" only after a successful copy.
                    try { Clipboard.SetText(waitURL); copy.Text = "已复制"; } catch { }
                };
                // Kinds[2] matches the third segment in ShowFeedback, the payment one. The order
                // ID is passed so the ticket refers to this order, and the wait dialog becomes the
                // form's owner.
                ask.Click += (s, e) => ShowFeedback(SupportReport.Kinds[2], orderID, dialog);
                below.Controls.AddRange(new Control[] { copy, ask });
                dialog.Body.Controls.Add(below);
                // Each tick recomputes the remaining time from UtcNow rather than counting down,
                // so missed or late ticks never add up to drift.
                tick = new Timer { Interval = 1000 };
                tick.Tick += (s, e) => {
                    clock.Text = PayClock(deadline, DateTimeOffset.UtcNow);
                    // Once the deadline passes, the last text set is PayClock's expired message
                    // and the timer stops.
                    if (deadline <= DateTimeOffset.UtcNow) tick.Stop();
                };
                tick.Start();
                // The timer is stopped and disposed when the dialog closes, so it cannot keep
                // updating a label that has been disposed.
                dialog.FormClosed += (s, e) => { tick.Stop(); tick.Dispose(); };
                Present(dialog);
            }
        }

        internal void ShowFeedback(string kind = null, string orderID = null, Form owner = null) {
            // A missing State or an empty token both count as a guest, and guests take the mailer
            // path when the form is sent.
            string token = link.State != null ? link.State.Token : null;
            bool guest = string.IsNullOrEmpty(token);
            using (var dialog = new Dialog("提交工单", 440)) {
                InputBox mailBox = null;
                // The link to earlier threads appears only for signed-in users with
                // SupportThreadsOn set; it closes this form before opening the threads view.
                if (!guest && SupportThreadsOn) {
                    var ticketStatus = new FlatButton("我的反馈 · 看客服回复 ›", FlatButton.Kind.Link) { Width = 220, Height = 30, BackColor = Palette.Surface, FontSize = 9.5f };
                    ticketStatus.Click += (s, e) => { dialog.Close(); ShowSupportThreads(); };
                    dialog.Add(ticketStatus, 6);
                }
                if (guest) {
                    // A guest has no account to reply to, so the email is asked for here and
                    // prefilled from the login email box.
                    mailBox = new InputBox("你的邮箱", "客服会回复到这个邮箱", false, Palette.Surface) { Size = new Size(392, 64) };
                    mailBox.Value = loginEmail.Value;
                    dialog.Add(mailBox, 12);
                }
                dialog.Text_("遇到什么问题？", 10f, Palette.Ink, true, 8);
                // The kind defaults to "connect", and an unknown kind gives IndexOf a result of
                // -1, which Math.Max clamps to 0. For example, kind "x" selects the first segment.
                int chosen = Math.Max(0, Array.IndexOf(SupportReport.Kinds, kind ?? "connect"));
                // The labels are indexed in parallel with SupportReport.Kinds, because
                // segment.Selected later indexes Kinds directly. Reordering one array without the
                // other would send the wrong kind.
                var kinds = new[] { "连不上", "网速慢", "付款", "Claude", "其他" };
                var segment = new Segmented(kinds, null, false) { Width = 392, Height = 38, BackColor = Palette.Surface, Selected = chosen };
                dialog.Add(segment, 12);
                var hint = dialog.Text_("", 9f, Palette.Ink3, false, 6);
                var field = new Card { Fill = Palette.Field, Border = Palette.Line2, Radius = 10f, Width = 392, Height = 100 };
                var box = new TextBox { Multiline = true, Bounds = new Rectangle(10, 8, 372, 84), MaxLength = 500, ScrollBars = ScrollBars.None,
                    Font = Palette.Font(10f, false), BackColor = Palette.Field,
                    ForeColor = Palette.Ink, BorderStyle = BorderStyle.None, AccessibleName = "问题说明" };
                field.Controls.Add(box);
                dialog.Add(field, 8);
                // The card border follows the text box's focus, turning blue while the user is
                // typing.
                box.GotFocus += (s, e) => field.Border = Palette.Blue;
                box.LostFocus += (s, e) => field.Border = Palette.Line2;
                // Up to 3 screenshots: pasted, dropped or picked from a file (MainWindow.Orders.cs).
                var shots = new List<byte[]>();
                // The screenshot handlers add to this.shots, and the same list instance is passed
                // to Web.Submit, so pictures added after the form opens are still sent. Each call
                // replaces the field with a new empty list.
                this.shots = shots;
                // Screenshot controls are built only for signed-in users, because the guest mailer
                // call takes no attachments.
                if (!guest) {
                    var shotsCard = new Card { Fill = Palette.Field, Border = Palette.Line2, Radius = 10f, Width = 392, Height = 98 };
                    strip = new FlowLayoutPanel { Bounds = new Rectangle(10, 8, 270, 60), BackColor = Palette.Field, WrapContents = false, Margin = Padding.Empty };
                    var addButton = new FlatButton("添加截图", FlatButton.Kind.Outline) { Bounds = new Rectangle(286, 8, 96, 30), BackColor = Palette.Field, FontSize = 9f };
                    var shotsNote = new Label { Text = "可以附截图：直接粘贴，或把图片拖到这里（最多 3 张）", Font = Palette.Font(8.5f, false), ForeColor = Palette.Ink3,
                        BackColor = Palette.Field, AutoSize = false, Bounds = new Rectangle(10, 70, 372, 22) };
                    shotsCard.Controls.AddRange(new Control[] { strip, addButton, shotsNote });
                    dialog.Add(shotsCard, 8);
                    // The note callback lets the screenshot handlers report progress or problems
                    // on the card; bad=true colours the text amber.
                    note = (text, bad) => { shotsNote.Text = text; shotsNote.ForeColor = bad ? Palette.Amber : Palette.Ink3; };
                    addButton.Click += ShotByPicker;
                    box.KeyDown += ShotPasted;
                    // A drag shows the copy cursor only when SupportImageThere accepts the dragged
                    // data, and shows no drop effect otherwise.
                    DragEventHandler entered = (a, b) => b.Effect = SupportImageThere(b.Data) ? DragDropEffects.Copy : DragDropEffects.None;
                    // Drop handling is attached to the card, strip, note, text card and text box,
                    // so a picture can be dropped anywhere over those areas.
                    foreach (Control target in new Control[] { shotsCard, strip, shotsNote, field, box }) {
                        target.AllowDrop = true;
                        target.DragEnter += entered;
                        target.DragDrop += ShotDropped;
                    }
                }
                var attach = new CheckBox { Text = "附上诊断信息（连接记录，已隐藏密码、密钥和邮箱）", Checked = true, Font = Palette.Font(9f, false),
                    ForeColor = Palette.Ink2, BackColor = Palette.Surface, AutoSize = true };
                dialog.Add(attach, 12);
                var assembly = Assembly.GetEntryAssembly();
                // ToString(3) keeps major.minor.build, and "?" stands in when there is no entry
                // assembly.
                string version = assembly != null ? assembly.GetName().Version.ToString(3) : "?";
                var line = link.Lines.FirstOrDefault(l => l.Id == link.Prefs.Line);
                // Only the first two parts of the exit address are kept, so an exit of a.b.c.d is
                // shown as a.b.*.*, and a missing line or empty exit adds nothing.
                string exit = !(line == null || string.IsNullOrEmpty(line.Exit))
                    ? " · " + string.Join(".", line.Exit.Split('.').Take(2)) + ".*.*" : "";
                // These rows only describe what the diagnostics contain; whether they are sent
                // depends on the attach checkbox at submit time.
                var lines = new List<string[]> {
                    new[] { "版本和系统", "蜂速 " + version + " · Windows " + Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Build },
                    new[] { "当前线路", link.LineTitle(link.Prefs.Line) + exit },
                };
                if (!string.IsNullOrEmpty(link.LastFailure)) {
                    // The failure time is converted to local time and formatted with the invariant
                    // culture, giving a fixed month-day hour:minute form.
                    string when = link.FailedAt.HasValue
                        ? " · " + link.FailedAt.Value.ToLocalTime().ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) : "";
                    lines.Add(new[] { "上次没连上", "编号 " + DisplayLook.ShortCode(link.LastFailure) + when });
                }
                lines.Add(new[] { "安全软件", "名称和是否开启" });
                lines.Add(new[] { "服务器连接", "最近 3 次和服务器保持连接成没成功，最近 5 次断线" });
                lines.Add(new[] { "启动检查", "后台服务和程序文件是否正常" });
                lines.Add(new[] { "安装编号", "前 8 位，用来对上安装记录" });
                lines.Add(new[] { "最近的连接记录", "最近 20 条，已隐藏密码、密钥和邮箱；IP 地址已打码" });
                foreach (var row in lines) dialog.Text_("✓  " + row[0] + "   " + row[1], 8.5f, Palette.Ink3, false, 3);
                // The hint depends on the selected kind and the text present when it is called. It
                // runs once now and on each segment change, but not while typing.
                Action hints = () => hint.Text = SupportReport.Response(SupportReport.Kinds[segment.Selected], box.Text);
                segment.Picked += picked => { hints(); box.Focus(); };
                hints();
                var send = new FlatButton("提交", FlatButton.Kind.Primary) { Width = 392, Height = 44, BackColor = Palette.Surface };
                dialog.Add(send, 8);
                // The kind is read at click time, so a segment changed after the form opened is
                // respected.
                send.Click += async (s, e) => {
                    string chosenKind = SupportReport.Kinds[segment.Selected];
                    send.Enabled = false;
                    hint.Text = "正在提交…";
                    try {
                        // The guest mailer call is synchronous, so it runs on the thread pool to
                        // keep the form responsive. The signed-in path sends the order ID (empty
                        // when there is none), the attach flag and the screenshots.
                        var outcome = guest
                            ? await Task.Run(() => ApiSession.SubmitMailerTicket(mailBox != null ? mailBox.Value : "", chosenKind, box.Text))
                            : await Web.Submit(link.Api, token, orderID ?? "", chosenKind, box.Text, attach.Checked, shots);
                        // Only Accepted closes the form. Any other result shows its Error or a
                        // default message, an exception shows the default message, and either way
                        // the button is re-enabled for another try.
                        if (outcome.Result == Web.SubmitResult.Accepted) {
                            MessageBox.Show(dialog, "已提交，客服会尽快回复。", "提交工单");
                            dialog.Close();
                            return;
                        }
                        hint.Text = outcome.Error ?? "提交失败，请检查网络后再试";
                    } catch {
                        hint.Text = "提交失败，请检查网络后再试";
                    }
                    send.Enabled = true;
                };
                // With a live owner outside preview, the form is shown modally over it, for
                // example over the wait dialog. Otherwise it goes through Present.
                if (PreviewDialog == null && owner != null && !owner.IsDisposed) dialog.ShowDialog(owner); else Present(dialog);
            }
        }

        /// <summary>
        /// Minutes are truncated whole minutes and can pass 59: 4 min 5 s gives "4:05" and 65 min
        /// gives "65:00". Zero or less gives the expired message.
        /// </summary>
        internal static string PayClock(DateTimeOffset deadline, DateTimeOffset now) {
            var left = deadline - now;
            return left <= TimeSpan.Zero ? "付款时间已过，没有扣款；需要的话重新下单。"
                : "请在 " + (int)left.TotalMinutes + ":" + left.Seconds.ToString("00") + " 内完成付款，超时订单自动关闭，不会扣款";
        }

        void ShowExtraSuccess(bool paid, PlanOption option) {
            // The last line that IsExtra accepts names the new line in the title, with a generic
            // label when there is none.
            var line = link.Lines.LastOrDefault(l => ServerLines.IsExtra(l.Id));
            using (var dialog = new Dialog(paid ? "加购成功" : "付款成功", 420)) {
                dialog.Body.Controls.Add(new Disc { Fill = paid ? Palette.Green : Palette.Amber, Glyph = paid ? "\uE73E" : "\uE916", IconFont = true,
                                                    Width = 72, Height = 72, Margin = new Padding(150, 4, 0, 14) });
                Centered(dialog, paid ? (line != null ? line.Name : "专属 IP") + " 已开通" : "付款成功，IP 正在准备", 15f, true, Palette.Ink, 6);
                Centered(dialog, paid ? "在「连接」页选这条线路，或在 Claude 页给一个号选它。手机小火箭更新订阅后也能用。"
                                      : "通常几分钟内准备好；超过 1 小时请点「提交工单」。", 10f, false, Palette.Ink2, 18);
                var done = new FlatButton("好的", FlatButton.Kind.Primary) { Width = 372, Height = 44, BackColor = Palette.Surface };
                done.Click += (s, e) => dialog.Close();
                dialog.Body.Controls.Add(done);
                Present(dialog);
            }
        }

        void ShowPackSuccess(bool paid, PlanOption option) {
            using (var dialog = new Dialog(paid ? "购买成功" : "付款成功", 420)) {
                dialog.Body.Controls.Add(new Disc { Fill = paid ? Palette.Green : Palette.Amber, Glyph = paid ? "\uE73E" : "\uE916", IconFont = true,
                                                    Width = 72, Height = 72, Margin = new Padding(150, 4, 0, 14) });
                Centered(dialog, paid ? "流量包 " + option.Name + " 已到账" : "付款成功，流量包正在到账", 15f, true, Palette.Ink, 6);
                Centered(dialog, paid ? "30 天内有效，现在就能用；限速一分钟内解除。"
                                      : "通常 1 分钟内到账；超过 10 分钟请点「提交工单」。", 10f, false, Palette.Ink2, 18);
                var done = new FlatButton("好的", FlatButton.Kind.Primary) { Width = 372, Height = 44, BackColor = Palette.Surface };
                done.Click += (s, e) => dialog.Close();
                dialog.Body.Controls.Add(done);
                Present(dialog);
            }
        }

        /// <summary>
        /// Divides device pixels by the display scale and rounds up: at Scale 1.5, 45 px gives 30
        /// and 46 px gives 31.
        /// </summary>
        static int Logical(int px) {
            return (int)Math.Ceiling(px / Palette.Scale);
        }

        // A full-width centered line whose height follows its wrapped text.
        Label Centered(Dialog dialog, string text, float size, bool bold, Color color, int after) {
            var label = new Label { Text = text, Font = Palette.Font(size, bold), ForeColor = color, AutoSize = false, Width = 372,
                TextAlign = ContentAlignment.MiddleCenter, BackColor = Palette.Surface, Margin = new Padding(0, 0, 0, after) };
            // The height is measured with word wrap at the scaled 372 px width, converted back to
            // logical pixels, and given 4 px of padding. Empty text is measured as "0" so the
            // label still gets one line of height.
            label.Height = Logical(TextRenderer.MeasureText(text == "" ? "0" : text, label.Font, new Size((int)(372f * Palette.Scale), 0), TextFormatFlags.WordBreak).Height) + 4;
            dialog.Body.Controls.Add(label);
            return label;
        }

        void ShowChangeIPSuccess(bool paid) {
            // The line with id "dedicated" supplies the new exit address; when it is missing or
            // empty, the address sentence is left out.
            var line = link.Lines.FirstOrDefault(l => l.Id == "dedicated");
            string exit = line != null ? line.Exit : null;
            using (var dialog = new Dialog(paid ? "换 IP 成功" : "付款成功", 420)) {
                dialog.Body.Controls.Add(new Disc { Fill = paid ? Palette.Green : Palette.Amber, Glyph = paid ? "\uE73E" : "\uE916", IconFont = true,
                                                    Width = 72, Height = 72, Margin = new Padding(150, 4, 0, 14) });
                Centered(dialog, paid ? "专属 IP 已换好" : "付款成功，新 IP 正在准备", 15f, true, Palette.Ink, 6);
                Centered(dialog, paid ? (string.IsNullOrEmpty(exit) ? "" : "新地址 " + exit + "。") + "建议在 Claude 里重新登录一次。"
                                      : "通常几分钟内换好；1 小时内没换成，钱会原路退回。", 10f, false, Palette.Ink2, 18);
                var done = new FlatButton("好的", FlatButton.Kind.Primary) { Width = 372, Height = 44, BackColor = Palette.Surface };
                done.Click += (s, e) => dialog.Close();
                dialog.Body.Controls.Add(done);
                Present(dialog);
            }
        }

        /// <summary>
        /// Extra, Pack and ChangeIP are checked in that order and the first match wins. A null
        /// option falls through to the general dialog and is treated as non-SVIP.
        /// </summary>
        internal void ShowSuccess(bool paid, PlanOption option) {
            if (option != null && option.Extra) { ShowExtraSuccess(paid, option); return; }
            if (option != null && option.Pack) { ShowPackSuccess(paid, option); return; }
            if (option != null && option.ChangeIP) { ShowChangeIPSuccess(paid); return; }
            bool svip = option != null && option.SVIP;
            using (var dialog = new Dialog(paid ? "开通成功" : "付款成功", 420)) {
                dialog.Body.Controls.Add(new Disc { Fill = paid ? Palette.Green : Palette.Amber,
                                                    Glyph = paid ? "\uE73E" : "\uE916", IconFont = true,
                                                    Width = 72, Height = 72, Margin = new Padding(150, 4, 0, 14) });
                Centered(dialog, !paid ? "付款成功，正在开通"
                    : svip ? "SVIP 已开通" : "VIP 已开通", 15f, true, Palette.Ink, 6);
                // The expiry comes from the account's expires_at value and is formatted by
                // AccountLook.Beijing.
                Centered(dialog, paid ? "有效期到 " + AccountLook.Beijing(AccountPolicy.Text(link.Account, "expires_at"))
                                      : "通常 1 分钟内完成；超过 10 分钟请点「提交工单」。", 10f, false, Palette.Ink2, 18);
                var buttons = new Panel { Width = 372, Height = 44, BackColor = Palette.Surface, Margin = Padding.Empty };
                var enter = new FlatButton("开始使用", FlatButton.Kind.Primary) { BackColor = Palette.Surface };
                enter.Click += (s, e) => dialog.Close();
                // Only a fulfilled SVIP purchase adds the phone-setup button, which splits the row
                // into 181 + 10 + 181; otherwise the start button takes the full 372 px.
                if (paid && svip) {
                    var phone = new FlatButton("设置手机", FlatButton.Kind.Outline) { Bounds = new Rectangle(0, 0, 181, 44), BackColor = Palette.Surface, FontSize = 10.5f };
                    // The dialog closes before the account tab is shown.
                    phone.Click += (s, e) => { dialog.Close(); ShowAccount(); };
                    buttons.Controls.Add(phone);
                    enter.Bounds = new Rectangle(191, 0, 181, 44);
                } else enter.Bounds = new Rectangle(0, 0, 372, 44);
                buttons.Controls.Add(enter);
                dialog.Body.Controls.Add(buttons);
                Present(dialog);
            }
        }

        // Opens the account page.
        void ShowAccount() { Tab = MainTab.Account; Render(); }

        static string AppVersion {
            get {
                return Application.ProductVersion.Substring(0, Application.ProductVersion.LastIndexOf('.'));
            }
        }

        // The build stamp read from the first bytes of the running executable.
        static string AppBuild {
            get {
                try {
                    var head = new byte[1024];
                    // Reads at most the first 1024 bytes, and a short read leaves the rest of the
                    // buffer zero. Any I/O failure makes the property return null.
                    using (var stream = File.OpenRead(Application.ExecutablePath)) stream.Read(head, 0, head.Length);
                    return DisplayLook.BuildStamp(head);
                } catch { return null; }
            }
        }

        // Picks the icon frame closest to the wanted size from the embedded .ico.
        static Image IconPicture(int want) {
            try {
                byte[] bytes;
                // Returns null when no resource named "icon" is embedded. The whole stream is
                // copied into memory so the directory can be read by offset.
                using (var source = typeof(MainWindow).Assembly.GetManifestResourceStream("icon")) {
                    if (source == null) return null;
                    using (var buffer = new MemoryStream()) { source.CopyTo(buffer); bytes = buffer.ToArray(); }
                }
                // In the ICO header the frame count sits at byte 4, and the 16-byte directory
                // entries start at byte 6. An entry's first byte is its width, where 0 means 256.
                int count = BitConverter.ToUInt16(bytes, 4);
                int pick = -1; int best = 0;
                for (int index = 0; index < count; index++) {
                    int side = bytes[6 + 16 * index] != 0 ? bytes[6 + 16 * index] : 256;
                    // While the best side is below want, any larger side replaces it; once it
                    // reaches want, only a smaller side that is still at least want replaces it.
                    // For sides 16, 32, 48, 256 and want 40 the result is 48. When every side is
                    // below want, the largest is picked.
                    if (pick < 0 || (best < want ? side > best : side >= want && side < best)) { pick = index; best = side; }
                }
                // Bytes 8–11 of the chosen entry give the frame's data size, and bytes 12–15 give
                // its offset in the file.
                int size = BitConverter.ToInt32(bytes, 6 + 16 * pick + 8);
                int at = BitConverter.ToInt32(bytes, 6 + 16 * pick + 12);
                // 0x89 0x50 begins the PNG signature, so this frame is decoded directly from its
                // own slice of the bytes.
                if (bytes[at] == 0x89 && bytes[at + 1] == 0x50)   // PNG member inside the .ico
                    return new Bitmap(new MemoryStream(bytes, at, size));
                // Any other frame is handed to Icon together with the whole file and the chosen
                // size, and then converted to a bitmap.
                return new Icon(new MemoryStream(bytes), new Size(best, best)).ToBitmap();
            } catch { return null; }
        }
    }
}
