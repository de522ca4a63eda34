/*
 * Reconnect runs a retry loop that restores a lost session, recording the break's start, each
 * attempt, each failure and the final outcome through Breaks, then closing the record in
 * FinishBreak. Each pass first waits out sleep or a confirmed offline period. It then tries
 * RenewInPlace, keeps the existing tunnel if Stable says it still carries traffic, and only
 * otherwise runs a full ReconnectOnce. Failures are classified and logged, then passed to
 * RenewalPolicy, which decides whether to stop and release, wait for the network, or back off with
 * jitter.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class Connection
    {
        public async Task<bool> Reconnect()
        {
            // Returns false with no side effects when another operation or reconnect is running,
            // or when there is no session or token to reconnect with.
            if (Busy || Reconnecting || Session == null || State == null || string.IsNullOrEmpty(State.Token)) return false;
            Reconnecting = true;
            DisconnectRequested = false;
            var woke = false;
            var why = string.IsNullOrEmpty(ReconnectReason) ? "unknown" : ReconnectReason;
            var breakBegan = DateTime.UtcNow;
            // Counts as a return from sleep only for the "wake" reason with no break already open
            // and sleep strictly before both wake and this break; the break is then backdated to
            // SleptAt instead of using Stable.BreakStart.
            var fromSleep = why == "wake" && Breaks.Open == null && SleptAt.HasValue && WokeAt.HasValue
                && WokeAt.Value > SleptAt.Value && SleptAt.Value < breakBegan;
            Breaks.Begin(why, HealthyLocal ?? LatestLocal, Prefs.Line,
                fromSleep ? SleptAt.Value : Stable.BreakStart(why, LatestLocal, HealthyLocal, breakBegan));
            var outcome = "user";
            // Sleep and wake are replayed into the break record only when the machine is not
            // currently marked asleep.
            if (fromSleep && !Asleep)
            {
                Breaks.Sleep(SleptAt.Value);
                Breaks.Wake(WokeAt.Value);
            }
            // For a renew_status break, the probe note from the latest local status is recorded,
            // with a failure added first when Stable maps the note to a code.
            if (why == "renew_status")
            {
                var note = S(LatestLocal, "probe_note");
                var probeFail = Stable.ProbeFail(note);
                if (probeFail.Length > 0) Breaks.Fail(probeFail, "probe");
                Breaks.Probe(note);
            }

            try
            {
                // attempt only advances after a kept tunnel or a backoff, so passes spent asleep,
                // offline, busy or waiting for the network reuse the same attempt number.
                for (var attempt = 1; Session != null && !DisconnectRequested; )
                {
                    // The wake notification can arrive before the adapter has routes again.
                    if (Asleep) { await Nap(30); continue; }
                    var online = Online();
                    // StillOffline updates offlineSince through ref; once it returns false while
                    // Windows still reports offline, the attempt goes ahead anyway and is logged.
                    if (RenewalPolicy.StillOffline(online, ref offlineSince, DateTime.UtcNow))
                    {
                        ExitDownSince = null; ExitNextCheck = null;
                        ShowWaitingForNetwork();
                        await Nap(30); continue;
                    }
                    if (!online) Log.Append("reconnect", "offline by Windows for >2 min: trying anyway");
                    if (Busy) { await Nap(1); continue; }
                    if (QuietReconnect && !Stable.QuietReconnectHolds(attempt)) QuietReconnect = false;
                    WaitingForNetwork = false;
                    Busy = true;
                    var renewed = false;
                    var tunnelKept = false;
                    Breaks.Attempt();
                    // forceFreshConnect is consumed here, so it applies to one pass only; when
                    // set, both renewal and tunnel keeping are skipped.
                    var freshOnly = forceFreshConnect;
                    forceFreshConnect = false;
                    Exception last;
                    try
                    {
                        renewed = !freshOnly && await RenewInPlace();
                        tunnelKept = !renewed && !freshOnly && Stable.TunnelStillCarries(LatestLocal, ExitVerified, inPlaceFailure, DateTime.UtcNow);
                        last = renewed || tunnelKept ? null : await ReconnectOnce(attempt, false);
                    }
                    finally
                    {
                        // Clearing Busy in finally keeps a throwing renewal or connect from
                        // leaving the connection marked busy.
                        Busy = false; Show(null, null);
                    }

                    if (tunnelKept)
                    {
                        Breaks.Fail(inPlaceFailure, "renew");
                        // The wait before renewing again depends on the attempt number and on how
                        // much of the lease remains.
                        var stillIn = Stable.TunnelKeepDelay(attempt, RenewalPolicy.LeaseRemaining(LatestLocal, DateTime.UtcNow));
                        Log.Append("reconnect", "attempt=" + attempt + " step=renew code=" + inPlaceFailure
                            + " tunnel still carries: renewing again in " + (int)stillIn + " s");
                        await Nap(stillIn);
                        attempt++;
                        continue;
                    }
                    if (last == null)
                    {
                        woke = true;
                        offlineSince = null;
                        var renewal = renewed ? "renewed" : "reconnected";
                        outcome = renewal;
                        if (!renewed && why == "renew_status") Flap.Reconnected(DateTime.UtcNow);
                        break;
                    }

                    LastError = last is ServerError se ? se.Name : last.GetType().Name + " " + last.Message;
                    var step = LastReconnectStep;
                    // Failures in the connect and settings steps are passed to FailureCode as
                    // expected.
                    var expected = step == "connect" || step == "settings";
                    var code = Stable.FailureCode(last, expected);
                    Breaks.Fail(code, step);
                    Log.Append("reconnect", "attempt=" + attempt + " step=" + (step.Length == 0 ? "-" : step) + " code=" + code
                        + (code == LastError ? "" : " " + LastError));
                    // ExitDownSince keeps the first time a dedicated line's gateway was
                    // unavailable across attempts; any other error resets it.
                    if (LastError == "gateway_unavailable" && ServerLines.IsDedicated(Prefs.Line))
                    { if (ExitDownSince == null) ExitDownSince = DateTime.UtcNow; ExitLastCheck = DateTime.UtcNow; }
                    else ExitDownSince = null;
                    try { await Status(); } catch { }
                    // The network counts as usable when Windows reports online, or when
                    // offlineSince is set but not yet long enough to believe.
                    var choice = RenewalPolicy.AfterFailure(LastError, Session != null, Online() || (offlineSince != null && !RenewalPolicy.BelieveOffline(offlineSince.Value, DateTime.UtcNow)));
                    if (choice == ReconnectStep.Stop)
                    {
                        outcome = "released";
                        Busy = true; try { if (!await EndForAccount(last)) Fault(last); } finally { Busy = false; }
                        break;
                    }
                    // back to the loop check: the operator may have asked to disconnect, or the network is gone
                    if (DisconnectRequested || choice == ReconnectStep.WaitForNetwork) continue;
                    // The jitter factor lies between 0.5 and 1.5, so a 10 s base delay becomes a
                    // wait between 5 s and 15 s.
                    var delay = RenewalPolicy.RetryDelay(attempt, LastError) * (0.5 + jitter.NextDouble());
                    if (RenewalPolicy.SessionWaits(LastError)) Show(null, "线路满员，有空位自动连上");
                    // tick while backing off so the operator sees it is still working
                    ExitNextCheck = ExitDownSince == null ? (DateTime?)null : DateTime.UtcNow.AddSeconds(delay);
                    await Nap(delay);
                    attempt++;
                }
            }
            finally
            {
                Reconnecting = false; QuietReconnect = false; nap = null; ExitDownSince = null; ExitNextCheck = null;
                FinishBreak(outcome);
            }
            // A disconnect requested during the loop is honoured here through Toggle once nothing
            // is busy, and the method then reports false.
            if (DisconnectRequested && Session != null && !Busy) { DisconnectRequested = false; await Toggle(); return false; }
            DisconnectRequested = false; // avoid a stale flag causing a surprise disconnect later
            Show(null, null);
            return woke;
        }
    }
}
