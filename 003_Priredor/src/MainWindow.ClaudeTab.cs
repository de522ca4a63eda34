/*
 * Runs the Claude tab of the main window. RenderClaude rebuilds every card and account row from
 * the connection state in `link` and the account, app and profile state in `claude`. Row clicks go
 * through ClaudeRowAction to a switch, a login or a takeover. Those flows share one progress
 * object held in `claudeProgress`, and ShowProgress, HideProgress, ProgressFail and ProgressDone
 * act on it only while it is still the current one. Slow work runs on Task.Run and comes back to
 * the UI thread through await or Post. When an account has its own line, ConnectLine or
 * ConnectLineTo must land on that line before Claude opens on the account, and the flags
 * `claudeWaiting`, `claudeBusy` and `claudeNote` carry state between the flows and the next
 * render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Recomputes every control on the Claude tab from current state. A visibility flag is
        /// compared with its previous value so LayoutClaude runs only when a card appears or
        /// disappears, or when the usage key changes. LayoutClaude also runs once unconditionally
        /// at the end.
        /// </summary>
        private void RenderClaude()
        {
            ServerLine selectedLine = link.Lines.FirstOrDefault(l => l.Id == link.Prefs.Line);
            // The region card needs a bound region, an open session and a selected line that still
            // exists, and that line's Region must equal claudeRegionLine.
            bool region = claudeBound != null && link.Session != null && selectedLine != null
                && selectedLine.Region == claudeRegionLine;
            if (region)
            {
                // Green means the bound line is the region line itself, and red means it is
                // another line in the same region. BackColor mirrors Fill so the card's background
                // matches.
                bool inside = claudeBound == claudeRegionLine;
                claudeRegion.Fill = inside ? Palette.GreenBg : Palette.RedBg;
                claudeRegion.Border = inside ? Palette.GreenLine : Palette.RedLine;
                claudeRegion.BackColor = claudeRegion.Fill;
                claudeRegion.Invalidate();
            }
            // Caching the last state in claudeShowRegion avoids a relayout on every render when
            // nothing changed.
            if (region != claudeShowRegion)
            {
                claudeShowRegion = region;
                LayoutClaude();
            }
            FreeTier free = AccountPolicy.Free(link.Account);
            // The free-tier card shows only while connected, and only on the line the free tier
            // belongs to.
            bool showFree = free != null && link.Session != null && link.Prefs.Line == free.Line;
            if (showFree != claudeShowFree)
            {
                claudeShowFree = showFree;
                LayoutClaude();
            }
            // `present` means the desktop app is installed. Note that the next line reads
            // claude.Profiles directly.
            bool present = claude.Profiles != null
                && new ClaudeDesktopApp().Installed;
            bool live = claude.Profiles.LiveExists;
            ClaudeAccountList list = claude.List;
            // `running` covers the tab's own busy flag, an open progress, foreground link work
            // (background work does not count) and a connection in progress. It disables the add,
            // SK, carry and row buttons.
            bool running = (claudeBusy || claudeProgress != null
                || (link.Busy && !link.BackgroundBusy) || link.Connecting);
            bool canWeb = ClaudeWeb.Available;
            // Accounts can be added through either the desktop app or the web chat, so one of the
            // two is enough.
            bool canAdd = present || canWeb;
            claudeMissing.Visible = claudeShowMissing = !present;
            // && binds tighter than ||, so the adopt card shows when the app is installed and
            // either there are no saved accounts but a live login exists, or a stray account was
            // reported.
            claudeAdoptCard.Visible = claudeShowAdopt
                = present && (list.Accounts.Count == 0 && live || claude.StrayAccount);
            claudeAdopt.Enabled = !claudeBusy;
            claudeAdd.Visible = claudeShowAdd = canAdd;
            claudeAdd.Enabled = !running;
            bool sk = present && claude.SK != null;
            // With SK off, an empty dictionary makes every lookup below miss, so no SK text or
            // reminder appears.
            Dictionary<string, ClaudeSKEntry> sks = sk ? ClaudeSKEntries
                : new Dictionary<string, ClaudeSKEntry>();
            claudeSK.Visible = claudeShowSK = sk;
            claudeSK.Enabled = !running;
            // Builds one (title, days left) pair per saved account that has an SK entry. For
            // example, two such accounts with 5 and 2 days left give two pairs for the reminder
            // text.
            List<KeyValuePair<string, int>> left = list.Accounts
                .Where(a => sks.ContainsKey(a.Id))
                .Select(a => new KeyValuePair<string, int>(
                    a.Title, sks[a.Id].DaysLeft(DateTime.UtcNow)))
                .ToList();
            // A null reminder becomes an empty string so later text handling never meets null.
            claudeSKReminder = ClaudeSKText.Reminder(left) ?? "";

            // The reminder card is shown whenever at least one account has an SK entry, whatever
            // its days left.
            claudeSKCard.Visible = claudeShowSKCard = left.Count > 0;
            claudeSKCard.Invalidate();
            claudeNoteLabel.Text = claudeNote;
            claudeNoteLabel.Visible = claudeNote.Length > 0;
            claudeShowSteps = ClaudeLook.IntroShown(list.Accounts.Count);
            claudeChecksView.Set(claudeChecks);
            claudeFlashLabel.Text = claudeFlashText;
            // The sessions card only makes sense with two or more saved accounts to carry sessions
            // between.
            claudeSessionsCard.Visible = claudeShowSessions = present && list.Accounts.Count >= 2;
            claudeUnify.Checked = claudeSessions.Unified;
            claudeUnify.Enabled = !claudeBusy;
            claudeCarry.Enabled = !running;
            claudeTerminalFollow.Checked = claude.Terminal != null;
            claudeTerminalFollow.Enabled = !claudeBusy;
            if (claudeProgress != null) claudeProgressView.BringToFront();
            RefreshClaudeUsage();
            // The usage card needs usage data and a session, and it hides while the tab is busy. A
            // changed key forces a relayout even when visibility stays the same.
            bool usage = claudeUsage != null && link.Session != null && !claudeBusy;
            string key = usage ? claudeUsage.Key : "";
            if (usage != claudeShowUsage || key != claudeUsageKey)
            {
                claudeShowUsage = usage;
                claudeUsageKey = key;
                LayoutClaude();
            }
            claudeUsageCard.Invalidate();

            // Rows are rebuilt only when the sequence of ids differs, and order counts: swapping
            // two accounts rebuilds every row. Old rows are removed from the page and disposed
            // before new ones are added.
            if (!claudeRows.Select(r => r.Id)
                    .SequenceEqual(list.Accounts.Select(a => a.Id)))
            {
                foreach (ClaudeRow r in claudeRows)
                {
                    claudePage.Controls.Remove(r);
                    r.Dispose();
                }
                claudeRows.Clear();
                foreach (ClaudeAccount a in list.Accounts)
                {
                    var row = new ClaudeRow(a.Id);
                    // Copying the id into a local gives each row's handlers their own account id
                    // to capture.
                    string id = a.Id;
                    row.Action.Click += (s, e) => ClaudeRowAction(id);
                    row.Web.Click += (s, e) => ClaudeRowAction(id, true);
                    row.Edit.Click += (s, e) => ManageClaude(id);
                    // These handlers discard the returned tasks, so each async action runs on its
                    // own without the click waiting.
                    row.Remove.Click += (s, e) => _ = ConfirmRemoveClaudeAccount(id);
                    row.Sk.Click += (s, e) => _ = AddSK(id);
                    row.Key.Click += (s, e) => _ = HideSK(id);
                    claudeRows.Add(row);
                    claudePage.Controls.Add(row);
                }
            }
            // This pass runs on every render and refreshes text, colours and enabled states on the
            // existing rows.
            foreach (ClaudeRow row in claudeRows)
            {
                ClaudeAccount a = list.Find(row.Id);
                // Skips a row whose account disappeared from the list since the rows were built.
                if (a == null) continue;
                bool current = a.Id == list.Current;
                ServerLine line = link.Lines.FirstOrDefault(l => l.Id == a.Line);
                row.Title = a.Title;
                row.InUse = current;
                // A missing line shows a fixed "line no longer available" text. Otherwise the text
                // comes from the line's display name, availability and fullness.
                row.LineText = line == null ? "线路已不可用"
                    : ClaudeLook.RowLine("", AccountLook.Look(line).Name, line.Available, line.Full);
                // The exit point: where this account's Claude traffic really leaves
                // from. Hover to read it.
                row.LineTip = line != null && !string.IsNullOrEmpty(line.Exit)
                    ? line.Exit : null;
                // A fallback glyph stands in when the account's line is gone.
                row.Icon = line != null ? AccountLook.Look(line).Icon : '\uE7BA';
                // The label prefix, with its " · " separator, is used only when the account has
                // both an email and a label.
                string when = a.Email != null && !string.IsNullOrEmpty(a.Label)
                    ? a.Label + " · " : "";
                // Only the current account uses the real sign-in state. Every other row is treated
                // as signed in so it shows its last-used text.
                ClaudeSignIn signIn = current ? claudeSignIn
                    : new ClaudeSignIn { Kind = "signed_in" };
                if (signIn == null)
                {
                    // The state reader hasn't answered yet — unknown, not wrong.
                    row.Used = when + "还没登录";
                    row.UsedColor = Palette.AmberBanner;
                }
                else if (signIn.Kind == "other")
                {
                    row.Used = "Claude 里登录的是 " + signIn.Other
                        + "，不是这个邮箱";
                    row.UsedColor = Palette.RedText;
                }
                else if (signIn.Kind == "duplicate")
                {
                    ClaudeAccount twin = list.Find(signIn.Other);
                    row.Used = "Claude 里登录的是 "
                        + (twin != null ? twin.Title.Split('@')[0] : "另一个已添加的号");
                    row.UsedColor = Palette.RedText;
                }
                else
                {
                    // When Used returns null and there is a label, the text ends with " · ". The
                    // next line trims it, so "Work · " becomes "Work".
                    row.Used = when + (ClaudeLook.Used(a.LastUsed, current, DateTime.UtcNow) ?? "");
                    if (row.Used.EndsWith(" · ")) row.Used = row.Used.Substring(0, row.Used.Length - 3);
                    row.UsedColor = Palette.Ink4;
                }
                ClaudeSKEntry skEntry;
                bool hasSK = sks.TryGetValue(a.Id, out skEntry);
                if (hasSK)
                {
                    // The SK days are appended after a separator. Three days or fewer turns the
                    // line amber, which also overrides the red used for the wrong-login cases.
                    int daysLeft = skEntry.DaysLeft(DateTime.UtcNow);
                    row.Used = row.Used + (row.Used.Length > 0 ? " · " : "")
                        + ClaudeSKText.Row(daysLeft);
                    if (daysLeft <= 3) row.UsedColor = Palette.AmberBanner;
                }
                row.Sk.Text = ClaudeSKText.Link(hasSK);
                row.SkShown = sk;
                row.Sk.Enabled = !running && canAdd;
                row.KeyShown = hasSK;
                row.Key.Enabled = !claudeBusy;
                // Not current gives "switch to this account". Current with a duplicate sign-in
                // offers taking Claude's side. Otherwise it offers opening Claude.
                row.Action.Text = !current ? "切换到这个号"
                    : signIn != null && signIn.Kind == "duplicate" ? "以 Claude 为准"
                    : "打开 Claude";
                row.Action.Enabled = row.Edit.Enabled = row.Remove.Enabled
                    = row.Web.Enabled = !running && canAdd;
                // The web button appears only when both the web chat is available and the desktop
                // app is installed.
                row.WebShown = canWeb && present;
                row.Show();
            }
            // Layout runs once more after the row updates because row text and visibility may
            // change row heights.
            LayoutClaude();
        }

        /// <summary>
        /// Picks the action for a row click: cancel a pending wait, take over, log in or switch.
        /// </summary>
        private void ClaudeRowAction(string id, bool web = false)
        {
            // A click while a switch is waiting always cancels that wait first. Clicking the same
            // account that was waiting stops there, so the second click means "never mind".
            if (claudeWaiting != null)
            {
                string back = claudeWaiting;
                claudeWaiting = null;
                HideProgress(claudeProgress);
                if (back == id) return;
            }
            // With the desktop app and a duplicate sign-in, clicking either the twin or the
            // current row takes over to the twin. The current account when not signed in goes to
            // login, and every other case is a plain switch.
            if (!web && claude.Desktop.Installed && claudeSignIn != null
                && claudeSignIn.Kind == "duplicate"
                && (id == claudeSignIn.Other || id == claude.List.Current))
                _ = TakeOverClaude(claudeSignIn.Other);
            else if (id == claude.List.Current
                && (claudeSignIn == null || claudeSignIn.Kind != "signed_in"))
                _ = LoginClaude(id, web);
            else
                _ = ClaudeRowSwitch(id, web);
        }

        // Leading "「…」 等 N 个会话" when the work is named.
        private static string WorkText(List<string> work)
        {
            // Drops the generic placeholder title, removes repeats and keeps at most three quoted
            // names. For example, ["A","A","B",placeholder] gives "「A」、「B」 等 4 个会话", and three
            // placeholders with no names give "3 段对话".
            var named = work.Where(t => t != "一段对话")
                .Distinct().Take(3).Select(t => "「" + t + "」").ToList();
            return named.Count == 0
                ? (work.Count > 1 ? work.Count + " 段对话" : "一段对话")
                : string.Join("、", named)
                  + (work.Count > named.Count ? " 等 " + work.Count + " 个会话" : "");
        }

        /// <summary>
        /// Claude is in the middle of doing something and you asked to switch.
        /// Wait, cancel, or go ahead anyway. -1 when dismissed.
        /// </summary>
        private int AskClaudeAtWork(List<string> work, string doing, string go, bool wait)
        {
            // Starts at -1, so closing the dialog any way other than the buttons reads as
            // dismissed.
            int answer = -1;
            using (var d = new Dialog("Claude 正在干活，先不" + doing, 440))
            {
                d.Text_(WorkText(work) + "还在跑。"
                    + "现在" + doing + "会中断当前任务："
                    + "要先退出 Claude，正在生成的回复、Code 里跑的命令会停在半路"
                    + "（已经说过的不会丢，回来能接着聊）。"
                    + (wait
                        ? "\n\n建议等它做完：蜂速会看着，它一停下就自动切。"
                        : "\n\n建议等它做完再来。"), 9.5f, Palette.Ink2, false, 14);
                // The wait button, which answers 0, exists only when waiting is offered. When it
                // is absent, cancel becomes the primary button below.
                if (wait)
                {
                    var keep = new FlatButton("等它做完再切", FlatButton.Kind.Primary)
                    {
                        Size = new Size(392, 44),
                        BackColor = Palette.Surface
                    };
                    d.Add(keep, 8);
                    keep.Click += (s, e) => { answer = 0; d.Close(); };
                }
                var cancel = new FlatButton("取消",
                    wait ? FlatButton.Kind.Flat : FlatButton.Kind.Primary)
                {
                    Size = new Size(392, wait ? 40 : 44),
                    BackColor = Palette.Surface
                };
                // Spacing after cancel depends on whether the wait button sits above it.
                d.Add(cancel, wait ? 0 : 8);
                var go_ = new FlatButton(go, FlatButton.Kind.Link)
                {
                    Size = new Size(392, 32),
                    BackColor = Palette.Surface
                };
                d.Add(go_, 0);
                cancel.Click += (s, e) => { answer = -1; d.Close(); };
                // Go ahead answers 1. The caller treats 0 as wait, 1 as proceed and anything else
                // as cancelled.
                go_.Click += (s, e) => { answer = 1; d.Close(); };
                Present(d);
            }
            return answer;
        }

        /// <summary>
        /// May a background switch happen right now? It may unless Claude is
        /// clearly busy — and then only after you confirm.
        /// </summary>
        private async Task<bool> ClaudeIdleOrConfirmed(string doing, string go)
        {
            List<string> work;
            SessionActivity.Liveness busy;
            // Any failure reading the work or liveness counts as idle, so the switch is allowed
            // rather than blocked.
            try
            {
                work = claude.WorkInProgress();
                busy = claude.Liveness();
            }
            catch { return true; }
            // Idle means no work listed and a liveness other than Running. Only then is the switch
            // allowed without asking.
            if ((work == null || work.Count == 0)
                && busy != SessionActivity.Liveness.Running) return true;
            // The wait choice is offered only when there is named work to wait for.
            int answer = await Task.Run(() => AskClaudeAtWork(work ?? new List<string>(),
                doing, go, work != null && work.Count > 0));
            // Waiting returns false but keeps claudeBackgroundNote. Cancel or dismiss clears it,
            // and only answer 1 proceeds.
            if (answer == 0) return false;
            if (answer != 1)
            {
                claudeBackgroundNote = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves when the terminal Claude is not running any more.
        /// </summary>
        /// <returns>
        /// True once no terminal Claude runs: it was closed, or none was open.
        /// </returns>
        private Task<bool> TerminalClosed() { return Task.Run(() =>
        {
            // Ensures the "close that window" hint is posted only once per wait, however many
            // polls follow.
            bool hinted = false;
            // This polls once a second until the terminal is gone or was already closed (both
            // true). There is no time limit; it waits as long as the window stays open.
            for (;;)
            {
                System.Threading.Thread.Sleep(1000);
                GC.Collect();
                Exception err;
                // Gone and AlreadyClosed both end the wait as true. Any other result keeps
                // polling.
                TerminalCloseResult r = claude.TerminalClose(out err);
                if (r == TerminalCloseResult.Gone) return true;
                if (r == TerminalCloseResult.AlreadyClosed) return true;
                if (!hinted)
                {
                    hinted = true;
                    Post(() =>
                    {
                        // The hint only updates a switch progress that has not failed, moving it
                        // to step 3.
                        if (claudeProgress != null && claudeProgress.Flow == ClaudeProgress.Flows.Switch
                            && claudeProgress.Phase != ClaudeProgress.Phases.Failed)
                            claudeProgress.At(3, "关掉那个窗口，就继续");
                    });
                }
            }
        }); }


        /// <summary>
        /// The switch was already asked for, and what is running has just been
        /// shut — which is the condition it has been waiting for.
        /// </summary>
        private async Task GoNowSwitch(string id, bool web, ClaudeProgress p)
        {
            // An empty NowTitle gives a generic note instead of naming what finished.
            string name = p.NowTitle;
            claudeNote = name.Length > 0 ? "现在安全了：" + name + "。" : "这就换。";
            ShowProgress(p);
            // Passing p tells SwitchClaude the wait is already over, so it skips its busy check
            // and dialog.
            await SwitchClaude(id, web, p);
        }

        /// <summary>
        /// What is running has finished — open the window that was waiting for it.
        /// </summary>
        private Task BackgroundDone()
        { return Task.Run(async () =>
        {
            // Restart failures are ignored. The rest is posted to the UI thread, and any exception
            // there is swallowed.
            try { claude.Desktop.Restart(); } catch { }
            Post(() => { try
            {
                ClaudeEntrance e = claudeEntrance;
                // Snapshots the entrance and its generation so the checks below can tell whether a
                // newer entrance replaced this one.
                int gen = claudeEntranceGen;
                claudeNote = "";
                claude.LogMainTiming(
                    "opened Claude again " + ClaudeProgress.Short((int)claudeWaitStarted.Elapsed.TotalSeconds) + " after the paragraph finished");
                // The signal carries the current UTC time in round-trip ISO 8601 form.
                string signal = "closed at " + DateTime.UtcNow.ToString("O");
                _ = WatchForStampedClaude(signal);
                _ = OpenClaude(claudeOpenId);
                // Other windows are described only when this is still the same entrance and
                // generation, no windows were counted yet, and another Claude is present.
                if (e != null && ReferenceEquals(claudeEntrance, e)
                    && claudeEntranceGen == gen && claudeEntrancePeek.OtherCount == 0
                    && claudeEntrancePeek.OtherClaude())
                {
                    ClaudeEntrance forId = e;
                    // The continuation runs on the UI context. It does nothing if the entrance was
                    // replaced while the description ran.
                    _ = Task.Run(() => DescribeOtherWindows(e, gen)).ContinueWith(delegate
                    {
                        if (!ReferenceEquals(claudeEntrance, forId)) return;
                        // Exactly two names sets the count to two and re-renders so the entrance
                        // shows it.
                        if (forId.OtherNames.Count == 2)
                        {
                            forId.OtherCount = 2;
                            Render();
                        }
                        string was = ClaudeEntrance.Another(forId.OtherCount);
                        // Logs the outcome unless Another returns "这次".
                        if (was != "这次")
                            link.Log.Append("claude", "opened Claude again with no say in what was open; " + was + " window(s) behind it, " + (forId.OtherCount == 0 ? "never looked at" : "all of them named by now"));
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
                _ = RunDeferredUpdate();
            } catch { } });
        }); }

        /// <summary>
        /// Switch the Claude Desktop login to another account. Only the login
        /// changes.
        /// </summary>
        private async Task SwitchClaude(string id, bool web = false, ClaudeProgress p = null)
        {
            // An unknown id ends the switch silently, before any progress is shown.
            ClaudeAccount target = claude.List.Find(id);
            if (target == null) return;
            // A progress passed in means the caller already waited for Claude to be free. In that
            // case the busy check and dialog are skipped.
            bool openApp = p != null;
            if (!openApp) p = SwitchProgress(id);
            // `reopened` is true when Claude was opened by this tab before or a live profile
            // exists. It only changes the wording of hints.
            bool reopened = claudeOpened || claude.Profiles.LiveExists;
            List<string> shown = claude.ShownNames();
            // web_ can be true even when web is false, because a missing desktop app falls back to
            // the web chat.
            bool web_ = ClaudeUsesWeb(web);
            if (!openApp)
            {
                // The desktop checks count only for a desktop switch. Session liveness counts
                // either way. For example, a web switch with the app open is still busy if a
                // session is Running.
                bool busy = (!web_ && await Task.Run(() => claude.Desktop.IsRunning()))
                    || (!web_ && claude.RestartPending)
                    || await Task.Run(() => claude.Liveness() == SessionActivity.Liveness.Running);

                // Busy without an installed app or a WsPrefix leaves nothing to stop, so the
                // switch logs the failure, leaves a hint and ends.
                if (busy && !claude.Desktop.Installed && claude.WsPrefix == null)
                {
                    claude.Log(claude.Desktop.LastFailure);
                    p.Hint = "Claude 开着，先退出它，再来换号。";
                    return;
                }
                if (busy)
                {
                    // Answer 0 records the waiting id, shows step 2 and hands off to
                    // WaitThenSwitch. Cancel hides the progress, and answer 1 falls through to
                    // switch now.
                    int answer = await Task.Run(() => AskClaudeAtWork(new List<string>(),
                        "切号", "等它做完再切", true));
                    if (answer == 0)
                    {
                        claudeWaiting = id;
                        claudeBackgroundNote = true;
                        p.Hint = "等当前这段话做完，蜂速就会自动切过去。"
                            + (reopened ? "你现在用的这段对话不会中断。"
                                : "关掉那个窗口就行，悬浮窗会继续自动切。");
                        p.At(2);
                        ShowProgress(p);
                        await WaitThenSwitch(id, web, p, shown);
                        return;
                    }
                    if (answer != 1)
                    {
                        claudeBackgroundNote = false;
                        HideProgress(p);
                        return;
                    }
                }
            }
            Exception aerr;
            // Clears any note so old text does not sit beside the new switch.
            claudeNote = "";
            try
            {
                if (!web_)
                {
                    // The previous account's short title feeds the step-1 message and the
                    // write-back log.
                    ClaudeAccount wasAccount = claude.List.Current != null
                        ? claude.List.Find(claude.List.Current) : null;
                    string from = wasAccount != null
                        ? ClaudeProgress.Short(wasAccount.Title) : null;
                    if (!openApp)
                    {
                        // With a previous account, the step-1 text is empty when Claude was
                        // reopened and a reassurance otherwise. With no previous account, the text
                        // is null.
                        p.At(1, from == null ? null : (reopened ? "" :
                            "你" + from + "的对话在你重新打开 Claude 之前就安全了，这是重新开始的位置。"));
                        ShowProgress(p);
                    }
                    await Task.Run(() =>
                    {
                        // An open failure is thrown inside Task.Run and rethrown by the await into
                        // the catch below. Sessions are carried and claudeOpened is set only after
                        // a successful open.
                        bool opening = claude.Open(id, out aerr);
                        if (!opening) throw aerr;
                        ClaudeSessionCarry.AfterSwitch(claude, id, claudeSessions, sessionLedger);
                        claudeOpened = true;
                    });
                    // The account's own line is connected before Claude starts on it; when it is
                    // not, the card offers to connect it.
                    if (target.Line != null && !await ConnectLine(target.Line))
                    {
                        // Records the block that ProgressFail consumes to show a connect-the-line
                        // card instead of a generic failure.
                        claudeLineBlock = new ClaudeLineBlock { Account = id, Line = target.Line, Name = LineName(target.Line) ?? "它的线路" };
                        throw new ClaudeProfileException("line");
                    }
                    await Task.Run(() =>
                    {
                        // Starts the app only when it is not already running. A failed start is
                        // thrown to the catch below.
                        if (!claude.Desktop.IsRunning()
                            && !claude.Desktop.Start(out aerr)) throw aerr;
                    });
                    p.At(2, "切换成功。今后的对话都会算进这个号，已经存下的 Claude Code 进度一直跟着你走。");
                    // Logs the elapsed time, the previous account and the names shown before the
                    // switch.
                    claude.WriteBackToLog(p.Elapsed, from, shown);
                    ShowProgress(p);
                    if (claude.List.WantsLock(id))
                        claudeNote = "想保住这个房间就点登录，蜂速会看着登录窗口再把对话关上。";
                    // A short pause before BringForward gives the new window time to appear.
                    await Task.Delay(500);
                    claude.Desktop.BringForward();
                    _ = VerifyClaudeTask(id);
                    _ = OfferEntrance(id, reopened);
                    _ = RunDeferredUpdate();
                    // Checks are cleared before the refresh so stale results for the old account
                    // never show.
                    claudeChecks.Clear();
                    _ = RefreshClaudeChecks(id);
                }
                else
                {
                    p.At(1);
                    ShowProgress(p);
                    Exception werr = null;
                    // The callback runs inside the web flow. On a successful open it clears the
                    // stored config and the web copy, ignoring failures in either.
                    bool opened = OpenClaudeWebFlow(config =>
                    {
                        p.At(2, "在网页上开这个号。换过去之前，蜂速过会儿还会问你一次。");
                        p.Pacing = "";
                        ShowProgress(p);
                        claude.OpenWeb(id, out werr);
                        if (werr == null)
                        {
                            try { ClaudeWeb.ClearStored(config); } catch { }
                            try { claude.ClearWebCopy(); } catch { }
                        }
                        ClaudeFlash flash = ClaudeFlash.Read();
                        // A "switched" flash with Refresh set is logged once and then cleared so
                        // it is not logged again.
                        if (flash != null && flash.Kind == "switched" && flash.Refresh)
                        {
                            link.Log.Append("claude", ClaudeFlash.Log(flash.Kind, flash.Refresh, claudeFlashAt, DateTime.UtcNow));
                            ClaudeFlash.Clear();
                        }
                    });
                    // A successful web open logs and returns. The progress stays for the follow-up
                    // verification.
                    if (opened)
                    {
                        link.Log.Append("claude", "switched to " + target.Title + " in the web chat");
                        await Task.Delay(500);
                        claude.Desktop.BringForward();
                        _ = VerifyClaudeTask(id);
                        return;
                    }
                    // Cancelling the web chat is an answer, not something wrong with
                    // the switch.
                    if (werr is ClaudeCancelled)
                    {
                        link.Log.Append("claude", "web chat: cancelled");
                        HideProgress(p);
                        return;
                    }
                    // When web was chosen only because the desktop app is missing, the switch
                    // fails with a retry that forces the desktop path.
                    if (web_ && !web)
                    {
                        link.Log.Append("claude", "web chat: needs Claude Desktop");
                        ProgressFail(p, "需要用 Claude Desktop",
                            () => SwitchClaude(id, false));
                        return;
                    }
                    // Any other web failure falls back to a profile switch followed by a stop and
                    // start of the desktop app.
                    link.Log.Append("claude", "web chat: " + (werr == null ? "not switched" : werr.Message));
                    p.At(1);
                    await Task.Run(() =>
                    {
                        claude.Switch(id, out werr);
                        // The app is restarted only when the profile switch succeeded. A failure
                        // is thrown after the await.
                        if (werr == null) { claude.Desktop.Stop(); claude.Desktop.Start(); }
                    });
                    if (werr != null) throw werr;
                    p.At(2, "切换成功。今后的对话都会算进这个号，已经存下的 Claude Code 进度一直跟着你走。");
                    claude.WriteBackToLog(p.Elapsed, null, shown);
                    ShowProgress(p);
                    // The lock note appears only when the connector can be installed.
                    if (claude.List.WantsLock(id) && claude.CanInstallConnector)
                        claudeNote = "登录窗口开着，你做完登录它就自己关。";
                    await Task.Delay(500);
                    claude.Desktop.BringForward();
                    _ = VerifyClaudeTask(id);
                    _ = OfferEntrance(id, reopened);
                    claudeChecks.Clear();
                    _ = RefreshClaudeChecks(id);
                }
            }
            catch (Exception e)
            {
                // Profile and write-back errors are logged with the profiles' last failure. Other
                // errors also get their location through LogClaudeFailure.
                if (e is ClaudeProfileException || e is ClaudeWriteBackMissing)
                    link.Log.Append("claude", e.Message + (claude.Profiles.LastFailure != null
                        ? " " + claude.Profiles.LastFailure : ""));
                else LogClaudeFailure("claude", e);
                // A missing write-back just hides the progress. Every other failure shows a card
                // whose retry repeats the same switch.
                if (e is ClaudeWriteBackMissing) HideProgress(p);
                else ProgressFail(p, ClaudeErrorText(e), () => SwitchClaude(id, web));
            }
        }

        private ClaudeProgress SwitchProgress(string id)
        {
            // Returns null for an unknown account, and every method that uses the result must
            // allow for that.
            ClaudeAccount target = claude.List.Find(id);
            if (target == null) return null;
            ClaudeAccount from = claude.List.Current != null
                ? claude.List.Find(claude.List.Current) : null;
            var p = new ClaudeProgress(ClaudeProgress.Flows.Switch,
                from != null ? ClaudeProgress.Short(from.Title) : null,
                ClaudeProgress.Short(target.Title));
            p.Now = "正在看 Claude 有没有在干活…";
            ShowProgress(p);
            return p;
        }

        private void ShowProgress(ClaudeProgress p)
        {
            // Stops the delayed hide left by ProgressDone so it cannot clear this newer progress
            // three seconds later.
            if (claudeProgressHide != null)
            {
                claudeProgressHide.Stop();
                claudeProgressHide.Dispose();
                claudeProgressHide = null;
            }
            // Becoming current clears the note and flash text so they do not compete with the
            // progress card.
            claudeProgress = p;
            claudeNote = "";
            claudeFlashText = "";
            claudeProgressView.Set(p);
            Render();
        }

        private void ProgressChanged(ClaudeProgress p)
        {
            // Ignores updates from a progress that is no longer current, so a superseded flow
            // cannot redraw the card.
            if (p == null || !ReferenceEquals(p, claudeProgress)) return;
            claudeProgressView.Set(p);
            LayoutClaude();
        }

        private void HideProgress(ClaudeProgress p)
        {
            // A stale progress cannot hide the current one. The auto-hide timer is dropped along
            // with it.
            if (p == null || !ReferenceEquals(p, claudeProgress)) return;
            if (claudeProgressHide != null)
            {
                claudeProgressHide.Stop();
                claudeProgressHide.Dispose();
                claudeProgressHide = null;
            }
            claudeProgress = null;
            claudeProgressView.Set(null);
            Render();
        }

        private void ProgressFail(ClaudeProgress p, string why, Func<Task> retry)
        {
            if (p == null || !ReferenceEquals(p, claudeProgress)) return;
            // The line block is read and cleared, so it shapes only this one failure.
            var block = claudeLineBlock;
            claudeLineBlock = null;
            if (block != null)
            {
                // Dismissing clears the note and hides the card only if this progress is still
                // current.
                p.Dismiss = () =>
                {
                    claudeNote = "";
                    if (claudeProgress != p) return;
                    HideProgress(p);
                };
                string body = ClaudeLook.LineBlockHint(block.Name);
                // A block on another line, or on a line that no longer exists, gets a single "got
                // it" choice. A known line gets "connect then open" or "leave Claude closed".
                ServerLine target = block.Other ? null
                    : link.Lines.FirstOrDefault(l => l.Id == block.Line);
                if (target == null)
                    p.FailWith(ClaudeLook.LineBlockWhy(block.Name), body,
                        new[] { "知道了" },
                        new[] { "Claude 保持关闭，什么都不改" }, new Action[] {
                            () =>
                            {
                                claudeNote = "";
                                if (claudeProgress != p) return;
                                HideProgress(p);
                            }
                        });
                else
                    p.FailWith(ClaudeLook.LineBlockWhy(block.Name), body,
                        new[] { ClaudeLook.LineBlockUse(block.Name), "先不开 Claude" },
                        new[] { "先连上这条线路，再打开 Claude", "Claude 保持关闭，什么都不改" },
                        new Action[] {
                            async () =>
                            {
                                // Connecting drops any pending wait. It stops if the connect fails
                                // or no session results, and otherwise opens Claude for the
                                // blocked account.
                                claudeWaiting = null;
                                if (!await ConnectLineTo(target.Id)) return;
                                if (link.Session == null) return;
                                claudeNote = "线路连上了，这就打开 Claude。";
                                HideProgress(p);
                                _ = OpenClaude(block.Account);
                            },
                            () =>
                            {
                                claudeNote = "";
                                if (claudeProgress != p) return;
                                HideProgress(p);
                            }
                        });
                claudeNote = "";
                ProgressChanged(p);
                return;
            }
            // The generic failure sets a retry that reruns the given flow without awaiting it, and
            // a dismiss that hides only this progress.
            p.Retry = delegate { _ = retry(); };
            p.Dismiss = delegate
            {
                claudeNote = "";
                if (claudeProgress != p) return;
                HideProgress(p);
            };
            p.Fail(why);
            ProgressChanged(p);
        }

        private void ProgressDone(ClaudeProgress p, string title, string line)
        {
            if (p == null || !ReferenceEquals(p, claudeProgress)) return;
            p.Finish(title, line);
            ProgressChanged(p);
            // Any earlier auto-hide timer is disposed before a new one replaces it.
            if (claudeProgressHide != null) claudeProgressHide.Dispose();
            // The Windows Forms timer ticks on the UI thread. After 3000 ms it hides the finished
            // card, but only if p is still current.
            var t = new Timer { Interval = 3000 };
            claudeProgressHide = t;
            t.Tick += (s, e) =>
            {
                t.Stop();
                // If another progress took over, the timer just disposes itself and leaves the
                // card alone.
                if (!ReferenceEquals(claudeProgress, p)) { t.Dispose(); return; }
                claudeProgress = null;
                claudeProgressView.Set(null);
                t.Dispose();
                claudeProgressHide = null;
                Render();
            };
            t.Start();
        }

        private void ProgressLine()
        {
            ClaudeProgress p = claudeProgress;
            if (p == null || p.Phase != ClaudeProgress.Phases.Running) return;
            // A line event moves a switch flow to step 2 and any other flow to step 3, only while
            // it is still running.
            p.At(p.Flow == ClaudeProgress.Flows.Switch ? 2 : 3);
            ProgressChanged(p);
        }

        private void ProgressOpen()
        {
            ClaudeProgress p = claudeProgress;
            if (p == null || p.Phase != ClaudeProgress.Phases.Running) return;
            // The open event moves a running flow to step 3 whatever its flow.
            p.At(3);
            ProgressChanged(p);
        }

        private string LineName(string lineId)
        {
            ServerLine line = link.Lines.FirstOrDefault(l => l.Id == lineId);
            // Returns null for an unknown line so callers can supply their own fallback name.
            return line == null ? null : AccountLook.Look(line).Name;
        }

        private int? SKDays(string id)
        {
            try
            {
                ClaudeSKEntry entry;
                // No entry gives null, and any exception while reading the entries also gives
                // null.
                return ClaudeSKEntries.TryGetValue(id, out entry)
                    ? entry.DaysLeft(DateTime.UtcNow) : (int?)null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Use the web chat when it was asked for or the Desktop app is not
        /// installed, and only while the web chat is available.
        /// </summary>
        private bool ClaudeUsesWeb(bool web)
        {
            // With web false, no desktop app and the web chat available, this returns true. With
            // web true but the web chat unavailable, it returns false.
            return (web || !new ClaudeDesktopApp().Installed)
                && ClaudeWeb.Available;
        }

        /// <summary>True when the login is grounded on the selected line.</summary>
        private async Task<bool> ConnectLine(string id)
        {
            // With no session, cur is null, so even the preferred line goes through the
            // confirm-and-connect path.
            string cur = link.Session == null ? null : link.Prefs.Line;
            if (cur != null && cur == id) return true;
            // Returns false when the user declines the line change, and false when the connect
            // does not land.
            if (!ConfirmLineChange(link.Prefs.Line, id)) return false;
            return await ConnectLineTo(id);
        }

        /// <summary>Puts the session on line `lineId` through the connection's line switch (a
        /// switch when connected elsewhere, else a connect there). False when it did not land.</summary>
        private async Task<bool> ConnectLineTo(string lineId)
        {
            ServerLine line = link.Lines.FirstOrDefault(l => l.Id == lineId);
            // An unknown line id fails at once, without logging or connecting.
            if (line == null) return false;
            try
            {
                link.Log.Append("claude", "connect " + lineId);
                bool ok = await link.ConnectSilent(line);
                // The line is bound only after a successful connect.
                if (ok) BindLineTo(lineId, "connect sdk");
                return ok;
            }
            finally
            {
                // The finally refreshes the link and re-renders on success, failure and exception
                // alike, skipping the render while the login page is showing.
                _ = link.Refresh(true);
                if (!loginPage.Visible) Render();
            }
        }

        /// <summary>
        /// Open Claude for the given account, connecting its line first.
        /// </summary>
        private async Task<bool> OpenClaude(string id, bool web = false)
        {
            // The account's line is connected first, and a declined or failed connect ends with
            // false. A null id returns true without doing anything.
            if (id != null && !await ConnectLine(claude.List.Find(id)?.Line)) return false;
            // While the link is busy the switch is skipped, but the call still reports true.
            if (id != null && !link.Busy)
                await SwitchClaude(id, web);
            return true;
        }

        /// <summary>
        /// Claude is signed in as another saved account: hand it over to that one
        /// and confirm it actually landed.
        /// </summary>
        private async Task TakeOverClaude(string id)
        {
            // Any open account picker is closed first so it cannot act on the old state.
            var pick = claudePick;
            claudePick = null;
            if (pick != null) pick.Close();
            claudeChecks.Clear();
            ClaudeProgress p = SwitchProgress(id);
            ClaudeAccount target = claude.List.Find(id);
            // Stops if the account is unknown, which also leaves SwitchProgress returning null.
            if (p == null || target == null) return;
            claudeNote = "";
            p.At(2, "两个都是官方客户端，换号它们一样带得走：已经存下的部分各回各家，"
                + "正在做的得等它退出改带过去——知道是谁，就不会拉错人。");
            const string through = "两个都是同一个客户端，换号它带得动："
                + "已经说过的留在原账号，正在说的接着在当前账号下说。";
            Exception err = null;
            // The takeover runs off the UI thread. A failure logs the error and shows a card whose
            // retry repeats the takeover.
            bool ok = await Task.Run(() => claude.TakeOver(id, through, out err));
            if (!ok)
            {
                link.Log.Append("claude", err.Message);
                ProgressFail(p, ClaudeErrorText(err), () => TakeOverClaude(id));
                return;
            }
            // Stops after a successful takeover while the tab is busy, leaving the progress as it
            // was.
            if (claudeBusy) return;
            p.At(2, "切换成功。今后的对话都会算进这个号，已经存下的 Claude Code 进度一直跟着你走。");
            claude.WriteBackToLog(p.Elapsed);
            ShowProgress(p);
            // The web flag is read and cleared so it applies to this takeover only.
            bool web = claude.TakeoverOpenWeb;
            claude.TakeoverOpenWeb = false;
            claudeOpened = true;
            // Up to four attempts, each waiting 1.5 s, opening, waiting 0.4 s and checking the
            // app. That is about 7.6 s of waiting in all, and a declined line stops at once.
            const int tries = 4;
            for (int i = 0; i < tries; i++)
            {
                await Task.Delay(1500);
                if (!await OpenClaude(id, web)) return;
                await Task.Delay(400);
                claude.Desktop.BringForward();
                if (claude.Desktop.IsRunning()) break;
                claudeNote = "第 " + (i + 1) + " 次没能打开，再试…";
                Render();
            }
            if (!claude.Desktop.IsRunning())
            {
                claude.Log("desktop did not start after takeover after " + tries + " tries");
                // When the account's line differs from the preferred line, the note says to
                // connect that line first. Otherwise the failure says the window did not open.
                if (target.Line != link.Prefs.Line)
                {
                    ProgressFail(p, "换过来了",
                        () => OpenClaude(id, web));
                    claudeNote = "替它连上「" + (LineName(target.Line) ?? "另一条线路") + "」再打开。投资人合作账号上线后，这里就用不着了。";
                    Render();
                }
                else
                    ProgressFail(p, "换过来了，但窗口没能自己打开", () => OpenClaude(id, web));
                return;
            }
            await Task.Delay(500);
            claude.Desktop.BringForward();
            _ = VerifyClaudeTask(id);
            _ = OfferEntrance(id, false);
            _ = RunDeferredUpdate();
            claudeChecks.Clear();
            _ = RefreshClaudeChecks(id);
        }

        /// <summary>
        /// Sign the app in as this account, on the line it was saved on.
        /// </summary>
        private async Task LoginClaude(string id, bool web = false)
        {
            ClaudeAccount account = claude.List.Find(id);
            if (account == null) return;
            // The login proceeds only on an exact sign-in state. Otherwise it leaves a note and
            // logs the line gate's refusal without any progress.
            if (!ClaudeSignIn.Exact(claudeSignIn))
            {
                claudeNote = "线路还没准备好，先看看它是不是连着的。";
                link.Log.Append("claude", ClaudeSwitchRule.LineGateRefusesLine(
                    ClaudeSwitchRule.Phase.LoggedOutSelected, account.Line, account.Title));
                Render();
                return;
            }
            ClaudeProgress p = SwitchProgress(id);

            await TakeoverHandoff(account.Line);
            // A carried login needs the saved login-line phase, this account current, an open
            // session on a different line, and the switch rule's approval.
            bool carried = claude.LoginLine != null
                && claude.LoginLine.Phase == ClaudeSwitchRule.Phase.LoggedOutSelected
                && claude.List.Current == id
                && link.Session != null && account.Line != link.Prefs.Line
                && ClaudeSwitchRule.MayLoginCarry(
                    !claude.Desktop.Installed, LineFeatures.AccountId(account.Email));

            // Remembers the previous current account, if it differs, for the commit messaging.
            string back = claude.List.Current != null
                && claude.List.Current != id ? claude.List.Current : null;
            await AskLoginLine(id, p);
            // Continues only when claudeBusy is set once AskLoginLine returns. The finally below
            // always clears it and re-renders.
            if (!claudeBusy) return;
            // The login holds the tab until it ends, however it ends.
            try {

            ClaudeAccount back_ = back == null ? null : claude.List.Find(back);
            // A commit provider is made only when there is a progress to report to.
            ProgressProvider commitFor = p == null ? null : new SwitchProvider(this, p,
                ClaudeProgress.Short(account.Title),
                back_ != null ? ClaudeProgress.Short(back_.Title) : null);

            bool resume = IsReconnecting();
            try
            {
                await Task.Run(() =>
                {
                    Exception err = null;
                    bool web_ = ClaudeUsesWeb(web);
                    link.Log.Append("claude", "login " + account.Email + " file=" + claude.LiveFile() + " web=" + web_);
                    // The web path runs when web is chosen and setup succeeds. A finished login
                    // clears the web copy and returns, and a cancel reverts the account and
                    // returns.
                    if (web_ && ClaudeWeb.Setup(out err))
                    {
                        p.At(1, "在网页上登录它——不填这些，登录窗口打开着也是空的。注册只按官网原来的方式做，什么都不替你决定。");
                        p.Pacing = "";
                        Post(() => ShowProgress(p));
                        bool done = ClaudeWeb.Run(config => claude.PrepareWebLogin(
                            id, config, out err, resume, carried), commitFor);
                        if (done)
                        {
                            try { claude.ClearWebCopy(); } catch { }
                        }
                        if (!done && err is ClaudeCancelled)
                        {
                            claude.RevertLoginAccount();
                            return;
                        }
                        // Any other web failure logs and drops to step 1, then falls through to
                        // the desktop login below.
                        if (!done)
                            link.Log.Append("claude", "web chat: " + (err == null ? "not logged in" : err.Message));
                        if (done) { back = null; return; }
                        p.At(1);
                        Post(() => ShowProgress(p));
                    }
                    // With no desktop app, or the app locked, a carried desktop login cannot
                    // proceed. The carry is reset and the login fails.
                    if (!claude.Desktop.Installed || ClaudeDesktopApp.HasLocked)
                    {
                        link.Log.Append("claude", "login " + account.Email + " file=" + claude.LiveFile()
                            + " none_of_mine file_says_another_account=" + ClaudeWeb.StillPresent());
                        if (carried && !web_)
                        {
                            claude.ResetLoginCarry();
                            throw new ClaudeProfileException("登录窗口 0.127 打不开"
                                + "，请更新「萄小宝」", null);
                        }
                    }
                    claude.PrepareLogin(id, out err, resume);
                    // For a carried login, the count rule's verdict is logged, and a bad carry is
                    // logged when a window is open but nothing is still present.
                    if (carried)
                        link.Log.Append("claude", ClaudeSwitchRule.CountRefusesLogin(
                            ClaudeWeb.StillPresent() >= 0, AnOpenWindow()));
                    if (carried && AnOpenWindow() && ClaudeWeb.StillPresent() == 0)
                        link.Log.Append("claude", ClaudeSwitchRule.LoginCarryBad(account.Title));
                });
                // The saved login line is cleared only after the login work finished without
                // throwing.
                claude.LoginLine = null;
                link.Log.Append("claude", carried ? "carried 0.124's outcome to 0.127" : "left the app's own login outcome alone");
            }
            catch (ClaudeCancelled) { return; }
            catch (Exception e)
            {
                // Errors are logged, the login account is reverted, and the failure card's retry
                // reruns this login.
                if (e is ClaudeProfileException || e is ClaudeWriteBackMissing)
                    link.Log.Append("claude", e.Message + (claude.Profiles.LastFailure != null
                        ? " " + claude.Profiles.LastFailure : ""));
                else LogClaudeFailure("claude", e);
                string shown2 = ClaudeErrorText(e);
                claude.RevertLoginAccount();
                ProgressFail(p, shown2, () => LoginClaude(id, web));
                return;
            }
            // Connect the account to its own line so the switch below carries.
            if (account.Line != link.Prefs.Line)
            {
                // An unknown account line gives a null path, which is logged as "no line".
                ServerLine accLine = link.Lines.FirstOrDefault(l => l.Id == account.Line);
                // The session is open, so no line's sign-in check stands in the way.
                LoginPath path = accLine == null ? null : LoginPath.Choose(
                    false, hasSession: true, link.Sdk);
                bool synced = false;
                // WhenAny over a single task completes with it, so this awaits either the SDK
                // reaching CONNECTED or the line connecting, and records the result.
                await Task.WhenAny(Task.Run(() => { synced =
                    path != null && path.Sdk ? link.Sdk.WaitFor(ClaudeSDK.State.CONNECTED)
                    : link.WaitLineConnected(accLine); }));
                link.Log.Append("claude", "login post-sync: " + (path == null ? "no line" : path.Sdk ? "sdk" : "line") + " synced=" + synced);
            }
            // A login that never lands on the account it was asked for is reverted.
            if (claude.List.Current != id)
            {
                // Reverting undoes the login state, and the empty note leaves no stale message.
                claude.RevertLoginAccount();
                claudeNote = "";
                return;
            }
            // Step 2 marks the login done, then the account is verified in the background.
            p.At(2);
            ProgressChanged(p);
            _ = VerifyClaudeTask(id);
            } finally { claudeBusy = false; Render(); }
        }

        // Logs the failure, and where it happened when that can be found.
        private void LogClaudeFailure(string step, Exception e)
        {
            // The profiles' last failure is appended when there is one. A failure to find the
            // location is ignored.
            link.Log.Append(step, e.Message + (claude.Profiles.LastFailure != null
                ? " " + claude.Profiles.LastFailure : ""));
            string where = null;
            try { where = claude.FailureWhere(); } catch { }
            if (where != null) link.Log.Append(step, where);
        }

        /// <summary>
        /// What went wrong in a form a person can read.
        /// </summary>
        private string ClaudeErrorText(Exception e)
        {
            // Only profile exceptions are matched by message. Every other exception, and any
            // unlisted message such as "line", gets the storage text built from LastFailure.
            var pe = e as ClaudeProfileException;
            switch (pe != null ? e.Message : "")
            {
                case "twin":
                    // For "twin", Detail holds the id of the saved account Claude is actually
                    // signed in as.
                    ClaudeAccount twin = claude.List.Find(pe.Detail);
                    return "Claude 里登录的是「"
                        + (twin != null ? twin.Title : "另一个已添加的号")
                        + "」，不是现在这个号，所以什么都没动（动了会把它存到错的号下面）。"
                        + "点「以 Claude 为准」改用它，再操作。";
                case "unlisted":
                    // For "unlisted", Detail holds the signed-in email that is not in the list.
                    return "Claude 里登录的是 " + pe.Detail
                        + "，它不在列表里，所以什么都没动。先在 Claude 里退出它，或者用这个邮箱添加它。";
                case "running":
                    return "Claude 没能退出。请在任务栏右下角退出 Claude 后再试。";
                case "no_profile":
                    return "这个号的登录数据不见了。可以点它旁边的「删除」，再重新添加。";
                case "unknown_current":
                    // "unknown_current" with Detail "old_copy" gets its own text. Any other detail
                    // asks to add the signed-in account first.
                    if (pe.Detail == "old_copy")
                        return "这台电脑上以前装过另一个版本的 Claude，它的文件里还登录着一个号，"
                            + "换号后会被它带回来，所以什么都没动。请在「账号」页点「提交工单」，"
                            + "我们帮你处理。";
                    return "Claude 里现在登录的号还没加进来，先把它加进来。";
                case "duplicate":
                    return "这个邮箱已经加过了。";
                case "terminal":
                    return "命令行窗口里还开着 Claude，没有换号。先在那个窗口里输入 /exit 退出（或关掉那个窗口），再点一次。";
                case "browser":
                    return "蜂速打开的 Claude 网页窗口没能关上，没有换号。请先关掉那个浏览器窗口再试。";
                default: return ClaudeSwitchCopy.Storage(claude.Profiles.LastFailure);
            }
        }

        // A per-account line picker, separate from the app's own line.
        private ClaudeLinePickerView ClaudeLineChoice(Dialog d, string selected,
            string except, Action<string> picked)
        {
            // The `except` line is left out so an account cannot pick the line it is being moved
            // from.
            List<ServerLine> lines = link.Lines.Where(l => l.Id != except).ToList();
            // Each slot counts the saved accounts already on that line against the per-line
            // capacity.
            List<ClaudeLineSlot> slots = lines.Select(l => ClaudeLinePicker.Slot(l,
                claude.List.OnLine(l.Id, null), ClaudeAccountList.PerLine)).ToList();
            ServerLine current = link.Lines.FirstOrDefault(l => l.Id == link.Prefs.Line);
            // The default comes from the given selection, or failing that from the current line's
            // country.
            string line = ClaudeLinePicker.DefaultLine(slots, selected,
                current != null ? LinePage.Country(current) : null);
            var pick = new ClaudeLinePickerView(lines, slots, line, 3,
                ClaudeLinePicker.DedicatedFullNote(slots, selected, line, 3))
            { BackColor = Palette.Surface };
            pick.Picked += delegate(string v) { picked(v); };
            // The picker's size change relays out the dialog so the following controls move with
            // it.
            pick.Resized += () => d.Relayout();
            d.Add(pick, 8);
            // picked is called once with the default right away, so the caller holds a value
            // before any click.
            picked(line);
            return pick;
        }

        private Label ClaudeWarn(Dialog d)
        {
            // Starts hidden. A fixed width of 392, matching the dialog buttons, and AutoSize let
            // long warnings grow downward only.
            var warn = new Label
            {
                Font = Palette.Font(9f, false),
                ForeColor = Palette.AmberBanner,
                BackColor = Palette.AmberBg,
                AutoSize = true,
                MaximumSize = new Size(392, 0),
                MinimumSize = new Size(392, 0),
                Padding = new Padding(10, 8, 10, 8),
                Visible = false
            };
            d.Add(warn, 8);
            return warn;
        }
    }
}
