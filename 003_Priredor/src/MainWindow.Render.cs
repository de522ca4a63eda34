/*
 * Projects the current state of `link`, `launch` and the account onto every page of the main
 * window in one synchronous pass, and is meant to be called again whenever that state changes. It
 * works top to bottom. It picks the visible page from the login phase and `Tab`, then lays out the
 * tier badge and tab strip, then chooses one top banner. It then builds the connection status card
 * and fills the scope card, the current-line card and the line picker rows, followed by the phone,
 * SVIP purchase and account pages. Layout passes (`LayoutConnect`, `LayoutLines`, `LayoutAccount`)
 * run only when a size, visibility or row set actually changed. The method writes shared fields
 * such as `picking`, `trialNudged`, `pageKey`, `directLook` and `launch.FreeLine`, so later
 * renders depend on earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        public void Render()
        {
            // Render must touch controls on the UI thread; from another thread it queues itself
            // with `BeginInvoke` and returns at once, so the caller does not wait for the repaint.
            if (InvokeRequired) { BeginInvoke((Action)Render); return; }

            var phase = link.Phase;
            bool loggedIn = phase != UIPhase.Inactive;
            var now = DateTimeOffset.UtcNow;

            // Logging out clears the line-picking mode, so after the next login the Connect tab
            // opens on the status page rather than the lines page.
            if (!loggedIn) picking = false;
            loginPage.Visible = !loggedIn;
            // The Connect tab has two full-page views: `picking` selects `linesPage`, otherwise
            // `connectPage` is shown; exactly one of them is visible while logged in on that tab.
            connectPage.Visible = loggedIn && Tab == MainTab.Connect && !picking;  // 选线路进去整页让线路
            linesPage.Visible = loggedIn && Tab == MainTab.Connect && picking;
            phonePage.Visible = loggedIn && Tab == MainTab.Phone;
            claudePage.Visible = loggedIn && Tab == MainTab.Claude;
            accountPage.Visible = loggedIn && Tab == MainTab.Account;
            foot.Visible = tabs.Visible = badge.Visible = logo.Visible = loggedIn;
            // Raises the login page in the z-order so no other control that is still visible draws
            // over it.
            if (!loggedIn) loginPage.BringToFront();
            tabs.Selected = (int)Tab;
            tabs.Invalidate();

            // —— 账号状态 ——
            var account = link.Account;
            bool svip = link.SVIP;
            // `expired` comes from `AccountPolicy.Trial`, and it drives the trial badge, the
            // five-minute nudge, the banner wording and the plan text further down.
            bool expired = AccountPolicy.Trial(account);
            FreeTier free = AccountPolicy.Free(account);
            // 体验结束也是免费版：自动把它记下来，下次进来直接挑这条线（换了账号就配不上就忘掉）
            if (free != null && free.Line != launch.FreeLine)
            {
                // Saves the free-tier line only when it differs from the stored one, so repeated
                // renders do not rewrite the launch file.
                launch.FreeLine = free.Line;
                // A failed save is swallowed so rendering continues; the value stays in memory and
                // the same branch fires and retries on the next render.
                try { launch.Save(null); } catch {}
            }
            else if (free == null && !string.IsNullOrEmpty(launch.FreeLine)
                && AccountPolicy.Tier(account) != null && (link.Session == null || link.Prefs.Line != launch.FreeLine))
            {
                // Clears the remembered free line only once the account has a tier again, and not
                // while a session is running on that very line.
                launch.FreeLine = null;
                try { launch.Save(null); } catch {}
            }
            string tierLabel = TierView.Label(account, now);              // 账号分组 · 免费版 · VIP体验 · VIP · SVIP
            bool plain = TierView.Plain(tierLabel, link.Plan);            // VIP 不晋升（回复决定）
            bool trialBadge = expired && !plain;
            // For free-tier accounts the badge shows the text before the first '·' of the free
            // limit text, trimmed, with level Unknown; for example "X · Y" becomes "X". Other
            // accounts get the days text and level from `AccountLook.Days`.
            var days = free != null ? new KeyValuePair<string, DaysLevel>(TierView.FreeLimitText(free).Split('·')[0].Trim(), DaysLevel.Unknown)
                                    : AccountLook.Days(account, now);
            badge.Tier = tierLabel;
            badge.SVIP = svip;
            badge.Trial = trialBadge;
            badge.Plain = plain;
            badge.Days = days.Key;
            badge.Level = days.Value;
            // 用真实宽度摆 —— 自适应绘制会比 S(150) 宽，右边会被切掉。与 Paint 走同一道量尺
            int bw = badge.ContentWidth();
            // The badge is right-aligned by its measured width. If `S(540f) - S(14f)` is 526 and
            // `bw` is 100, the badge starts at x = 426.
            badge.Bounds = new Rectangle(S(540f) - S(14f) - bw, S(11f), bw, S(30f));
            // 标签栏别压住徽标：最大到徽标左 12px，腾不出就收窄
            int avail = badge.Left - S(12f);
            // Continuing that example: `avail` is 414, `tw` = min(`S(256f)`, 414 − `S(120f)`). If
            // `bw` grows to 200, `avail` drops to 314 and the tab strip narrows to 314 −
            // `S(120f)`.
            int tw = Math.Min(S(256f), avail - S(120f));                  // ≥120px 留给左边的标志，徽标始终可见
            // The tab strip's left edge is pulled left of `S(124f)` only when that is needed to
            // keep it clear of the badge.
            tabs.Bounds = new Rectangle(Math.Min(S(124f), avail - tw), tabs.Top, tw, tabs.Height);
            badge.Invalidate();

            // 还剩最后 5 分钟强节点试用：弹一次气泡引去开通（每次打开程序只提示一次；不剥离、不断连）
            if (expired && !trialNudged)
            {
                long left = AccountPolicy.Remaining(account, now);
                // `left` is treated as seconds: the window is 1 to 300, i.e. the last five
                // minutes, and it is divided by 60 for display.
                if (left > 0 && left <= 300)
                {
                    // Set before the balloon is shown, so this render and all later ones in the
                    // same run skip the nudge even if the balloon is ignored.
                    trialNudged = true;
                    // Integer division rounds down and `Math.Max` keeps at least 1; 45 seconds
                    // shows 1 minute, 299 seconds shows 4.
                    string leftShow = "VIP 体验还剩 " + Math.Max(1, left / 60) + " 分钟";
                    string leftBody = "到时会先关掉 Claude 再断开；现在开通，连接不会断。点这里选择套餐。";
                    Balloon(leftShow, leftBody, () => { ShowFromTray(); ShowPlans(false, null); }, 10000);   // 点气泡 → 开通弹框
                }
            }

            // —— 异常横幅 ——
            var notice = AccountLook.Banner(account, now, out bool bad);
            // The button label depends on whether `BannerPlan` yields a plan for this account,
            // then whether it was paid and lapsed; otherwise it falls back to the trial/renewal
            // wording.
            string bannerAct = TierView.BannerPlan(account, now) != null ? (TierView.PaidAndLapsed(account) ? "续费 VIP" : "开通 VIP")
                             : (expired ? "开通" : "续费");
            // Banner sources are tried in a fixed order: account notice, required update,
            // slow-connection notice, paid account stuck on the free line. Each later source is
            // considered only while `notice` is still null, so at most one banner shows.
            if (notice == null && updateRequired != null)
            {
                notice = Tuple.Create(false, "这个版本太旧，部分功能已经不能用。请更新到 " + updateRequired + "。");
                bannerAct = "更新";
            }
            string slowBanner = notice == null ? SlowNotice() : null;            // 慢/卡的时候顶上说一句「买流量包」
            if (slowBanner != null)
            {
                // The slow notice is never styled as bad; its button offers a traffic pack only
                // when `PackCopy.Eligible` allows it.
                notice = Tuple.Create(false, slowBanner); bad = false;
                bannerAct = PackCopy.Eligible(account, now) ? "买流量包" : "开通 VIP";
            }
            string stranded = notice == null ? TierView.PaidOnFreeLine(account, now, link.Session != null, link.Prefs.Line, launch.FreeLine) : null;
            // Being on the free line with a paid account is styled as bad, and its button leads to
            // switching lines.
            if (stranded != null) { notice = Tuple.Create(false, stranded); bad = true; bannerAct = "换线路"; }
            bool prevShown = banner.Shown;
            banner.Shown = notice != null;
            banner.Visible = notice != null;
            if (notice != null)
            {
                banner.Show(notice.Item1, notice.Item2, bad);
                banner.SetAction(bannerAct);
            }
            // The banner changes the Connect page's vertical space, so layout reruns only when its
            // visibility flipped, not on every render.
            if (prevShown != banner.Shown) LayoutConnect();

            // —— 当前线路（已用的一条：它的 IP 和颜色必须一致） ——
            ServerLine used = (link.Session != null && link.LastListedLine != null && link.LastListedLine.Id == link.Prefs.Line)
                              ? link.LastListedLine : null;                 // 未连接时勿用 LastListed（可能查线失败过时）
            // The active line is resolved by falling back in order: the preferred line in the
            // current list, then the last listed line (only while a session uses it), then the
            // first listed line, then the first built-in line. The result is therefore never null
            // as long as `Builtin()` is non-empty.
            ServerLine activeLine = link.Lines.FirstOrDefault(l => l.Id == link.Prefs.Line)
                                    ?? used ?? link.Lines.FirstOrDefault()
                                    ?? ServerLines.Builtin()[0];
            var look = AccountLook.Look(activeLine);
            // `needLine` marks an expired account with no free tier; it blocks the connect key
            // further down and suppresses the "line gone" state.
            bool needLine = account != null
                && AccountPolicy.State(account, now) == "expired"
                && free == null;                                            // 免费版也算有套餐，不是「开通」
            var look0 = AccountLook.Status(phase, needLine, link.FallbackReason != null,
                (link.ConnectedAt.HasValue)
                    ? (System.DateTime.UtcNow - link.ConnectedAt.Value).TotalSeconds : (double?)null,
                look.Name,
                link.Prefs.Mode == "full" ? "全局加速" : "智能分流",
                link.Detail,
                link.WaitingForNetwork && link.Session != null,                    // 开着应用等联网
                link.Reconnecting,                                                 // 静默重连不在扫描里：别装回「连接被中断」
                link.Connecting ? link.ConnectStep : link.FailedStep,
                link.LastFailure,
                link.ExitDownSince.HasValue ? (DateTime.UtcNow - link.ExitDownSince.Value).TotalSeconds : (double?)null);
            // `look1` starts from the computed status and is then overridden by the first matching
            // local state. In order these are: closing before the next connect, disconnecting or
            // quitting, quiet reconnect, a pending connect, and trial-over expiry. Later overrides
            // follow for retry, gone line and full line.
            StatusLook look1;
            if (closingNote != "" && link.Session != null)                   // 为连上下一条：先关掉再连，这里就一句话不说
                look1 = new StatusLook { Kind = StatusKind.Busy, Pill = "请稍候", Big = closingNote, Desc = "关闭后继续。" };
            else if ((keyPending == "disconnect" || quitting) && link.Session != null)
                look1 = new StatusLook { Kind = StatusKind.Busy, Pill = "断开中", Big = "正在断开…", Desc = disconnectNote };
            else if (Stable.ShowsQuietReconnect(link.QuietReconnect, link.Reconnecting, phase,
                         link.WaitingForNetwork && link.Session != null, link.ExitDownSince.HasValue))
                look1 = Stable.QuietReconnectLook(link.Detail);  // 应用还开着、出口探测在等联网：维持「已连接」，不报错
            else if (keyPending == "connect" && link.Session == null && !link.Connecting)
                look1 = new StatusLook { Kind = StatusKind.Busy, Pill = "连接中", Big = "正在连接…", Desc = "正在确认账号和线路…" };
            else if (look0.Kind == StatusKind.Expired && TierView.TrialOver(account, now))
                look1 = new StatusLook { Kind = StatusKind.Expired, Pill = "体验结束", Big = "VIP 体验结束了",
                                          Desc = "开通 VIP 后点一下就能连上。",
                                          Actions = new[] { NextAction.Open, NextAction.Report } };
            else look1 = look0;
            // A retry look replaces whatever was chosen above, except while a disconnect is
            // pending, where `retry` is forced to null.
            var retry = link.Session == null && keyPending != "disconnect" ? link.Retry : null;
            if (retry != null) look1 = ConnectRetrying.Look(retry);               // 正在重连时优先于静默重连：用户看到的是「第 N 次补连」
            // "Gone" needs a fully idle window (no session, retry, connect or pending key) and a
            // preferred line that `ServerLines.Pick` reports as no longer listed. It then replaces
            // the status look and blanks the line-related texts.
            var gone = retry == null && link.Session == null && !link.Connecting && keyPending == null && phase == UIPhase.Idle && !needLine
                && ServerLines.Pick(link.Prefs.Line, link.Lines, link.LinesListed) == LinePick.Gone;
            if (gone) look1 = ServerLines.GoneLook(link.Prefs.Line);
            var full = link.FullPeerLine;
            if (full != null && !gone && keyPending == null)
            {
                // A full peer line changes the action buttons only when no key action is pending.
                // If the connect failed with "line_full" the user gets switch plus report; if
                // connected and idle, only switch.
                if (look1.Kind == StatusKind.Bad && link.Session == null && link.LastFailure == "line_full")
                    look1.Actions = new[] { NextAction.SwitchLine, NextAction.Report };                        // 拦住：没连上 + 满员
                else if (phase == UIPhase.Connected && !link.Busy)
                    look1.Actions = new[] { NextAction.SwitchLine };                                           // 手动放下了 / 硬关没等到
                status.SwitchTitle = LineFull.Title(full);
            }
            var cityName = Countries.Name(activeLine.Region);
            // Location text: nothing selected when gone, a fixed temporary label while connected
            // through a fallback, otherwise country name and the line's short label.
            var whereText = gone ? "未选线路"
                         : (phase == UIPhase.Connected && link.FallbackReason != null)
                             ? "日本 · 共享住宅（临时）"
                             : cityName + " · " + look.Short;
            // While connected, the exit shows the exit reported for the connection if known, else
            // the line's listed exit, marked with a tick. Unconnected dedicated lines without an
            // exit show the "allocating" text.
            var exitText = gone ? "—"
                         : (phase == UIPhase.Connected
                             ? (link.ConnectedExit ?? activeLine.Exit) + " ✓"
                             : (!string.IsNullOrEmpty(activeLine.Exit)
                                 ? activeLine.Exit
                                 : (ServerLines.IsDedicated(activeLine.Id) ? "分配中" : "—")));
            // The main key stays usable during a session or connect so it can stop them. When idle
            // it needs a login and a line the account may use, and it is disabled once cancel has
            // been requested.
            status.KeyEnabled = (link.Session != null || link.Connecting || (loggedIn && !needLine)) && !link.CancelRequested;
            status.ShowCancel = (link.Connecting || retry != null) && !link.CancelRequested;
            status.Show(look1, whereText, exitText);
            // 编号 + 时间：这串编号就是技术同学能对上的钥匙（重试中那行别盖成失败编号）
            status.Note = retry != null ? ConnectRetrying.Note(retry, DateTime.UtcNow)
                       : look1.Code != "" ? "编号 " + look1.Code + " · " + (link.FailedAt.HasValue ? link.FailedAt.Value.ToLocalTime().ToString("MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "") + " · 提交工单会自动附上"
                       : "";
            // 连接卡片里出口那条的注脚：现在连的 IP 和心里的 IP（selectedIP）为什么不一样
            var exitTabs = ExitFacts(phase, look1, activeLine, cityName, look, out string exitMeta);
            // `exitCard.Set` reports whether its content changed; that result feeds the relayout
            // check below.
            bool exitChanged = exitCard.Set(exitMeta, exitTabs);    // 注脚一有就点亮
            // 直连试用条：浏览器打得开、ss-local 就绪 = 这台机子能直连 —— 一键直连、不建 utun、不停 Claude
            var od = DirectConnect.Status(link.LatestLocal);
            bool vpnUp = phase == UIPhase.Connected;
            var barNow = DirectBar.Now();                                // 会话已过绑定/空闲期就不再认为已经搞定
            // `DirectBar.Pick` combines the local direct-connect status, VPN state, offer, hint,
            // prefs, remote state and guide into one strip look, or null to hide the strip;
            // `directLook` keeps it for later handlers.
            var barLook = DirectBar.Pick(od, vpnUp, directOffer, DirectBar.HintLook(link.DirectHint), link.Prefs, link.DirectRemote, barNow, directGuide);
            bool barShown = directStrip.Shown;
            directLook = barLook;
            directStrip.Visible = directStrip.Shown = barLook != null;
            if (barLook != null) directStrip.Show(barLook);
            if (barShown != directStrip.Shown) LayoutConnect();
            // Relayout also happens when the status card's current height no longer matches the
            // height it needs at its width, e.g. after a longer description.
            if (status.Height != status.HeightFor(status.Width, StatusRoom()) || exitChanged) LayoutConnect();

            // —— 范围 ——
            bool scopeLocked = link.Busy || link.Connecting || link.Session != null;
            scope.Selected = link.Prefs.Mode == "full" ? 1 : 0;
            scope.Locked = scopeLocked;
            scope.Invalidate();
            manageApps.Visible = link.Prefs.Mode != "full";
            // In split mode the text box gives up `S(92f)` of width to the app-list button, which
            // is shown only in that mode.
            appsText.Width = scopeCard.Width - S(28f) - (link.Prefs.Mode != "full" ? S(92f) : 0); // 让出「应用名单」按钮的宽
            var appNames = link.Prefs.Apps.Select(Path.GetFileNameWithoutExtension).ToList();
            // Full mode has two texts, one of them used when the preferred line is neither shared
            // nor dedicated. Split mode lists up to four app names; six apps show the first four
            // joined by "、" plus "等 6 个".
            appsText.Text = link.Prefs.Mode == "full"
                ? (!ServerLines.IsShared(link.Prefs.Line) && !ServerLines.IsDedicated(link.Prefs.Line)
                    ? "国外网站和应用都走加速，国内服务始终直连；家里和公司内网照常直连。"
                    : "所有网站和应用都走加速，包括国内服务；家里和公司内网照常直连。")
                : (appNames.Count == 0
                    ? "只有 AI 服务走加速，其他直连；家里和公司内网照常直连。"
                    : "AI 服务和这些应用走加速（它们打开国内网站照常直连）：" + string.Join("、", appNames.Take(4))
                        + (appNames.Count > 4 ? " 等 " + appNames.Count + " 个" : ""));

            // —— 线路 ——
            bool lineSwitchable = link.LineSwitchable && keyPending == null;
            // A pending `lineNote` wins over the computed hint and is drawn in amber; otherwise
            // the hint tells whether a line can be switched now, only after disconnecting, or
            // simply picked.
            lineHint.Text = lineNote ?? (lineSwitchable ? "点一条即可换线路（会换 IP）"
                        : scopeLocked ? "断开后可换线路" : "点一条即可选用");
            lineHint.ForeColor = (lineNote != null) ? Palette.AmberText : Palette.Ink4;
            if (gone)
            {
                lineCard.Title = "请选一条线路";
                lineCard.ShowTag = false;
                lineCard.Icon = look.Icon;
                lineCard.Desc = look1.Big;
                lineCard.Action = "选择";
            }
            else
            {
                lineCard.Title = look.Name;
                lineCard.ShowTag = look.Tag;
                lineCard.Icon = look.Icon;
                lineCard.Desc = look.Desc;
                // Locked scope without live switching lets the user only view lines; otherwise the
                // button offers a change.
                lineCard.Action = (scopeLocked && !lineSwitchable) ? "查看" : "更换";
            }
            lineCard.Invalidate();

            // —— 选线路页（服务器一条一条从上往下放，没放完的先占位） ——
            bool nf = SyncLineRows();
            // 拉下来的真实延迟：到不了 = null，不写 0
            // 「测一次」连接期间会在隧道上重写 LatencyMs——面板一开着就按最新样本现场算，不落回陈旧值
            string timedNote = null;
            // `timedBy` maps line ids to measured latency and is recomputed from the newest
            // samples on each render. When `link.Latency` is null every row gets a null latency
            // rather than 0.
            var timedBy = link.Latency == null ? null : link.Latency.Shown(DateTimeOffset.UtcNow, link.Session != null, out timedNote);
            page = LinePage.Layout(ServerLines.RowKeys(link.Lines), link.Lines, link.Prefs.Line, lineCountry, linesExpanded,
                launch.RecentCountries ?? new List<string>(), l => timedBy != null && timedBy.TryGetValue(l.Id, out int t) ? (int?)t : null);
            shownCountry = page.Country;
            pageRows = LinePage.Rows(page, out pageGroups);
            SyncCountryBar();
            moreTitle = LinePage.ShowAllTitle(page, linesExpanded);
            showAll.Visible = moreTitle != null;
            if (moreTitle != null && showAll.Text != moreTitle) showAll.Text = moreTitle;

            // 键含分组：换了模式/筛了国家/页数变/分组换了名，行回到原位它也得补换一遍
            var pageKey = string.Join(",", pageRows.Select(k => k + "=" + pageGroups[k]))
                + "|" + page.Mode + "|" + page.Tabs.Count + "|" + moreTitle
                + "|" + string.Join(",", pageGroups.Values.Distinct().Select(g => LinePage.GroupTitle(g, page, link.Lines, linesExpanded)));
            // Any change in rows, groups, mode, tab count or group titles forces `LayoutLines`,
            // even if the visible row ids are the same as before.
            if (pageKey != this.pageKey) { this.pageKey = pageKey; nf = true; }

            // Rows whose key is no longer in `link.Lines` are hidden. A change in their listed
            // state also forces a relayout, since rows are placed in server order with
            // placeholders.
            foreach (var row in lineRows)
            {
                var line = link.Lines.FirstOrDefault(l => l.Id == row.Key);
                bool listed = line != null;
                if (row.Listed != listed) { row.Listed = listed; nf = true; }
                bool shown = listed && pageRows.Contains(row.Key);
                row.Visible = shown;
                if (!shown) continue;
                var look2 = AccountLook.Look(line);
                bool isFree = line.Id == launch.FreeLine;       // 这条是免费版线路
                row.Title = look2.Name;
                row.Desc = (isFree && !string.IsNullOrEmpty(line.Note)) ? line.Note : look2.Desc;
                row.Icon = look2.Icon;
                row.ShowTag = look2.Tag;
                row.IP = string.IsNullOrEmpty(line.Exit) ? (ServerLines.IsDedicated(line.Id) ? "分配中" : "") : line.Exit;
                // The dedicated line is shown locked when it is not available and the account is
                // not SVIP, on top of the line's own lock flag.
                row.Locked = line.Locked || (line.Id == "dedicated" && !line.Available && !svip);
                row.UpgradeText = TierView.LockedButton(line, AccountPolicy.Tier(account), TierView.PaidAndLapsed(account));
                row.ChangeIP = LineGate.ChangeIPShown(row.Key, svip, row.Locked);
                row.Selected = link.Prefs.Line == row.Key;
                // When scope is not locked every row counts as switchable; otherwise the
                // live-switch flag decides.
                row.Inert = LineGate.RowInert(row.Locked, scopeLocked ? lineSwitchable : true, line.Available, line.Full, row.Selected);
                row.Enabled = true;
                row.Dimmed = scopeLocked && !lineSwitchable;
                row.Invalidate();
                row.Badge = DisplayLook.Badge(line, link.Lines);
                if (row.Badge == LineBadge.None && isFree && line.Full) row.Badge = LineBadge.Full;   // 免费版线挤满了：行上也得像选线路弹窗那样挂「已满」红标
                // Locked rows never show a latency.
                row.LatencyMs = row.Locked ? null : DisplayLook.LineLatency(line, timedBy, link.LinePaths);
                row.Speed = line.Speed;
                // When a latency exists the description is replaced by the latency note. The
                // exception is the free line with its own note, which keeps that note.
                if (row.LatencyMs != null && (!isFree || string.IsNullOrEmpty(line.Note)))
                    row.Desc = timedNote ?? AccountLook.LatencyDesc(line, look2);                    // 顺手把延迟说在描述里
            }
            if (nf) LayoutLines();

            // —— 手机 ——
            bool svipOnly = svip;
            foreach (var c in new Control[] { qrCard, phoneActions, phoneReset, phoneNote }) c.Visible = svipOnly;
            foreach (var c in new Control[] { hero, vipNote }) c.Visible = !svipOnly;
            var m = link.Mobile;
            if (m != null)
            {
                // The QR image is rebuilt only when a different byte array instance is chosen,
                // compared by reference through `qr.Tag`, so re-rendering the same config does not
                // decode the PNG again.
                byte[] rule = phoneAndroid && m.AndroidQr != null ? m.AndroidQr : m.QrPng;   // 按当前平台换码
                if (!ReferenceEquals(qr.Tag, rule))
                {
                    var prev = qr.Image;
                    // The `MemoryStream` is not disposed here; a GDI+ `Bitmap` built from a stream
                    // needs that stream for the bitmap's lifetime.
                    qr.Image = new Bitmap(new MemoryStream(rule));
                    qr.Tag = rule;
                    if (prev != null) prev.Dispose();                         // 上一张不释放：每次重绘泄漏一张图
                }
                // The line count shown is at least 3, even if the config reports fewer.
                qrNote.Text = !phoneAndroid ? "用小火箭扫一次，" + Math.Max(3, m.LineCount) + " 条线路都在里面，打开小火箭选「我的专属家宽」。"
                            : m.AndroidQr != null ? "用 v2rayNG 扫一次，" + Math.Max(3, m.LineCount) + " 条线路都在里面，选「我的专属家宽」点连接。"
                            : "安卓请点下面的「复制订阅地址」，在 v2rayNG 里导入。";
            }
            else
            {
                // Without a mobile config the old image is disposed and the tag cleared, so a
                // later config always counts as new.
                if (qr.Image != null) { qr.Image.Dispose(); qr.Image = null; qr.Tag = null; }
                qrNote.Text = link.MobileLoading ? "正在生成你的手机配置…" : (link.MobileError ?? "打开这一页时自动生成手机配置。");
            }
            copySub.Sub = phoneAndroid ? "发给自己，在 v2rayNG 右上角「+」→ 从剪贴板导入" : "发给自己，在小火箭「+」里粘贴";
            copySub.Invalidate();
            qr.AccessibleName = phoneAndroid ? "安卓订阅二维码" : "小火箭订阅二维码";
            phoneHelp.Title = phoneAndroid ? "下载 v2rayNG 安卓版" : "没有外区 Apple ID？";
            phoneHelp.Sub = phoneAndroid ? "打开官方开源发布页 · 免费" : "点这里提交工单，客服教你注册外区账号";
            phoneHelp.Invalidate();
            // With no QR image shown, the note moves down to `S(202f)` to take its place.
            qr.Visible = m != null; qrNote.Top = m != null ? S(88f) : S(202f);
            retryPhone.Visible = m == null && !link.MobileLoading && link.MobileError != null;
            // Copy, save and reset need a generated config and an idle link.
            foreach (var c in new ListRow[] { copySub, saveQR, resetPhone }) c.Enabled = m != null && !link.Busy;

            // —— 开通 SVIP ——
            bool expiredAccount = AccountPolicy.Trial(account);
            hero.Buy.Text = (link.Plan == "unsubscribed" || expiredAccount) ? "开通 SVIP" : "升级 SVIP";
            // The cheapest-duration upgrade is picked: plans with `Days` 0 sort last through
            // `int.MaxValue`, so a 30-day upgrade beats a 0-day one.
            var upgrade = planOptions.Where(p => p.Upgrade).OrderBy(p => p.Days == 0 ? int.MaxValue : p.Days).FirstOrDefault();
            // The 30-day SVIP plan is preferred by giving it sort key 0; other plans follow by
            // days.
            var buyPick = planOptions.Where(p => p.SVIP && !p.Upgrade).OrderBy(p => p.Days == 30 ? 0 : p.Days).FirstOrDefault();
            // If neither an upgrade nor an SVIP plan exists, the hero keeps its previous price
            // text.
            if (upgrade != null && !expiredAccount)                                    // 体验客户不给升级价，显示开通价
            {
                hero.Price = PlanPicker.Yuan(upgrade.Cents);
                hero.PriceNote = upgrade.Days > 0 ? "补差价升级 " + PlanPicker.DurationName(upgrade.Days) + " · 也可升级全部" : "补差价 · 到期日不变";
                hero.Invalidate();
            }
            else if (buyPick != null)
            {
                hero.Price = PlanPicker.Yuan(buyPick.Cents);
                hero.PriceNote = "/ " + PlanPicker.DurationName(buyPick.Days);
                hero.Invalidate();
            }

            // —— 账户 ——
            var apiEmail = AccountPolicy.Text(account, "email");
            email.Text = string.IsNullOrEmpty(apiEmail) ? "邮箱未确认" : apiEmail;
            accountBadge.Tier = tierLabel; accountBadge.SVIP = svip; accountBadge.Trial = trialBadge;
            accountBadge.Plain = plain;
            accountBadge.Days = free != null ? TierView.FreeLimitText(free) : AccountLook.AccountDays(account, now);
            accountBadge.Level = days.Value;
            accountBadge.Invalidate();
            // The plan text cascade checks unconfirmed and unsubscribed first, then free tier,
            // trial and expired trial. SVIP shows its end date when `PlanUntil` is set, and
            // everything else reads as VIP.
            planRow.Value = tierLabel == "账号" ? "未确认"
                          : tierLabel == "未开通" ? "未开通"
                          : free != null ? "免费版 · 只能用「" + free.LineName + "」"
                          : tierLabel == "VIP 体验" ? "1 小时 VIP 体验 · 共享住宅"
                          : expired ? "免费试用 · 共享住宅"
                          : svip ? (AccountPolicy.PlanUntil(account) != null ? "SVIP 到 " + AccountPolicy.BeijingDay(AccountPolicy.PlanUntil(account).Value) + " · 之后 VIP" : "SVIP · 专属家宽")
                          : "VIP · 共享住宅";
            expiryRow.Value = link.Plan == "unsubscribed" ? "—" : AccountLook.Beijing(AccountPolicy.Text(account, "expires_at"));
            int pool = 0;                                                          // 流量用量：订阅了才报流量，没订阅不报「没流量」
            // Traffic is not queried for unsubscribed or free accounts; `pool` then stays 0 and
            // the row is drawn in the normal colour.
            string traffic = (link.Plan == "unsubscribed" || free != null) ? null : AccountPolicy.Traffic(account, out pool);
            trafficRow.Value = free != null ? TierView.FreeLimitText(free) : (traffic ?? "—");
            // `pool` picks the tone: 0 is normal ink, 1 is amber, any other value is red.
            trafficRow.Tone = (traffic == null || pool == 0) ? Palette.Ink : (pool == 1 ? Palette.AmberText : Palette.RedText);
            // The account page reads the dedicated IP from the same line list as the picker, so
            // both pages show one value.
            var ip = link.Lines.FirstOrDefault(l => l.Id == "dedicated");          // 专属 IP：账号页必须报同一个
            ipRow.Mono = svip && ip != null && !string.IsNullOrEmpty(ip.Exit);
            ipRow.Value = !svip ? "— SVIP 才有"
                        : (ip != null && !string.IsNullOrEmpty(ip.Exit)) ? ip.Exit + " · " + Countries.Name(ip.Region)
                        : "分配中";
            deviceRow.Value = System.Environment.MachineName + " · 这台电脑";
            var quota = AccountPolicy.Quota(account);                      // 流量额度
            if (free == null && quota != null && AccountPolicy.TrafficBytes(account, out long bar, out long box))
            {
                // The ring fraction is `bar / box`, e.g. 3 and 10 give 0.3.
                trafficCard.Fraction = (double)bar / box; trafficCard.Main = quota.RingMain; trafficCard.Reset = quota.RingNote;
            }
            else if (free != null)
            {
                trafficCard.Fraction = 0d; trafficCard.Main = "免费版"; trafficCard.Reset = TierView.FreeLimitText(free);
            }
            else { trafficCard.Fraction = 0d; trafficCard.Main = ""; trafficCard.Reset = ""; }
            trafficCard.NoRing = free != null;
            // Empty parts are dropped before joining, so an unsubscribed non-free account with no
            // SVIP shows an empty string rather than a stray separator.
            trafficCard.Facts = string.Join(" · ", new[] { (link.Plan == "unsubscribed" && free == null) ? "" : "到期 " + AccountLook.Beijing(AccountPolicy.Text(account, "expires_at")), svip ? "专属 IP " + ((ip != null && !string.IsNullOrEmpty(ip.Exit)) ? ip.Exit : "分配中") : "" }.Where(t => t != ""));
            trafficCard.Invalidate();
            var devices = AccountDevice.Parse(account);                            // 当前设备名单：标出「这台电脑」
            // Without a link state the device id is empty, and it is passed as-is to every device
            // row's display methods.
            string mine = link.State != null ? link.State.DeviceID : "";
            var rows = devices.Select(d => Tuple.Create(d.ShowBusy(mine), d.ShowName(mine), d.ShowMeta(mine), d.ThisMachine(mine))).ToList();
            // The limit falls back to 2 for SVIP and 1 otherwise when the account has no computer
            // limit; `Set` returning true signals new content and triggers `LayoutAccount`.
            if (devicesCard.Set("登录的电脑 · " + devices.Count + "/" + (AccountPolicy.MaxComputers(account) ?? (svip ? 2 : 1)), rows)) LayoutAccount();
            // 手机的真实状态：专属线路必须 SVIP
            phoneRow.Value = !svip ? "— SVIP 才有" : (m != null ? "已设置" : "在「手机」页扫码设置");    // m = 手机配置
            foreach (var c in new Control[] { planRow, expiryRow, trafficRow, ipRow, deviceRow, phoneRow }) c.Invalidate();

            // Signing out is blocked during a session, and the row's subtitle says to disconnect
            // first.
            signOutRow.Enabled = !link.Busy && link.Session == null;
            signOutRow.Sub = link.Session != null ? "请先断开连接" : "";
            signOutRow.Invalidate();
            foreach (var c in new ListRow[] { renewRow, ordersRow, passwordRow, cardRow }) c.Enabled = !link.Busy;  // 加/降配/包月走续费同一条路
            var needsBind = BindEmail.Shows(AccountPolicy.Text(link.Account, "email"));           // 没绑邮箱：这一行要让他一键绑上
            var passwordTitle = needsBind ? "绑定邮箱并设置密码" : "修改密码";
            var passwordSub = needsBind ? "绑好后换电脑也能用邮箱和密码登录" : "用邮箱验证码重设";
            // Title, subtitle and accessible name are written only when the title changes, so
            // repeated renders skip the invalidate.
            if (passwordRow.Title != passwordTitle) { passwordRow.Title = passwordTitle; passwordRow.Sub = passwordSub; passwordRow.AccessibleName = passwordTitle; passwordRow.Invalidate(); }
            packRow.Enabled = !link.Busy;                   // 流量包 = 独立按钮行，不是套餐价
            packRow.Sub = PackCopy.RowSub(account, now);
            packRow.Invalidate();
            // Counts lines whose id `ServerLines.IsExtra` accepts; this count feeds the subtitle
            // below.
            int extraBought = link.Lines.Count(l => ServerLines.IsExtra(l.Id));        // 加购的额外 IP 线路数
            extraRow.Enabled = !link.Busy;
            extraRow.Sub = !svip ? "SVIP 才能加购，先升级 SVIP"
                         : extraBought > 0 ? "已加购 " + extraBought + " 个 · 每个 ¥99/月，随账号续费"
                         : "给另一个 Claude 号单独一个 IP · ¥99/月";
            extraRow.Invalidate();
            changeIPRow.Enabled = !link.Busy;
            changeIPRow.Sub = PlanPicker.ChangeIPRowSub(svip, ip != null && !string.IsNullOrEmpty(ip.Exit));  // 没 IP 不刷：没配过的人别被引去「刷 IP」
            changeIPRow.Invalidate();

            loginSubmit.Enabled = !link.Busy;
            repairLink.Enabled = !link.Busy;

            // —— 技术客服入口 ——
            RefreshSupportHint();

            // `RenderClaude` runs only while its tab is visible and logged in.
            if (loggedIn && Tab == MainTab.Claude) RenderClaude();
            // The tray tooltip reflects only the Connected and Fault phases; all other phases show
            // the plain name.
            tray.Text = phase == UIPhase.Connected ? "云帆 · 已连接" : phase == UIPhase.Fault ? "云帆 · 网络保护中" : "云帆";
            // 体验结束后刷新一次账号：只在登录了、没在连接/重连/忙时判一次
            string lkey = link.State != null ? link.State.CustomerID : null;
            // The trial-over refresh is attempted at most once per customer id per run, and only
            // when idle: not connecting, reconnecting or busy. If a session is running, the id
            // must also not yet be in `trialEndedRefreshed`.
            if (loggedIn && !link.Connecting && !link.Reconnecting && !link.Busy
                && !string.IsNullOrEmpty(lkey) && (link.Session == null || !trialEndedRefreshed.Contains(lkey))
                && !trialEndedChecked.Contains(lkey) && TierView.TrialOver(account, now))
            {
                trialEndedChecked.Add(lkey);                 // 只查一次：不做防抖 = 拿着 token 连打 /account/bootstrap
                // The refresh is posted rather than awaited, because Render itself is synchronous;
                // OfferAfterTrialOnce runs later on the UI thread, refreshes the account once and
                // asks once (a balloon while the window is hidden), so its dialog and ShowPlans
                // touch controls on the right thread.
                BeginInvoke((Action)(async () => await OfferAfterTrialOnce()));
            }
        }
    }
}
