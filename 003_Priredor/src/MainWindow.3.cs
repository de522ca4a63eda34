using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Priredor;

public sealed partial class MainWindow : Form
{
    /// <summary>
    /// Shows the waiting dialog for one order. amountCents overrides option.Cents only for the
    /// displayed price. The wait fields are set first because FollowOrder, the countdown timer and
    /// the button handlers read them rather than the parameters.
    /// </summary>
    internal void ShowWaiting(string orderID, string url, PlanOption option, DateTimeOffset deadline, int? amountCents = null)
    {
        waitOrder = orderID;
        waitURL = url;
        waitOption = option;
        waitDeadline = deadline;
        // Without a PreviewDialog, opens the payment page in the default browser and starts
        // polling without awaiting it. A browser that fails to start is ignored, so the dialog
        // still appears and the reopen button can retry.
        if (PreviewDialog == null)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            _ = FollowOrder(orderID, link.State!.Token);
        }
        EventHandler? details = null;
        // The dialog is disposed when this method returns. Storing it in waitDialog lets
        // FollowOrder close it and tells FollowOrder's loop whether to keep polling.
        using var d = new Dialog("等待付款", 420);
        waitDialog = d;
        d.Body.Controls.Add(new Disc { Fill = Palette.C(0x1677FF), Glyph = "支", Width = 52, Height = 52, Margin = new Padding(160, 4, 0, 12) });
        // The price is cents divided by 100 with two decimals, so 4990 shows as ¥49.90.
        Centered(d, $"¥{(amountCents ?? option.Cents) / 100m:0.00}", 19, bold: true, Palette.Ink, 2);
        // An upgrade collects only the difference, so "补差价" says what is actually charged.
        Centered(d, option.Pack ? $"流量包 {option.Name} · 30 天有效" : option.Extra || option.ChangeIP ? option.Name :
            (option.SVIP ? "SVIP" : "VIP") + " · " + (option.Upgrade
                ? option.Days > 0 ? $"升级 {PlanPicker.DurationName(option.Days)}" : "补差价升级"
                : PlanPicker.DurationName(option.Days)), 10, false, Palette.Ink3, 14);
        Centered(d, "在浏览器里完成支付宝付款，付完会自动开通。", 10, false, Palette.Ink2, 14);
        // Kept in a field so that FollowOrder can write the expiry message into it from outside
        // this method.
        waitStatus = Centered(d, "正在等待支付宝确认…", 10, bold: true, Palette.Blue, 16);
        waitStatus!.BackColor = Palette.BlueBg; waitStatus!.Height = 32;
        var actions = new Panel { Width = 372, Height = 44, BackColor = Palette.Surface, Margin = Padding.Empty };
        var reopen = new FlatButton("重新打开付款页", FlatButton.Kind.Outline) { Bounds = new Rectangle(0, 0, 181, 44), BackColor = Palette.Surface, FontSize = 10 };
        var paid = new FlatButton("我已付款", FlatButton.Kind.Primary) { Bounds = new Rectangle(191, 0, 181, 44), BackColor = Palette.Surface };
        reopen.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(waitURL!) { UseShellExecute = true }); } catch { } };
        paid.Click += async (_, _) =>
        {
            // Ask the server once rather than trusting the timer. If it is 已支付 refresh the account and
            // show success; if still 待支付, stay on this dialog; if 已超时, say it has closed.
            paid.Enabled = false;
            // CheckOrder reduces every server answer to one of three strings, so these branches
            // cover all outcomes; anything that is neither paid nor expired re-enables the button.
            var state = await CheckOrder(orderID, link.State!.Token);
            if (state == "已支付")
            {
                // The account is synced before ShowSuccess so that the success dialog reads the
                // new expiry and lines.
                await link.SyncAccountAsync();
                d.Close();
                ShowSuccess(true, waitOption);
            }
            else if (state == "已超时") waitStatus.Text = "支付时间已过，订单已关闭，没有扣款。";
            else { waitStatus.Text = "还没有付款，可以继续在浏览器里付。"; paid.Enabled = true; }
        };
        actions.Controls.AddRange(new Control[] { reopen, paid }); actions.Margin = new Padding(0, 0, 0, 10);
        d.Body.Controls.Add(actions);
        // The first text comes from PayClock so the countdown is correct before the first tick;
        // the tick handler repeats the same formula against waitDeadline.
        var countdown = Centered(d, PayClock(deadline, DateTimeOffset.UtcNow), 9.5f, false, Palette.Ink3, 2);
        var utility = new Panel { Width = 372, Height = 30, BackColor = Palette.Surface, Margin = Padding.Empty };
        var copy = new FlatButton("复制付款链接", FlatButton.Kind.Link) { Bounds = new Rectangle(46, 0, 130, 30), BackColor = Palette.Surface, FontSize = 9.5f };
        var trouble = new FlatButton("付了没到账？", FlatButton.Kind.Link) { Bounds = new Rectangle(196, 0, 130, 30), BackColor = Palette.Surface, FontSize = 9.5f };
        // The copied text is a fixed prefix followed by waitOrder, or by nothing when no order is
        // stored.
        copy.Click += (_, _) => Clipboard.SetText("https://www.paydesk.example/pay_checkout?order_no=" + (waitOrder ?? ""));
        // Opens the feedback form on the payment kind (index 2 of SupportReport.Kinds), carrying
        // the order ID and using this dialog as owner, so the form opens modally over the waiting
        // dialog.
        trouble.Click += details ??= (_, _) => ShowFeedback(SupportReport.Kinds[2], orderID, d);
        utility.Controls.AddRange(new Control[] { copy, trouble });
        d.Body.Controls.Add(utility);
        // A Windows Forms timer raises Tick on the UI thread, so the handler can set label text
        // directly.
        var tick = new Timer { Interval = 1000 };
        tick.Tick += (_, _) =>
        {
            // A dialog that is already gone must not be touched.
            if (!d.IsHandleCreated || d.IsDisposed) { tick.Stop(); waitDialog = null; return; }
            // With 125 seconds left, TotalMinutes is about 2.08, so the text reads 2:05; once the
            // deadline passes, the expiry sentence replaces it.
            var left = waitDeadline - DateTimeOffset.UtcNow;
            countdown.Text = left <= TimeSpan.Zero ? "付款时间已过，没有扣款；需要的话重新下单。" : $"请在 {(int)left.TotalMinutes}:{left.Seconds:00} 内完成付款，超时订单自动关闭，不会扣款";
        };
        tick.Start();
        // Closing the dialog stops the timer and clears waitDialog, which also ends FollowOrder's
        // loop at its next check.
        d.FormClosed += (_, _) => { tick.Stop(); waitDialog = null; };
        Present(d);
    }

    /// <summary>
    /// Builds the support ticket form. A guest (no token) gets an email field and no screenshot
    /// shelf. A signed-in user gets screenshots and, when SupportThreadsOn, a link to earlier
    /// threads. kind chooses the starting category, and orderID and token are passed through to
    /// SendFeedback.
    /// </summary>
    internal void ShowFeedback(string? kind = null, string? orderID = null, Form? owner = null)
    {
        var token = link.State?.Token;
        var guest = string.IsNullOrEmpty(token);
        using var d = new Dialog("提交工单", 440);
        InputBox? mailBox = null;
        if (!guest && SupportThreadsOn)
        {
            var threads = new FlatButton("我的反馈 · 看客服回复 ›", FlatButton.Kind.Link) { Width = 220, Height = 30, BackColor = Palette.Surface, FontSize = 9.5f };
            threads.Click += (_, _) => ShowSupportThreads(d);
            d.Add(threads, 6);
        }
        if (guest)
        {
            mailBox = new InputBox("你的邮箱", "客服会回复到这个邮箱", false, Palette.Surface) { Size = new Size(392, 64) };
            mailBox.Value = loginEmail.Value;
            d.Add(mailBox, 12);
        }
        d.Text_("遇到什么问题？", 10, Palette.Ink, true, 8);
        // An unknown kind gives -1, which is clamped to 0. The segment labels must stay in the
        // same order as SupportReport.Kinds, because seg.Selected indexes Kinds when the form is
        // sent.
        var selected = Math.Max(0, Array.IndexOf(SupportReport.Kinds, kind ?? "connect"));
        var seg = new Segmented(new[] { "连不上", "网速慢", "付款", "Claude", "其他" }, null, false)
            { Width = 392, Height = 38, BackColor = Palette.Surface, Selected = selected };
        d.Add(seg, 12);
        // Starts empty; hints() below fills it for the selected category and again whenever the
        // selection changes.
        var hint = d.Text_("", 9, Palette.Ink3, false, 6);
        var field = new Card { Fill = Palette.Field, Border = Palette.Line2, Radius = 10, Width = 392, Height = 100 };
        var box = new TextBox { Multiline = true, Bounds = new Rectangle(10, 8, 372, 84), MaxLength = 500, ScrollBars = ScrollBars.None,
            Font = Palette.Font(10, false), BackColor = Palette.Field, ForeColor = Palette.Ink, BorderStyle = BorderStyle.None, AccessibleName = "问题说明" };
        field.Controls.Add(box);
        d.Add(field, 8);
        box.GotFocus += (_, _) => { field.Border = Palette.Blue; field.Invalidate(); };
        box.LostFocus += (_, _) => { field.Border = Palette.Line2; field.Invalidate(); };
        // Shared by the closures below and handed to SendFeedback at send time; it stays empty for
        // guests.
        var shots = new List<byte[]>();
        if (!guest)
        {
            var shelf = new Card { Fill = Palette.Field, Border = Palette.Line2, Radius = 10, Width = 392, Height = 98 };
            var strip = new FlowLayoutPanel { Bounds = new Rectangle(10, 8, 270, 60), BackColor = Palette.Field, WrapContents = false, Margin = Padding.Empty };
            var add = new FlatButton("添加截图", FlatButton.Kind.Outline) { Bounds = new Rectangle(286, 8, 96, 30), BackColor = Palette.Field, FontSize = 9 };
            var shotsNote = new Label { Text = "可以附截图：直接粘贴，或把图片拖到这里（最多 3 张）", Font = Palette.Font(8.5f, false), ForeColor = Palette.Ink3,
                BackColor = Palette.Field, AutoSize = false, Bounds = new Rectangle(10, 70, 372, 22) };
            shelf.Controls.AddRange(new Control[] { strip, add, shotsNote });
            d.Add(shelf, 8);
            // Converts a logical size to device pixels with Palette.Scale, so thumbnails match the
            // scaled layout.
            Func<int, int> px = v => (int)(v * Palette.Scale);
            Action<string, bool> note = (text, warn) => { shotsNote.Text = text; shotsNote.ForeColor = warn ? Palette.Amber : Palette.Ink3; };
            Action? render = null;
            // Rebuilds every thumbnail from the byte arrays. Each image is copied into a new
            // Bitmap so the MemoryStream can be disposed, because an Image from FromStream needs
            // its stream kept open. Clicking a thumbnail removes that shot and redraws the strip.
            render = () =>
            {
                strip.Controls.Clear();
                foreach (var shot in shots.ToList())
                {
                    Image image;
                    using (var stream = new MemoryStream(shot))
                    using (var raw = Image.FromStream(stream)) image = new Bitmap(raw);
                    var thumb = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, Width = px(56), Height = px(56),
                        Margin = new Padding(0, 0, px(6), 0), Cursor = Cursors.Hand, BackColor = Palette.Field };
                    thumb.Click += (_, _) => { shots.Remove(shot); render!(); };
                    strip.Controls.Add(thumb);
                }
            };
            Action<byte[]> addShot = shot =>
            {
                // Caps the list at three. When two are already attached and two more arrive in one
                // paste, the first is added and the second shows the warning.
                if (shots.Count >= 3) { note("最多 3 张截图", true); return; }
                shots.Add(shot);
                render();
                note($"已附 {shots.Count} 张截图", false);
            };
            add.Click += (_, _) => { foreach (var shot in PickSupportImages(d)) addShot(shot); };
            // Ctrl+V still pastes text into the box normally; any images on the clipboard are
            // attached as well.
            box.KeyDown += (_, e) =>
            {
                if (e.Control && e.KeyCode == Keys.V)
                    foreach (var shot in SupportImages(Clipboard.GetDataObject())) addShot(shot);
            };
            DragEventHandler enter = (_, e) => e.Effect = SupportImageThere(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
            DragEventHandler drop = (_, e) => { foreach (var shot in SupportImages(e.Data)) addShot(shot); };
            // Every part of the shelf and the text field accepts drops, so an image lands wherever
            // it is released.
            foreach (var target in new Control[] { shelf, strip, shotsNote, field, box })
            {
                target.AllowDrop = true;
                target.DragEnter += enter;
                target.DragDrop += drop;
            }
        }
        var attach = new CheckBox { Text = "附上诊断信息（连接记录，已隐藏密码、密钥和邮箱）", Checked = true, Font = Palette.Font(9, false),
            ForeColor = Palette.Ink2, BackColor = Palette.Surface, AutoSize = true };
        d.Add(attach, 12);
        var entry = Assembly.GetEntryAssembly();
        // ToString(3) keeps major.minor.build; "?" is shown when there is no entry assembly.
        var version = entry != null ? entry.GetName().Version.ToString(3) : "?";
        var line = link.Lines.FirstOrDefault(l => l.Id == link.Prefs.Line);
        var exit = line == null || string.IsNullOrEmpty(line.Exit) ? "" : " · " + string.Join(".", line.Exit.Split('.').Take(2)) + ".*.*";
        // These rows only describe what the diagnostics contain; they are drawn as text and do not
        // decide what is sent.
        var rows = new List<string[]>
        {
            new[] { "版本和系统", $"快帆 {version} · Windows {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Build}" },
            new[] { "当前线路", link.LineTitle(link.Prefs.Line) + exit }
        };
        // The last-failure row appears only when a failure code exists, with its time in local
        // MM-dd HH:mm when FailedAt is set.
        if (!string.IsNullOrEmpty(link.LastFailure))
            rows.Add(new[] { "上次没连上", "编号 " + DisplayLook.ShortCode(link.LastFailure)
                + (link.FailedAt.HasValue ? " · " + link.FailedAt.Value.ToLocalTime().ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) : "") });
        rows.Add(new[] { "安全软件", "名称和是否开启" });
        rows.Add(new[] { "服务器连接", "最近 3 次和服务器保持连接成没成功，最近 5 次断线" });
        rows.Add(new[] { "启动检查", "后台服务和程序文件是否正常" });
        rows.Add(new[] { "安装编号", "前 8 位，用来对上安装记录" });
        rows.Add(new[] { "最近的连接记录", "最近 20 条，已隐藏密码、密钥和邮箱；IP 地址已打码" });
        foreach (var row in rows) d.Text_("✓  " + row[0] + "   " + row[1], 8.5f, Palette.Ink3, false, 3);
        Action hints = () => hint.Text = FeedbackHint(seg.Selected);
        seg.Picked += _ => hints();
        hints();
        var send = new FlatButton("提交", FlatButton.Kind.Primary) { Width = 392, Height = 44, BackColor = Palette.Surface };
        d.Add(send, 8);
        // Reads category, text, email, shots and the checkbox when the button is clicked, not when
        // the form was built.
        send.Click += (_, _) => SendFeedback(d, send, SupportReport.Kinds[seg.Selected], box.Text, mailBox?.Value, shots, attach.Checked, orderID, token);
        // With a live owner, the form opens modally over that owner, such as the waiting dialog;
        // otherwise it goes through Present.
        if (PreviewDialog == null && owner != null && !owner.IsDisposed) d.ShowDialog(owner);
        else Present(d);
    }

    /// <summary>
    /// Pure formatting of the remaining time: 59 seconds gives 0:59, and zero or less gives the
    /// expiry sentence.
    /// </summary>
    internal static string PayClock(DateTimeOffset deadline, DateTimeOffset now)
    {
        var left = deadline - now;
        return left <= TimeSpan.Zero
            ? "付款时间已过，没有扣款；需要的话重新下单。"
            : $"请在 {(int)left.TotalMinutes}:{left.Seconds:00} 内完成付款，超时订单自动关闭，不会扣款";
    }

    /// <summary>
    /// Result dialog for an extra IP. When paid, the title names the last extra line, or the
    /// product name for a restore option. When not paid, an amber disc and a preparing message are
    /// shown.
    /// </summary>
    internal void ShowExtraSuccess(bool paid, PlanOption? option, string? note = null)
    {
        var line = link.Lines.LastOrDefault(l => ServerLines.IsExtra(l.Id));
        using var d = new Dialog(paid ? "加购成功" : "付款成功", 420);
        d.Body.Controls.Add(new Disc { Fill = paid ? Palette.Green : Palette.Amber, Glyph = paid ? "\uE73E" : "\uE916", IconFont = true, Width = 72, Height = 72, Margin = new Padding(150, 4, 0, 14) });
        var back = option != null && AccountPolicy.IsRestore(option.Id);      // Going back to an IP they already have, not acquiring one.
        Centered(d, paid ? (back ? AccountPolicy.OrderProduct(option!.Id, 0) : line?.Name ?? "专属 IP") + " 已开通" : "付款成功，IP 正在准备", 15, bold: true, Palette.Ink, 6);
        Centered(d, paid ? "在「连接」页选这条线路，或在 Claude 页给一个号选它。手机小火箭更新订阅后也能用。"
                         : "通常几分钟内准备好；超过 1 小时请点「提交工单」。", 10, false, Palette.Ink2, note == null ? 18 : 8);
        // The optional note goes last. The label above it gets an 8-unit margin instead of 18 when
        // a note follows, so the gap before the button stays the same.
        if (note != null) Centered(d, note, 9.5f, false, Palette.Ink3, 18);
        var open = new FlatButton("好的", FlatButton.Kind.Primary) { Width = 372, Height = 44, BackColor = Palette.Surface };
        open.Click += (_, _) => d.Close();
        d.Body.Controls.Add(open); Present(d);
    }

    /// <summary>
    /// Result dialog for a traffic pack; it is laid out like the extra IP dialog and differs only
    /// in its texts.
    /// </summary>
    private void ShowPackSuccess(bool paid, PlanOption option, string? note = null)
    {
        using var d = new Dialog(paid ? "购买成功" : "付款成功", 420);
        d.Body.Controls.Add(new Disc { Fill = paid ? Palette.Green : Palette.Amber, Glyph = paid ? "\uE73E" : "\uE916", IconFont = true, Width = 72, Height = 72, Margin = new Padding(150, 4, 0, 14) });
        Centered(d, paid ? $"流量包 {option.Name} 已到账" : "付款成功，流量包正在到账", 15, bold: true, Palette.Ink, 6);
        Centered(d, paid ? "30 天内有效，现在就能用；限速一分钟内解除。" : "通常 1 分钟内到账；超过 10 分钟请点「提交工单」。",
            10, false, Palette.Ink2, note == null ? 18 : 8);
        if (note != null) Centered(d, note, 9.5f, false, Palette.Ink3, 18);
        var open = new FlatButton("好的", FlatButton.Kind.Primary) { Width = 372, Height = 44, BackColor = Palette.Surface };
        open.Click += (_, _) => d.Close();
        d.Body.Controls.Add(open); Present(d);
    }

    /// <summary>
    /// Converts device pixels back to logical units, rounding up so that text never gets cut off:
    /// at scale 1.5, 45 px gives 30 and 46 px gives 31.
    /// </summary>
    private static int Logical(int px) => (int)System.Math.Ceiling(px / Palette.Scale);

    /// <summary>
    /// Adds a centred label 372 units wide. Its height is measured with word wrap at the scaled
    /// width, converted back to logical units, and padded by 4.
    /// </summary>
    private Label Centered(Dialog d, string text, float size, bool bold, Color color, int after)
    {
        var label = new Label { Text = text, Font = Palette.Font(size, bold), ForeColor = color, AutoSize = false,
            Width = 372, TextAlign = ContentAlignment.MiddleCenter, BackColor = Palette.Surface, Margin = new Padding(0, 0, 0, after) };
        // Empty text is measured as "0" so that a blank label still takes one line of height.
        label.Height = Logical(TextRenderer.MeasureText(text == "" ? "0" : text, label.Font, new Size((int)(372 * Palette.Scale), 0),
            TextFormatFlags.WordBreak).Height) + 4;
        d.Body.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Polls the order in the background: a first check after 1.5 s, then one every 8 s while the
    /// waiting dialog is open. It stops once the order is paid or expired, or once the deadline has
    /// passed by more than 10 s.
    /// </summary>
    private async Task FollowOrder(string id, string token)
    {
        // Give the payment a moment to settle before the first check.
        await Task.Delay(1500);
        while (waitDialog is { IsDisposed: false })
        {
            if ((DateTimeOffset.UtcNow - waitDeadline) > TimeSpan.FromSeconds(10)) break;
            var state = await CheckOrder(id, token);
            if (state == "已支付")
            {
                await link.SyncAccountAsync();
                // waitDialog is cleared before closing, so the dialog's FormClosed handler and any
                // later checks find no dialog open.
                var d = waitDialog;
                waitDialog = null;
                // The close and the success dialog run on the dialog's thread when this
                // continuation resumes elsewhere.
                if (d is { IsDisposed: false } && d.InvokeRequired) d.Invoke((Action)(() => { d.Close(); ShowSuccess(true, waitOption); }));
                else { d?.Close(); ShowSuccess(true, waitOption); }
                return;
            }
            if (state == "已超时")
            {
                // The expiry text is also marshalled to the dialog's thread, and is skipped if the
                // dialog was disposed before the invoke runs.
                if (waitDialog is { IsDisposed: false } d2 && d2.InvokeRequired) d2.Invoke((Action)(() =>
                {
                    if (!d2.IsDisposed && waitStatus != null) waitStatus.Text = "支付时间已过，订单已关闭，没有扣款。";
                }));
                else if (waitStatus != null) waitStatus.Text = "支付时间已过，订单已关闭，没有扣款。";
                return;
            }
            await Task.Delay(8000);
        }
    }

    /// <summary>
    /// Reduces the order state to paid, expired or pending. order_status wins over status, both
    /// Chinese and English values are accepted, and a missing token or any failed request counts as
    /// pending, so callers keep waiting.
    /// </summary>
    private async Task<string> CheckOrder(string id, string? token)
    {
        // Without a token there is nothing to ask; the order counts as still pending.
        if (string.IsNullOrEmpty(token)) return "待支付";
        try
        {
            var result = await link.Request("/api/orders/status", HttpMethod.Get, token, null, $"?order_no={Uri.EscapeDataString(id)}");
            return ((result["order_status"] ?? result["status"] ?? "待支付").ToString()) switch
            {
                "已支付" or "paid" => "已支付",
                "已过期" or "已超时" or "expired" => "已超时",
                _ => "待支付"
            };
        }
        catch { return "待支付"; }
    }

    /// <summary>
    /// Signed-out users are sent to the account page. Otherwise the account is synced and the
    /// offers are shown, with a null offer list treated as empty.
    /// </summary>
    private async void ShowExtras()
    {
        if (!link.Signed) { OpenAccount(); return; }
        await link.SyncAccountAsync(true);
        var offers = link.ExtraOffers() ?? new List<PlanOption>();
        ExtrasDialog(offers, null);
    }

    internal void ExtrasDialog(List<PlanOption> offers, string? error)
    {
        // Remaining is divided by 86400 below, so it counts seconds. 2,592,000 s shows as 30 days,
        // and anything under one day, or already expired, shows as 1.
        var days = Math.Max(0L, AccountPolicy.Remaining(link.Account, DateTimeOffset.UtcNow));
        using var d = new Dialog("加购专属 IP", 440);
        d.Text_("再买一个只有你在用的住宅 IP，给 Claude 账号管理里的另一个号单独用，两个号不会被看到来自同一个 IP。", 10, Palette.Ink2, false, 10);
        d.Text_($"¥99 / 月，按账号剩下的 {Math.Max(1L, days / 86400L)} 天计价；到期日跟账号一样，续费时一起续。", 9.5f, Palette.Ink3, false, 14);
        // The note on getting an old IP back appears only when at least one offer is a restore
        // option.
        if (offers?.Any(o => AccountPolicy.IsRestore(o.Id)) == true)
            d.Hint("到期后再续费，原来的 IP 还能要回来",
                "会员到期后，你原来的专属 IP 会替你保留一段时间，不会给别人用。期间续费会员，主专属 IP 会自动还给你；加购的专属 IP 要在这里选『恢复原加购专属』补交加购费，付款后原来的 IP 原样回来，之前用它登录的 Claude 号不用换地址。保留期过了，或者原来的 IP 出了问题，会给你同一个国家的新 IP。", 10);
        // An error takes priority over the offers; with no error and no offers, a sold-out message
        // is shown.
        if (error != null) d.Text_(error == "payment_unavailable" ? "支付尚未开放，请点「提交工单」。" : "暂时读取不到，请稍后再试。", 10, Palette.Ink3, false, 8);
        else if (offers.Count == 0) d.Text_("现在没有空闲的专属 IP，请点「提交工单」，客服会补货。", 10, Palette.Ink3, false, 8);
        else foreach (var o in offers)
        {
            // Strips the common name prefix so the button shows only the distinguishing part and
            // the price; clicking closes this dialog before Buy starts.
            var b = new FlatButton($"{o.Name.Replace("加购专属家宽 · ", "")} · {PlanPicker.Yuan(o.Cents)}", FlatButton.Kind.Outline)
                { Width = 392, Height = 46, BackColor = Palette.Surface };
            b.Click += (_, _) => { d.Close(); Buy(o); };
            d.Add(b, 8);
        }
        Present(d);
    }

    /// <summary>
    /// Lists traffic packs from the "offers" array of the last raw response after a forced sync. A
    /// failed sync shows a retry message instead of the list.
    /// </summary>
    private async void ShowPacks()
    {
        if (!link.Signed) { OpenAccount(); return; }
        string? error = null;
        try { await link.SyncAccountAsync(true); } catch { error = "暂时读取不到，请稍后再试。"; }
        var offers = link.FromJSON(link.LastResponse)["offers"] as List<object>;
        using var d = new Dialog("买流量包", 420);
        d.Text_("用完月度流量后加购，和会员叠加生效，30 天内用完，不会过期作废。", 10, Palette.Ink2, false, 12);
        if (error != null) d.Text_(error == "payment_unavailable" ? "支付尚未开放，请稍后再来，或点「提交工单」。" : error, 10, Palette.Ink3, false, 8);
        else if (offers == null || offers.Count == 0) d.Text_("暂时没有可购买的流量包。", 10, Palette.Ink3, false, 8);
        else foreach (var item in offers.OfType<Dictionary<string, object>>())
        {
            // Trial charges and offers with zero or negative traffic are skipped.
            if (item.TryGetValue("charge_type", out var charge) && charge as string == "trial") continue;
            if (item.TryGetValue("traffic_bytes", out var gb) && System.Convert.ToDouble(gb) is <= 0) continue;
            var option = link.PlanFrom(item);
            var button = new FlatButton($"{option.Name} · {PlanPicker.Yuan(option.Cents)}", FlatButton.Kind.Outline)
            { Width = 372, Height = 46, BackColor = Palette.Surface };
            button.Click += (_, _) => { d.Close(); Buy(option); };
            d.Add(button, 8);
        }
        Present(d);
    }

    /// <summary>
    /// Offers a change of dedicated IP. There is one button per entry in the offer's
    /// charge_options, each priced by PlanPicker.ChangeIPCnt from the charges list.
    /// </summary>
    private async void ShowChangeIP()
    {
        if (!link.Signed) { OpenAccount(); return; }
        string? error = null;
        try { await link.SyncAccountAsync(true); } catch { error = "暂时读取不到，请稍后再试。"; }
        using var d = new Dialog("换一个专属 IP", 420);
        d.Text_("换完原来的 IP 会在几分钟内释放。", 10, Palette.Ink2, false, 12);
        var offer = link.FromJSON(link.LastResponse)["offer"] as Dictionary<string, object> ?? new();
        if (error != null) d.Text_(error == "change_ip_unavailable" ? "专属 IP 线路暂未开放，请点「提交工单」。" : error, 10, Palette.Ink3, false, 8);
        else if (!AccountPolicy.CanChangeIP(link.Account)) d.Text_("当前线路不能换 IP。", 10, Palette.Ink3, false, 8);
        else
        {
            var chess = offer["charges"] as List<object> ?? new(); var chessYears = offer["charge_options"] as List<object> ?? new();
            foreach (var original in System.Linq.Enumerable.ToList(chessYears))
            {
                var years = System.Convert.ToInt32(original);
                var cents = PlanPicker.ChangeIPCnt(chess, chessYears, years);
                // Builds the per-term section suffix, so 2 years gives "-change-ip-2".
                var section = string.Format(System.Globalization.CultureInfo.InvariantCulture, "-change-ip-{0}", years);
                // A one-year term shows only the price; a longer term also shows the price divided
                // by its years.
                var label = years == 1 ? "换一个 · 一年 · " + PlanPicker.Yuan(cents) : $"换一个 · {years} 年 · {PlanPicker.Yuan(cents)}（每年省 {PlanPicker.Yuan(cents / years):0})";
                var b = Centered2(label, "几分钟内换好，只换你的这个位置", Series(label, years, cents, section));
                // Closes this dialog, then buys with ipChange set, so the purchase path treats it
                // as an IP change.
                b.Click += (_, _) => { d.Close(); Buy(Series(label, years, cents, section), ipChange: true); };
                d.Add(b, 8);
            }
        }
        Present(d);

        // Builds the 372-by-50 outline button that carries the offer title.
        FlatButton Centered2(string title, string sub, PlanOption option)
        {
            var b = new FlatButton(title, FlatButton.Kind.Outline) { Width = 372, Height = 50, BackColor = Palette.Surface };
            return b;
        }
    }

    private void ShowChangeIPSuccess(bool paid, string? note = null)
    {
        // Records a two-hour window starting now in link.OwnIPChangeUntil before the result is
        // shown.
        link.OwnIPChangeUntil = DateTime.UtcNow.AddHours(2);
        var line = link.Lines.FirstOrDefault(l => l.Id == "dedicated");
        var exit = line?.Exit;
        using var d = new Dialog(paid ? "换 IP 成功" : "付款成功", 420);
        d.Body.Controls.Add(new Disc { Fill = paid ? Palette.Green : Palette.Amber, Glyph = paid ? "\uE73E" : "\uE916", IconFont = true, Width = 72, Height = 72, Margin = new Padding(150, 4, 0, 14) });
        Centered(d, paid ? "专属 IP 已换好" : "付款成功，新 IP 正在准备", 15, bold: true, Palette.Ink, 6);
        // The new exit address is shown only when the dedicated line already reports one.
        Centered(d, paid ? (string.IsNullOrEmpty(exit) ? "" : $"新地址 {exit}。") + "建议在 Claude 里重新登录一次。"
                         : "通常几分钟内换好；1 小时内没换成，钱会原路退回。", 10, false, Palette.Ink2, note == null ? 18 : 8);
        if (note != null) Centered(d, note, 9.5f, false, Palette.Ink3, 18);
        var open = new FlatButton("好的", FlatButton.Kind.Primary) { Width = 372, Height = 44, BackColor = Palette.Surface };
        open.Click += (_, _) => d.Close();
        d.Body.Controls.Add(open); Present(d);
    }

    /// <summary>
    /// Picks the result dialog from the option flags in a fixed order (extra IP, pack, IP change)
    /// and otherwise shows the membership dialog. A null option falls through as a non-SVIP
    /// membership.
    /// </summary>
    internal void ShowSuccess(bool paid, PlanOption? option, string? note = null)
    {
        if (option != null && option.Extra) { ShowExtraSuccess(paid, option, note); return; }
        if (option != null && option.Pack) { ShowPackSuccess(paid, option, note); return; }
        if (option != null && option.ChangeIP) { ShowChangeIPSuccess(paid, note); return; }
        var svip = option?.SVIP == true;
        // A new SVIP who is not connected is moved onto the dedicated line when it is ready.
        var lineChanged = false;
        // Switches lines only for a paid SVIP who is neither connected nor connecting, is not
        // already on a dedicated line, and has an available, unlocked dedicated line. The
        // preference is saved and the window redrawn before the dialog opens.
        if (paid && svip && link.Session == null && !link.Connecting && !ServerLines.IsDedicated(link.Prefs.Line)
            && link.Lines.Any(l => l.Id == "dedicated" && l.Available && !l.Locked))
        { link.ClearFailure(); link.Prefs.Line = "dedicated"; SavePrefs(); lineChanged = true; Render(); }
        using var d = new Dialog(paid ? "开通成功" : "付款成功", 420);
        d.Body.Controls.Add(new Disc { Fill = paid ? Palette.Green : Palette.Amber, Glyph = paid ? "\uE73E" : "\uE916", IconFont = true, Width = 72, Height = 72, Margin = new Padding(150, 4, 0, 14) });
        Centered(d, paid ? (svip ? "SVIP" : "VIP") + " 已开通" : "付款成功，正在开通", 15, bold: true, Palette.Ink, 6);
        var panelNote = lineChanged ? "已自动为你切换到「我的专属家宽」，点「开始使用」即可连接专属 IP。" : null;
        // When paid, shows the account's expiry in Beijing time. The margin is 18 only when no
        // panel note or extra note follows it.
        Centered(d, paid ? $"有效期到 {AccountLook.Beijing(AccountPolicy.Text(link.Account, "expires_at"))}" : "通常 1 分钟内完成；超过 10 分钟请点「提交工单」。", 10, false, Palette.Ink2, panelNote == null && note == null ? 18 : 8);
        if (panelNote != null) Centered(d, panelNote, 9.5f, false, Palette.Blue, note == null ? 18 : 8);
        if (note != null) Centered(d, note, 9.5f, false, Palette.Ink3, 18);
        var actions = new Panel { Width = 372, Height = 44, BackColor = Palette.Surface, Margin = Padding.Empty };
        var open = new FlatButton("开始使用", FlatButton.Kind.Primary) { BackColor = Palette.Surface };
        open.Click += (_, _) => d.Close();
        // A paid SVIP gets two buttons side by side, phone setup and start; every other case gets
        // a single start button across the full width.
        if (paid && svip)
        {
            var mobile = new FlatButton("设置手机", FlatButton.Kind.Outline) { Bounds = new Rectangle(0, 0, 181, 44), BackColor = Palette.Surface, FontSize = 10.5f };
            mobile.Click += (_, _) => { d.Close(); SubscriptionCard.CopySubscription(null, link); };
            actions.Controls.Add(mobile); open.Bounds = new Rectangle(191, 0, 181, 46);
        }
        else open.Bounds = new Rectangle(0, 0, 372, 44);
        actions.Controls.Add(open); d.Body.Controls.Add(actions);
        Present(d);
    }

    private static string AppVersion =>
        Application.ProductVersion.Substring(0, Application.ProductVersion.LastIndexOf('.'));
}
