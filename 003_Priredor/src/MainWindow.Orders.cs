/*
 * Keeps up to three feedback screenshots as byte arrays and rebuilds a thumbnail strip after every
 * change; the file picker, Ctrl+V paste and drag-and-drop all pass images through AddShot. It also
 * sells extra dedicated-IP plans: ShowExtras fetches the options, and clicking one creates an
 * order and hands its id, checkout URL and deadline to ShowWaiting. FollowOrder then polls
 * CheckOrder while waitOrder and the session token stay unchanged. CheckOrder reloads account
 * state when the order is paid, and updates the waiting label when it is refunded, expired, closed
 * or failed.
 */
namespace Priredor
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    public sealed partial class MainWindow : Form
    {
        // The open feedback form's screenshots (ShowFeedback): the thumbnails, the pictures and
        // the note under them.
        FlowLayoutPanel strip;
        /// <summary>
        /// Encoded image bytes, in the same order as the thumbnails; AddShot caps the count at 3.
        /// </summary>
        List<byte[]> shots = new List<byte[]>();
        /// <summary>
        /// Shows a message under the strip; callers pass true for rejections and false for the
        /// normal hint.
        /// </summary>
        Action<string, bool> note;
        int px(int logical) { return S(logical); }

        void RefreshShots()
        {
            // Every old cell is removed and disposed before rebuilding. ToList copies the
            // collection so removing controls does not disturb the loop.
            foreach (var c in strip.Controls.Cast<Control>().ToList()) { strip.Controls.Remove(c); c.Dispose(); }
            for (var i = 0; i < shots.Count; i++)
            {
                // Each delete button captures its own index. The strip is rebuilt after every
                // removal, so indexes always match shots again.
                var which = i;
                var cell = new Panel { Size = new Size(px(60), px(58)), BackColor = Palette.Field, Margin = new Padding(0, 0, px(6), 0) };
                var pic = new PictureBox { Bounds = new Rectangle(0, 0, px(58), px(38)), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Palette.Surface };
                // The decoded image is copied into a new Bitmap so the stream and source image can
                // be disposed. Bytes that cannot be decoded leave a blank picture instead of
                // stopping the rebuild.
                try { using (var ms = new MemoryStream(shots[i])) using (var img = Image.FromStream(ms)) pic.Image = new Bitmap(img); } catch { }
                var off = new FlatButton("删掉", FlatButton.Kind.Link) { Bounds = new Rectangle(0, px(38), px(58), px(20)), BackColor = Palette.Field, FontSize = 8.5f };
                off.Click += delegate { if (which < shots.Count) { shots.RemoveAt(which); note("可以附截图：直接粘贴，或把图片拖到这里（最多 3 张）", false); RefreshShots(); } };
                cell.Controls.AddRange(new Control[] { pic, off });
                strip.Controls.Add(cell);
            }
        }

        void AddShot(byte[] small)
        {
            // The limit is checked before null, so a fourth item is refused for the limit even
            // when it is also unreadable.
            if (shots.Count >= 3) { note("最多附 3 张截图。", true); return; }
            if (small == null) { note("这不是图片，或者图片读不出来。", true); return; }
            shots.Add(small);
            note("可以附截图：直接粘贴，或把图片拖到这里（最多 3 张）", false);
            RefreshShots();
        }

        void ShotByPicker(object o, EventArgs e)
        {
            // Files go through AddShot one at a time. With one shot already attached, picking five
            // files adds two and then reports the limit for the other three.
            using (var d = new OpenFileDialog { Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif", Multiselect = true })
                if (d.ShowDialog(this) == DialogResult.OK) foreach (var f in d.FileNames) AddShot(SupportImageFile(f));
        }

        void ShotPasted(object o, KeyEventArgs e)
        {
            if (!e.Control || e.KeyCode != Keys.V) return;
            IDataObject data = null;
            // If the clipboard cannot be read, data stays null.
            try { data = Clipboard.GetDataObject(); } catch { }
            if (!SupportImageThere(data)) return;
            // The key press is swallowed only when an image was found, so pasting text still
            // reaches the focused control.
            e.SuppressKeyPress = true; e.Handled = true;
            AddShot(SupportImageData(data));
        }

        void ShotDropped(object o, DragEventArgs e)
        {
            if (SupportImageThere(e.Data)) AddShot(SupportImageData(e.Data));
        }

        async void ShowExtras()
        {
            if (link.State == null || string.IsNullOrEmpty(link.State.Token)) return;
            List<PlanOption> options = null; string readError = null;
            Cursor = Cursors.WaitCursor;
            try
            {
                var reply = await link.Api(new { action = "plans", token = link.State.Token }, false);
                options = PlanPicker.Extras(reply);
            }
            catch (ServerError e) { readError = e.Name; }
            catch { readError = "request_failed"; }
            finally { Cursor = Cursors.Default; }
            // Remaining seconds are clamped at zero. The day count shown is that value divided by
            // 86400, with a minimum of 1: 200000 s shows 2 days, and 3600 s shows 1.
            long remaining = Math.Max(0, AccountPolicy.Remaining(link.Account, DateTimeOffset.UtcNow));
            using (var d = new Dialog("加购专属 IP", 440))
            {
                d.Text_("再买一个只有你在用的住宅 IP，给 Claude 账号管理里的另一个号单独用，两个号不会被看到来自同一个 IP。", 10, Palette.Ink2); d.Text_("¥99 / 月，按账号剩下的 " + Math.Max(1L, remaining / 86400L) + " 天计价；到期日跟账号一样，续费时一起续。", 9.5f, Palette.Ink3, after: 14);
                // An error takes priority; options is read only on the branches where the fetch
                // did not throw.
                if (readError != null) d.Text_(readError == "payment_unavailable" ? "支付尚未开放，请点「提交工单」。" : "暂时读取不到，请稍后再试。", 10, Palette.Ink3, after: 8);
                else if (options.Count == 0) d.Text_("现在没有空闲的专属 IP，请点「提交工单」，客服会补货。", 10, Palette.Ink3, after: 8);
                else foreach (var o in options)
                {
                    var option = o;
                    var b = new FlatButton(option.Name.Replace("加购专属家宽 · ", "") + " · " + PlanPicker.Yuan(option.Cents), FlatButton.Kind.Outline) { Width = 392, Height = 46, BackColor = Palette.Surface };
                    b.Click += async delegate
                    {
                        // The button stays disabled while the request runs, so repeated clicks
                        // cannot create several orders.
                        b.Enabled = false; b.Busy = true; string old = b.Text; b.Text = "正在创建订单…";
                        try
                        {
                            var order = await link.Api(new { action = "create_order", token = link.State.Token, plan = option.Id }, false);
                            var url = AccountPolicy.Text(order, "checkout_url");
                            // A bad checkout URL or a missing order object becomes
                            // ServerError("checkout_unavailable") and is handled by the
                            // ServerError catch below.
                            if (!AccountPolicy.CheckoutURL(url) || !order.TryGetValue("order", out var ordered) || !(ordered is Dictionary<string, object>)) throw new ServerError("checkout_unavailable");
                            var record = (Dictionary<string, object>)ordered;
                            // If expires_at is missing or unparsable, the deadline defaults to 30
                            // minutes from now.
                            if (!AccountPolicy.Date(AccountPolicy.Text(record, "expires_at"), out var deadline)) deadline = DateTimeOffset.UtcNow.AddMinutes(30);
                            d.Close();
                            // ShowWaiting is posted to run after this handler returns, not from
                            // inside the dialog that is closing.
                            BeginInvoke((Action)delegate { ShowWaiting(AccountPolicy.Text(record, "id"), url, option, deadline); });
                        }
                        catch (ServerError ex) { b.Enabled = true; b.Text = old; MessageBox.Show(d, ex.Name == "payment_unavailable" ? "支付尚未开放，请点「提交工单」。" : "这个国家刚刚卖完了，请换一个或稍后再试。", d.Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
                        catch { b.Enabled = true; b.Text = old; MessageBox.Show(d, "付款没有开始，请稍后再试。", d.Text); }
                    };
                    d.Add(b, 8);
                }
                Present(d);
            }
        }

        async Task FollowOrder(string id, string token)
        {
            // Polls every 4 seconds until ten minutes after waitDeadline. A 30-minute deadline
            // allows about 40 minutes of polling.
            while (DateTimeOffset.UtcNow < waitDeadline.AddMinutes(10))
            {
                await Task.Delay(4000);
                // Stops on logout, on a token change, or when another order has replaced the one
                // being waited on.
                if (link.State == null || link.State.Token != token || waitOrder != id) break;
                var status = await CheckOrder(id, token); if (status != null) break;
            }
        }

        async Task<string> CheckOrder(string id, string token)
        {
            string status;
            try
            {
                // Any request failure returns null, which the poller treats as still pending.
                var result = await link.Api(new { action = "order", token, id }, false);
                if (!result.TryGetValue("order", out var value)) return null;
                status = AccountPolicy.Text(value as Dictionary<string, object>, "status");
            }
            catch { return null; }
            // A check for an order that is no longer awaited reports its status but changes no UI.
            if (waitOrder != id) return status;
            if (status == "paid" || status == "paid_pending")
            {
                // Clearing waitOrder first makes later checks for the same id take the early
                // return above, so the payment is handled once.
                waitOrder = null;
                await link.Refresh(false);
                await link.LoadLines(true);
                link.Mobile = null; planOptions = new List<PlanOption>(); Render();
                if (waitDialog != null && !waitDialog.IsDisposed) waitDialog.Close();
                // The plan is copied before posting, so the success dialog shows this order's
                // plan. The bool tells paid apart from paid_pending.
                var option = waitOption;
                BeginInvoke((Action)delegate { ShowSuccess(status == "paid", option); });
                return status;
            }
            if (status == "refund_due" || status == "refunded") { if (waitStatus != null && !waitStatus.IsDisposed) { waitStatus.Text = "付款成功，但没换成，钱会原路退回。"; waitStatus.ForeColor = Palette.RedBanner; waitStatus.BackColor = Palette.RedBg; } return status; }
            if (status == "expired" || status == "closed" || status == "failed") { if (waitStatus != null && !waitStatus.IsDisposed) { waitStatus.Text = status == "expired" ? "订单已过期，没有扣款。" : "订单没有完成，没有扣款。"; waitStatus.ForeColor = Palette.RedBanner; waitStatus.BackColor = Palette.RedBg; } return status; }
            // Any other status counts as still pending, so FollowOrder keeps polling.
            return null;
        }
    }
}
