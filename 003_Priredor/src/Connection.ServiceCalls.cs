/*
 * Service calls for the connection: most requests are dictionaries keyed by "action", sent either
 * to `bridge` (with client fields added by `WithClient`) or to `vpn`. Replies update shared state
 * such as `State`, `Mobile`, `Session`, `Summary` and `Detail`, and `State` is saved to disk where
 * tokens change. The update-hold calls clear the stored token once the helper reports the login
 * released. Account failures run a quiet account refresh alongside a guarded disconnect. `Nap`
 * keeps its cancellation source in `nap` so another caller can end a wait early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;

namespace Priredor {
public sealed partial class Connection {
    static readonly Random jitter = new Random();
    public static string NodesPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "nodes.json");


    // Mobile reconnect state from the server.
    public async Task LoadMobile(bool force = false, bool reset = false) {
        // Nothing is requested while a session exists, while busy or connecting, or when there is
        // no state or token.
        if (Session != null || Busy || Connecting || State == null || string.IsNullOrEmpty(State.Token)) return;
        // Unless forced, a refetch happens only when `Mobile` is unset or its plan tier is "free";
        // a missing tier reads as "" and counts as not free, so it returns.
        if (!force && Mobile != null && !(AccountPolicy.Text(Mobile.Plan, "tier") ?? "").Equals("free", StringComparison.OrdinalIgnoreCase)) return;
        try {
            var data = Connection.WithClient(new Dictionary<string, object>{{"action", "mobile_state"}, {"token", State.Token}});
            if (reset) data["reset"] = true;
            var r = await bridge.CallAsync(data);
            if (!r.OK) return;
            // `Mobile` is replaced only when the reply carries a dictionary under "mobile";
            // otherwise the old value stays, though the error is still cleared.
            if (r.Data.TryGetValue("mobile", out var m) && m is Dictionary<string, object> md) Mobile = MobileSetup.Parse(md);
            MobileError = null;
        } catch (Exception e) { MobileError = e.Message; }
    }





    public async Task<string> ClearForUpdate() {
        // The token is taken before the call so `ReleasedBy` can compare the reply against the
        // token that was held.
        string before = State.Token;
        var r = await vpn.CallAsync(new Dictionary<string, object> { { "action", "update_hold" }, { "session_token", Session }, { "email", Account == null ? null : AccountPolicy.Text(Account, "email") }, { "clear", true } });
        if (ReleasedBy(before, r.Data, "update")) {
            State.Token = "";
            State.Save();
        }
        // Null means success; the result depends only on `r.OK`, not on whether the token was
        // cleared.
        return r.OK ? null : "connect_failed";
    }


    public async Task<string> HoldForUpdate() {
        string before = State.Token;
        var r = await vpn.CallAsync(new Dictionary<string, object> { { "action", "update_hold" }, { "session_token", Session } });
        if (ReleasedByUpdate(before, r.Data)) {
            // Persist first so the next launch of the old version sees it
            State.Token = "";
            // A failed save is ignored so the marker file below is still written.
            try {
                State.Save();
            } catch {
            }
            // The marker holds the email, or "" when none is known, written as UTF-8 without a
            // byte order mark; write errors are ignored.
            try { System.IO.File.WriteAllText(StateStore.UpdateCleared, State.Email ?? "", new System.Text.UTF8Encoding(false)); } catch {}
        }
        return r.OK ? null : "connect_failed";
    }

    public async Task ReleaseUpdateHold(string session) {
        await vpn.RequestAsync(new Dictionary<string, object> { { "action", "update_hold" }, { "session_token", session } });
    }

    /// <summary>
    /// Blocks the calling thread. Each round probes a fixed host with 3000 and then each
    /// `StepReport.Direct` host with 1500, and the deadline is checked only after a full round.
    /// With seconds = 0, one round runs and then false is returned.
    /// </summary>
    public static bool Reachable(int seconds) {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (true) {
            if (Reach("jp.node.example", 3000)) return true;
            foreach (string h in StepReport.Direct) if (Reach(h, 1500)) return true;
            if (DateTime.UtcNow >= until) return false;
            System.Threading.Thread.Sleep(1500);
        }
    }

    public async Task<Dictionary<string, object>> ServiceRequest(object request, bool quiet) {
        // The action is read by reflection, so only request objects with an `action` property can
        // be treated as status requests.
        var action = request.GetType().GetProperty("action");
        bool status = action != null && action.GetValue(request, null) as string == "status";
        try {
            var named = WithClient(request);
            // The synchronous `bridge.Call` runs on the thread pool so the caller is not blocked.
            HelperResult r = await Task.Run(() => bridge.Call(named));
            if (!r.OK) throw new ServerError(r.Error ?? "request_rejected", r.Detail);
            var data = r.Data; if (data == null) data = new Dictionary<string, object>();
            // Account data is captured only when both timestamps are present; a non-empty email
            // becomes the state email and is saved under that email's store.
            if (data.ContainsKey("server_time") && data.ContainsKey("expires_at")) {
                data = AccountPolicy.Capture(data, DateTimeOffset.UtcNow);
                string email = AccountPolicy.Text(data, "email");
                if (State != null && !string.IsNullOrEmpty(email)) { State.Email = email; storage.ForEmail(email).Save(State); }
            }
            return data;
        } catch {
            // A failed status request marks the account status unconfirmed and shows a notice
            // unless quiet; the exception is rethrown in every case.
            if (status) { accountStatus.Unconfirmed(); if (!quiet) Show("账号状态未确认", "请重新登录或稍后刷新账号。当前网络连接请以连接状态为准。"); }
            throw;
        }
    }


    // Ask the server to extend.
    public async Task<bool> Renew() {
        try {
            var r = (await bridge.CallAsync(Connection.WithClient(new Dictionary<string, object>{{"action","renew"},{"session", Session}}))).Data;
            // When waiting for the network, `RenewInPlace` finishes before the reply is examined.
            if (WaitingForNetwork) await RenewInPlace();
            Dictionary<string,object> lease = Sub(r,"lease");
            string lineValue = S(r,"line");
            string sessionValue = S(r,"session");
            bool ack = r.TryGetValue("ack",out object current) && current is bool && (bool)current;
            bool exact = sessionValue != null && sessionValue.Length != 0 && ack;
            // True only with a non-empty session, an "ack" that is the boolean true, a non-empty
            // line, and a lease whose session_id `UsableLease` accepts; any exception gives false.
            return exact && lineValue != null && lineValue.Length != 0 && lease != null && LeaseValidity.UsableLease(lease.TryGetValue("session_id", out object id) ? id as string : null);
        } catch { return false; }
    }

    /// <summary>
    /// `ReconnectOnce` signals success by returning null.
    /// </summary>
    public async Task<bool> Reconnect() { return await ReconnectOnce(0, false) == null; }




    /// <summary>
    /// The "api-server" file beside the state file is deleted, and delete errors are ignored,
    /// before the reset request is sent.
    /// </summary>
    public async Task ResetApi() { string path = Path.Combine(Path.GetDirectoryName(StateStore.Path), "api-server"); try { if (File.Exists(path)) File.Delete(path); } catch { } bridge.CallEnd(Connection.WithClient(new Dictionary<string, object>{{"action","reset"}}), 15000); }

    // Wait up to `seconds` for the local network to appear, polling once a
    // second.  True if it comes back.
    public async Task<bool> WaitForNetwork(double seconds) {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until) {
            // A null step means no local error was found.
            var step = StepReport.LocalError(10, true);
            if (step == null) return true;
            await Task.Delay(1000);
        }
        return false;
    }

    // The account side of a session ended for the account: the failure is logged and the
    // account read again, quietly, so the window shows what the server now says of it.
    Task SummaryTask;
    /// <summary>
    /// The failure is logged before the account is read again; a `ServerError` from that read is
    /// swallowed.
    /// </summary>
    async Task EndAccountTask(Exception failure) {
        Log.Append("account_required", failure.GetType().Name + " " + failure.Message);
        try { await SyncAccountAsync(true); } catch (ServerError) { }
    }

    async Task<bool> EndForAccount(Exception failure) {
        LastFailure = "account_required";
        // The account refresh starts without being awaited, so it runs alongside the release
        // below; `SummaryTask` keeps a reference to it.
        SummaryTask = EndAccountTask(failure);
        try {
            // Only the guarded helper and proxy records are authorities.
            await vpn.RequestAsync(new Dictionary<string, object> { { "action", "disconnect" } });
            await vpn.RequestAsync(new Dictionary<string, object> { { "action", "guarded" } });
            // `ProxyResume` is started and not awaited.
            _ = ProxyResume();
            var status = await vpn.CallAsync(new Dictionary<string, object> { { "action", "status" } });
            // If the helper still reports a connection, its session, proof, reason and line are
            // recorded.
            if (status.Data != null && IsConnected(status.Data)) {
                LatestLocal = status.Data;
                Session = S(status.Data, "session_id") ?? Session;
                ExitVerified = B(status.Data, "proof_verified");
                FallbackReason = S(status.Data, "reason");
                Prefs.Line = S(status.Data, "line") ?? Prefs.Line;
                Summary = "账号需要重新登录 · 网络保护中";
                Detail = "请重新登录以更新连接状态。网络已继续由蜂速连接，请点断开取消。";
            } else {
                Summary = "账号需要重新登录 · 网络未保护";
                Detail = "登录已经失效，网络已恢复普通连接。请重新登录后再连接蜂速。";
            }
        } catch (Exception release) {
            Summary = "账号需要重新登录 · 网络未确认";
            Detail = "登录已经失效。请先重新启动蜂速清理连接状态；若网络仍断开，请重新安装。";
            LastError = "account_required " + release.GetType().Name + " " + release.Message;
            Log.Append("protection_release_error", release.GetType().Name + " " + release.Message);
            // The trouble state is reset for the preferred line's record, or for null when there
            // are no lines or no match.
            ServiceTrouble.Reset(Lines == null ? null : Lines.FirstOrDefault(l => l.Id == Prefs.Line));
        } finally {
            // Runs on every path, so the session is always cleared and the break is closed.
            Session = null;
            Breaks.End("account_required", DateTime.UtcNow);
            FinishBreak("account_required");
            Show(null, null);
        }
        // Always false.
        return false;
    }




    /// <summary>
    /// Cancelling `nap` ends the delay early without an error. Disposal happens only while `nap`
    /// still points to this source, so a newer nap's source is left alone.
    /// </summary>
    async Task Nap(double seconds) {
        var cts = new CancellationTokenSource();
        nap = cts;
        try { await Task.Delay(TimeSpan.FromSeconds(seconds), cts.Token); } catch (TaskCanceledException) { }
        finally { if (nap == cts) { nap = null; cts.Dispose(); } }
    }
}
}
