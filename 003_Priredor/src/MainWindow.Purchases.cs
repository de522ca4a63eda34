/*
 * Lets the user buy traffic packs or change their dedicated IP, and refreshes the Claude usage
 * figures. The two purchase dialogs each fetch their options from the server, show one button per
 * option, and send every click through StartOrder. StartOrder creates the order, closes the dialog
 * and queues the waiting-for-payment view. RefreshClaudeUsage limits itself to one query every 180
 * seconds and redraws the Claude tab when the result arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Priredor {
  public sealed partial class MainWindow : Form {
    /// <summary>买流量包：拉取可买的流量包，每个包一个按钮，点了就创建订单。</summary>
    async void ShowPacks() {
      // Without a token the method returns silently and no dialog opens.
      if (link.State == null || String.IsNullOrEmpty(link.State.Token)) return;
      List<PlanOption> packs = null;
      string error = null;
      Cursor = Cursors.WaitCursor;
      try {
        packs = PlanPicker.Packs(await link.Api(new { cmd = "plans", token = link.State.Token }, false));
      } catch (ServerError ex) {
        // The error name is kept instead of shown at once, so the dialog still opens and explains
        // the failure.
        error = ex.Name;
      } catch {
        error = "request_failed";
      } finally {
        Cursor = Cursors.Default;
      }
      using (var d = new Dialog("买流量包", 440)) {
        d.Text_("买了马上到账，30 天内有效，可以叠加。先用套餐每月的流量，用完再用流量包。", 10f, Palette.Ink2, false, 10);
        var quota = AccountPolicy.Quota(link.Account);
        if (quota != null) d.Text_(quota.Text, 9.5f, Palette.Ink3, false, 14);
        if (error != null) d.Text_(PlanPicker.LoadError(error), 10f, Palette.Ink3, false, 8);
        else if (packs.Count == 0) d.Text_("开通 VIP 或 SVIP 后才能买流量包。", 10f, Palette.Ink3, false, 8);
        else {
          foreach (var option in packs) {
            var b = new FlatButton(option.Name + " · " + PlanPicker.Yuan(option.Cents), FlatButton.Kind.Outline) { Width = 392, Height = 46, BackColor = Palette.Surface };
            // Each foreach iteration has its own option variable, so each button orders the pack
            // it displays.
            b.Click += (s, e) => StartOrder(d, option, b);
            d.Add(b, 8);
          }
        }
        // Present runs inside the using block, so the dialog is disposed once Present returns.
        Present(d);
      }
    }

    /// <summary>换专属 IP：列出可换的国家，每个国家一个按钮，点了就创建订单。</summary>
    async void ShowChangeIP() {
      if (link.State == null || String.IsNullOrEmpty(link.State.Token)) return;
      ChangeIPOffer offer = null;
      string error = null;
      Cursor = Cursors.WaitCursor;
      try {
        offer = PlanPicker.ChangeIP(await link.Api(new { cmd = "change_ip", token = link.State.Token }, false));
        // A reply that cannot be parsed is treated as an error, which sends the dialog to the
        // error branch.
        if (offer == null) error = "invalid_reply";
      } catch (ServerError ex) {
        error = ex.Name;
      } catch {
        error = "request_failed";
      } finally {
        Cursor = Cursors.Default;
      }
      using (var d = new Dialog("换专属 IP", 440)) {
        if (offer != null) {
          // If no country matches the current code, the "your IP is now in" prefix is left out.
          var current = offer.Countries.FirstOrDefault(c => c.Code == offer.Current);
          d.Text_((current != null ? "你的专属 IP 现在在" + current.Name + "。" : "") + "可以同地区换一个新 IP，也可以换到别的国家，" + PlanPicker.Yuan(offer.Cents) + " 一次；旧 IP 收回，不再给任何人用。", 10f, Palette.Ink2, false, 10);
          d.Text_("换 IP 后 Claude 会看到新地址，建议在 Claude 里重新登录一次。", 9.5f, Palette.AmberText, false, 14);
          foreach (var country in offer.Countries) {
            var option = PlanPicker.ChangeIPOption(country, offer);
            // Countries that are not free still get a button, but it is disabled.
            var b = new FlatButton(PlanPicker.ChangeIPButton(country, offer), FlatButton.Kind.Outline) { Width = 392, Height = 46, BackColor = Palette.Surface, Enabled = country.Free };
            b.Click += (s, e) => StartOrder(d, option, b);
            d.Add(b, 8);
          }
          if (offer.Countries.Count == 0) d.Text_("现在没有可换的 IP，请点「提交工单」，客服会补货。", 10f, Palette.Ink3, false, 8);
        } else d.Text_(PlanPicker.ChangeIPError(error), 10f, Palette.Ink3, false, 8);
        Present(d);
      }
    }

    /// <summary>为选中的选项创建订单；成功后关掉对话框并转到等待付款，失败时按钮复原（售罄则改成「暂时没货」并禁用）。</summary>
    async void StartOrder(Dialog d, PlanOption option, FlatButton b) {
      // The original label is saved so the button can be restored if the order fails.
      b.Enabled = false;
      b.Busy = true;
      var label = b.Text;
      b.Text = "正在创建订单…";
      try {
        var reply = await link.Api(new { cmd = "create_order", token = link.State.Token, plan = option.Id }, false);
        var url = AccountPolicy.Text(reply, "checkout_url");
        object value;
        // A bad checkout URL or a missing order object becomes a ServerError, so it is handled by
        // the server-error branch below.
        if (!AccountPolicy.CheckoutURL(url) || !reply.TryGetValue("order", out value) || !(value is Dictionary<string, object>)) throw new ServerError("checkout_unavailable", null);
        var order = (Dictionary<string, object>)value;
        DateTimeOffset deadline;
        // If expires_at is missing or unparseable, payment gets a 30-minute deadline from now.
        if (!AccountPolicy.Date(AccountPolicy.Text(order, "expires_at"), out deadline)) deadline = DateTimeOffset.UtcNow.AddMinutes(30);
        d.Close();
        // BeginInvoke posts ShowWaiting to the message queue, so it runs after the closing dialog
        // has finished its current handling.
        BeginInvoke((Action)(() => ShowWaiting(AccountPolicy.Text(order, "id"), url, option, deadline)));
      } catch (ServerError ex) {
        b.Busy = false;
        // On sold_out the price text in the label is replaced and the button stays disabled. Any
        // other error re-enables it with its old label.
        b.Text = ex.Name == "sold_out" ? label.Replace(PlanPicker.Yuan(option.Cents), "暂时没货") : label;
        b.Enabled = ex.Name != "sold_out";
        MessageBox.Show(d, PlanPicker.PayStartError(ex.Name), d.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
      } catch {
        b.Busy = false;
        b.Enabled = true;
        b.Text = label;
        MessageBox.Show(d, PlanPicker.PayStartError("request_failed"), d.Text);
      }
    }

    /// <summary>刷新 Claude 用量：忙时清空；否则最多每 180 秒问一次，结果回来后重画 Claude 页。</summary>
    async void RefreshClaudeUsage() {
      // While Claude is busy, the cached usage is cleared and the timestamp reset, so the first
      // call after that queries at once.
      if (claudeBusy) {
        claudeUsage = null;
        claudeUsageAsked = DateTime.MinValue;
        return;
      }
      // For example, a query made 100 seconds ago blocks this call, while one made 200 seconds ago
      // allows it.
      if (link.Session == null || claudeUsageAsking || (DateTime.UtcNow - claudeUsageAsked).TotalSeconds < 180) return;
      claudeUsageAsking = true;
      // The time is recorded before awaiting, so failed queries also count toward the 180-second
      // limit.
      claudeUsageAsked = DateTime.UtcNow;
      HelperResult result = null;
      try {
        result = await link.ClaudeUsage();
      } finally {
        claudeUsageAsking = false;
      }
      // Claude may have become busy during the await, so the result is dropped in that case.
      if (claudeBusy || result == null) return;
      if (result.OK) claudeUsage = ClaudeUsageShown.Parse(result.Data, DateTime.UtcNow, TimeZoneInfo.Local);
      else if (result.Error == "claude_not_installed" || result.Error == "claude_signed_out" || result.Error == "claude_changed") claudeUsage = null;
      if (Tab == MainTab.Claude) RenderClaude();
    }
  }
}
