/*
 * Runs the service side of a tunnel as one state machine. The state is an owner SID, a session id,
 * an address, a lease expiry and a state string, all kept under one gate, while the ITunnelRuntime
 * holds the filters ("protection") and the transport. Handle checks the caller and the request's
 * fields, runs the op under the gate, and returns a Reply() snapshot. Work that must not run under
 * the gate is queued on afterGate and runs in a finally once the lock is released. Tick drives the
 * failsafes, lease expiry, sleep grace and the app watchdog. Restore brings a saved session back
 * after a restart with protection but no tunnel, and Cancel and Proxies answer without taking the
 * gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Priredor {
    public sealed class TunnelEngine {
        // The watchdog's last word, when the apps that could tell you to stop are gone.
        public const string ProtectedNoAppNotice = "云途断网保护还开着，云途客户端不在了。要恢复上网：打开开始菜单里的「云途修复断网」，或者卸载云途。";
        /// <summary>
        /// The 180 s limit shared by RestartFailsafe and by UpdateFailsafe's not-reconnected case.
        /// Both are also throttled to one try per 10 s through liftTried.
        /// </summary>
        public const int RestartFailsafeSeconds = 180;
        public const int UpdateFailsafeSeconds = 180;
        /// <summary>
        /// While connecting, an update hold ends once it is 1800 s (30 min) old.
        /// </summary>
        public const int UpdateHoldMaxSeconds = 1800;
        /// <summary>
        /// The update task is armed this many seconds after the hold starts: a hold taken at t is
        /// armed for t+300 s.
        /// </summary>
        public const int UpdateTaskSeconds = 300;
        public const int FaultZoneHoldSeconds = 120;
        /// <summary>
        /// If wall time advanced at least this much more than awake time between two ticks, the
        /// machine slept. For example, 60 s of wall time against 5 s awake is a 55 s gap, which
        /// counts as a sleep.
        /// </summary>
        public const int SleepGapSeconds = 20;
        /// <summary>
        /// After a wake, a live lease is pushed out to at least now + 120 s; Grace never shortens
        /// it.
        /// </summary>
        public const int WakeGraceSeconds = 120;
        // The filters cost a judgement on every packet, for as long as one holds. Three
        // straight days of suspend is past any real nap.
        public const int SuspendHoldHours = 72;
        readonly ITunnelRuntime runtime;
        /// <summary>
        /// Every time read goes through this clock, so the lease, the holds and the throttles can
        /// all be driven from a test clock.
        /// </summary>
        readonly Func<DateTime> clock;
        readonly ITimezone timezone;
        /// <summary>
        /// Writes the (owner, session, address) marker; (null, null, null) clears it.
        /// </summary>
        readonly Action<string, string, string> persist;
        /// <summary>
        /// Guards every field below except `connecting`. Fault takes it again from inside Handle
        /// and Tick, which works because Monitor locks are re-entrant.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// A non-null owner means the protection is held; HoldsProtection and WhenIdle read exactly
        /// this.
        /// </summary>
        string owner, session, address;
        DateTime expires;
        /// <summary>
        /// Holds "disconnected", "protection_pending", "connecting", or whatever reason string
        /// Fault last set (for example "transport_failed", "lease_expired", "protected_fault").
        /// </summary>
        string state = "disconnected";
        readonly IAppWatcher apps;
        int appMissing;               // Consecutive sightings of the connecting app gone.
        int relaunches;               // Relaunches spent on the current session.
        /// <summary>
        /// The session the relaunch counters belong to. When the session changes, WatchApp resets
        /// the counters.
        /// </summary>
        string relaunchSession;
        /// <summary>
        /// The direct plan installed along with the protection. It is null with no owner and after
        /// Restore.
        /// </summary>
        DirectPlan direct;
        Routing routing;
        bool corpHeld;                // The machine has more work VPNs than the installed list knows.
        bool directUnknown;           // Restart: protection came back, no split survived with it.
        /// <summary>
        /// The API address set that the last Protect or Reprotect was built for. It is compared
        /// with SameApi to decide whether the filters must be rebuilt.
        /// </summary>
        string[] installedApi;
        public DirectProbe DirectProbe;
        public Func<string, bool> DirectAdminOnly;
        public Action Released;       // Fired once when an owned tunnel ends.
        /// <summary>
        /// Arms RestartFailsafe. Restore sets it only when there is no update hold; connect and
        /// disconnect clear it.
        /// </summary>
        DateTime? restoredAt;
        /// <summary>
        /// When the current update hold began; null means there is no hold.
        /// </summary>
        DateTime? update;
        string released;              // What our side did with the last tunnel, once the owner has left it.
        volatile string connecting;   // Whose connect call is inside Protect()+Start() right now.
        public Func<string, bool> ComponentPresent;
        /// <summary>
        /// A connect is refused when any of these is absent, but only when ComponentPresent is set.
        /// </summary>
        public static readonly string[] ConnectComponents = { "sing-box.exe" };
        public static readonly string[] OptionalComponents = { "wstunnel.exe" };
        /// <summary>
        /// When a tick first saw an owned session in a fault state. UpdateFailsafe measures against
        /// it.
        /// </summary>
        DateTime? faultSince;
        /// <summary>
        /// Set by Suspend and cleared by Resume, connect and disconnect. LeaseAcrossSleep treats a
        /// pending value as a sleep.
        /// </summary>
        DateTime? suspendedAt;
        // Persist what the app handed over, so it is there on the next start.
        public Action<string, string> SaveNodes = (p, s) => { };
        public Action<string, string, string, string> SaveEntries = (p, s, p2, s2) => { };
        /// <summary>
        /// The key that the entries op hands to SignedEntries.ParsePair.
        /// </summary>
        public string EntriesKey = "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==";
        /// <summary>
        /// These four throttle timestamps start at MinValue, so the first check always passes.
        /// </summary>
        DateTime lastAppCheck = DateTime.MinValue;
        DateTime lastRelaunch = DateTime.MinValue;
        DateTime lastNotice = DateTime.MinValue;
        DateTime liftTried = DateTime.MinValue;
        /// <summary>
        /// Persists the update hold as (session, start); (null, null) clears it.
        /// </summary>
        public Action<string, DateTime?> SaveUpdate = (sid, at) => { };
        public IUpdateFailsafe UpdateTask = new NoUpdateFailsafe();

        /// <summary>
        /// persist may be null and is then skipped. A null timezone or app watcher falls back to
        /// NoTimezone or NoAppWatcher.
        /// </summary>
        public TunnelEngine(ITunnelRuntime runtime, Func<DateTime> clock, Action<string, string, string> persist = null, ITimezone timezone = null, IAppWatcher apps = null) {
            this.runtime = runtime; this.clock = clock; this.persist = persist;
            this.timezone = timezone ?? new NoTimezone();
            this.apps = apps ?? new NoAppWatcher();
        }

        /// <summary>
        /// A null on either side counts as different. So after Restore (installedApi null), the
        /// next reconnect, or an entries update that arrives while a session is held, rebuilds the
        /// filters. The comparison is ordinal and order-sensitive.
        /// </summary>
        static bool SameApi(string[] a, string[] b) { return a != null && b != null && a.Length == b.Length && a.SequenceEqual(b, StringComparer.Ordinal); }

        // Tells the listeners an owned tunnel ended; their failure is not ours.
        void Release() {
            // The handler is copied first, so a listener removed between the check and the call
            // cannot null it out.
            Action handler = Released;
            if (handler != null) { try { handler(); } catch { } }
        }

        // Takes back a saved session after a restart: protection stays, the tunnel does not.
        public void Restore(string sid, string generation, string assigned, DateTime? held = null) {
            // directUnknown = true forces the next reconnect to run Protect again. A non-null held
            // means the restart came during an update hold: restoredAt then stays null and
            // UpdateFailsafe, not RestartFailsafe, governs the session. Fault stops any transport
            // and leaves the filters in place.
            lock (gate) {
                owner = sid; session = generation; address = assigned;
                direct = null; routing = null; corpHeld = false; directUnknown = true;
                installedApi = null;
                update = held; restoredAt = held == null ? (DateTime?)clock() : null;
                state = "protected_fault"; Fault("protected_fault");
            }
        }
        public DateTime? UpdateHeld { get { lock (gate) { return update; } } }

        // Ends an update hold. afterGate collects the parts that must not run under the gate.
        void EndUpdate(ref Action afterGate) {
            if (update == null) return;
            update = null;
            try { SaveUpdate(null, null); } catch { }
            // After the gate drops, never under it.
            afterGate += () => { try { UpdateTask.Disarm(); } catch { } };
        }

        public bool HoldsProtection { get { return owner != null; } }

        /// <summary>
        /// Waits at most 2000 ms for the gate. It returns busy on a timeout or while an owner is
        /// held, and otherwise runs work under the gate.
        /// </summary>
        public T WhenIdle<T>(Func<T> work, T busy) {
            if (!Monitor.TryEnter(gate, 2000)) return busy;
            try { return owner != null ? busy : work(); } finally { Monitor.Exit(gate); }
        }

        /// <summary>The work's result while idle, null while a session holds or the gate is busy.</summary>
        public T WhenIdle<T>(Func<T> work) where T : class { return WhenIdle(work, null); }

        // Answers at once and without the gate: Handle() holds it while inside Protect()+Start().
        public VpnReply Cancel(Caller caller) {
            if (caller == null || string.IsNullOrEmpty(caller.Sid) || !caller.Interactive) throw new ArgumentException("unauthorized_caller");
            if (connecting == null || connecting != caller.Sid) throw new InvalidOperationException("nothing_to_cancel");
            ServiceLog.Append("cancel accepted");
            runtime.Cancel();
            return new VpnReply { state = "cancelling" };
        }

        // Neither half takes the gate: a stuck listener must not be able to fail the
        // cleanup that the next connect depends on.
        public VpnReply Proxies(VpnRequest r, Caller caller) {
            if (caller == null || string.IsNullOrEmpty(caller.Sid) || !caller.Interactive) throw new ArgumentException("unauthorized_caller");
            RejectExtras(r, false, false);
            if (r.zone != null || r.payload != null || r.signature != null || r.down_mbps.HasValue || r.direct != null) throw new ArgumentException("unexpected_field");
            string program = Path.Combine(WindowsTunnelRuntime.Root, "sing-box.exe");
            if (r.op == "stop_proxies") {
                ServiceLog.Append("stop_proxies " + string.Join(",", ProxyApps.RunningNames(program)));
                StopProxyServices();
            }
            return new VpnReply { proxies = r.op == "stop_proxies" ? ProxyApps.Stop(program) : ProxyApps.RunningNames(program) };
        }

        // Stops every running service whose program is a listed proxy.
        static void StopProxyServices() {
            string[] names;
            try {
                using (var services = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services")) names = services == null ? new string[0] : services.GetSubKeyNames();
            } catch { return; }
            foreach (string name in names) {
                string program = null;
                try { using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name)) program = ProxyApps.ServiceProgram(k == null ? null : k.GetValue("ImagePath", null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string); }
                catch { }
                // A key that could not be read leaves program null, and ProxyApps.Listed decides
                // what that means.
                if (!ProxyApps.Listed(program)) continue;
                try {
                    using (var service = new ServiceController(name)) {
                        if (service.Status == ServiceControllerStatus.Stopped) continue;
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, System.TimeSpan.FromSeconds(8));
                        ServiceLog.Append("stop_proxies service " + name + " (" + program + ") stopped");
                    }
                } catch (Exception failure) { ServiceLog.Append("stop_proxies service " + name + " (" + program + ") " + failure.GetType().Name); }
            }
        }

        /// <summary>
        /// A caller with a SID that is interactive or an administrator passes the first check; the
        /// per-op checks below may demand interactive. Every op runs under the gate and returns a
        /// Reply() snapshot. afterGate runs in the finally even when the op throws, so a queued
        /// Disarm or Arm is never lost.
        /// </summary>
        public VpnReply Handle(VpnRequest r, Caller caller) {
            Action afterGate = null;   // Work that must wait until the gate is free again.
            try { lock (gate) {
            if (r == null || caller == null || string.IsNullOrEmpty(caller.Sid) || (!caller.Interactive && !caller.Administrator)) throw new ArgumentException("unauthorized_caller");
            // Each optional field is allowed only for the ops that use it; anything else is
            // "unexpected_field" before any state changes.
            if (r.zone != null && r.op != "set_timezone") throw new ArgumentException("unexpected_field");
            if ((r.payload != null || r.signature != null) && r.op != "nodes" && r.op != "entries") throw new ArgumentException("unexpected_field");
            if ((r.payload2 != null || r.signature2 != null) && r.op != "entries") throw new ArgumentException("unexpected_field");
            if (r.abroad != null && r.op != "connect" && r.op != "reconnect") throw new ArgumentException("unexpected_field");
            if (r.direct != null && r.op != "connect" && r.op != "reconnect" && r.op != "direct_refresh") throw new ArgumentException("unexpected_field");
            // The entries op parses a signed pair and adopts it only if it is newer. An older pair
            // answers with ok = false and "entries_older" instead of throwing. The second pair is
            // saved only when the parse came from it (FromV2).
            if (r.op == "entries") {
                if (!caller.Interactive) throw new ArgumentException("interactive_required");
                if (r.private_key != null || r.session_id != null || r.expires_at != null || r.settings != null || r.routing != null || r.down_mbps.HasValue
                    || r.payload == null || r.signature == null || (r.payload2 == null) != (r.signature2 == null)) throw new ArgumentException("invalid_entries");
                var now = clock();
                var signed = SignedEntries.ParsePair(r.payload, r.signature, r.payload2, r.signature2, now, EntriesKey);
                if (signed == null) throw new ArgumentException("invalid_entries");
                // Captured before Adopt, so the comparison below sees the change that Adopt makes
                // to the API addresses.
                var previousApi = JapanLines.ApiAddresses(now);
                if (!SignedEntries.Adopt(signed)) { var older = Reply(); older.ok = false; older.error = "entries_older"; return older; }
                try { SaveEntries(r.payload, r.signature, signed.FromV2 ? r.payload2 : null, signed.FromV2 ? r.signature2 : null); } catch { }
                var apiAfter = JapanLines.ApiAddresses(now);
                // A Reprotect failure is only logged. installedApi then keeps the old set, so the
                // next entries update or reconnect tries again.
                if (owner != null && (!SameApi(previousApi, apiAfter) || !SameApi(installedApi, apiAfter))) {
                    // Test the set that is actually installed against the one this file computes,
                    // not just what parsed before against what parses now.
                    try { runtime.Reprotect(direct); installedApi = apiAfter; ServiceLog.Append("entries: reprotected WFP for " + apiAfter.Length + " api addresses"); }
                    catch (Exception failure) { ServiceLog.Append("entries: reprotect failed " + SafeDetail(failure)); }
                }
                return Reply();
            }
            if (r.op == "nodes") {
                if (!caller.Interactive) throw new ArgumentException("interactive_required");
                if (r.private_key != null || r.session_id != null || r.expires_at != null || r.settings != null || r.routing != null || r.down_mbps.HasValue || r.payload == null || r.signature == null) throw new ArgumentException("invalid_nodes");
                // Parsed with the key written out here, not through EntriesKey.
                var signed = SignedNodes.Parse(r.payload, r.signature, clock(), "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==");
                if (signed == null) throw new ArgumentException("invalid_nodes");
                if (!SignedNodes.Adopt(signed)) { var older = Reply(); older.ok = false; older.error = "nodes_older"; return older; }
                try { SaveNodes(r.payload, r.signature); } catch { }   // With next launch.
                return Reply();
            }
            // The settings and direct plan are validated before the owner check. A malformed
            // request is therefore refused for what it is, even while another session is held.
            if (r.op == "connect") {
                if (!caller.Interactive) throw new ArgumentException("interactive_required");
                var plan = SettingsValidator.Validate(r, clock(), null, null);
                // Before one rule goes in: a plan that cannot be carried out is refused now,
                // not after every adapter is open.
                var directPlan = DirectValidator.Validate(r.direct, plan.Routing, DirectProbe, DirectAdminOnly);
                if (owner != null) throw new InvalidOperationException("disconnect_required");
                // A removed required component refuses the connect; a missing optional one is only logged.
                if (ComponentPresent != null) {
                    foreach (string required in ConnectComponents) if (!ComponentPresent(required)) { ServiceLog.Append("connect component_removed " + required); throw new InvalidOperationException("component_removed:" + required); }
                    foreach (string optional in OptionalComponents) if (!ComponentPresent(optional)) ServiceLog.Append("connect component_missing_optional " + optional);
                }
                // The session id is a fresh 32-hex-digit GUID ("N" format). The owner is set
                // before any runtime call, so a failure below can be attributed and cleaned up.
                owner = caller.Sid; session = Guid.NewGuid().ToString("N"); address = r.settings.address;
                expires = plan.Expires; state = "protection_pending"; direct = directPlan; routing = plan.Routing;
                corpHeld = false; directUnknown = false; suspendedAt = null; released = null; restoredAt = null;
                // A fresh connect ends any update hold left over from earlier.
                EndUpdate(ref afterGate);
                string step = "marker";   // Names the part that failed.
                // Published before Protect and Start, so Cancel can act while this thread holds
                // the gate.
                connecting = caller.Sid;
                try {
                    if (persist != null) persist(owner, session, address);
                    step = "protect";
                    // Computed before Protect but recorded only after Protect succeeds, so a
                    // failed Protect leaves no claim about what is installed.
                    var apiJp = JapanLines.ApiAddresses(clock());
                    runtime.Protect(r.settings, directPlan, plan.Routing);
                    installedApi = apiJp;
                    step = "verify";
                    if (!runtime.ProtectionHealthy()) throw new InvalidOperationException("protection_failed");
                    step = "start";
                    runtime.Start(plan);
                    state = "connecting"; connecting = null;
                } catch (Exception failure) {
                    connecting = null;
                    string detail = SafeDetail(failure);
                    // A start that failed without being cancelled keeps the protection, in a fault state.
                    if (step == "start" && !(failure.Message ?? "").Contains("cancelled")) {
                        Fault("transport_failed");
                        ServiceLog.Append("connect failed at start: protection kept" + detail);
                        throw new InvalidOperationException("connect_failed_" + step + detail);
                    }
                    // Otherwise clean up, the marker with it.
                    try {
                        runtime.Stop(); runtime.RemoveProtection();
                        // The marker is cleared unless the failure was in writing it.
                        if (persist != null && step != "marker") persist(null, null, null);
                        owner = null; session = null; address = null; direct = null; routing = null;
                        installedApi = null;
                        state = "disconnected";
                    } catch {
                        Fault("protection_failed");
                        throw new InvalidOperationException("connect_failed_protection_retained_" + step + detail);
                    }
                    // Release fires only after a full teardown, never when the protection is kept.
                    Release();
                    throw new InvalidOperationException("connect_failed_" + step + detail);
                }
            } else if (r.op == "reconnect") {
                if (!caller.Interactive) throw new ArgumentException("interactive_required");
                var plan = SettingsValidator.Validate(r, clock(), null, null);
                RequireOwner(r, caller, false);
                // Validated before anything below: a refusal leaves owner and protection
                // exactly as they were.
                var directPlan = DirectValidator.Validate(r.direct, plan.Routing, DirectProbe, DirectAdminOnly);
                try {
                    runtime.Stop();
                    var apiReconnect = JapanLines.ApiAddresses(clock());
                    if (directUnknown || !DirectPlan.Same(direct, directPlan) || !SameApi(installedApi, apiReconnect)) {
                        runtime.Protect(r.settings, directPlan, plan.Routing);
                        direct = directPlan; corpHeld = false; directUnknown = false; installedApi = apiReconnect;
                    }
                    routing = plan.Routing;
                    if (!runtime.ProtectionHealthy()) throw new InvalidOperationException("protection_failed");
                    address = r.settings.address;
                    if (persist != null) persist(owner, session, address);
                    runtime.Start(plan); expires = plan.Expires; state = "connecting";
                    // Coming back up is what ends an update hold here.
                    if (update != null) { EndUpdate(ref afterGate); ServiceLog.Append("update_hold over: reconnected"); }
                } catch (Exception failure) {
                    Fault("transport_failed");
                    throw new InvalidOperationException("reconnect_failed" + SafeDetail(failure));
                }
            } else if (r.op == "direct_refresh") {
                if (!caller.Interactive) throw new ArgumentException("interactive_required");
                if (r.direct == null || r.settings != null || r.routing != null || r.private_key != null || r.expires_at != null || r.down_mbps.HasValue) throw new ArgumentException("invalid_direct_refresh");
                RequireOwner(r, caller, false);
                if (state != "connecting") throw new InvalidOperationException("inactive_session");
                var directPlan = DirectValidator.Validate(r.direct, routing, DirectProbe, DirectAdminOnly);
                if (DirectPlan.EngineChange(direct, directPlan)) { var refused = Reply(); refused.ok = false; refused.error = "reconnect_required"; return refused; }
                if (corpHeld || !DirectPlan.Same(direct, directPlan)) {
                    try {
                        directPlan.Corp = directPlan.CorpMode ? runtime.DiscoverCorp() : new List<CorpAdapter>();
                        runtime.Reprotect(directPlan);
                        direct = directPlan; corpHeld = false;
                    } catch (Exception failure) {
                        throw new InvalidOperationException("direct_refresh_failed" + SafeDetail(failure));
                    }
                }
            } else if (r.op == "status") {
                RejectExtras(r, false, false);
                // Anyone may ask while nothing is held. Once a session is held, only its owner or
                // an administrator can ask.
                if (owner != null && owner != caller.Sid && !caller.Administrator) throw new InvalidOperationException("different_owner");
                // Runs a tick first, so the reply reflects expiry, sleep grace and health as of
                // now.
                TickLocked(ref afterGate);
            } else if (r.op == "update_hold") {
                RejectExtras(r, true, false);
                if (!caller.Interactive) throw new ArgumentException("interactive_required");
                RequireOwner(r, caller, false);
                if (state != "connecting") throw new InvalidOperationException("inactive_session");
                update = clock();
                SaveUpdate(session, update);
                DateTime armAt = update.Value.AddSeconds(UpdateTaskSeconds);
                // Armed once the gate is free again.
                afterGate += () => { try { UpdateTask.Arm(armAt); } catch (Exception failure) { ServiceLog.Append("update task not armed " + failure.GetType().Name); } };
                ServiceLog.Append("update_hold: protection held through the update");
            } else if (r.op == "update_release") {
                RejectExtras(r, true, false);
                if (!caller.Interactive) throw new ArgumentException("interactive_required");
                RequireOwner(r, caller, false);
                if (update != null) { EndUpdate(ref afterGate); ServiceLog.Append("update_hold released"); }
            } else if (r.op == "renew") {
                RejectExtras(r, true, true);
                RequireOwner(r, caller, false);
                TickLocked(ref afterGate);
                if (state != "connecting") throw new InvalidOperationException("inactive_session");
                if (expires <= clock()) { Fault("lease_expired"); throw new InvalidOperationException("lease_expired"); }
                expires = SettingsValidator.Deadline(r.expires_at, clock());
            } else if (r.op == "set_timezone") {
                RejectExtras(r, true, false);
                if (!caller.Interactive) throw new ArgumentException("interactive_required");
                RequireOwner(r, caller, false);
                if (state != "connecting") throw new InvalidOperationException("inactive_session");
                string problem = Zones.WindowsId(r.zone) == null ? "invalid_zone" : null;
                if (problem == null) { try { timezone.Apply(r.zone); } catch { problem = "timezone_failed"; } }
                if (problem != null) { var refused = Reply(); refused.ok = false; refused.error = problem; return refused; }
            } else if (r.op == "disconnect") {
                RejectExtras(r, true, false);
                // Only the session's owner, or an administrator, stops an owned tunnel.
                if (owner != null) RequireOwner(r, caller, true);
                try {
                    runtime.Stop(); runtime.RemoveProtection();
                    if (persist != null) persist(null, null, null);
                    owner = null; session = null; address = null; direct = null; routing = null;
                    corpHeld = false; directUnknown = false; installedApi = null;
                    state = "disconnected"; suspendedAt = null; restoredAt = null;
                    EndUpdate(ref afterGate);
                } catch { state = "cleanup_failed"; throw new InvalidOperationException("disconnect_cleanup_failed"); }
                // A zone that did not come back costs the store a sentence, not the network.
                try { timezone.Restore(); } catch { }
                Release();
            } else throw new ArgumentException("unknown_operation");
            // The reply is built under the gate; the queued work runs only after the lock is
            // released.
            return Reply(); } } finally { if (afterGate != null) afterGate(); }
        }

        // Only safe codes leave the service; an exception message is never echoed verbatim.
        static string SafeDetail(Exception failure) {
            if (failure is ProtectionDiagnosticException pd) return "_" + pd.SafeCode;
            if (failure is InvalidOperationException && SafeCode(failure.Message)) return "_" + failure.Message;
            return "_" + failure.GetType().Name + "_" + ((uint)failure.HResult).ToString("X8", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A message is safe only if it has 1 to 64 characters, all ASCII letters, digits or
        /// underscores.
        /// </summary>
        public static bool SafeCode(string s) { return !string.IsNullOrEmpty(s) && s.Length <= 64 && s.All(c => ('a' <= c && c <= 'z') || ('A' <= c && c <= 'Z') || ('0' <= c && c <= '9') || c == '_'); }
        /// <summary>
        /// Settings, routing, key and direct are always refused here; the session id and expiry
        /// only when the op has no use for them.
        /// </summary>
        static void RejectExtras(VpnRequest r, bool sessionAllowed, bool expiryAllowed) {
            if (r.settings != null || r.routing != null || r.private_key != null || r.direct != null || (!sessionAllowed && r.session_id != null) || (!expiryAllowed && r.expires_at != null)) throw new ArgumentException("unexpected_fields");
        }

        /// <summary>
        /// Reports whether the runtime saw the network move, and only for a live owned tunnel. An
        /// exception there counts as false. Corporate adapters are rechecked whatever the state.
        /// </summary>
        public bool NetworkChanged() {
            lock (gate) {
                bool v6 = false;
                var network = runtime as ITunnelNetwork;
                if (owner != null && state == "connecting" && network != null) {
                    try { v6 = network.NetworkMoved(); } catch { }
                }
                CorpChanged();
                return v6;
            }
        }

        // Work VPN adapters that come and go: the ones that went away leave the protection,
        // new ones are held until a direct refresh admits them.
        void CorpChanged() {
            if (owner == null || state != "connecting" || direct == null || !direct.CorpMode) return;
            try {
                var adapters = runtime.DiscoverCorp() ?? new List<CorpAdapter>();
                var installed = direct.Corp ?? new List<CorpAdapter>();
                // Matching is adapter by adapter through CorpAdapters.Same on one-element lists.
                var recognised = adapters.Where(f => installed.Any(c => CorpAdapters.Same(new[] { c }, new[] { f }))).ToList();
                bool held = recognised.Count < adapters.Count;
                if (held && !corpHeld) ServiceLog.Append("direct_corp_held new=" + (adapters.Count - recognised.Count).ToString(CultureInfo.InvariantCulture));
                corpHeld = held;
                if (CorpAdapters.Same(recognised, installed)) return;
                var next = direct.With(recognised);
                runtime.Reprotect(next); direct = next;
                ServiceLog.Append("direct_refresh corp=" + recognised.Count.ToString(CultureInfo.InvariantCulture) + " full=" + recognised.Count(c => c.Full).ToString(CultureInfo.InvariantCulture));
            } catch (Exception failure) { ServiceLog.Append("direct_refresh_failed" + SafeDetail(failure)); }
        }

        /// <summary>
        /// An owner must exist. A caller whose SID or session id does not match passes only when
        /// admin is true and the caller is an administrator.
        /// </summary>
        void RequireOwner(VpnRequest r, Caller caller, bool admin) {
            if (owner == null || (owner != caller.Sid || session != r.session_id) && (!admin || !caller.Administrator)) throw new InvalidOperationException("session_owner_mismatch");
        }

        /// <summary>
        /// A DirectReply is used only while an owned session has an active direct plan. The lease
        /// time is ISO 8601 UTC and only present with an owner. Transport details appear only while
        /// connecting. Pending transport events are drained into every reply.
        /// </summary>
        VpnReply Reply() {
            var path = runtime as ITunnelPath;
            bool live = state == "connecting" && path != null;
            VpnReply result = owner != null && direct != null && direct.Active ? new DirectReply { direct = DirectStatus.Of(direct, corpHeld) } : new VpnReply();
            result.state = state; result.session_id = session;
            result.handshake_verified = state == "connecting" && runtime.HasHandshake();
            result.protection_active = owner != null && runtime.ProtectionHealthy();
            result.lease_expires_at = owner == null ? null : expires.ToUniversalTime().ToString("o");
            result.transport = live ? path.EngineTransport : "";
            result.relayed = live && path.EngineRelayed;
            result.probe_note = runtime.ProbeNote;
            result.transport_events = TransportEvents.Drain();
            var verified = state == "connecting" ? runtime as ITunnelVerified : null;
            var at = verified == null ? null : verified.LastVerified;
            if (at != null) result.verified_at = ((DateTime)at).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            // The outcome of the last tunnel is shown only once no one owns it.
            if (owner == null) result.released = released;   // Cleared by the next Restore().
            return result;
        }

        public void Tick() {
            Action afterGate = null;
            try { lock (gate) TickLocked(ref afterGate); } finally { if (afterGate != null) afterGate(); }
        }

        /// <summary>
        /// faultSince is set on the first tick that sees an owned session in a fault state and
        /// cleared on a healthy or pending state. With no owner, each tick also tries to restore
        /// the time zone. Sleep grace is applied before the expiry check, so a nap does not read as
        /// an expired lease.
        /// </summary>
        void TickLocked(ref Action afterGate) {
            if (owner != null && (state == "connecting" || state == "protection_pending")) faultSince = null;
            else if (owner == null) { faultSince = null; try { timezone.Restore(); } catch { } }
            else if (faultSince == null) faultSince = clock();
            if (owner == null) return;
            UpdateFailsafe(ref afterGate); if (owner == null) return;
            RestartFailsafe(); if (owner == null) return;
            try {
                if (!runtime.ProtectionHealthy()) { Fault("protection_failed"); return; }
                if (state == "connecting") {
                    LeaseAcrossSleep();
                    if (clock() >= expires) { Fault("lease_expired"); return; }
                    if (!runtime.IsHealthy()) Fault("transport_failed");
                }
            } catch { Fault("protection_failed"); }
            // The app is watched unless protection is still pending. During an update hold it is
            // watched only while the tunnel is live.
            if (owner != null && state != "protection_pending" && (state == "connecting" || update == null)) WatchApp();
        }

        // Ends an update hold once it has run too long or the clock went backwards, or once
        // the tunnel has stayed down past the failsafe; the protection is kept either way.
        void UpdateFailsafe(ref Action afterGate) {
            if (update == null) return;
            DateTime now = clock();
            if (state == "connecting") {
                if ((now - update.Value).TotalSeconds >= UpdateHoldMaxSeconds || now < update.Value)
                    EndUpdate(ref afterGate);
            } else if (state != "protection_pending" && faultSince != null && (now - faultSince.Value).TotalSeconds >= RestartFailsafeSeconds && (now - liftTried).TotalSeconds >= 10) {
                liftTried = now;
                EndUpdate(ref afterGate);
                ServiceLog.Append("update failsafe: not reconnected, protection kept");
            }
        }

        // Armed by `restoredAt`: a restored session that has not reconnected within the
        // failsafe time is logged once; the protection is kept.
        void RestartFailsafe() {
            if (restoredAt == null) return;
            DateTime now = clock();
            if (state == "connecting") { restoredAt = null; return; }  // Reconnected: the adoption holds.
            if (state == "protection_pending" || now < restoredAt.Value || (now - restoredAt.Value).TotalSeconds < RestartFailsafeSeconds || (now - liftTried).TotalSeconds < 10) return;
            liftTried = now; restoredAt = null;
            ServiceLog.Append("restart failsafe: not reconnected, protection kept");
        }

        // The app, on every path and through every restart: relaunched a few times when gone,
        // and the user told when it stays gone while the protection holds.
        void WatchApp() {
            try {
                DateTime now = clock();
                if ((now - lastAppCheck).TotalSeconds < 3) return;
                lastAppCheck = now;
                if (apps.Running(owner)) { appMissing = 0; return; }
                // The counter resets after each relaunch, so two more misses are needed before the
                // next one.
                if (++appMissing < 2) return;            // One missed sweep is nothing.
                if (relaunchSession != session) { relaunchSession = session; relaunches = 0; lastRelaunch = DateTime.MinValue; }
                bool reached = false;
                if (relaunches < 3 && (now - lastRelaunch).TotalSeconds >= 30) {
                    relaunches++; lastRelaunch = now; appMissing = 0;
                    reached = apps.Launch(owner);
                }
                if ((state != "connecting" && (reached == false || relaunches >= 3)) && (now - lastNotice).TotalMinutes >= 10) { lastNotice = now; apps.Notify(owner, ProtectedNoAppNotice); }
            } catch { }
        }

        /// <summary>
        /// Only the transport is stopped; owner and filters remain. If the stop throws, the state
        /// becomes "stop_failed_protection_retained" instead of the reason.
        /// </summary>
        public void Fault(string reason) { lock (gate) { state = reason; try { runtime.Stop(); } catch { state = "stop_failed_protection_retained"; } } }

        // Remember when, so a sleep lasting days cannot survive as a lease in the bank forever.
        public void Suspend() { lock (gate) { suspendedAt = clock(); if (owner != null) ServiceLog.Append("power suspend state=" + state); } }

        // A plain lease expires inside a short sleep and the filters would DROP everything,
        // however connected the machine is. Wake gives a live tunnel the grace in which the
        // app can renew.
        public void Resume() {
            lock (gate) {
                suspendedAt = null;
                if (owner == null) return;
                ServiceLog.Append("power resume state=" + state);
                if (state == "connecting") Grace(clock());
            }
        }

        // Seconds the machine has been awake. A wall-clock gap larger than the awake gap
        // means the machine slept in between.
        public Func<double> AwakeSeconds;
        /// <summary>
        /// The wall time and awake time at the previous check, used for the gap test.
        /// </summary>
        DateTime? seenWall;
        double seenAwake;

        /// <summary>
        /// A suspend older than SuspendHoldHours is dropped and gives no grace by itself. The gap
        /// test runs only when the previous sample was taken before expiry, and the samples are
        /// refreshed on every call.
        /// </summary>
        void LeaseAcrossSleep() {
            DateTime now = clock();
            if (suspendedAt != null && (now - suspendedAt.Value).TotalHours >= SuspendHoldHours) { suspendedAt = null; ServiceLog.Append("power suspend with no resume for " + SuspendHoldHours.ToString(CultureInfo.InvariantCulture) + " h: dropped"); }
            bool slept = suspendedAt != null;
            if (AwakeSeconds != null) {
                double awake = AwakeSeconds();
                if (seenWall != null && seenWall.Value < expires && (now - seenWall.Value).TotalSeconds - (awake - seenAwake) >= SleepGapSeconds) slept = true;
                seenWall = now; seenAwake = awake;
            }
            if (slept) Grace(now);
        }

        /// <summary>
        /// Example: expires in 30 s, so it moves to now + 120 s; expires in 10 min, so it is left
        /// alone.
        /// </summary>
        void Grace(DateTime now) {
            DateTime until = now.AddSeconds(WakeGraceSeconds);
            if (expires >= until) return;
            expires = until;
            ServiceLog.Append("lease across a sleep: kept " + WakeGraceSeconds.ToString(CultureInfo.InvariantCulture) + " s from waking for the app to renew");
        }
    }
}
