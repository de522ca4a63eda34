/*
 * Handles three Claude account actions: storing a found session key for an account, deleting an
 * account after confirmation, and withdrawing merged sessions. Each action sets claudeBusy, calls
 * Render, and resets both in a finally block, so actions cannot overlap. Account changes are made
 * on a copy of claude on a background thread, and the copy replaces claude only if the work
 * succeeds. The copy is then saved. Status for the user goes into claudeNote or the progress panel
 * passed in as p.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        public async Task ReadClaude(ClaudeSKFound found, string id, ClaudeProgress p)
        {
            ClaudeAccount account = claude.List.Find(id);
            // If the account has been removed since the key was found, the progress panel is
            // closed and nothing is stored.
            if (account == null)
            {
                HideProgress(p);
                return;
            }
            bool current = id == claude.List.Current;
            // Only the current account needs confirmation, because changing its login can
            // interrupt running work; declining leaves Claude as it was.
            if (current && !await ClaudeIdleOrConfirmed("重新网页登录", "中断任务，继续"))
            {
                HideProgress(p);
                claudeNote = "没有换，Claude 接着做。";
                Render();
                return;
            }
            p.At(2, null);
            ProgressChanged(p);
            // Retry reads the credential from the account's profile again.
            Func<Task> retry = () => AddSK(id);
            claudeBusy = true;
            Render();
            ClaudeSKEntry entry = found.Entry(id, DateTime.UtcNow);
            bool putIn = false;
            bool kept = false;
            string error = null;
            try
            {
                // Because the copy replaces claude only after KeepSessionKey returns, a thrown
                // exception leaves the live account list unchanged.
                ClaudeAccounts next = claude.Copy();
                putIn = await Task.Run(() => next.KeepSessionKey(account, entry));
                claude = next;
                SaveClaude();
                ReloadClaudeSK();
                // Set last, so a failure in SaveClaude or ReloadClaudeSK is also reported through
                // the catch as a failed read.
                kept = true;
            }
            catch (Exception ex)
            {
                ClaudeProfileException profile = ex as ClaudeProfileException;
                string reason = profile != null ? profile.Message : "";
                // The exception message is used as a reason code. For "twin", Detail is looked up
                // as another account's id, and a missing one falls back to generic wording. Only
                // unexpected exceptions are logged.
                if (reason == "twin")
                {
                    ClaudeAccount twin = claude.List.Find(profile.Detail);
                    error = ClaudeSKText.Twin(twin != null ? twin.Title : "另一个已添加的号");
                }
                else if (reason == "unlisted")
                    error = ClaudeSKText.Other(profile.Detail, account.Title);
                else
                {
                    error = ClaudeErrorText(ex);
                    LogClaudeFailure("claude_sk", ex);
                }
            }
            finally
            {
                claudeBusy = false;
                Render();
            }
            if (!kept)
            {
                ProgressFail(p, error, retry);
                return;
            }
            link.Log.Append("claude_sk", putIn ? "kept and put in" : "kept, not put in");
            string done = ClaudeProgressText.Renewed(p.To);
            // The key was stored but could not be applied, so the user is told to sign in the
            // usual way once.
            if (!putIn)
            {
                HideProgress(p);
                claudeNote = "登录已记住，但没能放进 Claude；这次请按原来的方式登录一次。";
                Render();
                return;
            }
            if (current)
            {
                // A failure reading the sign-in email only clears claudeSignIn; the panel still
                // opens.
                try { claudeSignIn = claude.NoteEmail(); } catch { claudeSignIn = null; }
                await OpenOnPanel(id, p, done);
            }
            else
                ProgressDone(p, done, ClaudeProgressText.DoneLine(LineName(account.Line), entry.DaysLeft(DateTime.UtcNow), new[] { "切到这个号时直接是登录状态" }));
        }

        private async Task ConfirmRemoveClaudeAccount(string id)
        {
            ClaudeAccount account = claude.List.Find(id);
            if (claudeBusy || account == null) return;
            bool inUse = id == claude.List.Current;
            List<string> work = new List<string>();
            // Running work is listed only for the account in use while the desktop app runs. An
            // error from ClaudeWork.Now leaves the list empty, which only changes the dialog
            // wording.
            if (inUse && new ClaudeDesktopApp().Running)
            {
                string live = claude.Profiles.Live;
                try { work = await Task.Run(() => ClaudeWork.Now(live)); }
                catch { }
            }
            // Deleting the account in use is abandoned if TerminalClosed reports false.
            if (inUse && !await TerminalClosed()) return;
            string text = (inUse
                ? (work.Count == 0
                    ? "这是正在用的号：会先退出 Claude，Claude 回到未登录。"
                    : WorkText(work) + "还在跑：删除会中断当前任务，先退出 Claude（正在生成的回复、Code 里跑的命令会停在半路），Claude 回到未登录。")
                  + "命令行里的 Claude 命令行也会退出登录。\n\n"
                : "")
                + "这个号在这台电脑上的 Claude 登录（桌面版、网页窗口、命令行）会删掉，以后要用需要重新添加并登录。Claude 账号和邮箱本身不受影响。";
            // Button2 (Cancel) is the default, so pressing Enter does not delete.
            if (MessageBox.Show(this, text, (work.Count > 0 ? "中断任务并删除" : "删除") + "「" + account.Title + "」？",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;
            await RemoveClaudeAccount(id, account.Title, inUse);
        }

        public async Task RemoveClaudeAccount(string id, string title, bool inUse)
        {
            // Also checked here because this method is public and can be reached without the
            // confirmation step.
            if (claudeBusy) return;
            claudeBusy = true;
            if (inUse) claudeNote = "正在退出 Claude 并删除…";
            Render();
            try
            {
                ClaudeAccounts next = claude.Copy();
                await Task.Run(() => { next.Remove(id); });
                claude = next;
                SaveClaude();
                if (inUse) claudeSignIn = null;
                // The hint to switch accounts is added only when the deleted account was in use
                // and other accounts remain.
                claudeNote = "已删除「" + title + "」。" + (inUse && claude.List.Accounts.Count > 0 ? "要用别的号，点它的「切换到这个号」。" : "");
            }
            catch (Exception ex) { claudeNote = ClaudeErrorText(ex); }
            finally
            {
                claudeBusy = false;
                Render();
            }
        }

        private async Task TurnOffClaudeMerge()
        {
            if (claudeBusy) return;
            claudeBusy = true;
            claudeNote = "正在撤回…";
            Render();
            try
            {
                // Locals pin the instances in use when the action starts, so the background task
                // does not read the fields again while they may be replaced.
                ClaudeAccounts accounts = claude;
                ClaudeSessionLedger ledger = sessionLedger;
                int withdrawn = await Task.Run(() =>
                {
                    ClaudeDesktopApp app = new ClaudeDesktopApp();
                    // The desktop app gets 10 seconds to quit. Otherwise the "running" reason is
                    // thrown and no session is restored.
                    if (app.Running && !app.Quit(TimeSpan.FromSeconds(10))) throw new ClaudeProfileException("running", null);
                    // Restore maps each entry through accounts.Profile and returns how many
                    // sessions it withdrew. Zero means every merged session was kept.
                    return ledger.Restore(new Func<string, string>(accounts.Profile));
                });
                claudeNote = withdrawn == 0
                    ? "已关掉。合进去的会话你都又聊过，都留下了。"
                    : "已关掉，撤回了 " + withdrawn + " 个合进去的会话。" + (claude.List.Current != null ? "需要时再点「打开 Claude」。" : "");
            }
            catch (Exception ex)
            {
                // Profile errors get their specific text. Any other failure gets a message saying
                // that already-withdrawn sessions stay withdrawn.
                claudeNote = ex is ClaudeProfileException ? ClaudeErrorText(ex) : "撤回时文件没能改动，已撤回的不受影响。请再关一次开关重试。";
            }
            finally
            {
                claudeBusy = false;
                Render();
            }
        }
    }
}
