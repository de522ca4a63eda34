/*
 * Moves the connection to another line with rollback, and handles the waits and release steps
 * around reconnecting. SwitchLine saves the new line in Prefs and reconnects once; on failure it
 * restores the previous line and reconnects again, keeping Busy set until the finally block clears
 * it and calls Show. Backoff publishes its cancellation source in the shared nap field so the wait
 * can be cut short through that field, and WaitOnline polls Online every 250 ms until a deadline.
 * ReleaseProtection disconnects the local session, starts the server disconnect in the background
 * and checks the reply. RestoreOrRetry calls it only for final server errors, after the AI apps
 * have closed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Priredor
{
    public sealed partial class Connection
    {
        /// <summary>
        /// Returns true on success and also when the switch is skipped; it returns false only when
        /// the rollback reconnect also failed, after Fault has been called.
        /// </summary>
        internal async Task<bool> SwitchLine(string key)
        {
            // Skips when the key is already current, switching is disabled, there is no token, or
            // no listed line with that id is available and not full.
            if (key == Prefs.Line || !LineSwitchable || State == null || string.IsNullOrEmpty(State.Token) ||
                !Lines.Any(l => l.Id == key && l.Available && !l.Full))
            {
                if (key != Prefs.Line) Log.Append("line", "switch skipped: " + Prefs.Line + " -> " + key + " (switchable=" + LineSwitchable + ")");
                return true;
            }

            var from = Prefs.Line;
            Busy = true;
            FullPeer = null;
            Flap.Reset();
            Exception failure = null;
            try
            {
                Log.Append("line", "switch " + from + " -> " + key);
                Prefs.Line = key;
                // Save errors are swallowed so a failed preference write cannot stop the
                // reconnect.
                try { Prefs.Save(); } catch { }
                ReconnectReason = "line_switch";
                ChromeLanguageApplied = false;

                var watch = Stopwatch.StartNew();
                failure = await ReconnectOnce(1, true);
                if (failure == null)
                {
                    object exit = null, transport = null;
                    if (SessionSettings != null) SessionSettings.TryGetValue("expected_exit_ipv4", out exit);
                    if (HealthyLocal != null) HealthyLocal.TryGetValue("transport", out transport);
                    Log.Append("line", "switched " + from + " -> " + key +
                        " in " + watch.ElapsedMilliseconds + "ms exit=" + (exit as string ?? "?") +
                        " transport=" + (transport as string ?? "wireguard"));
                }
                else
                {
                    // why is the server error name when there is one, such as "line_full", and
                    // otherwise the exception type name; it feeds the log, the detail text and the
                    // full-line check below.
                    var why = failure is ServerError se ? se.Name : failure.GetType().Name;
                    Log.Append("line", "switch to " + key + " failed: " + why + "; back to " + from);
                    // The previous line is restored before reconnecting so the second
                    // ReconnectOnce targets it; failure is then overwritten with the rollback
                    // result.
                    Prefs.Line = from;
                    try { Prefs.Save(); } catch { }
                    ReconnectReason = "line_switch_back";
                    failure = await ReconnectOnce(1, true);
                    var target = Lines.FirstOrDefault(l => l.Id == key);
                    if (failure == null) Detail = Stable.LineSwitchBack(LineTitle(key), LineTitle(from), why, target);
                    if (failure == null && why == "line_full")
                    {
                        // Roomiest is given the full target, the line list and the original line;
                        // the id of the line it returns, or null, is stored in FullPeer.
                        var room = LineFull.Roomiest(target, Lines, from);
                        FullPeer = room != null ? room.Id : null;
                    }
                }
            }
            finally
            {
                Busy = false;
                Show();
            }
            // ReconnectReason stays "line_switch" only when the rollback reconnect also failed.
            if (failure == null) { ReconnectReason = ""; return true; }
            ReconnectReason = "line_switch";
            Fault(failure); return false;
        }

        async Task Backoff(double seconds)
        {
            var nap = new System.Threading.CancellationTokenSource();
            this.nap = nap;
            // The delay is scaled by ReconnectPace, so 4 seconds at a pace of 0.5 waits 2 seconds;
            // a cancelled wait ends without an error.
            try { await Task.Delay(TimeSpan.FromSeconds(seconds * ReconnectPace), nap.Token); }
            catch (TaskCanceledException) { }
            finally
            {
                // Clears nap only if it still points to this call's source, so a newer Backoff
                // started meanwhile keeps its own.
                if (ReferenceEquals(this.nap, nap)) this.nap = null;
                nap.Dispose();
            }
        }

        async Task<bool> WaitOnline(double seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // Returns true at once if already online; a value of zero or less for seconds returns
            // false at the first offline check.
            while (!Online())
            {
                if (DateTime.UtcNow >= deadline) return false;
                await Task.Delay(250);
            }
            return true;
        }

        // local half first; then ask the server too
        internal async Task<bool> ReleaseProtection(string reason)
        {
            if (Session == null) return true;
            try
            {
                var r = await Local(new { op = "disconnect", session_id = Session });
                if (State != null && !string.IsNullOrEmpty(State.Token))
                {
                    var token = State.Token;
                    var device = State.DeviceID;
                    // The server disconnect runs in the background with the token and device
                    // captured beforehand, so later changes to State do not affect it; its errors
                    // are ignored, and the task is kept in pendingDisconnect.
                    pendingDisconnect = Task.Run(async () =>
                    {
                        try { await Api(new { action = "disconnect", token = token, device_id = device }, false); }
                        catch { }
                    });
                }
                // The release counts only when the local reply is ok, Session is null and
                // protection is not still active; otherwise the catch logs the failure and returns
                // false.
                if (!B(r, "ok") || Session != null || B(r, "protection_active")) throw new VerificationError("release_unconfirmed");
                ExitVerified = false; ConnectedAt = null; FallbackReason = null;
                Log.Append("release", reason + " protection released");
                await RestoreRegion();
                return true;
            }
            catch (Exception e)
            {
                Log.Append("release", reason + " failed " + e.GetType().Name + " " + e.Message);
                return false;
            }
        }

        // on a final error, close AI apps first, then release protection so the network returns; otherwise stay blocked
        async Task<bool> RestoreOrRetry(Exception failure)
        {
            var se = failure as ServerError;
            var reason = se != null ? se.Name : null;
            // Release happens only for final errors and only when CloseAIAppsSilently reports
            // true; a final error with apps still open is only logged, and the network stays
            // blocked.
            if (reason != null && RenewalPolicy.FinalErrors.Contains(reason) && await CloseAIAppsSilently("连接要断开（" + reason + "）"))
            {
                if (await ReleaseProtection(reason))
                {
                    LastError = reason;
                    Log.Append("fault", reason + " (network restored)");
                    ShowError(reason);
                    Show("已断开 · 网络已恢复");
                    // The guard note is added to Detail once, then cleared so it is not repeated.
                    if (ClaudeGuardNote.Length > 0) { Detail = Detail + "\n" + ClaudeGuardNote; ClaudeGuardNote = ""; Show(); }
                    return true;
                }
            }
            else if (reason != null && RenewalPolicy.FinalErrors.Contains(reason))
            {
                Log.Append("release", reason + " kept: AI apps still open");
            }
            return false;
        }
    }
}
