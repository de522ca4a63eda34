using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        private sealed partial class PlanSheet
        {
            public void Build()
            {
                row.Controls.Clear();
                cards.Clear();
                var offered = PlanPicker.Offered(etc.eta.planOptions, etc.eta.planDays, etc.plan, etc.trial, etc.tier);
                foreach (var option in offered)
                {
                    // A card is marked current only for a VIP user on a non-SVIP option.
                    var card = new PlanCard(option) { TabStop = true, Current = etc.isVIP && !option.SVIP };
                    card.Line = PlanPicker.MonthlyLine(option, etc.eta.planOptions);
                    card.Features = !option.SVIP
                        ? new[] { "共享住宅 IP", "多条共享住宅线路", "1 台电脑" }
                        : new[] { "专属住宅 IP", "手机也能用", "2 台电脑 + 2 部手机" };
                    card.Click += (a, b) => select(card.Option);
                    cards.Add(card);
                }
                // Sizes are scaled only once the dialog has loaded and the scale is known; before
                // that the factor is 1.
                var z = etb.d.Loaded ? Palette.Scale : 1f;
                Func<int, int> px = v => (int)Math.Round(v * z);
                // All cards share the tallest card's height plus 6, and an empty list gives a
                // zero-height row.
                var height = cards.Count > 0 ? cards.Max(c => c.Needed()) + 6 : 0;
                // Two cards share the row at 221 each; one card or any other count uses 452.
                // Example: the second card at index 1 starts at 1 × (221 + 10) = 231 before
                // scaling.
                var width = cards.Count == 2 ? 221 : 452;
                for (var k = 0; k < cards.Count; k++)
                {
                    cards[k].Bounds = new Rectangle(px(k * (width + 10)), 0, px(width), px(height));
                    row.Controls.Add(cards[k]);
                }
                height = px(height);
                row.Height = height;
                var preferred = PlanPicker.Default(offered, etc.plan, etc.trial, etc.upgrade, etc.tier, etc.prefer);
                if (preferred != null) select(preferred);
            }

            public void PickDuration(int i)
            {
                // The duration is saved before the rebuild, so the sheet and the next start both
                // use it.
                etc.eta.planDays = durations[i];
                PlanMemory.Save(etc.eta.planDays);
                Build();
            }

            public async void PayClick(object s, EventArgs e)
            {
                // Nothing happens while no plan is selected.
                if (chosen == null) { return; }
                // The button stays off while the order is created, so the order cannot be sent
                // twice.
                pay.Enabled = false;
                pay.Busy = true;
                pay.Text = "正在创建订单…";
                try
                {
                    Dictionary<string, object> r;
                    if (chosen.RenewExtras.Count > 0)
                    {
                        // Extras are on offer: send the plan plus the extra kinds that are ticked.
                        r = await etc.eta.link.Api(
                            new { action = "create_order", token = etc.eta.link.State.Token, plan = chosen.Id,
                                  extras = extraBoxes.Where(b => b.Checked).Select(b => (int)b.Tag).ToArray() }, false);
                    }
                    else
                    {
                        r = await etc.eta.link.Api(
                            new { action = "create_order", token = etc.eta.link.State.Token, plan = chosen.Id }, false);
                    }
                    var url = AccountPolicy.Text(r, "checkout_url");
                    object rawOrder;
                    // The order goes ahead only with a usable checkout URL and an order object;
                    // anything less is reported as checkout_unavailable, and the catch below
                    // re-enables the button.
                    if (!AccountPolicy.CheckoutURL(url) || !r.TryGetValue("order", out rawOrder) || !(rawOrder is Dictionary<string, object>)) throw new ServerError("checkout_unavailable", null);
                    var order = (Dictionary<string, object>)rawOrder;
                    DateTimeOffset deadline;
                    // A missing or unparsable expires_at falls back to a 30-minute window from
                    // now, so the waiting screen always has a deadline to count down to.
                    if (!AccountPolicy.Date(AccountPolicy.Text(order, "expires_at"), out deadline)) deadline = DateTimeOffset.UtcNow.AddMinutes(30);
                    // The chosen plan is copied before the dialog closes, so the waiting screen
                    // gets the plan that was paid for even if the selection changes afterwards.
                    var buying = chosen;
                    etb.d.Close();
                    // The waiting screen opens through BeginInvoke, after this dialog has finished
                    // closing, rather than inside its teardown.
                    etc.eta.BeginInvoke(new Action(() => etc.eta.ShowWaiting(AccountPolicy.Text(order, "id"), url, buying, deadline)));
                }
                catch (ServerError er)
                {
                    pay.Enabled = true;
                    payTitle();
                    // payment_unavailable sends the user to a ticket; every other server error is
                    // shown as a general failure.
                    MessageBox.Show(etb.d, er.Name == "payment_unavailable" ? "支付尚未开放，请点「提交工单」。" : "没有创建可支付的订单，请稍后再试。", etb.d.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch
                {
                    pay.Enabled = true;
                    payTitle();
                    MessageBox.Show(etb.d, "付款没有开始，请稍后再试。", etb.d.Text);
                }
            }
        }

        sealed class WaitSession
        {
            public MainWindow owner;
            public string orderID;
            public DateTimeOffset deadline;
        }

        sealed class WaitFeedback
        {
            public WaitSession session;
            public Dialog d;

            public void Open(object s, EventArgs e)
            {
                session.owner.ShowFeedback("payment", session.orderID, d);
            }
        }

        sealed class WaitControls
        {
            public WaitSession session;
            public FlatButton paid;
            public Label clock;
            public FlatButton copy;
            public System.Windows.Forms.Timer tick;

            public async void PaidClick(object s, EventArgs e)
            {
                paid.Enabled = false;
                session.owner.waitStatus.Text = "正在向支付宝核实…";
                var state = await session.owner.CheckOrder(session.orderID, session.owner.link.State.Token);
                // A null result means payment is not yet confirmed; the status label is checked
                // first because the waiting dialog may have closed during the await.
                if (state == null && session.owner.waitStatus != null && !session.owner.waitStatus.IsDisposed)
                    session.owner.waitStatus.Text = "还没收到付款结果，付完一般 10 秒内到账。";
                // The button is re-enabled only if the dialog still exists.
                if (!paid.IsDisposed) paid.Enabled = true;
            }

            public void CopyClick(object s, EventArgs e)
            {
                try
                {
                    // The clipboard can throw when another process holds it; the failure is shown
                    // on the button instead.
                    Clipboard.SetText(session.owner.waitURL);
                    copy.Text = "已复制";
                }
                catch
                {
                    copy.Text = "复制失败";
                }
            }

            public void Tick(object s, EventArgs e)
            {
                // The clock may already be disposed while a queued tick runs.
                if (!clock.IsDisposed) clock.Text = PayClock(session.deadline, DateTimeOffset.UtcNow);
            }

            /// <summary>
            /// Clearing the owner's references lets a later waiting screen start fresh and stops
            /// late updates to a dead label.
            /// </summary>
            public void Closed(object s, FormClosedEventArgs e)
            {
                tick.Dispose();
                session.owner.waitDialog = null;
                session.owner.waitStatus = null;
            }
        }

        sealed class FeedbackForm
        {
            public string token;
            public bool guest;
            public string orderID;
            public Form owner;
        }

        public void ShowFeedback(string topic, string orderID, Form owner)
        {
            // An account whose token id is zero or below is treated as a guest, who has no account
            // to reply to.
            var guest = link.TokenID(link.State.Token) <= 0;
            var f = new FeedbackForm { token = link.State.Token, guest = guest, orderID = orderID, owner = owner };
            var d = new Dialog(this, "打开工单", 472);
            d.Add(new Icon("wrench", Palette.Blue, 12), d.pad, 22, 12);
            d.Add(new Label { Text = "打开工单", Font = Palette.Font(12f, FontStyle.Bold), Location = new Point(44, 17), Size = new Size(360, 20), ForeColor = Color.Black, BackColor = Color.Transparent });
            d.Add(new Label { Text = orderID == null
                    ? "附上这次连接的诊断输出，客服就能在你报障前知道线路、版本和连接方式。不包含账号令牌。"
                    : "这笔订单客服能看到。附上这次连接的诊断输出，有助查清问题；不包含账号令牌。",
                Location = new Point(44, 39), Size = new Size(424, 38), ForeColor = Palette.Ink2, BackColor = Color.Transparent });
            // Without it the text still reaches support.
            var attach = new CheckBox { Text = "附上诊断输出（推荐，不含账号）",
                Location = new Point(44, 80), Size = new Size(300, 24), Checked = true, ForeColor = Palette.Ink2, BackColor = Color.Transparent };
            d.Add(attach);
            var seg = new Segmented(new[] { "连不上", "线路或速度", "支付", "目的站" }, new[] {
                orderID != null ? "限速 / 异常流量" : "不支持的软件" });
            seg.Location = new Point(d.pad, 112);
            d.Add(seg);
            var field = new Card { Location = new Point(d.pad, 148) };
            d.Add(field, field.Height, 0);
            var box = new TextBox { Multiline = true, BorderStyle = BorderStyle.None, BackColor = Palette.Card, ForeColor = Palette.Ink, Font = Palette.Font(9f), Location = new Point(16, 14), Size = new Size(field.Width - 32, 98) };
            field.Controls.Add(box);
            box.GotFocus += (a, b) => { field.Border = Palette.Blue; field.Invalidate(); };
            box.LostFocus += (a, b) => { field.Border = Palette.Line2; field.Invalidate(); };
            var dropup = new DropUp(this, "没有自动弹出窗口时粘贴到这里\u2026", new List<byte[]>(), new SupportShotSource(true),
                "截图帮助客服更有效率地解决问题。包括你看到的任何问题，重现问题的步骤会更有价值。");
            dropup.AttachTo(field, new Padding(box.Left, box.Bottom + 6, 16, 12));

            var hint = new Label { Location = new Point(d.pad, 252), Size = new Size(424, 16), ForeColor = Palette.Ink3, BackColor = Color.Transparent };
            d.Add(hint);
            // The hint follows the selected kind and refits the dialog each time, because the text
            // length changes the layout.
            Action hints = () => {
                var k = SupportReport.Kinds[seg.Selected];
                hint.Text = k == "payment" ? (orderID != null ? "会附上这笔订单，客服核对后处理。" : "写上付款时间和金额，客服核对支付宝记录。")
                    : k == "other" ? "请写一下具体情况（必填）。" : "说说什么时候开始、用的哪条线路（选填）。";
                d.Fit(); };
            seg.SelectedIndexChanged += i => hints();
            // This first call fills the hint before the dialog is shown.
            hints();

            // For a guest the form also asks for the mailbox, because that is what the reply goes to.
            InputBox mailBox = null;
            if (guest)
            {
                d.Add(new Label { Text = "回复发到这个邮箱。客服在这里回复，看看垃圾邮件箱。", Location = new Point(d.pad, 281), Size = new Size(416, 16), ForeColor = Palette.Ink3, BackColor = Color.Transparent });
                mailBox = new InputBox { Location = new Point(d.pad, 297), Width = 416, MaxLength = 254 };
                d.AddField(mailBox);
                var wxLink = new Label { Text = "通过微信添加客服 →", AutoSize = true, Font = Palette.Font(8.5f),
                    ForeColor = Palette.Blue, Cursor = Cursors.Hand, BackColor = Color.Transparent };
                wxLink.Location = new Point(d.pad, 327);
                // The contact dialog opens only after this one has closed.
                wxLink.Click += (a, b) => { d.Close(); BeginInvoke(new Action(() => ShowWeixinContact("full"))); };
                d.Add(wxLink);
            }

            var send = new FlatButton("提交", FlatButton.Kind.Primary, 96);
            var cancel = new FlatButton("取消", FlatButton.Kind.Ghost, 96);
            d.AddButtons(new[] { cancel, send }, d.pad, 322, 416);
            d.AcceptButton = send; d.CancelButton = cancel;
            cancel.Click += (a, b) => d.Close();
            var strip = dropup.Strip;
            var shots = dropup.Shots;
            var shotsNote = dropup.Note;
            Func<int, int> px = v => (int)Math.Round(v * (d.Loaded ? Palette.Scale : 1f));
            Action render = dropup.Relayout;
            Action<string, bool> note = (text, bad) => { shotsNote.Text = text; shotsNote.ForeColor = bad ? Palette.RedText : Palette.Ink3; };
            Action<byte[]> addShot = dropup.Add;
            // Tab between the fields in reading order.
            d.WithTabOrder(box, dropup.AttachButton, dropup.Panel, cancel, send);
            send.Click += async (a, b) => {
                var kind = SupportReport.Kinds[seg.Selected];
                var text = box.Text.Trim();
                // The text is required only for the other kind and, for guests, for every kind;
                // account users may send other kinds empty.
                if (kind == "other" && text == "") { MessageBox.Show(d, "选「其他」时请写一下具体情况。", d.Text); box.Focus(); return; }
                var email = guest ? mailBox.Value.Trim() : "";
                // The guest mailbox is capped at 254 characters, the same limit as the input's
                // MaxLength, and must pass ValidEmail, because the reply is sent there.
                if (guest && (email.Length > 254 || !AccountPolicy.ValidEmail(email))) { MessageBox.Show(d, "请填一个能收信的邮箱，客服会回复到这里。", d.Text); mailBox.Focus(); return; }
                if (guest && text == "") { MessageBox.Show(d, "请写一下遇到了什么问题。", d.Text); box.Focus(); return; }
                send.Enabled = false; send.Busy = true; send.Text = "正在提交…";
                string diag = null;
                if (attach.Checked)
                {
                    // Only the last 12000 of the client log are read; a missing log becomes an
                    // empty string.
                    var clientLog = SupportBundle.ReadTail(link.Log.Path, 12000) ?? "";
                    // Service state is optional diagnostics: any failure leaves it null and the
                    // ticket is still sent.
                    string servicesState = null; try { servicesState = await Telemetry.Meta(link); } catch { }
                    diag = SupportReport.Diag(this.Diagnostics(await MoreDiagnostics()), clientLog, servicesState);
                }
                var ver = System.Reflection.Assembly.GetEntryAssembly();
                // Without an entry assembly the version is reported as 0.0.
                var v = ver != null ? ver.GetName().Version.ToString() : "0.0";
                try
                {
                    // One form, two senders: the buyer's account, or a guest with the contact they typed.
                    var r = guest
                        ? await link.Api(new { action = "support_guest", email, app = v, os = "windows", kind, text, diag }, false)
                        : await link.Api(new { action = "support", token = f.token, app = v, os = "windows", kind, text, diag,
                            orderID = kind == "payment" ? f.orderID : null }, false);
                    var who = guest ? email : (AccountPolicy.Text(link.Account, "email") ?? "你的账号邮箱");
                    object id;
                    r.TryGetValue("id", out id);
                    // A failed or missing screenshot must not fail the ticket that carries the text.
                    long ticket = 0; try { ticket = Convert.ToInt64(id, System.Globalization.CultureInfo.InvariantCulture); } catch { }
                    // The upload is skipped for a guest, when there are no screenshots, or when no
                    // ticket id came back; in each case the note about missing screenshots stays
                    // hidden.
                    var shotsAttached = guest || shots.Count == 0 || ticket <= 0 || await UploadSupportShots(shots, ticket, f.token);
                    // Only a real boolean true counts as merged; a missing or non-bool value does
                    // not.
                    bool merged = r.TryGetValue("merged", out var mergedV) && mergedV is bool && (bool)mergedV;
                    d.Close();
                    // A feedback thread lives on the account; a guest ticket has no thread.
                    var inAccount = !guest && SupportThreadsOn;
                    // An account without an email of its own is answered in its feedback threads only.
                    var reference = inAccount && string.IsNullOrEmpty(AccountPolicy.Text(link.Account, "email"));
                    var number = !reference
                        ? "已收到，工单号 #" + id + "。\r\n客服看到后会发邮件回复到 " + who + "，也看看垃圾邮件箱。" + (inAccount ? "回复也会出现在「账号 → 我的反馈」里，要补充情况在那里接着说。" : "要补充情况，再提交一次并写上这个工单号。")
                        : "已收到，工单号 #" + id + "。\r\n客服的回复会出现在「账号 → 我的反馈」里，要补充情况在那里接着说。";
                    // The confirmation is shown over the window that opened the form, because this
                    // dialog is already closed.
                    MessageBox.Show(f.owner ?? this, (merged ? SupportCopy.Merged(ticket) + "\r\n" : "")
                        + number
                        + (shotsAttached ? "" : "\r\n截图没能全部附上，工单已经收到，可以在「我的反馈」里补充说明。"),
                        "提交工单", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (ServerError er)
                {
                    send.Enabled = true; send.Text = "提交";
                    MessageBox.Show(d, SupportReport.Failure(er.Name, guest), d.Text);
                }
                catch
                {
                    send.Enabled = true; send.Text = "提交";
                    MessageBox.Show(d, SupportReport.Failure(null, false), d.Text);
                }
            };
            d.ShowDialog(f.owner ?? this);
        }
    }
}
