/*
 * Detects other proxy programs at startup and decides what to do with each one. CatalogProxies
 * scans through link and pauses some present items without asking: those with a saved pause choice
 * or with few enough services. For the rest it brings the window forward and asks the user to
 * clean, pause or defer. CleanProxies confirms in a dialog, runs the clean with the scan's token,
 * retries once with a fresh token if the old one expired, and reports what was left. PauseProxies
 * saves the pause choice to prefs before pausing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        // 启动时扫一遍其他代理软件，返回这次扫到、确实在运行的那些进程名。
        private async Task<HashSet<string>> CatalogProxies(string[] names, HashSet<string> warned)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var chosen = link.Prefs.ProxyChoice ?? new Dictionary<string, string>();
            // With a warned set and no names to track there is nothing to report, so the scan is
            // skipped; without a warned set the scan still runs.
            if (warned != null && names.Length == 0) return seen;
            var r = await link.ProxyScan().ConfigureAwait(true);
            if (r == null || !r.ok || r.found == null) return seen;

            var present = r.found.Where(f => f.present).ToList();
            // Only requested names that the scan reports as present go into the result; ids match
            // case-sensitively here, though the set itself ignores case.
            foreach (var n in names) if (present.Any(f => f.id == n)) seen.Add(n);

            Func<ProxyFoundItem,bool> pausedChoice = f => chosen.TryGetValue(f.id, out var a) && a == "pause";
            // A missing or non-int services entry counts as 0, so such items fall within the limit
            // and are paused automatically.
            Func<ProxyFoundItem,int> services = f => f.parts != null && f.parts.TryGetValue("services", out var n)
                ? (n is int ? (int) n : 0)
                : 0;
            // Items are paused silently only if they are present, have a saved "pause" choice or
            // stay within the service limit, and were never warned about.
            var auto = present.Where(f => pausedChoice(f) || services(f) <= LinkStatus.ProxyConfirmedMaxServices)
                              .Where(f => !link.ProxyWarnedBefore(f.id))
                              .Select(f => f.id).ToArray();
            if (auto.Length > 0)
            {
                await link.ProxyPause(auto).ConfigureAwait(true);
            }
            // These are exactly the present, never-warned items left out of auto: they have no
            // saved pause choice and more services than the limit.
            var missing = present.Where(f => !pausedChoice(f))
                                 .Where(f => services(f) > LinkStatus.ProxyConfirmedMaxServices)
                                 .Where(f => !link.ProxyWarnedBefore(f.id))
                                 .Select(f => f.id).ToList();
            if (missing.Count == 0) return seen;

            // Ids are recorded as warned before the dialog opens, whatever the user then picks.
            if (warned != null) foreach (var id in missing) warned.Add(id);

            // Restore the window from the tray so the choice is asked in front of the user.
            if (!Visible || WindowState == FormWindowState.Minimized) ShowFromTray();
            switch (AskProxyChoice(missing))
            {
                case "clean":
                    await CleanProxies(missing, r.token, this).ConfigureAwait(true);
                    return seen;
                case "pause":
                    await PauseProxies(missing, this, true).ConfigureAwait(true);
                    return seen;
                default:
                    link.Log.Append("proxies", "later " + string.Join(",", missing));
                    // Deferring logs the ids; a caller that passed no warned set gets null rather
                    // than the set.
                    return warned != null ? seen : null;
            }
        }

        private async Task<bool> CleanProxies(IList<string> ids, string token, IWin32Window owner)
        {
            using (var d = new Dialog("发现其他代理软件", 440))
            {
                d.Text_(ProxyCleanupCopy.ConfirmText(ids), 9.5f, Palette.Ink2, false, 12);
                d.Answers("取消", "确定清除", 90);
                // When a preview hook is set, the dialog goes to the hook instead of being shown,
                // and nothing is cleaned.
                if (PreviewDialog != null) { PreviewDialog(d); return false; }
                if (d.ShowDialog(owner) != DialogResult.OK) return false;
            }
            // The status text is swapped while cleaning and restored in finally, so it comes back
            // even if the clean call throws.
            string old = link.Summary;
            link.Summary = "正在清除其他代理软件…";
            Render();
            ProxyResult r;
            try
            {
                r = await link.ProxyClean(ids.ToArray(), token).ConfigureAwait(true);
                if (r != null && !r.ok && r.error == "scan_required")
                {
                    // token 失效：查一下还在不在，都在就用新 token 再清一次（确认框不再弹第二次）。
                    var again = await link.ProxyScan().ConfigureAwait(true);
                    if (again != null && again.ok && again.found != null && ids.All(id => again.found.Any(f => f.id == id && f.present)))
                        r = await link.ProxyClean(ids.ToArray(), again.token).ConfigureAwait(true);
                }
            }
            finally
            {
                link.Summary = old; Render();
            }
            // A null or failed result is replaced by one where every id is left with the error as
            // its reason, so the message lists each; for example, a null reply gives the reason
            // no_service for all ids.
            if (r == null || !r.ok)
            {
                string why = r == null ? "no_service" : r.error;
                r = new ProxyResult
                {
                    left = ids.Select(id => new ProxyLeft
                    {
                        id = id,
                        reason = why
                    }).ToArray()
                };
            }
            MessageBox.Show(owner, ProxyCleanupCopy.Result(ids, r), "发现其他代理软件");
            link.ProxyScan();
            // True only when the result lists nothing left over.
            return (r.left ?? new ProxyLeft[0]).Length == 0;
        }

        private async Task PauseProxies(IList<string> ids, IWin32Window owner, bool now)
        {
            // 先写下来：关掉提示框之后这件事谁也拦不住了。
            foreach (string id in ids) link.Prefs.ProxyChoice[id] = "pause";
            SavePrefs();

            if (now)
            {
                var r = await link.ProxyPause(ids.ToArray()).ConfigureAwait(true);
                // A message appears only when at least one item was actually paused; with now
                // false, the choice is only saved.
                if (r != null && r.ok && r.paused != null && r.paused.Length > 0)
                    MessageBox.Show(owner, ProxyCleanupCopy.Fill(
                        "已暂停 {list}。断开蜂速后会照原样恢复。",
                        "list", ProxyCleanupCopy.List(r.paused.Select(ProxyCleanupCopy.Name))),
                        "发现其他代理软件");
            }
        }
    }
}
