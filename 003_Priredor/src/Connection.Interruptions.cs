/*
 * Sends queued interruption records to the server, switches lines with a rollback to the previous
 * line on failure, waits with cancellable or polling delays, and releases or keeps local
 * protection. PushInterruptions retries with older payload formats when the server refuses the
 * newer one. LineArrived reconnects through ReconnectOnce and restores Prefs.Line if the new line
 * fails. Breathe shares the nap field with other code that can cancel the wait. Release and
 * HoldProtection both act only while Session is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class Connection
    {
        /// <summary>
        /// Tries payload format 2 first, then format 1 only when the batch holds a probe, then
        /// format 0. Drop runs after any accepted send, or when format 0 is also refused with a
        /// resendable error. Otherwise only the final log line runs.
        /// </summary>
        async Task PushInterruptions()
        {
            if (State == null || string.IsNullOrEmpty(State.Token)) return;
            List<Interruption> sent = Interruptions.Batch();
            if (sent.Count == 0) return;
            interruptionsSentAt = DateTime.UtcNow;
            string token = State.Token;
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetEntryAssembly();
            string version = asm != null ? asm.GetName().Version.ToString() : "0.0";
            // Copies the queue and log now so every later step uses these same objects across the
            // awaits.
            InterruptionQueue queue = Interruptions;
            ClientLog log = Log;
            Func<int, Task> push = async modern =>
            {
                string logged = null;
                string[] rows = Interruption.Rows(sent, logged, State != null ? State.DeviceID : null);
                // The timestamp is whole seconds scaled to milliseconds, so 12 seconds becomes
                // 12000 and the last three digits are always zero.
                await Api(new Dictionary<string, object> { { "action", "selection" }, { "token", token }, { "device_id", (State != null ? State.DeviceID : null) }, { "version", version }, { "reported_at", DateTimeOffset.UtcNow.ToUnixTimeSeconds() * 1000 }, { "rows", rows }, { "modern", modern } }, false);
            };
            try
            {
                await push(2);
                queue.Drop(sent);
            }
            catch (Exception ex)
            {
                ServerError rejected = ex as ServerError;
                // A non-ServerError failure gives null here, so it skips both retries and falls
                // through to the final log line.
                if (rejected != null && Interruption.ResendLegacy(rejected.Name) && Interruption.HasProbe(sent))
                    try
                    {
                        await push(1);
                        queue.Drop(sent);
                        log.Append("break", "sent without the 1.1.0 fields (older server)");
                        return;
                    }
                    catch (Exception ex2)
                    {
                        // The format 1 error replaces the first one, so the format 0 check and the
                        // final log line report the latest failure.
                        ex = ex2;
                        rejected = ex as ServerError;
                    }
                if (rejected != null && Interruption.ResendLegacy(rejected.Name))
                    try
                    {
                        await push(0);
                        queue.Drop(sent);
                        log.Append("break", "sent without the 1.0.4 fields (older server)");
                        return;
                    }
                    catch (Exception ex3)
                    {
                        ex = ex3;
                        rejected = ex as ServerError;
                        // Drops the batch because even the oldest format was refused with a
                        // resend-style error, and it cannot be sent in any format.
                        if (rejected != null && Interruption.ResendLegacy(rejected.Name))
                        {
                            queue.Drop(sent);
                            log.Append("break", "dropped " + sent.Count + ": the server refuses them (" + rejected.Name + ")");
                            return;
                        }
                    }
                log.Append("break", "not sent " + (rejected != null ? rejected.Name + (string.IsNullOrEmpty(rejected.Detail) ? "" : " detail=" + rejected.Detail) : ex.GetType().Name));
            }
        }
        /// <summary>
        /// Returns true when no switch is needed or the switch is skipped, and also when the switch
        /// fails but the return to the previous line succeeds. Returns false only when that return
        /// reconnect also fails. A skip is logged only if the key differs from the current line.
        /// </summary>
        public async Task<bool> LineArrived(string key)
        {
            if (key == Prefs.Line || !LineSwitchable || State == null || string.IsNullOrEmpty(State.Token) || !Lines.Any(l => l.Id == key && l.Available && !l.Full)) { if (key != Prefs.Line) Log.Append("line", "switch skipped: " + Prefs.Line + " -> " + key + " (switchable=" + LineSwitchable + ")"); return true; }
            string before = Prefs.Line;
            Busy = true;
            FullPeer = null;
            Flap.Reset();
            Exception failure;
            try
            {
                Log.Append("line", "switch " + before + " -> " + key);
                Prefs.Line = key;
                // A failed save is ignored, and the in-memory line still changes for the
                // reconnect.
                try { Prefs.Save(); }
                catch { }
                ReconnectReason = "line_switch";
                ChromeLanguageApplied = false;
                Stopwatch timer = Stopwatch.StartNew();
                failure = await ReconnectOnce(1, true);
                if (failure == null)
                {
                    object exit = null, transport = null;
                    if (SessionSettings != null) SessionSettings.TryGetValue("expected_exit_ipv4", out exit);
                    if (HealthyLocal != null) HealthyLocal.TryGetValue("transport", out transport);
                    // Falls back to "?" and "wireguard" when the settings do not carry these
                    // values.
                    Log.Append("line", "switched " + before + " -> " + key + " in " + timer.ElapsedMilliseconds + "ms exit=" + (exit as string ?? "?") + " transport=" + (transport as string ?? "wireguard"));
                }
                else
                {
                    string why = failure is ServerError ? ((ServerError)failure).Name : failure.GetType().Name;
                    Log.Append("line", "switch to " + key + " failed: " + why + "; back to " + before);
                    Prefs.Line = before;
                    try { Prefs.Save(); }
                    catch { }
                    ReconnectReason = "line_switch_back";
                    failure = await ReconnectOnce(1, true);
                    ServerLine other = Lines.FirstOrDefault(l => l.Id == key);
                    if (failure == null) Detail = Stable.LineSwitchBack(LineTitle(key), LineTitle(before), why, other);
                    // Suggests a roomier line only after a successful return and only for the
                    // line_full error.
                    if (failure == null && why == "line_full")
                    {
                        ServerLine roomier = LineFull.Roomiest(other, Lines, before);
                        FullPeer = roomier != null ? roomier.Id : null;
                    }
                }
            }
            finally { Busy = false; Show(null); }
            if (failure == null) { ReconnectReason = ""; return true; }
            // Set again before Fault because the rollback path changed it to line_switch_back.
            ReconnectReason = "line_switch";
            Fault(failure);
            return false;
        }

        /// <summary>
        /// The wait is scaled by ReconnectPace, so 5 seconds at a pace of 2 waits 10 seconds.
        /// Cancelling nap ends it early without an exception.
        /// </summary>
        async Task Breathe(double seconds)
        {
            CancellationTokenSource source = new CancellationTokenSource();
            nap = source;
            try { await Task.Delay(TimeSpan.FromSeconds(seconds * ReconnectPace), source.Token); }
            catch (TaskCanceledException) { }
            finally { if (ReferenceEquals(nap, source)) nap = null; source.Dispose(); }
        }

        async Task<bool> WaitForOnline(double seconds)
        {
            DateTime stop = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                // Checks before the deadline, so a wait of zero seconds still tests Online once.
                // After that it polls every 250 ms.
                if (Online()) return true;
                if (DateTime.UtcNow >= stop) return false;
                await Task.Delay(250);
            }
        }

        /// <summary>
        /// Returns true at once when there is no session. Otherwise the release counts only if the
        /// local reply is ok, Session is null afterwards, and protection_active is false. Any other
        /// outcome goes to the catch and returns false.
        /// </summary>
        public async Task<bool> Release(string reason)
        {
            if (Session == null) return true;
            try
            {
                Dictionary<string, object> reply = await Local(new { action = "disconnect", session = Session });
                if (State != null && !string.IsNullOrEmpty(State.Token))
                {
                    string token = State.Token;
                    string device = State.DeviceID;
                    // The server disconnect runs in the background and its errors are ignored, so
                    // it never blocks or fails the local release.
                    pendingDisconnect = Task.Run(async () =>
                    {
                        try { await Api(new { action = "disconnect", token, device }, false); }
                        catch { }
                    });
                }
                if (!B(reply, "ok") || Session != null || B(reply, "protection_active")) throw new VerificationError("release_unconfirmed");
                ExitVerified = false;
                ConnectedAt = null;
                FallbackReason = null;
                Log.Append("release", reason + " protection released");
                await RestoreRegion();
                return true;
            }
            catch (Exception error)
            {
                Log.Append("release", reason + " failed " + error.GetType().Name + " " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns false unless the error is a session-ended ServerError and a session is still
        /// active. Then it keeps protection up and shows the hold message until the user
        /// disconnects.
        /// </summary>
        async Task<bool> HoldProtection(Exception failure)
        {
            string name = failure is ServerError ? ((ServerError)failure).Name : null;
            if (!RenewalPolicy.SessionEnded(name) || Session == null) return false;
            await Task.Yield();
            ExitVerified = false;
            LastError = name;
            Log.Append("release", name + " protection kept until the customer disconnects");
            ShowError(name);
            Show("线路断开 · 已断网保护", RenewalPolicy.ProtectionHold(name));
            return true;
        }
    }
}
