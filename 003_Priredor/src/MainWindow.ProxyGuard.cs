/*
 * Guards the connection against other proxy or accelerator programs that take over the PC's
 * network. Before connecting, CloseOtherProxies lists the running ones, offers to stop them,
 * re-checks after a pause, and allows the connection only when none remain. While connected,
 * GuardTick watches for wake-ups, restores the browser language, re-applies the Claude bypass, and
 * prompts about each newly started proxy. The guardWarned and guardCatalog sets carry state
 * between ticks, and CloseOtherProxies resets both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor {
    public sealed partial class MainWindow : Form {
        async Task<bool> CloseOtherProxies() {
            string[] names;
            // A failed query counts as no proxies found, so it never blocks the connection by
            // itself.
            try { names = await link.OtherProxies(); } catch { names = new string[0]; }
            Telemetry.ProxiesSeen(AppDomain.CurrentDomain.BaseDirectory, names, link.Prefs.DirectOn());
            guardCatalog.Clear();

            // guardCatalog is not passed here, unlike in GuardTick. A null result aborts the
            // connection; a non-empty set means the list may have changed, so it is queried again.
            HashSet<string> covered = await CatalogProxies(names, null);
            if (covered == null) return false;
            if (covered.Count > 0) {
                try { names = await link.OtherProxies(); } catch { names = new string[0]; }
            }

            if (names.Length > 0) {
                if (!Visible || WindowState == FormWindowState.Minimized) ShowFromTray();
                DialogResult r = MessageBox.Show(this,
                    "检测到 " + string.Join("、", names) + " 正在运行。\n\n" +
                    "这类代理或加速软件会接管电脑的网络，让 Claude 从它的服务器出去，和蜂速的线路不是同一个 IP，容易被风控甚至封号。\n\n" +
                    "要保护 Claude，需要先关闭它们。帮你关闭吗？（不关闭就不能连接）",
                    "先关闭其他代理软件", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) return false;
                link.Summary = "正在关闭其他代理软件…";
                Render();
                string[] still;
                // If the stop call throws, every listed name is treated as still running.
                try { still = await link.StopProxies(); } catch { still = names; }
                bool verified = false;
                if (still.Length == 0) {
                    // A successful stop call does not prove the process is gone.
                    await Task.Delay(3000);
                    try { still = await link.OtherProxies(); } catch { still = new string[0]; }
                    // verified is true only when the stop call reported success but the processes
                    // showed up again 3 seconds later. This flag goes to ProxiesBackAdvice, and
                    // the dialog title depends on whether it returned advice.
                    verified = still.Length > 0;
                    if (verified) link.Log.Append("proxies", "came back: " + string.Join(",", still));
                }
                if (still.Length > 0) {
                    string advice = await ProxiesBackAdvice(still, verified);
                    MessageBox.Show(this, advice
                        ?? (string.Join("、", still) + " 没能关闭，蜂速连不上。\n请在它右下角托盘图标里选「退出」，或在任务管理器里结束它，然后再连接。\n还不行点「提交工单」。"),
                        advice != null ? "其他代理软件关不掉" : "先关闭其他代理软件");
                    link.Summary = "";
                    Render();
                    return false;
                }
                // Both sets are emptied after a clean stop, so later ticks start with no
                // remembered warnings.
                guardWarned.Clear();
                guardCatalog.Clear();
            }

            // Failures here are swallowed and do not change the true result.
            try { if (await Task.Run(() => EnvCheck.ClearDeadLoopbackProxy())) link.Log.Append("proxies", "dead loopback system proxy switched off"); } catch { }
            return true;
        }

        async Task GuardTick() {
            DateTime now = DateTime.UtcNow;
            // Each wake-up check is started without awaiting, so the rest of the tick goes on at
            // once.
            if (wakeClock.Tick(now)) {
                _ = WhenTheComputerWakes("clock", wakeClock.JumpedFrom);
            } else if (WakeClock.StuckAsleep(link.Asleep, link.SleptAt, now)) {
                _ = WhenTheComputerWakes("no_sleep", null);
            }
            if (Visible && WindowState != FormWindowState.Minimized) link.RefreshIdleLines();
            // Restoring the language runs only when no session exists and no other guard work is
            // in progress.
            if (!guardBusy && link.Session == null && ChromeTweaks.LanguagePending()) {
                guardBusy = true;
                try {
                    try { await Task.Run(() => { ChromeTweaks.RestoreLanguage(); }); } catch { }
                } finally {
                    guardBusy = false;
                }
            }

            // guardBusy keeps a second tick from starting guard work while an earlier one is still
            // awaiting.
            if (guardBusy || link.Phase != UIPhase.Connected || link.Busy) return;
            guardBusy = true;
            if (link.ChromeLocale != null && !link.ChromeLanguageApplied) {
                // The current connection is captured, so the background call uses this instance
                // even if link is replaced meanwhile.
                Connection current = link;
                await Task.Run(() => current.ApplyChromeLanguage());
            }
            try {
                try { if (await Task.Run(() => ClaudeBypass.Pending() && ClaudeBypass.Apply())) link.Log.Append("bypass", "claude names added again"); } catch { }

                string[] names;
                HashSet<string> covered;
                // Returning here still reaches the finally block that clears guardBusy.
                try { names = await link.OtherProxies(); } catch { return; }
                // Names no longer running are dropped, so a proxy that stops and starts again is
                // reported again.
                guardWarned.RemoveWhere(n => !names.Contains(n, StringComparer.OrdinalIgnoreCase));
                string[] fresh = names.Where(NotWarnedYet).ToArray();
                if (fresh.Length == 0) return;
                // All current names are recorded before the dialog, so answering No still leaves
                // them in guardWarned until they stop running.
                foreach (string name in names) guardWarned.Add(name);
                link.Log.Append("proxies", "started while connected: " + string.Join(",", fresh));

                // A null result is treated as nothing covered, so every fresh name is still
                // offered for closing.
                covered = await CatalogProxies(fresh, guardCatalog) ?? new HashSet<string>();
                fresh = fresh.Where(n => !covered.Contains(n)).ToArray();
                if (fresh.Length == 0) return;

                if (!Visible || WindowState == FormWindowState.Minimized) ShowFromTray();
                DialogResult r = MessageBox.Show(this,
                    string.Join("、", fresh) + " 刚刚启动了。\n\n" +
                    "它会接管电脑的网络，让 Claude 从它的服务器出去，和蜂速的线路不是同一个 IP。\n\n" +
                    "帮你关闭它吗？",
                    "发现其他代理软件", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) return;

                string[] still;
                // If the stop call throws, all fresh names are treated as still running.
                try { still = await link.StopProxies(); } catch { still = fresh; }
                try { await Task.Run(() => EnvCheck.ClearDeadLoopbackProxy()); } catch { }
                if (still.Length > 0) {
                    MessageBox.Show(this, await ProxiesBackAdvice(still, false)
                        ?? (string.Join("、", still) + " 没能关闭。请在它右下角托盘图标里选「退出」，或在任务管理器里结束它。"),
                        "发现其他代理软件");
                }
            } finally {
                // This always runs, so an early return or exception never leaves the guard locked.
                guardBusy = false;
            }
        }
    }
}
