/*
 * Fetches the remote direct policy and works out a proxy verdict for the user's direct-connection
 * choices. ProxyVerdictForDirect keeps verdicts in pacCache under pacKey, keyed by network and
 * choice set.
 */
using System;
using System.Linq;
using System.Threading;

namespace Priredor {

  public sealed partial class Connection {

    internal async System.Threading.Tasks.Task RefreshDirectPolicy() {
      try {
        var h = await System.Threading.Tasks.Task.Run(() => this.bridge.CallSeparate(new { action = "direct_policy" }));
        var data = h.OK ? h.Data : null;
        var next = DirectPolicy.Next(data, this.DirectRemote);
        // Only changes in enabled, deny count or office_lan are logged, so a deny list of the same
        // size is not logged.
        if (next.Enabled != this.DirectRemote.Enabled || next.Deny.Count != this.DirectRemote.Deny.Count || next.OfficeLan != this.DirectRemote.OfficeLan)
          this.Log.Append("direct", "policy enabled=" + next.Enabled + " deny=" + next.Deny.Count + " office_lan=" + next.OfficeLan);
        this.DirectRemote = next;
      } catch (Exception e) {
        // The assignment above is skipped, so the previous DirectRemote stays in use.
        this.Log.Append("direct", "policy not fetched " + e.GetType().Name);
      }
    }

    async System.Threading.Tasks.Task<ProxyVerdict> ProxyVerdictForDirect(bool fresh) {
      var allowed = this.Prefs.DirectOn();
      var task = System.Threading.Tasks.Task.Run(() => {
        // Lowercasing and ordinal sorting make the key ignore case and order, so "B","a" and
        // "A","b" both end in |a|b.
        var k = NetworkWatch.Signature() + "|" + string.Join("|", allowed.Select(a => a.ToLowerInvariant()).OrderBy(a => a, StringComparer.Ordinal));
        var cached = this.pacCache;
        if (!fresh && cached != null && k == this.pacKey) return cached;
        var live = this.ProxyLive(allowed);
        // Unknown verdicts are not cached, so the next call runs the live check again.
        if (!live.Unknown) { this.pacCache = live; this.pacKey = k; }
        return live;
      });
      // After 8 seconds the caller gets Unknown, but the task keeps running and may still fill the
      // cache.
      var done = await System.Threading.Tasks.Task.WhenAny(task, System.Threading.Tasks.Task.Delay(8000));
      if (done != task || task.IsFaulted) {
        this.Log.Append("direct", "proxy check not finished");
        return new ProxyVerdict { Unknown = true };
      }
      if (task.Result.Unknown || task.Result.Block.Count > 0 || task.Result.Deny.Count > 0)
        this.Log.Append("direct", "proxy check block=" + task.Result.Block.Count + " deny=" + task.Result.Deny.Count + " unknown=" + task.Result.Unknown);
      return task.Result;
    }
  }
}
