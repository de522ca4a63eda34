using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        internal void ShowAbout()
        {
            bool checkNow = false;
            using (Dialog dialog = new Dialog("关于蜂速", 420))
            {
                Panel header = new Panel { Width = 372, Height = 60, BackColor = Palette.Surface };
                PictureBox icon = new PictureBox { Size = new Size(48, 48), Location = new Point(0, 4), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Palette.Surface };
                icon.Image = IconPicture(128);
                Label title = new Label { Text = "lanrera", Font = Palette.Font(14f, true), ForeColor = Palette.Ink, AutoSize = true, Location = new Point(62, 6), BackColor = Palette.Surface };
                Label subtitle = new Label { Text = "Claude 专用线路 · Windows", Font = Palette.Font(9f, false), ForeColor = Palette.Ink3, AutoSize = true, Location = new Point(63, UsageRowHeight), BackColor = Palette.Surface };
                // Without an icon image the title and subtitle move to the left edge instead of
                // leaving a gap where the 48-pixel icon would be.
                if (icon.Image == null)
                {
                    title.Left = 0;
                    subtitle.Left = 1;
                    header.Controls.AddRange(new Control[] { title, subtitle });
                }
                else
                {
                    header.Controls.AddRange(new Control[] { icon, title, subtitle });
                }
                dialog.Add(header, 10);
                string build = AppBuild;
                dialog.Text_("版本 " + AppVersion + (InternalBuild.On ? " · 内部版" : "") + (build != null ? "  ·  构建号 " + build : ""), 9.5f, Palette.Ink, true, 8);
                Label status = dialog.Text_("更新：正在检查…", 9.5f, Palette.Ink2, false, 10);
                Label heading = dialog.Text_("", 9f, Palette.Ink3, true, 6);
                heading.Visible = false;
                // Six note labels are created up front and filled later by the update lookup;
                // fewer notes than six should leave the rest unused.
                List<Label> notes = Enumerable.Range(0, 6).Select(i => AboutNote(dialog, i)).ToList();
                dialog.Answers("关闭", "检查更新", 90);
                // The answer buttons are assumed to sit in the last control added to the dialog
                // body, so nothing may be added to the dialog after Answers; the last FlatButton
                // there is taken as the "检查更新" button.
                FlatButton go = dialog.Body.Controls[dialog.Body.Controls.Count - 1].Controls.OfType<FlatButton>().Last();
                // The update lookup starts only once the dialog is shown, so the labels and button
                // it fills already exist and are on screen.
                dialog.Shown += (s, e) => LoadAboutUpdate(dialog, status, heading, notes, go);
                // When a preview hook is set, the dialog is handed to it and the method returns
                // before ShowDialog, so no update check follows.
                if (PreviewDialog != null)
                {
                    PreviewDialog.Invoke(dialog);
                    return;
                }
                // The update check runs only after the using block has disposed the dialog, so a
                // dialog closed with OK never stays open underneath the check.
                checkNow = dialog.ShowDialog(this) == DialogResult.OK;
            }
            if (checkNow) CheckForUpdate(true);
        }

        internal void PreviewClaude(ClaudeAccounts accounts, ClaudeSignIn signIn, string note)
        {
            claude = accounts;
            claudeSignIn = signIn;
            claudeNote = note ?? "";
            Tab = MainTab.Claude;
            Render();
        }

        internal void PreviewClaudeSheet(bool adopt)
        {
            ClaudeSheet(adopt);
        }

        internal void PreviewClaudeUsage(ClaudeUsageShown u)
        {
            claudeUsage = u;
            claudeUsageAsked = DateTime.UtcNow;
            Render();
        }

        internal void PreviewManageClaude(string id)
        {
            ManageClaude(id);
        }

        internal void PreviewClaudeProgress(ClaudeProgress p)
        {
            if (p == null)
            {
                HideProgress(claudeProgress);
            }
            else
            {
                ShowProgress(p);
                ProgressChanged(p);
            }
        }

        internal ClaudeAccountList QAClaudeList()
        {
            return claude.List;
        }

        internal ClaudeAccounts QAClaudeAccounts()
        {
            return claude;
        }

        private void BuildClaude()
        {
            Task.Run(() => LegacyMail.Clean(null));
            claude.Log = line => link.Log.Append("claude_sk", line);
            // Every 20 seconds the idle check runs on the UI thread; the timer is stopped and
            // disposed when the form closes so no tick fires on a closed window.
            Timer idle = new Timer { Interval = 20000 };
            idle.Tick += (s, e) => ClaudeIdleSK();
            idle.Start();
            FormClosed += (s, e) =>
            {
                idle.Stop();
                idle.Dispose();
            };
            // The profiles are captured on the UI thread before the background startup task, so
            // the task works on the value seen here.
            var startProfiles = claude.Profiles;
            Task startup = Task.Run(() => ClaudeStartup(startProfiles));
            // Who Claude holds is read once the store is settled and the window's handle exists.
            HandleCreated += (s, e) => startup.ContinueWith(t => Post(CheckClaudeSignIn));
            ClaudeInstall install = claude.Profiles.Install;
            if (install != null && install.Note != null) link.Log.Append("claude_install", install.Kind + " " + install.Note);

            claudeIntro.Controls.AddRange(new Control[] { claudeIntroHelp, claudeSteps });
            claudeIntroHelp.BackColor = Palette.Surface;
            claudeIntroHelp.Click += (s, e) => ExplainClaudeIntro();
            new ToolTip().SetToolTip(claudeIntroHelp, "怎么用");
            new ToolTip().SetToolTip(claudeSessionsHelp, "这是什么？");
            claudeSessionsHelp.AccessibleName = "这是什么？";
            claudeIntroHelp.AccessibleName = "怎么用";
            claudeChecksView.Resized += () => LayoutClaude();
            claudeIntro.Paint += (s, e) =>
            {
                using (Font font = Palette.Font(12.5f, true))
                {
                    Palette.Draw(e.Graphics, "Claude 多号防关联", font, new Rectangle(S(16f), S(12f), S(400f), S(26f)), Palette.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            };

            claudeMissing.Controls.Add(claudeDownload);
            claudeDownload.BackColor = Palette.AmberBg;
            claudeMissing.Paint += (s, e) =>
            {
                using (Font bold = Palette.Font(10f, true))
                using (Font small = Palette.Font(9f, false))
                {
                    Palette.Draw(e.Graphics, "还没装 Claude 桌面版", bold, new Rectangle(S(14f), S(10f), S(360f), S(22f)), Palette.AmberBanner, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    Palette.Draw(e.Graphics, ClaudeWeb.Available ? "也可以先用网页版：每个号一个专用的浏览器窗口。" : "装好并打开一次后，回到这里添加账号。", small, new Rectangle(S(14f), S(32f), S(360f), S(20f)), Palette.AmberBanner, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            };

            claudeAdoptCard.Controls.Add(claudeAdopt);
            claudeAdopt.BackColor = Palette.BlueBg;
            claudeAdopt.FontSize = 10f;
            claudeAdoptCard.Paint += (s, e) =>
            {
                using (Font bold = Palette.Font(10f, true))
                using (Font small = Palette.Font(9f, false))
                {
                    Palette.Draw(e.Graphics, "第一步：先把现在的号加进来", bold, new Rectangle(S(14f), S(10f), S(360f), S(22f)), Palette.Blue, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    Palette.Draw(e.Graphics, "Claude 里已经登录着一个号，给它选一条线路。", small, new Rectangle(S(14f), S(32f), S(360f), S(20f)), Palette.Ink2, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            };

            // Failures to open the download page in the shell are swallowed; the click then does
            // nothing.
            claudeDownload.Click += (s, e) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo("https://claude.ai/download") { UseShellExecute = true });
                }
                catch
                {
                }
            };
            claudeAdopt.Click += (s, e) =>
            {
                // The adopt card always opens the sheet in adopt mode and clears the flag set by
                // the add button.
                claudeAddNext = false;
                ClaudeSheet(true);
            };
            claudeAdd.Click += (s, e) =>
            {
                // Adding goes through the adopt path when no account is listed yet but a live
                // Claude profile exists, or when a stray account is reported; otherwise it is a
                // plain add.
                claudeAddNext = (claude.List.Accounts.Count == 0 && claude.Profiles.LiveExists) || claude.StrayAccount;
                ClaudeSheet(claudeAddNext);
            };
            claudeAdd.BackColor = Palette.Bg;
            claudeAdd.FontSize = 10f;

            claudeSessionsCard.Controls.AddRange(new Control[] { claudeUnify, claudeCarry, claudeSessionsHelp, claudeTerminalFollow });
            claudeCarry.BackColor = claudeSessionsHelp.BackColor = Palette.Surface;
            claudeCarry.FontSize = 9.5f;
            claudeSessionsCard.Paint += (s, e) =>
            {
                using (Font font = Palette.Font(10.5f, true))
                {
                    Palette.Draw(e.Graphics, "换号时带上对话", font, new Rectangle(S(14f), S(10f), S(300f), S(26f)), Palette.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                using (Font font = Palette.Font(10f, false))
                {
                    Palette.Draw(e.Graphics, "所有号共用同一份对话记录", font, new Rectangle(S(14f), S(44f), S(360f), S(24f)), Palette.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                using (Font font = Palette.Font(10f, false))
                {
                    Palette.Draw(e.Graphics, "在电脑命令行里用 Claude 时，也自动用这个号", font, new Rectangle(S(14f), S(80f), S(360f), S(24f)), Palette.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            };
            claudeUnify.AccessibleName = "所有号共用同一份对话记录";
            claudeUnify.CheckedChanged += (s, e) => ToggleClaudeUnify();
            claudeTerminalFollow.AccessibleName = "在电脑命令行里用 Claude 时，也自动用这个号";
            claudeTerminalFollow.CheckedChanged += (s, e) => ToggleClaudeTerminal();
            claudeCarry.Click += (s, e) => CarryClaudeSessions();
            claudeSessionsHelp.Click += (s, e) => ExplainClaudeSessions();

            claudeRegion.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // The region check passes only when the bound region and the current line's region
                // are equal, including both being null.
                bool match = claudeBound == claudeRegionLine;
                float scale = Palette.Scale;
                int left = S(16f);
                int width = claudeRegion.Width - 2 * left;
                ServerLine line = link.Lines.FirstOrDefault(l => l.Id == link.Prefs.Line);
                // The exit shown prefers the connected exit, then the selected line's exit, then
                // an empty string, so detail text never contains a null.
                string exit = link.ConnectedExit ?? (line != null ? line.Exit : "") ?? "";
                string headline = match
                    ? "✓  出口地区核对通过：" + Countries.Name(claudeRegionLine ?? "")
                    : "✕  地区对不上：这个号登记在" + Countries.Name(claudeBound ?? "");
                string detail = match
                    ? "和这个 Claude 账号登记的地区一致" + (exit == "" ? "" : " · 出口 " + exit)
                    : "现在的线路在" + Countries.Name(claudeRegionLine ?? "") + "，换到" + Countries.Name(claudeBound ?? "") + "的线路再打开 Claude";
                using (Font bold = Palette.Font(10f, true))
                {
                    Palette.Draw(g, headline, bold, new Rectangle(left, S(10f), width, S(22f)), match ? Palette.GreenText : Palette.RedText, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                using (Font small = Palette.Font(8.5f, false))
                {
                    Palette.Draw(g, detail, small, new Rectangle(left + S(22f), S(32f), width - S(22f), S(18f)), Palette.Ink3, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                using (Font bold = Palette.Font(10f, true))
                {
                    Palette.Draw(g, "◆  换到别的地区的线路时会先拦住", bold, new Rectangle(left, S(56f), width, S(22f)), Palette.AmberText, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                using (Font small = Palette.Font(8.5f, false))
                {
                    Palette.Draw(g, "不打开 Claude，并提示你换回这个号的地区", small, new Rectangle(left + S(22f), S(78f), width - S(22f), S(18f)), Palette.Ink3, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            };

            claudeFree.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (Font icons = Palette.Icons(10f))
                {
                    Palette.Draw(g, "\uE7BA", icons, new Rectangle(S(12f), 0, S(20f), claudeFree.Height), Palette.AmberText, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                using (Font font = Palette.Font(9f, false))
                {
                    TextRenderer.DrawText(g, "免费线路是很多人共用的机房 IP，登 Claude 账号有风险；要稳定用 Claude，请开通 VIP / SVIP。", font, new Rectangle(S(40f), S(9f), claudeFree.Width - S(54f), claudeFree.Height - S(14f)), Palette.AmberText, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                }
            };

            claudeSK.Click += (s, e) => ClaudeSKSheet();
            claudeSK.BackColor = Palette.Bg;
            claudeSK.FontSize = 9.5f;
            claudeSKCard.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (Font icons = Palette.Icons(10f))
                {
                    Palette.Draw(g, "\uE823", icons, new Rectangle(S(12f), 0, S(20f), claudeSKCard.Height), Palette.AmberText, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                using (Font font = Palette.Font(9f, false))
                {
                    TextRenderer.DrawText(g, claudeSKReminder, font, new Rectangle(S(40f), S(8f), claudeSKCard.Width - S(54f), claudeSKCard.Height - S(12f)), Palette.AmberText, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                }
            };

            claudeUsageCard.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                ClaudeUsageShown usage = claudeUsage;
                // Nothing is drawn until usage data has arrived.
                if (usage == null) return;
                RectangleF tile = new RectangleF(S(14f), S(12f), S(38f), S(38f));
                Palette.Fill(g, tile, S(10f), Palette.Tile);
                using (Font icons = Palette.Icons(11f))
                {
                    Palette.Draw(g, "\uEC4A", icons, Rectangle.Round(tile), Palette.Ink2, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                int left = S(64f);
                int width = claudeUsageCard.Width - left - S(14f);
                using (Font bold = Palette.Font(10.5f, true))
                {
                    Palette.Draw(g, "命令行里的 Claude 额度", bold, new Rectangle(left, S(12f), width, S(20f)), Palette.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                using (Font small = Palette.Font(9f, false))
                {
                    Palette.Draw(g, Palette.Middle(usage.Email, small, width), small, new Rectangle(left, S(33f), width, S(18f)), Palette.Ink3, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                int top = S(60f);
                using (Font small = Palette.Font(9f, false))
                {
                    foreach (ClaudeUsageShown.Row row in usage.Rows)
                    {
                        Palette.Draw(g, row.Text, small, new Rectangle(left, top, width, S(20f)), Palette.Ink2, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        RectangleF track = new RectangleF(left, top + S(23f), width, S(4f));
                        Palette.Fill(g, track, S(2f), Palette.Line2);
                        // Used is clamped to 0..1 so the bar never overruns the track; for example
                        // width 400 and Used 0.25 fills 100 pixels.
                        float filled = (float)(width * Math.Min(Math.Max(row.Used, 0d), 1d));
                        // Any non-zero fill is drawn at least 4 scaled pixels wide so a tiny share
                        // stays visible; 90 percent or more turns the bar amber.
                        if (filled > 0f) Palette.Fill(g, new RectangleF(left, top + S(23f), Math.Max(filled, S(4f)), S(4f)), S(2f), row.Used >= 0.9 ? Palette.Amber : Palette.Ink3);
                        top += S(36f);
                    }
                }
            };

            claudePage.Controls.AddRange(new Control[]
            {
                claudeFree,
                claudeRegion,
                claudeIntro,
                claudeMissing,
                claudeAdoptCard,
                claudeSKCard,
                claudeAdd,
                claudeSK,
                claudeUsageCard,
                claudeSessionsCard,
                claudeChecksView,
                claudeFlashLabel,
                claudeNoteLabel,
                claudeProgressView
            });
        }

        private void LayoutClaude()
        {
            int left = S(18f);
            int width = S(504f);
            // Adding the scroll offset, which is zero or negative, places controls in scrolled
            // client coordinates so layout stays right while the page is scrolled.
            int top = S(14f) + claudePage.AutoScrollPosition.Y;
            claudeFree.Visible = claudeShowFree;
            if (claudeShowFree)
            {
                claudeFree.Bounds = new Rectangle(left, top, width, S(52f));
                top += S(64f);
            }
            claudeRegion.Visible = claudeShowRegion;
            if (claudeShowRegion)
            {
                claudeRegion.Bounds = new Rectangle(left, top, width, S(104f));
                top += S(116f);
            }
            // Heights in this method are logical units passed through S, so the intro is 130 or 50
            // before scaling: the steps' titles and their one line under them.
            int introHeight = claudeShowSteps ? 130 : 50;
            claudeIntro.Bounds = new Rectangle(left, top, width, S(introHeight));
            int titleWidth;
            using (Font font = Palette.Font(12.5f, true))
            {
                titleWidth = Palette.Measure("Claude 多号防关联", font).Width;
            }
            // The help button is placed just after the measured title text, 6 units to its right,
            // so it follows the title width at any font scale.
            claudeIntroHelp.Bounds = new Rectangle(S(16f) + titleWidth + S(6f), S(11f), S(28f), S(28f));
            claudeSteps.Visible = claudeShowSteps;
            claudeSteps.Bounds = new Rectangle(S(8f), S(48f), width - S(16f), S(72f));
            top += S(introHeight + 12);
            if (claudeShowMissing)
            {
                claudeMissing.Bounds = new Rectangle(left, top, width, S(62f));
                claudeDownload.Bounds = new Rectangle(width - S(12f) - S(80f), S(15f), S(80f), S(32f));
                top += S(74f);
            }
            if (claudeShowAdopt)
            {
                claudeAdoptCard.Bounds = new Rectangle(left, top, width, S(62f));
                claudeAdopt.Bounds = new Rectangle(width - S(12f) - S(80f), S(15f), S(80f), S(32f));
                top += S(74f);
            }
            if (claudeShowSKCard)
            {
                claudeSKCard.Bounds = new Rectangle(left, top, width, S(56f));
                top += S(68f);
            }
            // The row area's top is remembered so the progress view can be laid over the account
            // rows.
            int rowsTop = top;
            foreach (ClaudeRow row in claudeRows)
            {
                row.Bounds = new Rectangle(left, top, width, S(82f));
                top += S(94f);
            }
            if (claudeRows.Count > 0) top += S(2f);
            claudeProgressView.Visible = claudeProgress != null;
            if (claudeProgress != null)
            {
                // The progress view covers at least all account rows, minus the trailing gap, and
                // grows past them when it needs more room; for example three rows give 3*94+2-12 =
                // 272 units.
                int progressHeight = Math.Max(claudeProgressView.Needed(width), top - rowsTop - S(12f));
                claudeProgressView.Bounds = new Rectangle(left, rowsTop, width, progressHeight);
                // Content below continues after whichever is lower, the rows or the progress view.
                top = Math.Max(top, rowsTop + progressHeight + S(12f));
                // Brought to front so it hides the account rows it overlaps.
                claudeProgressView.BringToFront();
            }
            if (claudeShowAdd)
            {
                claudeAdd.Bounds = new Rectangle(left, top, width, S(42f));
                top += S(54f);
            }
            if (claudeShowSK)
            {
                claudeSK.Bounds = new Rectangle(left, top, width, S(36f));
                top += S(48f);
            }
            claudeUsageCard.Visible = claudeShowUsage;
            if (claudeShowUsage)
            {
                // The usage card height matches its painter: 60 units of header, one row height
                // per quota row, and 8 units of bottom margin.
                int usageHeight = 60 + (claudeUsage == null ? 0 : claudeUsage.Rows.Count) * UsageRowHeight + 8;
                claudeUsageCard.Bounds = new Rectangle(left, top, width, S(usageHeight));
                top += S(usageHeight + 12);
            }
            if (claudeShowSessions)
            {
                claudeSessionsCard.Bounds = new Rectangle(left, top, width, S(160f));
                claudeSessionsHelp.Bounds = new Rectangle(width - S(14f) - S(28f), S(9f), S(28f), S(28f));
                claudeUnify.Bounds = new Rectangle(width - S(14f) - S(38f), S(45f), S(38f), S(22f));
                claudeTerminalFollow.Bounds = new Rectangle(width - S(14f) - S(38f), S(81f), S(38f), S(22f));
                claudeCarry.Bounds = new Rectangle(S(14f), S(116f), width - S(28f), S(32f));
                top += S(172f);
            }
            claudeChecksView.Visible = claudeChecks.Count > 0;
            if (claudeChecks.Count > 0)
            {
                claudeChecksView.Bounds = new Rectangle(left + S(4f), top, width - S(8f), S(claudeChecksView.LogicalHeight));
                top += S(claudeChecksView.LogicalHeight + 6);
            }
            claudeFlashLabel.Visible = claudeFlashText.Length > 0;
            if (claudeFlashText.Length > 0)
            {
                claudeFlashLabel.Bounds = new Rectangle(left + S(10f), top, width - S(20f), S(22f));
                top += S(26f);
            }
            // With no note the label gets zero height; otherwise it is as tall as the word-wrapped
            // text plus 4 units.
            int noteHeight = string.IsNullOrEmpty(claudeNote) ? 0 : TextRenderer.MeasureText(claudeNote, claudeNoteLabel.Font, new Size(width - S(20f), 0), TextFormatFlags.WordBreak).Height + S(4f);
            claudeNoteLabel.Bounds = new Rectangle(left + S(10f), top, width - S(20f), noteHeight);
        }

        private IEnumerable<ServerLine> ClaudeLines
        {
            // Only lines marked available are offered for Claude accounts.
            get { return link.Lines.Where(l => l.Available); }
        }

        private string ClaudeLineText(string id)
        {
            ServerLine line = link.Lines.FirstOrDefault(l => l.Id == id);
            // An id that no longer matches any line gives a fixed text instead of failing.
            if (line == null) return "线路已不可用";
            return AccountLook.Look(line).Name + (string.IsNullOrEmpty(line.Exit) ? "" : " · " + line.Exit) + (line.Available ? "" : "（现在不可用）");
        }

        /// <summary>
        /// Save failures are ignored, so a failed save leaves the list only in memory.
        /// </summary>
        private void SaveClaude()
        {
            try
            {
                claude.List.Save(null);
            }
            catch
            {
            }
        }

        private void CheckClaudeSignIn()
        {
            // Skipped while a Claude operation is busy, so the sign-in state is not read
            // mid-change.
            if (claudeBusy) return;
            try
            {
                claudeSignIn = claude.NoteEmail();
            }
            catch
            {
                // Any failure reading the signed-in email is treated as no known sign-in.
                claudeSignIn = null;
            }
            SaveClaude();
            // The cache is cleared before the idle check so that check works from the new sign-in
            // state rather than stale data.
            claudeSKCache = null;
            ClaudeIdleSK();
            // A duplicate result means Claude is signed in to a different listed account than the
            // current one; the note appears only when both accounts are found.
            if (claudeSignIn != null && claudeSignIn.Kind == "duplicate")
            {
                ClaudeAccount signedIn = claude.List.Find(claudeSignIn.Other);
                ClaudeAccount current = claude.List.Current == null ? null : claude.List.Find(claude.List.Current);
                if (signedIn != null && current != null)
                    claudeNote = "Claude 里现在登录的是「" + signedIn.Title + "」，不是「" + current.Title + "」。点「以 Claude 为准」：改为「" + signedIn.Title + "」正在用，Claude 不用退出重登。";
            }
        }
    }
}
