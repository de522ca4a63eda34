using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor
{
    // The Claude tab's handlers that no other part holds: adding and editing an account, its
    // kept login credential, the sessions toggles and the two explanations.
    public sealed partial class MainWindow
    {
        bool claudeOpened;          // Claude was opened from here since the window started
        bool claudeBackgroundNote;  // a switch waits in the background for Claude to finish
        Dialog claudePick;          // the open sheet with a line picker, closed when Claude takes over
        private void ExplainClaudeIntro()
        {
            MessageBox.Show(this, "每个号在这台电脑上有自己的一份 Claude 登录数据，走自己的一条线路。"
                + "换号时蜂速先退出 Claude，把这个号的登录数据换进来，连上它的线路，再打开 Claude。"
                + "这样几个号的登录、缓存和出口 IP 都不混在一起，不会被看成同一个人。", "Claude 多号防关联");
        }

        private void ExplainClaudeSessions()
        {
            MessageBox.Show(this, "Claude Code 的对话记在每个号自己的登录数据里，换号后左侧 Code 里只看得到这个号的。\n\n"
                + "「所有号共用同一份对话记录」打开后，每次换号都把别的号里更新的对话带过来；关掉时把带过来、又没再聊过的撤回。\n"
                + "「命令行跟着换号」打开后，命令行里的 Claude 的登录也跟着换成新号的。", "换号时带上对话");
        }

        // Adds an account on a line of its own; adopting takes the one Claude is signed in to now.
        private void ClaudeSheet(bool adopt)
        {
            if (claudeBusy) return;
            string line = null;
            using (var d = new Dialog(adopt ? "把现在的号加进来" : "添加 Claude 号", 440))
            {
                d.Text_(adopt ? "Claude 里现在登录的号会存成第一个号，以后换号时它的登录数据单独放好。"
                    : "添加后点它的「切换到这个号」，在打开的 Claude 里登录这个号。", 9.5f, Palette.Ink2, false, 12);
                var label = new InputBox("备注（可不填）", "比如：工作", false, Palette.Surface) { Size = new Size(392, 68) };
                d.Add(label, 8);
                d.Text_("这个号走哪条线路", 9f, Palette.Ink2, true, 4);
                ClaudeLineChoice(d, null, null, v => line = v);
                var warn = ClaudeWarn(d);
                var add = new FlatButton(adopt ? "加进来" : "添加", FlatButton.Kind.Primary) { Size = new Size(392, 44), BackColor = Palette.Surface };
                d.Add(add, 0);
                claudePick = d;
                add.Click += delegate
                {
                    if (line != null && claude.List.LineFull(line, null))
                    {
                        warn.Text = "这条线路已经放了 " + ClaudeAccountList.PerLine + " 个号，换一条吧。";
                        warn.Visible = true;
                        return;
                    }
                    try
                    {
                        ClaudeAccounts next = claude.Copy();
                        next.Add(label.Box.Text.Trim(), line, adopt);
                        claude = next;
                    }
                    catch (Exception e)
                    {
                        warn.Text = ClaudeErrorText(e);
                        warn.Visible = true;
                        return;
                    }
                    d.Close();
                    claudeNote = adopt ? "已加进来。" : "已添加。点它的「切换到这个号」，在 Claude 里登录。";
                };
                Present(d);
                if (claudePick == d) claudePick = null;
            }
            CheckClaudeSignIn();
            Render();
        }

        // The note and the line of one account.
        private void ManageClaude(string id)
        {
            ClaudeAccount account = claude.List.Find(id);
            if (claudeBusy || account == null) return;
            string line = account.Line;
            using (var d = new Dialog("「" + account.Title + "」", 440))
            {
                var label = new InputBox("备注", "比如：工作", false, Palette.Surface) { Size = new Size(392, 68) };
                label.Box.Text = account.Label ?? "";
                d.Add(label, 8);
                d.Text_("这个号走哪条线路", 9f, Palette.Ink2, true, 4);
                ClaudeLineChoice(d, account.Line, null, v => line = v);
                var warn = ClaudeWarn(d);
                var save = new FlatButton("保存", FlatButton.Kind.Primary) { Size = new Size(392, 44), BackColor = Palette.Surface };
                d.Add(save, 0);
                claudePick = d;
                save.Click += delegate
                {
                    if (line != account.Line && line != null && claude.List.LineFull(line, id))
                    {
                        warn.Text = "这条线路已经放了 " + ClaudeAccountList.PerLine + " 个号，换一条吧。";
                        warn.Visible = true;
                        return;
                    }
                    ClaudeAccountList next = claude.List.Copy();
                    ClaudeAccount edited = next.Find(id);
                    edited.Label = label.Box.Text.Trim();
                    edited.Line = line;
                    claude.List = next;
                    SaveClaude();
                    claudeNote = line != account.Line && id == claude.List.Current
                        ? "已保存。下次打开 Claude 时连「" + (LineName(line) ?? "这条线路") + "」。" : "已保存。";
                    d.Close();
                };
                Present(d);
                if (claudePick == d) claudePick = null;
            }
            Render();
        }

        private void ToggleClaudeUnify()
        {
            if (claudeUnify.Checked == claudeSessions.Unified) return;
            if (!claudeUnify.Checked)
            {
                claudeSessions.Unified = false;
                try { claudeSessions.Save(); } catch { }
                _ = TurnOffClaudeMerge();
                return;
            }
            claudeSessions.Unified = true;
            try { claudeSessions.Save(); } catch { }
            ClaudeAccounts accounts = claude;
            string current = claude.List.Current;
            _ = Task.Run(() => ClaudeSessionCarry.AfterSwitch(accounts, current, claudeSessions, sessionLedger)).ContinueWith(t =>
            {
                claudeNote = t.Result > 0 ? "已把别的号里的 " + t.Result + " 个会话带到现在这个号，重开 Claude 后在左侧 Code 里看得到。" : "打开了。以后换号都会带上别的号里的会话。";
                Render();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ToggleClaudeTerminal()
        {
            bool on = claudeTerminalFollow.Checked;
            if (on == (claude.Terminal != null)) return;
            try
            {
                if (on) System.IO.File.WriteAllText(ClaudeTerminal.FollowFile, "");
                else System.IO.File.Delete(ClaudeTerminal.FollowFile);
            }
            catch { }
            claude.Terminal = on ? ClaudeTerminal.Standard() : null;
            claudeNote = on ? "命令行里的 Claude 以后跟着换号。" : "命令行里的 Claude 不再跟着换号。";
            Render();
        }

        // Account id to its kept login credential; read again after ReloadClaudeSK.
        private Dictionary<string, ClaudeSKEntry> ClaudeSKEntries
        {
            get { return claudeSKCache ?? (claudeSKCache = claude.SK == null ? new Dictionary<string, ClaudeSKEntry>() : claude.KeptKeys()); }
        }

        private void ReloadClaudeSK()
        {
            claudeSKCache = null;
            if (Tab == MainTab.Claude) Render();
        }

        // Every 20 s: the kept credentials read again off the window thread, for the reminder.
        private void ClaudeIdleSK()
        {
            if (claudeIdleBusy || claudeBusy || claude.SK == null) return;
            claudeIdleBusy = true;
            ClaudeAccounts accounts = claude;
            Task.Run(() => accounts.KeptKeys()).ContinueWith(t =>
            {
                claudeIdleBusy = false;
                if (t.IsFaulted || !ReferenceEquals(accounts, claude)) return;
                claudeSKCache = t.Result;
                if (Tab == MainTab.Claude) RenderClaude();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // Remembers the login Claude holds for this account, read from its own profile.
        private async Task AddSK(string id)
        {
            ClaudeAccount account = claude.List.Find(id);
            if (claudeBusy || account == null) return;
            var p = new ClaudeProgress(ClaudeProgress.Flows.WebRenew, null, ClaudeProgress.Short(account.Title));
            p.Now = "正在读这个号的登录…";
            ShowProgress(p);
            string profile = claude.Profile(id);
            ClaudeSKFound found = profile == null ? null : await Task.Run(() => ClaudeSKFound.Read(profile));
            if (found == null || found.Entry(id, DateTime.UtcNow) == null)
            {
                ProgressFail(p, "这个号在 Claude 里还没登录（或登录已到期）。先切到它，在 Claude 里登录一次，再来记住。", () => AddSK(id));
                return;
            }
            await ReadClaude(found, id, p);
        }

        // What the kept credential of an account is good for, and forgetting it.
        private Task HideSK(string id)
        {
            ClaudeAccount account = claude.List.Find(id);
            ClaudeSKEntry entry;
            if (claudeBusy || account == null || !ClaudeSKEntries.TryGetValue(id, out entry)) return Task.FromResult(0);
            using (var d = new Dialog("「" + account.Title + "」的登录凭证", 440))
            {
                d.Text_(ClaudeSKText.Row(entry.DaysLeft(DateTime.UtcNow)) + "（" + entry.Expires.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "）。"
                    + "到期前切到这个号时直接是登录状态。忘掉它不会让 Claude 退出登录。", 9.5f, Palette.Ink2, false, 12);
                d.Answers("关闭", "忘掉这个凭证", 90);
                Present(d);
                if (d.DialogResult != DialogResult.OK) return Task.FromResult(0);
            }
            try { claude.ForgetSessionKey(id); claudeNote = "已忘掉「" + account.Title + "」的登录凭证。"; }
            catch (Exception e) { claudeNote = ClaudeErrorText(e); }
            ReloadClaudeSK();
            Render();
            return Task.FromResult(0);
        }

        // All accounts' kept credentials at once.
        private void ClaudeSKSheet()
        {
            using (var d = new Dialog("记住的登录", 440))
            {
                Dictionary<string, ClaudeSKEntry> kept = ClaudeSKEntries;
                foreach (ClaudeAccount a in claude.List.Accounts)
                {
                    ClaudeSKEntry entry;
                    d.Row(a.Title, kept.TryGetValue(a.Id, out entry) ? ClaudeSKText.Row(entry.DaysLeft(DateTime.UtcNow)) : "没有记住");
                }
                d.Text_("在每个号的「" + ClaudeSKText.Link(false) + "」里记住它在 Claude 里的登录。", 9f, Palette.Ink3, false, 8);
                Present(d);
            }
        }

        // After the credential was kept for the account in use: Claude opens on it.
        private async Task OpenOnPanel(string id, ClaudeProgress p, string done)
        {
            p.At(3);
            ProgressChanged(p);
            if (!await OpenClaude(id)) { HideProgress(p); return; }
            ClaudeAccount account = claude.List.Find(id);
            int? days = SKDays(id);
            ProgressDone(p, done, account == null || days == null ? "" : ClaudeProgressText.DoneLine(LineName(account.Line), days.Value, new string[0]));
        }

        // After a switch: who Claude signed in as, read until it has started and written its
        // profile; then the switch card says it is done.
        private async Task VerifyClaudeTask(string id)
        {
            for (int i = 0; i < 10 && claude.List.Current == id; i++)
            {
                await Task.Delay(2000);
                CheckClaudeSignIn();
                if (claudeSignIn != null && claudeSignIn.Kind != "signed_out") break;
            }
            ClaudeAccount account = claude.List.Find(id);
            ClaudeProgress p = claudeProgress;
            if (account != null && p != null && p.Phase == ClaudeProgress.Phases.Running)
                ProgressDone(p, "已换到「" + ClaudeProgress.Short(account.Title) + "」",
                    claudeSignIn != null && claudeSignIn.Kind == "signed_in"
                        ? "走「" + (LineName(account.Line) ?? "它的线路") + "」" : "在打开的 Claude 里登录这个号");
            Render();
        }

        // The checks card after a switch, and the region card's two sides: the region of the
        // account's own line, and that of the line connected now.
        private async Task RefreshClaudeChecks(string id)
        {
            ClaudeAccount account = claude.List.Find(id);
            if (account == null) return;
            ClaudeSignIn signIn = await Task.Run(() => { try { return claude.NoteEmail(); } catch { return null; } });
            ServerLine own = link.Lines.FirstOrDefault(l => l.Id == account.Line);
            ServerLine now = link.Session == null ? null : link.Lines.FirstOrDefault(l => l.Id == link.Prefs.Line);
            claudeBound = own == null ? null : own.Region;
            claudeRegionLine = now == null ? null : now.Region;
            claudeChecks = new List<ClaudeCheck>
            {
                new ClaudeCheck("Claude 登录的是这个号", signIn == null ? CheckState.Warn : signIn.Kind == "signed_in" ? CheckState.Ok : CheckState.Fail),
                new ClaudeCheck("连着这个号的线路", now == null ? CheckState.Fail : now.Id == account.Line ? CheckState.Ok : CheckState.Warn),
                new ClaudeCheck("出口地区和这个号的线路一致", own == null || now == null ? CheckState.Warn : own.Region == now.Region ? CheckState.Ok : CheckState.Fail)
            };
            Render();
        }

        // Runs on the window thread, from a background task; dropped once the window is gone.
        private void Post(Action action)
        {
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        // At start, off the window thread: the profile store settled.
        private void ClaudeStartup(ClaudeProfiles profiles)
        {
            profiles.Refresh();
            profiles.Ready();
            if (profiles.StoreNote != null) link.Log.Append("claude", profiles.StoreNote);
        }

        ClaudeEntrance claudeEntrance;       // the latest opening of Claude on an account
        ClaudeEntrance claudeEntrancePeek;   // the opening whose other windows were last looked at
        int claudeEntranceGen;               // counts openings, so an older look never overwrites a newer
        string claudeOpenId;                 // the account Claude was last opened on from here
        System.Diagnostics.Stopwatch claudeWaitStarted = new System.Diagnostics.Stopwatch();

        // After Claude opened on an account: other accounts' web windows open beside it are
        // named, since two accounts in use at once are what links them.
        private Task OfferEntrance(string id, bool reopened)
        {
            var e = new ClaudeEntrance(id);
            claudeEntrance = e;
            int gen = ++claudeEntranceGen;
            claudeOpenId = id;
            claudeWaitStarted.Restart();
            return Task.Run(() => DescribeOtherWindows(e, gen)).ContinueWith(delegate
            {
                if (!ReferenceEquals(claudeEntrance, e) || e.OtherCount == 0) return;
                claudeNote = "另外还开着 " + string.Join("、", e.OtherNames.Select(n => "「" + n + "」"))
                    + " 的 Claude 网页窗口。两个号同时在用，容易被看成同一个人，用完请关掉它。";
                link.Log.Append("claude", "opened " + id + (reopened ? " again" : "") + " with " + e.OtherCount + " other web window(s) open");
                Render();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // Names the other accounts whose web window is open, unless a newer opening came since.
        private void DescribeOtherWindows(ClaudeEntrance e, int gen)
        {
            List<string> open;
            try { open = (claude.Web ?? ClaudeWeb.Standard()).OpenIds; } catch { return; }
            List<string> names = open.Where(o => o != e.Id).Select(o => claude.List.Find(o))
                .Where(a => a != null).Select(a => a.Title).ToList();
            if (gen != claudeEntranceGen) return;
            e.OtherNames = names;
            e.OtherCount = names.Count;
            claudeEntrancePeek = e;
        }

        // Claude, closed for a switch at `signal`, is seen started again (within a minute).
        private async Task WatchForStampedClaude(string signal)
        {
            for (int i = 0; i < 60; i++)
            {
                if (await Task.Run(() => claude.Desktop.IsRunning()))
                {
                    link.Log.Append("claude", "Claude up again, " + i + " s after it was " + signal);
                    return;
                }
                await Task.Delay(1000);
            }
            link.Log.Append("claude", "Claude not started a minute after it was " + signal);
        }

        // The account's web window, switched to through `open`; true when a web window is open after.
        private bool OpenClaudeWebFlow(Action<string> open)
        {
            Exception err;
            if (!ClaudeWeb.Setup(out err))
            {
                link.Log.Append("claude", "web chat: " + err.Message);
                return false;
            }
            open((claude.Web ?? ClaudeWeb.Standard()).LoginFolder);
            return ClaudeWeb.StillPresent() > 0;
        }

        // The connected line is the account's now: the region card checks the exit against it.
        private void BindLineTo(string lineId, string why)
        {
            ServerLine line = link.Lines.FirstOrDefault(l => l.Id == lineId);
            claudeBound = claudeRegionLine = line == null ? null : line.Region;
            link.Log.Append("claude", "bound to " + lineId + " (" + why + ")");
        }

        // Before a login: the line it starts on, and whether Claude is signed out on the account.
        private Task TakeoverHandoff(string line)
        {
            claude.LoginLine = new ClaudeLoginLine
            {
                Line = line,
                Phase = claudeSignIn != null && claudeSignIn.Kind == "signed_in"
                    ? ClaudeSwitchRule.Phase.SignedIn : ClaudeSwitchRule.Phase.LoggedOutSelected
            };
            var pick = claudePick;
            claudePick = null;
            if (pick != null) pick.Close();
            return Task.Run(() => claude.Log("login of " + claude.List.Current + " starts on " + (link.Session == null ? "no line" : link.Prefs.Line)));
        }

        // The login runs on the account's own line: connected first when another is. Leaves
        // claudeBusy set when the login goes ahead.
        private async Task AskLoginLine(string id, ClaudeProgress p)
        {
            ClaudeAccount account = claude.List.Find(id);
            if (account == null || claudeBusy) { HideProgress(p); return; }
            if (account.Line != null && (link.Session == null || link.Prefs.Line != account.Line)
                && !await ConnectLine(account.Line))
            {
                HideProgress(p);
                claudeNote = "没有连上这个号的线路，所以没有登录。";
                Render();
                return;
            }
            claudeBusy = true;
        }

        // A Claude Desktop window is open.
        private bool AnOpenWindow() { return claude.Desktop.IsRunning(); }

        // Shows on the switch card that the web sign-in is there and being kept.
        private sealed class SwitchProvider : ProgressProvider
        {
            readonly MainWindow window;
            readonly ClaudeProgress p;
            readonly string to, back;
            public SwitchProvider(MainWindow window, ClaudeProgress p, string to, string back)
            {
                this.window = window; this.p = p; this.to = to; this.back = back;
            }
            public override void SignedIn()
            {
                window.Post(() =>
                {
                    p.At(2, "「" + to + "」登录好了，正在记住它" + (back != null ? "；「" + back + "」的登录留在原处" : "") + "。");
                    window.ProgressChanged(p);
                });
            }
        }
    }
}
