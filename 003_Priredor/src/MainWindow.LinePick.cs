using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        // The two cards at the top of the connect page. Null means every card
        // keeps the look it got when the status last came in.
        private List<Tuple<string, string, ExitCard.Tone>> ExitFacts(UIPhase phase, StatusLook st,
            ServerLine line, string region, LineLook look, out string title)
        {
            title = "";
            // An empty exit means the server has not assigned one, so the card says it is being
            // assigned.
            string got = string.IsNullOrEmpty(line.Exit) ? "分配中" : line.Exit;
            var f = new List<Tuple<string, string, ExitCard.Tone>>();
            Func<string, string, ExitCard.Tone, Tuple<string, string, ExitCard.Tone>> row =
                Tuple.Create;

            // Fallback is checked before the phase, so a session waiting on its dedicated exit
            // shows these cards even while the phase reads Connected.
            if (st.Kind == StatusKind.Fallback && link.ExitDownSince != null)
            {
                title = "正在等专属 IP";
                f.Add(row("专属 IP", got + " · 暂时连不上", ExitCard.Tone.Warn));
                f.Add(row("上次检查", link.ExitLastCheck == null ? "—"
                    : link.ExitLastCheck.Value.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " · 线路没有回应",
                    ExitCard.Tone.Warn));
                f.Add(row("下次检查", link.ExitNextCheck == null ? "马上"
                    : link.ExitNextCheck.Value.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    ExitCard.Tone.Plain));
                f.Add(row("网络", "一直受保护，不走本地网络", ExitCard.Tone.Good));
                return f;
            }
            if (phase == UIPhase.Connected && link.FallbackReason == null)
            {
                object expected = null;
                if (link.SessionSettings != null)
                    link.SessionSettings.TryGetValue("expected_exit_ipv4", out expected);
                string wantedIp = expected as string ?? line.Exit;
                string seen = link.ConnectedExit ?? wantedIp;
                // An empty expected address counts as a match, and with no reported exit the
                // expected one is shown, so neither case raises the mismatch warning.
                bool same = seen == wantedIp || string.IsNullOrEmpty(wantedIp);
                title = "这次连接";
                f.Add(row("出口 IP", seen + (same ? " ✓ 和线路一致" : " · 和线路不一致"),
                    same ? ExitCard.Tone.Plain : ExitCard.Tone.Warn));
                f.Add(row("地区", region, ExitCard.Tone.Plain));
                if (!string.IsNullOrEmpty(line.Timezone))
                    f.Add(row("时区", AccountLook.ZoneName(line.Timezone, region)
                        + (link.FollowTimezone() ? " · 已跟随" : ""), ExitCard.Tone.Plain));
                f.Add(row("Claude 保护", "断开或换 IP 前先关 Claude", ExitCard.Tone.Plain));
                return f;
            }
            if (phase == UIPhase.Connecting)
            {
                // A missing step counts as 0. Steps 0 and 1 have no exit to verify yet.
                int s = link.ConnectStep ?? 0;
                title = "正在连接";
                f.Add(row("线路", look.Name, ExitCard.Tone.Plain));
                f.Add(row("出口", s < 2 ? "等待核对" : "正在核对 " + got + "…",
                    s < 2 ? ExitCard.Tone.Plain : ExitCard.Tone.Good));
                return f;
            }
            // The last attempt did not make it, so the home page says what
            // happened and that the network is back to normal.
            if (phase == UIPhase.Idle && st.Kind == StatusKind.Bad)
            {
                title = "没连上";
                f.Add(row("应该是", got + (ServerLines.IsDedicated(line.Id) ? "（你的专属 IP）" : ""),
                    ExitCard.Tone.Plain));
                f.Add(row("原因", DisplayLook.FailedTitle(link.FailedStep, link.LastFailure), ExitCard.Tone.Bad));
                f.Add(row("网络", "已恢复正常", ExitCard.Tone.Good));
                return f;
            }
            if (phase == UIPhase.Idle && st.Kind == StatusKind.Expired)
            {
                title = "套餐";
                f.Add(row("到期时间", link.Plan == "unsubscribed" ? "未开通"
                    : AccountLook.Beijing(AccountPolicy.Text(link.Account, "expires_at")), ExitCard.Tone.Bad));
                f.Add(row("线路", look.Name + " · " + got, ExitCard.Tone.Plain));
                return f;
            }
            return null;
        }

        // Brings the line list in step with the one the account allows: lines
        // added on the server appear at once, lines taken away disappear. Rows
        // already on screen are kept, so the list does not flicker while a
        // fresh copy of the list is being fetched. Returns true when something
        // changed.
        private bool SyncLineRows()
        {
            bool changed = false;
            List<string> keys = ServerLines.RowKeys(link.Lines);
            // ToList takes a snapshot of the rows, since removing from lineRows while enumerating
            // it would throw.
            foreach (LineRow gone in lineRows.Where(r => !keys.Contains(r.Key)).ToList())
            {
                lineRows.Remove(gone);
                linesCard.Controls.Remove(gone);
                gone.Dispose();
                changed = true;
            }
            foreach (string key in keys)
                if (!lineRows.Any(r => r.Key == key))
                {
                    // 点试看行直接开对应的升级页，点"换 IP"行开改 IP 页 — 不绕
                    // 一张没看懂的页面，和订阅线路的入口一样直接。
                    var row = new LineRow(key);
                    // The handlers read row.Key when clicked, not a key captured at creation.
                    row.Pick += (s, e) => SetLine(row.Key);
                    row.Upgrade += (s, e) => OpenLockedLine(row.Key);
                    row.ChangeIPClick += (s, e) => { if (link.SVIP) ShowChangeIP(); else ShowPlans(true, null); };
                    linesCard.Controls.Add(row);
                    lineRows.Add(row);
                    changed = true;
                }
            // Rows follow the server's order. Sorting only on a change keeps the order stable
            // between identical refreshes.
            if (changed) lineRows.Sort((x, y) => keys.IndexOf(x.Key).CompareTo(keys.IndexOf(y.Key)));
            return changed;
        }

        private void ClearNote()
        {
            // The note is kept while a session runs or a connect is under way, so progress text is
            // not wiped.
            if (link.Session == null && !link.Connecting) link.Detail = "";
        }

        // If the refresh takes longer than three seconds, the choice is judged
        // on the list already here and the log says so.
        private Task RefreshLinesBriefly()
        {
            return LinePickFlow.Briefly(link.LoadLines(false), 3000,
                () => link.Log.Append("lines", "refresh before a pick took over 3s; judged on the list on hand"));
        }

        // A line that cannot be had is written down in the log, with its
        // reason, and the person is told why.
        private async void RefuseLine(string line, string why)
        {
            string title = ServerLines.Find(link.Lines, line) != null ? link.LineTitle(line) : "线路";
            link.Log.Append("lines", "pick refused for " + line + ": " + why);
            NoteLinePickFailed(line, "选不了「" + title + "」：" + why);
        }

        // One chosen line — used by the row click. Choosing any other line
        // while connected moves the live session there.
        private Task SetLine(string line)
        {
            // Built once and kept. The lambdas read link at call time, so every pick judges on the
            // current state.
            if (linePick == null) linePick = new LinePickFlow
            {
                Refresh = RefreshLinesBriefly,
                Judge = l => LineGate.Refusal(link.Session != null, link.Busy,
                    link.Connecting, link.Reconnecting, link.Phase == UIPhase.Connected,
                    keyPending != null,
                    link.Lines.FirstOrDefault(x => x.Id == l), link.Prefs.Line, link.Lines),
                Connected = () => link.Session != null,
                Current = () => link.Prefs.Line,
                ConfirmLeave = l => ConfirmLineChange(link.Prefs.Line, l),
                Switch = l => SwitchLine(l),
                Refuse = RefuseLine,
                Choose = l =>
                {
                    // A past failure is cleared only when the line really changes; picking the
                    // same line again keeps its reason on screen.
                    if (l != link.Prefs.Line) link.ClearFailure();
                    link.Prefs.Line = l;
                    SavePrefs();
                    ClearNote();
                    picking = false;
                    Render();
                },
                // One page-level note for the check — shown under the list so
                // several rows do not each carry the same wait.
                Checking = on =>
                {
                    // The counter moves on every new check, even when the same note is already up.
                    if (on) { lineNote = LineChecking; lineNoteSeq++; }
                    else if (lineNote == LineChecking) lineNote = null;
                    Render();
                },
            };
            return linePick.Pick(line);
        }

        // Disconnects and connects again; when the disconnect fails, the status
        // is reloaded so the line is shown truly.
        private async Task SwitchToRoomiest()
        {
            link.Detail = "正在切换线路…";
            Render();
            bool ok;
            using (var gate = link.GateBusy())
            {
                try { ok = await link.Disconnect(); }
                finally { gate.ClearDetail = "正在切换线路…"; }
            }
            link.Detail = "";
            if (ok) link.StartConnect();
            else
            {
                await link.LoadStatus();            // the disconnect did not happen: show the line truly
                Render();
                link.Log.Append("lines", "couldn't switch by itself");
            }
        }

        // Shown once per install, with the three steps to get started. The
        // marker is written before the dialog, so skipping it counts as seen.
        // Not shown while a session is running or the window is hidden.
        private void ShowWelcomeOnce()
        {
            string marker = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Priredor", "welcomed-1.0.4");
            if (File.Exists(marker) || link.Session != null || !Visible) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(marker));
                // The marker is written before anything is shown. If the write fails the welcome
                // is skipped, so a folder that cannot be written never brings it back on every
                // launch.
                File.WriteAllText(marker, "");
            }
            catch { return; }
            string fast = link.LineTitle(link.Prefs.Line);
            string who = AccountPolicy.Text(link.Account, "email") ?? "";
            bool ok;
            using (var d = new Dialog("欢迎使用蜂速，3 步开始", 440))
            {
                d.Text_("1  登录   " + (who == "" ? "已完成" : "已完成 · " + who), 10f, Palette.Ink, true, 8);
                d.Text_("2  连接   点首页的圆形按钮，线路用「" + fast + "」"
                    + (ServerLines.IsDedicated(link.Prefs.Line) ? "，出口 IP 固定不变" : ""),
                    10f, Palette.Ink, false, 8);
                d.Text_("3  打开 Claude   连上之后再打开；断线时蜂速先拦住网络，断开或换 IP 前会先帮你关掉 Claude",
                    10f, Palette.Ink, false, 8);
                d.Answers("跳过", "开始连接", 90);
                if (PreviewDialog != null) { PreviewDialog(d); return; }
                ok = d.ShowDialog(this) == DialogResult.OK;
            }
            // Posted through BeginInvoke so the connect flow, which may show its own dialogs,
            // starts only after this dialog is fully closed.
            if (ok) BeginInvoke(new Action(async () => { if (await link.ConnectWithSelectedLine()) await ConnectOrDisconnectAsync(); }));
        }

        private bool ConfirmLineChange(string from, string to)
        {
            string[] text = Stable.LineSwitchNote(link.LineTitle(from),
                ServerLines.IsDedicated(from), link.LineTitle(to), link.Session != null);
            Func<string, string> label = id =>
            {
                ServerLine l = link.Lines.FirstOrDefault(x => x.Id == id);
                return link.LineTitle(id) + (l == null || string.IsNullOrEmpty(l.Exit) ? "" : " · " + l.Exit);
            };
            bool ok;
            using (var d = new Dialog(text[0], 440))
            {
                d.Text_(text[1], 9f, Palette.Ink2, false, 12);
                d.Row("现在", label(from));
                d.Row("换成", label(to));
                d.Answers("不换了", "确定换线", 90);
                if (PreviewDialog != null) { PreviewDialog(d); return false; }
                ok = d.ShowDialog(this) == DialogResult.OK;
            }
            return ok;
        }

        private void SavePrefs()
        {
            // A failed save must never throw inside the click handler.
            try { link.Prefs.Save(null); } catch { }
        }

        // Asks before the free line is used; true when the person goes ahead.
        private async Task<bool> MoveToFreeLine(FreeTier f)
        {
            TrafficQuota x = AccountPolicy.Quota(link.Account);
            string copy = TierView.FreeUseCopy(x.RemainingMB, f.LineName, x.RemainingMB <= 0,
                x.IncludedMB <= x.SpentMB, PackCopy.Eligible(link.Account, DateTimeOffset.UtcNow));
            Tuple<bool, string> close = await link.CloseClaudeSurely();
            // If Claude could not be closed, the free line is not offered at all.
            if (close.Item2 != null) { Render(); return false; }
            DialogResult d;
            using (var dlg = new Dialog("先确认这次要用 " + f.LineName, 440))
            {
                dlg.Text_(copy.Split('\n')[0], 9f, Palette.Ink2, false, 12);
                dlg.Text_("只能在北京时间 9:00 到晚上 11:00 免费使用 " + f.LineName + "。"
                    + "如果只是要稳定连接而不是一个新 IP，可以回「换一个稳定的 IP」。", 9f, Palette.Ink2, false, 10);
                dlg.Answers("换回有流量的线路", "仍要使用 " + f.LineName, 100);
                if (PreviewDialog != null) { PreviewDialog(dlg); return false; }
                d = dlg.ShowDialog(this);
            }
            // Anything but OK, including closing the dialog, keeps the current line and skips the
            // passed-check mark.
            if (d != DialogResult.OK) return false;
            link.FreeTierCheckPassed();
            return true;
        }

        // The corner banner opens whichever offer it is showing.
        private void OpenBanner()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (AccountLook.Banner(link.Account, now) != null)
                ShowPlans(false, TierView.BannerPlan(link.Account, now));
            else if (updateRequired != null)
                CheckForUpdate(true);
            else if (SlowNotice() != null)
            {
                // A slow notice sends the person to packs when they qualify for one, otherwise to
                // plans.
                if (PackCopy.Eligible(link.Account, now)) ShowPacks(); else ShowPlans(false, null);
            }
            else if (TierView.PaidOnFreeLine(link.Account, now, link.Session != null, link.Prefs.Line, launch.FreeLine) != null)
            {
                Tab = MainTab.Connect;
                picking = true;
                Render();
                linesPage.Focus();
            }
            else ShowPlans(false, null);
        }

        private string SlowNotice()
        {
            if (link.Plan == "unsubscribed" || AccountPolicy.Free(link.Account) != null) return null;
            TrafficQuota quota = AccountPolicy.Quota(link.Account);
            return quota != null ? quota.SlowNoticeFor(PackCopy.Eligible(link.Account, DateTimeOffset.UtcNow)) : null;
        }

        // A locked line opens the plans page with the offer that unlocks it.
        private void OpenLockedLine(string key)
        {
            ServerLine line = link.Lines.FirstOrDefault(l => l.Id == key);
            // A key no longer in the list opens all plans instead of one offer.
            if (line == null)
            {
                ShowPlans(true, null);
                return;
            }
            bool allPlans;
            string offer = TierView.LockedOffer(line, out allPlans);
            ShowPlans(allPlans, offer);
        }

        private void ChooseApps()
        {
            // A busy or connecting page is not changed (see LineGate.AppsRefusal).
            // The click says why opening is off.
            string none = LineGate.AppsRefusal(link.Busy || keyPending != null, link.Connecting,
                link.Session != null);
            if (none != null)
            {
                link.Log.Append("apps", "manage apps not opened (session=" + (link.Session != null)
                    + " busy=" + link.Busy + " connecting=" + link.Connecting + ")");
                MessageBox.Show(this, none, "管理加速的应用");
                return;
            }
            // A scan that throws must not stop the page from opening.
            try { aiApps = KnownAIApps.Installed(); } catch { }
            // Finished with its own control — it holds native resources the
            // finalizer would release later, at no set time.
            using (var d = new Dialog("管理加速的应用", 460))
            {
                d.Text_("已识别的 AI 应用默认全部勾选，可多选。其他应用请先打开它再从列表勾选，或用「浏览其他程序」。",
                    9f, Palette.Ink3, false, 10);
                var list = new CheckedListBox
                {
                    CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle,
                    Font = Palette.Font(9.5f, false), IntegralHeight = false,
                    Size = new Size(412, 240),
                };
                var rows = new List<KeyValuePair<string, string>>();
                var listed = new List<bool>();
                Action<string, string, string, bool> add = (kind, id, name, on) => { list.Items.Add(name, on); rows.Add(new KeyValuePair<string, string>(kind, id)); listed.Add(on); };
                // The detected AI apps first.
                foreach (KnownAIApps.Found ai in aiApps)
                    add("ai", ai.App.Id, ai.App.Name + "（AI 应用）", link.Prefs.UsesAIApp(ai.App.Id));
                // Programs in a detected app's folder are not listed again.
                var aiPaths = new HashSet<string>(aiApps.Select(f => Path.GetDirectoryName(f.Path)), StringComparer.OrdinalIgnoreCase);
                // Only the app's own folder is matched. Programs in its subfolders are still
                // listed.
                Func<string, bool> isSideApp = p => aiPaths.Contains(Path.GetDirectoryName(p));
                // Saved programs that no longer exist are dropped from the list.
                foreach (string p in link.Prefs.Apps)
                    if (File.Exists(p)) add("path", p, Path.GetFileNameWithoutExtension(p) + "   " + Path.GetFileName(p), true);
                foreach (RunningApps.App a in RunningApps.List())
                    if (!isSideApp(a.Path)) add("path", a.Path, a.Name + "   " + Path.GetFileName(a.Path), false);
                d.Add(list, 12);
                var pick = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
                var browse = new FlatButton("浏览其他程序…", FlatButton.Kind.Outline) { Size = new Size(d.D(130), d.D(34)) };
                var ok = new FlatButton("完成", FlatButton.Kind.Primary) { Size = new Size(d.D(96), d.D(34)), Margin = new Padding(d.D(12), 0, 0, 0) };
                browse.Click += (s, e) =>
                {
                    List<string> picked = BrowseApps(d);
                    if (picked.Count == 0) return;
                    // Programs that InstallingApps.Floor matches are not added here. Comparison
                    // ignores case, as Windows paths do.
                    List<string> floored = picked.Where(p => InstallingApps.Floor(p) != null)
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    List<string> left = picked.Except(floored, StringComparer.OrdinalIgnoreCase).ToList();
                    foreach (string p in left)
                        add("path", p, Path.GetFileNameWithoutExtension(p) + "   " + Path.GetFileName(p), true);
                };
                ok.Click += (s, e) =>
                {
                    bool any = false;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        // Only rows whose check the person changed are written, so an app ticked
                        // off is turned off as well as one ticked on is added.
                        if (list.GetItemChecked(i) == listed[i]) continue;
                        any = true;
                        link.Prefs.SetTarget(rows[i].Key, rows[i].Value, list.GetItemChecked(i));
                    }
                    // Runs after this handler returns, so the prefs are saved and applied outside
                    // the click. The flow starts only when at least one row was written.
                    if (any) BeginInvoke(new Action(async () => { link.ClearFailure(); SavePrefs(); await ApplyAppTargetsNow(); Render(); }));
                    d.Close();
                };
                pick.Controls.AddRange(new Control[] { browse, ok });
                d.Body.Controls.Add(pick);
                Present(d);
            }
        }

        // The chosen programs that exist and are not links; the rest are
        // counted and the person is told they were not added.
        private List<string> BrowseApps(IWin32Window owner)
        {
            using (var open = new OpenFileDialog
            {
                Title = "选择应用程序", Filter = "应用程序 (*.exe)|*.exe",
                Multiselect = true, CheckFileExists = false, DereferenceLinks = true,
            })
            {
                if (open.ShowDialog(owner) != DialogResult.OK) return new List<string>();
                // Paths are made full before alias resolution so relative or short forms compare
                // equal later.
                List<string> all = open.FileNames.Select(f => AppAlias.Resolve(Path.GetFullPath(f))).ToList();
                // Not a file, or a link — the session would skip both, so the page
                // must not count them as saved.
                List<string> valid = all.Where(f => File.Exists(f)
                    && (File.GetAttributes(f) & FileAttributes.ReparsePoint) == 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (valid.Count < all.Count)
                    MessageBox.Show(owner, "有 " + (all.Count - valid.Count)
                        + " 个应用无法识别，未加入。\n\n微软商店安装的应用，请先打开它，再从列表里勾选。",
                        "选择应用", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return valid;
            }
        }


        // Asks what to do about other proxy tools found running: "pause",
        // "clean", or null when the person puts it off.
        private string AskProxyChoice(IList<string> ids)
        {
            bool pauseFirst = ProxyCleanupCopy.PauseFirst(ids);
            using (var d = new Dialog("发现其他代理软件", 460))
            {
                d.Text_(ProxyCleanupCopy.Detect(ids), 9.5f, Palette.Ink2, false, 12);
                d.Answers("以后再说", pauseFirst ? "彻底清除" : "只暂停接管", pauseFirst ? "只暂停接管" : "彻底清除");
                if (PreviewDialog != null) { PreviewDialog(d); return null; }
                DialogResult answer = d.ShowDialog(this);
                if (answer == DialogResult.OK) return pauseFirst ? "pause" : "clean";
                if (answer == DialogResult.No) return pauseFirst ? "clean" : "pause";
                return null;
            }
        }

        // Listed proxy programs that are installed as a Windows service which
        // is not stopped. Any service that cannot be read is skipped.
        private static List<string> ServiceProgramsRunning()
        {
            var hold = new List<string>();
            try
            {
                using (RegistryKey services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                {
                    if (services == null) return hold;
                    foreach (string name in services.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey s = services.OpenSubKey(name))
                            {
                                string prog = ProxyApps.ServiceProgram(s == null ? null
                                    : s.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string);
                                // Each program is listed once, however many services point to it.
                                if (!ProxyApps.Listed(prog) || hold.Contains(prog, StringComparer.OrdinalIgnoreCase)) continue;
                                // ServiceController throws for a service that is gone or
                                // unreadable, and the inner catch skips just that one.
                                using (var svc = new System.ServiceProcess.ServiceController(name))
                                    if (svc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped) hold.Add(prog);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return hold;
        }
    }
}
