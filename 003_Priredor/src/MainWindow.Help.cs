/*
 * Lets the main window add programs to the direct-connect list, postpone the direct-connect bar,
 * and show the help dialog with its FAQ, environment check and diagnostics copy or export. Every
 * path reads and writes the shared `link` state (preferences, log, latest local status) and
 * persists changes through `SavePrefs`. Adding a program runs a fixed chain of checks: list
 * conflicts, verdict, folder guard, then confirmation for unsigned programs. Diagnostics text is
 * built in one place, redacted, and reused by both the copy and the export buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor {
    /// <summary>The main authenticated window, split into feature-focused partial classes.</summary>
    public sealed partial class MainWindow : Form {

        /// <summary>
        /// Returns true when the program ends up allowed to connect directly, false when refused or
        /// cancelled. The checks run in a set order, and only a program passing all of them is
        /// added.
        /// </summary>
        bool AddDirect(string path, IWin32Window owner) {
            var p = link.Prefs;
            // A program already on the list skips every check below: it is only removed from
            // `DirectOff` so it is active again, and the method reports success.
            if (p.DirectApps.Contains(path, StringComparer.OrdinalIgnoreCase)) {
                p.DirectOff.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
                SavePrefs();
                return true;
            }
            // A program in `Apps` is always sent through the accelerated route, so it cannot also
            // be on the direct list.
            if (p.Apps.Contains(path, StringComparer.OrdinalIgnoreCase)) {
                MessageBox.Show(owner, "这个程序在「管理应用」里，一定走蜂速，不能同时放行。请先在「管理应用」里去掉它。", "直连放行的应用");
                return false;
            }
            string verdict;
            // Any exception from the check becomes "denied_location", so a failed check refuses
            // the program instead of letting it through.
            try { verdict = DirectApps.Check(path, DirectProbe.Live(), p.DirectApps); } catch { verdict = "denied_location"; }
            // Only the verdicts "ok" and "unsigned" continue; each other verdict is logged and
            // shown through `DirectCopy.Refused`.
            if (verdict != "ok" && verdict != "unsigned") {
                link.Log.Append("direct", "refused " + verdict);
                MessageBox.Show(owner, DirectCopy.Refused(verdict), "直连放行的应用");
                return false;
            }
            // This folder check runs for signed and unsigned programs alike, after the verdict has
            // passed.
            if (!DirectApps.AdminOnly(path)) {
                link.Log.Append("direct", "refused not_guarded");
                MessageBox.Show(owner, "这个程序所在的文件夹不只管理员能改，不能放行。请装到默认位置后再试。", "直连放行的应用");
                return false;
            }
            // The default button is No (`Button2`), so pressing Enter declines to add an unsigned
            // program.
            if (verdict == "unsigned"
                && MessageBox.Show(owner, "认不出这个程序是哪家公司做的，确定它可靠再放行。要放行它吗？",
                    DirectCopy.ApplyTitle(DirectConnect.NameOf(path)), MessageBoxButtons.YesNo,
                    MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
            DirectConnect.Add(p, path);
            SavePrefs();
            // The log line records whether the program was signed and whether it matched a catalog
            // entry, for example "added signed catalog".
            link.Log.Append("direct", "added " + (verdict == "unsigned" ? "unsigned" : "signed") + (DirectConnect.CatalogOf(path) != null ? " catalog" : " custom"));
            return true;
        }



        /// <summary>
        /// Acts on whatever bar is currently shown. An Offer or Guide is postponed by storing the
        /// current time under its key and saving preferences. A Hint is only cleared in memory and
        /// is not persisted. Any other kind changes nothing, but the window still re-renders.
        /// </summary>
        void DirectStripLater() {
            var k = directLook;
            if (k == null) return;
            if (k.Kind == DirectBarKind.Offer || k.Kind == DirectBarKind.Guide) {
                link.Prefs.DirectDismissed[k.Key] = DirectBar.Now();
                SavePrefs();
                directOffer = null;
                directGuide = null;
                link.Log.Append("direct", "put off " + k.Key);
            } else if (k.Kind == DirectBarKind.Hint) link.DirectHint = null;
            Render();
        }


        /// <summary>
        /// The dialog is disposed when `Present` returns. All controls are added to `d.Body` in
        /// display order.
        /// </summary>
        void ShowHelp() {
            using (var d = new Dialog("帮助", 440)) {
                var envActions = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 14) };
                var check = new FlatButton("检测环境", FlatButton.Kind.Primary) { Size = new Size(120, UsageRowHeight), FontSize = 10f, Margin = Padding.Empty };
                check.Click += async (s, e) => await ShowEnvCheck(d, check);
                var repair = new FlatButton("修复网络", FlatButton.Kind.Outline) { Size = new Size(124, UsageRowHeight), Margin = new Padding(8, 0, 0, 0) };
                repair.Click += delegate { RepairNetwork(); };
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
                // Adds a ▾ or ▸ marker to a question depending on whether its answer is open.
                Func<string, bool, string> asked = (q, open) => (open ? "▾  " : "▸  ") + q;
                for (int i = 0; i < qa.Length; i++) {
                    // Captures a per-iteration copy so each click handler refers to its own
                    // question, not the final loop value.
                    int idx = i;
                    var q = new FlatButton(asked(qa[i][0], false), FlatButton.Kind.Text) { Size = new Size(392, 26), FontSize = 10f, Margin = new Padding(0, 0, 0, 2) };
                    var a = d.Text_(qa[i][1], 9f, Palette.Ink3, false, 10);
                    a.Visible = false;
                    // `Text_` appends the label to the body right away, so it is removed and added
                    // back after its question to sit below it.
                    d.Body.Controls.Remove(a);
                    d.Body.Controls.Add(q);
                    d.Body.Controls.Add(a);
                    questions.Add(q);
                    answers.Add(a);
                    q.Click += delegate {
                        for (int j = 0; j < answers.Count; j++) {
                            // Accordion behaviour: the clicked answer toggles and every other
                            // answer closes. Clicking an already open question therefore leaves
                            // all answers closed.
                            bool open = j == idx ? !answers[j].Visible : false;
                            answers[j].Visible = open;
                            questions[j].Text = asked(qa[j][0], open);
                        }
                    };
                }
                var copyRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
                copyRow.Controls.Add(new Label { Text = "客服需要时才用", Font = Palette.Font(9f), ForeColor = Palette.Ink3, AutoSize = true, Margin = new Padding(0, 4, 24, 0) });
                var copy = new FlatButton("复制诊断信息", FlatButton.Kind.Link) { Size = new Size(100, 24), Margin = Padding.Empty };
                // Waits for the extra diagnostics before copying. Clipboard errors are swallowed
                // so the click never throws.
                copy.Click += async delegate { try { Clipboard.SetText(Diagnostics(await MoreDiagnostics())); } catch { } };
                var export = new FlatButton("导出诊断文件", FlatButton.Kind.Link) { Size = new Size(100, 24), Margin = new Padding(10, 0, 0, 0) };
                export.Click += delegate { ExportDiagnostics(d, export); };
                copyRow.Controls.AddRange(new Control[] { copy, export });
                d.Body.Controls.Add(copyRow);
                Present(d);
            }
        }

        /// <summary>
        /// The button is disabled and relabelled while the check runs. The `finally` block restores
        /// it even if `RunCheck` or the dialog throws.
        /// </summary>
        async Task ShowEnvCheck(Form owner, FlatButton button) {
            button.Enabled = false;
            button.Text = "检查中…";
            try {
                var items = await RunCheck();
                // Counts every item at level 2 or higher. The summary is green only when that
                // count is zero.
                var bad = items.Where(x => x.Level >= 2).Count();
                using (var d = new Dialog("环境检查", 440)) {
                    d.Text_("这次没有改你的设置，只是检查当前条件。重要结果在前，其它检查保留在后面，避免文字互相遮挡。", 9f, Palette.Ink3, false, 10);
                    var summary = d.Text_(bad == 0 ? "没有发现会挡住连接的问题。" : "发现 " + bad + " 个需要处理的问题。", 10f, bad == 0 ? Palette.OK : Palette.Bad, true, 10);
                    foreach (var item in items) {
                        // Level 3 is tested first, so it shows in the muted colour. Level 2 is
                        // red, level 1 is plain ink, and level 0 (or anything lower) is the OK
                        // colour.
                        var color = item.Level == 3 ? Palette.Ink3 : item.Level >= 2 ? Palette.Bad : item.Level == 1 ? Palette.Ink : Palette.OK;
                        var row = new Label { Text = Mark(item.Level), Font = Palette.Font(9.5f, true), ForeColor = color, AutoSize = false, Size = new Size(22, 20), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 2, 0, 2) };
                        var title = new Label { Text = item.Title, Font = Palette.Font(9.5f, true), ForeColor = Palette.Ink, AutoSize = false, Size = new Size(390, 20), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 2, 0, 2) };
                        d.Body.Controls.Add(row);
                        d.Body.Controls.Add(title);
                        if (!string.IsNullOrEmpty(item.Detail)) d.Text_(item.Detail, 8.5f, Palette.Ink3, false, 0);
                    }
                    var copy = new FlatButton("复制检查结果", FlatButton.Kind.Secondary) { Width = 190, Height = 34, Margin = new Padding(0, 8, 0, 0) };
                    copy.Click += delegate {
                        var sb = new StringBuilder();
                        // Each line is the mark, title, a full-width colon, and the detail,
                        // followed by the fix only when one is present.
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
        /// Maps 0 to ✓, 1 to !, 2 to ✗, and any other level to i.
        /// </summary>
        static string Mark(int level) { return level == 0 ? "✓" : level == 1 ? "!" : level == 2 ? "✗" : "i"; }
        /// <summary>
        /// A null detail becomes empty so the copy text never prints "null"; the fix is allowed to
        /// stay null.
        /// </summary>
        // A count from the local status, as a whole number; 0 when it is none.
        static long Number(object v) { return v is int || v is long || v is decimal || v is double ? Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture) : 0; }
        static EnvItem Env(int level, string title, string detail, string fix = null) { return new EnvItem { Level = level, Title = title, Detail = detail ?? "", Fix = fix }; }

        /// <summary>
        /// Builds plain support text from the last failure, app version and OS, preferences, the
        /// local service status, exit and transport details, recent errors, the direct-connect
        /// summary, optional extra text, and the tail of the log. The whole string goes through
        /// `SupportBundle.Redact` before it is returned.
        /// </summary>
        string Diagnostics(string more = "") {
            var l = link.LatestLocal ?? new Dictionary<string, object>();
            // A key that is missing or null in the latest local status prints as "-".
            Func<string, string> V = k => l.ContainsKey(k) && l[k] != null ? l[k].ToString() : "-";
            string log = "";
            // Reversing, taking 20, and reversing again keeps the last 20 log lines in their
            // original order. If the file cannot be read, the log section stays empty.
            try { log = string.Join("\r\n", File.ReadAllLines(link.Log.Path).Reverse().Take(20).Reverse()); }
            catch { }
            // `FailedStep` is zero-based, so it is shown plus one, and a null step prints as step
            // 1. The whole line is omitted when there is no last failure.
            string prior = !string.IsNullOrEmpty(link.LastFailure) ? "上次没连上 " + DisplayLook.ShortCode(link.LastFailure) + " " + link.LastFailure + " 停在第 " + ((link.FailedStep ?? 0) + 1) + " 步\r\n" : "";
            // A missing transport is reported as wireguard. The "最近记录" header appears only when
            // `more` is non-empty; otherwise the log lines follow directly.
            return SupportBundle.Redact(prior + "蜂速 " + Application.ProductVersion + " " + Environment.OSVersion
                + "\r\n界面状态 " + link.Phase + " 线路 " + link.Prefs.Line + " 模式 " + link.Prefs.Mode + " 已选应用 " + link.Prefs.Apps.Count + " 个 套餐 " + AccountLook.Tier(link.Plan)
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
        /// The button is disabled only while the extra diagnostics are gathered. The save dialog
        /// opens on the desktop, and a failed write shows a message pointing the user to copying
        /// instead.
        /// </summary>
        async void ExportDiagnostics(Form owner, Control button) {
            button.Enabled = false;
            string text = Diagnostics(await MoreDiagnostics());
            button.Enabled = true;
            using (var save = new SaveFileDialog { FileName = "蜂速诊断.txt", Filter = "文本文件|*.txt", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) }) {
                if (save.ShowDialog(owner) == DialogResult.OK) {
                    try { File.WriteAllText(save.FileName, text); link.Log.Append("support", "diagnostics_exported"); MessageBox.Show(owner, "诊断文件已保存。", "诊断文件", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    catch { MessageBox.Show(owner, "保存失败，可以直接复制诊断信息后发给客服。", "诊断文件", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                }
            }
        }

        bool Trial { get { return AccountPolicy.Trial(link.Account); } }

        /// <summary>
        /// Returns null when the account's `expires_at` text cannot be parsed by
        /// `AccountPolicy.Date`.
        /// </summary>
        DateTimeOffset? Expiry() {
            DateTimeOffset time;
            return AccountPolicy.Date(AccountPolicy.Text(link.Account, "expires_at"), out time) ? time : (DateTimeOffset?)null;
        }
    }
}
