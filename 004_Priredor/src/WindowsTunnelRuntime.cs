using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Priredor {
    /// <summary>
    /// The runtime the engine drives on Windows: the fail-closed protection (WFP filters of
    /// WfpPlan and Windows Firewall rules of FirewallPlan.Group with outbound blocked), and the
    /// tunnel itself, sing-box.exe (and wstunnel.exe for Carrier) started from EngineConfig and
    /// watched through TunnelReadiness, Liveness and EngineExit.
    /// </summary>
    public sealed class WindowsTunnelRuntime : ITunnelRuntime, ITunnelPath, ITunnelVerified, ITunnelNetwork, IDisposable {
        /// <summary>
        /// Every program, data file and the Runtime folder are found relative to the assembly's own
        /// folder.
        /// </summary>
        public static readonly string Root = Path.GetDirectoryName(typeof(WindowsTunnelRuntime).Assembly.Location);
        public static readonly string RuntimeDirectory = Path.Combine(Root, "Runtime");
        static readonly string BaselineFile = Path.Combine(RuntimeDirectory, "firewall-baseline.json");
        static readonly string ExitFile = Path.Combine(RuntimeDirectory, "engine-exit.txt");
        /// <summary>
        /// One value per firewall profile; the baseline, the block and the health check all cover
        /// these three.
        /// </summary>
        static readonly int[] Profiles = { 1, 2, 4 };
        /// <summary>The programs that keep their way out while everything else is blocked.</summary>
        static readonly string[] FirewallApps = { "sing-box.exe", "wstunnel.exe", "priredor-client.exe" };

        /// <summary>
        /// Guards installed, split, the processes and the per-start state against Stop and Cancel
        /// from other threads.
        /// </summary>
        readonly object gate = new object();
        readonly bool restoring;
        readonly Func<string, string, Process> launch;
        readonly Func<DateTime> clock;
        readonly Func<int, ProbeResult> probe;
        List<WfpFilterSpec> installed;
        List<string> lan = new List<string>();
        DirectPlan split = new DirectPlan();
        string egress;
        TunnelSettings settings;
        Process engine, carrier;
        StringBuilder engineErrors;
        string tun;
        Transport? transport;
        LineSpec line;
        /// <summary>
        /// Set by Cancel from another thread and read in the start loops without the lock.
        /// </summary>
        volatile bool cancelled;
        bool handshake;
        DateTime lastVerified;
        DateTime? verifiedAt;
        int failed, quiet;
        string[] v6Seen = new string[0];

        /// <summary>restoring: a saved session is coming back, so the protection in place is
        /// kept and checked although this process did not install it. The other arguments replace
        /// how programs are started, the clock, the exit probe and the work-VPN discovery (null:
        /// the system's).</summary>
        public WindowsTunnelRuntime(bool restoring, Func<string, string, Process> launch, Func<DateTime> clock, Func<int, ProbeResult> probe, Func<List<CorpAdapter>> corp, Func<List<string>> lanNetworks) {
            this.restoring = restoring;
            this.launch = launch ?? Launch;
            this.clock = clock ?? (() => DateTime.UtcNow);
            this.probe = probe ?? ProbeExit;
            discoverCorp = corp ?? CorpAdapters.Discover;
            discoverLan = lanNetworks ?? (() => LanNetworks.Allowed(LanNetworks.Discover()));
            // The addresses held at construction are the baseline, so NetworkMoved reports only
            // ones gained later.
            v6Seen = GlobalV6();
        }
        readonly Func<List<CorpAdapter>> discoverCorp;
        readonly Func<List<string>> discoverLan;

        public string ProbeNote { get; private set; } = "";
        /// <summary>
        /// Copied to a local first, since Stop may set the field to null between the test and the
        /// use.
        /// </summary>
        public string EngineTransport { get { var t = transport; return t == null ? "" : t.Value.ToString().ToLowerInvariant(); } }
        public bool EngineRelayed { get { var l = line; return l != null && l.Via != null; } }
        public DateTime? LastVerified { get { return verifiedAt; } }

        // ---- protection ----

        public void Protect(TunnelSettings s, DirectPlan direct, Routing routing) {
            // A connect begins here, Start follows: a cancel accepted from now on ends it.
            cancelled = false;
            ConnectPhase.Set("protect");
            lock (gate) {
                settings = s;
                // Read before the tunnel exists, and lan before Install, because the WFP plan is
                // built from lan.
                egress = DefaultRouteInterface();
                lan = discoverLan();
                Install(direct);
                ProtectFirewall();
            }
        }

        /// <summary>
        /// Replaces only the WFP plan; the firewall rules and profile settings stay as they are.
        /// </summary>
        public void Reprotect(DirectPlan direct) { lock (gate) Install(direct); }

        void Install(DirectPlan direct) {
            split = direct ?? new DirectPlan();
            var plan = WfpPlan.Build(Root, lan, BrowserEngine.Find(), direct, File.Exists(Path.Combine(Root, "wstunnel.exe")));
            try { using (var wfp = new WfpEngine()) wfp.Install(plan); }
            catch (Exception failure) { throw ProtectionDiagnosticException.Policy(failure); }
            // Kept only after the install succeeded; a failure leaves the previous list.
            installed = plan;
        }

        public bool ProtectionHealthy() {
            lock (gate) {
                // When restoring, filters this process did not install are checked against the
                // base plan; otherwise nothing installed means unhealthy.
                var plan = installed ?? (restoring ? WfpPlan.Build(Root) : null);
                if (plan == null) return false;
                try {
                    using (var wfp = new WfpEngine())
                        if (!plan.Where(f => !f.Permit).All(f => wfp.Exists(f.Key))) return false;
                    dynamic policy = Policy();
                    var own = OwnRules(policy);
                    // Also needs every own rule and each profile's default outbound still at block
                    // (0); any COM failure counts as unhealthy.
                    return FirewallApps.All(a => own.Contains(RuleName(a))) && Profiles.All(p => (int)policy.DefaultOutboundAction[p] == 0);
                } catch { return false; }
            }
        }

        /// <summary>
        /// With installed null, RemoveAll falls back to the base plan.
        /// </summary>
        public void RemoveProtection() { lock (gate) { RemoveAll(installed); installed = null; } }

        /// <summary>`BrinoTra.exe --remove-protection`: everything any version of the service put
        /// up, WFP and firewall, whatever this process knows.</summary>
        public static void RemoveAllProtection() { RemoveAll(null); }

        static void RemoveAll(List<WfpFilterSpec> plan) {
            using (var wfp = new WfpEngine()) wfp.Remove(plan ?? WfpPlan.Build(Root));
            ClearFirewall();
        }

        static dynamic Policy() { return Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)); }
        static string RuleName(string app) { return FirewallPlan.Group + "." + Path.GetFileNameWithoutExtension(app); }
        static HashSet<string> OwnRules(dynamic policy) {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (dynamic rule in policy.Rules) {
                string group = rule.Grouping;
                // Rules in either group count as own, so ClearFirewall removes both kinds.
                if (group == FirewallPlan.Group || group == FirewallPlan.LegacyGroup) names.Add((string)rule.Name);
            }
            return names;
        }

        // The firewall half: the profiles' settings are saved once (the baseline the uninstaller
        // and NetFix restore), then outbound is blocked except for the tunnel's own programs.
        void ProtectFirewall() {
            dynamic policy = Policy();
            // Written only when absent: a second Protect, with outbound already blocked, must not
            // record the blocked state as the baseline.
            if (!File.Exists(BaselineFile)) {
                var rows = Profiles.Select(p => new FirewallBaseline { profile = p, enabled = (bool)policy.FirewallEnabled[p], outbound = (int)policy.DefaultOutboundAction[p], inbound = (int)policy.DefaultInboundAction[p] }).ToArray();
                File.WriteAllText(BaselineFile, new JavaScriptSerializer().Serialize(rows));
            }
            var present = OwnRules(policy);
            for (int i = 0; i < FirewallApps.Length; i++) {
                // Present rules are skipped, so repeating Protect adds no duplicates.
                if (present.Contains(RuleName(FirewallApps[i]))) continue;
                try {
                    dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true));
                    rule.Name = RuleName(FirewallApps[i]); rule.Grouping = FirewallPlan.Group;
                    rule.ApplicationName = Path.Combine(Root, FirewallApps[i]);
                    rule.Direction = 2; rule.Action = 1; rule.Enabled = true;   // outbound, allow
                    policy.Rules.Add(rule);
                } catch (Exception failure) { throw ProtectionDiagnosticException.Rule(i, failure); }
            }
            // Runs after the allow rules are added, so the tunnel's programs already have their
            // way out when the block applies.
            foreach (var p in Profiles) {
                try { policy.FirewallEnabled[p] = true; policy.DefaultOutboundAction[p] = 0; }   // block
                catch (Exception failure) { throw ProtectionDiagnosticException.Profile(p, failure); }
            }
        }

        static void ClearFirewall() {
            dynamic policy = Policy();
            // Own rules go even when no baseline was saved.
            foreach (var name in OwnRules(policy)) policy.Rules.Remove(name);
            if (!File.Exists(BaselineFile)) return;
            foreach (var row in new JavaScriptSerializer().Deserialize<FirewallBaseline[]>(File.ReadAllText(BaselineFile)) ?? new FirewallBaseline[0]) {
                // Throws with the file still in place; rows before the bad one are already
                // applied.
                if (!Profiles.Contains(row.profile)) throw new InvalidDataException("invalid_baseline");
                policy.FirewallEnabled[row.profile] = row.enabled;
                policy.DefaultOutboundAction[row.profile] = row.outbound;
                policy.DefaultInboundAction[row.profile] = row.inbound;
            }
            // Deleted only after every row is restored, so the next Protect records a fresh
            // baseline.
            File.Delete(BaselineFile);
        }

        public List<CorpAdapter> DiscoverCorp() { return discoverCorp(); }

        // ---- the tunnel ----

        public void Start(ConnectPlan plan) {
            // The probe checks the exit of the line started now (a reconnect may keep the protection).
            settings = plan.Settings;
            var now = clock();
            var direct = plan.Line;
            var available = TransportPlan.Available(plan.Settings, direct);
            var lines = Lines(direct, plan.Abroad, now);
            Exception last = null;
            // Every way to the line is tried with one transport before the next transport.
            foreach (var t in TransportPlan.Order(null, DateTime.MinValue, now, available)) {
                foreach (var candidate in lines) {
                    if (cancelled) throw new InvalidOperationException("cancelled");
                    try { StartOne(plan, t, candidate); return; }
                    catch (Exception failure) { last = failure; Stop(); if (cancelled) throw new InvalidOperationException("cancelled"); }
                }
            }
            // No transport available or no line to try gives no_transport; otherwise the last
            // failure propagates.
            throw last ?? new InvalidOperationException("no_transport");
        }

        // The ways to the line, best first: its published relays by connect time, and the line
        // itself, first only when it is clearly faster (abroad the line is dialled directly).
        static List<LineSpec> Lines(LineSpec line, bool abroad, DateTime now) {
            var relays = abroad ? new LineSpec[0] : SignedEntries.RelayedAll(line, now);
            if (relays.Length == 0) return new List<LineSpec> { line };
            // The line's own host is timed in the same call, on the same port and timeout, so the
            // times compare.
            var ms = TransportPlan.TcpConnectTimes(relays.Select(r => r.Via).Concat(new[] { line.Host }).ToArray(), line.Port, TransportPlan.ViaTimeoutMs);
            var vias = TransportPlan.OrderVias(relays.Select(r => r.Via).ToArray(), ms);
            double best, own;
            // A host with no time passes null to DirectFirst.
            bool directFirst = TransportPlan.DirectFirst(ms.TryGetValue(vias[0], out best) ? best : (double?)null, ms.TryGetValue(line.Host, out own) ? own : (double?)null);
            var ordered = vias.Select(line.WithVia).ToList();
            // With vias A and B and the line not faster: [line via A, line via B, line].
            ordered.Insert(directFirst ? 0 : ordered.Count, line);
            return ordered;
        }

        static string PhaseName(Transport t) { return t.ToString().ToLowerInvariant(); }

        void StartOne(ConnectPlan plan, Transport t, LineSpec chosen) {
            ConnectPhase.Set("adapter_" + PhaseName(t));
            var name = OwnAdapters.Pick(tun);
            var log = Path.Combine(RuntimeDirectory, TunnelReadiness.TransportLogName(t));
            var host = new EngineConfig.Host {
                TunName = name, InstallDir = Root, WindowsDir = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows",
                GeositePath = Path.Combine(Root, "geosite-cn.srs"), GeoipPath = Path.Combine(Root, "geoip-cn.srs"),
                LogPath = log, CachePath = Path.Combine(RuntimeDirectory, "engine-cache.db"), CarrierBindInterface = egress,
                SharedRoots = new[] { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramData") }.Where(r => r != null).ToArray(),
                BrowserEngine = BrowserEngine.Find(), LanExclusions = LanNetworks.RouteExclusions(lan),
                DirectApps = split.Apps, PacBlock = split.PacBlock, Corp = split.CorpLan, OfficeLanOff = !split.OfficeLan
            };
            var config = Path.Combine(RuntimeDirectory, "engine.json");
            var linePlan = new ConnectPlan { Line = chosen, Routing = plan.Routing, Settings = plan.Settings, PrivateKey = plan.PrivateKey, Expires = plan.Expires, DownMbps = plan.DownMbps, Abroad = plan.Abroad };
            File.WriteAllText(config, EngineConfig.Build(linePlan, t, host), new UTF8Encoding(false));
            // Removed so the exit check below sees only this start's output.
            if (File.Exists(log)) File.Delete(log);
            lock (gate) {
                line = chosen; transport = t; tun = name; handshake = false; verifiedAt = null; failed = 0; quiet = 0;
                // For Carrier, wstunnel.exe is started before the engine.
                if (t == Transport.Carrier) carrier = launch(Path.Combine(Root, "wstunnel.exe"), EngineConfig.CarrierArguments(chosen));
                engineErrors = new StringBuilder();
                engine = launch(Path.Combine(Root, "sing-box.exe"), "run -c \"" + config + "\"");
                // This attempt's builder, captured so the handler never writes into a later
                // attempt's builder.
                var errors = engineErrors;
                // An injected launcher may not redirect stderr; BeginErrorReadLine would then
                // throw.
                if (engine.StartInfo.RedirectStandardError) {
                    engine.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
                    engine.BeginErrorReadLine();
                }
            }
            // The adapter must come up with the tunnel address before anything is probed.
            var until = DateTime.UtcNow.AddSeconds(TransportPlan.AdapterSeconds);
            // A local copy, since Cancel's Stop sets engine to null while this loop runs.
            var started = engine;
            while (!Ready(name)) {
                if (cancelled) throw new InvalidOperationException("cancelled");
                if (started.HasExited || DateTime.UtcNow > until) {
                    // Gives the process up to a second to exit and flush before HasExited and
                    // stderr are read.
                    started.WaitForExit(1000);
                    string stderr; lock (engineErrors) stderr = engineErrors.ToString();
                    bool logEmpty = !File.Exists(log) || new FileInfo(log).Length == 0;
                    var code = EngineExit.Code(started.HasExited, stderr, logEmpty);
                    var clean = EngineExit.Clean(stderr + (logEmpty ? "" : "\n" + ReadShared(log)));
                    SaveExit(code + "\n" + EngineExit.Reason(clean) + "\n" + clean);
                    throw new InvalidOperationException(code);
                }
                Thread.Sleep(200);
            }
            ConnectPhase.Set("probe_" + PhaseName(t));
            var seconds = t == Transport.Carrier ? TransportPlan.CarrierProbeSeconds : t == Transport.Hy2 ? TransportPlan.Hy2ProbeSeconds : t == Transport.CdnWs ? TransportPlan.CdnWsProbeSeconds : TransportPlan.RealityProbeSeconds;
            // The grace of Liveness runs from here: an unverified start has that long to verify.
            lastVerified = clock();
            // A failed probe does not fail the start; Liveness decides within its grace.
            if (probe(seconds) == ProbeResult.Verified) { handshake = true; verifiedAt = lastVerified; }
        }

        static string ReadShared(string file) {
            // FileShare lets the engine keep writing, or delete, the log while it is read.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }

        static void SaveExit(string text) { try { File.WriteAllText(ExitFile, text); } catch { } }

        /// <summary>The last time the engine's adapter did not come up, for diagnose; "" if none.</summary>
        public static string LastEngineExit() {
            try { return File.Exists(ExitFile) ? File.ReadAllText(ExitFile).Trim() : ""; } catch { return ""; }
        }

        static bool Ready(string name) {
            try {
                return NetworkInterface.GetAllNetworkInterfaces().Any(n => TunnelReadiness.Matches(name, n.Name, n.OperationalStatus == OperationalStatus.Up,
                    n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString())));
            } catch { return false; }
        }

        static Process Launch(string file, string arguments) {
            // Stderr is redirected so StartOne can collect the engine's errors.
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, WorkingDirectory = RuntimeDirectory };
            try { return Process.Start(info); }
            catch (Win32Exception failure) { throw new InvalidOperationException(EngineExit.StartFailure(failure.NativeErrorCode)); }
        }

        /// <summary>The exit as https://1.0.0.1/cdn-cgi/trace sees it through the tunnel, checked
        /// against settings.expected_exit_ipv4. The setting PRIREDOR_PROBE_URL replaces the URL.</summary>
        ProbeResult ProbeExit(int seconds) {
            string outcome;
            try {
                var request = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("PRIREDOR_PROBE_URL") ?? "https://" + EngineConfig.ProbeTarget + "/cdn-cgi/trace");
                // Both timeouts are in milliseconds; with no proxy the request follows routing,
                // through the tunnel.
                request.Timeout = seconds * 1000; request.ReadWriteTimeout = seconds * 1000; request.Proxy = null;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    outcome = SafeProbeDiagnostic.Outcome((int)response.StatusCode, reader.ReadToEnd(), settings == null ? null : settings.expected_exit_ipv4);
            } catch (Exception failure) { outcome = SafeProbeDiagnostic.Failure(failure); }
            ProbeNote = outcome;
            // Any outcome other than "verified", failures included, is Failed.
            return outcome == "verified" ? ProbeResult.Verified : ProbeResult.Failed;
        }

        public bool IsHealthy() {
            var e = engine; var c = carrier;
            if (e == null || e.HasExited || (c != null && c.HasExited) || !Ready(tun)) return false;
            long received;
            bool holds = Liveness.Check(clock(), ref lastVerified, ref failed, ref quiet, () => -1L, probe, out received);
            // A check with no failed or quiet count and a verified probe marks the start verified.
            if (failed == 0 && quiet == 0 && ProbeNote == "verified") { handshake = true; verifiedAt = lastVerified; }
            return holds;
        }

        public bool HasHandshake() { return handshake; }

        /// <summary>
        /// Set before Stop, so the start loops see it once the processes are gone.
        /// </summary>
        public void Cancel() { cancelled = true; Stop(); }

        public void Stop() {
            lock (gate) {
                foreach (var p in new[] { engine, carrier })
                    if (p != null) { try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { } p.Dispose(); }
                engine = null; carrier = null; transport = null; handshake = false; verifiedAt = null;
            }
        }

        public void Dispose() { Stop(); }

        // ---- network ----

        static string[] GlobalV6() {
            try {
                return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal && !IPAddress.IsLoopback(a))
                    .Select(a => a.ToString()).OrderBy(a => a, StringComparer.Ordinal).ToArray();
            } catch { return new string[0]; }
        }

        /// <summary>True when the machine now holds global IPv6 addresses it did not hold before.</summary>
        public bool NetworkMoved() {
            var now = GlobalV6();
            // Only gains count: seen {a}, now {a, b} is true; now {} is false. The baseline moves
            // on every call.
            bool moved = now.Except(v6Seen).Any();
            v6Seen = now;
            return moved;
        }

        static string DefaultRouteInterface() {
            try {
                // The first up, non-loopback adapter with an IPv4 gateway, skipping the tunnel's
                // own by name prefix; null if none.
                var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && !n.Name.StartsWith(EngineConfig.TunName, StringComparison.OrdinalIgnoreCase)
                    && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork));
                return nic == null ? null : nic.Name;
            } catch { return null; }
        }

        // ---- files ----

        /// <summary>Refuses (InvalidOperationException) a path that is, or lies under, a link or
        /// junction, or that anyone but SYSTEM and the administrators may change.</summary>
        public static void VerifyProtectedPath(string path) {
            // Checks the path and every ancestor up to the root, where GetDirectoryName returns
            // null.
            for (var p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
                if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("unsafe_path");
            if (!File.Exists(path) && !Directory.Exists(path)) throw new InvalidOperationException("unsafe_path");
            AuthorizationRuleCollection rules;
            try {
                rules = (Directory.Exists(path) ? (FileSystemSecurity)Directory.GetAccessControl(path) : File.GetAccessControl(path)).GetAccessRules(true, true, typeof(SecurityIdentifier));
            } catch (PlatformNotSupportedException) { UnixOwnerOnly(path); return; }
            var trusted = new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.CreatorOwnerSid }.Select(t => new SecurityIdentifier(t, null)).ToList();
            trusted.Add(new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"));   // TrustedInstaller
            // Only Allow rules with a write bit matter; read rights and Deny rules pass.
            const FileSystemRights Writes = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
            foreach (FileSystemAccessRule rule in rules)
                if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & Writes) != 0 && !trusted.Contains((SecurityIdentifier)rule.IdentityReference))
                    throw new InvalidOperationException("unsafe_path");
        }

        [DllImport("libc", EntryPoint = "stat", SetLastError = true)]
        static extern int UnixStat(string path, byte[] buffer);

        // Where the file system has no ACLs (Mono on Linux, x86-64): owned by root and writable by no one else.
        static void UnixOwnerOnly(string path) {
            var buffer = new byte[256];
            if (UnixStat(path, buffer) != 0) throw new InvalidOperationException("unsafe_path");
            // Offsets of st_mode and st_uid in the x86-64 struct stat.
            uint mode = BitConverter.ToUInt32(buffer, 24), uid = BitConverter.ToUInt32(buffer, 28);
            if (uid != 0 || (mode & 0x12) != 0) throw new InvalidOperationException("unsafe_path");   // group/other write
        }

        /// <summary>Full control for SYSTEM and the administrators only, nothing inherited.</summary>
        public static FileSecurity PrivateFileAcl() {
            var security = new FileSecurity();
            // Protected, and inherited rules are not copied, so only the two rules below apply.
            security.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            return security;
        }
    }
}
