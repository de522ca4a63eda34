/*
 * Talks to the local helper and the update API for the connection. Probe sends a request to the
 * helper off the calling thread, records the reply, reports a failsafe network release and derives
 * the current session from it, saving a changed session id. Release lookups ask the API for the
 * Windows entry and keep it only when its version parses and its URL has the expected HTTPS
 * prefix. CancelBeforeExit and AutoRetry drive the connect flow. AutoRetry waits out a delay and
 * offline spells before reconnecting, and gives up once retryGeneration moves on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Priredor
{
    public sealed partial class Connection
    {
        async Task<Dictionary<string, object>> Probe(object request)
        {
            HelperResult reply = await Task.Run(() => vpn.Call(request));
            LatestLocal = reply.Data;
            // Both release checks compare the previous Session with the new reply, so Session is
            // reassigned only after them.
            if (ReleasedByUpdate(Session, reply.Data))
            {
                Log.Append("update", "failsafe gave the network back");
                Detail = "本软件更新后没能及时连回，为了不让电脑一直没网，已先恢复网络。Claude 和 ChatGPT 先别打开，重新连接后再用。";
                ClaudeGuardNote = "本软件更新后没能及时连回，为了不让电脑一直没网，已先恢复网络。Claude 和 ChatGPT 先别打开，重新连接后再用。";
            }
            else
            {
                if (ReleasedBy(Session, reply.Data, "restart"))
                {
                    Log.Append("restart", "failsafe gave the network back");
                    Detail = "开机后没能及时连回，为了不让电脑一直没网，已先恢复网络。Claude 和 ChatGPT 先别打开，重新连接后再用。";
                    ClaudeGuardNote = Detail;
                }
            }
            // Only a non-empty string session_id counts; a missing, non-string or empty value
            // leaves Session null.
            Session = reply.Data != null && reply.Data.TryGetValue("session_id", out var value) && value is string text && text.Length > 0 ? text : null;
            if (Session == null) WaitingForNetwork = false;
            // State is written to storage only when the stored session id actually differs.
            if (State != null && State.LocalSessionID != Session)
            {
                State.LocalSessionID = Session;
                storage.Save(State);
            }
            return reply.Data;
        }

        public async Task<Dictionary<string, object>> ServerStatus()
        {
            Dictionary<string, object> response = await Local(new { action = "status" });
            // A reply without a true ok throws, carrying its error text or a fixed code when none
            // is given.
            if (!B(response, "ok")) throw new ServerError(S(response, "error") ?? "service_status_failed", null);
            return response;
        }

        internal async Task<Dictionary<string, object>> NewerRelease(Version current)
        {
            Dictionary<string, object> data = await LatestRelease();
            return data != null && Version.TryParse(S(data, "version"), out var release) && UpdatePolicy.IsNewer(release, current) ? data : null;
        }

        internal async Task<Dictionary<string, object>> LatestRelease()
        {
            // This is reset first so it stays false if the Api call throws. It turns true once any
            // reply arrives, even one rejected below.
            VersionAnswered = false;
            try
            {
                Dictionary<string, object> reply = await Api(new { request = "version" }, false);
                VersionAnswered = true;
                var windows = reply.TryGetValue("windows", out object value) ? value as Dictionary<string, object> : null;
                string url = S(windows, "url");
                if (windows == null || !Version.TryParse(S(windows, "version"), out Version release) || url == null
                    || !url.StartsWith("https://jp.updates.example/", StringComparison.Ordinal))
                    return null;
                return windows;
            }
            catch
            {
                return null;
            }
        }

        async Task CancelBeforeExit()
        {
            // Nothing happens when no connect is running or a cancel is already requested.
            if (!Connecting || CancelRequested) return;
            CancelRequested = true;
            Show(null, "正在取消连接…");
            try
            {
                var result = await Task.Run(() => vpn.Call(new { action = "cancel" }));
                Log.Append("cancel", result.OK ? "accepted" : "refused " + result.Error);
            }
            catch (Exception exception)
            {
                Log.Append("cancel", "not delivered " + exception.GetType().Name + " " + exception.Message);
            }
        }

        async Task AutoRetry(int generation, double wait, CancellationToken cut)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(wait), cut); }
            catch (TaskCanceledException) { return; }
            // Polling continues while this retry is current and there is no session, as long as
            // the connection is busy or StillOffline still reports offline.
            while (generation == retryGeneration && Session == null && (Busy || RenewalPolicy.StillOffline(Online(), ref retryOfflineSince, Clock())))
            {
                // The interval is 5 s times ReconnectPace, floored at 0.05 s: a pace of 1 gives 5
                // s, and 0.002 gives 0.05 s.
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.05, 5 * ReconnectPace)), cut); }
                catch (TaskCanceledException) { return; }
            }
            if (retryOfflineSince.HasValue && generation == retryGeneration && Session == null && !Busy)
                Log.Append("connect", "offline by Windows for >2 min: trying anyway");
            // A newer generation, an existing session, a missing token or a missing retry record
            // ends the retry without connecting.
            if (generation != retryGeneration || Session != null || State == null || string.IsNullOrEmpty(State.Token) || Retry == null) return;
            Retry.Next = null;
            Show(null, null);
            retryTry = true;
            // retryTry is true only while this connect runs; the finally clears it even if the
            // connect throws.
            try { await (RetryConnect ?? Connect)(); }
            finally { retryTry = false; }
            // Retry is cleared only if no newer retry has started in the meantime.
            if (generation == retryGeneration && Retry != null) { Retry = null; Show(null, null); }
        }
    }
}
