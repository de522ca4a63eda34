/*
 * Manages what follows a connection attempt: a delayed, cancellable reconnect, checking where the
 * tunnel exits, and the timezone, region, bypass and browser-language changes tied to that exit.
 * These changes are undone after disconnect, and proxy programs are listed or stopped. The retry
 * path shares retryGeneration, retryWait, Retry and retryOfflineSince with the rest of the class;
 * a newer generation makes an older pending retry stop at its next check. VerifyExit must pass its
 * IP check before any follow-up runs, and RestoreRegion rechecks Session because a new session may
 * begin while it runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Priredor
{
    public sealed partial class Connection
    {
        // Waits, then keeps waiting while busy or offline, then retries the connection once.
        private async Task RetryAfter(int generation, double wait, CancellationTokenSource cts)
        {
            // The token is read before any await, because the outer finally disposes cts.
            CancellationToken token = cts.Token;
            try
            {
                try
                {
                    // Cancellation ends the retry quietly; the outer finally still clears
                    // retryWait and disposes the source.
                    await Task.Delay(TimeSpan.FromSeconds(wait), token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                // Polls until a newer retry supersedes this one, a session appears, or neither
                // Busy nor StillOffline holds. The poll interval is 5 × ReconnectPace seconds with
                // a floor of 0.05: a pace of 0.2 gives 1 s, and a pace of 0 gives 0.05 s.
                while (generation == retryGeneration && Session == null
                       && (Busy || RenewalPolicy.StillOffline(Online(), ref retryOfflineSince, Clock())))
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.05, 5d * ReconnectPace)), token);
                    }
                    catch (TaskCanceledException)
                    {
                        return;
                    }
                }

                // An offline start still recorded after the loop, while not busy, means the
                // offline wait ended without the network returning, so the attempt goes ahead.
                if (retryOfflineSince.HasValue && generation == retryGeneration && Session == null && !Busy)
                    Log.Append("connect", "offline by Windows for >2 min: trying anyway");
                // A retry needs a stored token and a Retry record, and must still be current with
                // no session.
                if (generation != retryGeneration || Session != null || State == null
                    || string.IsNullOrEmpty(State.Token) || Retry == null)
                    return;

                Retry.Next = null;
                Show(null, null);
                // retryTry is reset in finally even if the connect throws; such an exception still
                // leaves this method.
                retryTry = true;
                try
                {
                    // A RetryConnect delegate, when set, replaces the normal Connect.
                    await (RetryConnect ?? new Func<Task>(Connect))();
                }
                finally
                {
                    retryTry = false;
                }

                // Retry is cleared only if no newer generation has replaced it during the attempt.
                if (generation == retryGeneration && Retry != null)
                {
                    Retry = null;
                    Show(null, null);
                }
            }
            finally
            {
                // Only clears retryWait if it still holds this source, so a newer retry's source
                // stays reachable.
                if (retryWait == cts) retryWait = null;
                try
                {
                    cts.Dispose();
                }
                catch
                {
                }
            }
        }

        // Confirms the tunnel exits where expected, then follows its timezone and region.
        internal async Task VerifyExit(Dictionary<string, object> settings)
        {
            string expected = S(settings, "expected_exit_ipv4");
            // A null country fails verification before any service call.
            string country = ServerLines.ExitCountry(settings, Lines, Prefs.Line);
            if (country == null) throw new VerificationError("unexpected_exit");

            ServerLine line = Lines.FirstOrDefault(IsCurrentLine);
            string lineZone = line != null ? line.Timezone : "";
            // ExitTimezone takes precedence over the current line's timezone; with neither, the
            // hint is empty.
            string zoneHint = !string.IsNullOrEmpty(ExitTimezone) ? ExitTimezone : lineZone;

            Dictionary<string, object> exit = await Api(new
            {
                op = "verify_exit",
                settings,
                country,
                timezone_known = ConnectSpeed.ZoneKnown(zoneHint)
            }, false);
            // A mismatched IP throws before ExitVerified is set, so none of the follow-up steps
            // run.
            if (S(exit, "ip") != expected) throw new VerificationError("exit_mismatch");

            string seen = S(exit, "country");
            // A differing country is only logged; it does not fail verification.
            if (!string.IsNullOrEmpty(seen) && seen != country)
                Log.Append("exit", "country " + seen + ", line " + country);

            ExitVerified = true;
            ConnectedExit = expected;
            // The client's own IPv6 probe, one at a time (CheckIPv6Leak reopens the gate), off the UI thread.
            if (Interlocked.Exchange(ref ipv6Checking, 1) == 0) _ = Task.Run(() => CheckIPv6Leak(Prefs.Line));
            try
            {
                // Errors while learning or saving line paths are ignored so they cannot fail a
                // verified exit.
                if (LinePaths.Learn(Prefs.Line, settings)) LinePaths.Save(LinePathsPath);
            }
            catch
            {
            }

            // Uses the hint when ConnectSpeed knows it, otherwise the timezone the service
            // reported.
            string zone = ConnectSpeed.ZoneKnown(zoneHint) ? zoneHint : S(exit, "timezone");
            var tasks = new List<Task>();

            if (!string.IsNullOrEmpty(zone) && !string.IsNullOrEmpty(Session) && FollowTimezone())
            {
                // Session and Log are copied into locals so each background task uses the values
                // from when it was queued.
                string session = Session;
                ClientLog log = Log;
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        Dictionary<string, object> result = vpn.Call(new { op = "set_timezone", session, zone }).Data;
                        // Failures are logged, not thrown, so Task.WhenAll below never faults from
                        // this task.
                        if (!B(result, "ok")) log.Append("timezone", "not set " + zone + " " + S(result, "error"));
                    }
                    catch (Exception e)
                    {
                        log.Append("timezone", "not set " + zone + " " + e.GetType().Name);
                    }
                }));
            }

            if (!string.IsNullOrEmpty(Session) && FollowRegion())
            {
                string cc = country;
                ClientLog log = Log;
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        RegionFollow.Apply(cc, null);
                    }
                    catch (Exception e)
                    {
                        log.Append("region", "not set " + cc + " " + e.GetType().Name);
                    }
                }));
            }

            // Chrome locale work runs here on the calling thread, unlike the queued region task.
            if (!string.IsNullOrEmpty(Session) && FollowRegion())
            {
                ChromeLocale = RegionFollow.LocaleFor(country);
                ApplyChromeLanguage();
            }

            // The bypass is applied for any session, whatever the follow settings say.
            if (!string.IsNullOrEmpty(Session))
            {
                ClientLog log = Log;
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        if (ClaudeBypass.Apply()) log.Append("bypass", "claude names added");
                    }
                    catch (Exception e)
                    {
                        log.Append("bypass", "not set " + e.GetType().Name);
                    }
                }));
            }

            // Timezone, region and bypass tasks run in parallel; each catches its own errors.
            await Task.WhenAll(tasks);
        }

        // Undoes region, bypass and browser language changes once disconnected.
        internal async Task RestoreRegion()
        {
            // Returns early when none of the three change sets is pending.
            if (!RegionFollow.Pending(null) && !ClaudeBypass.Pending() && !ChromeTweaks.LanguagePending())
                return;

            ClientLog log = Log;
            await Task.Run(() =>
            {
                try
                {
                    // Region restore runs even if a new session has started.
                    RegionFollow.Restore(null);
                }
                catch (Exception e)
                {
                    log.Append("region", "not restored " + e.GetType().Name);
                }

                // Session is checked again inside the task, so a reconnect made meanwhile keeps
                // its locale and bypass.
                if (Session == null)
                {
                    ChromeLocale = null;
                    ChromeLanguageApplied = false;
                }

                if (Session == null)
                {
                    try
                    {
                        ClaudeBypass.Restore();
                    }
                    catch (Exception e)
                    {
                        log.Append("bypass", "not restored " + e.GetType().Name);
                    }
                }

                try
                {
                    // The language is only restored while ChromeTweaks reports no running process.
                    if (ChromeTweaks.LanguagePending() && !ChromeTweaks.Running()) ChromeTweaks.RestoreLanguage();
                }
                catch (Exception e)
                {
                    log.Append("chrome", "language not restored " + e.GetType().Name);
                }
            });
        }

        internal async Task<string[]> OtherProxies()
        {
            // Gets names from ProxyCall, via the service or the local fallback.
            return await ProxyCall("proxies");
        }

        internal async Task<string[]> StopProxies()
        {
            string[] left = await ProxyCall("stop_proxies");
            // Names are joined with commas: {"a","b"} logs "stopped, left a,b", and an empty
            // result logs nothing after "left ".
            Log.Append("proxies", "stopped, left " + string.Join(",", left));
            return left;
        }

        // Asks the service first; falls back to handling the proxy programs locally.
        private async Task<string[]> ProxyCall(string op)
        {
            // A thrown call, a reply without ok, or a malformed proxies value all fall through to
            // local handling.
            try
            {
                HelperResult result = await Task.Run(() => vpn.Call(new { op }));
                Dictionary<string, object> data = result.Data;
                object proxies;
                // Strings are IEnumerable too, so they are excluded; only string elements are
                // kept, turning ["x", 3] into ["x"].
                if (B(data, "ok") && data.TryGetValue("proxies", out proxies) && proxies is IEnumerable && !(proxies is string))
                    return ((IEnumerable)proxies).OfType<string>().ToArray();
            }
            catch
            {
            }

            // The path of the executable next to the application is passed to ProxyApps.
            string own = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sing-box.exe");
            // Any op other than "stop_proxies" lists running programs instead of stopping them.
            return await Task.Run(() => op == "stop_proxies" ? ProxyApps.Stop(own) : ProxyApps.RunningNames(own));
        }

        private async Task<ProxyResult> ProxyRequest(object request)
        {
            // A rejected call returns a result with ok false; a thrown one returns null, so
            // callers must handle both.
            try
            {
                HelperResult result = await Task.Run(() => vpn.Call(request));
                if (!result.OK)
                {
                    var rejected = new ProxyResult();
                    rejected.ok = false;
                    rejected.error = result.Error ?? "request_rejected";
                    return rejected;
                }

                var serializer = new JavaScriptSerializer();
                // The serializer maps the reply dictionary onto ProxyResult, with its length and
                // depth limits set first.
                serializer.MaxJsonLength = 65536;
                serializer.RecursionLimit = 16;
                return serializer.ConvertToType<ProxyResult>(result.Data);
            }
            catch (Exception e)
            {
                Log.Append("proxies", "service " + e.GetType().Name);
                return null;
            }
        }
    }
}
