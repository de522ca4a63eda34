/*
 * Restores a lost session through a retry loop. Each pass tries an in-place renewal first, then
 * checks whether the existing tunnel still carries traffic, and only then does a fresh connect;
 * between passes it waits. The Busy, Reconnecting and DisconnectRequested flags keep reconnects
 * and other actions from overlapping, and Busy is held only for the attempt itself. Every exit
 * clears the reconnect state and closes the recorded break with an end label.
 */
using System;
using System.ServiceProcess;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Priredor {
	public sealed partial class Connection {
		private async Task<bool> Reconnect() {
			// Nothing is done when another action holds Busy, a reconnect is already running, or
			// there is no session or token.
			if (Busy || Reconnecting || Session == null) return false;
			if (State == null || string.IsNullOrEmpty(State.Token)) return false;
			Reconnecting = true;
			ConnectHeld = false;
			ReconnectingSince = DateTime.UtcNow;
			DisconnectRequested = false;
			bool established = false;
			var pace = new SameErrorPace();
			string reason = string.IsNullOrEmpty(ReconnectReason) ? "unknown" : ReconnectReason;
			DateTime breakSlept = DateTime.UtcNow;
			// True only on a wake with no open break and a finished sleep that began before now.
			// The break then starts at SleptAt and records that sleep inside it.
			bool modelPauseFilled = reason == "wake"
				&& Breaks.Open == null
				&& SleptAt.HasValue && WokeAt.HasValue && WokeAt.Value > SleptAt.Value
				&& SleptAt.Value < breakSlept;
			Breaks.Begin(reason, HealthyLocal ?? LatestLocal, Prefs.Line,
				modelPauseFilled ? SleptAt.Value : Stable.BreakStart(reason, LatestLocal, HealthyLocal, breakSlept));
			// Stays "user" unless the loop sets renewed, reconnected or held, so leaving through
			// disconnect or session loss ends the break as "user".
			string breakEnd = "user";
			if (modelPauseFilled && !Asleep) { Breaks.Sleep(SleptAt.Value); Breaks.Wake(WokeAt.Value); }
			if (reason == "renew_status") {
				string probed = S(LatestLocal, "probe_note");
				string fail = Stable.ProbeFail(probed);
				if (fail.Length > 0) Breaks.Fail(fail, "probe");
				Breaks.Probe(probed);
			}
			try {
				int attempt = 1;
				while (Session != null && !DisconnectRequested) {
					if (Asleep) {
						// 睡眠时绝不递增计数器
						await Nap(30);
						continue;
					}
					bool online = Online();
					// StillOffline updates offlineSince by reference. While it holds, the attempt
					// count does not grow. Once it stops holding, the pass continues even if
					// Windows still reports offline.
					if (RenewalPolicy.StillOffline(online, ref offlineSince, DateTime.UtcNow)) {
						ExitDownSince = null;
						ExitNextCheck = null;
						ShowWaitingForNetwork();
						await Nap(30);
						continue;
					}
					if (!online) Log.Append("reconnect", "offline by Windows for >2 min: trying anyway");
					// 如果当前有状态查询/线路切换，先等短暂的 in-flight 动作结束，再取 Busy。
					if (Busy) { await Nap(1); continue; }
					if (QuietReconnect && !Stable.QuietReconnectHolds(attempt)) QuietReconnect = false;
					WaitingForNetwork = false;
					Busy = true;
					bool detail = false, carrying = false;
					Breaks.Attempt();
					Exception error;
					// A forced fresh connect is consumed by a single pass, which skips renewal and
					// tunnel checks.
					bool force = forceFreshConnect;
					forceFreshConnect = false;
					try {
						// Any later step runs only if the one before it fails. If the lease hold
						// runs, the tunnel check repeats on the kept state. error stays null when
						// renewal succeeds or the tunnel carries.
						detail = !force && await RenewInPlace();
						carrying = !detail && !force && Stable.TunnelStillCarries(LatestLocal, ExitVerified, inPlaceFailure, DateTime.UtcNow);
						if (!detail && !force && !carrying
							&& Stable.LeaseHoldDue(LatestLocal, ExitVerified, inPlaceFailure, LeaseHeldSince, DateTime.UtcNow)) {
							var kept = await HoldLeaseIfDue(LatestLocal, "reconnect", inPlaceFailure);
							carrying = Stable.TunnelStillCarries(kept, ExitVerified, inPlaceFailure, DateTime.UtcNow);
						}
						error = detail || carrying ? null : await ReconnectOnce(attempt, false);
					} finally {
						// 任何出口都落下忙碌旗
						Busy = false;
						Show(null, null);
					}
					// A carrying tunnel is logged as a renewal failure but is not torn down. The
					// wait grows with attempt and remaining lease.
					if (carrying) {
						Breaks.Fail(inPlaceFailure, "renew");
						double badDelay = Stable.TunnelKeepDelay(attempt, RenewalPolicy.LeaseRemaining(LatestLocal, DateTime.UtcNow));
						Log.Append("reconnect", "attempt=" + attempt + " step=renew code=" + inPlaceFailure
							+ " tunnel still carries: renewing again in " + (int)badDelay + " s");
						await Nap(badDelay);
						attempt++;
						continue;
					}
					if (error == null) {
						established = true;
						offlineSince = null;
						string end = detail ? "renewed" : "reconnected";
						breakEnd = end;
						if (!detail && reason == "renew_status") Flap.Reconnected(DateTime.UtcNow);
						break;
					}
					LastError = error is ServerError se ? se.Name : error.GetType().Name + " " + error.Message;
					bool inPlace = LastReconnectStep == "connect" || LastReconnectStep == "settings";
					var failedCode = Stable.FailureCode(error, inPlace);
					Breaks.Fail(failedCode, LastReconnectStep);
					Log.Append("reconnect", "attempt=" + attempt + " step=" + (LastReconnectStep.Length == 0 ? "-" : LastReconnectStep)
						+ " code=" + failedCode + (failedCode == LastError ? "" : " " + LastError));
					// ExitDownSince keeps the first failure time across passes. Any other error
					// resets it.
					if (LastError == "gateway_unavailable" && ServerLines.IsDedicated(Prefs.Line)) {
						if (!ExitDownSince.HasValue) ExitDownSince = DateTime.UtcNow;
						ExitLastCheck = DateTime.UtcNow;
					} else ExitDownSince = null;
					// A failed status refresh must not end the loop.
					try { await Status(); } catch { }
					var decided = RenewalPolicy.AfterFailure(LastError, Session != null,
						Online() || (offlineSince.HasValue && !RenewalPolicy.BelieveOffline(offlineSince.Value, DateTime.UtcNow)));
					if (LastError == "exit_change_pending") {
						breakEnd = "held";
						Show("出口要变 · 已断网保护", RenewalPolicy.ExitChange(ExitPending));
						break;
					}
					if (decided == ReconnectStep.Stop) {
						breakEnd = "held";
						// Busy is taken again so no other action runs while the account path ends
						// the session.
						Busy = true;
						try {
							if (!await EndForAccount(error)) Fault(error);
						} finally { Busy = false; }
						break;
					}
					// The attempt counter is not advanced. The next pass either exits or goes back
					// to the offline wait.
					if (DisconnectRequested || decided == ReconnectStep.WaitForNetwork) continue;   // 用户按了断开：不再重试
					// A repeated error may get its own pace. Otherwise the base delay is scaled by
					// 0.5 to 1.5, so 10 s becomes 5 to 15 s.
					double midDelay = pace.Note(LastError, DateTime.UtcNow)
						?? RenewalPolicy.RetryDelay(attempt, LastError) * (0.5 + jitter.NextDouble());
					if (RenewalPolicy.SessionWaits(LastError)) {
						Show(null, "线路满员，有空位自动连上");
					}
					ExitNextCheck = ExitDownSince.HasValue ? DateTime.UtcNow.AddSeconds(midDelay) : (DateTime?)null;
					await Nap(midDelay);
					attempt++;
				}
			} finally {
				// Runs on exceptions too, so reconnect flags never stay set.
				Reconnecting = false;
				ReconnectingSince = null;
				QuietReconnect = false;
				nap = null;
				ExitDownSince = null;
				ExitNextCheck = null;
				FinishBreak(breakEnd);
			}
			// A disconnect pressed mid-reconnect is carried out here through Toggle, and the
			// result is false.
			if (DisconnectRequested && Session != null && !Busy) {
				DisconnectRequested = false;
				await Toggle();
				return false;
			}
			DisconnectRequested = false;
			Show(null, null);
			return established;
		}
	}
}
