using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Priredor {
    public sealed partial class MainWindow : Form {

        async Task ClaudeRowSwitch(String id, bool web) {
            // Reselecting the current account skips the terminal and work checks and runs without
            // a progress.
            if (id == claude.List.Current) {
                await SwitchClaude(id, web, null);
                return;
            }

            if (!await TerminalClosed()) return;
            var progress = SwitchProgress(id);
            if (progress == null) return;

            // While the desktop app runs, ask what work the switch would cut off first.
            if (new ClaudeDesktopApp().Running) {
                var live = claude.Profiles.Live;
                List<string> none;
                none = await Task.Run(() => ClaudeWork.Now(live));
                // The user can start another switch while the work is read off the window thread;
                // a newer progress means this one is stale and must not act.
                if (claudeProgress != progress) return;
                if (none.Count == 0) await SwitchClaude(id, web, progress);
                else switch (AskClaudeAtWork(none, "切号", "中断任务，现在切换", true)) {
                    case 0: await WaitThenSwitch(id, web, progress, none); break;
                    case 1: await SwitchClaude(id, web, progress); break;
                    default: HideProgress(progress); claudeNote = "没有换号，Claude 接着做。"; Render(); break;
                }
                return;
            }
            await SwitchClaude(id, web, progress);
        }


        // Whether to go on: true when the desktop app is not running, nothing is under
        // way, or the user chooses to interrupt it. Reading the work is kept off the
        // window thread.
        async Task<bool> AskClaudeAtWork(String doing, String go) {
            if (!new ClaudeDesktopApp().Running) return true;
            var live = claude.Profiles.Live;
            List<string> work;
            // A failed read is taken as no work under way, so the answer is to go on.
            try { work = await Task.Run(delegate { return ClaudeWork.Now(live); }); }
            catch { work = new List<string>(); }
            return work.Count == 0 || AskClaudeAtWork(work, doing, go, false) == 1;
        }

        // Keep asking until no work is left mid-way, then switch. Nothing found twice
        // in a row and the switch goes on.
        async Task WaitThenSwitch(String id, bool web, ClaudeProgress p, List<string> first) {
            claudeWaiting = id; int gone = 0;
            p.Wait(WorkText(first), DateTime.UtcNow);
            // Clears the wait only if it still belongs to this id, so cancelling does not drop a
            // newer wait.
            p.Cancel = delegate { if (claudeWaiting == id) claudeWaiting = null; HideProgress(p); };
            // Clearing claudeWaiting first stops the loop from also switching once its current
            // read returns.
            p.GoNow = delegate { if (claudeWaiting != id) return; claudeWaiting = null; Task _ = GoNowSwitch(id, web, p); };
            ProgressChanged(p);
            while (claudeWaiting == id) {
                var live = claude.Profiles.Live;
                List<string> now;
                if (!new ClaudeDesktopApp().Running) now = new List<string>();
                else now = await Task.Run(delegate { return ClaudeWork.Now(live); });
                // Cancel or "go now" may have cleared the wait during the read; checked before the
                // result is used.
                if (claudeWaiting != id) break;
                // Counts consecutive empty readings; any work found resets it, so one gap between
                // tasks does not start the switch.
                gone = now.Count == 0 ? gone + 1 : 0;
                // Two empty readings in a row, five seconds apart, end the wait.
                if (gone >= 2) break;
                p.Work = now.Count == 0 ? null : WorkText(now);
                ProgressChanged(p);
                await Task.Delay(5000);
            }
            // Reached by cancel or "go now" too; only the loop's own exit goes on to switch.
            if (claudeWaiting != id) return;
            claudeWaiting = null;
            // The terminal may have been reopened during the wait, so it is checked again right
            // before switching.
            if (!await TerminalClosed()) { HideProgress(p); return; }
            await SwitchClaude(id, web, p);
        }
        async Task WaitForDesktopPortBackground() {
            int tries = 0;
            // Waits at most 150 × 100 ms, about 15 seconds, and gives up silently.
            while (tries < 150 && link.Busy && link.BackgroundBusy) { await Task.Delay(100); tries++; }
        }
    }
}
