/*
 * Builds and drives a dialog that copies chosen Claude Code sessions from one account's profile
 * folder to another's. A background step orders the accounts with the active one first and reads
 * that account's sessions and recent sessions into a three-item array. The UI step then builds a
 * source drop-down, a checklist of up to 30 sessions and a target drop-down. refresh rebuilds the
 * targets and rows whenever the source changes. go passes the checked sessions to
 * sessionLedger.Carry and reports through claudeNote and Render. A load error ends the spinner and
 * shows mainFailure's text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Priredor {
    public sealed partial class MainWindow : Form {
        // 把一个号里几个项目的对话挪去另一个号。
        private void claudeCarrySessions() {
            UiLoading l = loading("正在读取这个号的对话");
            Action back = d.Pop();
            // 按 Claude CLI 自己的记录读。
            // JSON 反序列化留在后台：doing 是丢进 ThreadPool 的
            run((Func<object>)delegate {
                string from = State.ClaudeActive;
                List<ClaudeAccount> all = claude.List.Accounts.ToList();
                // If the stored active id matches no account, the first account stands in as the
                // source.
                ClaudeAccount active = all.FirstOrDefault(a => a.Id == from) ?? all.First();
                // The active account is put first so that index 0 in the source drop-down,
                // selected at 45, is that account.
                List<ClaudeAccount> ordered = new List<ClaudeAccount> { active }.Concat(
                    all.Where(a => a.Id != active.Id)).ToList();
                // A null profile folder gives empty lists, which leads to the "no sessions" note
                // below.
                string folder = claude.Profile(active.Id);
                return new object[] {
                    ordered,
                    folder != null ? ClaudeCodeSession.All(folder) : new List<ClaudeCodeSession>(),
                    folder != null ? ClaudeCodeSession.Recent(folder).ToList() : new List<ClaudeCodeSession>()
                };
            }, (object prepared) => {
                end(l);
                // A null result only clears the spinner; no note is set.
                if (prepared == null) { return; }
                object[] rows = (object[])prepared;
                List<ClaudeAccount> accounts = (List<ClaudeAccount>)rows[0];
                List<ClaudeCodeSession> sessions = (List<ClaudeCodeSession>)rows[1];
                List<ClaudeCodeSession> latest = (List<ClaudeCodeSession>)rows[2];
                if (sessions.Count == 0) { claudeNote = "这个号的 Claude 里，还没有可以带过去的对话。"; back();
                    Render(); return; }
                // f is shared by the s closure and is reassigned at 80 and 147, so later s calls
                // use the current scale. Example: f = 1.25 makes s(458) = Math.Round(572.5) = 572,
                // because Math.Round rounds halves to even.
                float f = d.Loaded ? Palette.Scale : 1f;
                Func<int, int> s = v => (int)Math.Round(v * f);
                Func<ClaudeAccount, string> name = a => a.Title;
                // Rows whose session is in latest start checked; latest was read for the first
                // account only.
                Func<ClaudeCodeSession, bool> recent = item => latest.Contains(item);

                ComboBox source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Palette.Font(9.5f, false), Margin = new Padding(0, 0, 0, s(10)), Width = s(458) };
                foreach (ClaudeAccount a in accounts) { source.Items.Add(name(a)); }
                source.SelectedIndex = 0;

                FlowLayoutPanel list = new FlowLayoutPanel {
                    FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
                    BackColor = Color.FromArgb(248, 250, 251), BorderStyle = BorderStyle.FixedSingle,
                    Margin = new Padding(0, 0, 0, s(10)),
                    Padding = new Padding(s(6))
                };
                list.Size = new Size(s(458), s(212));

                // 来源在第一栏，这里只管“带去哪”
                ComboBox target = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Palette.Font(9.5f, false), Margin = new Padding(0, 0, 0, s(10)), Width = s(458) };
                Label message = new Label { Text = "", AutoSize = false, Font = Palette.Font(8.5f, false),
                    ForeColor = Palette.Red, Margin = new Padding(0, 0, 0, s(8)), Visible = false,
                    Size = new Size(s(458), s(engListLine)), TextAlign = ContentAlignment.MiddleLeft };
                // Each row's checkbox is paired with its session here, in display order; refresh
                // clears and refills this list.
                List<KeyValuePair<CheckBox, ClaudeCodeSession>> picks = new List<KeyValuePair<CheckBox, ClaudeCodeSession>>();
                // Kept index for index with target.Items, so target.SelectedIndex maps straight
                // into this list.
                List<ClaudeAccount> targets = new List<ClaudeAccount>();

                Button go = new Button { Text = "带过去" };
                // Keeps the button in step with the ticks. Example: three checked gives "带过去（3 个）"
                // and enabled; none gives disabled.
                Action changed = delegate {
                    int n = picks.Count(p => p.Key.Checked);
                    go.Enabled = n > 0;
                    go.Text = n > 0 ? "带过去（" + n + " 个）" : "带过去";
                };
                Action refresh = delegate {
                    // Math.Max turns a SelectedIndex of -1 into the first account.
                    ClaudeAccount from2 = accounts[Math.Max(0, source.SelectedIndex)];
                    // Remembers the chosen target's id so the same account stays selected after
                    // the list is rebuilt.
                    string picked = target.SelectedIndex >= 0 && target.SelectedIndex < targets.Count ? targets[target.SelectedIndex].Id : null;
                    targets = accounts.Where(a => a.Id != from2.Id).ToList();
                    target.Items.Clear();
                    foreach (ClaudeAccount a in targets) { target.Items.Add(name(a)); }
                    // If nothing was picked or that account is now the source, pos is -1 and the
                    // first target is used.
                    int pos = targets.FindIndex(a => a.Id == picked);
                    // With only one account, targets is empty and no index is set.
                    if (targets.Count > 0) { target.SelectedIndex = pos >= 0 ? pos : 0; }
                    list.Controls.Clear();
                    picks.Clear();
                    f = d.Loaded ? Palette.Scale : 1f;
                    string folder = claude.Profile(from2.Id);
                    // Sessions are read again for the current source on this thread, not taken
                    // from the prefetched list, and only the first 30 are shown.
                    foreach (ClaudeCodeSession item in (folder == null ? new List<ClaudeCodeSession>() : ClaudeCodeSession.All(folder)).Take(30)) {
                        // The subtitle uses the last folder segment. Trailing slashes are trimmed
                        // so "C:\work\app\" gives "app"; a null folder gives "".
                        string title = Path.GetFileName((item.Folder ?? "").TrimEnd('\\', '/'));
                        Panel row = new Panel { Size = new Size(s(442), s(44)), Margin = new Padding(0, 0, 0, s(2)), Cursor = Cursors.Hand };
                        CheckBox box = new CheckBox {
                            Checked = recent(item), AutoSize = false,
                            Bounds = new Rectangle(s(6), s(5), s(20), s(20))
                        };
                        Label ttl = new Label {
                            Text = item.Title, Font = Palette.Font(9.5f, true), ForeColor = Palette.Ink,
                            AutoSize = false, AutoEllipsis = true,
                            Bounds = new Rectangle(s(30), s(4), s(402), s(20))
                        };
                        Label who = new Label {
                            Text = (string.IsNullOrEmpty(title) ? "" : title + " · ") + SessionWhen(item.LastActive), Font = Palette.Font(8.5f, false),
                            ForeColor = Palette.Ink3, AutoSize = false, AutoEllipsis = true,
                            Bounds = new Rectangle(s(30), s(24), s(402), s(16))
                        };
                        // Clicking the row or either label flips the box, which raises
                        // CheckedChanged and so updates the button.
                        EventHandler pick = (o, e) => { box.Checked = !box.Checked; };
                        row.Click += pick; ttl.Click += pick; who.Click += pick;
                        box.CheckedChanged += delegate { changed(); };
                        row.Controls.AddRange(new Control[] { box, ttl, who });
                        list.Controls.Add(row);
                        picks.Add(new KeyValuePair<CheckBox, ClaudeCodeSession>(box, item));
                    }
                    if (picks.Count == 0) {
                        list.Controls.Add(new Label {
                            Text = "这个号还没有 Code 里的对话。", Font = Palette.Font(9f, false),
                            ForeColor = Palette.Ink3, AutoSize = true, Margin = new Padding(6, 8, 0, 0)
                        });
                    }
                    // Runs once after the rebuild so the button reflects the pre-checked rows;
                    // d.Fit resizes the dialog to the new content.
                    changed();
                    d.Fit();
                };
                // Errors keep the dialog open and only show the red label.
                Action<string> fail = t => {
                    message.Text = t; message.Visible = true; d.Fit();
                };
                source.SelectedIndexChanged += delegate { refresh(); };
                Button cancel = new Button { Text = "取消" };
                go.Click += delegate {
                    ClaudeAccount from2 = accounts[Math.Max(0, source.SelectedIndex)];
                    // With no target, such as when only one account exists, the click does
                    // nothing.
                    if (target.SelectedIndex < 0 || target.SelectedIndex >= targets.Count) { return; }
                    ClaudeAccount to = targets[target.SelectedIndex];
                    List<ClaudeCodeSession> chosen = picks.Where(p => p.Key.Checked).Select(p => p.Value).ToList();
                    if (chosen.Count == 0) { fail("先勾要带的会话。"); return; }
                    string dest = claude.Profile(to.Id);
                    if (dest == null) { fail("那个号的登录数据不见了。"); return; }
                    try {
                        int skipped;
                        // done counts the sessions carried; skipped counts those that were not.
                        int done = sessionLedger.Carry(chosen, from2.Id, to.Id, dest, out skipped);
                        if (done == 0 && skipped > 0) { fail("文件没能复制，什么都没改。请重试。"); return; } // 对话没迁走，不能提示“打开 Claude 就会出现”
                        // The dialog closes only after at least one session was carried or none
                        // were skipped.
                        d.Close();
                        // The wording depends on whether the target is the current account and, if
                        // so, whether the desktop app is running.
                        string hint = to.Id == claude.List.Current
                            ? (new ClaudeDesktopApp().Running ? "重开 Claude 后，" : "打开 Claude 后，")
                            : "在蜂速里切到它，Claude 打开后，";
                        claudeNote = ClaudeSessionCarry.CarriedText(done, skipped, to.Title, hint);
                        Render();
                    } catch (ClaudeSessionException ex) {
                        // Only the "not_opened_yet" message gets its own wording; any other
                        // ClaudeSessionException gets the generic retry text.
                        fail(ex.Message == "not_opened_yet"
                            ? "「" + to.Title + "」还没在 Claude 里登录打开过。先切到它、打开一次 Claude，再来带。"
                            : "文件没能复制，什么都没改。请重试。");
                    }
                };
                cancel.Click += delegate { back(); };

                // The first delegate lays out the controls and runs refresh to fill them. The
                // second routes the primary button to go and rebinds back to close the dialog.
                d.Show(S.ClaudeCarryTitle, delegate (VBox c, Action fit) {
                    f = d.Loaded ? Palette.Scale : 1f;
                    c.Add(source); c.Add(list); c.Add(target); c.Add(message);
                    refresh();
                }, delegate (Button primary) {
                    primary.Text = S.ClaudeCarry; primary.Click += delegate { go.PerformClick(); }; back = delegate { d.Close(); };
                });
            }, delegate (Exception error) {
                // A failed load clears the spinner and shows the error text in the main window.
                end(l);
                claudeNote = mainFailure(error);
                Render();
            });
        }
    }
}
