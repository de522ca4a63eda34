/*
 * These nested classes hold the state and event handlers for the settings menu, the direct-app
 * dialog and the direct-list dialog, so each handler can reach the dialog it sits in and the
 * owning MainWindow. Menu handlers close the current dialog first and then queue the next screen
 * with BeginInvoke, so it opens only after the current handler has returned. ShowDirectApps
 * rebuilds its dialog in a loop. An edit that changes the rows sets `again` and closes the dialog,
 * and `changed` makes Render and ApplyDirect run once after the loop. The direct-list classes
 * share one DirectListState object and use the same two flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        #region Data

        sealed partial class SettingsMenu
        {
            public Dialog d;
            public MainWindow window;
            public void OpenDirectApps(object s, System.EventArgs e)
            {
                // The lambda is an async void delegate, so BeginInvoke returns at once, and the
                // await only orders the work inside the posted call.
                d.Close(); window.BeginInvoke(new System.Action(async ()
                    =>
                {
                    await window.ShowDirectApps();
                }
                ));
            }
            public void OpenDirectList(object s, System.EventArgs e)
            {
                // This has the same close-then-post order as OpenDirectApps, but the target here
                // is a plain synchronous method.
                d.Close(); window.BeginInvoke(new System.Action(window.ShowDirectList));
            }
            public void OpenProxyCleanup(object s, System.EventArgs e)
            {
                d.Close(); window.BeginInvoke(new System.Action(async ()
                    =>
                {
                    await window.ShowProxyCleanup();
                }
                ));
            }
            public void OpenRepairNetwork(object s, System.EventArgs e)
            {
                d.Close(); window.BeginInvoke(new System.Action(window.RepairNetwork));
            }
            public void OpenAbout(object s, System.EventArgs e)
            {
                d.Close(); window.BeginInvoke(new System.Action(window.ShowAbout));
            }
        }

        sealed class SettingsScope
        {
            public SettingsMenu menu;
            /// <summary>
            /// There is one control list per page index. AddSetting fills these lists, and
            /// SelectPage shows only the list whose index matches.
            /// </summary>
            public System.Collections.Generic.List<System.Windows.Forms.Control>[] pages;
            public Segmented pageBar;
            public ToggleSwitch show;
            public ToggleSwitch boot;
            public ToggleSwitch auto;
            public ToggleSwitch zone;
            public ToggleSwitch region;
            public string chromeExe;
            public ToggleSwitch improve;
            public System.Action<int> showPage;
            public void AddSetting(int page, string title, string text, System.Windows.Forms.Control control, string tip)
            {
                // Setting appends its row to Body, and the next line takes the last control in
                // Body as that row. Nothing may add a control between these two calls.
                menu.d.Setting(title, text, control, 16, tip);
                pages[page].Add(menu.d.Body.Controls[menu.d.Body.Controls.Count - 1]);
            }
            public void OnShowWindowChanged(object s, System.EventArgs e)
            {
                menu.window.launch.ShowWindow = show.Checked;
                // A failed save is ignored, so the new value stays in memory for this session even
                // when it was not written.
                try { menu.window.launch.Save(null); } catch { }
            }
            public void OnBootChanged(object s, System.EventArgs e)
            {
                // Auto-connect can only be switched while start-with-Windows is on.
                menu.window.launch.StartWithWindows = boot.Checked; auto.Enabled = boot.Checked;
                try
                {
                    menu.window.launch.Save(null);
                    // AutoStart.Apply runs only when InstalledCopy returns true for the running
                    // executable. Otherwise only the saved flag changes.
                    if (AutoStart.InstalledCopy(Application.ExecutablePath)) AutoStart.Apply(boot.Checked, Application.ExecutablePath);
                }
                catch { }
            }
            public void OnAutoConnectChanged(object s, System.EventArgs e)
            {
                menu.window.launch.AutoConnect = auto.Checked;
                try { menu.window.launch.Save(null); } catch { }
            }
            public void OnZoneChanged(object s, System.EventArgs e)
            {
                menu.window.launch.FollowTimezone = zone.Checked;
                try { menu.window.launch.Save(null); } catch { }
            }
            /// <summary>
            /// This is an async void handler. RestoreRegion is awaited only when the switch is
            /// turned off, and always after the save attempt.
            /// </summary>
            public async void OnRegionChanged(object s, System.EventArgs e)
            {
                menu.window.launch.FollowRegion = region.Checked;
                try { menu.window.launch.Save(null); } catch { }
                if (!region.Checked) await menu.window.link.RestoreRegion();
            }
            public bool IsChromeExe(string a) => string.Equals(a, chromeExe, System.StringComparison.OrdinalIgnoreCase);
            public void OnImproveChanged(object s, System.EventArgs e)
            {
                // This value is set on Telemetry.Local and is not passed through launch.Save like
                // the other switches.
                Telemetry.Local.HelpImprove = improve.Checked;
            }
            /// <summary>
            /// The page is recorded on the window before the controls are hidden or shown. Fit then
            /// resizes the dialog to the controls that are now visible. With three pages and i = 1,
            /// only pages[1] stays visible. An index outside the range hides every page.
            /// </summary>
            public void SelectPage(int i)
            {
                menu.window.settingsPage = i; pageBar.Selected = i;
                for (int p = 0; p < pages.Length; p++)
                    foreach (Control c in pages[p]) c.Visible = p == i;
                menu.d.Fit();
            }
            /// <summary>
            /// The page bar goes through the showPage delegate instead of calling SelectPage
            /// directly.
            /// </summary>
            public void OnPageBarSelected(int i) => showPage(i);
        }

        sealed class ChromeScope
        {
            public SettingsScope settings;
            public SettingsMenu menu;
            public ToggleSwitch chromeAll;
            public void OnChromeAllChanged(object s, System.EventArgs e)
            {
                // Every case-insensitive copy of chromeExe is removed before at most one copy is
                // added back. Two entries that differ only in case therefore end up as one entry,
                // or as none when the switch is off.
                menu.window.link.Prefs.Apps.RemoveAll(a => string.Equals(a, settings.chromeExe, System.StringComparison.OrdinalIgnoreCase));
                if (chromeAll.Checked) menu.window.link.Prefs.Apps.Add(settings.chromeExe);
                menu.window.SavePrefs();
                // The preferences are saved either way. The notice appears only while a session is
                // active.
                if (menu.window.link.Session != null) MessageBox.Show(menu.d, "断开后重新连接就生效。", "Chrome 全部走线路");
            }
            public bool IsChromeExe(string a) => string.Equals(a, settings.chromeExe, System.StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// This object is shared by the dialog, input and entry handlers. `changed` records an
        /// edit, and `again` asks the caller to reopen the dialog.
        /// </summary>
        sealed class DirectListState { public RoutingPrefs prefs; public bool changed; public bool again; public MainWindow owner; }

        sealed class DirectListDialog
        {
            public DirectListState state;
            public Dialog d;
            public void OnDone(object s, System.EventArgs e) => d.Close();
        }

        sealed class DirectListInput
        {
            public DirectListDialog dialog;
            public DirectListState state;
            public System.Windows.Forms.TextBox input;
            public System.Windows.Forms.Label note;
            public System.Action addNow;
            public void AddEntry()
            {
                // Add returns null on success or a message on refusal. When it refuses, the
                // message is shown in red, the dialog is refitted to make room, and the dialog
                // stays open.
                string why = DirectListCopy.Add(state.prefs.DirectList, input.Text);
                if (why != null)
                {
                    note.Text = why; note.ForeColor = Palette.RedBanner;
                    dialog.d.Fit();
                    return;
                }
                // The log line carries only the new count, not the entry text.
                state.owner.SavePrefs(); state.owner.link.Log.Append("direct_list", "added count=" + state.prefs.DirectList.Count);
                state.changed = true;
                state.again = true;
                dialog.d.Close();
            }
            public void OnAddClick(object s, System.EventArgs e) => addNow();
            public void OnInputKeyDown(object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return) return;
                // This keeps the Enter key from being passed on to the text box after it has
                // triggered the add.
                e.SuppressKeyPress = true;
                addNow();
            }
        }

        sealed class DirectListEntry
        {
            public DirectListInput input;
            public DirectListDialog dialog;
            public DirectListState state;
            public string entry;
            public void OnRemoveClick(object s, EventArgs e)
            {
                // List.Remove drops only the first entry equal to this string, using
                // case-sensitive comparison.
                state.prefs.DirectList.Remove(entry);
                state.owner.SavePrefs(); state.owner.link.Log.Append("direct_list", "removed count=" + state.prefs.DirectList.Count);
                state.changed = true; state.again = true;
                dialog.d.Close();
            }
        }

        async Task ShowDirectApps()
        {
            // `prefs` is the same object as link.Prefs, so every handler below edits the live
            // preferences directly.
            RoutingPrefs prefs = link.Prefs;
            bool changed = false;
            bool again;
            do
            {
                // The flag is cleared on each pass, so only an action taken during this showing
                // can request another one.
                again = false;
                using (Dialog d = new Dialog("直连放行的应用", 460))
                {
                    d.Text_("放行后，这些程序用你自己的网络，不经过蜂速。公司 VPN（飞连等）连不上时在这里放行。", 9f, Palette.Ink3, false, 4);
                    d.Text_("不要用放行的程序打开 Claude。浏览器、Claude、终端和其他加速软件不能放行。", 9f, Palette.Ink3, false, 14);
                    // Rows are still listed while the feature is disabled. Only this notice is
                    // added.
                    if (!link.DirectRemote.Enabled)
                        d.Text_("直连放行暂时停用了：下面的程序这段时间也走蜂速，恢复后自动生效。", 9f, Palette.AmberText, false, 12);

                    // 按名归组:同名工具的多个目录摞成一行,该行的开关控制整组。
                    List<IGrouping<string, string>> groups = prefs.DirectApps.GroupBy(a =>
                    {
                        // The group key is the catalog id when CatalogOf finds an entry, otherwise
                        // the lowercased path. Paths that differ only in case therefore share a
                        // row, and two catalog paths with the same Id show as one row labelled
                        // with a count of 2.
                        DirectApp cat = DirectConnect.CatalogOf(a);
                        return cat != null ? "catalog:" + cat.Id : "path:" + a.ToLowerInvariant();
                    }).ToList();
                    if (groups.Count == 0) d.Text_("还没有放行任何程序。", 9.5f, Palette.Ink2, false, 12);
                    foreach (IGrouping<string, string> persisted in groups)
                    {
                        List<string> paths = persisted.ToList();
                        // The row name and icon come from the group's first path.
                        string name = DirectConnect.NameOf(paths[0]);
                        Panel p = new Panel { Size = new Size(412, 40), BackColor = Palette.Surface };
                        PictureBox icon = new PictureBox { Size = new Size(24, 24), Location = new Point(0, 8), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Palette.Surface };
                        // If the icon cannot be read, the error is swallowed and the row is shown
                        // without an image.
                        try
                        {
                            if (File.Exists(paths[0]))
                            {
                                using (Icon picked = Icon.ExtractAssociatedIcon(paths[0]))
                                    if (picked != null) icon.Image = picked.ToBitmap();
                            }
                        }
                        catch { }
                        string extra = DirectConnect.RowNote(link.DirectRemote, paths);
                        // The count suffix appears only for groups with more than one path, and
                        // RowNote text is appended when it is not null.
                        Label l = new Label { Text = name + (paths.Count > 1 ? "（" + paths.Count + " 个程序）" : "") + (extra ?? ""), Font = Palette.Font(10, true), ForeColor = Palette.Ink, AutoEllipsis = true, Location = new Point(34, 10), Size = new Size(240, 22), BackColor = Palette.Surface };
                        ToggleSwitch toggle = new ToggleSwitch();
                        // The switch is on if any path in the group is missing from DirectOff. For
                        // example, a group of two with one path off still shows as on.
                        toggle.Checked = paths.Any(x => !prefs.DirectOff.Contains(x, StringComparer.OrdinalIgnoreCase));
                        toggle.AccessibleName = name;
                        toggle.Location = new Point(300, 9);
                        FlatButton remove = new FlatButton("删除", FlatButton.Kind.Link) { Size = new Size(52, 24), Location = new Point(352, 8), BackColor = Palette.Surface };
                        remove.AccessibleName = "删除 " + name;
                        toggle.CheckedChanged += delegate
                        {
                            // All of the group's paths are first removed from DirectOff, then all
                            // are added back when the switch is off. After a flip, the whole group
                            // is either on or off.
                            prefs.DirectOff.RemoveAll(x => paths.Contains(x, StringComparer.OrdinalIgnoreCase));
                            if (!toggle.Checked) prefs.DirectOff.AddRange(paths);
                            SavePrefs(); changed = true;
                        };
                        remove.Click += delegate
                        {
                            // Removing a row closes the dialog with `again` set, so the loop
                            // rebuilds the list without that row.
                            DirectConnect.Remove(prefs, paths, DirectBar.Now());
                            SavePrefs(); changed = true; again = true; d.Close();
                        };
                        p.Controls.AddRange(new Control[] { icon, l, toggle, remove });
                        d.Add(p, 4);
                    }

                    ToggleSwitch corp = new ToggleSwitch { Checked = prefs.DirectCorp, AccessibleName = "公司内网也放行" };
                    corp.CheckedChanged += delegate
                    {
                        prefs.DirectCorp = corp.Checked; SavePrefs(); changed = true;
                    };
                    d.Setting("公司内网也放行", "放行的程序连上公司 VPN 后，公司内网的地址也用你自己的网络。Claude 仍然走蜂速。", corp, 12, null);

                    FlowLayoutPanel bar = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
                    FlatButton add = new FlatButton("添加程序…", FlatButton.Kind.Outline) { Size = new Size(d.D(120), d.D(34)) };
                    FlatButton done = new FlatButton("完成", FlatButton.Kind.Primary) { Size = new Size(d.D(96), d.D(34)), Margin = new Padding(d.D(12), 0, 0, 0) };
                    add.Click += delegate
                    {
                        // The limit counts stored paths, not rows, so a row holding three paths
                        // uses three of the 16 slots.
                        if (prefs.DirectApps.Count >= 16)
                        {
                            MessageBox.Show(d, DirectCopy.Refused("too_many"), "直连放行的应用"); return;
                        }
                        string path;
                        using (OpenFileDialog dlg = new OpenFileDialog
                        {
                            Title = "选择要放行的程序",
                            Filter = "应用程序 (*.exe)|*.exe",
                            Multiselect = false,
                            DereferenceLinks = true
                        })
                        {
                            if (dlg.ShowDialog(d) != DialogResult.OK) return;
                            // A path that GetFullPath rejects ends the click silently.
                            try { path = Path.GetFullPath(dlg.FileName); } catch { return; }
                            // When AddDirect returns false, nothing is flagged and the dialog
                            // stays open.
                            if (!AddDirect(path, d)) return;
                            changed = true; again = true; d.Close();
                        }
                    };
                    done.Click += delegate { d.Close(); };
                    bar.Controls.AddRange(new Control[] { add, done });
                    d.Body.Controls.Add(bar);
                    Present(d);
                }
            }
            while (again && PreviewDialog == null);
            // The loop stops when no rebuild was requested or when PreviewDialog is not null.
            directGuide = null;

            if (changed)
            {
                // Rendering and applying happen once for all edits made across every pass of the
                // loop.
                Render();
                await ApplyDirect(null);
            }
        }

        sealed class PathMatch
        {
            public string path;
            /// <summary>
            /// The match is ordinal and ignores case, like the other path checks here.
            /// </summary>
            public bool Matches(string p) => string.Equals(p, path, System.StringComparison.OrdinalIgnoreCase);
        }
        sealed class DirectBarScope
        {
            public DirectBarLook look;
            public RoutingPrefs prefs;
            /// <summary>
            /// NotListed and InBar both compare paths case-insensitively, against the preference
            /// list and the bar's paths respectively.
            /// </summary>
            public bool NotListed(string p) => !prefs.DirectApps.Contains(p, StringComparer.OrdinalIgnoreCase);
            public bool InBar(string p) => look.Paths.Contains(p, StringComparer.OrdinalIgnoreCase);
        }
        sealed class AdminPathScope
        {
            public DirectBarScope scope;
            public System.Collections.Generic.List<string> paths;
            /// <summary>
            /// This returns a new list of the paths for which DirectApps.AdminOnly is true, in
            /// their original order.
            /// </summary>
            public System.Collections.Generic.List<string> AdminOnlyPaths()
                => paths.Where(DirectApps.AdminOnly).ToList();
        }
        #endregion
    }
}
