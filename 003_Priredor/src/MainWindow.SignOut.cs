/*
 * Runs the main window's account actions: signing out, resetting the mobile subscription, listing
 * orders and resetting the password, all through the shared `link` object. Sign-out runs in two
 * phases. First, after the user confirms, any live or pending connection is torn down. Second, it
 * waits until `link` is no longer busy and re-queries status. Stored sign-in is cleared only when
 * that status shows no session. The other actions call `link` and show their results in `Dialog`
 * windows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Priredor
{
    /// <summary>蜂速客户端的主窗口。</summary>
    public sealed partial class MainWindow : Form
    {
        private async System.Threading.Tasks.Task SignOut()
        {
            // Nothing is signed in, so there is nothing to sign out of.
            if (link.State == null) { return; }
            link.EndConnectRetry(true);
            if (link.Session != null || link.Connecting || link.Reconnecting)
            {
                if (MessageBox.Show(this, "退出登录会先断开蜂速的连接并恢复网络。\n\n确定退出吗？",
                                    "退出登录", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }
                // A false result from CloseClaudeFirst cancels the whole sign-out.
                if (!await CloseClaudeFirst("退出登录会断开连接")) { return; }
                heartbeat.Stop();
                retry.Stop();
                link.Summary = "正在断开并恢复网络…";
                Render();
                try
                {
                    // Errors from the disconnect and from the status query are swallowed on
                    // purpose. The outcome is decided only by `link.Session` afterwards.
                    await QuitDisconnect();
                    // 确认已经断开还是隧道还在，不用本地判断。
                    try { await link.Status(); } catch { }
                }
                catch { }
                // A session that survived the disconnect means the sign-out is aborted.
                // KeepRenewing is called again because heartbeat and retry were stopped just
                // above.
                if (link.Session != null)
                {
                    KeepRenewing();
                    Render();
                    MessageBox.Show(this, "没能断开连接。请先在连接页断开，或重启蜂速后再退出登录。", "退出登录");
                    return;
                }
            }
            // disconnect 会让服务器失效，但响应可能在登录态被清掉后才回来。
            // 这里多看几轮：若仍在线，取消退出，绝不能把它当成离线丢掉登录态。
            for (int i = 0; i < 200 && link.Busy; i++) { await System.Threading.Tasks.Task.Delay(100); }
            // The loop above waits at most 200 × 100 ms, about 20 seconds, for `link.Busy` to
            // clear.
            if (link.Busy) { /* 状态仍不确定：宁可留在登录页由用户重试，也不丢登录态 */ return; }
            try
            {
                // Status is refreshed even when no connection was seen earlier, so the Session
                // check below reflects the latest reply.
                await link.Status();
                if (link.Session != null)
                {
                    MessageBox.Show(this, "蜂速的连接还在，请先断开后再退出登录。", "退出登录");
                    return;
                }
                string account = AccountPolicy.Text(link.Account, "email");
                // An account object with no email field matches the retired account type described
                // in the prompt. Only that case asks for an extra confirmation.
                if (link.Account != null && string.IsNullOrEmpty(account))
                {
                    if (MessageBox.Show(this, "这台电脑上登录的是旧的激活码账号，已经停用。\n\n退出后，用客服给你的邮箱和密码重新登录即可。要退出吗？",
                                        "退出登录", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes) { return; }
                }
                // Reached only after the status showed no session. An exception anywhere in this
                // block keeps the sign-in and shows the retry message instead.
                ForgetSignIn(account, "");
                link.Summary = "已退出账号";
                Render();
            }
            catch { MessageBox.Show(this, "退出未完成，请先断开连接并恢复网络后重试。", "退出登录"); }
        }

        private async System.Threading.Tasks.Task ResetSubscription()
        {
            // Without mobile subscription data there is nothing to reset.
            if (link.Mobile == null) { return; }
            if (MessageBox.Show(this, "旧的二维码和手机里导入的节点会立即失效，需要用新二维码重新导入。",
                                "重置手机订阅？", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) { return; }
            await link.LoadMobile(true, true);
            Render();
        }
        private async void ShowOrders()
        {
            // Orders need a session token, so without one the dialog is never opened.
            if (link.State == null || string.IsNullOrEmpty(link.State.Token)) { return; }
            Dictionary<string, object> data = null;
            try
            {
                Cursor = Cursors.WaitCursor;
                // A failed call leaves `data` null. This lets the dialog tell "could not read"
                // apart from "no orders".
                try { data = await link.Api(new { action = "orders", token = link.State.Token }, false); }
                catch { }
            }
            finally { Cursor = Cursors.Default; }
            using (Dialog d = new Dialog("我的订单", 440))
            {
                List<Dictionary<string, object>> orders = Items(data, "orders");
                if (data == null) { d.Text_("订单暂时无法读取，请稍后再试。", 9f, Palette.Ink3); }
                else if (orders.Count == 0) { d.Text_("暂无订单。", 9f, Palette.Ink3); }
                // Only the first 8 orders are listed.
                foreach (Dictionary<string, object> o in orders.Take(8))
                {
                    int days = 0;
                    object d0;
                    // A missing or non-numeric `duration_days` leaves `days` at 0 for
                    // OrderProduct.
                    try { if (o.TryGetValue("duration_days", out d0)) days = Convert.ToInt32(d0); }
                    catch { }
                    // An order without an id falls back to the generic label.
                    d.Row((AccountPolicy.Text(o, "id") ?? "订单") + "  " + AccountPolicy.OrderProduct(AccountPolicy.Text(o, "plan_id"), days) +
                          "  " + Money(o), AccountPolicy.OrderStatus(AccountPolicy.Text(o, "status")));
                }
                Present(d);
            }
        }


        private void ShowPasswordReset()
        {
            string mail = AccountPolicy.Text(link.Account, "email");
            using (Dialog d = new Dialog("重置密码", 420))
            {
                d.Text_("验证码会发到 " + mail + "。", 10f, Palette.Ink2);
                d.Gap(4);
                d.Text_("验证码是发到你邮箱里的那串字符，密码是你自己想换成的新密码——两个是不同的东西。", 8f, Palette.Ink3);
                FlatButton send = d.Button("发送验证码");
                d.Gap(4);
                TextBox code = d.Text_("验证码", "");
                TextBox password = d.Text_("新密码（至少8位）", "");
                password.UseSystemPasswordChar = true;
                Label note = d.Text_("", 9f, Palette.RedBanner);
                note.AutoEllipsis = false;
                note.AutoSize = true;
                // A zero height with a width of 352 lets the note wrap onto as many lines as
                // needed. Each later `d.Fit()` resizes the dialog to match.
                note.MaximumSize = new Size(352, 0);
                note.Visible = false;
                d.Trim(8);
                FlatButton submit = d.Button("修改并登录");
                send.Click += async (a, b) =>
                {
                    send.Enabled = false;
                    note.Text = "正在发送…";
                    note.Visible = true;
                    d.Fit();
                    // On failure the note shows `link.Detail` as the reason.
                    bool ok = await link.ForgotPassword(mail);
                    if (ok) { note.Text = "验证码已经发出，请查收邮件。"; } else { note.Text = link.Detail; }
                    if (!d.IsDisposed) { d.Fit(); }
                    // The send button stays disabled for 60 seconds after each attempt. It is
                    // re-enabled only if the dialog is still open, since the handler can outlive
                    // it.
                    await System.Threading.Tasks.Task.Delay(60000);
                    if (!d.IsDisposed) { send.Enabled = true; }
                };
                submit.Click += async (a, b) =>
                {
                    submit.Enabled = false;
                    note.Text = "正在修改…";
                    note.Visible = true;
                    d.Fit();
                    try
                    {
                        // Code and password are sent exactly as typed. Any check such as the
                        // 8-character minimum happens in ResetPassword or on the server.
                        bool ok = await link.ResetPassword(mail, code.Text, password.Text);
                        if (ok)
                        {
                            // The dialog is closed before the confirmation box so that the box
                            // appears over the main window.
                            d.Close();
                            MessageBox.Show(this, "下次登录请用新密码。", "密码已修改");
                        }
                        else { note.Text = link.Detail; }
                    }
                    finally
                    {
                        password.Clear();
                        submit.Enabled = true;
                        if (!d.IsDisposed) { d.Fit(); }
                    }
                };
                d.FormClosed += (a, b) => password.Clear();
                d.ShowDialog(this);
            }
        }

    }
}
