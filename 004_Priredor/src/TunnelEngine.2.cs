/*
 * Runs one tunnel session's lifecycle behind a single lock. Handle dispatches each request by op,
 * sets the owner, session, state and lease fields, and asks the runtime to protect, start, stop or
 * remove protection. Tick, which status also calls, checks protection and transport health,
 * stretches the lease across sleeps, runs the update and restart failsafes and relaunches a
 * missing app. Fault stops the client but keeps owner and protection, so a faulted session stays
 * blocked until a reconnect, a disconnect or a failsafe lifts it. The persist callback and Restore
 * carry a session across service restarts, and Released reports each lifting of protection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace Priredor {
  public sealed class TunnelEngine {
    /// <summary>
    /// Limit used by RestartFailsafe for a restored session, and by UpdateFailsafe for how long a
    /// session may stay faulted during an update hold.
    /// </summary>
    public const int RestartFailsafeSeconds = 180;
    public const int UpdateFailsafeSeconds = 180;
    /// <summary>
    /// Age at which a connecting client ends an update hold in UpdateFailsafe.
    /// </summary>
    public const int UpdateHoldMaxSeconds = 1800;
    /// <summary>
    /// Delay after update_hold at which the out-of-band task is armed.
    /// </summary>
    public const int UpdateTaskSeconds = 300;
    /// <summary>
    /// How long Tick leaves a faulted session's timezone in place before restoring it.
    /// </summary>
    public const int FaultZoneHoldSeconds = 120;
    /// <summary>
    /// Smallest gap between wall time and awake time that LeaseAcrossSleep counts as a sleep.
    /// </summary>
    public const int SleepGapSeconds = 20;
    /// <summary>
    /// Grace raises the lease expiry to at least the waking time plus this many seconds.
    /// </summary>
    public const int WakeGraceSeconds = 120;
    /// <summary>
    /// A suspend notification older than this, with no resume, is dropped by LeaseAcrossSleep.
    /// </summary>
    public const int SuspendHoldHours = 72;
    // The bundled clients a connect needs; a missing one refuses the connect and is named in the reason.
    public static readonly string[] ConnectComponents = new string[]{"sing-box.exe", "wstunnel.exe"};
    private readonly ITunnelRuntime runtime;
    private readonly Func<DateTime> clock;
    private readonly ITimezone timezone;
    /// <summary>
    /// Receives owner, session and address when a session is marked, and three nulls once
    /// protection is lifted.
    /// </summary>
    private readonly Action<string, string, string> persist;
    /// <summary>
    /// Guards every session field; Handle, Tick, NetworkChanged, Fault, Suspend, Resume and Restore
    /// all take it. Monitor is reentrant, so status can call Tick while holding it.
    /// </summary>
    private readonly object gate = new object();
    public Action Released;
    /// <summary>
    /// Copies the delegate to a local before calling it, and swallows its exceptions so a listener
    /// cannot break a caller that still holds the lock.
    /// </summary>
    private void Release() {
      Action a = Released;
      if(a != null) { try { a(); } catch {} }
    }
    /// <summary>
    /// A non-null owner (the caller's SID) means protection is held; state is "disconnected",
    /// "protection_pending", "connecting" or the fault reason passed to Fault.
    /// </summary>
    private string state="disconnected", owner, session, address;
    /// <summary>
    /// Why protection was lifted by a failsafe ("update" or "restart"); cleared by the next
    /// connect.
    /// </summary>
    private string released;
    /// <summary>
    /// faultSince is set by Tick on the first pass that finds a held session outside its healthy
    /// states.
    /// </summary>
    private DateTime? faultSince, suspendedAt;
    public Action<string,string> SaveNodes = (p,s) => {};
    public Action<string,string> SaveEntries = (p,s) => {};
    /// <summary>
    /// Passed with each entries payload to SignedEntries.Parse.
    /// </summary>
    public string EntriesKey = "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==";
    /// <summary>
    /// lastAppCheck and lastRelaunch throttle WatchApp; liftTried is shared by both failsafes so a
    /// failed lift is retried no sooner than 10 s later.
    /// </summary>
    private readonly IAppWatcher apps; private DateTime expires, lastAppCheck=DateTime.MinValue, lastRelaunch=DateTime.MinValue, liftTried=DateTime.MinValue;
    private DateTime? restoredAt;   // a restored session has 180 s to be connected by the app
    private DateTime? update;       // 1800 s of update suspension; a sign of life cannot extend it
    /// <summary>
    /// appMissing counts consecutive misses; relaunches is counted per relaunchSession and resets
    /// when the session id changes.
    /// </summary>
    private int appMissing, relaunches; private string relaunchSession;
    private DirectPlan direct; private Routing routing;
    /// <summary>
    /// corpHeld marks discovered corp adapters that are not yet in the rules; directUnknown marks a
    /// restored session whose direct plan is not known, so reconnect must rewrite the protection.
    /// </summary>
    private bool corpHeld, directUnknown;
    /// <summary>
    /// Both are handed to DirectValidator.Validate on connect, reconnect and direct_refresh.
    /// </summary>
    public DirectProbe DirectProbe; public Func<string,bool> DirectAdminOnly;
    /// <summary>
    /// Receives the session and the hold start on update_hold, and two nulls when the hold ends.
    /// </summary>
    public Action<string, DateTime?> SaveUpdate = (sid,at) => {};
    public IUpdateFailsafe UpdateTask = new NoUpdateFailsafe();
    // Components present on the machine right now; where unwired the connect checks nothing.
    public Func<string,bool> ComponentPresent;
    // The caller whose connect is in progress, so that caller alone may cancel it.
    private volatile string connecting;
    /// <summary>
    /// A missing timezone or app watcher is replaced by the No* versions, so later calls never
    /// check for null.
    /// </summary>
    public TunnelEngine(ITunnelRuntime runtime, Func<DateTime> clock, Action<string,string,string> persist = null, ITimezone timezone = null, IAppWatcher apps = null) {
      this.runtime=runtime; this.clock=clock; this.persist=persist; this.timezone=timezone??new NoTimezone(); this.apps=apps??new NoAppWatcher();
    }
    /// <summary>
    /// Rebuilds a persisted session in the protected_fault state. A non-null held restores an
    /// update hold, and UpdateFailsafe then governs it; otherwise restoredAt starts the restart
    /// failsafe clock. Direct plan and routing are left unknown, and Fault stops any client still
    /// running.
    /// </summary>
    public void Restore(string sid, string generation, string assigned, DateTime? held = null) {
      lock(gate) { owner=sid; session=generation; address=assigned; direct=null; routing=null; corpHeld=false; directUnknown=true; update=held; restoredAt = held==null ? (DateTime?)clock() : null; state="protected_fault"; Fault("protected_fault"); }
    }
    public DateTime? UpdateHeld { get { lock(gate) return update; } }
    /// <summary>
    /// Does nothing when no hold is set. Otherwise it clears the persisted hold and disarms the
    /// task; failures of either are ignored.
    /// </summary>
    private void EndUpdate() {
      if(update == null) return;
      update = null;
      try { SaveUpdate(null, null); } catch {}
      try { UpdateTask.Disarm(); } catch {}
    }
    /// <summary>
    /// Read without the lock.
    /// </summary>
    public bool HoldsProtection { get { return owner != null; } }
    /// <summary>
    /// Waits up to 2 s for the lock. It returns busy when the lock is not obtained or a session is
    /// held, and otherwise runs work under the lock.
    /// </summary>
    public T WhenIdle<T>(Func<T> work, T busy) {
      if(!Monitor.TryEnter(gate, 2000)) return busy;
      try { return owner != null ? busy : work(); } finally { Monitor.Exit(gate); }
    }
    /// <summary>
    /// Takes no lock, so it can reach a connect that is still running; only the interactive caller
    /// whose SID is in connecting is accepted.
    /// </summary>
    public VpnReply Cancel(Caller caller) {
      if(caller == null || string.IsNullOrEmpty(caller.Sid) || !caller.Interactive) throw new ArgumentException("unauthorized_caller");
      if(connecting == null || connecting != caller.Sid) throw new InvalidOperationException("nothing_to_cancel");
      ServiceLog.Append("cancel accepted");
      runtime.Cancel();           // outside the lock: the running connect holds it until it unwinds
      return new VpnReply { state = "cancelling" };
    }
    // Lists, or stops, the local proxy clients that would shadow the tunnel. stop_proxies returns
    // what remains running afterwards.
    public VpnReply Proxies(VpnRequest r, Caller caller) {
      if(caller == null || string.IsNullOrEmpty(caller.Sid) || !caller.Interactive) throw new ArgumentException("unauthorized_caller");
      RejectExtras(r, false, false);
      // Together with RejectExtras this leaves only op and caller identity; any op other than
      // stop_proxies just lists.
      if(r.zone != null || r.payload != null || r.signature != null || r.down_mbps != null || r.direct != null) throw new ArgumentException("unexpected_field");
      // The bundled sing-box path is handed to ProxyApps with each query.
      string wanted = Path.Combine(WindowsTunnelRuntime.Root, "sing-box.exe");
      if(r.op=="stop_proxies") {
        // The names are logged before anything is stopped, so the log shows what was found.
        ServiceLog.Append("stop_proxies " + string.Join(",", ProxyApps.RunningNames(wanted)));
        StopProxyServices();
      }
      // For stop_proxies the reply lists what ProxyApps.Stop reports as still running after the
      // service pass; otherwise it lists what is running now.
      return new VpnReply { proxies = r.op=="stop_proxies" ? ProxyApps.Stop(wanted) : ProxyApps.RunningNames(wanted) };
    }
    // A listed program that runs as a Windows service would be restarted by its supervisor if only
    // its process were killed, so its service is stopped. A stop the system refuses is only logged.
    private static void StopProxyServices() {
      string[] names;
      // If the services key cannot be read, the service pass is abandoned silently; the process
      // stop in Proxies still runs.
      try { using(RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services")) names = root == null ? new string[0] : root.GetSubKeyNames(); } catch { return; }
      foreach(string svc in names) {
        string program = null;
        // ImagePath is read without expanding environment names; an unreadable key yields a null
        // program, and ProxyApps.Listed decides on it.
        try { using(RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + svc)) program = ProxyApps.ServiceProgram(k == null ? null : k.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string); } catch {}
        if(!ProxyApps.Listed(program)) continue;
        try {
          using(System.ServiceProcess.ServiceController c = new System.ServiceProcess.ServiceController(svc)) {
            if(c.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) continue;
            c.Stop();
            // Waits up to 8 s; a timeout throws and is logged like a refused stop.
            c.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(8));
            ServiceLog.Append("stop_proxies service " + svc + " (" + program + ") stopped");
          }
        } catch(Exception x) { ServiceLog.Append("stop_proxies service " + svc + " (" + program + ") " + x.GetType().Name); }
      }
    }
    /// <summary>
    /// The whole dispatch runs under the lock. The caller must be interactive or an administrator,
    /// several ops further require interactive, and each branch either throws, returns an ok=false
    /// reply early, or falls through to the common Reply.
    /// </summary>
    public VpnReply Handle(VpnRequest r, Caller caller) { lock(gate) {
      if(r == null || caller == null || string.IsNullOrEmpty(caller.Sid) || (!caller.Interactive && !caller.Administrator)) throw new ArgumentException("unauthorized_caller");
      // Fields that belong to a single op, or a few ops, are refused on every other op before any
      // op-specific work.
      if(r.zone != null && r.op!="set_timezone") throw new ArgumentException("unexpected_field");
      if((r.payload != null || r.signature != null) && r.op!="nodes" && r.op!="entries") throw new ArgumentException("unexpected_field");
      if(r.direct != null && r.op!="connect" && r.op!="reconnect" && r.op!="direct_refresh") throw new ArgumentException("unexpected_field");
      if(r.op=="entries") {
        if(!caller.Interactive) throw new ArgumentException("interactive_required");
        if(r.private_key!=null||r.session_id!=null||r.expires_at!=null||r.settings!=null||r.routing!=null||r.down_mbps!=null||r.payload==null||r.signature==null) throw new ArgumentException("invalid_entries");
        // Parse gets the current time and EntriesKey; a null result means the signed payload was
        // rejected.
        SignedEntries em = SignedEntries.Parse(r.payload, r.signature, clock(), EntriesKey);
        if(em==null) throw new ArgumentException("invalid_entries");
        // A list Adopt refuses comes back as an ok=false reply rather than an exception, and is
        // not saved.
        if(!SignedEntries.Adopt(em)) { VpnReply older=Reply(); older.ok=false; older.error="entries_older"; return older; }
        // A save failure is ignored; the adopted list stays in effect.
        try { SaveEntries(r.payload, r.signature); } catch {}
        return Reply();
      }
      if(r.op=="nodes") {
        if(!caller.Interactive) throw new ArgumentException("interactive_required");
        if(r.private_key!=null||r.session_id!=null||r.expires_at!=null||r.settings!=null||r.routing!=null||r.down_mbps!=null||r.payload==null||r.signature==null) throw new ArgumentException("invalid_nodes");
        SignedNodes n = SignedNodes.Parse(r.payload, r.signature, clock(), "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==");
        if(n==null) throw new ArgumentException("invalid_nodes");
        if(!SignedNodes.Adopt(n)) { VpnReply older=Reply(); older.ok=false; older.error="nodes_older"; return older; }
        try { SaveNodes(r.payload, r.signature); } catch {}
        return Reply();
      }
      if(r.op=="connect") {
        if(!caller.Interactive) throw new ArgumentException("interactive_required");
        // Settings and the direct plan are validated before the owner check, so a malformed
        // request reports its validation error even while a session is held.
        ConnectPlan p = SettingsValidator.Validate(r, clock());
        DirectPlan d = DirectValidator.Validate(r.direct, p.Routing, DirectProbe, DirectAdminOnly);
        if(owner != null) throw new InvalidOperationException("disconnect_required");
        // A component missing from the machine is a refusal naming it.
        if(ComponentPresent != null) foreach(string c in ConnectComponents) if(!ComponentPresent(c)) { ServiceLog.Append("connect component_removed " + c); throw new InvalidOperationException("component_removed:"+c); }
        // Session fields are set before any runtime call, and any earlier update hold is closed.
        owner=caller.Sid; session=Guid.NewGuid().ToString("N"); address=r.settings.address;
        expires=p.Expires; state="protection_pending"; direct=d; routing=p.Routing; corpHeld=false; directUnknown=false; suspendedAt=null; released=null; restoredAt=null; EndUpdate();
        // stage names the step that failed in the error. While it is "marker", persist has not
        // completed, so the rollback does not clear the marker.
        string stage="marker";
        // Lets Cancel act for this caller for the duration of protect, verify and start.
        connecting=caller.Sid;
        try {
          if(persist!=null) persist(owner,session,address);
          stage="protect"; runtime.Protect(r.settings,d,p.Routing);
          stage="verify"; if(!runtime.ProtectionHealthy()) throw new InvalidOperationException("protection_failed");
          stage="start";  runtime.Start(p);
          state="connecting"; connecting=null;
        } catch(Exception failure) {
          connecting=null;
          string diagnosis = SafeDetail(failure);
          try {
            // Rollback order is stop, remove protection, clear marker. If any of these throws,
            // owner stays set and the session is faulted, so the machine remains protected and the
            // error says so.
            runtime.Stop(); runtime.RemoveProtection();
            if(persist!=null && stage!="marker") persist(null,null,null);
            owner=null; session=null; address=null; direct=null; routing=null; state="disconnected";
          } catch {
            Fault("protection_failed");
            throw new InvalidOperationException("connect_failed_protection_retained_"+stage+diagnosis);
          }
          // Runs only after a complete rollback, because only then has protection been lifted.
          Release();
          throw new InvalidOperationException("connect_failed_"+stage+diagnosis);
        }
      }
      else if(r.op=="reconnect") {
        if(!caller.Interactive) throw new ArgumentException("interactive_required");
        ConnectPlan p = SettingsValidator.Validate(r, clock());
        RequireOwner(r,caller,false);
        DirectPlan d = DirectValidator.Validate(r.direct, p.Routing, DirectProbe, DirectAdminOnly);
        // The new parameters are validated before the running client is touched.
        try {
          // The client is stopped first; any failure from here on faults the session with owner
          // and protection kept.
          runtime.Stop();
          // The protection is rewritten only when the direct plan changed or is unknown.
          if(directUnknown || !DirectPlan.Same(direct, d)) { runtime.Protect(r.settings,d,p.Routing); direct=d; corpHeld=false; directUnknown=false; }
          routing=p.Routing;
          // Checked even when the protection was not rewritten, so a lost protection cannot
          // restart the client.
          if(!runtime.ProtectionHealthy()) throw new InvalidOperationException("protection_failed");
          address=r.settings.address;
          // The marker is rewritten with the new address before the client starts.
          if(persist!=null) persist(owner,session,address);
          runtime.Start(p); expires=p.Expires; state="connecting";
          // A client that came back closes an update suspension.
          if(update.HasValue) { EndUpdate(); ServiceLog.Append("update_hold over: reconnected"); }
        } catch(Exception failure) {
          Fault("transport_failed");
          throw new InvalidOperationException("reconnect_failed" + SafeDetail(failure));
        }
      }
      else if(r.op=="direct_refresh") {
        if(!caller.Interactive) throw new ArgumentException("interactive_required");
        if(r.direct==null || r.settings!=null || r.routing!=null || r.private_key!=null || r.expires_at!=null || r.down_mbps!=null) throw new ArgumentException("invalid_direct_refresh");
        RequireOwner(r,caller,false);
        // Only a running session may refresh its direct plan.
        if(state!="connecting") throw new InvalidOperationException("inactive_session");
        DirectPlan d = DirectValidator.Validate(r.direct, routing, DirectProbe, DirectAdminOnly);
        // Some changes to the direct plan cannot be applied live; they come back as ok=false with
        // reconnect_required.
        if(DirectPlan.EngineChange(direct,d)) { VpnReply change=Reply(); change.ok=false; change.error="reconnect_required"; return change; }
        // With nothing held and the plan unchanged, nothing is applied and the current status is
        // returned.
        if(corpHeld || !DirectPlan.Same(direct,d)) {
          // The app's own adapter re-check, serialized with the automatic ones: a stale result
          // must not overwrite a reprotection that happened meanwhile.
          try { d.Corp = d.CorpMode ? runtime.DiscoverCorp() : new List<CorpAdapter>(); runtime.Reprotect(d); direct=d; corpHeld=false; }
          catch(Exception failure) { throw new InvalidOperationException("direct_refresh_failed" + SafeDetail(failure)); }
        }
      }
      else if(r.op=="status") {
        // Reading status is refused to anyone but the owner or an administrator while a session is
        // held. Tick runs first, so the reply reflects fresh health checks.
        RejectExtras(r,false,false);
        if(owner != null && owner != caller.Sid && !caller.Administrator) throw new InvalidOperationException("different_owner");
        Tick();
      }
      else if(r.op=="update_hold") {
        RejectExtras(r,true,false);
        if(!caller.Interactive) throw new ArgumentException("interactive_required");
        RequireOwner(r,caller,false);
        if(state!="connecting") throw new InvalidOperationException("inactive_session");
        // The hold starts now and is persisted with the session, so Restore can bring it back.
        update = clock();
        SaveUpdate(session, update);
        // The one-shot task carries the same failsafe out of band.
        try { UpdateTask.Arm(update.Value.AddSeconds(UpdateTaskSeconds)); } catch(Exception x) { ServiceLog.Append("update task not armed " + x.GetType().Name); }
        ServiceLog.Append("update_hold: protection held through the update");
      }
      else if(r.op=="update_release") {
        RejectExtras(r,true,false);
        if(!caller.Interactive) throw new ArgumentException("interactive_required");
        RequireOwner(r,caller,false);
        // Releasing when no hold is set is accepted and changes nothing.
        if(update!=null) { EndUpdate(); ServiceLog.Append("update_hold released"); }
      }
      else if(r.op=="renew") {
        // Tick runs first, so a lease that is faulted or expired by now is seen before the new
        // deadline is set.
        RejectExtras(r,true,true); RequireOwner(r,caller,false); Tick();
        if(state!="connecting") throw new InvalidOperationException("inactive_session");
        // Only a live lease may renew; an expired one tears down.
        if(expires <= clock()) { Fault("lease_expired"); throw new InvalidOperationException("lease_expired"); }
        // The new deadline comes from SettingsValidator.Deadline and replaces the old one.
        expires = SettingsValidator.Deadline(r.expires_at, clock());
      }
      else if(r.op=="set_timezone") {
        // Only while connecting and only for the session owner; a zone Windows does not know is refused.
        RejectExtras(r,true,false);
        if(!caller.Interactive) throw new ArgumentException("interactive_required");
        RequireOwner(r,caller,false);
        if(state!="connecting") throw new InvalidOperationException("inactive_session");
        // Zones.WindowsId returning null means the zone is unknown; an Apply failure becomes
        // timezone_failed.
        string fault = Zones.WindowsId(r.zone) == null ? "invalid_zone" : null;
        if(fault == null) { try { timezone.Apply(r.zone); } catch { fault = "timezone_failed"; } }
        // A refusal in the body rather than an exception.
        if(fault != null) { VpnReply bad = Reply(); bad.ok=false; bad.error=fault; return bad; }
      }
      else if(r.op=="disconnect") {
        RejectExtras(r,true,false);
        // With no session, anyone authorized may run the cleanup; with one, RequireOwner lets an
        // administrator override a SID or session mismatch.
        if(owner != null) RequireOwner(r,caller,true);
        try {
          runtime.Stop(); runtime.RemoveProtection();
          if(persist!=null) persist(null,null,null);
          owner=null; session=null; address=null; direct=null; routing=null; corpHeld=false; directUnknown=false; state="disconnected"; suspendedAt=null; restoredAt=null; EndUpdate();
        } catch {
          // owner is kept, so the session remains held, and a later disconnect can retry.
          state="cleanup_failed";
          throw new InvalidOperationException("disconnect_cleanup_failed");
        }
        // The timezone is restored only after a successful cleanup.
        try { timezone.Restore(); } catch {}
        Release();
      }
      else throw new ArgumentException("unknown_operation");
      return Reply();
    } }

    // A ProtectionDiagnosticException carries its own code; an InvalidOperationException whose
    // message passes the vocabulary check is passed on; anything else is reduced to type and HRESULT.
    static string SafeDetail(Exception failure) {
      // For example, a non-InvalidOperationException with HResult 0x80004005 gives
      // "_<TypeName>_80004005"; the HResult is formatted as unsigned, eight hex digits.
      ProtectionDiagnosticException e = failure as ProtectionDiagnosticException;
      if(e != null) return "_" + e.SafeCode;
      if(failure is InvalidOperationException && SafeCode(failure.Message)) return "_" + failure.Message;
      return "_" + failure.GetType().Name + "_" + ((uint)failure.HResult).ToString("X8",CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits or underscores: "protection_failed" passes, while a
    /// message containing a space or a path fails.
    /// </summary>
    public static bool SafeCode(string s) { return !string.IsNullOrEmpty(s) && s.Length <= 64 && s.All(c => (c>='a' && c<='z') || (c>='A' && c<='Z') || (c>='0' && c<='9') || c=='_'); }
    // Operations that carry no settings reject any that are sent.
    private static void RejectExtras(VpnRequest r, bool sessionAllowed, bool expiryAllowed) {
      // sessionAllowed admits session_id and expiryAllowed admits expires_at; every
      // settings-bearing field is refused.
      bool allowed = r.settings==null && r.routing==null && r.private_key==null && r.direct==null && (sessionAllowed || r.session_id==null) && (expiryAllowed || r.expires_at==null);
      if(!allowed) throw new ArgumentException("unexpected_fields");
    }
    // A network change re-checks the corp adapters while the tunnel runs; new adapters are held
    // until the app refreshes, vanished ones are dropped from the loaded rules.
    public void NetworkChanged() {
      lock(gate) {
        // Acts only on a connecting session whose direct plan is in corp mode.
        if(owner == null || state != "connecting" || direct == null || !direct.CorpMode) return;
        try {
          List<CorpAdapter> now = runtime.DiscoverCorp() ?? new List<CorpAdapter>();
          List<CorpAdapter> installed = direct.Corp ?? new List<CorpAdapter>();
          // acted keeps the adapters found now that match an installed one. Example: installed
          // {A,B}, found {A,C} gives acted {A}; C is held and B is dropped from the rules.
          List<CorpAdapter> acted = now.Where(f => installed.Any(c => CorpAdapters.Same(new[]{c},new[]{f}))).ToList();
          bool held = acted.Count < now.Count;
          if(held && !corpHeld) ServiceLog.Append("direct_corp_held new=" + (now.Count - acted.Count).ToString(CultureInfo.InvariantCulture));
          corpHeld = held;
          // Rules are reloaded only when adapters vanished, not when new ones are merely held.
          if(CorpAdapters.Same(acted, installed)) return;
          DirectPlan rebased = direct.With(acted);
          runtime.Reprotect(rebased);
          direct = rebased;
          ServiceLog.Append("direct_refresh corp=" + acted.Count.ToString(CultureInfo.InvariantCulture) + " full=" + acted.Count(c => c.Full).ToString(CultureInfo.InvariantCulture));
        } catch(Exception failure) { ServiceLog.Append("direct_refresh_failed" + SafeDetail(failure)); }
      }
    }
    private void RequireOwner(VpnRequest r, Caller caller, bool admin) {
      // A missing owner is always refused. Otherwise a SID or session mismatch is refused unless
      // admin is set and the caller is an administrator.
      if(owner==null || (owner!=caller.Sid || session!=r.session_id) && (!admin || !caller.Administrator)) throw new InvalidOperationException("session_owner_mismatch");
    }
    private VpnReply Reply() {
      ITunnelPath path = runtime as ITunnelPath;
      bool mid = state=="connecting" && path != null;
      // A DirectReply with direct status is used only while a session holds an active direct plan.
      VpnReply r = owner != null && direct != null && direct.Active ? new DirectReply { direct = DirectStatus.Of(direct, corpHeld) } : new VpnReply();
      // handshake_verified and the transport fields are reported only in the connecting state.
      r.state=state; r.session_id=session; r.handshake_verified=state=="connecting" && runtime.HasHandshake();
      r.protection_active=owner != null && runtime.ProtectionHealthy();
      r.lease_expires_at = owner!=null ? expires.ToUniversalTime().ToString("o") : null;
      r.transport = mid ? path.EngineTransport : "";
      r.relayed = mid && path.EngineRelayed;
      r.probe_note = runtime.ProbeNote;
      ITunnelVerified v = state == "connecting" ? runtime as ITunnelVerified : null;
      DateTime? at = v == null ? (DateTime?)null : v.LastVerified;
      if(at != null) r.verified_at = at.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
      // Why protection was lifted, reported while no session is held.
      if(owner == null) r.released = released;
      return r;
    }
    /// <summary>
    /// The timezone is handled first, then the failsafes, which may lift protection and clear
    /// owner, then health and lease checks.
    /// </summary>
    public void Tick() { lock(gate) {
      if(owner != null && (state=="connecting" || state=="protection_pending")) faultSince = null;
      else if(owner == null) {
        faultSince = null;
        try { timezone.Restore(); } catch {}
      } else {
        // A faulted session keeps its timezone for FaultZoneHoldSeconds, then it is restored.
        if(faultSince == null) faultSince = clock();
        // Example: faulted at 10:00:00, so the first Tick at or after 10:02:00 restores the zone,
        // and later Ticks restore it again.
        if((clock() - faultSince.Value).TotalSeconds >= FaultZoneHoldSeconds) { try { timezone.Restore(); } catch {} }
      }
      if(owner != null) {
        UpdateFailsafe();
        // owner is checked again because UpdateFailsafe may have just lifted the session.
        if(owner != null) RestartFailsafe();
      }
      if(owner==null) return;
      try {
        // Protection is checked before the state, so even a faulted session is re-faulted as
        // protection_failed when its protection breaks.
        if(!runtime.ProtectionHealthy()) { Fault("protection_failed"); return; }
        if(state!="connecting") return;
        // Sleep grace is applied before the expiry check, so a lease that ran out during a sleep
        // is extended rather than faulted.
        LeaseAcrossSleep();
        if(clock() >= expires) { Fault("lease_expired"); return; }
        if(!runtime.IsHealthy()) Fault("transport_failed");
      } catch {
        Fault("protection_failed");
      }
      // Skipped when any check above faulted the session.
      if(state=="connecting") WatchApp();
    } }
    // A connecting client ends the suspension after UpdateHoldMaxSeconds (or when the clock went
    // back); a session that stays faulted for RestartFailsafeSeconds has its protection lifted.
    private void UpdateFailsafe() {
      if(update == null) return;
      DateTime now = clock();
      if(state=="connecting") {
        if((now - update.Value).TotalSeconds >= UpdateHoldMaxSeconds || now < update.Value) EndUpdate();
        return;
      }
      // Example: hold at 10:00; a fault first seen by Tick at 10:05 is lifted on the first Tick at
      // or after 10:08. A pending connect is never lifted.
      bool cleared = state == "protection_pending" || faultSince == null
        || (now - faultSince.Value).TotalSeconds < RestartFailsafeSeconds
        || (now - liftTried).TotalSeconds < 10;
      if(cleared) return;
      liftTried = now;
      // On failure the session is left intact and liftTried delays the next attempt by 10 s.
      try { runtime.Stop(); runtime.RemoveProtection(); if(persist!=null) persist(null,null,null); }
      catch(Exception x) { ServiceLog.Append("update failsafe: lifting failed" + SafeDetail(x) + ", tried again in 10 s"); return; }
      owner=null; session=null; address=null; direct=null; routing=null; corpHeld=false; directUnknown=false; state="disconnected";
      suspendedAt=null; faultSince=null; EndUpdate(); released = "update";
      try { timezone.Restore(); } catch {}
      ServiceLog.Append("update failsafe: not reconnected " + RestartFailsafeSeconds.ToString(CultureInfo.InvariantCulture) + " s after the update, protection lifted");
      Release();
    }
    // A protection restored at service start is lifted when no client is connecting within
    // RestartFailsafeSeconds.
    private void RestartFailsafe() {
      if(restoredAt == null) return;
      DateTime now = clock();
      // A connecting client is never touched here.
      if(state == "connecting") { restoredAt = null; return; }
      // A clock that went back (now before restoredAt) keeps waiting. Example: restored at
      // 09:00:00 with no connect, the session is lifted at the first Tick at or after 09:03:00.
      bool cleared = state == "protection_pending" || now < restoredAt.Value || (now - restoredAt.Value).TotalSeconds < RestartFailsafeSeconds || (now - liftTried).TotalSeconds < 10;
      if(cleared) return;
      liftTried = now;
      try { runtime.Stop(); runtime.RemoveProtection(); if(persist!=null) persist(null,null,null); }
      catch(Exception x) { ServiceLog.Append("restart failsafe: lifting failed" + SafeDetail(x) + ", tried again in 10 s"); return; }
      owner=null; session=null; address=null; direct=null; routing=null; corpHeld=false; directUnknown=false; state="disconnected";
      suspendedAt=null; faultSince=null; restoredAt=null; released = "restart";
      try { timezone.Restore(); } catch {}
      ServiceLog.Append("restart failsafe: not reconnected " + RestartFailsafeSeconds.ToString(CultureInfo.InvariantCulture) + " s after the service started, protection lifted");
      Release();
    }
    // An app missing under a live connection is relaunched: at most three times per session,
    // at most one look in three seconds, at least 30 s apart.
    private void WatchApp() { try {
      DateTime t = clock();
      // With checks at least 3 s apart, two consecutive misses are needed before a relaunch.
      if((t - lastAppCheck).TotalSeconds < 3) return;
      lastAppCheck = t;
      if(apps.Running(owner)) { appMissing = 0; return; }
      if(++appMissing < 2) return;
      // A new session id restarts the relaunch budget.
      if(relaunchSession != session) { relaunchSession = session; relaunches = 0; lastRelaunch = DateTime.MinValue; }
      if(relaunches >= 3 || (t - lastRelaunch).TotalSeconds < 30) return;
      relaunches++; lastRelaunch = t; appMissing = 0;
      apps.Launch(owner);
    } catch {} }
    /// <summary>
    /// The reason becomes the state; owner and protection are untouched. If Stop throws, the state
    /// becomes stop_failed_protection_retained.
    /// </summary>
    public void Fault(string reason) { lock(gate) { state=reason; try { runtime.Stop(); } catch {state="stop_failed_protection_retained";} } }
    // A suspend is remembered so the lease gets a grace period on waking.
    public void Suspend() { lock(gate) { suspendedAt = clock(); if(owner != null) ServiceLog.Append("power suspend state=" + state); } }
    /// <summary>
    /// Grace is granted on resume only to a connecting session; other states keep their lease as
    /// is.
    /// </summary>
    public void Resume() { lock(gate) {
      suspendedAt = null;
      if(owner == null) return;
      ServiceLog.Append("power resume state=" + state);
      if(state == "connecting") Grace(clock());
    } }
    // Awake time in seconds; wall time running ahead of it by SleepGapSeconds counts as a sleep
    // even without a suspend notification.
    public Func<double> AwakeSeconds;
    /// <summary>
    /// The previous sample of wall time and awake time, compared on the next LeaseAcrossSleep.
    /// </summary>
    private DateTime? seenWall; private double seenAwake;
    private void LeaseAcrossSleep() {
      DateTime now = clock();
      // A suspend left with no resume for SuspendHoldHours no longer counts as a sleep.
      if(suspendedAt != null && (now - suspendedAt.Value).TotalHours >= SuspendHoldHours) { suspendedAt = null; ServiceLog.Append("power suspend with no resume for " + SuspendHoldHours.ToString(CultureInfo.InvariantCulture) + " h: dropped"); }
      bool asleep = suspendedAt != null && (now - suspendedAt.Value) < TimeSpan.FromHours(SuspendHoldHours);
      if(AwakeSeconds != null) {
        double awake = AwakeSeconds();
        // Example: wall time advanced 300 s while awake time advanced 10 s, and 290 ≥ 20, so this
        // counts as a sleep. Gaps are counted only while the last sample lies before the lease
        // expiry.
        if(seenWall != null && seenWall.Value < expires && (now - seenWall.Value).TotalSeconds - (awake - seenAwake) >= SleepGapSeconds) asleep = true;
        seenWall = now; seenAwake = awake;
      }
      if(asleep) Grace(now);
    }
    private void Grace(DateTime now) {
      // Only raises the expiry. Example: expires at 10:00:30 and waking at 10:00:00 moves it to
      // 10:02:00; an expiry of 10:05:00 is left alone.
      DateTime floor = now.AddSeconds(WakeGraceSeconds);
      if(expires >= floor) return;
      expires = floor;
      ServiceLog.Append("lease across a sleep: kept " + WakeGraceSeconds.ToString(CultureInfo.InvariantCulture) + " s from waking for the app to renew");
    }
  }
}
