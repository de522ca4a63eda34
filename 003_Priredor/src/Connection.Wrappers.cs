/*
 * Thin wrappers on Connection that send one-action requests to the vpn helper or the bridge, read
 * saved device state and the usable apps, and run a few async jobs: a delayed IPv6 leak check, a
 * connect-progress ticker, a newer-release lookup and a cancel request. Most helper requests are
 * synchronous vpn.Call invocations with an anonymous object naming the action. The leak check and
 * the progress loop read shared state such as Session, and the leak check clears ipv6Checking when
 * it ends.
 */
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
            // Gives null when no file exists at the stored path for that email, the same result
            // NoDeviceState returns.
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
        // The service's read-only diagnosis: its blocked-file record and the last adapter failure.
        private HelperResult ReadHelperLog()
        {
            return vpn.Call(new { action = "diagnose" });
        }
        // The service's own self-check.
        private HelperResult RunHelperSelfTest()
        {
            return vpn.Call(new { action = "selfcheck" });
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
        private static readonly System.Text.RegularExpressions.Regex TransportKind = new System.Text.RegularExpressions.Regex("^hy2_(trouble|demoted|back|retry_failed)$");
        private static readonly System.Text.RegularExpressions.Regex TransportWhy = new System.Text.RegularExpressions.Regex("^[a-z_]{1,20}$");
        /// <summary>
        /// Line ids start with a lowercase letter or digit, followed by up to 40 more letters,
        /// digits or hyphens, so 1 to 41 characters long.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LineId = new System.Text.RegularExpressions.Regex("^[a-z0-9][a-z0-9-]{0,40}$");



        private async Task CheckIPv6Leak(string line)
        {
            try
            {
                try
                {
                    // Waits 3 seconds before probing, then gives up if Session has become null in
                    // the meantime.
                    await Task.Delay(3000);
                    if (Session == null) return;
                    // A null exit counts as no IPv6 exit found and is logged as no leak.
                    string exit = EnvCheck.IPv6Exit(5000);
                    if (exit == null)
                    {
                        Log.Append("ipv6", "no leak");
                        return;
                    }
                    Log.Append("ipv6", "leak");
                    Detail = IPv6LeakNote;
                    // An interruption is recorded only when the line id matches the same pattern
                    // as LineId; otherwise the leak is only logged and noted in Detail.
                    if (line != null && System.Text.RegularExpressions.Regex.IsMatch(line, "^[a-z0-9][a-z0-9-]{0,40}$"))
                    {
                        // The at field holds whole Unix seconds since the 1970 UTC epoch.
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
                // Clearing the flag in finally means a later check can start even when the probe
                // threw, since the inner catch swallows every error.
                Interlocked.Exchange(ref ipv6Checking, 0);
            }
        }

        private async Task<Dictionary<string, object>> ServiceStatus()
        {
            Dictionary<string, object> status = await Local(new { action = "status" });
            // A reply without a true ok raises ServerError carrying the service's error text, or
            // service_status_failed when that is missing.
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
                    // Ticks with no readable phase show nothing; after 5 seconds the elapsed time
                    // is added, so 7 seconds appends 已用 7 秒.
                    Show("正在连接" + line, phase + ((seconds >= 5) ? ("（已用 " + seconds + " 秒）") : ""));
                }
                try
                {
                    // Cancellation during the 500 ms wait is caught, letting the loop end through
                    // its own condition.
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
            // The release is returned only if its version parses and UpdatePolicy.IsNewer finds it
            // newer than current; otherwise null.
            return release != null && Version.TryParse(S(release, "version"), out version) && UpdatePolicy.IsNewer(version, current) ? release : null;
        }


        internal async Task Cancel()
        {
            // Does nothing unless a connect is in progress, and a second cancel is ignored while
            // CancelRequested stays set.
            if (!Connecting || CancelRequested) return;
            CancelRequested = true;
            Show(null, "正在取消连接…");
            try
            {
                // The blocking helper call runs on the thread pool so the caller is not held up.
                HelperResult result = await Task.Run<HelperResult>(() => vpn.Call(new { action = "cancel" }));
                Log.Append("cancel", result.OK ? "accepted" : "refused " + result.Error);
            }
            catch (Exception e)
            {
                // Delivery failures are only logged, not rethrown, and CancelRequested stays true.
                Log.Append("cancel", "not delivered " + e.GetType().Name + " " + e.Message);
            }
        }
    }
}
