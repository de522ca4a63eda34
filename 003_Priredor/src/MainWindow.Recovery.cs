using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor {

// The main window.
public sealed partial class MainWindow : Form {
    private async Task Renew() {
        if (link.Reconnecting || link.Asleep) return;
        // A burst of sign-ins can make several renewals due at once. Wait our
        // turn rather than ask together.
        if (link.Busy) { retry.Interval = 5000; retry.Start(); return; }
        // A renewal to be tried again soon schedules it from link.RetryIn seconds, floored at one
        // second. For example, 0.4 s gives 1000 ms and 12.5 s gives 12500 ms.
        if (await link.RenewalJob()) { retry.Interval = Math.Max(1000, (int) (link.RetryIn * 1000)); retry.Start(); }
        else if (link.Phase != UIPhase.Connected) {
            // The renewal failed while not connected: stop the heartbeat and
            // reconnect the session, restarting the heartbeat if that works.
            heartbeat.Stop();
            if (link.Session != null) {
                Render();
                if (await link.Reconnect()) heartbeat.Start();
            }
            Render();
        }
    }

    // The network just changed. Renew the address and reconnect, then check
    // the direct path again once things have had a moment to settle.
    private async Task WhenTheNetworkChanges(bool up) {
        link.Log.Append("network", up ? "changed" : "unavailable");
        if (link.Session == null || quitting) return;
        // No network: show that we are waiting for it and stop.
        if (!up) { link.ShowWaitingForNetwork(); return; }
        link.WaitingForNetwork = false;
        Render();
        await link.ResetApi();
        // A recovery is already running the same work. Firing a second one over
        // it would renew the IP twice at once.
        if (link.Reconnecting || link.Asleep) link.Nudge();
        else if (!recovery.Request(RecoveryTrigger.Network, DateTime.UtcNow)) {
            link.Log.Append("recover", "network change joins the "
                + (recovery.Running == null ? "last" : recovery.Running.Value.ToString().ToLowerInvariant())
                + " recovery");
            link.Nudge();
        } else {
            bool accepted = false;
            // Finish must run even when Renew throws, or the recovery would stay
            // marked as running and every later request would only nudge it.
            try { await Renew(); accepted = true; } finally { recovery.Finish(DateTime.UtcNow, accepted); }
        }
        // The new address and the tunnel both take a moment.
        await Task.Delay(4000);
        await DirectRecheck();
    }

    // The computer came back from sleep. Wait for the network, then renew the
    // address and reconnect.
    private async Task WhenTheComputerWakes(string source, DateTime? sleptFrom = null) {
        DateTime now = DateTime.UtcNow;
        // A wake reported twice, for example by two sources, is handled only once. Link.Woke
        // records it before the session check, so waking while signed out still counts.
        if (!WakeClock.IsNew(link.Asleep, link.WokeAt, now)) return;
        link.Woke(now, sleptFrom);
        link.Log.Append("wake", "from " + source);
        if (link.Session == null || quitting) return;
        // Only one recovery runs at a time; a second request nudges the
        // running one instead.
        if (!recovery.Request(RecoveryTrigger.Wake, now)) { link.Nudge(); KeepRenewing(); return; }
        bool accepted = false;
        try {
            // This return still passes through the finally block below. The recovery is finished
            // with accepted left false.
            if (link.Reconnecting) { link.Nudge(); return; }
            if (!link.Online.Invoke()) link.ShowWaitingForNetwork();
            if (!await link.WaitForNetwork(30)) {
                link.Log.Append("wake", "network not back after " + 30 + " s: waiting for it");
                link.ShowWaitingForNetwork();
                return;
            }
            await link.ResetApi();
            // Accepted is set before the renewal, so a wake that got its network back counts as
            // accepted even if renewing fails. A wake that gave up waiting does not count.
            accepted = true;
            await Renew();
        } finally {
            recovery.Finish(DateTime.UtcNow, accepted);
            // This runs on every exit path after the recovery was granted, including the early
            // returns for a reconnect in progress or a missing network, so renewal always resumes.
            KeepRenewing();
            Render();
        }
    }

    // Restart the gateway and know whether it came back. "Nothing happened" on a
    // button you just pressed, after a UAC that succeeded, reads as broken.
    private async Task RepairGateway() {
        if (await link.Repair()) return;
        if (MessageBox.Show(this, "迅云服务没有响应。需要管理员授权重启迅云服务后再修复，重启只影响迅云自己的服务。",
            "迅云服务没有响应", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        try {
            // Restart the service from an elevated copy of this program, wait
            // up to a minute for it, then repair again.
            ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath, "--restart-service") {
                Verb = "runas",
                UseShellExecute = true,
            };
            // Declining the UAC prompt throws from Process.Start, and the empty catch below ends
            // the repair quietly.
            Process p = Process.Start(info);
            // WaitForExit runs on a worker thread so the window stays responsive. Repair is
            // retried even if the restart took the full minute without exiting.
            await Task.Run(() => p.WaitForExit(60000));
            await link.Repair();
        } catch { }
    }

    // Web login: a second click while waiting cancels it.
    private async Task SubmitFxisv() {
        if (link.FxisvWaiting) {
            // The second click only signals the token. The first call's await then returns, and
            // that call restores the button text and clears the token source.
            if (fxisvCancel != null) fxisvCancel.Cancel();
            return;
        }
        if (link.Busy) return;
        fxisvCancel = new CancellationTokenSource();
        LoginMessage("正在打开登录网页…", false);
        fxisvLogin.Text = "正在等待网页确认 · 点此取消";
        link.Detail = "";
        bool ok = await link.FxisvLogin(FxisvProgress, fxisvCancel.Token);
        fxisvLogin.Text = "网页一键登录";
        fxisvCancel = null;
        if (ok) {
            loginPassword.Clear();
            loginConfirm.Clear();
            SetLoginMode("login");
            Tab = MainTab.Connect;
            link.Detail = "";
            await link.LoadRules();
            await link.LoadLines(true);
            Render();
            ShowWelcomeOnce();
        } else if (!string.IsNullOrEmpty(link.Detail)) {
            await ExplainLoginFailure();
        } else {
            LoginMessage(null, false);
        }
    }

    // Sign in, register, or reset the password and then sign in.
    private async Task SubmitLogin() {
        if (link.Busy || link.FxisvWaiting) return;
        string email = loginEmail.Value.Trim();
        string password = loginPassword.Value;
        string confirm = loginConfirm.Value;
        // Password rules and the confirmation check apply only to register and forgot. Plain
        // sign-in sends the password as typed.
        if (loginModeName != "login") {
            if (!AccountPolicy.ValidPassword(password)) {
                LoginMessage("密码至少 8 位，字母、数字、符号都可以。", true);
                return;
            }
            if (password != confirm) {
                LoginMessage("两次输入的密码不一样，请重新输入。", true);
                return;
            }
        }
        if (loginModeName == "forgot") {
            LoginMessage("正在重设…", false);
            if (!await link.ResetPassword(email, loginCode.Value, password)) {
                LoginMessage(link.Detail, true);
                return;
            }
            // After a successful reset, the code is cleared and the flow falls through to an
            // ordinary sign-in with the new password.
            loginCode.Clear();
        }
        LoginMessage(loginModeName == "register" ? "正在注册…" : "正在登录…", false);
        link.Detail = "";
        bool ok = await link.Authenticate(loginModeName == "register" ? "register" : "login", email, password, null);
        if (ok) {
            loginPassword.Clear();
            loginConfirm.Clear();
            SetLoginMode("login");
            Tab = MainTab.Connect;
            link.Detail = "";
            await link.LoadRules();
            await link.LoadLines(true);
            Render();
            ShowWelcomeOnce();
        } else if (AccountLink.OffersSocialSignIn(loginModeName, link.AuthError)) {
            string text = ErrorCopy.Text(link.AuthError);
            LoginMessage(text, true);
            // The prompt is only offered for errors that AccountLink.OffersSocialSignIn accepts.
            // Any answer other than null starts web login.
            if (AskWithBox("用支付宝登录", text, null, false, "用支付宝登录").HasValue) await SubmitFxisv();
        } else {
            await ExplainLoginFailure();
        }
    }
}
}
