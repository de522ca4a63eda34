/*
 * Holds the client's view of one device connection and reports every change through Show, which
 * updates Summary and Detail and raises Changed. Server calls go through Api, which turns a
 * version revocation into a single "needs_update" error and shows other refusals unless quiet.
 * Calls to the local service go through Local, which keeps Session and LatestLocal in step with
 * each accepted reply that carries a state. Sleep and wake times feed Breaks, and transport events
 * from a reply become Interruptions. A failed connect may be retried on a timer whose wait is
 * paced per error code and tied to a generation number. Status reads the service state and renews
 * or reconnects when the lease has lapsed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Web.Script.Serialization;

namespace Priredor {
    // Keeps connection state and talks to the Go core.
    public sealed partial class Connection {
        /// <summary>
        /// Raised by Show after Summary or Detail may have changed; it fires even when neither
        /// argument was given.
        /// </summary>
        public event Action Changed;
        private readonly SecureState storage;
        private readonly GoBridge bridge;
        private readonly ServiceBridge vpn;
        public DeviceState State;
        /// <summary>
        /// Seconds a reconnect must already have lasted before HeldOfflineDue reports it.
        /// </summary>
        public const int HeldOfflineNoticeSeconds = 60;
        public const string HeldOfflineTitle = "蜂速正在重连，电脑暂时上不了网";
        public const string HeldOfflineText = "为了不漏出你的真实网络，连回来之前其他软件也暂时上不了网。点这里查看；急用网络就点「断开」。";
        public const string IPv6LeakNote = "检测到 IPv6 绕过了蜂速，Claude 可能看到本机网络。请点「修复网络」后重新连接，还在就点「提交工单」。";
        public List<ServerLine> Lines = ServerLines.Builtin();
        /// <summary>
        /// Upper bound on how many interruption cards ReportTransportEvents records from one reply.
        /// </summary>
        public const int TransportEventsPerReply = 32;
        public RoutingPrefs Prefs;
        public string Session;
        public bool ExitVerified;
        public bool Busy;
        public bool Connecting;
        public bool BackgroundBusy;
        public int AiDomainCount;
        public bool LinesListed;
        public string LinesV;
        private DateTime linesFetched = DateTime.MinValue;
        /// <summary>
        /// Seconds since linesFetched; while that is still DateTime.MinValue the age is very large,
        /// so the line list reads as stale.
        /// </summary>
        public double LinesAge { get { return (DateTime.UtcNow - linesFetched).TotalSeconds; } }
        public string LastRenewError = "";
        public string LastError = "";
        public string LastFailure = "";
        public string LastReconnectStep = "";
        private string inPlaceFailure = "";
        public string ReconnectReason = "";
        public string Summary = "";
        public string Detail = "";
        /// <summary>
        /// Multiplies every connect retry wait computed in ScheduleConnectRetry; 1 leaves the
        /// computed wait unchanged.
        /// </summary>
        public double ReconnectPace = 1;

        // Injected by tests so time, wake-ups and timer waits are deterministic.
        public Func<DateTime> Clock = () => DateTime.UtcNow;
        public BreakTracker Breaks = new BreakTracker();
        public InterruptionQueue Interruptions = new InterruptionQueue();
        private DateTime interruptionsSentAt = DateTime.MinValue;
        public Func<bool> Online = NetworkWatch.Online;
        public double RetryIn = 5;
        public ClientLog Log = new ClientLog();
        /// <summary>
        /// Tracks repeats of the same error code; when it returns a value, ScheduleConnectRetry
        /// uses that as the wait in place of the attempt-based delay.
        /// </summary>
        private readonly SameErrorPace connectPace = new SameErrorPace();
        private DateTime? offlineSince;
        public Dictionary<string, object> LatestLocal;
        public Func<bool> FollowTimezone = () => LaunchPrefs.Load().FollowTimezone;
        public Func<bool> FollowRegion = () => LaunchPrefs.Load().FollowRegion;
        public int RenewFailures;
        public List<ProxyLeft> LastProxyLeft = new List<ProxyLeft>();
        private readonly ReconnectFlap Flap = new ReconnectFlap();
        public int? ConnectStep, FailedStep;
        public DateTime? FailedAt;
        public DateTime? ExitDownSince, ExitLastCheck, ExitNextCheck;
        public bool WokeUp;
        public bool ConnectHeld;
        public string ExitTimezone = "";
        public string ExitPending, LaunchPrefsPath;
        private bool exitChangeAccepted;
        public DateTime? OwnIPChangeUntil;
        public bool Reconnecting, DisconnectRequested, WaitingForNetwork;
        public DateTime? ReconnectingSince;
        public DirectPolicy DirectRemote = new DirectPolicy();
        public string DirectNote = "";
        public Func<ICollection<string>, ProxyVerdict> ProxyLive = ProxyCheck.Live;
        public ConnectRetry Retry;
        public Func<Task> RetryConnect;
        /// <summary>
        /// Bumped on each schedule and end of a retry, so a waiting RetryAfter holding an older
        /// number no longer matches.
        /// </summary>
        private int retryGeneration;
        private bool retryTry;
        /// <summary>
        /// Token for the retry wait now pending; replacing it cancels the previous one.
        /// </summary>
        private CancellationTokenSource retryWait;
        private DateTime? retryOfflineSince;
        public ServerLine LastListedLine;
        // Which plan edition this device connected under. A switch between free and paid runs a fresh
        // test run instead of repairing the line the tunnel was built for.
        public Dictionary<string, object> SessionSettings;
        public Dictionary<string, object> HealthyLocal;
        private readonly AccountStatus accountStatus = new AccountStatus();
        public DateTime LastRefresh = DateTime.MinValue;

        // Sleep and abnormal shutdown are different: absence of the ordinary stopped marker alone
        // cannot distinguish a crash from a manually killed core that never received Deactivate.
        public bool Asleep, QuietReconnect;
        public DateTime? SleptAt, WokeAt, WokeConnected;
        private DateTime nodesFetched = DateTime.MinValue, nodesTried = DateTime.MinValue;
        public int VerifyExitNoRetryAfterSeconds = 10;
        private DateTime credentialsChecked = DateTime.UtcNow;
        public Func<string, Task<bool>> CloseAIAppsSilently = why => Task.FromResult(true);
        public string ClaudeGuardNote = "";
        private CancellationTokenSource nap;

        /// <summary>
        /// True only while a dedicated line is in use and now is before OwnIPChangeUntil; a null
        /// OwnIPChangeUntil always gives false.
        /// </summary>
        public bool OwnIPChangeApplies(DateTime now) {
            return OwnIPChangeUntil.HasValue && now < OwnIPChangeUntil.Value && Prefs.Line == "dedicated";
        }

        /// <summary>
        /// Needs both a pending exit and a live session; it clears ExitPending, so a second call
        /// returns false until a new exit is pending.
        /// </summary>
        public bool AcceptExitChange() {
            if (ExitPending == null || Session == null) return false;
            ExitPending = null;
            exitChangeAccepted = true;
            ReconnectReason = "exit_accepted";
            Log.Append("reconnect", "another exit accepted by the customer");
            return true;
        }

        /// <summary>
        /// Example: reconnecting with since 60 s before now gives true, 59 s gives false; not
        /// reconnecting or no start time always gives false.
        /// </summary>
        public static bool HeldOfflineDue(DateTime? since, DateTime now, bool reconnecting) {
            return reconnecting && since.HasValue && (now - since.Value).TotalSeconds >= HeldOfflineNoticeSeconds;
        }

        /// <summary>
        /// Ignored without a session or when already asleep, so the first sleep time is kept and
        /// Breaks sees one sleep per wake.
        /// </summary>
        public void GoingToSleep(DateTime utcNow) {
            if (Session == null || Asleep) return;
            Asleep = true; SleptAt = utcNow;
            Breaks.Sleep(utcNow);
            Log.Append("sleep", "going to sleep");
        }
        public void Woke(DateTime utcNow, DateTime? sleptFrom) {
            // When no sleep was recorded but the caller knows when it began, that time is
            // back-filled so Breaks still gets a matching Sleep before Wake.
            if (!Asleep && sleptFrom.HasValue) { SleptAt = sleptFrom; Breaks.Sleep(sleptFrom.Value); }
            Asleep = false; Breaks.Wake(utcNow); WokeAt = utcNow;
            // Marks the wake as connected only when a session exists; without one the wake is
            // recorded but not logged.
            WokeConnected = Session == null ? (DateTime?)null : utcNow;
            if (Session == null) return;
            WokeUp = true;
            // Seconds are clamped at zero; sleeping at 10:00:00 and waking at 10:02:05 logs "slept
            // 125 s".
            Log.Append("wake", "slept " + (SleptAt.HasValue ? (int)Math.Max(.0, (utcNow - SleptAt.Value).TotalSeconds) : 0) + " s");
        }
        public Func<Task<bool>> ConfirmSwitch;
        /// <summary>
        /// 0 when idle, 1 while an IPv6 probe is running; CheckIPv6Later swaps it atomically.
        /// </summary>
        private int ipv6Checking;
        public bool VersionAnswered;
        public volatile bool CancelRequested;
        public string ChromeLocale;
        public bool ChromeLanguageApplied;
        private string chromeLanguageFailure;
        public ProxyResult LastProxyScan;
        public Dictionary<string, object> SentDirect;
        public bool DirectOld;
        private ProxyCleaner userCleaner;
        public int ConnectAttempts;
        private bool measuring;
        public string DownlinkPath;
        private string latencyPath;
        private LatencyRecord latency;
        private bool latencyLoaded;
        private bool timing;
        public string LinePathsPath;
        private LinePaths linePaths;
        public bool SessionAbroad;
        public DirectConnect.Plan LastDirect;
        private ProxyVerdict pacCache;
        private string pacKey;
        public BlockedApp DirectHint;
        private bool rechecking;
        private string recheckKey;
        private DateTime recheckAt;
        public bool AuthUnreachable;
        public string AuthError;
        public bool FxisvWaiting;
        public bool Revoked;
        private Task pendingDisconnect;
        public string FallbackReason;
        public string ConnectedExit;
        public DateTime? ConnectedAt;
        private bool entriesSynced;
        private bool forceFreshConnect;
        public MobileSetup Mobile;
        public string MobileError;
        public bool MobileLoading;
        public string FullPeer;
        public string ClearError;
        public DateTime? LeaseHeldSince;

        /// <summary>
        /// Takes shared storage and both bridges; Prefs is the caller's object, so later changes to
        /// it show up here.
        /// </summary>
        public Connection(SecureState storage, GoBridge bridge, ServiceBridge vpn, RoutingPrefs prefs) {
            this.storage = storage;
            this.bridge = bridge;
            this.vpn = vpn;
            Prefs = prefs;
            // The saved sign-in, if any, so a start finds the account it was left with.
            State = storage.Load();
            // Runs after State is loaded.
            AdoptSavedNodes();
        }
        /// <summary>
        /// A null argument keeps the current text, so Show() alone just re-raises Changed.
        /// </summary>
        public void Show(string summary = null, string detail = null) {
            if (summary != null) Summary = summary;
            if (detail != null) Detail = detail;
            if (Changed != null) Changed();
        }

        // Adds the application version once; every Login and Connect call is then on the server's record.
        public static Dictionary<string, object> WithClient(object request) {
            // A round trip through JSON turns any request object, anonymous ones included, into a
            // mutable map; a null result becomes an empty map.
            JavaScriptSerializer json = new JavaScriptSerializer();
            Dictionary<string, object> map = json.Deserialize<Dictionary<string, object>>(json.Serialize(request))
                ?? new Dictionary<string, object>();
            if (!map.ContainsKey("client_version")) { Version v = Assembly.GetEntryAssembly() != null
                ? Assembly.GetEntryAssembly().GetName().Version : new Version(0, 0);
                // Build is -1 when the version has only two parts, so Math.Max gives "0.0.0" for
                // the fallback Version(0, 0) and "1.4.0" for 1.4.
                map["client_version"] = v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
                // Set only together with client_version, so a request that already has a version
                // keeps its own client_os or none.
                map["client_os"] = "windows";
            }
            return map;
        }

        // A refused request reaches the caller as a ServerError (ServiceRequest); the revoked
        // version and, unless quiet, every other refusal are shown here first.
        public async Task<Dictionary<string, object>> Api(object request, bool quiet = false) {
            // Only ServerError is handled here; any other exception passes straight to the caller.
            try { return await ServiceRequest(request, quiet); }
            catch (ServerError e) {
            // A newer client that has revoked this build gets one prompt and then stops talking.
            if ((e.Name ?? "").StartsWith("version_revoked", StringComparison.Ordinal)) {
                VersionAnswered = true; Revoked = true;
                // Logs the version from the last local reply, or "this version" when that is
                // missing or empty.
                Log.Append("version", "revoked " + (string.IsNullOrEmpty(S(LatestLocal, "version")) ? "this version" : S(LatestLocal, "version")));
                LastError = "蜂速新版里已修复这次的问题。为保证连接安全，这台Mac 现在需要更新「蜂速」后再联网。";
                Show("停止恢复中", LastError); ExposeLease = false; UpdateStatus("");
                PublishStatus();
                // Callers get "needs_update" in place of the server's own refusal, so they never
                // act on the revoked response.
                throw new ServerError("needs_update");
            }
            // In quiet mode the error is not shown, logged or used to tear down the session.
            string failure = !quiet ? e.Name : null;
            if (failure != null) {
                // The text shown is the first match among the error copy, the service trouble copy
                // and the raw error name.
                Restore(); LastError = ErrorCopy.Text(failure) ?? ServiceTrouble.Text(failure) ?? failure;
                // A protection error also says whether the line is still holding any leak back.
                if (ExitVerified && (failure == "protection_not_ready" || failure == "network_guard_unconfirmed")) {
                    // The guard is restored and the session dropped only when the exit had already
                    // been verified and the error is one of the two protection codes.
                    bridge.RestoreNetworkGuard(); LastError += " 为保证安全，这次已断开连接。";
                    Session = null; ExitVerified = false; ProtectionActive = false;
                }
                Show("需要处理", LastError); ExposeLease = false; UpdateStatus(""); PublishStatus();
            }
            // Rethrows the original ServerError, so callers still see the server's name after it
            // was shown.
            throw;
            }
        }

        public Task<Dictionary<string, object>> Local(object request) {
            // The local requests (status, disconnect, renew, nodes ...) are the service's: they go
            // over its pipe, and an accepted answer with the tunnel's state carries the session.
            return Task.Run(() => {
                // The pipe call runs on a worker thread, so the caller is not blocked while the
                // service answers.
                HelperResult reply = vpn.Call(request);
                // Session is replaced only by an OK reply that has a state; an empty session_id
                // means no session and is stored as null.
                if (reply.OK && S(reply.Data, "state") != null) { LatestLocal = reply.Data; Session = S(reply.Data, "session_id"); if (Session == "") Session = null; }
                return reply.Data;
            });
        }
        private void CheckIPv6Later() {
            // A second call while a probe is in flight returns at once, so at most one probe runs.
            if (Interlocked.Exchange(ref ipv6Checking, 1) == 1) return;
            // The line is captured before the probe so a result that arrives after the line
            // changed is ignored.
            string line = Prefs.Line;
            Task.Run(async () => {
                try {
                    Dictionary<string, object> probe = await Local(new { action = "ipv6" });
                    string error;
                    // The note is set only when no connect step is running, a session still
                    // exists, the probe reads "v6" and the note is not already showing.
                    if (ConnectStep == null && Session != null && Prefs.Line == line && (ProxyVerdict.Read(probe, out error) == "v6") && LastError != IPv6LeakNote) {
                        LastError = IPv6LeakNote;
                        Show("需要处理", IPv6LeakNote);
                    }
                } catch { }
                finally { Volatile.Write(ref ipv6Checking, 0); }
            });
        }

        private void ReportTransportEvents(Dictionary<string, object> reply) {
            object value;
            // A missing key, a plain string or any non-enumerable value means there is nothing to
            // record.
            if (reply == null || !reply.TryGetValue("transport_events", out value) || !(value is IEnumerable) || value is string) return;
            int recorded = 0;
            foreach (object row in (IEnumerable)value) {
                Dictionary<string, object> item = row as Dictionary<string, object>;
                // The loop stops at the first row that is not a map or once 32 cards were
                // recorded; rejected rows do not count toward the cap.
                if (item == null || recorded >= TransportEventsPerReply) break;
                Interruption card = TransportEventRecord(S(item, "kind"), S(item, "why"),
                    item.ContainsKey("at") ? Convert.ToInt64(item["at"], CultureInfo.InvariantCulture) : 0L, Prefs.Line);
                if (card == null) continue;
                Interruptions.Append(card); Log.Append("transport", card.reason + " " + card.step);
                recorded++;
            }
            // Sent once per reply, and only when at least one card was added.
            if (recorded > 0) SendInterruptions();
        }

        public static string ConflictHint(IEnumerable<string> names) {
            // Empty names are dropped and duplicates removed before the first two are kept: ["A",
            // "", "A", "B", "C"] shows A and B.
            List<string> shown = (names ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct().Take(2).ToList();
            if (shown.Count == 0) return null;
            return "检测到「" + string.Join("」「", shown) + "」在运行，连接时会先请你关掉；也可以在「设置 → 清理其他代理软件」里一键清理。";
        }

        public static Interruption TransportEventRecord(string kind, string why, long at, string line) {
            // Any missing or unmatched kind or line, or a time of zero or less, gives null, so
            // ReportTransportEvents skips the event.
            if (kind == null || !TransportKind.IsMatch(kind) || at <= 0L || line == null || !LineId.IsMatch(line)) return null;
            return new Interruption {
                at = at, reason = kind, transport = "hy2", line = line, outcome = "renewed",
                step = why != null && TransportWhy.IsMatch(why) ? why : "", seconds = 0, attempts = 0
            };
        }

        private static string S(Dictionary<string, object> d, string k) {
            object value;
            // Null when the map is null, the key is missing or the value is not a string.
            return d != null && d.TryGetValue(k, out value) ? value as string : null;
        }
        private static bool B(Dictionary<string, object> d, string k) {
            object value;
            // True only for a stored boolean true; a string "true" gives false.
            return d != null && d.TryGetValue(k, out value) && value is bool && (bool)value;
        }

        public bool IsConnected(Dictionary<string, object> local) {
            // All four must hold; the last one is the client's own exit check rather than the
            // service's answer.
            return S(local, "state") == "connecting" && B(local, "protection_active") && B(local, "handshake_verified") && ExitVerified;
        }

        private static string ReadPhase() {
            try {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "phase.txt");
                // The first space-separated word of phase.txt in the application folder; a missing
                // file or read error gives null.
                return File.Exists(path) ? File.ReadAllText(path).Split(' ')[0] : null;
            } catch { return null; }
        }

        /// <summary>
        /// Groups the service's adapter and probe phases under one connecting text; any other
        /// phase, null included, gives null.
        /// </summary>
        public static string PhaseText(string phase) {
            switch (phase) {
            case "protect":
                return "正在开启断线保护。";
            case "adapter_udp":
            case "adapter_carrier":
            case "probe_udp":
            case "probe_carrier":
            case "adapter_hy2":
            case "adapter_reality":
            case "adapter_cdnws":
            case "probe_hy2":
            case "probe_cdnws":
            case "probe_reality":
                return "正在连接线路。";
            default:
                return null;
            }
        }

        public static bool UpdateRequired(Dictionary<string, object> release, Version current) {
            Version min;
            // A null release or a "min" that is missing or does not parse as a Version means no
            // update is required.
            return release != null && Version.TryParse(S(release, "min"), out min) && UpdatePolicy.IsNewer(min, current);
        }

        private string[] UsableApps() {
            // Only apps that pass RoutingValidator.UsableApp with no extra context are kept.
            return Prefs.EffectiveApps(null).Where(app => RoutingValidator.UsableApp(app, null, null)).ToArray();
        }

        public void AfterConnectFailure(Exception failure, int? stoppedAt) {
            // Only a plain server refusal before any step began may keep trying on its own.
            bool stop = Session != null || stoppedAt.GetValueOrDefault() != 0 || !(failure is ServerError)
                || ((ServerError)failure).Name.StartsWith("connect_failed_", StringComparison.Ordinal)
                || !RenewalPolicy.ConnectKeepsTrying(LastError);
            if (!stop) ScheduleConnectRetry(LastError); else EndConnectRetry(false);
        }

        public void AfterConnected() {
            if (Retry == null) return;
            // Logs only when a retry was running, then ends it without cancelling its wait token.
            Log.Append("connect", "connected after " + Retry.Attempt + " more tries (" + Retry.Code + ")");
            EndConnectRetry(false);
        }

        private void ScheduleConnectRetry(string code) {
            // The first retry is attempt 1; the log reports it as try 2, counting the original
            // connect.
            int attempt = (Retry != null ? Retry.Attempt : 0) + 1;
            double? paced = connectPace.Note(code, DateTime.UtcNow);
            // Example: with no paced value, a policy delay of 10 s, jitter 0.3 and pace 1, the
            // wait is 10 × 0.8 × 1 = 8 s.
            double wait = (paced.HasValue ? paced.Value : RenewalPolicy.RetryDelay(attempt, code) * (0.5 + jitter.NextDouble())) * ReconnectPace;
            Retry = new ConnectRetry { Code = code, Attempt = attempt, Next = DateTime.UtcNow.AddSeconds(wait) };
            int generation = ++retryGeneration;
            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationTokenSource previous = retryWait;
            retryWait = cts;
            if (previous != null) {
                // A token that is already disposed is ignored; the new wait is already in place.
                try { previous.Cancel(); } catch (ObjectDisposedException) { }
            }
            Log.Append("connect", code + ": trying again in " + (int)wait + " s (try " + (attempt + 1) + ")");
            Show("恢复中", ConnectRetrying.Look(Retry).Desc);
            // Not awaited; RetryAfter gets the generation and token so a newer schedule or an end
            // can stop it.
            Task pending = RetryAfter(generation, wait, cts);
        }

        /// <summary>
        /// Resets the same-error pacing, so the next failure starts a fresh count.
        /// </summary>
        public void EndConnectRetry(bool cancel = true) {
            connectPace.Reset();
            CancellationTokenSource waiting = retryWait;
            retryWait = null;
            if (cancel && waiting != null) {
                try { waiting.Cancel(); } catch (ObjectDisposedException) { }
            }
            Retry = null;
            // Bumped even with no retry pending, so any wait still running sees a stale
            // generation.
            retryGeneration++;
            retryOfflineSince = null;
        }

        public bool StopConnectRetry() {
            // Refused while no retry is pending, a connect is running or a session exists.
            if (Retry == null || Connecting || Session != null) return false;
            EndConnectRetry(true);
            LastFailure = "";
            FailedStep = null;
            Log.Append("cancel", "connect retry stopped by user");
            Show("准备连接", "已取消连接。");
            return true;
        }

        private static bool Cancelled(Exception e) {
            // Recognises the two cancel forms; a ServerError with a null Name would throw here.
            return (e is VerificationError && e.Message == "cancelled")
                || (e is ServerError && ((ServerError)e).Name.EndsWith("_cancelled", StringComparison.Ordinal));
        }

        public bool ApplyChromeLanguage() {
            // Once applied it is not applied again, and without a locale nothing is tried.
            if (ChromeLocale == null || ChromeLanguageApplied) return ChromeLanguageApplied;
            try {
                if (ChromeTweaks.ApplyLanguage(ChromeLocale)) {
                    ChromeLanguageApplied = true;
                    Log.Append("chrome", "languages " + ChromeLocale);
                }
            } catch (Exception e) {
                // Each kind of failure is logged once.
                if (chromeLanguageFailure != e.GetType().Name) {
                    chromeLanguageFailure = e.GetType().Name;
                    Log.Append("chrome", "languages not set " + chromeLanguageFailure);
                }
            }
            return ChromeLanguageApplied;
        }

        // The host's local user SID.
        public static string UserSid() {
            // Null when the identity has no user SID or the lookup throws.
            try { using (WindowsIdentity id = WindowsIdentity.GetCurrent()) { return id.User == null ? null : id.User.Value; } }
            catch { return null; }
        }

        public static IProxyHost ProxyHost() {
            return new WindowsProxyHost(AppDomain.CurrentDomain.BaseDirectory);
        }

        private ProxyCleaner UserCleaner {
            get {
                // Created on first use and kept for the life of this object.
                if (userCleaner == null) {
                    userCleaner = new ProxyCleaner(ProxyHost(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "proxy-cleanup"), ProxyCleaner.Scope.User);
                    // The current log is captured, so assigning a new Log later does not change
                    // where the cleaner writes.
                    ClientLog log = Log;
                    userCleaner.Log = m => log.Append("proxy", m);
                }
                return userCleaner;
            }
        }

        public async Task<Dictionary<string, object>> Status()
        {
            // The service's status, through Probe, which also keeps Session and LatestLocal.
            Dictionary<string, object> local = await Probe(new { op = "status" });
            if (local != null)
            {
                ClientDiagnostics.StatusAdmission admission =
                    ClientDiagnostics.AdmitStatus(local);
                // DirectRemote is replaced only when the status admits a direct route; otherwise
                // the earlier policy stays.
                if (admission.HasDirectRoute)
                    DirectRemote = admission.DirectRoute;
                // An exit country starting with 'D', after trimming and ignoring case, marks the
                // proxy check as doubtful: the kept verdict is dropped, so the next check is fresh.
                // An empty country gives '\0' and does not match.
                if (char.ToUpperInvariant((
                        S(local, "current_exit_country") ?? "").Trim().FirstOrDefault())
                    == 'D')
                    pacCache = null;
            }
            // While a connect step is running, the status is returned as is, with no renewal
            // attempt.
            if (ConnectStep != null) return local;
            return SessionRecovery.RenewsIn(local)
                ? await RenewInReconnect() : local;
        }

        // A lapsed lease seen in the status is renewed at once, reconnecting when that fails; the
        // status after it is the answer.
        async Task<Dictionary<string, object>> RenewInReconnect()
        {
            // A renewal that fails falls back to a full reconnect before the status is read again.
            if (!await Renew()) await Reconnect();
            return await Probe(new { op = "status" });
        }
    }
}
