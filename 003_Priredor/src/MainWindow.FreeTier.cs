/*
 * Handles the connect button, signing out another device, offering the free line when a chosen
 * line needs VIP, a one-time prompt after the VIP trial ends, and switching lines. All of these
 * read and change the shared `link` state and call `Render` after each change. `keyPending` and
 * `trialEndedAsking` stop a second press or prompt from starting while one is still running. When
 * the `FreeLineAnswer`, `TrialEndedAnswer` or `PreviewDialog` hooks are set, they answer or
 * receive the dialog in place of showing it.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Media;
using System.Windows.Forms;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        private async void PressConnect()
        {
            // A second press is ignored while a connect is running or another key is pending.
            // `keyPending` is set before `Render` so the redraw reflects the press, and the
            // finally clears it even when the connect throws.
            if (link.Connecting || keyPending != null) return;
            keyPending = "connect";
            Render();
            try
            {
                await ConnectOrDisconnectAsync(false);
            }
            finally
            {
                keyPending = null;
                Render();
            }
        }

        private async Task SignOutDevice(string id)
        {
            // Needs a signed-in token and an idle link; otherwise it returns without asking.
            if (link.State == null || string.IsNullOrEmpty(link.State.Token) || link.Busy) return;
            AccountDevice device = AccountDevice.Parse(link.Account).FirstOrDefault(x => x.Id == id);
            // If the id is not in the parsed device list, a fixed label for this computer is used
            // in the question.
            string label = device != null ? device.Label : "这台电脑";
            // The second button, Cancel, is the default, and anything other than OK returns
            // without calling the API.
            if (MessageBox.Show(this, "它正在用的连接会马上断开，要重新登录才能再用。", "让「" + label + "」下线？",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;
            try
            {
                await link.Api(new { action = "sign_out_device", token = link.State.Token, device_id = id }, false);
                link.Log.Append("account", "signed out another device");
                // Refreshes the account so the device list shows the change. A failure in either
                // the API call or the refresh shows the same message.
                await link.Refresh(true);
            }
            catch
            {
                MessageBox.Show(this, "没能让它下线，请稍后再试。", "下线");
            }
            Render();
        }

        /// <summary>
        /// Returns true only after the preferred line has been switched to the free line and saved.
        /// A cancel, a VIP choice, a refusal or a preview returns false.
        /// </summary>
        private async Task<bool> OfferFreeLine(FreeTier f)
        {
            if (f == null) return false;
            string text = "免费版只能用「" + f.LineName + "」。改用免费线路会换 IP；会先关掉 Claude。";
            string answer;
            if (FreeLineAnswer != null)
                answer = FreeLineAnswer(text);
            else
            {
                if (!Visible || WindowState == FormWindowState.Minimized) ShowFromTray();
                using (Dialog d = new Dialog("这条线路要开通 VIP 才能用", 440))
                {
                    d.Text_(text, 9.5f, Palette.Ink2, false, 12);
                    d.Answers("取消", "改用免费线路", "开通 VIP");
                    // In preview mode the built dialog is handed over and nothing is shown or
                    // changed.
                    if (PreviewDialog != null)
                    {
                        PreviewDialog(d);
                        return false;
                    }
                    DialogResult result = d.ShowDialog(this);
                    // OK maps to "vip", No maps to "free", and any other result maps to an empty
                    // answer, which the checks below treat as a cancel.
                    answer = result == DialogResult.OK ? "vip" : result == DialogResult.No ? "free" : "";
                }
            }
            if (answer == "vip")
            {
                ShowPlans(false, "vip");
                return false;
            }
            // The link state is checked again after the dialog because it may have changed while
            // the dialog was open.
            if (answer != "free" || link.Session != null || link.Busy || link.Connecting) return false;
            ServerLine line = link.Lines.FirstOrDefault(l => l.Id == f.Line);
            if (line == null || !line.Available || line.Full)
            {
                // Reports "line_full" only when the line exists and is full. A missing or
                // unavailable line reports "line_unavailable".
                link.ShowError(line != null && line.Full ? "line_full" : "line_unavailable");
                Render();
                return false;
            }
            if (!ConfirmLineChange(link.Prefs.Line, f.Line) || link.Session != null || link.Busy) return false;
            // Claude must close before the preference changes. On failure the preferred line stays
            // as it was.
            if (!await CloseClaudeWithoutAsking("换到「" + f.LineName + "」"))
            {
                link.Detail = "Claude 没能关掉，请手动退出后再连接。";
                Render();
                return false;
            }
            // The log is written before the assignment so it records the old line.
            link.Log.Append("line", "free tier: " + link.Prefs.Line + " -> " + f.Line + " (customer's choice)");
            link.Prefs.Line = f.Line;
            SavePrefs();
            ClearNote();
            Render();
            return true;
        }

        private async Task OfferAfterTrialOnce()
        {
            // Re-entry guard. The flag is set below and cleared in the finally.
            if (trialEndedAsking) return;
            string id = link.State != null ? link.State.CustomerID : null;
            if (string.IsNullOrEmpty(id) || launch.TrialEndedSeen(id) || link.Connecting || link.Reconnecting
                || !TierView.TrialOver(link.Account, DateTimeOffset.UtcNow))
                return;
            trialEndedAsking = true;
            try
            {
                string tier = AccountPolicy.Tier(link.Account);
                // A local tier that still reads as paid triggers one refresh per customer id.
                // Errors are swallowed, and the free tier is read again afterwards.
                if (tier != "none" && tier != "free" && !link.Busy && !trialEndedRefreshed.Contains(id))
                {
                    trialEndedRefreshed.Add(id);
                    try
                    {
                        await link.Refresh(true);
                        await link.LoadLines(true);
                    }
                    catch
                    {
                    }
                    Render();
                }
                FreeTier free = AccountPolicy.Free(link.Account);
                bool onFree = link.Session != null && free != null && link.Prefs.Line == free.Line;
                // When connected on a non-free line, nothing is marked as seen and the id is
                // removed from `trialEndedChecked`, so the prompt can come back later.
                if (link.Session != null && !onFree)
                {
                    trialEndedChecked.Remove(id);
                    return;
                }
                // Checked again because the refresh may have changed the account.
                if (launch.TrialEndedSeen(id) || !TierView.TrialOver(link.Account, DateTimeOffset.UtcNow)) return;
                if (TrialEndedAnswer == null && PreviewDialog == null)
                {
                    // When the window is hidden or minimized, one balloon is shown per run of this
                    // form and the trial is not marked as seen. Clicking the balloon restores the
                    // window.
                    if (!Visible || WindowState == FormWindowState.Minimized)
                    {
                        if (!trialEndedBalloon)
                        {
                            trialEndedBalloon = true;
                            Balloon("1 小时 VIP 体验结束了", "点这里开通 VIP / SVIP。", () =>
                            {
                                ShowFromTray();
                                trialEndedChecked.Remove(id);
                                Render();
                            }, 10000);
                        }
                        return;
                    }
                    // Waits while the window is disabled or owns another form, for example when a
                    // dialog is already open.
                    if (!IsWindowEnabled(Handle) || OwnedForms.Length > 0) return;
                }
                // The trial is marked as seen and saved before the prompt, so it is asked at most
                // once. A failed save is ignored, but the mark stays in memory.
                launch.MarkTrialEnded(id);
                try
                {
                    launch.Save(null);
                }
                catch
                {
                }
                string text = TierView.TrialEndedText(free, onFree);
                bool plans;
                if (TrialEndedAnswer != null)
                    plans = TrialEndedAnswer(text);
                else
                {
                    using (Dialog d = new Dialog("1 小时 VIP 体验结束了", 440))
                    {
                        d.Text_(text, 9.5f, Palette.Ink2, false, 12);
                        d.Answers("以后再说", "开通 VIP / SVIP", 90);
                        if (PreviewDialog != null)
                        {
                            PreviewDialog(d);
                            return;
                        }
                        plans = d.ShowDialog(this) == DialogResult.OK;
                    }
                }
                link.Log.Append("account", "trial over: asked once (" + (plans ? "plans" : "later") + ")");
                if (plans) ShowPlans(false, "vip");
            }
            finally
            {
                trialEndedAsking = false;
            }
        }

        private async Task SwitchLine(string line)
        {
            // The user must confirm first, then `SwitchRefusal` checks every blocking state. A
            // non-null reason is shown through `RefuseLine`.
            if (!ConfirmLineChange(link.Prefs.Line, line)) return;
            string refusal = LineGate.SwitchRefusal(link.Session != null, link.Busy, link.Connecting, link.Reconnecting,
                link.Phase == UIPhase.Connected, keyPending != null,
                link.Lines.FirstOrDefault(l => l.Id == line), link.Prefs.Line);
            if (refusal != null)
            {
                RefuseLine(line, refusal);
                return;
            }
            // Both timers stop during the switch. Only heartbeat is restarted below, and only if
            // the link ends up connected.
            heartbeat.Stop();
            retry.Stop();
            Render();
            link.Detail = "";
            picking = false;
            bool switched = await link.SwitchLine(line);
            Render();
            // An outcome message is computed only for a switch that reported success. A non-null
            // message means the line did not take effect, so it is logged and shown.
            string outcome = switched
                ? LineGate.SwitchOutcome(line, link.Prefs.Line, link.Detail, link.LineTitle(line), link.LineTitle(link.Prefs.Line))
                : null;
            // A failed switch with a live session reconnects on the current line.
            if (!switched && link.Session != null)
                await link.Reconnect();
            if (link.Phase == UIPhase.Connected) heartbeat.Start();
            Render();
            if (outcome != null)
            {
                link.Log.Append("line", "switch to " + line + " not done; still on " + link.Prefs.Line);
                MessageBox.Show(this, outcome, "换线路");
            }
        }
    }
}
