using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Priredor {
    public sealed partial class Connection {
        private static string PassThrough(string d) => d;
        private DeviceState SavedDeviceState(string target)
        {
            SecureState item = storage.ForEmail(target);
            return System.IO.File.Exists(item.Path) ? item.Load() : null;
        }
        private static DeviceState NoDeviceState()
        {
            return null;
        }
        private string[] UsableAppsNow()
        {
            return UsableApps();
        }
        private HelperResult RequestDiagnosis()
        {
            return vpn.Call(new { action = "diagnose" });
        }
        private HelperResult RequestInstallLog()
        {
            return vpn.Call(new { action = "install_log" });
        }
        private bool IsPreferredLine(ServerLine l)
        {
            return l.Id == Prefs.Line;
        }
        private HelperResult RequestDisconnect()
        {
            return vpn.Call(new { action = "disconnect" });
        }
        private static bool ReachableSoon()
        {
            return Reachable(15);
        }
        private HelperResult RequestUpdateHold()
        {
            return vpn.Call(new { action = "update_hold", session = Session });
        }
        private string[] CurrentUsableApps()
        {
            return UsableApps();
        }
        private HelperResult ResetBridge()
        {
            return bridge.Call(new { method = "reset" });
        }
        private static readonly System.Random jitter = new System.Random();
        private static readonly System.Text.RegularExpressions.Regex TransportKind = new System.Text.RegularExpressions.Regex("^hy2_(trouble|demoted|back|retry_failed)$");
        private static readonly System.Text.RegularExpressions.Regex TransportWhy = new System.Text.RegularExpressions.Regex("^[a-z_]{1,20}$");
        private static readonly System.Text.RegularExpressions.Regex LineId = new System.Text.RegularExpressions.Regex("^[a-z0-9][a-z0-9-]{0,40}$");
        public static string NodesPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "nodes.json");

        /// <summary>
        /// Sends an account request through the bridge and returns its data, never null on success.
        /// A failed status request marks the account state unconfirmed before rethrowing; other
        /// actions just rethrow.
        /// </summary>
        private async Task<Dictionary<string, object>> Api(object request, bool quiet)
        {
            PropertyInfo actionProperty = request.GetType().GetProperty("action");
            // The action is read by reflection, so only anonymous requests with an "action"
            // property count as status checks. Requests using "method" never do.
            bool isStatus = actionProperty != null && actionProperty.GetValue(request, null) as string == "status";
            try
            {
                Dictionary<string, object> named = WithClient(request);
                HelperResult result = await Task.Run(() => bridge.Call(named));
                // A rejection with no error code still throws, as "request_rejected", so callers
                // never see a failed result as data.
                if (!result.OK) throw new ServerError(result.Error ?? "request_rejected", result.Detail);
                Dictionary<string, object> data = result.Data ?? new Dictionary<string, object>();
                // Account policy only runs when both server_time and expires_at are present, so
                // the expiry is judged against the server's clock at the moment of receipt.
                if (data.ContainsKey("server_time") && data.ContainsKey("expires_at"))
                {
                    data = AccountPolicy.Capture(data, DateTimeOffset.UtcNow);
                    string email = AccountPolicy.Text(data, "email");
                    // The saved state is keyed by the email in the answer. With no email, or no
                    // state loaded, nothing is written.
                    if (State != null && !string.IsNullOrEmpty(email)) storage.ForEmail(email).Save(State);
                }
                return data;
            }
            catch
            {
                if (isStatus)
                {
                    accountStatus.Unconfirmed();
                    if (!quiet) Show("账号状态未确认", "请重新登录或稍后刷新账号。当前网络连接请以连接状态为准。");
                }
                throw;
            }
        }

        /// <summary>
        /// Calls the local helper and brings the session fields in line with its answer. Every call
        /// overwrites Session, so a missing or empty session_id clears it.
        /// </summary>
        private async Task<Dictionary<string, object>> Local(object request)
        {
            HelperResult result = await Task.Run(() => vpn.Call(request));
            LatestLocal = result.Data;
            ReportTransportEvents(result.Data);
            // The update check comes first, so when both the update and restart failsafes are
            // reported, only the update note is shown.
            if (ReleasedByUpdate(Session, result.Data))
            {
                Log.Append("update", "failsafe gave the network back");
                Detail = "客户端更新后没能及时连回，为了不让电脑一直没网，已先恢复网络。Claude 和 ChatGPT 先别打开，重新连接后再用。";
                ClaudeGuardNote = "客户端更新后没能及时连回，为了不让电脑一直没网，已先恢复网络。Claude 和 ChatGPT 先别打开，重新连接后再用。";
            }
            else if (ReleasedBy(Session, result.Data, "restart"))
            {
                Log.Append("restart", "failsafe gave the network back");
                Detail = "开机后没能及时连回，为了不让电脑一直没网，已先恢复网络。Claude 和 ChatGPT 先别打开，重新连接后再用。";
                ClaudeGuardNote = "开机后没能及时连回，为了不让电脑一直没网，已先恢复网络。Claude 和 ChatGPT 先别打开，重新连接后再用。";
            }
            object sessionId;
            // Only a non-empty string counts as a session. Null data, a missing key or any other
            // type all end the session.
            Session = result.Data != null && result.Data.TryGetValue("session_id", out sessionId) && sessionId is string && ((string)sessionId).Length > 0 ? (string)sessionId : null;
            // Without a session, no pending exit change or network wait can apply, so they are
            // cleared together.
            if (Session == null)
            {
                ExitPending = null;
                exitChangeAccepted = false;
            }
            if (Session == null) WaitingForNetwork = false;
            // State is persisted only when the session actually changes, which avoids a disk write
            // on every poll.
            if (State != null && State.LocalSessionID != Session)
            {
                State.LocalSessionID = Session;
                storage.Save(State);
            }
            return result.Data;
        }

        /// <summary>
        /// Runs once per check. The finally block always clears ipv6Checking, even on early return
        /// or error, so the next check can start.
        /// </summary>
        private async Task CheckIPv6Leak(string line)
        {
            try
            {
                try
                {
                    // The delay lets the new tunnel settle first. If the session ended meanwhile,
                    // the check is skipped.
                    await Task.Delay(3000);
                    if (Session == null) return;
                    string exit = EnvCheck.IPv6Exit(5000);
                    if (exit == null)
                    {
                        Log.Append("ipv6", "no leak");
                        return;
                    }
                    Log.Append("ipv6", "leak");
                    Detail = IPv6LeakNote;
                    // The line id must match the same pattern as LineId before it goes into an
                    // interruption report. Any other id is still logged and noted, but not
                    // reported.
                    if (line != null && System.Text.RegularExpressions.Regex.IsMatch(line, "^[a-z0-9][a-z0-9-]{0,40}$"))
                    {
                        Interruptions.Append(new Interruption
                        {
                            at = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds,
                            reason = "ipv6_leak",
                            line = line,
                            outcome = "renewed"
                        });
                        SendInterruptions();
                    }
                }
                catch
                {
                }
            }
            finally
            {
                Interlocked.Exchange(ref ipv6Checking, 0);
            }
        }

        private async Task<Dictionary<string, object>> ServiceStatus()
        {
            Dictionary<string, object> status = await Local(new { action = "status" });
            if (!B(status, "ok")) throw new ServerError(S(status, "error") ?? "service_status_failed", null);
            return status;
        }

        private async Task ShowConnectProgress(string line, DateTime began, CancellationTokenSource stop)
        {
            while (!stop.IsCancellationRequested)
            {
                string phase = PhaseText(ReadPhase());
                TimeSpan elapsed = DateTime.UtcNow - began;
                int seconds = (int)elapsed.TotalSeconds;
                if (phase != null)
                {
                    // The elapsed time is shown only from 5 seconds on. For example, 4.9 s shows
                    // just the phase, and 7.2 s adds "已用 7 秒".
                    Show("正在连接" + line, phase + ((seconds >= 5) ? ("（已用 " + seconds + " 秒）") : ""));
                }
                try
                {
                    // Cancellation ends the wait early. The loop condition then stops the loop, so
                    // the exception is swallowed on purpose.
                    await Task.Delay(500, stop.Token);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        private async Task<Dictionary<string, object>> LatestNewerRelease(System.Version current)
        {
            Dictionary<string, object> release = await LatestRelease();
            Version version;
            // A release is returned only if its version parses and is newer than the current one.
            // Anything else gives null.
            return release != null && Version.TryParse(S(release, "version"), out version) && UpdatePolicy.IsNewer(version, current) ? release : null;
        }

        private async Task<Dictionary<string, object>> LatestRelease()
        {
            // VersionAnswered is set only after the API replies. That lets callers tell "no reply"
            // apart from "reply without a usable release".
            VersionAnswered = false;
            try
            {
                Dictionary<string, object> answer = await Api(new { method = "version" }, false);
                VersionAnswered = true;
                object windowsValue;
                Dictionary<string, object> windows = answer.TryGetValue("windows", out windowsValue) ? windowsValue as Dictionary<string, object> : null;
                string url = S(windows, "url");
                Version version;
                // The Windows entry is accepted only with a parsable version and a download URL
                // under the fixed https prefix. The prefix match is ordinal and case-sensitive.
                if (windows == null || !Version.TryParse(S(windows, "version"), out version) || url == null || !url.StartsWith("https://downloads.example/", StringComparison.Ordinal))
                {
                    return null;
                }
                return windows;
            }
            catch
            {
                return null;
            }
        }

        private async Task Cancel()
        {
            // Only the first cancel during a connect goes through. Repeat clicks return at once.
            if (!Connecting || CancelRequested) return;
            CancelRequested = true;
            Show(null, "正在取消连接…");
            try
            {
                HelperResult result = await Task.Run<HelperResult>(new Func<HelperResult>(alm));
                Log.Append("cancel", result.OK ? "accepted" : "refused " + result.Error);
            }
            catch (Exception e)
            {
                Log.Append("cancel", "not delivered " + e.GetType().Name + " " + e.Message);
            }
        }
    }
}
