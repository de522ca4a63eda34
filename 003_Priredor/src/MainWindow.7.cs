using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor {
    /// <summary>The main authenticated window, split into feature-focused partial classes.</summary>
    public sealed partial class MainWindow : Form {

        bool AddDirect(string path, IWin32Window owner) {
            var p = link.Prefs;
            // A path already on the direct list only needs its disabled flag cleared, so re-adding
            // never duplicates an entry and skips the signature and folder checks.
            if (p.DirectApps.Contains(path, StringComparer.OrdinalIgnoreCase)) {
                p.DirectOff.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
                SavePrefs();
                return true;
            }
            // A path in the managed app list is forced through the tunnel, so it cannot also be
            // exempted; the user must remove it there first.
            if (p.Apps.Contains(path, StringComparer.OrdinalIgnoreCase)) {
                MessageBox.Show(owner, "这个程序在「管理应用」里，一定走蜂速，不能同时放行。请先在「管理应用」里去掉它。", "直连放行的应用");
                return false;
            }
            string verdict;
            // Any exception from the check is treated as a location refusal, so a failed probe
            // never lets an app through.
            try { verdict = DirectApps.Check(path, DirectProbe.Live(), p.DirectApps); } catch { verdict = "denied_location"; }
            // Only "ok" and "unsigned" pass; every other verdict is logged and shown through
            // DirectCopy.Refused.
            if (verdict != "ok" && verdict != "unsigned") {
                link.Log.Append("direct", "refused " + verdict);
                MessageBox.Show(owner, DirectCopy.Refused(verdict), "直连放行的应用");
                return false;
            }
            // This runs after the verdict check, so even a signed app is refused when its folder
            // can be changed by non-admin users.
            if (!DirectApps.AdminOnly(path)) {
                link.Log.Append("direct", "refused not_guarded");
                MessageBox.Show(owner, "这个程序所在的文件夹不只管理员能改，不能放行。请装到默认位置后再试。", "直连放行的应用");
                return false;
            }
            // Unsigned apps need an explicit Yes. The default button is No, so pressing Enter
            // declines.
            if (verdict == "unsigned"
                && MessageBox.Show(owner, "认不出这个程序是哪家公司做的，确定它可靠再放行。要放行它吗？",
                    DirectCopy.ApplyTitle(DirectConnect.NameOf(path)), MessageBoxButtons.YesNo,
                    MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
            DirectConnect.Add(p, path);
            SavePrefs();
            // The log line records only whether the app was signed and whether it came from the
            // catalog, never the path itself.
            link.Log.Append("direct", "added " + (verdict == "unsigned" ? "unsigned" : "signed") + (DirectConnect.CatalogOf(path) != null ? " catalog" : " custom"));
            return true;
        }



        void DirectStripLater() {
            var k = directLook;
            if (k == null) return;
            // Offers and guides are snoozed per key with a timestamp and saved to prefs. Hints are
            // only cleared for this session.
            if (k.Kind == DirectBarKind.Offer || k.Kind == DirectBarKind.Guide) {
                link.Prefs.DirectDismissed[k.Key] = DirectBar.Now();
                SavePrefs();
                directOffer = null;
                directGuide = null;
                link.Log.Append("direct", "put off " + k.Key);
            } else if (k.Kind == DirectBarKind.Hint) link.DirectHint = null;
            Render();
        }


        void ShowHelp() {
            using (var d = new Dialog("帮助", 440)) {
                var envActions = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 14) };
                var check = new FlatButton("检测环境", FlatButton.Kind.Primary) { Size = new Size(120, UsageRowHeight), FontSize = 10f, Margin = Padding.Empty };
                check.Click += async (s, e) => await ShowEnvCheck(d, check);
                var repair = new FlatButton("修复网络", FlatButton.Kind.Outline) { Size = new Size(124, UsageRowHeight), Margin = new Padding(8, 0, 0, 0) };
                repair.Click += delegate { new Recovery(link, Token).ShowDialog(d); };
                var contact = new FlatButton("提交工单", FlatButton.Kind.Outline) { Size = new Size(124, UsageRowHeight), Margin = new Padding(6, 0, 0, 0) };
                contact.Click += (s, e) => ContactSupport();
                envActions.Controls.AddRange(new Control[] { check, repair, contact });
                d.Body.Controls.Add(envActions);
                d.Text_("常见问题", 9f, Palette.Ink3, false, 6);
                var qa = new[] {
                    new[] {"怎么开始？", "用邮箱注册（这台电脑首次注册送 1 小时 VIP）或登录，选好加速范围和线路，点圆形按钮连接。"},
                    new[] {"几条线路有什么区别？", "我的专属家宽：只有你在用的住宅 IP（SVIP，日本或美国）。共享住宅：多人共用的住宅 IP，日本、美国都有几条可选，每条显示同时在线人数和上限，满了换一条即可。机房：全站最多一条，有的时候显示在线路页最下面，速度优先、不建议用来登录 Claude。专属 IP 暂时连不上时，蜂速会原地等它恢复，不会替你换 IP。"},
                    new[] {"智能分流和全局加速有什么区别？", "智能分流（推荐）：只有 AI 服务和你选的应用走线路，其他直连。Claude、ChatGPT、谷歌、YouTube 等走加速，微信、淘宝、抖音和其他网站直连，不拖慢日常上网；你在「管理应用」里加的应用也走加速，它打开国内网站时照常直连；想让某个网站或地址一定直连，在「设置 → 直连名单」里加上。全局加速：所有网站和应用都走加速，包括国内服务，适合国内服务也需要海外 IP 的场景，但国内网站会变慢；住宅和专属 IP 线路的出口不接受国内地址，所以在这两种线路上国内服务始终直连。两种模式下，局域网设备都照常直连。"},
                    new[] {"连接后上不了网怎么办？", "先点圆形按钮断开；仍有问题时点底部「修复网络」。还不行点「提交工单」，会自动附上诊断。"},
                    new[] {"能在几台设备上用？", "VIP：1 台电脑。SVIP：2 台电脑同时在线 + 2 部手机。电脑数满了再在新电脑登录，会先替换同一种系统（Mac 或 Windows）里最久没用的那台；想指定让哪台下线，先在「账号」页点它的「下线」。" } };
                var questions = new List<FlatButton>(); var answers = new List<Label>();
                // Builds the question label with an open or closed arrow, so button text and
                // answer visibility stay in step.
                Func<string, bool, string> asked = (q, open) => (open ? "▾  " : "▸  ") + q;
                for (int i = 0; i < qa.Length; i++) {
                    // Copies the loop index so each click handler keeps its own question.
                    int idx = i;
                    var q = new FlatButton(asked(qa[i][0], false), FlatButton.Kind.Text) { Size = new Size(392, 26), FontSize = 10f, Margin = new Padding(0, 0, 0, 2) };
                    var a = d.Text_(qa[i][1], 9f, Palette.Ink3, false, 10);
                    a.Visible = false;
                    // Text_ adds the answer to the body itself; it is removed and re-added so it
                    // sits right below its question.
                    d.Body.Controls.Remove(a);
                    d.Body.Controls.Add(q);
                    d.Body.Controls.Add(a);
                    questions.Add(q);
                    answers.Add(a);
                    // Accordion behaviour: clicking a question toggles its answer and closes all
                    // the others.
                    q.Click += delegate {
                        for (int j = 0; j < answers.Count; j++) {
                            bool open = j == idx ? !answers[j].Visible : false;
                            answers[j].Visible = open;
                            questions[j].Text = asked(qa[j][0], open);
                        }
                    };
                }
                var copyRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
                copyRow.Controls.Add(new Label { Text = "客服需要时才用", Font = Palette.Font(9f), ForeColor = Palette.Ink3, AutoSize = true, Margin = new Padding(0, 4, 24, 0) });
                var copy = new FlatButton("复制诊断信息", FlatButton.Kind.Link) { Size = new Size(100, 24), Margin = Padding.Empty };
                // Clipboard failures are swallowed, since the clipboard can be held by another
                // process.
                copy.Click += async delegate { try { Clipboard.SetText(Diagnostics(await MoreDiagnostics())); } catch { } };
                var export = new FlatButton("导出诊断文件", FlatButton.Kind.Link) { Size = new Size(100, 24), Margin = new Padding(10, 0, 0, 0) };
                export.Click += delegate { ExportDiagnostics(d, export); };
                copyRow.Controls.AddRange(new Control[] { copy, export });
                d.Body.Controls.Add(copyRow);
                Present(d);
            }
        }

        async Task ShowEnvCheck(Form owner, FlatButton button) {
            // The button is disabled during the check so it cannot start a second report. The
            // finally block restores it even if the report throws.
            button.Enabled = false;
            button.Text = "检查中…";
            try {
                var items = await RunCheck();
                // Levels: 0 is fine, 1 is a warning, 2 blocks, 3 is informational. Only level 2 is
                // counted as a problem here, so 3 falls outside the count.
                var bad = items.Where(x => x.Level >= 2).Count();
                using (var d = new Dialog("环境检查", 440)) {
                    d.Text_("这次没有改你的设置，只是检查当前条件。重要结果在前，其它检查保留在后面，避免文字互相遮挡。", 9f, Palette.Ink3, false, 10);
                    var summary = d.Text_(bad == 0 ? "没有发现会挡住连接的问题。" : "发现 " + bad + " 个需要处理的问题。", 10f, bad == 0 ? Palette.OK : Palette.Bad, true, 10);
                    foreach (var item in items) {
                        // Level 3 is checked first because the later ">= 2" test would otherwise
                        // colour it as a problem.
                        var color = item.Level == 3 ? Palette.Ink3 : item.Level >= 2 ? Palette.Bad : item.Level == 1 ? Palette.Ink : Palette.OK;
                        var row = new Label { Text = Mark(item.Level), Font = Palette.Font(9.5f, true), ForeColor = color, AutoSize = false, Size = new Size(22, 20), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 2, 0, 2) };
                        var title = new Label { Text = item.Title, Font = Palette.Font(9.5f, true), ForeColor = Palette.Ink, AutoSize = false, Size = new Size(390, 20), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 2, 0, 2) };
                        d.Body.Controls.Add(row);
                        d.Body.Controls.Add(title);
                        if (!string.IsNullOrEmpty(item.Fix)) d.Text_(item.Fix, 8.5f, Palette.Ink3, false, 0);
                    }
                    var copy = new FlatButton("复制检查结果", FlatButton.Kind.Secondary) { Width = 190, Height = 34, Margin = new Padding(0, 8, 0, 0) };
                    copy.Click += delegate {
                        var sb = new StringBuilder();
                        foreach (var x in items) sb.AppendLine(Mark(x.Level) + " " + x.Title + "：" + x.Detail + (string.IsNullOrEmpty(x.Fix) ? "" : " " + x.Fix));
                        try { Clipboard.SetText(sb.ToString()); } catch { }
                    };
                    d.Body.Controls.Add(copy);
                    Present(d);
                }
            } finally {
                button.Enabled = true;
                button.Text = "检测环境";
            }
        }

        /// <summary>
        /// Maps a level to its mark: 0 is ✓, 1 is !, 2 is ✗, and anything else is i.
        /// </summary>
        static string Mark(int level) { return level == 0 ? "✓" : level == 1 ? "!" : level == 2 ? "✗" : "i"; }
        /// <summary>
        /// A null detail becomes empty so the copy text never prints "null"; the fix is allowed to
        /// stay null.
        /// </summary>
        static EnvItem Env(int level, string title, string detail, string fix = null) { return new EnvItem { Level = level, Title = title, Detail = detail ?? "", Fix = fix }; }

        string Diagnostics(string more = "") {
            var l = link.LatestLocal ?? new Dictionary<string, object>();
            // Missing or null keys print as "-" so the bundle keeps a fixed shape.
            Func<string, string> V = k => l.ContainsKey(k) && l[k] != null ? l[k].ToString() : "-";
            string log = "";
            // Keeps the last 20 log lines in their original order. A missing or unreadable log
            // leaves it empty.
            try { log = string.Join("\r\n", File.ReadAllLines(link.Log.Path).Reverse().Take(20).Reverse()); }
            catch { }
            // FailedStep is zero-based, so it gets +1 for display; for example, step index 2 shows
            // as step 3.
            string prior = !string.IsNullOrEmpty(link.LastFailure) ? "上次没连上 " + Look104.ShortCode(link.LastFailure) + " " + link.LastFailure + " 停在第 " + ((link.FailedStep ?? 0) + 1) + " 步\r\n" : "";
            // The whole text, including log lines, passes through SupportBundle.Redact before it
            // is copied or saved.
            return SupportBundle.Redact(prior + "蜂速 " + Application.ProductVersion + " " + Environment.OSVersion
                + "\r\n界面状态 " + link.Phase + " 线路 " + link.Prefs.Line + " 模式 " + link.Prefs.Mode + " 已选应用 " + link.Prefs.Apps.Count + " 个 套餐 " + View06.Tier(link.Plan)
                + " 回落 " + (link.FallbackReason ?? "无")
                + "\r\n服务状态 " + V("state") + " 保护 " + V("protection_active") + " 握手 " + V("handshake_verified")
                + " 出口核验 " + link.ExitVerified
                + "\r\n出口 IP " + (link.SessionSettings != null && link.SessionSettings.ContainsKey("expected_exit_ipv4") ? link.SessionSettings["expected_exit_ipv4"] as string : "-")
                + " 通道 " + (V("transport") == "-" ? "wireguard" : V("transport"))
                + " 中转 " + V("relayed") + " 时区 " + TimeZoneInfo.Local.Id
                + "\r\n最近错误 " + (string.IsNullOrEmpty(link.LastError) ? "无" : link.LastError)
                + "\r\n最近续期错误 " + (string.IsNullOrEmpty(link.LastRenewError) ? "无" : link.LastRenewError)
                + "\r\n" + DirectConnect.Diag(link.Prefs, link.DirectRemote, link.LastDirect != null ? link.LastDirect.PacBlocked : 0)
                + "\r\n" + (string.IsNullOrEmpty(more) ? "" : more + "\r\n--- 最近记录 ---\r\n") + log);
        }

        /// <summary>
        /// async void because it runs from a click handler. The button is disabled only while
        /// diagnostics are gathered, before the save dialog opens.
        /// </summary>
        async void ExportDiagnostics(Form owner, Control button) {
            button.Enabled = false;
            string text = Diagnostics(await MoreDiagnostics());
            button.Enabled = true;
            using (var save = new SaveFileDialog { FileName = "蜂速诊断.txt", Filter = "文本文件|*.txt", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) }) {
                if (save.ShowDialog(owner) == DialogResult.OK) {
                    // A write failure tells the user to copy the text instead, and no success is
                    // logged.
                    try { File.WriteAllText(save.FileName, text); link.Log.Append("support", "diagnostics_exported"); MessageBox.Show(owner, "诊断文件已保存。", "诊断文件", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    catch { MessageBox.Show(owner, "保存失败，可以直接复制诊断信息后发给客服。", "诊断文件", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                }
            }
        }

        void ShowRedeemCard() {
            // Without a login token there is nothing to redeem against, so the dialog is not
            // shown.
            if (link.State == null || string.IsNullOrEmpty(link.State.Token)) return;
            using (var d = new Dialog("兑换卡密", 440)) {
                d.Text_("输入从代理那里买的卡密，兑换后套餐马上生效。和现在套餐一样的直接加天数；不一样的，卡上的套餐先用，原来剩下的天数接在后面。", 9f, Palette.Ink3, false, 8);
                d.Text_("卡密", 9f, Palette.Ink, false, 8);
                var code = new TextBox { Width = 360, MaxLength = 64, AccessibleName = "卡密", Font = new Font("Consolas", 11f), CharacterCasing = CharacterCasing.Upper };
                d.Add(code, 8);
                var note = d.Text_("一张卡只能兑换一次。", 8.5f, Palette.Ink3, false, 8);
                var submit = new FlatButton("兑换", FlatButton.Kind.Primary) { Size = new Size(360, 44) };
                Func<Task> redeem = async () => {
                    var v = code.Text.Trim();
                    // Entries shorter than 6 characters are rejected before any network call.
                    if (v.Length < 6) { note.ForeColor = Palette.Bad; note.Text = "卡密不对。"; return; }
                    submit.Enabled = false;
                    note.ForeColor = Palette.Ink3;
                    note.Text = "正在兑换…";
                    var r = await Client.Redeem(link.State.Token, v);
                    // The button is re-enabled before the reply is examined, so every error path
                    // leaves it usable.
                    submit.Enabled = true;
                    if (r == null) { note.ForeColor = Palette.Bad; note.Text = "网络不通，请稍后再试。"; return; }
                    if (r.ContainsKey("account")) {
                        link.ApplyAccount(r["account"] as Dictionary<string, object>);
                        note.ForeColor = Palette.Ink3;
                        note.Text = "兑换成功，已到账。";
                        // The short pause lets the success text be seen before the dialog closes.
                        await Task.Delay(900);
                        d.Close();
                        // An open menu is disposed and the layout recomputed so it reflects the
                        // new account.
                        if (menuOpen != null && !menuOpen.IsDisposed) { menuOpen.Dispose(); menuOpen = null; MainWindow_Resize(null, null); }
                        return;
                    }
                    note.ForeColor = Palette.Bad;
                    note.Text = Copy.Redeem(AccountPolicy.Text(r, "error"));
                };
                submit.Click += async delegate { await redeem(); };
                // Enter submits, and SuppressKeyPress stops the system beep.
                code.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await redeem(); } };
                d.Add(submit, 8);
                Present(d);
            }
        }

        bool Trial { get { return AccountPolicy.Trial(link.Account); } }

        DateTimeOffset? Expiry() {
            DateTimeOffset time;
            return AccountPolicy.Date(AccountPolicy.Text(link.Account, "expires_at"), out time) ? time : (DateTimeOffset?)null;
        }

        // 登录后读取该身份该看的套餐
        async Task LoadPlanOptions() {
            // Returns quietly when not logged in.
            if (string.IsNullOrEmpty(link.State != null ? link.State.Token : null)) return;
            var r = await Client.Get(link.State.Token, "/api/plans");
            List<PlanOption> got;
            string err = null;
            if (r == null) got = null; // 网络不通
            else if (AccountPolicy.Text(r, "error") == "plan_unavailable") {
                // 套餐下线：服务端会拒绝所有购买，清掉缓存免得按一份已经不可买的报价点进去
                got = new List<PlanOption>();
                link.PlanQuote = got;
            } else if (Equals(r["ok"], true)) { got = PlanPicker.Parse(r["plans"]); link.PlanQuote = got; }
            else { got = link.PlanQuote; err = AccountPolicy.Text(r, "error"); } // 还没开支付：报价不落盘，不用清
            // A null quote list still goes through Families, so the options are recomputed from
            // the account alone.
            planOptions = PlanPicker.Families(got, link.Account, Expiry(), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
            var mine = PlanPicker.Current(planOptions, link.Plan, AccountPolicy.Tier(link.Account), Trial);
            // Keeps the duration picker on the current plan's selected duration.
            if (mine != null) planDays = PlanPicker.Durations(planOptions)[mine.Selected];
            // err is only set in the non-ok branch. An ok reply or a network failure never opens
            // the picker here.
            if (err == "plan_unavailable" && planOptions.Count == 0) {
                ShowPlanPicker(true, err);   // 该付钱了却没有可买的套餐
                return;
            }
            // Trials are skipped. Only a lapsed paid account with a matching option is pushed back
            // to its old tier.
            if (!Trial && mine != null && AccountPolicy.Expired(AccountPolicy.Text(link.Account, "expires_at"), DateTimeOffset.UtcNow))
            { ShowPlanPicker(true, null, AccountPolicy.Tier(link.Account)); return; } // 已到期：补购原来那套
        }

        async void ShowPlans(bool upgrade, string prefer = null) {
            // The busy flag blocks reentry while plans are fetched. It is cleared before the
            // picker opens.
            if (busy) return;
            busy = true;
            var fetched = await Client.Get(link.State.Token, "/api/plans");
            busy = false;
            string err = fetched != null ? AccountPolicy.Text(fetched, "error") : null;
            // plan_unavailable yields an empty list, ok yields the parsed list, and anything else
            // yields null. Only non-null results replace the cached quote.
            List<PlanOption> got = err == "plan_unavailable" ? new List<PlanOption>()
                : fetched != null && Equals(fetched["ok"], true) ? PlanPicker.Parse(fetched["plans"]) : null;
            if (got != null) link.PlanQuote = got;
            planOptions = PlanPicker.Families(got, link.Account, Expiry(), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
            // A network failure passes a display string as the error, which falls into the generic
            // "cannot read" message.
            ShowPlanPicker(upgrade, err ?? (got == null ? "暂时没连上" : null), prefer);
        }

        internal void ShowPlanPicker(bool upgrade, string error, string prefer = null) {
            string plan = link.Plan, tier = AccountPolicy.Tier(link.Account);
            bool trial = Trial;
            bool isVIP = !PlanPicker.NewCustomer(plan, trial, tier) && plan != "dedicated";
            using (var d = new Dialog(isVIP ? "续费或升级" : plan == "dedicated" && !trial ? "续费 SVIP" : "选择套餐", 500)) {
                if (error != null) {
                    d.Text_(error == "payment_unavailable" ? "支付尚未开放，请点「提交工单」。" : "套餐暂时无法读取，请稍后再试。", 10f, Palette.Ink3, false, 8);
                    Present(d); return;
                }
                var durations = PlanPicker.Durations(planOptions);
                // If the saved duration is no longer offered, the first one is used. An empty list
                // gives 0.
                if (!durations.Contains(planDays)) planDays = durations.FirstOrDefault();
                var left = Math.Max(0L, AccountPolicy.Remaining(link.Account, DateTimeOffset.UtcNow));
                var unit = new Segmented(durations.Select(PlanPicker.DurationName).ToArray(), null, false) { Width = 452, Height = 40, BackColor = Palette.Surface, Selected = Math.Max(0, durations.IndexOf(planDays)) };
                // The duration selector is shown only when there is more than one duration to
                // choose from.
                if (durations.Count > 1) d.Add(unit, 14);
                // 时长分段区：套餐卡片与说明统一放在这里。
                var planArea = new Panel { Width = 452, Height = 10, BackColor = Palette.Surface };
                d.Add(planArea, 12);
                // 价格计算器：所选套餐、时长和额外线路变化时实时更新。
                var calc = new Card { Name = "price", Fill = Palette.Bg, Border = Palette.Line, Radius = 12, Width = 452, Height = 46 };
                var until = new Label { Text = "付款后到期", Font = Palette.Font(10f), ForeColor = Palette.Ink3, BackColor = Palette.Bg, AutoSize = true, Location = new Point(14, 12) };
                var untilValue = new Label { Font = Palette.Font(10.5f, true), ForeColor = Palette.Ink, BackColor = Palette.Bg, TextAlign = ContentAlignment.MiddleRight, Bounds = new Rectangle(150, 9, 288, 24) };
                var note = new Label { Font = Palette.Font(9.5f), ForeColor = Palette.Ink3, BackColor = Palette.Bg, Bounds = new Rectangle(14, 40, 424, 22) };
                calc.Controls.AddRange(new Control[] { until, untilValue, note });
                d.Add(calc, 12);
                var stockCard = new Card { Fill = Palette.AmberBg, Border = Palette.AmberLine, Radius = 12, Width = 452, Height = 40, Visible = false };
                var stock = new Label { Font = Palette.Font(9.5f), ForeColor = Palette.AmberText, BackColor = Palette.AmberBg, AutoSize = false, Bounds = new Rectangle(14, 0, 424, 40), TextAlign = ContentAlignment.MiddleLeft };
                stockCard.Controls.Add(stock);
                d.Add(stockCard, 12);
                var extrasCard = new Card { Fill = Palette.Bg, Border = Palette.Line, Radius = 12, Width = 452, Height = 40, Visible = false };
                d.Add(extrasCard, 12);
                var extraBoxes = new List<CheckBox>();
                var pay = new FlatButton("", FlatButton.Kind.Primary) { Width = 452, Height = 44, BackColor = Palette.Surface };
                d.Add(pay, 8);
                d.Text_("付款后几秒内自动开通；有问题在「账号」页点「提交工单」。", 9f, Palette.Ink3, false, 0);
                PlanOption chosen = null;
                var cards = new List<PlanCard>();
                // A term plan on the forever duration charges nothing; otherwise the chosen price
                // is used, or 0 when there is no price.
                Func<int> renewed = () => planDays == PlanPicker.ForeverDays && chosen != null && chosen.Code == "term"
                    ? 0 : chosen != null && chosen.HasPrice ? chosen.Cents.Value : 0;
                Action payTitle = () => {
                    if (chosen == null) { pay.Text = "选一档套餐"; return; }
                    int n = renewed();
                    var currency = RenewDialog.CurrencyOf(link.LatestLocal ?? link.Balance);
                    var money = RenewDialog.Money(n, currency) + "（融合宝 · 彭博卡 · 数字人民币）·「USD」是彭博卡还款用的币种";
                    var convertible = chosen.Cpp > 0 && light(link.Balance);
                    // Payment is allowed when nothing is owed, when the balance can be converted,
                    // or when the balance covers the amount.
                    bool can = n <= 0 || convertible || RenewDialog.Payable(n, currency, link.Balance);
                    pay.Text = n > 0 && !can ? "余额不足，去充值" : n == PlanPicker.NewDeviceCents ? "增购费用生成二维码（" + money + "）" : n > 0 ? "生成付款二维码（" + money + "）" : "确认购买";
                };
                Action<PlanOption> extrasFor = delegate(PlanOption option) {
                    extrasCard.Visible = false;
                    if (option == null) return;
                    var extra = PlanPicker.Extras(planOptions, option.Kind);
                    bool any = extra.Any(o => o.HasPrice && o.Cents.Value > 0);
                    extrasCard.Visible = any;
                    if (!any) return;
                    extrasCard.Controls.Clear(); extraBoxes.Clear();
                    // Two checkboxes per row. For example, 5 extras need (5-1)/2 = 2 extra rows,
                    // so the height is 36+44+12 = 92.
                    extrasCard.Height = 36 + (extra.Count - 1) / 2 * 22 + 12;
                    for (int k = 0; k < extra.Count; k++) {
                        var o = extra[k]; int pick = k;
                        var box = new CheckBox { Text = o.Name + "  " + FreeLabel(FreeClock(o), link.LatestLocal ?? link.Balance), Font = Palette.Font(9.5f), ForeColor = Palette.Ink, BackColor = Palette.Bg, Checked = k == option.Selected, AutoEllipsis = true, Tag = o, Bounds = new Rectangle(14 + k % 2 * 220, 24 + k / 2 * 22, 206, 20) };
                        // Unchecking sets the selection to -1, and the new choice is pushed back
                        // into the shared options so the price updates.
                        box.CheckedChanged += (s, e) => { option.Selected = ((CheckBox)s).Checked ? pick : -1; PlanPicker.Select(planOptions, option.Kind, option.Selected); payTitle(); };
                        extrasCard.Controls.Add(box); extraBoxes.Add(box);
                    }
                };
                Action<PlanOption> select = delegate(PlanOption option) {
                    chosen = option;
                    // Choosing a plan resets its selection to the first extra.
                    if (option != null) option.Selected = 0;
                    extrasFor(option);
                };
                Action build = null;
                unit.Picked += delegate(int i) {
                    // Captured before planDays changes so the event reflects the plan as it was
                    // when the duration was picked.
                    bool neu = chosen != null && chosen.IsEmpty && !chosen.Surcharge;
                    planDays = PlanPicker.Durations(planOptions)[i];
                    // build is null only during construction. Until it exists, only the pay title
                    // is refreshed.
                    if (build != null) build(); else payTitle();
                    if (neu) PlanPicker.GoEvent(chosen, true);
                };
                // 套餐卡片；区域高度随方案数调整。
                build = delegate {
                    planArea.Controls.Clear(); cards.Clear();
                    string reason = PlanPicker.Blocked(planOptions, DateTimeOffset.UtcNow);
                    if (reason == null) {
                        const int width = 212, w2 = 236, w3 = 150, cols = 3, gap = 0, per = 122, pad = 0;
                        int index = prefer == "dedicated" ? PlanPicker.DedicatedIndex(planOptions) : prefer == "svip" ? PlanPicker.SvipIndex(planOptions) : planOptions.IndexOf(PlanPicker.Current(planOptions, plan, tier, trial, chosen == null ? null : chosen.Kind));
                        for (int k = 0; k < planOptions.Count; k++) {
                            int option = k;
                            int column = option % cols, group = option / cols;
                            int columnWidth = column == 0 ? w2 : column == 1 ? width : w3;
                            // Column x offsets depend on w2, w3 and gap, and the card height is
                            // per = 122.
                            var card = new PlanCard { ColumnWidth = columnWidth, Feature = column == 1, Chosen = option == index, Reason = reason, Price = agent => RenewDialog.Money(agent), Cost = PlanPicker.OtherLinesPrice(planOptions, planOptions[option].Kind), NewDevice = NewDevicePrice, PlanTitle = PlanPicker.BrandPlan, TierName = PlanPicker.BrandTier, ItemPrice = FreeLabel, Bounds = new Rectangle(column * (w2 + gap) + (column == 0 ? 0 : column == 1 ? w2 + gap : 2 * (w2 + gap) + w3 + 2 * gap), pad + group * per, columnWidth, per) };
                            var o = planOptions[option];
                            card.Picked = delegate { foreach (var other in cards) other.Chosen = other == card; select(o); payTitle(); }; cards.Add(card); planArea.Controls.Add(card);
                        }
                    }
                    // Highlighting is recomputed from the current plan, which overrides the
                    // preferred index used while the cards were built.
                    for (int k = 0; k < cards.Count; k++) cards[k].Chosen = k == planOptions.IndexOf(PlanPicker.Current(planOptions, plan, tier, trial, chosen == null ? null : chosen.Kind));
                    var current = PlanPicker.Current(planOptions, plan, tier, trial, chosen == null ? null : chosen.Kind);
                    if (current == null) select(null);
                    else { chosen = current; chosen.Options = PlanPicker.Durations(planOptions).Select(PlanPicker.DurationName).ToArray(); PlanPicker.Select(planOptions, current.Kind, current.Selected); if (prefer != null) current.Selected = PlanPicker.Goal(current, prefer, true); extrasFor(current); }
                    var show = planDays == PlanPicker.ForeverDays;
                    planArea.Height = cards.Count == 0 ? 10 : PlanPicker.Rows(cards.Count, 4) * (PlanPicker.Extras(planOptions, cards[cards.Count - 1].Kind).Any(o => o.HasPrice && o.Cents.Value > 0) ? 150 : 128);
                    // Expiry counts from the existing expiry only for a free plan with a date that
                    // is not a trial and opens a new pay slot; otherwise it counts from now.
                    untilValue.Text = PlanPicker.DurationName(planDays) + "，" + PlanPicker.ExpiresOn(plan == "free" && AccountPolicy.Text(link.Account, "expires_at") != "" && !trial && PlanPicker.NewPaySlot(plan, upgrade) ? AccountPolicy.Parse(AccountPolicy.Text(link.Account, "expires_at")) : DateTimeOffset.UtcNow, planDays);
                    note.Text = show ? "30 天后续费金额变动。" : chosen != null && chosen.CanPay(SvipAllowance(chosen, left)) ? "支持套餐由您选择，会在控制台体现。" : "";
                    payTitle();
                };
                build();
                if (cards.Count == 0) {
                    d.Text_("暂时没有可购买的套餐，请点「提交工单」。", 10f, Palette.Ink3, false, 8);
                }
                // 支付按钮
                pay.Click += async delegate {
                    if (chosen == null) return;
                    int fund = renewed();
                    var currency = RenewDialog.CurrencyOf(link.LatestLocal ?? link.Balance);
                    // 客户余额不够时提示差额并打开充值流程；
                    // 余额够但报价会按 USDT 1:1 折算的套餐，会先问一遍再开支付。
                    if (fund > 0 && !RenewDialog.Payable(fund, currency, link.Balance)) {
                        RenewDialog.ShowTopUp(this, link, fund, currency, link.Token);
                        return;
                    }
                    // Balances that will be converted need confirmation unless the currency
                    // already converts.
                    if (fund > 0 && light(link.Balance) && !RenewDialog.Converts(currency))
                        if (!RenewDialog.ConfirmConvert(this, fund, chosen.Code == "free" ? RenewDialog.FreeUsdt : RenewDialog.RateUsdt, chosen.Code == "free" ? "月度会员（VIP）" : chosen.PlanLabel + "会员")) return;
                    var extras = PlanPicker.Extras(planOptions, chosen.Kind).Where(o => o.Selected == 1).ToList();
                    var ongoing = PlanPicker.Current(planOptions, plan, tier, trial, chosen.Kind);
                    bool renewing = planDays == PlanPicker.ForeverDays && ongoing != null && chosen.Code == ongoing.Code && (!chosen.Protect || chosen.Cents != null);
                    bool free = chosen.Code == "free";
                    bool plancard = !free;
                    bool reusing;
                    var expiry = Expiry();
                    {
                        int n = renewed();
                        reusing = n == 0;
                        // A zero-cost renewal of the same plan with no device fee closes the
                        // dialog and reports no charge instead of creating an order.
                        if (renewing && n == 0 && (chosen.Kind != "package" || chosen.Code != "free") && NewDevicePrice(chosen) == 0) { d.Close(); RenewDialog.NoCharge(this); return; }
                        if (n > 0 && !RenewDialog.Payable(n, currency, link.Balance)) { RenewDialog.ShowTopUp(this, link, n, currency, link.Token); return; }
                        // Disabled until the order is resolved; every failure path re-enables it.
                        pay.Enabled = false;
                        var progress = RenewDialog.Working(this, "正在生成付款二维码…");
                        var order = await Client.Balance(link.Token, 0, null, null, chosen.Code, reusing ? PlanPicker.PlanName(chosen.Code) : PlanPicker.PlanName(chosen.Code) + "会员", chosen.Kind, extras.Select(o => o.Code).ToList(), 0, planDays, chosen.Currency, PlanPicker.DeviceCode(chosen), payMode: chosen.PayMode);
                        if (order == null) { progress.Complete(); pay.Enabled = true; MessageBox.Show(this, "网络不通，请稍后再试。", "无法生成"); return; }
                        if (!Equals(order["ok"], true)) {
                            progress.Complete(); pay.Enabled = true;
                            if (Equals(order["code"], "plan_surcharge_only")) RenewDialog.TellType(this, "增购线路");
                            else MessageBox.Show(this, RenewDialog.Reason(order["code"] is string ? order["code"].ToString() : order["error"] as string), "生成失败");
                            return;
                        }
                        if (!(order["qr"] is string)) { progress.Complete(); pay.Enabled = true; MessageBox.Show(this, AccountPolicy.Text(order, "message") != "" ? AccountPolicy.Text(order, "message") : "付款通道还没开通，暂时收不了款。", "生成失败"); return; }
                        progress.Complete();
                        // Plus signs are escaped before unescaping so they survive in the QR
                        // payload. The order key is plan-mode-sorted extras-days.
                        bool done = await RenewDialog.Show(this, link, currency, Uri.UnescapeDataString(order["qr"].ToString().Replace("+", "%2B")), order, null, RenewDialog.Money(n, currency), chosen.Code, 0, chosen.Code + "-" + (reusing ? "renew" : "buy") + "-" + (extras.Count > 0 ? string.Join("+", extras.Select(o => o.Code).OrderBy(s => s).ToArray()) : "-") + "-" + planDays, null, null, async delegate {
                            if (reusing || plancard) await link.RefreshNow();
                            if (AccountPolicy.Boolean(link.Account, "surcharge_active")) PlanPicker.GoEvent(chosen, false);
                            await LoadPlanOptions();
                            // Reports completion only when the tier or expiry actually changed
                            // after the refresh.
                            return AccountPolicy.Tier(link.Account) != tier || Expiry() != expiry;
                        }, reusing);
                        if (done) pay.Enabled = true;
                    }
                };
                Present(d);
            }
        }
    }
}
