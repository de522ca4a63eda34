/*
 * Event handlers and thin adapters for the main window, which pass tray, network, login and
 * diagnostic calls on to the link, the environment checks and the Claude helpers. The largest
 * handler builds a dialog that copies Claude Code sessions from one account to another. Choosing a
 * source account rebuilds the target list and the session checkboxes, and the copy runs on a
 * background task. Closing the form either hides it or cancels the close, shuts Claude,
 * disconnects asynchronously and then closes again. Support threads are read behind a busy flag,
 * and the result is dropped if the sign-in token changed during the request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Priredor
{
	    public sealed partial class MainWindow : Form
	    {
	        /// <summary>
	        /// File extensions accepted as images, each lowercase with a leading dot.
	        /// </summary>
	        private static readonly string[] supportImageTypes = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

	        private sealed class ClaudeLineBlock
	        {
	            public string Account;
	            public string Line;
	            public string Name;
	            public bool Other;
	        }

	        /// <summary>
	        /// Returns at once while a Claude operation is busy or when fewer than two accounts
	        /// exist, because a copy needs a source and a different target.
	        /// </summary>
	        private void CarryClaudeSessions()
	        {
	            if (claudeBusy || claude.List.Accounts.Count < 2) return;
	            var accounts = claude.List.Accounts;
	            using (var d = new Dialog("带对话到别的号", 520))
	            {
	                d.Text_("只支持 Claude Code 里的对话（Claude 里点「</>」开的），普通聊天带不过去。"
	                    + "复制到另一个号后，切到那个号，在 Claude 左侧 Code 里点开接着聊；原来的号里还在。",
	                    9f, Palette.Ink2, after: 12);
	                // Marks the current account with an "in use" suffix so it is labelled the same
	                // way in both combo boxes.
	                Func<ClaudeAccount, string> name = a => a.Title + (a.Id == claude.List.Current ? "（正在用）" : "");
	                var pickers = new Panel { Size = new Size(472, 50) };
	                var source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Palette.Font(9.5f), Bounds = new Rectangle(0, 22, 216, 26) };
	                foreach (var a in accounts) source.Items.Add(name(a));
	                var target = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Palette.Font(9.5f), Bounds = new Rectangle(256, 22, 216, 26) };
	                pickers.Controls.AddRange(new Control[] {
	                    new Label { Text = "从哪个号", Font = Palette.Font(9f, true), ForeColor = Palette.Ink2, AutoSize = true, Location = new Point(0, 0) },
	                    source,
	                    new Label { Text = "→", Font = Palette.Font(12f, true), ForeColor = Palette.Ink3, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(216, 22, 40, 26) },
	                    new Label { Text = "带到哪个号", Font = Palette.Font(9f, true), ForeColor = Palette.Ink2, AutoSize = true, Location = new Point(256, 0) },
	                    target,
	                });
	                d.Add(pickers, 12);
	                var bar = new Panel { Size = new Size(472, 22) };
	                var count = new Label { Font = Palette.Font(9f, true), ForeColor = Palette.Ink2, AutoSize = true, Location = new Point(0, 3) };
	                bar.Controls.Add(count);
	                var links = new List<Label>();
	                // The links are laid out from right to left. Each label's right edge sits at
	                // the running position, then 12 px of gap is taken off, so the first word ends
	                // up rightmost. For example, a first label 40 px wide sits at x=432 and the
	                // next one ends at 420.
	                int right = 472;
	                foreach (var word in new[] { "全不选", "全选", "只选 24 小时内" })
	                {
	                    var l = new Label { Text = word, Font = Palette.Font(9f), ForeColor = Palette.Blue, AutoSize = true, Cursor = Cursors.Hand };
	                    bar.Controls.Add(l);
	                    right -= l.PreferredWidth;
	                    l.Location = new Point(right, 3);
	                    right -= 12;
	                    links.Add(l);
	                }
	                d.Add(bar, 6);
	                var list = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Size = new Size(472, 260), BackColor = Palette.Bg, Padding = new Padding(4) };
	                d.Add(list, 10);
	                // Error and result line, kept hidden until fail fills it in.
	                var message = d.Text_("", 9f, Palette.RedText, after: 8);
	                message.Visible = false;
	                var go = new FlatButton("带过去", FlatButton.Kind.Primary) { Size = new Size(472, 44), BackColor = Palette.Surface };
	                d.Add(go, 8);
	                d.Text_("带进正在用的号，要重开 Claude 才看得到。用中转或第三方模型开的会话，到官方号上可能接不上。", 8.5f, Palette.Ink3);
	                // Pairs each checkbox with its session; refresh rebuilds it, and the copy
	                // button reads the checked entries from it.
	                var picks = new List<KeyValuePair<CheckBox, ClaudeCodeSession>>();
	                // The copy button is enabled only when at least one box is checked and a
	                // target is selected.
	                void RefreshGo() { int n = picks.FindAll(p => p.Key.Checked).Count; count.Text = "选了 " + n + " 个"; go.Enabled = n > 0 && target.SelectedIndex >= 0; }
	                // Kept parallel to target.Items, so combo index i maps to targets[i]; the copy
	                // handler relies on this to find the target account.
	                var targets = new List<ClaudeAccount>();
	                Action changed = () => RefreshGo();
	                // DateTime subtraction ignores Kind, so the 24-hour window is correct only
	                // when LastActive is in UTC.
	                Func<ClaudeCodeSession, bool> recent = x => DateTime.UtcNow - x.LastActive < TimeSpan.FromDays(1);
	                // Rebuilds the target choices without the source account, then reloads the
	                // source's sessions as checkboxes.
	                Action refresh = () =>
	                {
	                    if (source.SelectedIndex < 0) return;
	                    var sid = accounts[source.SelectedIndex].Id;
	                    targets.Clear(); target.Items.Clear();
	                    foreach (var a in accounts) { if (a.Id == sid) continue; targets.Add(a); target.Items.Add(name(a)); }
	                    int ix = targets.FindIndex(a => a.Id == claude.List.Current);
	                    // When the source is the current account, ix is -1 and the first remaining
	                    // account is chosen. Setting the index fires SelectedIndexChanged, which
	                    // calls RefreshGo.
	                    target.SelectedIndex = ix < 0 ? 0 : ix;
	                    picks.Clear(); list.Controls.Clear();
	                    var found = ClaudeSessionCarry.Read(claude.Profile(sid));
	                    foreach (var s in found)
	                    {
	                        // Checked is set in the initializer, before the CheckedChanged handler
	                        // is attached, so filling the list does not fire changed per box; the
	                        // single changed() after the loop updates the count.
	                        var c = new CheckBox { Text = s.Title, Font = Palette.Font(9f), ForeColor = Palette.Ink, AutoSize = false, Size = new Size(450, 26), Margin = new Padding(4, 2, 4, 2), Cursor = Cursors.Hand, Checked = recent(s) };
	                        c.CheckedChanged += delegate { changed(); };
	                        list.Controls.Add(c);
	                        picks.Add(new KeyValuePair<CheckBox, ClaudeCodeSession>(c, s));
	                    }
	                    // With no sessions, picks stays empty, so the count reads zero and the
	                    // button stays disabled.
	                    if (found.Count == 0) list.Controls.Add(new Label { Text = "这个号的 Claude Code 里没有对话元数据。", Font = Palette.Font(9.5f), ForeColor = Palette.Ink2, AutoSize = true, Margin = new Padding(4, 8, 4, 8) });
	                    changed();
	                };
	                // The indexes follow the word order of the array above: 0 clears all boxes, 1
	                // checks all, 2 checks only the recent ones. Each change fires CheckedChanged
	                // and updates the count.
	                links[0].Click += delegate { foreach (var p in picks) p.Key.Checked = false; };
	                links[1].Click += delegate { foreach (var p in picks) p.Key.Checked = true; };
	                links[2].Click += delegate { foreach (var p in picks) p.Key.Checked = recent(p.Value); };
	                // Defaults the source to the current account, or to the first one when
	                // FindIndex gives -1. This is set before the handler is attached, so refresh
	                // is called explicitly afterwards.
	                source.SelectedIndex = Math.Max(0, accounts.FindIndex(a => a.Id == claude.List.Current));
	                source.SelectedIndexChanged += delegate { refresh(); };
	                target.SelectedIndexChanged += delegate { RefreshGo(); };
	                refresh();
	                // Shows the text and restores the button so the user can try again; it also
	                // shows the final result of a copy that did not close the dialog.
	                Action<string> fail = t => { message.Text = t; message.Visible = true; go.Enabled = true; go.Text = "带过去"; };
	                go.Click += async delegate
	                {
	                    var ids = new List<string>();
	                    foreach (var p in picks) if (p.Key.Checked) ids.Add(p.Value.Id);
	                    if (ids.Count == 0) { fail("还没选。"); return; }
	                    if (source.SelectedIndex < 0 || target.SelectedIndex < 0) return;
	                    // The target comes from the parallel targets list, not from the account
	                    // list, because the source was left out of it.
	                    var from = accounts[source.SelectedIndex].Id; var to = targets[target.SelectedIndex];
	                    go.Enabled = false; go.Text = "复制中…";
	                    // The copy runs on the thread pool so the dialog stays responsive. The
	                    // await resumes on the UI thread, so the controls below can be touched
	                    // directly.
	                    var r = await System.Threading.Tasks.Task.Run(() => ClaudeSessionCarry.Carry(claude, from, to.Id, ids));
	                    // The result is told apart by its prefix: the "all already there" text
	                    // closes the dialog and shows a message box. Any other result stays in the
	                    // dialog with a note about restarting Claude.
	                    if (r.StartsWith("全都已经在")) { d.Close(); MessageBox.Show(this, r, "带对话到别的号"); return; }
	                    // Ends the result with a full stop before the note is appended.
	                    if (!r.EndsWith("。")) r += "。";
	                    r += "不过 Claude 没有关掉，先重开 Claude 并切到「" + to.Title + "」再看——Claude 开着时带进去的，它也许已经自己从磁盘读过了。";
	                    fail(r);
	                };
	                // The using block disposes the dialog and its controls once Present returns.
	                Present(d);
	            }
	        }
	
	        /// <summary>
	        /// Reading Exception marks a faulted task's error as observed, so it is not raised
	        /// later as an unobserved task exception.
	        /// </summary>
	        private static void Abandon(System.Threading.Tasks.Task<Dictionary<string, object>> t) { var e = t.Exception; }
	
	        private static bool CleanPresent(ProxyFoundItem f) { return f.running; }
	
	        private static string CleanId(ProxyFoundItem f) { return ProxyCleanupCopy.Name(f.id); }

	        private bool Attributed(ServerLine l) { return l.Id == link.Prefs.Line; }

	        private static string ReadAvNames()
	        {
	            return Telemetry.AvNames(AppDomain.CurrentDomain.BaseDirectory);
	        }

	        private void ShowRepairOffer()
	        {
	            ShowFromTray();
	            OfferRepair();
	        }
	
	        private void BeginUpdateCheck()
	        {
	            // BeginInvoke queues the check on the UI thread; if the window handle is not ready
	            // it throws, and the check is then skipped silently.
	            try { BeginInvoke((Action)(() => CheckForUpdate(true))); } catch { }
	        }

	        private void OfferRepairFromApi(string code)
	        {
	            try { BeginInvoke((Action)(() => OfferRepair())); } catch { }
	        }

	        private Task ConfirmDisconnect()
	        {
	            return ConnectOrDisconnectAsync(false);
	        }

	        private Task<bool> ConfirmPin()
	        {
	            // Button2 makes "No" the default, so pressing Enter does not take the account from
	            // the other computer. The synchronous answer is wrapped in a completed task.
	            var r = System.Windows.Forms.MessageBox.Show(this, "这个账号正在另一台电脑上使用。\n\n切换到本机后，那台电脑会自动断开。要切换吗？", "切换到本机", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
	            return Task.FromResult(r == DialogResult.Yes);
	        }

	        /// <summary>
	        /// Address-change events can arrive on another thread, so the timer restart is
	        /// marshalled to the UI thread. Stopping and starting netSettle again on each event
	        /// means a burst of changes produces one tick after the last event. The catch covers a
	        /// handle destroyed between the check and BeginInvoke.
	        /// </summary>
	        private void AddressChanged(object s, EventArgs e)
	        {
	            try
	            {
	                if (IsHandleCreated && !IsDisposed)
	                    BeginInvoke((Action)(() => { netSettle.Stop(); netSettle.Start(); }));
	            }
	            catch (InvalidOperationException) { }
	        }

	        private void TrayOpen_(object s, EventArgs e) { ShowFromTray(); }

	        private void TrayRepair_(object s, EventArgs e)
	        {
	            ShowFromTray();
	            RepairNetwork();
	        }

	        private void TrayUpdate_(object s, EventArgs e) { CheckForUpdate(true); }

	        private void TraySupport_(object s, EventArgs e)
	        {
	            ShowFromTray();
	            ContactSupport();
	        }

	        private void TrayQuit_(object s, EventArgs e) { QuitFromMenu(); }

	        private void TrayShow_(object s, EventArgs e) { ShowFromTray(); }

	        // 提示的含义跟着弹出的这一趟走：过了有效期，同一台户上的下一次点击没有权利沿用这句
	        // 「点这里」去做别的——那等于让一条离去后的提示，对屏幕上此刻的事情说话。
	        private void balloonAction_handle(object s, EventArgs e)
	        {
	            // The pending action is used once: it is taken (or ShowFromTray if none), cleared
	            // before it runs, and then invoked, so a later click cannot repeat it.
	            var a = balloonAction ?? ShowFromTray;
	            balloonAction = null;
	            a();
	        }

	        /// <summary>
	        /// Clears the pending action only once at least one second has passed since the balloon
	        /// was shown; an event 0.4 s after showing keeps it.
	        /// </summary>
	        private void balloonAction_waited(object s, EventArgs e) { if ((DateTime.UtcNow - balloonShown).TotalSeconds >= 1) balloonAction = null; }

	        private void FormClosing_(object s, FormClosingEventArgs e)
	        {
	            // 点窗口右上角的 × 只收起到托盘，加速不停，下次打开直接是连好的
	            if (!exiting && e.CloseReason == CloseReason.UserClosing)
	            {
	                e.Cancel = true;
	                Hide();
	                return;
	            }

	            // On shutdown, Task Manager close or a prepared quit, the form closes straight
	            // away without waiting to disconnect.
	            bool handingOver = quitReady || e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing;
	            if (!handingOver && (link.Session != null || link.Connecting))
	            {
	                e.Cancel = true;

	                // quitting is set once the disconnect starts, so further close attempts while
	                // it runs stay cancelled and do nothing.
	                if (quitting) return;

	                // Claude 还在跑就先把它关掉，关完再退。
	                if (!claudeClosedForQuit && AIAppsRunning())
	                {
	                    // Once Claude is closed, the flag is set and Close re-enters this handler
	                    // past this branch. If CloseClaudeFirst returns false, the close simply
	                    // stays cancelled.
	                    BeginInvoke((Action)(async () =>
	                    {
	                        if (await CloseClaudeFirst("即将退出峰速加速器"))
	                        {
	                            claudeClosedForQuit = true;
	                            Close();
	                        }
	                    }));
	                    return;
	                }

	                quitting = true;
	                link.Summary = "正在断开并恢复网络…";
	                BeginDisconnectNote();
	                Render();
	                // The disconnect is deferred to the UI queue. exiting is set before Close so
	                // the re-entered handler passes the user-close check.
	                BeginInvoke((Action)(async () =>
	                {
	                    if (link.Session != null)
	                        await link.Disconnect();
	                    try { link.EndConnectRetry(); } catch { }
	                    heartbeat.Stop();
	                    retry.Stop();
	                    tray.Dispose();
	                    exiting = true;
	                    Close();
	                }));
	                return;
	            }
	            // Direct exit path: stop the timers and remove the tray icon.
	            heartbeat.Stop();
	            retry.Stop();
	            tray.Dispose();
	        }

	        private static bool ClearLoopbackProxy() { return EnvCheck.ClearDeadLoopbackProxy(); }

	        private static void RestoreChromeLanguage()
	        {
	            if (!ChromeTweaks.Running()) ChromeTweaks.RestoreLanguage();
	        }

	        private static bool ApplyClaudeBypass() { return ClaudeBypass.Apply(); }

	        private bool NotWarnedYet(string n) { return !guardWarned.Contains(n); }

	        private static bool ClearLoopbackProxyAgain() { return EnvCheck.ClearDeadLoopbackProxy(); }

	        private static bool FoundPresent(ProxyFoundItem f) { return f.present; }

	        private static int FoundServiceCount(ProxyFoundItem f)
	        {
	            object n;
	            // Returns 0 when parts is null, has no "services" key, or holds a value that is
	            // not a boxed int (a long, for instance).
	            return f.parts != null && f.parts.TryGetValue("services", out n) && n is int ? (int)n : 0;
	        }

	        private static string FoundId(ProxyFoundItem f) { return f.id; }

	        private static string FoundKey(ProxyFoundItem f) { return f.id; }

	        private void OpenLoginPage(string url)
	        {
	            // UseShellExecute lets the system open the URL in the default browser. A failure
	            // is swallowed, and the message below is still shown.
	            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
	            // Queued through BeginInvoke so LoginMessage runs on the UI thread even when this
	            // is called from a background thread.
	            BeginInvoke((Action)(() => LoginMessage("已在浏览器打开登录网页。在网页上点「允许」或登录后，这里会自动登录。", false)));
	        }

	        private static List<string> RunningOpenAIApps() { return OpenAIDesktopApps.Running(); }

	        private bool IsChosenLine(ServerLine l) { return l.Id == link.Prefs.Line; }

	        /// <summary>
	        /// Trace helpers share an 8000 ms limit and differ only in URL and the boolean flag.
	        /// </summary>
	        private static Dictionary<string, string> ClaudeTrace() { return EnvCheck.Trace("https://claude.ai/cdn-cgi/trace", true, 8000); }

	        private static Dictionary<string, string> ClaudeTracePlain() { return EnvCheck.Trace("https://claude.ai/cdn-cgi/trace", false, 8000); }

	        private static Dictionary<string, string> AnthropicApiTrace() { return EnvCheck.Trace("https://api.anthropic.com/cdn-cgi/trace", false, 8000); }

	        private static string ReadIPv6Exit() { return EnvCheck.IPv6Exit(5000); }

	        private static Dictionary<string, string> ChatGptTrace() { return EnvCheck.Trace("https://chatgpt.com/cdn-cgi/trace", true, 8000); }

	        private static Dictionary<string, string> OpenAIApiTrace() { return EnvCheck.Trace("https://api.openai.com/cdn-cgi/trace", false, 8000); }

	        private static string[] ReadDnsResolver() { return EnvCheck.DnsResolver(); }

	        private static List<string> ReadOtherAdapters() { return EnvCheck.OtherAdapters(); }

	        private static string CheckKey(KeyValuePair<string, bool> c) { return c.Key; }

	        private static string CatalogName(string id)
	        {
	            DirectApp app = DirectConnect.CatalogOf(id);
	            return app == null ? null : app.Name;
	        }

	        private static bool IsNamed(string n) { return n != null; }

	        private static bool CheckPassed(KeyValuePair<string, bool> c) { return c.Value; }

	        private static List<string> ReadRegisteredBrowsers() { return EnvCheck.RegisteredBrowsers(); }

	        /// <summary>
	        /// A colon in the address marks the IPv6 text form. The indexer throws if a non-null
	        /// trace has no "ip" key.
	        /// </summary>
	        private static bool IsIPv6Trace(Dictionary<string, string> t) { return t != null && t["ip"].Contains(":"); }

	        private static string TraceIp(Dictionary<string, string> t) { return t["ip"]; }

	        private bool HasSession() { return link.Session != null; }

	        private bool IsLinkConnected() { return link.Phase == UIPhase.Connected; }

	        private string ChosenLine() { return link.Prefs.Line; }

	        private void ChooseLine(string l)
	        {
	            // Saves right away, so the chosen line persists across restarts.
	            link.Prefs.Line = l;
	            SavePrefs();
	        }

	        private string LinkFailure() { return link.LastFailure; }

	        private bool HasFallback() { return link.FallbackReason != null; }

	        private bool IsReconnecting() { return link.Reconnecting; }

	        private Task<bool> CloseClaudeBeforeDisconnect() { return CloseClaudeFirst("即将断开连接"); }

	        private string TitleOfLine(string l) { return link.LineTitle(l); }

	        private void LogClaude(string t) { link.Log.Append("claude", t); }

	        private void ShowClaudeNote(string t)
	        {
	            // Copies the field to a local so the check and the update use the same object. A
	            // running progress takes the text as its current step; otherwise it becomes a
	            // standalone note and the window is redrawn.
	            var p = claudeProgress;
	            if (p != null && p.Phase == ClaudeProgress.Phases.Running)
	            {
	                p.Now = t;
	                ProgressChanged(p);
	            }
	            else
	            {
	                claudeNote = t;
	                Render();
	            }
	        }

	        private async void Shown_(object s, EventArgs e)
	        {
	            // 7200000 ms is two hours.
	            supportTimer.Interval = 7200000;
	            supportStarted = true;
	            await LoadSupportThreads();
	        }

	        private async Task<bool> ReadSupportThreads()
	        {
	            // Returns false without a request when not signed in, when support is unavailable
	            // on this server, or when a read is already in flight. supportReading is reset in
	            // finally on every path.
	            if (!SupportSignedIn || supportOff || supportReading) return false;
	            var token = link.State.Token;
	            var customer = SupportCustomer;
	            supportReading = true;
	            try
	            {
	                var d = await link.Api(SupportThreads.MineRequest(token), true);
	                // The token was captured before the await, so a sign-out or account switch
	                // during the request discards this result.
	                if (link.State == null || link.State.Token != token) return false;
	                var mine = SupportThreads.Parse(d);
	                supportTickets = mine.Tickets;
	                supportCanReply = mine.CanReply;
	                supportAccount = customer;
	                // The hint is set to the customer only when the seen record reports fresh
	                // tickets; otherwise it is cleared.
	                supportHint = new SupportSeen(customer, null).Fresh(mine.Tickets).Count == 0 ? null : customer;
	                // Due compares the tickets with two seen records, the second stored at
	                // NotifiedPath; each ticket it returns is notified.
	                foreach (var t in SupportNotify.Due(mine.Tickets, new SupportSeen(customer, null), new SupportSeen(customer, SupportSeen.NotifiedPath)))
	                    NotifySupportAnswer(t);
	                RefreshSupportHint();
	                return true;
	            }
	            catch (ServerError x)
	            {
	                // not_found sets supportOff, so every later read returns early at the first
	                // guard; the hint is cleared and the account area laid out again.
	                if (x.Name == "not_found")
	                {
	                    link.Log.Append("support", "我的反馈: not on this server");
	                    supportOff = true;
	                    supportHint = null;
	                    RefreshSupportHint();
	                    LayoutAccount();
	                }
	                else link.Log.Append("support", "我的反馈 not read: " + x.Name);
	                return false;
	            }
	            catch (Exception x)
	            {
	                // Any other failure is logged by exception type name only and reported as
	                // false.
	                link.Log.Append("support", "我的反馈 not read: " + x.GetType().Name);
	                return false;
	            }
	            finally
	            {
	                supportReading = false;
	            }
	        }
	    }
	}
