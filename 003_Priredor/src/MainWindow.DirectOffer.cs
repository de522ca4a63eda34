/*
 * Drives the direct-connection bar on the main window. DirectOffer scans running processes off the
 * UI thread, builds an offer look or, failing that, a guide look from a copy of the prefs and the
 * remote policy, and stores them in directOffer and directGuide. DirectAccept acts on directLook:
 * a guide opens the app list, an offer adds the checked programs and saves prefs, and other kinds
 * add one program. ApplyDirect and DirectRecheck share one sequence: stop the heartbeat and retry
 * timers, apply, reconnect on failure, and restart the heartbeat only if connected.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Priredor {
    public sealed partial class MainWindow : Form {

        // 点直连提示条：引导型打开程序列表，提议型检查后加入放行，其余按单个程序放行。
        async System.Threading.Tasks.Task DirectAccept() {
            var look = directLook;
            if (look == null || look.Kind == DirectBarKind.Full) return;
            var prefs = link.Prefs;
            if (look.Kind == DirectBarKind.Guide) {
                directGuide = null;
                await ShowDirectApps();
                return;
            }
            if (look.Kind == DirectBarKind.Offer) {
                // Paths already in DirectApps are skipped, ignoring case, so accepting the same
                // offer twice adds no duplicates.
                var paths = look.Paths.Where(p => !prefs.DirectApps.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
                // The folder check runs off the UI thread, since it reads the disk; a program
                // whose folder fails DirectApps.AdminOnly is dropped, not added.
                var allowed = await System.Threading.Tasks.Task.Run(() => paths.Where(DirectApps.AdminOnly).ToList());
                // The refusal appears only when every new path failed the folder check. If all
                // paths were already allowed, paths is empty and the code goes on with nothing to
                // add.
                if (paths.Count > 0 && allowed.Count == 0) {
                    MessageBox.Show(this, "这个程序所在的文件夹不只管理员能改，不能放行。请装到默认位置后再试。", DirectCopy.ApplyTitle(look.Name));
                    return;
                }
                // The cap counts the programs after adding. For example, 15 saved plus 2 allowed
                // makes 17, so the whole offer is refused and nothing is added.
                if (prefs.DirectApps.Count + allowed.Count > 16) {
                    MessageBox.Show(this, DirectCopy.Refused("too_many"), DirectCopy.ApplyTitle(look.Name));
                    return;
                }
                prefs.DirectApps.AddRange(allowed);
                // All of the look's paths leave DirectOff, including those that were already
                // allowed.
                prefs.DirectOff.RemoveAll(p => look.Paths.Contains(p, StringComparer.OrdinalIgnoreCase));
                prefs.DirectCorp = true;
                SavePrefs();
                link.Log.Append("direct", "allowed " + look.Key + " programs=" + allowed.Count);
                directOffer = null;
            } else {
                link.DirectHint = null;
                // If AddDirect fails, the bar is redrawn and the apply prompt is skipped.
                if (!AddDirect(look.Paths[0], this)) {
                    Render();
                    return;
                }
            }
            await ApplyDirect(look.Name);
        }

        // 「放行」再确认一次。
        async System.Threading.Tasks.Task ApplyDirect(string name) {
            Render();
            // When not connected, the saved prefs are simply used at the next connection.
            if (link.Session == null || link.Phase != UIPhase.Connected) return;
            using (var d = new Dialog(name == null ? "直连放行改好了" : DirectCopy.ApplyTitle(name), 440)) {
                d.Text_(name == null ? "改动要重新连接一次才生效（约 3 秒），会先帮你关掉 Claude。"
                                     : DirectCopy.Apply(name), 9f, Palette.Ink2);
                d.Answers("下次连接时生效", "现在生效");
                // A PreviewDialog hook receives the built dialog and nothing is applied.
                if (PreviewDialog != null) { PreviewDialog(d); return; }
                if (d.ShowDialog(this) != DialogResult.OK) return;
            }
            if (!await CloseClaudeFirst("放行后要重新连接一次")) return;
            // The timers are stopped so heartbeat or retry cannot act on the link while it is
            // being reapplied.
            heartbeat.Stop(); retry.Stop();
            Render();
            var ok = await link.ApplyDirectNow("direct_apps");
            Render();
            if (!ok && link.Session != null) await link.Reconnect();
            if (link.Phase == UIPhase.Connected) heartbeat.Start();
            Render();
        }

        // 点「现在检查」通常一两秒。后台这样长期反复读盘，容易出现无响应。
        bool directBusy;
        /// <summary>
        /// Time of the last DirectApps.Installed() call. That result is reused until it is more
        /// than 10 minutes old.
        /// </summary>
        DateTime directFoundAt;

        async System.Threading.Tasks.Task DirectOffer() {
            if (directBusy || link.State == null || string.IsNullOrEmpty(link.State.Token)) return;
            directBusy = true;
            try {
                // The background task reads these copies, not the live prefs lists, which the UI
                // thread may change meanwhile.
                var snapshot = new RoutingPrefs {
                    DirectApps = new List<string>(link.Prefs.DirectApps),
                    DirectDismissed = new Dictionary<string, long>(link.Prefs.DirectDismissed),
                    DirectHinted = new Dictionary<string, long>(link.Prefs.DirectHinted)
                };
                var policy = link.DirectRemote;
                var now = DirectBar.Now();
                DirectBarLook guide = null;
                var look = await System.Threading.Tasks.Task.Run(delegate {
                    var running = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var gigabitPaths = new List<string>();
                    // Each process is disposed. A process that throws, for example because it has
                    // exited, is skipped.
                    foreach (var p in System.Diagnostics.Process.GetProcesses()) {
                        using (p) {
                            try {
                                running.Add(p.ProcessName);
                                var path = ProxyCheck.ProcessPath(p.Id);
                                if (path != null) gigabitPaths.Add(path);
                            } catch { }
                        }
                    }
                    // With the policy off, both the offer and the guide come back null, so the bar
                    // is cleared.
                    if (!policy.Enabled) return null;
                    if (directFound == null || DateTime.UtcNow - directFoundAt > TimeSpan.FromMinutes(10)) {
                        directFound = DirectApps.Installed();
                        directFoundAt = DateTime.UtcNow;
                    }
                    var candidates = DirectBar.Candidates(running, snapshot, policy, now);
                    DirectBarLook barLook = null;
                    if (candidates.Count > 0) {
                        var probe = DirectProbe.Live();
                        barLook = DirectBar.Offer(candidates, directFound,
                            f => DirectApps.Verified(f, probe));
                    }
                    // A guide is built only when there is no offer.
                    if (barLook == null)
                        guide = DirectBar.Guide(directFound, gigabitPaths, snapshot, policy, now);
                    return barLook;
                });
                // Keys are joined as "offer|guide", with both empty giving "|". Logging and redraw
                // happen only when this pair changes.
                var before = (directOffer == null ? "" : directOffer.Key) + "|" +
                             (directGuide == null ? "" : directGuide.Key);
                var after  = (look == null ? "" : look.Key) + "|" + (guide == null ? "" : guide.Key);
                directOffer = look;
                directGuide = guide;
                if (before != after) {
                    if (look != null) link.Log.Append("direct", "offer " + look.Key);
                    if (guide != null) link.Log.Append("direct", "guide " + guide.Key);
                    Render();
                }
            } catch (Exception ex) {
                // Only the exception type is logged. The recheck below still runs.
                link.Log.Append("direct", "offer check failed " + ex.GetType().Name);
            } finally { directBusy = false; }
            // This runs after directBusy is cleared, so a recheck that takes a long time does not
            // block the next scan.
            await DirectRecheck();
        }

        async System.Threading.Tasks.Task DirectRecheck() {
            if (quitting || link.Session == null || link.Phase != UIPhase.Connected
                || link.Busy || link.Reconnecting) return;
            // Session, Busy and Reconnecting are checked again after the await because they may
            // have changed while it ran.
            if (await link.DirectRecheck() && link.Session != null
                && !link.Busy && !link.Reconnecting) {
                heartbeat.Stop(); retry.Stop();
                Render();
                bool ok = await link.ApplyDirectNow("direct_pac");
                Render();
                if (!ok && link.Session != null) await link.Reconnect();
                if (link.Phase == UIPhase.Connected) heartbeat.Start();
                Render();
            }
        }
    }
}
