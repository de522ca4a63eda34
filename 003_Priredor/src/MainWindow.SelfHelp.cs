/*
 * Lets the user try likely fixes before filing feedback, and handles the survival board dialogs
 * and slow disconnects. CheckBeforeFeedback runs a support check of this computer and shows each
 * finding as a card with a fix button. It then opens the feedback form, applies the chosen fix, or
 * starts a connection. The supportChecking flag keeps a second check from starting, and keyPending
 * is shared with the connect and disconnect paths. BeginDisconnectNote and QuitDisconnect both
 * wait in fixed five-second windows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        // Before a ticket is filed, look at this computer first and offer the
        // likely fixes; payment issues and known orders go straight to feedback.
        public async void CheckBeforeFeedback(string kind, string orderID, Form owner)
        {
            // Payment issues and known orders skip the check entirely and go straight to feedback.
            if (kind == "payment" || orderID != null)
            {
                ShowFeedback(kind, orderID, owner);
                return;
            }
            // A call made while a check is still running is dropped without any message.
            if (supportChecking) return;
            Dialog checking = null;
            supportChecking = true;
            List<SupportFinding> findings;
            try
            {
                Cursor = Cursors.WaitCursor;
                // When PreviewDialog is set, no waiting dialog is shown during the check.
                if (PreviewDialog == null)
                {
                    checking = new Dialog("提交工单", 440);
                    checking.Text_("正在检查这台电脑…", 10f, Palette.Ink2, false, 8);
                    checking.Show(owner == null || owner.IsDisposed ? this : owner);
                }
                // Any failure in the check leaves an empty list, which later falls through to the
                // plain feedback form.
                try
                {
                    findings = SupportHelp.Findings(await SupportCheckNow());
                }
                catch
                {
                    findings = new List<SupportFinding>();
                }
            }
            finally
            {
                // This runs even when the check throws, so the cursor and the guard flag are
                // always reset; errors from closing the waiting dialog are ignored.
                Cursor = Cursors.Default;
                supportChecking = false;
                if (checking != null)
                {
                    try
                    {
                        checking.Close();
                        checking.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            // Logs the comma-joined fix codes, for example "self-help: update,cleanup", or "none"
            // when nothing was found.
            link.Log.Append("support", "self-help: "
                + (findings.Count != 0 ? string.Join(",", findings.Select(f => f.Fix)) : "none"));
            if (findings.Count == 0)
            {
                ShowFeedback(kind, null, owner);
                return;
            }

            string fix = null;
            bool submit = false;
            using (Dialog d = new Dialog("先帮你检查了一下这台电脑", 440))
            {
                d.Text_("下面这些情况常常就是原因，先试试看；还没好再提交反馈。", 9.5f, Palette.Ink3, false, 12);
                foreach (SupportFinding f in findings)
                {
                    // The 106-pixel card holds a title at y 10, a detail at y 32 that is 32 high,
                    // and a button at y 66 that is 32 high, ending at 98.
                    Card card = new Card { Fill = Palette.Field, Border = Palette.Line2, Radius = 10f, Width = 392, Height = 106 };
                    card.Controls.Add(new Label
                    {
                        Text = f.Title,
                        Font = Palette.Font(10f, true),
                        ForeColor = Palette.Ink,
                        BackColor = Palette.Field,
                        AutoSize = false,
                        Bounds = new Rectangle(12, 10, 368, 20)
                    });
                    card.Controls.Add(new Label
                    {
                        Text = f.Detail,
                        Font = Palette.Font(9f, false),
                        ForeColor = Palette.Ink2,
                        BackColor = Palette.Field,
                        AutoSize = false,
                        Bounds = new Rectangle(12, 32, 368, 32)
                    });
                    FlatButton button = new FlatButton(f.Button, FlatButton.Kind.Primary)
                    {
                        Bounds = new Rectangle(12, 66, 190, 32),
                        BackColor = Palette.Field,
                        FontSize = 9.5f
                    };
                    // Each button captures its own finding, records the fix code and closes the
                    // dialog; fix and submit are read only after ShowDialog returns.
                    button.Click += (s, e) =>
                    {
                        fix = f.Fix;
                        d.Close();
                    };
                    card.Controls.Add(button);
                    d.Add(card, 10);
                }
                FlatButton go = new FlatButton("还是要提交反馈", FlatButton.Kind.Outline) { Width = 392, Height = 40, BackColor = Palette.Surface };
                go.Click += (s, e) =>
                {
                    submit = true;
                    d.Close();
                };
                d.Add(go, 4);
                // In preview mode the dialog is handed over and the method returns, so no fix or
                // feedback follows.
                if (PreviewDialog != null)
                {
                    PreviewDialog(d);
                    return;
                }
                d.ShowDialog(owner == null || owner.IsDisposed ? this : owner);
            }

            // If the dialog is closed with neither button, fix stays null and submit stays false,
            // so nothing further happens.
            if (submit)
            {
                ShowFeedback(kind, null, owner);
                return;
            }
            if (fix == null) return;
            link.Log.Append("support", "self-help fix: " + fix);
            // Any fix code not listed here falls through to the connect attempt below.
            switch (fix)
            {
                case "renew":
                    ShowPlans(false, null);
                    return;
                case "update":
                    CheckForUpdate(true);
                    return;
                case "cleanup":
                    await ShowProxyCleanup();
                    return;
                case "switch":
                    // Sets the peer from supportHelpPeer before switching to the roomiest one.
                    link.FullPeer = supportHelpPeer;
                    await SwitchToRoomiest();
                    return;
            }
            // Skips the connect if one is already running, a session exists, or another key action
            // is pending.
            if (link.Connecting || link.Session != null || keyPending != null) return;
            keyPending = "connect";
            Render();
            try
            {
                await ConnectOrDisconnectAsync(true);
            }
            finally
            {
                // keyPending is cleared even if the connect throws, so the key does not stay
                // locked.
                keyPending = null;
                Render();
            }
        }

        // Reads the ranking board and, if the waiting dialog is still open,
        // replaces it with the board.
        EventHandler ReadSurvivalOnClick(Dialog d)
        {
            return async (s, e) =>
            {
                // On failure board stays null and code holds the server error name or the
                // exception type name; ShowSurvivalBoard gets both.
                SurvivalBoard board = null;
                string code = "";
                try
                {
                    board = Survival.Parse(await link.Api(Survival.Request(), true));
                }
                catch (ServerError ex)
                {
                    code = ex.Name;
                }
                catch (Exception ex)
                {
                    code = ex.GetType().Name;
                }
                if (board == null) link.Log.Append("survival", "存活榜 not read: " + code);
                // If the user already closed the waiting dialog, the result is dropped after
                // logging.
                if (d.IsDisposed || !d.Visible) return;
                d.Close();
                // BeginInvoke shows the board only after this click handler has returned.
                BeginInvoke(new Action(() => ShowSurvivalBoard(board, code)));
            };
        }

        EventHandler ReopenSurvivalOnClick(Dialog d)
        {
            return (s, e) =>
            {
                d.Close();
                BeginInvoke(new Action(ShowSurvival));
            };
        }

        // A disconnect that is still running after five seconds gets a note,
        // so the user does not keep clicking.
        async void BeginDisconnectNote()
        {
            disconnectNote = "正在关闭加密隧道并恢复网络…";
            await Task.Delay(5000);
            // Because && binds tighter than ||, this returns unless the form is alive, a session
            // remains, and either a disconnect is pending or the app is quitting.
            if (IsDisposed || link.Session == null || keyPending != "disconnect" && !quitting) return;
            disconnectNote = "还在处理，不用重复点，完成后会自动更新。";
            Render();
        }

        // On quit: cancel a pending connect, give a busy link up to five seconds
        // to settle, then take the connection down.
        async Task QuitDisconnect()
        {
            if (link.Connecting) await link.Cancel();
            // Polls every 100 ms, at most 50 times (five seconds), while the link is busy and has
            // no session.
            for (int i = 0; i < 50 && link.Busy && link.Session == null; i++)
                await Task.Delay(100);
            // Disconnects whether or not the wait ended early.
            await link.Disconnect();
        }
    }
}
