/*
 * Lets the user pick a plan and start paying, then backs the dialog that waits for that payment.
 * PlanSheet lays out one card per offered plan and preselects a default. It creates an order
 * through the owner window's link, checks the reply and closes its dialog. It then queues the
 * owner's waiting view with the order id, checkout URL, option and deadline. The waiting helpers
 * share one WaitSession holding the owner, order id and deadline. WaitControls checks the order,
 * copies the URL, redraws the countdown, and clears the owner's wait fields when the dialog
 * closes.
 */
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
            public Panel row;
            public List<PlanCard> cards;
            public PlanPickerState picker;
            public DialogHolder holder;
            public Action<PlanOption> select;
            public List<int> durations;
            public PlanOption chosen;
            public FlatButton pay;
            public Action payTitle;
            public List<CheckBox> extraBoxes;
            /// <summary>
            /// Clears the row and the card list first, so calling Build again, as PickDuration
            /// does, replaces the cards instead of adding to them. When picker.isVIP is set,
            /// non-SVIP cards are marked Current.
            /// </summary>
            public void Build()
            {
                row.Controls.Clear();
                cards.Clear();
                var offered = PlanPicker.Offered(picker.window.planOptions, picker.window.planDays, picker.plan, picker.trial, picker.tier);
                foreach (var option in offered)
                {
                    var card = new PlanCard(option) { TabStop = true, Current = picker.isVIP && !option.SVIP };
                    card.Line = PlanPicker.MonthlyLine(option, picker.window.planOptions);
                    card.Features = !option.SVIP
                        ? new[] { "共享住宅 IP", "多条共享住宅线路", "1 台电脑" }
                        : new[] { "专属住宅 IP", "手机也能用", "2 台电脑 + 2 部手机" };
                    // Each card's click hands its own option to the select callback.
                    card.Click += (a, b) => select(card.Option);
                    cards.Add(card);
                }
                // Scaling applies only once the dialog has loaded; before that sizes stay
                // unscaled.
                var z = holder.d.Loaded ? Palette.Scale : 1f;
                Func<int, int> px = v => (int)Math.Round(v * z);
                // Uses the tallest card's needed height plus 6, so all cards match; with no cards
                // offered the row height is 0.
                var height = cards.Count > 0 ? cards.Max(c => c.Needed()) + 6 : 0;
                var width = cards.Count == 2 ? 221 : 452;
                for (var k = 0; k < cards.Count; k++)
                {
                    // Positions are worked out unscaled and then scaled. With two cards at scale
                    // 2, the second card starts at px(231) = 462 and is px(221) = 442 wide.
                    cards[k].Bounds = new Rectangle(px(k * (width + 10)), 0, px(width), px(height));
                    row.Controls.Add(cards[k]);
                }
                // The scaled height replaces the unscaled one, and only the scaled value reaches
                // row.Height.
                height = px(height);
                row.Height = height;
                // The default is selected after the cards are in the row, so select can find the
                // matching card; if there is no default, nothing is selected.
                var preferred = PlanPicker.Default(offered, picker.plan, picker.trial, picker.upgrade, picker.tier, picker.prefer);
                if (preferred != null) select(preferred);
            }

            /// <summary>
            /// Stores the day count at index i in the window, saves it, and rebuilds the cards for
            /// the new duration.
            /// </summary>
            public void PickDuration(int i)
            {
                picker.window.planDays = durations[i];
                PlanMemory.Save(picker.window.planDays);
                Build();
            }

            /// <summary>
            /// Does nothing when no option is chosen. The button stays disabled while the request
            /// runs and is re-enabled only on failure, since success closes the dialog.
            /// </summary>
            public async void PayClick(object s, EventArgs e)
            {
                if (chosen == null) { return; }
                pay.Enabled = false;
                pay.Busy = true;
                pay.Text = "正在创建订单…";
                try
                {
                    Dictionary<string, object> r;
                    // Ticked boxes supply their Tag as an integer extra kind.
                    if (chosen.RenewExtras.Count > 0)
                    {
                        // Extras are on offer: send the plan plus the extra kinds that are ticked.
                        r = await picker.window.link.Api(
                            new { action = "create_order", token = picker.window.link.State.Token, plan = chosen.Id,
                                  extras = extraBoxes.Where(b => b.Checked).Select(b => (int)b.Tag).ToArray() }, false);
                    }
                    else
                    {
                        r = await picker.window.link.Api(
                            new { action = "create_order", token = picker.window.link.State.Token, plan = chosen.Id }, false);
                    }
                    var url = AccountPolicy.Text(r, "checkout_url");
                    object rawOrder;
                    // A bad checkout URL or a missing or non-dictionary order is raised as
                    // ServerError "checkout_unavailable", so it gets the general retry message
                    // below.
                    if (!AccountPolicy.CheckoutURL(url) || !r.TryGetValue("order", out rawOrder) || !(rawOrder is Dictionary<string, object>)) throw new ServerError("checkout_unavailable", null);
                    var order = (Dictionary<string, object>)rawOrder;
                    DateTimeOffset deadline;
                    // If expires_at is absent or unparsable, the deadline falls back to thirty
                    // minutes from now.
                    if (!AccountPolicy.Date(AccountPolicy.Text(order, "expires_at"), out deadline)) deadline = DateTimeOffset.UtcNow.AddMinutes(30);
                    // Takes a local copy of chosen so the queued lambda uses the option that was
                    // bought.
                    var buying = chosen;
                    holder.d.Close();
                    // BeginInvoke queues the waiting view to run after this handler, once the plan
                    // dialog has closed.
                    picker.window.BeginInvoke(new Action(() => picker.window.ShowWaiting(AccountPolicy.Text(order, "id"), url, buying, deadline)));
                }
                catch (ServerError er)
                {
                    pay.Enabled = true;
                    payTitle();
                    // Only the error name "payment_unavailable" gets its own message; every other
                    // server error shares the retry text.
                    MessageBox.Show(holder.d, er.Name == "payment_unavailable" ? "支付尚未开放，请点「提交工单」。" : "没有创建可支付的订单，请稍后再试。", holder.d.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch
                {
                    pay.Enabled = true;
                    payTitle();
                    MessageBox.Show(holder.d, "付款没有开始，请稍后再试。", holder.d.Text);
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

            /// <summary>
            /// The button is disabled during the check. After the await, the status label and
            /// button are tested for disposal because the dialog may have closed meanwhile. A null
            /// state leaves a hint on the status line.
            /// </summary>
            public async void PaidClick(object s, EventArgs e)
            {
                paid.Enabled = false;
                session.owner.waitStatus.Text = "正在向支付宝核实…";
                var state = await session.owner.CheckOrder(session.orderID, session.owner.link.State.Token);
                if (state == null && session.owner.waitStatus != null && !session.owner.waitStatus.IsDisposed)
                    session.owner.waitStatus.Text = "还没收到付款结果，付完一般 10 秒内到账。";
                if (!paid.IsDisposed) paid.Enabled = true;
            }

            public void CopyClick(object s, EventArgs e)
            {
                try
                {
                    // Any clipboard failure is caught and shown on the copy button instead of
                    // being thrown.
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
                // Skips the update once the label is disposed, so a late tick after close does not
                // touch it.
                if (!clock.IsDisposed) clock.Text = PayClock(session.deadline, DateTimeOffset.UtcNow);
            }

            /// <summary>
            /// Disposes the countdown timer and clears the owner's waitDialog and waitStatus
            /// fields, so they no longer point at the closed dialog.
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

    }
}
