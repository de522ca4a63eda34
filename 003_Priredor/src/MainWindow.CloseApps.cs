/*
 * Provides the login page's reset-code and failure-explanation helpers, plus two routines that
 * shut down a running Claude desktop app, Claude web windows and OpenAI desktop apps. Both login
 * helpers report through LoginMessage, using link's Detail and state; ExplainLoginFailure can also
 * offer link.Repair. Both close routines detect open apps the same way and treat a failed OpenAI
 * or web probe as nothing open. They then run the quit calls on a pool thread and combine the
 * results. CloseClaudeWithoutAsking acts silently and leaves ClaudeGuardNote, while
 * CloseClaudeFirst asks first, shows progress through closingNote and Render, and returns false on
 * refusal or failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        /// <summary>登录页：发重设密码用的验证码。发完 60 秒内不让再点。</summary>
        private async Task SendResetCode()
        {
            // Disabled before the await so the request can't be sent twice while in flight. It is
            // re-enabled only after a fixed 60000 ms wait, whether or not sending worked.
            sendCode.Enabled = false;
            LoginMessage("正在发送…", false);
            bool ok = await link.ForgotPassword(loginEmail.Value);
            // On failure, link.Detail is shown as an error. The success text reads the same
            // whether or not the address is registered.
            LoginMessage(ok ? "如果这个邮箱注册过蜂速，验证码已经发出，请查收。" : link.Detail, !ok);
            await Task.Delay(60000);
            // The form can be closed during the minute-long delay, and touching a control on a
            // disposed form would throw.
            if (!IsDisposed) sendCode.Enabled = true;
        }

        /// <summary>登录没成功时给出说明。连不上认证服务时再看一眼本地状态：断线保护还开着的话，
        /// 多半是它挡住了网络，问一句要不要先恢复。</summary>
        private async Task ExplainLoginFailure()
        {
            string message = string.IsNullOrEmpty(link.Detail) ? "登录没有完成，请稍后重试。" : link.Detail;
            // Only an unreachable auth service triggers the local-state check; any other failure
            // shows Detail or the fallback text.
            if (link.AuthUnreachable)
            {
                bool keep = false;
                try
                {
                    // Refreshes status so LatestLocal is current. Any exception leaves keep false,
                    // which falls through to the plain "can't reach server" message.
                    await link.Status();
                    var local = link.LatestLocal;
                    // keep is true when a session exists or protection_active is a boolean true. A
                    // missing or non-bool value counts as false.
                    keep = link.Session != null
                        || (local != null && local.TryGetValue("protection_active", out object kv)
                            && kv is bool && (bool)kv);
                }
                catch { }
                if (keep)
                {
                    var choice = MessageBox.Show(this,
                        "蜂速的断线保护还开着，网络被挡住了，所以连不上服务器。\n\n"
                        + "现在恢复网络吗？只会结束蜂速自己残留的连接，不影响其他软件。",
                        "恢复网络", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (choice == DialogResult.Yes)
                    {
                        bool repaired = await link.Repair();
                        // The retry hint names the button that matches loginModeName, so
                        // "register" mode points at the register label.
                        LoginMessage(repaired ? "网络已恢复，请再点一次「"
                            + (loginModeName == "register" ? "注册并开始体验" : "登录") + "」。"
                            : "网络没有恢复成功，请重启电脑后再试。", !repaired);
                        // Returns early so the generic message at the end doesn't overwrite the
                        // repair result.
                        return;
                    }
                    message = "蜂速的断线保护还开着，网络被挡住了。恢复网络后再试。";
                }
                else
                {
                    message = "连不上蜂速服务器。请检查网络后重试；开着别的代理或加速软件时，先关掉它再试。";
                }
            }
            LoginMessage(message, true);
        }

        /// <summary>不问，直接关掉还开着的 Claude、Claude 网页窗口和 OpenAI 桌面程序，
        /// 关掉了就在状态里留一句说明。</summary>
        private async Task<bool> CloseClaudeWithoutAsking(string why)
        {
            var desktop = new ClaudeDesktopApp();
            bool claudeOpen = desktop.Running;
            List<string> openai = null;
            // A failed probe becomes an empty list, so the Count checks below never see null.
            try { openai = await Task.Run(() => OpenAIDesktopApps.Running()); }
            catch { openai = new List<string>(); }
            ClaudeWeb site = claude.Web;
            bool webOpen = false;
            // OpenIds is read off the UI thread. An error leaves webOpen false, so the web window
            // is neither named nor closed.
            if (site != null) try { webOpen = await Task.Run(() => site.OpenIds.Count > 0); } catch { }
            // Nothing open counts as success, letting the caller carry on.
            if (!claudeOpen && openai.Count == 0 && !webOpen) return true;

            var names = new List<string>();
            if (claudeOpen) names.Add("Claude");
            if (webOpen) names.Add("Claude 网页窗口");
            names.AddRange(openai);
            string what = string.Join("、", names);

            bool ok = await Task.Run(() =>
            {
                bool y = true;
                // &= still runs every later quit after an earlier one fails. For example, a
                // desktop quit of true and a web close of false gives ok false.
                if (claudeOpen) y &= desktop.Quit(TimeSpan.FromSeconds(10));
                if (webOpen) y &= site.Close(null, 8000);
                if (openai.Count > 0) y &= OpenAIDesktopApps.Quit(TimeSpan.FromSeconds(10));
                return y;
            });
            link.Log.Append("claude", (ok ? "closed " : "NOT closed ") + string.Join(",", names) + " (" + why + ")");
            if (ok)
                link.ClaudeGuardNote = "已自动关闭 " + what + "：" + why + "。确认线路没问题后，再从蜂速打开。";
            return ok;
        }

        /// <summary>先问一句，再关掉还开着的 Claude、Claude 网页窗口和 OpenAI 桌面程序。
        /// 不让关就返回 false，调用方不再往下走。</summary>
        private async Task<bool> CloseClaudeFirst(string why)
        {
            var desktop = new ClaudeDesktopApp();
            bool claudeOpen = desktop.Running;
            List<string> openai = null;
            try { openai = await Task.Run(() => OpenAIDesktopApps.Running()); }
            catch { openai = new List<string>(); }
            ClaudeWeb site = claude.Web;
            bool webOpen = false;
            if (site != null) try { webOpen = await Task.Run(() => site.OpenIds.Count > 0); } catch { }
            if (!claudeOpen && openai.Count == 0 && !webOpen) return true;

            // Brings the window forward so the modal question isn't hidden while the app sits in
            // the tray.
            if (!Visible || WindowState == FormWindowState.Minimized) ShowFromTray();
            var names = new List<string>();
            if (claudeOpen) names.Add("Claude");
            if (webOpen) names.Add("Claude 网页窗口");
            names.AddRange(openai);
            string what = string.Join("、", names);

            string extra = "";
            if (claudeOpen)
            {
                string liveProfile = claude.Profiles.Live;
                List<string> live;
                // Runs only when the desktop app is open. A failure means the dialog simply omits
                // the in-progress warning.
                try { live = await Task.Run(() => ClaudeWork.Now(liveProfile)); }
                catch { live = new List<string>(); }
                if (live.Count > 0) extra = "\n\n" + WorkText(live) + "还在跑，关闭后会停在半路（对话不会丢，回来能接着聊）。";
            }
            if (MessageBox.Show(this,
                    what + " 还开着。" + why + "，断开后" + (names.Count > 1 ? "它们" : "它")
                    + "会走本机网络，可能被识别成国内 IP。" + extra + "\n\n先帮你关闭 " + what + " 吗？（不关闭就不能继续）",
                    "先关闭 " + what, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
            {
                return false;
            }

            link.Summary = "正在关闭 " + what + "…";
            closingNote = "正在关闭 " + what + "…";
            // Shows the closing note while the quits run; it is cleared and rendered again
            // afterwards.
            Render();

            bool ok = await Task.Run(() =>
            {
                bool y = true;
                if (claudeOpen) y &= desktop.Quit(TimeSpan.FromSeconds(10));
                if (webOpen) y &= site.Close(null, 8000);
                if (openai.Count > 0) y &= OpenAIDesktopApps.Quit(TimeSpan.FromSeconds(10));
                return y;
            });
            closingNote = "";
            Render();
            if (!ok)
            {
                MessageBox.Show(this, what + " 没能全部关闭，请手动退出（包括右下角托盘里的图标）后再试。", "先关闭 " + what);
                return false;
            }
            // Only a successful close is logged here; a failed close has already returned false
            // after telling the user.
            link.Log.Append("claude", "closed " + string.Join(",", names) + " before " + why);
            return true;
        }
    }
}
