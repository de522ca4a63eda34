/*
 * Positions every control of the main window by hand, mostly by stacking fixed rectangles down a
 * running y. Relayout sets the header, footer and page frames, then calls each page's layout
 * method; LayoutConnect also lays out the lines page through LayoutLines. Shared fields such as
 * page, pageRows, lineGroups, countryBarKey and loginModeName decide which controls are placed and
 * how tall each block is, so they must be current before a layout runs. The country picker is kept
 * in step by SyncCountryBar, and a pick goes through ShowCountry, which saves it and calls Render.
 * SetLoginMode and LoginMessage change login state and then re-run LayoutLogin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Priredor {
    public sealed partial class MainWindow : Form {
        void Relayout() {
            int w = S(540);
            // The header takes the band 0–52 and the footer 732–770. The five pages below get
            // 52–732 (height 680), while the login page is 718 tall and so also covers the
            // footer's band.
            head.Bounds = new Rectangle(0, 0, w, S(52)); foot.Bounds = new Rectangle(0, S(732), w, S(38));
            logo.Bounds = new Rectangle(S(16), S(11), S(96), S(30));
            tabs.Bounds = new Rectangle(S(124), S(11), S(256), S(30));
            // The badge is right-aligned at its content width, and the tabs are then fitted
            // between it and the logo.
            int badgeW = badge.ContentWidth();
            badge.Bounds = new Rectangle(w - S(14) - badgeW, S(11), badgeW, S(30));
            int tabLeft = badge.Left - S(12);
            // The tabs end 12 before the badge and may shrink. Their left edge, min(124, tabLeft -
            // tabW), stays between 120 and 124. For example, with tabLeft at 300 the width is 180
            // and the left edge is 120; with tabLeft at 500 the tabs are 256 wide at 124.
            int tabW = Math.Min(S(256), tabLeft - S(120));            // never under the logo
            tabs.Bounds = new Rectangle(Math.Min(S(124), tabLeft - tabW), S(11), tabW, S(30));
            // links, mirroring the Mac footer (direct X positions)
            int x = S(18);
            // The font exists only to measure link text and is disposed once both link rows are
            // placed.
            using (var f = Palette.Font(9, false)) {
                // Left footer links flow rightward from x 18, each as wide as its text plus 4,
                // with 16 between links.
                foreach (var l in new FlatButton[] { repairLink, helpLink, settingsLink, ticketLink }) {
                    int lw = TextRenderer.MeasureText(l.Text, f).Width + S(4);
                    l.Bounds = new Rectangle(x, S(8), lw, S(22));
                    x += lw + S(16);
                }
                // The version label is pinned 18 from the right edge. The right-hand links are
                // then placed leftward from it, so survivalLink ends up leftmost of that group.
                int vx = w - S(18) - version.PreferredWidth; version.Location = new Point(vx, S(12));
                vx -= S(16);
                foreach (var l in new FlatButton[] { updateLink, survivalLink }) {
                    int lw = TextRenderer.MeasureText(l.Text, f).Width + S(4);
                    vx -= lw; l.Bounds = new Rectangle(vx, S(8), lw, S(22));
                    vx -= S(16);
                }
            }
            foreach (var p in new Panel[] { connectPage, linesPage, claudePage, phonePage, accountPage })
                p.Bounds = new Rectangle(0, S(52), w, S(680));
            loginPage.Bounds = new Rectangle(0, S(52), w, S(718));
            LayoutConnect();
            LayoutClaude();
            LayoutPhone();
            LayoutAccount();
            LayoutLogin();
        }

        void LayoutConnect() {                   // the page height decides whether the scrollbar is there
            // The returned value is the bottom of the content, not a width. If the content is
            // taller than the page, everything is laid out again narrower by one vertical
            // scrollbar width, so the cards don't sit under the bar.
            int width = LayoutConnect(S(504));
            if (width > connectPage.Height) LayoutConnect(S(504) - SystemInformation.VerticalScrollBarWidth);
        }
        // Mirrors renderConnect().
        int LayoutConnect(int w) {
            int x = S(18), y = S(14);
            // Optional strips push the rest down only when Shown: the banner adds 52 and the
            // direct strip adds 68.
            if (banner.Shown)     { banner.Bounds = new Rectangle(x, y, w, S(40)); y += S(52); }
            if (directStrip.Shown){ directStrip.Bounds = new Rectangle(x, y, w, S(56)); y += S(68); }
            // The status block's height depends on the width and on the room that StatusRoom
            // leaves after the strips.
            int h = status.HeightFor(w, StatusRoom());
            status.Bounds = new Rectangle(x, y, w, h);  y += h + S(12);
            if (exitCard.Shown)  { int eh = exitCard.HeightFor(); exitCard.Bounds = new Rectangle(x, y, w, eh); y += eh + S(12); }
            lineCard.Bounds = new Rectangle(x, y, w, S(76));   y += S(88);
            scopeCard.Bounds = new Rectangle(x, y, w, S(124));
            scope.Bounds = new Rectangle(S(14), S(38), w - S(28), S(50));
            // The apps text stops 92 before the right inner edge. This leaves room for the 76-wide
            // manageApps link plus a 16 gap.
            appsText.Bounds = new Rectangle(S(14), S(94), w - S(28) - S(92), S(20));
            manageApps.AlignRight = true;                      // the footer link is right-aligned now — pinned
            manageApps.Bounds = new Rectangle(w - S(14) - S(76), S(94), S(76), S(20));
            // Laying out the lines page here means that each Relayout and each connect re-layout
            // also refreshes the lines page.
            LayoutLines();
            // The scope card is 124 tall, so y + 124 is the page's content bottom.
            return y + S(124);
        }

        /// <summary>
        /// The status gets 300 less 18 for each strip shown; with both strips shown it gets 264.
        /// </summary>
        int StatusRoom() { return S(300) - (banner.Shown ? S(18) : 0) - (directStrip.Shown ? S(18) : 0); }
        
        void LayoutLines()
        {
            var byGroup = new Dictionary<string, List<LineRow>>();   // built in display order…
            var shownGroups = new List<string>();                    // …and in rendered order — the dictionary's order isn't Mac's
            // Rows are grouped in pageRows order. Keys with no matching row, or whose row isn't
            // Listed, are skipped, and a group's position is fixed by its first row.
            foreach (var key in pageRows) {
                var row = lineRows.FirstOrDefault(r => r.Key == key);
                if (row == null || !row.Listed) continue;
                // The dictionary indexer throws if a key has no group, so pageGroups must cover
                // every key in pageRows.
                string group = pageGroups[key];                      // every row gets a group (LinePage)
                if (!byGroup.ContainsKey(group)) { byGroup[group] = new List<LineRow>(); shownGroups.Add(group); }
                byGroup[group].Add(row);
            }
            if (shownGroups.Remove("mine")) shownGroups.Insert(0, "mine");   // the VIP group renders first whatever the raw order
            // groups that left the page lose their headers
            foreach (var gone in lineGroups.Keys.Where(g => !shownGroups.Contains(g)).ToList()) {
                linesCard.Controls.Remove(lineGroups[gone]); lineGroups[gone].Dispose(); lineGroups.Remove(gone);
            }
            bool showsMore = moreTitle != null;                      // decided by LinePage, not by whether the button is down
            bool scrolling = page.Mode == CountryBarMode.Scroll;
            int barH = S(34) + (scrolling ? SystemInformation.HorizontalScrollBarHeight : 0);
            const int margin = 14, headerH = 30, rowH = 56, rowGap = 8;
            // This estimates the card height to decide on a vertical scrollbar. For example, one
            // group of 3 rows without the more header gives 14 + 30 + 3×64 = 236. Then 60 + 34 +
            // 10 + 236 + 14 = 354, which is within 680, so no scrollbar (counting the bar as 34,
            // with no horizontal scrollbar).
            int totalH = S(margin) + (showsMore ? S(headerH) : 0);
            foreach (var group in shownGroups) totalH += S(headerH) + byGroup[group].Count * S(rowH + rowGap);
            bool scrolls = S(60) + barH + S(10) + totalH + S(14) > S(680);
            linesPage.AutoScrollPosition = Point.Empty;              // page width changes between renders, so nothing may carry a scroll position across
            int x = S(18), w = S(504) - (scrolls ? SystemInformation.VerticalScrollBarWidth : 0);
            linesBack.Bounds = new Rectangle(x, S(16), S(56), S(24));
            linesTitle.Location = new Point(x + S(64), S(14));
            lineHint.Bounds = new Rectangle(x + S(150), S(16), w - S(150), S(24));
            countryStrip.Bounds = new Rectangle(x, S(52), w, barH);
            // In scroll mode the bar is 124 per tab, wider than the strip, so the strip scrolls
            // it. Otherwise it fills the width.
            if (countryBar != null) countryBar.Bounds = new Rectangle(0, 0, scrolling ? page.Tabs.Count * S(124) : w, S(34));
            using (var menuFont = Palette.Font(9, true))
                countryMenu.Bounds = new Rectangle(x, S(52), Math.Min(w, TextRenderer.MeasureText(countryMenu.Text, menuFont).Width + S(32)), S(34));
            // Header and row positions from here on are within linesCard, whose own bounds are set
            // last.
            int y = S(10);
            foreach (var group in shownGroups) {
                Label header;
                // Headers are kept in lineGroups and reused, so each render moves and retitles
                // them instead of creating new labels.
                if (!lineGroups.TryGetValue(group, out header)) {
                    header = new Label { Font = Palette.Font(9, true), ForeColor = Palette.Ink3, BackColor = Palette.Surface, TextAlign = ContentAlignment.MiddleLeft };
                    lineGroups[group] = header; linesCard.Controls.Add(header);   // once per group, moved on later renders
                }
                header.Text = LinePage.GroupTitle(group, page, link.Lines, linesExpanded);
                header.Bounds = new Rectangle(S(18), y, w - S(36), S(26)); y += S(30);
                foreach (var row in byGroup[group]) { row.Bounds = new Rectangle(S(14), y, w - S(28), S(rowH)); y += S(rowH + rowGap); }
            }
            if (showsMore) { showAll.Bounds = new Rectangle(S(18), y, w - S(36), S(24)); y += S(30); }
            // In menu mode the card starts below the 34-tall menu button instead of the strip.
            // Subtracting rowGap drops the gap that trails the last block, and 14 is added as the
            // bottom margin.
            linesCard.Bounds = new Rectangle(x, S(52) + (page.Mode == CountryBarMode.Menu ? S(34) : barH) + S(10), w, y - S(rowGap) + S(14));
        }

        // The bar is part of the page: a different mode or country set is a different control. Every switch in this window
        // re-renders, so this runs per render and decides for itself whether a new Segmented is needed.
        
        void SyncCountryBar() {
            // The key combines the mode and every tab title, so a changed title, count or order
            // rebuilds the bar.
            string key = page.Mode + "|" + string.Join("|", page.Tabs.Select(LinePage.TabTitle));
            if (key != countryBarKey) {
                countryBarKey = key;
                if (countryBar != null) { countryStrip.Controls.Remove(countryBar); countryBar.Dispose(); countryBar = null; }
                // Menu mode has no segmented bar; there countryBar stays null and only the menu
                // button is shown.
                if (page.Mode != CountryBarMode.Menu) {
                    // The codes are captured per rebuild, so an index from Picked maps to the tab
                    // set that this bar was built from.
                    var codes = page.Tabs.Select(t => t.Code).ToList();
                    countryBar = new Segmented(page.Tabs.Select(LinePage.TabTitle).ToArray(), null, true) { BackColor = Palette.Bg };
                    countryBar.Picked += i => ShowCountry(codes[i]);                // once per rebuild — a segmented keeps its handlers across repaints
                    countryStrip.Controls.Add(countryBar);
                }
            }
            countryStrip.Visible = page.Mode != CountryBarMode.Menu;
            countryMenu.Visible = page.Mode == CountryBarMode.Menu;
            string menuTitle = LinePage.MenuTitle(page);
            if (countryMenu.Text != menuTitle) countryMenu.Text = menuTitle;
            // If the current country isn't among the tabs, sel is -1 and the bar's selection is
            // left unchanged.
            int sel = page.Tabs.FindIndex(t => t.Code == page.Country);
            if (countryBar != null && sel >= 0 && countryBar.Selected != sel) {
                countryBar.Selected = sel; countryBar.Invalidate();
                if (page.Mode == CountryBarMode.Scroll)              // the Mac bar scrolls the pick into view
                    countryStrip.AutoScrollPosition = new Point(Math.Max(0, sel * S(124) - (countryStrip.Width - S(124)) / 2), 0);
            }
        }

        // The browser-list move, made local: 常用 survives, everything else from memory is only ever reachable from the
        // page it is a product of. Persisted once, here — never from Connection, where a late console event cancels it.
        
        void ShowCountry(string code)
        {
            // The expanded list collapses only when a different country is shown; re-picking the
            // same one keeps it.
            if (code != shownCountry) linesExpanded = false;
            lineCountry = code;
            // The country is recorded before the save so that the stored recent list includes this
            // pick.
            launch.NoteCountry(code);
            try { launch.Save(null); } catch (Exception) { }                       // the page already changed — losing the 常用 slot only loses the slot
            Render();
        }

        // Mac: a native context menu under the menu title.
        
        void OpenCountryMenu()
        {
            ServerLine current = link.Lines.FirstOrDefault(l => l.Id == link.Prefs.Line);
            // The common entries come from the tabs, the current line's country (if that line is
            // still in the list) and the recent countries, with an empty list standing in when
            // none are stored.
            List<string> common = LinePage.Common(page.Tabs, current != null ? LinePage.Country(current) : null,
                launch.RecentCountries ?? new List<string>());
            var menu = new ContextMenuStrip { Font = Palette.Font(9.5f, false) };
            // Headers are disabled items, so they show as section titles and can't be clicked.
            Action<string> header = t => menu.Items.Add(new ToolStripMenuItem(t) { Enabled = false });   // Mac's 常用 / 全部国家
            Action<CountryTab> entry = info => {
                var item = new ToolStripMenuItem(LinePage.TabTitle(info));
                item.Click += (_, __) => ShowCountry(info.Code);
                menu.Items.Add(item);
            };
            if (common.Count > 0) {
                header("常用");
                // Common codes that no longer match a tab are skipped, not shown as dead entries.
                foreach (var c in common) { var info = page.Tabs.FirstOrDefault(t => t.Code == c); if (info != null) entry(info); }
                menu.Items.Add(new ToolStripSeparator());
            }
            header("全部国家");
            foreach (var info in page.Tabs) entry(info);
            // The render is queued with BeginInvoke, so it runs after the menu has finished
            // closing instead of inside its Closed event.
            menu.Closed += (_, __) => BeginInvoke((Action)Render);
            // The menu opens 4 below the menu button's bottom edge.
            menu.Show(countryMenu, new Point(0, countryMenu.Height + S(4)));
        }

        void LayoutPhone() {
            int x = S(18), w = S(504), y = S(14);
            qrCard.Bounds = new Rectangle(x, y, w, S(450));
            // Positions inside the QR card are centred by (w − width)/2 on the card's own width.
            phoneOS.Bounds = new Rectangle((w - S(220)) / 2, S(14), S(220), S(34));
            qrNote.Bounds = new Rectangle(S(18), S(88), w - S(36), S(20));
            qr.Bounds = new Rectangle((w - S(214)) / 2, S(118), S(214), S(214));
            // The retry button lies inside the QR's area (118 to 332), centred over the code.
            retryPhone.Bounds = new Rectangle((w - S(110)) / 2, S(238), S(110), S(34));
            steps.Bounds = new Rectangle(S(8), S(346), w - S(16), S(90));
            // This moves below the 450-tall QR card plus a 12 gap, to 476 from the top.
            y += S(450f + 12f);
            // Arrange lays out each action group and returns its height, which then advances y.
            phoneActions.Location = new Point(x, y); y += phoneActions.Arrange(w, 50) + S(12);
            phoneReset.Location = new Point(x, y);  y += phoneReset.Arrange(w, 50) + S(12);
            phoneNote.Bounds = new Rectangle(x, y, w, S(58));
            // The hero is placed at the page top independently of the running y, and vipNote
            // follows directly below it.
            hero.Bounds = new Rectangle(x, S(14), w, S(hero.Needed()));
            y = S(14) + hero.Height + S(12);                            // exactly the Mac sync: top y + goldHero height + 12
            vipNote.Bounds = new Rectangle(x, y, w, S(20));
        }

        void LayoutAccount() {
            int x = S(18), w = S(504);
            // AutoScrollPosition.Y is zero or negative, so positions are laid out in scrolled
            // coordinates. For example, scrolled down 100, the head goes at 14 − 100 = −86 and
            // stays where the user left it.
            int y = S(14) + accountPage.AutoScrollPosition.Y;   // scroll-stable: a re-render must not reset the scroll
            accountHead.Bounds = new Rectangle(x, y, w, S(94));
            email.Bounds = new Rectangle(S(16), S(30), w - S(32), S(30));
            accountBadge.Bounds = new Rectangle(S(16), S(62), S(300), S(24));
            int y2 = y + S(106);
            trafficCard.Bounds = new Rectangle(x, y2, w, S(110)); y2 += S(122);
            accountActions.Location = new Point(x, y2); y2 += accountActions.Arrange(w, 44) + S(10);
            // The support threads are placed by their own method, which returns the y below them.
            y2 = LayoutSupportThreads(x, y2, w);
            int scopeHeight = devicesCard.HeightFor();
            // The assignment both sets visibility and tests it; a card reporting height 0 is
            // hidden and takes no space.
            if (devicesCard.Visible = scopeHeight > 0) {
                devicesCard.Bounds = new Rectangle(x, y2, w, scopeHeight);
                y2 += scopeHeight + S(10);
            }
            accountSignOut.Location = new Point(x, y2); y2 += accountSignOut.Arrange(w, 44) + S(10);
            accountNote.Bounds = new Rectangle(x, y2, w, NoteHeight(accountNote, w));
            // Subtracting the (negative) scroll offset turns the note's bottom back into content
            // coordinates for the scroll extent.
            accountPage.AutoScrollMinSize = new Size(0, accountNote.Bottom - accountPage.AutoScrollPosition.Y + S(14));
        }

        
        void LayoutLogin() {
            int w = S(540), padX = S(26), cardW = w - 2 * padX;
            int innerX = S(18), innerW = cardW - 2 * innerX;
            // Positions from here are within loginCard, and the final y becomes the card's height.
            int y = S(16);
            loginLogo.Bounds = new Rectangle((w - S(142)) / 2, S(18), S(142), S(44));
            loginTagline.Bounds = new Rectangle(padX, S(66), cardW, S(20));
            // Forgot mode replaces the login/register switch with a title and lead text.
            if (loginModeName == "forgot") {
                loginTitle.Location = new Point(innerX - S(3), y); y += S(36);
                loginLead.Bounds = new Rectangle(innerX, y, innerW, S(40)); y += S(46);
            } else { loginMode.Bounds = new Rectangle(innerX, y, innerW, S(40)); y += S(56); }
            loginEmail.Bounds = new Rectangle(innerX, y, innerW, S(64)); y += S(64);
            if (loginModeName != "forgot") {
                emailHint.Bounds = new Rectangle(innerX, y + S(3), innerW, S(18));
                y += S(24);
            } else y += S(12);
            if (loginModeName == "forgot") {
                // The code field leaves 118 on the right for the 110-wide send button, which is
                // bottom-aligned with the field's 64-tall band.
                loginCode.Bounds = new Rectangle(innerX, y, innerW - S(118), S(64));
                sendCode.Bounds = new Rectangle(innerX + innerW - S(110), y + S(20), S(110), S(44));
                y += S(76);
            }
            loginPassword.Bounds = new Rectangle(innerX, y, innerW, S(64)); y += S(64);
            // Register and forgot both set a password, so they show the rules and the confirm
            // field; login only adds a 12 gap.
            if (loginModeName != "login") {                                       // 8+2 rules block, mirrors Mac
                ruleLength.Bounds = new Rectangle(innerX, y + S(4), innerW, S(20));
                ruleKinds.Bounds = new Rectangle(innerX, y + S(24), innerW, S(20));
                y += S(58);
                loginConfirm.Bounds = new Rectangle(innerX, y, innerW, S(64)); y += S(64);
                confirmHint.Bounds = new Rectangle(innerX, y + S(3), innerW, S(18)); y += S(26);
            } else y += S(12);
            if (loginModeName == "register") {
                gift.Bounds = new Rectangle(innerX, y, innerW, S(54)); y += S(68);
            }
            if (loginMessageShown) { loginMessage.Bounds = new Rectangle(innerX, y, innerW, S(40)); y += S(52); }
            loginSubmit.Bounds = new Rectangle(innerX, y, innerW, S(44)); y += S(56);
            if (loginModeName != "forgot") { fxisvLogin.Bounds = new Rectangle(innerX, y, innerW, S(42)); y += S(54); }
            // The forgot and back links share one spot; SetLoginMode shows at most one of them.
            forgotLink.Bounds = backLink.Bounds = new Rectangle(innerX, y, S(90), S(22));
            loginHint.Bounds = new Rectangle(innerX + S(100), y, innerW - S(100), S(22));
            // Register mode hides the support row, so it ends with only a 4 gap.
            y += loginModeName == "register" ? S(4) : S(38);
            if (loginModeName != "register") {                                    // 转人工客服
                loginSupportLead.AutoSize = true;                                  // before reading PreferredWidth
                // The lead text is centred vertically in the 22-tall link row, and the link
                // follows right after its measured width.
                loginSupportLead.Location = new Point(innerX, y + (S(22) - loginSupportLead.PreferredHeight) / 2);
                int leadW = loginSupportLead.PreferredWidth;
                int linkW = TextRenderer.MeasureText(loginSupport.Text, Palette.Font(9, true)).Width + S(4);
                loginSupport.Bounds = new Rectangle(innerX + leadW, y, linkW, S(22));
                y += S(34);
            }
            // For example, in login mode with no message: 16 → 72 (switch) → 136 (email) → 160
            // (hint) → 224 (password) → 236 → 292 (submit) → 346 → 384 → 418. That gives a card
            // 418 tall starting at 98.
            loginCard.Bounds = new Rectangle(padX, S(98), cardW, y);
            loginNote.Bounds = new Rectangle(padX, loginCard.Bottom + S(16), cardW, NoteHeight(loginNote, cardW));
        }

        int NoteHeight(Label note, int width) {
            // The text is measured wrapped and centred at the given width, with height effectively
            // unlimited. The result is at least 20, and null text is measured as empty.
            return Math.Max(S(20), TextRenderer.MeasureText(note.Text ?? "", note.Font, new Size(width, 9999),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + S(2));
        }

        void UpdatePasswordRules() {
            // Counting text elements means a character built from several code units, such as a
            // surrogate pair, counts once toward the 8.
            ruleLength.Met = new StringInfo(loginPassword.Value).LengthInTextElements >= 8;
            ruleLength.Invalidate();
            string c = loginConfirm.Value;
            bool same = c == loginPassword.Value;
            // The match hint appears only in register and forgot modes, and only once something is
            // typed in the confirm field.
            confirmHint.Visible = loginModeName != "login" && c.Length > 0;
            confirmHint.Text = same ? "两次一致" : "两次输入不一样";
            confirmHint.ForeColor = same ? Palette.GreenText : Palette.RedText;
        }

        void SetLoginMode(string mode) {
            loginModeName = mode;
            // The mode switch shows login at index 0 and register at index 1; forgot hides it.
            loginMode.Visible = mode != "forgot"; loginMode.Selected = mode == "register" ? 1 : 0; loginMode.Invalidate();
            loginTitle.Text = "找回密码";
            loginLead.Text = mode == "register" ? "这台电脑首次注册送 1 小时 VIP，之后开通套餐即可继续使用。" : mode == "forgot" ? "我们会发 6 位验证码到你的邮箱，15 分钟内有效。没收到时看看垃圾邮件箱。" : "用你的邮箱和密码登录。";
            sendCode.Visible = loginCode.Visible = (mode == "forgot");
            loginConfirm.Visible = (mode != "login");
            loginPassword.Caption = mode == "forgot" ? "新密码" : mode == "register" ? "设置密码" : "密码";
            loginSubmit.Text = mode == "register" ? "注册并开始体验" : mode == "forgot" ? "重设密码并登录" : "登录";
            loginTitle.Visible = loginLead.Visible = (mode == "forgot");
            forgotLink.Visible = loginHint.Visible = (mode == "login");
            gift.Visible = (mode == "register");
            emailHint.Visible = (mode == "register");
            emailHint.Text = mode == "register" ? "用来登录和找回密码，请填常用邮箱" : "";
            ruleLength.Visible = ruleKinds.Visible = (mode != "login");
            backLink.Visible = (mode == "forgot");
            fxisvLogin.Visible = (mode != "forgot");
            loginSupportLead.Visible = loginSupport.Visible = (mode != "register");
            loginNote.Text = mode == "register" ? "在我们商城买过东西的，直接点「网页一键登录」，不用另外注册。" : "VIP 1 台电脑，SVIP 2 台；满了再登录新电脑，会先替换同一种系统（Mac 或 Windows）的那台。";
            // The rules and match hint are refreshed for the new mode before the layout.
            UpdatePasswordRules();
            // Clearing the message also runs LayoutLogin, so the new mode's fields are placed only
            // after loginModeName and the visibility flags above are set.
            LoginMessage(null, false);
        }

        void LoginMessage(string text, bool error) {
            loginError = error;
            // LayoutLogin reserves a 52 band for the message only when this flag is set, which is
            // why the layout is re-run here.
            loginMessageShown = text != null;     // drives the message's height in LayoutLogin
            loginMessage.Visible = text != null;
            loginMessage.Text = text ?? "";
            loginMessage.ForeColor = error ? Palette.RedBanner : Palette.Blue;
            loginMessage.TextAlign = ContentAlignment.MiddleLeft;
            LayoutLogin();
            loginMessage.Invalidate();
        }
    }
}
