/*
 * Gathers a diagnostic snapshot before the user contacts support, lists their support tickets, and
 * sends feedback, follow-up replies and screenshots for a ticket. Each network action captures the
 * login token, awaits link.Api, then checks that the token is unchanged before it updates the
 * ticket in memory. On success the dialog closes and the ticket thread is reopened through
 * BeginInvoke with a confirmation note. A failure becomes a server error name or a fallback code,
 * is logged, and is shown in the dialog's status label. A "not_found" failure clears the matching
 * feature flag (supportFeedbackOff, supportCanReply).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor {
public sealed partial class MainWindow : Form {
    /// <summary>
    /// Starts the release lookup and the proxy scan together, then fills in whichever results
    /// arrive. Expired is set only when the user is logged in, the policy reports "expired" and
    /// AccountPolicy.Free returns null.
    /// </summary>
    async Task<SupportCheck> SupportCheckNow() {
        var check = new SupportCheck();
        bool loggedIn = link.State != null && !String.IsNullOrEmpty(link.State.Token);
        check.Expired = loggedIn && link.Account != null && AccountPolicy.State(link.Account, DateTimeOffset.UtcNow) == "expired" && AccountPolicy.Free(link.Account) == null;
        // Internal builds skip the release lookup by using an already-completed null task.
        var remote = InternalBuild.On ? Task.FromResult<Dictionary<string, object>>(null)
            : link.NewerRelease(new Version(Application.ProductVersion));
        Task<ProxyResult> proxies = link.ProxyScan();
        try {
            // Waits at most SupportHelp.VersionWait for the release lookup. If it times out,
            // Latest stays unset and the lookup is left running in the background.
            if (await Task.WhenAny(remote, Task.Delay(SupportHelp.VersionWait)) == remote) {
                Dictionary<string, object> release = await remote;
                if (release != null) check.Latest = AccountPolicy.Text(release, "version");
            } else remote.ContinueWith(done => {});
        } catch { }
        try {
            // Unlike the release lookup, the proxy scan is awaited with no time limit. Any
            // exception is swallowed and leaves Proxies unset.
            ProxyResult pr = await proxies;
            if (pr != null && pr.ok && pr.found != null) check.Proxies = pr.found.Where(f => !String.IsNullOrEmpty(f.App)).Select(f => f.App).ToList();
        } catch { }
        var current = link.Lines.FirstOrDefault(x => x.Id == link.Prefs.Line);
        // Cleared on every check so that a line suggested by an earlier check is not reused.
        supportHelpPeer = null;
        if (loggedIn && link.Session == null && (link.LastFailure == "line_full" || (current != null && current.Full))) {
            // A peer line already recorded on the link is preferred over computing the roomiest
            // line.
            ServerLine roomiest = link.FullPeerLine ?? LineFull.Roomiest(current, link.Lines, "");
            if (roomiest != null) { check.LineFull = true; check.Roomiest = roomiest.Name; supportHelpPeer = roomiest.Id; }
        }
        // Flags a recent wake from sleep that ended a connection. This needs a login, an unexpired
        // account, no session, no connection attempt in progress, and a WokeConnected time within
        // SupportHelp.WokeWithin.
        if (loggedIn && !check.Expired && link.Session == null && !link.Connecting && link.WokeConnected.HasValue && DateTime.UtcNow - link.WokeConnected.Value < SupportHelp.WokeWithin)
            check.WokeDisconnected = true;
        return check;
    }
        async void ShowSupportThreads() {
            if (!SupportShown) return;
            bool loaded;
            // The finally block restores the cursor even if loading throws.
            Cursor = Cursors.WaitCursor; try { loaded = await LoadSupportThreads(); } finally { Cursor = Cursors.Default; }
            var dialog = new Dialog("我的反馈", 460);
            try {
                if (!loaded) {
                    dialog.Text_(supportOff ? "这里暂时看不了。要补充情况，请再提交一次工单并写上工单号。" : "没能读取，请检查网络后再试。", 10f, Palette.Ink2, false, 8);
                } else if (supportTickets.Count == 0) {
                    dialog.Text_("还没有提交过工单。登录后提交的反馈和客服回复都会在这里。", 10f, Palette.Ink2, false, 8);
                } else {
                    // Ticket ids that SupportSeen reports as fresh for this account get a "new
                    // reply" badge on their row.
                    var fresh = new HashSet<long>(new SupportSeen(supportAccount).Fresh(supportTickets));
                    foreach (SupportTicket t in supportTickets) {
                        string title = "#" + t.Id + " · " + SupportThreads.KindName(t.Kind) + " · " + SupportThreads.StatusText(t);
                        var row = new ListRow(title, SupportThreads.RowSub(t), t.State == "processing" ? '\uE916' : t.State == "resolved" ? '\uE73E' : '\uE8BD', fresh.Contains(t.Id) ? "新回复" : null, false) { Width = 412, Height = 56, BackColor = Palette.Surface };
                        // Opening the thread is posted with BeginInvoke, so it runs after this
                        // handler and the closing dialog return.
                        row.Click += (s, e) => { dialog.Close(); BeginInvoke(new Action(() => ShowSupportThread(t.Id, "", false))); };
                        dialog.Add(row, 2);
                    }
                    dialog.Text_("客服的回复都在这里，有新回复时「账号」上会有个小红点。", 9f, Palette.Ink3, false, 4);
                }
                Present(dialog);
            } finally { if (dialog != null) dialog.Dispose(); }
        }
        async void SupportFeedbackClicked(SupportTicket t, bool solved, Dialog dialog, FlatButton button, Label line) {
            if (link.State == null || String.IsNullOrEmpty(link.State.Token)) return;
            string token = link.State.Token;
            string failure = null;
            // The button stays disabled while the request is pending, which blocks a second
            // submission.
            button.Enabled = false;
            button.Busy = true;
            try { await link.Api(SupportThreads.FeedbackRequest(token, t.Id, solved), false); }
            catch (ServerError e) { failure = e.Name; }
            catch (Exception) { failure = "request_failed"; }
            if (failure == null) {
                // If the user logged out or changed accounts during the await, the result is
                // dropped without touching the ticket.
                if (link.State == null || link.State.Token != token) return;
                // Solved maps to feedback "solved", state "resolved" and status "resolved".
                // Unsolved maps to "unsolved", "processing" and "open".
                t.Feedback = solved ? "solved" : "unsolved";
                t.State = solved ? "resolved" : "processing";
                t.Status = solved ? "resolved" : "open";
                t.Replies.Add(new SupportMessage() { Mine = true, Text = solved ? "解决了" : "没解决", At = DateTimeOffset.UtcNow });
                link.Log.Append("support", "feedback " + (solved ? "solved" : "unsolved") + " on #" + t.Id);
                // The user may have closed the dialog during the await. In that case only the
                // ticket and the log are updated.
                if (dialog.IsDisposed) return;
                dialog.Close();
                BeginInvoke(new Action(() => ShowSupportThread(t.Id, solved ? "好的，这张工单已经标为已解决。" : "收到，客服会接着帮你看。", false)));
                return;
            }
            link.Log.Append("support", "feedback not sent on #" + t.Id + ": " + failure);
            if (dialog.IsDisposed) return;
            button.Enabled = true;
            button.Busy = false;
            // "not_found" turns feedback off for later dialogs, not only this one.
            if (failure == "not_found") supportFeedbackOff = true;
            line.Text = SupportThreads.FeedbackFailure(failure);
            line.ForeColor = Palette.RedText;
            line.Visible = true;
            dialog.Fit();
        }
        async void Reply(SupportTicket t, Dialog dialog, FlatButton send, TextBox input, Label line) {
            // Validation runs before the login check, so an invalid message is reported even when
            // the user is logged out.
            string problem = SupportThreads.Check(input.Text);
            if (problem != null) {
                line.Text = problem;
                line.ForeColor = Palette.RedText; line.Visible = true;
                dialog.Fit();
                input.Focus();
                return;
            }
            if (link.State == null || String.IsNullOrEmpty(link.State.Token)) return;
            string token = link.State.Token;
            string text = input.Text.Trim();
                string failure = null;
                Dictionary<string, object> sent = null;
                send.Enabled = false;
                send.Busy = true;
                send.Text = "正在发送…";
                try { sent = await link.Api(SupportThreads.ReplyRequest(token, t.Id, text), false); }
                catch (ServerError e) { failure = e.Name; }
                catch (Exception) { failure = "request_failed"; }
                if (failure == null) {
                    if (link.State == null || link.State.Token != token) return;
                    DateTimeOffset? at = null;
                    object keptFor;
                    // Uses the server's "reply.at" timestamp when the response has one. Otherwise
                    // the local send time is used.
                    if (sent.TryGetValue("reply", out keptFor) && keptFor is Dictionary<string, object>) at = SupportThreads.Time(AccountPolicy.Text((Dictionary<string, object>)keptFor, "at"));
                    t.Replies.Add(new SupportMessage() { Mine = true, Text = text, At = at ?? DateTimeOffset.UtcNow });
                    t.Status = "open"; t.State = "processing";
                    link.Log.Append("support", "接着说 sent on #" + t.Id);
                    if (!dialog.IsDisposed) { dialog.Close(); BeginInvoke(new Action(() => ShowSupportThread(t.Id, "已发送，客服回复后会出现在这里。", false))); }
                    return;
                }
                link.Log.Append("support", "接着说 not sent on #" + t.Id + ": " + failure);
                if (dialog.IsDisposed) return;
                send.Enabled = true; send.Text = "发送";
                // "not_found" disables replying for later dialogs.
                if (failure == "not_found") supportCanReply = false;
                line.Text = SupportThreads.ReplyFailure(failure);
                line.ForeColor = Palette.RedText; line.Visible = true;
                dialog.Fit();
        }
        void OpenSupportTicket(long id) {
            // Marshals onto the UI thread. The ticket thread opens only if the ticket is already
            // in supportTickets; otherwise the ticket list is shown.
            BeginInvoke(new Action(() => {
                ShowFromTray();
                if (supportTickets.Any(x => x.Id == id)) ShowSupportThread(id, "", false);
                else ShowSupportThreads();
            }));
        }
        /// <summary>
        /// Uploads at most the first three screenshots, one request each, and returns false if any
        /// upload failed. For example, with four shots and a timeout on the second, the third is
        /// still sent, the fourth is never tried, and the result is false.
        /// </summary>
        async Task<bool> UploadShots(List<byte[]> shots, long id, string token) {
            bool all = true;
            foreach (byte[] shot in shots.Take(3)) {
                string failure = null;
                try { await link.Api(SupportThreads.ShotRequest(token, id, shot), false); failure = null; }
                catch (ServerError e) { failure = e.Name; }
                catch (Exception e) { failure = e.GetType().Name; }
                if (failure == null) continue;
                all = false;
                link.Log.Append("support", "screenshot not sent on #" + id + ": " + failure);
                // "not_found" stops the remaining uploads, while any other failure moves on to the
                // next screenshot.
                if (failure == "not_found") break;
            }
            return all;
        }
}
}
