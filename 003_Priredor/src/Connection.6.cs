using System;
using System.Linq;
using System.Threading;

namespace Priredor {

  public sealed partial class Connection {

    internal async System.Threading.Tasks.Task RefreshDirectPolicy() {
      try {
        var h = await System.Threading.Tasks.Task.Run(() => this.bridge.CallSeparate(new BridgeCmd<string>("direct_policy")));
        var data = h.OK ? h.Data : null;
        var next = DirectPolicy.Next(data, this.DirectRemote);
        // A change in deny entries that keeps the same count is applied but not logged.
        if (next.Enabled != this.DirectRemote.Enabled || next.Deny.Count != this.DirectRemote.Deny.Count || next.OfficeLan != this.DirectRemote.OfficeLan)
          this.Log.Append("direct", "policy enabled=" + next.Enabled + " deny=" + next.Deny.Count + " office_lan=" + next.OfficeLan);
        this.DirectRemote = next;
      } catch (Exception e) {
        this.Log.Append("direct", "policy not fetched " + e.GetType().Name);
      }
    }

    async System.Threading.Tasks.Task<ProxyVerdict> ProxyVerdictForDirect(bool fresh) {
      var allowed = this.Prefs.DirectOn();
      var task = System.Threading.Tasks.Task.Run(() => {
        // The cache key is the network signature plus the allowed names, lowercased and sorted
        // ordinally, so the same set in another order or case hits the same entry.
        var k = NetworkWatch.Signature() + "|" + string.Join("|", allowed.Select(a => a.ToLowerInvariant()).OrderBy(a => a, StringComparer.Ordinal));
        var cached = this.pacCache;
        if (!fresh && cached != null && k == this.pacKey) return cached;
        var live = this.ProxyLive(allowed);
        // Only a definite verdict is cached, so an Unknown result is checked again on the next
        // call.
        if (!live.Unknown) { this.pacCache = live; this.pacKey = k; }
        return live;
      });
      // The 8-second limit only stops the wait; the check keeps running and can still fill the
      // cache later. A timeout or a fault yields an Unknown verdict.
      var done = await System.Threading.Tasks.Task.WhenAny(task, System.Threading.Tasks.Task.Delay(8000));
      if (done != task || task.IsFaulted) {
        this.Log.Append("direct", "proxy check not finished");
        return new ProxyVerdict { Unknown = true };
      }
      if (task.Result.Unknown || task.Result.Block.Count > 0 || task.Result.Deny.Count > 0)
        this.Log.Append("direct", "proxy check block=" + task.Result.Block.Count + " deny=" + task.Result.Deny.Count + " unknown=" + task.Result.Unknown);
      return task.Result;
    }

    private async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> SetFast(System.Collections.Generic.Dictionary<string, object> request) {
      var appId = request != null && request.ContainsKey("app_id") && request["app_id"] != null ? request["app_id"].ToString() : "";
      var cur = await this.ReadFast();
      // An empty app id, or one already current, returns the current state without calling the
      // helper.
      if (appId == "" || appId == cur) return cur;
      var j = await this.PingAsync(new BridgeCmd<string>("queue_fast_presence"));
      var process = j == null || !j.ContainsKey("process") || j["process"] == null ? "" : j["process"].ToString();
      var vis = this.CurrentShape == 2 || this.CurrentShape == 3;
      // This is true only when this line runs on an STA thread.
      var lanOk = System.Threading.Thread.CurrentThread.GetApartmentState() == System.Threading.ApartmentState.STA;
      var probe = default(DirectProbe);
      Func<string, bool> usable = p => Connection.Usable(p, ref probe);
      System.Collections.Generic.List<string> strong;
      System.Collections.Generic.List<string> weak;
      Cleaner.ResolveFast(appId, process, vis, lanOk, out strong, out weak, usable, p => usable(p) && DirectApps.AdminOnly(p));
      if (strong.Count == 0 && weak.Count == 0) {
        this.Log.Append("fast", "skip app=" + appId + " process=" + process + " weak=0");
        return cur;
      }
      var fast = new ProxyFast { Package = Cleaner.PackageName, Ownership = Cleaner.OwnershipName, OnVideo = DirectChoice.OnVideoPath(), Apps = new System.Collections.Generic.Dictionary<string, ProxyFastApp> { [appId] = new ProxyFastApp { Strong = strong.ToArray(), Weak = weak.ToArray() } } };
      var sec = InstallSectionSigner.Current;
      if (sec.Enabled) {
        fast.Slug = Cleaner.PackageName + ".v1";
        fast.Ts = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        fast.Nonce = InstallSectionSigner.Nonce();
        fast.Alg = "hmac-sha256";
        // Slug, Ts, Nonce and Alg are set before the canonical bytes are taken. Sig is assigned
        // last.
        fast.Sig = InstallSectionSigner.SignB64(System.Text.Encoding.UTF8.GetBytes(ProxyFastCanonical.Bytes(fast)), sec.Key);
      }
      var apply = await this.bridge.CallSecureAsync(new BridgeCmd<ProxyFast>("install_fast_policy", fast), e => this.InstallError(e, "伏速应用安装"));
      Func<HelperResult, bool> ok = h => h != null && h.OK && h.Data != null && h.Data.ContainsKey("ok") && Convert.ToBoolean(h.Data["ok"]);
      if (!ok(apply)) {
        this.Log.Append("fast", "apply failed app=" + appId);
        return this.ErrorOf("fast", apply);
      }
      // With zero or one selected account, account 0 is sent.
      var account = this.selectedAccounts.Count <= 1 ? 0 : this.currentAccount;
      // Any shape other than 2 or 3 is sent as 2.
      var shape = this.CurrentShape == 2 || this.CurrentShape == 3 ? this.CurrentShape : 2;
      var h2 = request == null ? null : request.ContainsKey("h2") ? this.TrustedHints(request["h2"], 5) : null;
      var h3 = request == null ? null : request.ContainsKey("h3") ? this.TrustedHints(request["h3"], 30) : null;
      // The token from the successful install links this proxy_set to that fast policy.
      var body = new ProxySetBody2 { auto = this.VisibleShapeAuto(appId, process), account = account, shape = shape, h2 = h2, h3 = h3, fast_app_token = apply.Data["token"].ToString() };
      var helper = await this.bridge.CallSecureAsync(new BridgeCmd<ProxySetBody2>("proxy_set", body), e => this.InstallError(e, "代理策略安装"));
      this.Log.Append(ok(helper) ? "fast" : "fast", "app=" + appId + " process=" + process + " strong=" + strong.Count + " weak=" + weak.Count + " result=" + (ok(helper) ? "ok" : "failed"));
      // An "error" key takes precedence. Without "runtime" the raw data is returned, or null if
      // there was no reply. Otherwise the runtime is restored.
      return helper != null && helper.OK && helper.Data != null && helper.Data.ContainsKey("error") ? this.ErrorOf("fast", helper) : helper == null || helper.Data == null || !helper.Data.ContainsKey("runtime") ? helper == null ? null : helper.Data : this.RuntimeRestore(helper.Data["runtime"], "restored", null);
    }
  }
}
