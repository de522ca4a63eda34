/*
 * Handles web sign-in tickets and several home-screen click handlers on the main window.
 * RedeemWebTicket brings the window forward and waits for the link to go idle. It then peeks at
 * the ticket, asks the user to confirm, and runs the disconnect steps that TicketFlow returns.
 * Finally it redeems the ticket and sends the reply to the login form, a success screen or an
 * error message. The key and next-action handlers share keyPending, so a click while a connect or
 * disconnect is pending does nothing.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor {
  public sealed partial class MainWindow : Form {
    // 网页登录链接：先确认，必要时先断开，再兑换登录票据。
    async Task RedeemWebTicket(string ticket) {
      if (!Visible || WindowState == FormWindowState.Minimized) {
        Show();
        WindowState = FormWindowState.Normal;
      }
      Activate();
      // Polls every 100 ms, at most 100 times, so it waits about ten seconds for the link to be
      // free before giving up.
      for (int i = 0; i < 100 && (link.Busy || link.FxisvWaiting); i++) await Task.Delay(100);
      if (link.Busy || link.FxisvWaiting) {
        LinkMessage("云梭正在忙，请稍后回到网页再点一次。", true);
        return;
      }
      // Captured before peeking; the same value later picks the question wording, whether the
      // login message shows, and the auth-unreachable branch.
      bool signedIn = link.State != null && !string.IsNullOrEmpty(link.State.Token);
      TicketPeek peek;
      try {
        peek = await link.PeekTicket(ticket);
      } catch (ServerError ex) {
        link.Log.Append("link", "peek failed " + ex.Name);
        LinkMessage(TicketFlow.ErrorText(ex.Name), true);
        return;
      } catch (Exception ex) {
        link.Log.Append("link", "peek failed " + ex.GetType().Name);
        LinkMessage(TicketFlow.ErrorText("service_unavailable"), true);
        return;
      }
      // Already signed in to the account the ticket belongs to, so there is nothing to redeem.
      if (signedIn && peek.SameAccount) {
        Tab = MainTab.Connect;
        link.Summary = "";
        link.Detail = "已经登录了这个账号。";
        Render();
        return;
      }
      bool mustDisconnect = TicketFlow.MustDisconnect(link.Session != null, link.Connecting, link.Reconnecting);
      // The result holds the dialog title, the body text and the confirm-button label, in that
      // order.
      string[] question = TicketFlow.Question(signedIn, mustDisconnect, peek.MaskedEmail, peek.From,
          signedIn ? TicketFlow.MaskEmail(AccountPolicy.Text(link.Account, "email")) : "");
      bool confirmed;
      using (Dialog dialog = new Dialog(question[0], 440)) {
        dialog.Text_(question[1], 9.5f, Palette.Ink2, false, 12);
        dialog.Answers("取消", question[2], 90);
        // When PreviewDialog is set, the dialog is handed to it and the method returns without
        // showing the dialog or redeeming.
        if (PreviewDialog != null) {
          PreviewDialog.Invoke(dialog);
          return;
        }
        // ticketDialog is set only while the dialog is modal, and finally clears it even if
        // ShowDialog throws.
        ticketDialog = dialog;
        try {
          confirmed = dialog.ShowDialog(this) == DialogResult.OK;
        } finally {
          ticketDialog = null;
        }
      }
      // A non-null ticketNext also stops this redemption, even after the user confirms.
      if (!confirmed || ticketNext != null) {
        link.Log.Append("link", "sign-in link not confirmed");
        return;
      }
      // Steps run in the order BeforeRedeem returns them; close_claude and disconnect end the
      // method when they cannot finish, so the ticket is not redeemed.
      foreach (string step in TicketFlow.BeforeRedeem(link.Session != null, link.Connecting, link.Reconnecting)) {
        switch (step) {
          case "close_claude":
            if (!await CloseClaudeFirst("即将断开连接")) return;
            heartbeat.Stop();
            retry.Stop();
            link.Summary = "正在断开并恢复网络…";
            Render();
            break;
          case "cancel_connect":
            await link.Cancel();
            break;
          case "stop_reconnect":
            link.DisconnectRequested = true;
            link.Nudge();
            break;
          case "disconnect":
            try {
              await QuitDisconnect();
              await link.Status();
            } catch {}
            // Waits up to about ten seconds for reconnection to stop, then refreshes status once
            // more before checking.
            for (int i = 0; i < 100 && link.Reconnecting; i++) await Task.Delay(100);
            try { await link.Status(); } catch {}
            if (link.Session != null || link.Connecting || link.Reconnecting) {
              // Still connected, so renewal resumes and the user is told to disconnect from the
              // home page first.
              KeepRenewing();
              link.Summary = "";
              link.Detail = "没能断开连接，请先在首页断开，再回到网页点一次。";
              Render();
              return;
            }
            link.Summary = "";
            Render();
            break;
        }
      }
      // Waits again up to about ten seconds, but redeems even if the link is still busy.
      for (int i = 0; i < 100 && link.Busy; i++) await Task.Delay(100);
      if (!signedIn) LoginMessage("正在登录…", false);
      TicketReply reply = await link.RedeemTicket(ticket);
      if (reply.Status == "password_required") {
        // Checks the token again here, not signedIn, since redemption may have changed it; with a
        // token, account keys are kept before the sign-in is forgotten.
        if (link.State != null && !string.IsNullOrEmpty(link.State.Token)) {
          link.KeepAccountKeys();
          ForgetSignIn(reply.Email, "");
        } else {
          SetLoginMode("login");
          loginEmail.Value = reply.Email;
        }
        Tab = MainTab.Connect;
        link.Summary = "";
        link.Detail = "";
        loginPassword.Clear();
        LoginMessage("这个邮箱已经有云梭账号了，请输入密码登录。没设过密码的（比如之前用网页一键登录注册的），点「忘记密码？」用邮箱收验证码设一个就行。", false);
        Render();
        try { loginPassword.Box.Focus(); } catch {}
        return;
      }
      if (reply.Status == "done") {
        loginPassword.Clear();
        loginConfirm.Clear();
        SetLoginMode("login");
        Tab = MainTab.Connect;
        link.Summary = reply.Registered ? "注册成功" : "登录成功";
        link.Detail = "";
        // Rules and lines load before Render so the home screen shows the new account.
        await link.LoadRules();
        await link.LoadLines(true);
        Render();
        ShowWelcomeOnce();
        return;
      }
      // When not signed in and auth is unreachable, the error goes into Detail and
      // ExplainLoginFailure replaces the plain message.
      if (link.AuthUnreachable && !signedIn) {
        link.Detail = TicketFlow.ErrorText(reply.Error);
        await ExplainLoginFailure();
        return;
      }
      LinkMessage(TicketFlow.ErrorText(reply.Error), true);
    }

    // 取消正在进行的连接；若只是在等重试，停掉重试即可。
    async void CancelConnectClick(object s, EventArgs e) {
      // True means only a retry was waiting, so link.Cancel is skipped.
      if (link.StopConnectRetry()) { Render(); return; }
      await link.Cancel();
      Render();
    }

    // 通知里的「下一步」。
    async void RunNextAction(NextAction a) {
      switch (a) {
        case NextAction.Report:
          CheckBeforeFeedback(null, null, null);
          return;
        case NextAction.Renew:
          ShowPlans(false, null);
          return;
        case NextAction.Open:
          OpenBanner();
          return;
        case NextAction.SwitchLine:
          await SwitchToRoomiest();
          return;
      }
      // Only the remaining actions reach here; keyPending is set before the await and cleared in
      // finally, so repeated triggers are ignored.
      if (link.Connecting || keyPending != null) return;
      keyPending = link.Session != null ? "disconnect" : "connect";
      Render();
      try {
        await ConnectOrDisconnectAsync(true);
      } finally {
        keyPending = null;
        Render();
      }
    }

    // 首页大键。
    async void KeyClick(object s, EventArgs e) {
      // A click while a retry is waiting only stops the retry.
      if (link.StopConnectRetry()) { Render(); return; }
      if (link.Connecting || keyPending != null) return;
      keyPending = link.Session != null ? "disconnect" : "connect";
      Render();
      try {
        await ConnectOrDisconnectAsync(true);
      } finally {
        keyPending = null;
        Render();
      }
    }

    // 打开线路选择：到期就测延迟，列表超过一分钟就刷新。
    async void OpenLinePicker(object s, EventArgs e) {
      lineCountry = null;
      linesExpanded = false;
      picking = true;
      lineNote = null;
      Render();
      linesPage.Focus();
      // Each step re-renders only when it reports that something changed; lines reload once
      // LinesAge reaches 60.
      if (await link.MeasureLatencyIfDue()) Render();
      if (link.LinesAge >= 60d && await link.LoadLines(false)) Render();
    }

    async void DirectStripYesClick(object s, EventArgs e) {
      await DirectAccept();
    }
  }
}
