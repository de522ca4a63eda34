/*
 * Keeps one device's connection state and carries its requests: Api sends JSON requests to the
 * remote /api/v1 endpoint and turns network, staleness and rate-limit replies into ServerError,
 * while Local maps action names to service and bridge calls and folds any exception into an error
 * dictionary. The public fields are the shared state that the UI and the other parts of this
 * partial class read and write, and Show updates Summary and Detail and then raises Changed. After
 * a failed connect, AfterConnectFailure either starts a retry loop or ends it. That loop is keyed
 * by a generation counter and a cancellation source, so CancelConnect, StopConnectRetry and
 * EndConnectRetry can stop it. VerifyExit prepares the tunnel and checks the exit address. It then
 * records a verified exit or sorts the failure into a line switch, a retry or a thrown error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Priredor
{
    // Local API client, session state, state machine.
    public sealed partial class Connection
    {
        /// <summary>
        /// Settings store; in the code shown it only receives the last exit area, written after an
        /// exit passes verification.
        /// </summary>
        private readonly SecureState storage;
        /// <summary>
        /// Bridge that Local and VerifyExit use for the launch, choice, page, review, TCP and route
        /// actions.
        /// </summary>
        private readonly GoBridge bridge;
        /// <summary>
        /// Service side of the tunnel; Local routes the guard, status, apply, cancel, handshake,
        /// disable and remove actions here.
        /// </summary>
        private readonly ServiceBridge vpn;
        /// <summary>
        /// Seconds since linesFetched. Because linesFetched starts at DateTime.MinValue, the age is
        /// very large until lines are first fetched, so any freshness check against it treats them
        /// as stale.
        /// </summary>
        public double LinesAge { get { return (DateTime.UtcNow - linesFetched).TotalSeconds; } }

        public DeviceState State;
        public RoutingPrefs Prefs;
        /// <summary>
        /// Starts from the built-in list, so a line list exists before any fetch.
        /// </summary>
        public List<ServerLine> Lines = ServerLines.Builtin();
        private DateTime linesFetched = DateTime.MinValue;
        public string Session;
        public string LastRenewError = "";
        public bool ExitVerified;
        public string LastError = "";
        public string LastFailure = "";
        // Pickup timing per reconnect: first try, number of tries and how long
        // the connection stayed down. Carries the broken-path chance between
        // reconnects. ReconnectReason holds the latest read for the pace line.
        private readonly ReconnectFlap Flap = new ReconnectFlap();
        public string ReconnectReason = "";
        public bool Busy;
        public bool Connecting;
        public bool BackgroundBusy;
        public int AiDomainCount;
        public bool LinesListed;
        public string LinesV;
        private DateTime? offlineSince;
        public Dictionary<string, object> LatestLocal;
        public int RenewFailures;
        /// <summary>
        /// Non-null while a connect is stepping; Status then skips renewal and CancelConnect takes
        /// the cancel path instead of the disconnect path.
        /// </summary>
        public int? ConnectStep;
        public int? FailedStep;
        public DateTime? FailedAt;
        public DateTime? ExitDownSince;
        public DateTime? ExitLastCheck;
        public DateTime? ExitNextCheck;
        public bool WokeUp;
        public bool Reconnecting;
        public bool DisconnectRequested;
        public bool WaitingForNetwork;
        /// <summary>
        /// The pending connect retry, or null when none is scheduled; RunConnectRetry keeps running
        /// only while this is non-null.
        /// </summary>
        public ConnectRetry Retry;
        public Func<Task> RetryConnect;
        /// <summary>
        /// Bumped by every ScheduleConnectRetry and EndConnectRetry. A running retry loop captures
        /// its value and stops once it differs, so only the newest loop acts.
        /// </summary>
        private int retryGeneration;
        private bool retryTry;
        /// <summary>
        /// Cancellation source for the current retry delay; CancelConnect and EndConnectRetry
        /// cancel it to wake a sleeping loop.
        /// </summary>
        private CancellationTokenSource retryWait;
        /// <summary>
        /// When the network probe first gave no verdict during retries. Once 30 s have passed since
        /// then, the loop runs a full Connect instead of a renewal.
        /// </summary>
        private DateTime? retryOfflineSince;
        public ServerLine LastListedLine;
        public Dictionary<string, object> SessionSettings;
        public Dictionary<string, object> HealthyLocal;
        public bool Asleep;
        public bool QuietReconnect;
        public DateTime? SleptAt;
        public DateTime? WokeAt;
        public DateTime? WokeConnected;
        private CancellationTokenSource nap;
        public Func<Task<bool>> ConfirmSwitch;
        public bool VersionAnswered;
        /// <summary>
        /// Set by cancel_apply and interrupt_in_place and read by the retry loop, which may run on
        /// another thread; volatile makes each read see the latest write.
        /// </summary>
        public volatile bool CancelRequested;
        public string ChromeLocale;
        public bool ChromeLanguageApplied;
        private string chromeLanguageFailure;
        public ProxyResult LastProxyScan;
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
        public DirectConnect.Plan LastDirect;
        private ProxyVerdict pacCache;
        private string pacKey;
        public Dictionary<string, object> SentDirect;
        public bool DirectOld;
        public BlockedApp DirectHint;
        private bool rechecking;
        private string recheckKey;
        private DateTime recheckAt;
        public bool AuthUnreachable;
        public string AuthError;
        public bool FxisvWaiting;
        public bool Revoked;
        public string FallbackReason;
        public string ConnectedExit;
        public DateTime? ConnectedAt;
        private bool forceFreshConnect;
        public MobileSetup Mobile;
        public string MobileError;
        public bool MobileLoading;
        public string FullPeer;
        public event Action Changed;
        public string Summary = "";
        public string Detail = "";
        public Func<DateTime> Clock = () => DateTime.UtcNow;
        public double ReconnectPace = 1.0;
        // Broken sleep counted the way the user feels it.
        public BreakTracker Breaks = new BreakTracker();
        public InterruptionQueue Interruptions = new InterruptionQueue();
        private DateTime interruptionsSentAt = DateTime.MinValue;
        /// <summary>
        /// Replaceable check for network presence; defaults to NetworkWatch.Online.
        /// </summary>
        public Func<bool> Online = NetworkWatch.Online;
        public double RetryIn = 5.0;
        public string LastReconnectStep = "";
        private string inPlaceFailure = "";

        public ClientLog Log = new ClientLog();
        /// <summary>
        /// Each call loads the launch preferences again, so a change is picked up at the next exit
        /// verification without rebuilding this object.
        /// </summary>
        public Func<bool> FollowTimezone = () => LaunchPrefs.Load(null).FollowTimezone;
        public Func<bool> FollowRegion = () => LaunchPrefs.Load(null).FollowRegion;
        public List<ProxyLeft> LastProxyLeft = new List<ProxyLeft>();
        public string ExitTimezone = "";
        public DirectPolicy DirectRemote = new DirectPolicy();
        public string DirectNote = "";
        public Func<System.Collections.Generic.ICollection<string>, ProxyVerdict> ProxyLive
            = ProxyCheck.Live;

        /// <summary>
        /// Source of the expiry answer for the account_expiry action.
        /// </summary>
        private readonly AccountStatus accountStatus = new AccountStatus();
        public DateTime LastRefresh = DateTime.MinValue;
        private DateTime nodesFetched = DateTime.MinValue;
        private DateTime nodesTried = DateTime.MinValue;
        private DateTime credentialsChecked = DateTime.UtcNow;
        /// <summary>
        /// The default does nothing and reports success; callers can swap in a real closer.
        /// </summary>
        public Func<string, Task<bool>> CloseAIAppsSilently = why => Task.FromResult(true);
        public string ClaudeGuardNote = "";

        /// <summary>
        /// Fields are assigned before AdoptSavedNodes runs, so it sees storage, both bridges and
        /// Prefs already set.
        /// </summary>
        public Connection(SecureState storage, GoBridge bridge, ServiceBridge vpn,
                          RoutingPrefs prefs)
        {
            this.storage = storage;
            this.bridge = bridge;
            this.vpn = vpn;
            Prefs = prefs;
            AdoptSavedNodes();
        }

        public void GoingToSleep(DateTime utcNow)
        {
            // Ignored without a session and when already asleep, so a repeated sleep signal keeps
            // the first sleep time.
            if (Session == null || Asleep) return;
            Asleep = true;
            SleptAt = utcNow;
            Breaks.Sleep(utcNow);
            Log.Append("sleep", "going to sleep");
        }

        public void Woke(DateTime utcNow, DateTime? sleptFrom)
        {
            // A wake with no matching sleep signal still gives Breaks a sleep at sleptFrom first,
            // so every Wake follows a Sleep.
            if (!Asleep && sleptFrom.HasValue)
            {
                SleptAt = sleptFrom;
                Breaks.Sleep(sleptFrom.Value);
            }
            Asleep = false;
            Breaks.Wake(utcNow);
            WokeAt = utcNow;
            // Without a session the wake is recorded for timing only: WokeConnected stays null,
            // WokeUp is left alone and nothing is logged.
            WokeConnected = Session == null ? (DateTime?)null : utcNow;
            if (Session == null) return;
            WokeUp = true;
            // Seconds are clamped at zero and default to zero without SleptAt; sleeping at
            // 10:00:00 and waking at 10:05:30 logs "slept 330 s".
            Log.Append("wake", "slept "
                + (SleptAt.HasValue ? (int)Math.Max(0d, (utcNow - SleptAt.Value).TotalSeconds) : 0)
                + " s");
        }

        private void Show(string summary, string detail)
        {
            // A null argument leaves that text unchanged, so Show(null, text) updates only Detail.
            // Changed is raised on every call, even when nothing changed.
            if (summary != null) Summary = summary;
            if (detail != null) Detail = detail;
            if (Changed != null) Changed();
        }

        public static Dictionary<string, object> WithClient(object request)
        {
            // Serializing and then deserializing turns any request object, anonymous or not, into
            // a fresh dictionary, so adding the client fields never touches the caller's object.
            JavaScriptSerializer ser = new JavaScriptSerializer();
            Dictionary<string, object> copy = ser.Deserialize<Dictionary<string, object>>(
                ser.Serialize(request)) ?? new Dictionary<string, object>();
            // Both client fields are added only when client_version is absent. Version 1.4 has
            // Build -1, which Math.Max turns into "1.4.0"; without an entry assembly the value is
            // "0.0.0".
            if (!copy.ContainsKey("client_version"))
            {
                Assembly a = Assembly.GetEntryAssembly();
                Version v = a != null ? a.GetName().Version : new Version(0, 0);
                copy["client_version"] = v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
                copy["client_os"] = "windows";
            }
            return copy;
        }

        public async Task<Dictionary<string, object>> Api(object request, bool quiet = false)
        {
            try
            {
                Dictionary<string, object> response =
                    await ApiClient.Call("/api/v1", WithClient(request));
                // Checks run in a fixed order: a transport failure first, then an error that
                // UpdatePolicy calls stale, which also shows the update text unless quiet, then
                // rate limiting, which carries the retry seconds computed from the reply's _retry
                // value.
                if (response.ContainsKey("_net_error"))
                    throw new ServerError(
                        UserMessages.ClassifyFailure(S(response, "_net_error")));
                if (UpdatePolicy.IsStale(S(response, "error")))
                {
                    if (!quiet) Show("需要更新", NetErrors.Render(ClientFailure.UpdateRequired));
                    throw new ServerError(S(response, "error"));
                }
                if (S(response, "error") == ClientFailure.RateLimited)
                    throw new ServerError(ClientFailure.RateLimited,
                        ServerRetry.SecondsWhenLimited(S(response, "error"),
                                                       response.ContainsKey("_retry")
                                                           ? response["_retry"] : null));
                // A quiet request is logged only when its reply has an error or a result; a
                // non-quiet one is logged always.
                if (!quiet || response.ContainsKey("error") || response.ContainsKey("result"))
                    Log.Append("api", RequestName(request),
                               response.ContainsKey("error") ? S(response, "error") : "ok");
                return response;
            }
            catch (Exception exception)
            {
                // User cancels pass through unchanged so callers can tell them apart from
                // failures; so do the failures named above, with their retry hint.
                if (Cancelled(exception) || exception is ServerError)
                    throw;
                // Other exceptions are logged unless quiet or ApiClient.BehindVpn is true.
                // JudgeAlternate runs next, and then the exception is rethrown as a ServerError
                // named by ClientCrypto.ErrorName, so callers only see ServerError or a user
                // cancel.
                if (!quiet && !ApiClient.BehindVpn())
                    Log.Append("api", RequestName(request),
                               ClientCrypto.ErrorName(exception));
                ApiClient.JudgeAlternate();
                throw new ServerError(ClientCrypto.ErrorName(exception));
            }
        }

        public async Task<Dictionary<string, object>> Local(object request)
        {
            // The request is either a bare action string or a dictionary with an "action" key;
            // anything else gives an empty action, which falls to the default case.
            string action = request as string ?? S((Dictionary<string, object>)request, "action") ?? "";
            try
            {
                switch (action)
                {
                    case "guard":
                    {
                        // Protection is switched on from the current status; when it reports an
                        // activation_error, the raw reply is replaced by a short one with started
                        // false and that error.
                        Dictionary<string, object> guard = vpn.Protect(vpn.Status());
                        if (string.IsNullOrEmpty(S(guard, "activation_error")))
                            return guard;
                        return new Dictionary<string, object>
                        {
                            {"action", "guard"}, {"started", false},
                            {"error", S(guard, "activation_error")}
                        };
                    }
                    case "reset_guard":
                    {
                        Dictionary<string, object> r = vpn.ResetProtection();
                        r["action"] = "reset_guard";
                        return r;
                    }
                    case "status":
                        return vpn.Status();
                    case "claude_changed":
                    {
                        // A bare-string request leaves d null, and the approval then counts as
                        // false.
                        Dictionary<string, object> d = request is Dictionary<string, object>
                            ? (Dictionary<string, object>)request : null;
                        return ClaudeProtection.ApprovalChanged(d != null && B(d, "approved"));
                    }
                    case "launch_approve":
                    {
                        Dictionary<string, object> d = request is Dictionary<string, object>
                            ? (Dictionary<string, object>)request : null;
                        return bridge.LaunchApprove(
                            d != null && d.ContainsKey("result") ? d["result"] as Dictionary<string, object> : null,
                            d != null && d.ContainsKey("summary") ? d["summary"] as Dictionary<string, object> : null);
                    }
                    case "choice_approve":
                    {
                        Dictionary<string, object> d = request is Dictionary<string, object>
                            ? (Dictionary<string, object>)request : null;
                        return bridge.ChoiceApprove(
                            d != null && d.ContainsKey("card") ? d["card"] as Dictionary<string, object> : null,
                            d != null && d.ContainsKey("security") ? d["security"] as Dictionary<string, object> : null,
                            d != null && d.ContainsKey("key") ? d["key"] as Dictionary<string, object> : null);
                    }
                    case "http_post":
                    {
                        Dictionary<string, object> d = request is Dictionary<string, object>
                            ? (Dictionary<string, object>)request : null;
                        return bridge.HttpPost(
                            S(d, "url"),
                            d != null && d.ContainsKey("body") ? d["body"] as Dictionary<string, object> : null);
                    }
                    case "client_identity":
                        return bridge.ClientIdentity();
                    case "login_candidate_check":
                    {
                        Dictionary<string, object> d = request is Dictionary<string, object>
                            ? (Dictionary<string, object>)request : null;
                        return bridge.LoginCandidateCheck(
                            S(d, "email"), S(d, "password"),
                            d != null && d.ContainsKey("known_devices")
                                ? d["known_devices"] as List<object> : null);
                    }
                    case "runtime_plan":
                        return bridge.RuntimePlan();
                    case "offline_follow_up":
                    {
                        Dictionary<string, object> d = request is Dictionary<string, object>
                            ? (Dictionary<string, object>)request : null;
                        // A missing new_layer_ready counts as false and a missing remaining_days
                        // as 0.
                        return bridge.OfflineFollowUp(
                            d != null && d.ContainsKey("new_layer_ready") && (bool)d["new_layer_ready"],
                            d != null && d.ContainsKey("remaining_days") ? Convert.ToInt32(d["remaining_days"]) : 0);
                    }
                    case "version_notice":
                    {
                        Dictionary<string, object> d = request is Dictionary<string, object>
                            ? (Dictionary<string, object>)request : null;
                        Dictionary<string, object> release =
                            d != null && d.ContainsKey("release_info")
                                ? d["release_info"] as Dictionary<string, object> : null;
                        // Without a "current" entry the notice is judged against version 0.0.0.
                        Version current = d != null && d.ContainsKey("current")
                            ? Version.Parse(S(d, "current")) : new Version(0, 0, 0);
                        return new Dictionary<string, object>
                        {
                            {"action", "version_notice"},
                            {"result", bridge.VersionNotice(release, current)}
                        };
                    }
                    case "external_page":
                    {
                        Dictionary<string, object> d = request is Dictionary<string, object>
                            ? (Dictionary<string, object>)request : null;
                        List<object> modes = d != null && d.ContainsKey("modes")
                            ? d["modes"] as List<object> : null;
                        if (modes == null) modes = new List<object>();
                        bool signed = false;
                        // The page counts as signed when any mode is exactly "signed_link",
                        // compared ordinally.
                        foreach (object o in modes)
                            if (string.Equals(o as string, "signed_link", StringComparison.Ordinal)) signed = true;
                        // The credential prefers the live Session over a session sent in the
                        // request. ready is true only for a signed page that has a non-empty
                        // credential.
                        string credential = signed ? Session ?? S(d, "session") : null;
                        bool ready = signed && !string.IsNullOrEmpty(credential);
                        return new Dictionary<string, object>
                        {
                            {"action", "external_page"},
                            {"result", bridge.ExternalPageCandidate(
                                modes, S(d, "page_key"), S(d, "action"), ready)}
                        };
                    }
                    case "candidate_review":
                    {
                        Dictionary<string, object> d = request is Dictionary<string, object>
                            ? (Dictionary<string, object>)request : null;
                        // Missing apps become an empty list, while missing servers stay null.
                        object apps = d != null && d.ContainsKey("apps") ? d["apps"] : new List<object>();
                        object servers = d != null && d.ContainsKey("servers") ? d["servers"] : null;
                        return new Dictionary<string, object>
                        {
                            {"action", "candidate_review"},
                            {"result", bridge.CandidateReview(
                                apps, servers,
                                d != null && d.ContainsKey("built_in") && (bool)d["built_in"],
                                d != null && d.ContainsKey("exit_country") ? S(d, "exit_country") : null)}
                        };
                    }
                    case "tcp_checks":
                    {
                        Dictionary<string, object> d = request is Dictionary<string, object>
                            ? (Dictionary<string, object>)request : null;
                        object addresses = d != null && d.ContainsKey("addresses") ? d["addresses"] : new List<object>();
                        return new Dictionary<string, object>
                        {
                            {"action", "tcp_checks"},
                            {"result", bridge.TcpChecks(addresses)}
                        };
                    }
                    case "action_release":
                    {
                        Dictionary<string, object> d = request is Dictionary<string, object>
                            ? (Dictionary<string, object>)request : null;
                        return new Dictionary<string, object>
                        {
                            {"action", "action_release"},
                            {"result", bridge.ActionRelease(
                                d != null && d.ContainsKey("approved") && (bool)d["approved"],
                                d != null && d.ContainsKey("generation") ? Convert.ToInt32(d["generation"]) : 0,
                                d != null && d.ContainsKey("now") ? Convert.ToInt32(d["now"]) : 0,
                                d != null && d.ContainsKey("exit_emergency_active") && (bool)d["exit_emergency_active"])}
                        };
                    }
                    case "account_expiry":
                    {
                        // A dictionary request must carry "now", or the lookup throws and the
                        // catch below returns an error dictionary. A bare-string request uses the
                        // current Unix time in seconds.
                        long now = request is Dictionary<string, object> ? Convert.ToInt64(((Dictionary<string, object>)request)["now"]) : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        return new Dictionary<string, object>
                        {
                            {"action", "account_expiry"},
                            {"result", accountStatus.Expiry(now)}
                        };
                    }
                    case "claude_revoke":
                    {
                        Dictionary<string, object> d = request is Dictionary<string, object> ? (Dictionary<string, object>)request : null;
                        // The revoke is only started here; the reply reports started true without
                        // waiting for it.
                        ClaudeRevoke.Start(S(d, "token"), S(d, "device_token"));
                        return new Dictionary<string, object> {{"action", "claude_revoke"}, {"started", true}};
                    }
                    case "forget_claude_revoke":
                        ClaudeRevoke.Forget();
                        return new Dictionary<string, object> {{"action", "forget_claude_revoke"}, {"done", true}};
                    case "system_facts":
                        // The captive-portal origins are boxed into an object array before they go
                        // to the bridge.
                        return bridge.DeviceFacts(Array.ConvertAll(
                            Dns.CaptiveOrigins().ToArray(), v => (object)v));
                    case "post_connect_route":
                    {
                        Dictionary<string, object> d = request is Dictionary<string, object>
                            ? (Dictionary<string, object>)request : null;
                        object line = d != null && d.ContainsKey("line") ? d["line"] : null;
                        // The live Session wins over the request's session. With neither present,
                        // the ServerError is caught below and returned as an error dictionary for
                        // this action.
                        string token = Session ?? S(d, "session");
                        if (token == null)
                            throw new ServerError("account_enrollment_missing");
                        return bridge.PostConnectRoute(
                            token, line, AccountStatus.CurrentUtc(),
                            new FileInfo(PostConnectRouteState.PathFor(
                                AppDomain.CurrentDomain.BaseDirectory)));
                    }
                    case "apply":
                    {
                        Dictionary<string, object> d = request as Dictionary<string, object>;
                        Dictionary<string, object> response = vpn.Apply(
                            d != null && d.ContainsKey("settings") ? (Dictionary<string, object>)d["settings"] : null,
                            d != null && d.ContainsKey("token") ? (string)d["token"] : null);
                        // locations_applied is true only when the service reports applied true and
                        // Prefs yields non-empty location codes JSON.
                        Dictionary<string, object> named = Named(VpnNames.ResultAction, response);
                        named["locations_applied"] = named.ContainsKey("applied")
                            && (bool)named["applied"]
                            && !string.IsNullOrEmpty(Prefs.EffectiveLocationCodesJson());
                        named["locations_unverified"] = ApplyResult.LocationsUnverified(response);
                        return named;
                    }
                    case "cancel_apply":
                    case "interrupt_in_place":
                        // The flag is raised before the service call, so the retry loop sees the
                        // cancel even while CancelApply is still running.
                        CancelRequested = true;
                        Dictionary<string, object> result = vpn.CancelApply(
                            ClientDiagnostics.StatusWithLog(vpn.Status(), Log));
                        return result;
                    case "handshake":
                    {
                        Dictionary<string, object> d = request is Dictionary<string, object>
                            ? (Dictionary<string, object>)request : null;
                        return vpn.Handshake(
                            d != null && d.ContainsKey("handshake") ? (Dictionary<string, object>)d["handshake"] : null,
                            d != null && d.ContainsKey("dns") ? d["dns"] : null);
                    }
                    // Both removal paths pass the service reply through FinishRemove.
                    case "disable":
                        return FinishRemove(vpn.Disable());
                    case "remove":
                        return FinishRemove(vpn.Remove());
                    default:
                        // Unknown actions throw here and end in the catch below, which returns an
                        // error dictionary for that action.
                        throw new NullReferenceException("校验失败。");
                }
            }
            catch (Exception exception)
            {
                // Failures of status are logged under "status" and all others under "vpn". The
                // caller gets {"action", error} instead of an exception.
                Log.Append(action == "status" ? "status" : "vpn", action,
                           ClientCrypto.ErrorName(exception));
                return new Dictionary<string, object>
                    {{"action", action}, {"error", ClientCrypto.ErrorName(exception)}};
            }
        }

        /// <summary>
        /// Effective apps that RoutingValidator accepts, with both extra checks passed as null.
        /// </summary>
        private string[] UsableApps()
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                Prefs.EffectiveApps(null), a => RoutingValidator.UsableApp(a, null, null)));
        }

        /// <summary>
        /// Null when the dictionary is null, the key is missing or the value is not a string.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k)
        { object v; return d != null && d.TryGetValue(k, out v) ? v as string : null; }

        /// <summary>
        /// True only when the value is the boolean true; a missing key or a non-bool value gives
        /// false.
        /// </summary>
        private static bool B(Dictionary<string, object> d, string k)
        { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }

        public async Task<Dictionary<string, object>> Status()
        {
            // Quiet, so a routine status poll writes to the log only when the reply has an error
            // or a result.
            Dictionary<string, object> local = await Api("local_vpn_status", true);
            if (local != null)
            {
                ClientDiagnostics.StatusAdmission admission =
                    ClientDiagnostics.AdmitStatus(local);
                // Only an admitted status with a direct route replaces DirectRemote; otherwise the
                // earlier policy stays.
                if (admission.HasDirectRoute)
                    DirectRemote = admission.DirectRoute;
                // After trimming and upper-casing, an exit country code that starts with 'D' makes
                // ProxyCheck.MarkDoubtful run. An empty or missing code yields '\0' and does not.
                if (char.ToUpperInvariant((
                        S(local, "current_exit_country") ?? "").Trim().FirstOrDefault())
                    == 'D')
                    ProxyCheck.MarkDoubtful();
            }
            // During a connect the status is returned as is; otherwise SessionRecovery decides
            // whether to renew inside a reconnect.
            if (ConnectStep != null) return local;
            return SessionRecovery.RenewsIn(local)
                ? await RenewInReconnect() : local;
        }

        // Whether the status reply, the protection and the handshake all agree
        // with a verified exit.
        public bool IsConnected(Dictionary<string, object> local)
        {
            return S(local, "state") == "connecting" &&
                   B(local, "protection_active") &&
                   B(local, "handshake_verified") &&
                   ExitVerified;
        }

        // Checks the phase note the downloader writes while a connect is running. A missed phase ends the follower quietly.
        private CancellationTokenSource FollowPhase(string line)
        {
            // The caller owns the returned source and must cancel it to end the follower; the loop
            // also ends when the delay is cancelled or the phase file can't be read.
            CancellationTokenSource stop = new CancellationTokenSource();
            DateTime began = DateTime.UtcNow;
            Func<Task> loop = async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    // The wait between reads comes from ConnectUx.FollowMs, based on how long the
                    // connect has run.
                    int wait = ConnectUx.FollowMs(began, DateTime.UtcNow - began);
                    try { await Task.Delay(wait, stop.Token); }
                    catch { return; }
                    string now = ReadPhase();
                    if (now == null) return;
                    // A phase longer than nine characters whose first nine match
                    // ConnectUx.VerifyingPrefix shows the verifying detail built from the rest.
                    // The length check makes sure something follows the prefix.
                    if (now.Length > 9
                        && now.Substring(0, 9) == ConnectUx.VerifyingPrefix)
                    {
                        Show("连接中", ConnectUx.VerifyingDetail(now.Substring(9)));
                        continue;
                    }
                    // Known phases show their own text; unknown ones fall back to a detail built
                    // from the line summary and the elapsed time.
                    Show("连接中", PhaseText(now) ?? ConnectUx.FollowDetail(
                        ConnectUx.ConnectingSummary(line), DateTime.UtcNow - began));
                }
            };
            // Started without being awaited, so the follower runs alongside the connect.
            Task ignored = loop();
            return stop;
        }

        private static string ReadPhase()
        {
            try
            {
                string path = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "phase.txt");
                // Only the first space-separated word is returned, so "probe_udp 1234" reads as
                // "probe_udp". A missing file or any read error gives null.
                return File.Exists(path)
                    ? File.ReadAllText(path).Split(new[] { ' ' })[0] : null;
            }
            catch { return null; }
        }

        // What the device is doing right now; null for a phase without a text.
        public static string PhaseText(string phase)
        {
            switch (phase)
            {
                case "protect":
                    return "正在开启断线保护。";
                case "adapter_udp":
                case "adapter_carrier":
                    return "正在准备虚拟网卡，部分电脑需要较长时间，请稍候。";
                case "probe_udp":
                    return "正在尝试直连所选线路。";
                case "probe_carrier":
                    return "正在通过备用通道（443 端口）连接。";
                case "adapter_hy2":
                case "adapter_reality":
                case "adapter_cdnws":
                    return "正在准备虚拟网卡，部分电脑需要较长时间，请稍候。";
                case "probe_hy2":
                    return "正在连接高速通道。";
                case "probe_cdnws":
                    return "正在连接网站模式通道。";
                case "probe_reality":
                    return "高速通道暂不可用，正在尝试备用通道。";
                default:
                    return null;
            }
        }

        // The release the portal says to hand out, only when it is newer
        // than the running one.
        public async Task<Dictionary<string, object>> NewerRelease(Version current)
        {
            // Any error key, local failure or missing "released" entry gives null, so only a clean
            // reply reaches UpdatePolicy.Visible.
            Dictionary<string, object> info = await LatestRelease();
            if (info == null || info.ContainsKey("error") || ServerError.IsLocalFailure(S(info, "error")))
                return null;
            if (!info.ContainsKey("released"))
                return null;
            return UpdatePolicy.Visible(S(info, "released"), S(info, "published_at"),
                                        UpdatePolicy.UnixNow(), current)
                ? info : null;
        }

        public async Task<Dictionary<string, object>> LatestRelease()
        {
            Dictionary<string, object> r;
            try
            {
                // Four-second timeout; any exception, transport failure or local failure returns
                // null, while other server errors come back in the reply.
                r = await ApiClient.Call("/api/v1", WithClient(new Dictionary<string, object>
                {{"action", "latest_release"}}), timeout: 4000);
            }
            catch { return null; }
            if (r.ContainsKey("_net_error") ||
                ServerError.IsLocalFailure(S(r, "error"))) return null;
            return r;
        }

        // Whether the release's minimum version is newer than the running one.
        public static bool UpdateRequired(Dictionary<string, object> release, Version current)
        {
            Version v;
            // A missing or unparsable "min" gives false.
            return release != null && Version.TryParse(S(release, "min"), out v)
                   && UpdatePolicy.IsNewer(v, current);
        }

        /// <summary>
        /// A disconnect still in flight; CancelConnect waits for it, ignoring its failure, before
        /// sending another.
        /// </summary>
        private System.Threading.Tasks.Task pendingDisconnect;

        public async Task CancelConnect()
        {
            LastProxyLeft = new System.Collections.Generic.List<ProxyLeft>(LastProxyLeft);
            // A retry being awaited is connection too, even without a connect on the stack.
            System.Threading.CancellationTokenSource wait = retryWait;
            if (wait != null)
                try { wait.Cancel(); } catch (ObjectDisposedException) { }
            // Three signals count as a running connect: a step in progress, the Connecting flag,
            // or a device state of "connecting". Any of them takes the cancel path instead of a
            // disconnect.
            if (ConnectStep != null ||
                Connecting || (State != null && State.State == "connecting"))
            {
                Log.Append("cancel", "cancel requested");
                // The detail names each effective app that ProxyApps.Has accepts, joined with "、";
                // two apps A and B show as "A、B" inside the message.
                Show("取消中", string.Format(
                    "正在撤销{0}并清理解析设置。",
                    string.Join("、", Prefs.EffectiveApps(null).Where(ProxyApps.Has).Select(LocalNames.ForApp).ToArray())));
                try
                {
                    Dictionary<string, object> stop = await Local(new Dictionary<string, object> {{"action","interrupt_in_place"}});
                    // When the interrupt reply classifies as UserStopped the method returns at
                    // once and leaves the current texts in place.
                    if (StartFailure.Classify(S(stop,"error")) == StartFailure.UserStopped) return;
                    // If the adapter status still shows remnants, CancelRequested is reset to
                    // false before the next request.
                    if (ApplyResult.RemnantsPresent(
                            ClientDiagnostics.WithAdapter(vpn.Status())))
                        CancelRequested = false;
                    Dictionary<string, object> direct = await Local(new Dictionary<string, object>
                    {{"action", "clear_applicability_approval"}});
                    // A failed clearing step throws into the catch, so the user sees the
                    // cancel-incomplete text instead of the cancelled one.
                    if (direct.ContainsKey("error")) throw new ServerError((string)direct["error"]);
                    LatestLocal = null;
                    Log.Append("cancel", "connect stopped");
                    Show("准备连接", "已取消自动连接。");
                }
                catch
                {
                    LastError = ClientFailure.CancelIncomplete;
                    Show("准备连接", NetErrors.Render(ClientFailure.CancelIncomplete));
                }
                return;
            }
            if (pendingDisconnect != null)
            {
                Show("正在断开", "已收到断开请求，正在完成。");
                try { await pendingDisconnect; } catch { }
            }
            // With no connect running the request is a disconnect; only a confirmed one clears
            // LatestLocal and shows the disconnected text.
            if (await ConfirmedRequest(new Dictionary<string, object> { { "action", "disconnect" } },
                                       "正在断开连接与断线保护…"))
            {
                LatestLocal = null;
                Log.Append("account", "disconnected");
                Show("未连接", "已断开连接。");
            }
            else
                Show("未连接", "断开未完成，请再试一次——已连上的走线继续用。"
                     + "网络已恢复且走线已打乱时，也可以直接点「开始连接」。");
        }

        // Decides after a failed connect whether another try is scheduled.
        public void AfterConnectFailure(Exception failure, int? stoppedAt)
        {
            // A retry is scheduled only when there is no session, the connect stopped at step 0 or
            // had no step, the failure is a ServerError not named connect_failed_*, and
            // RenewalPolicy says LastError keeps trying. Stopping at step 2 ends any retry.
            bool will = Session == null && (stoppedAt ?? 0) == 0 &&
                failure is ServerError &&
                !((ServerError)failure).Name.StartsWith("connect_failed_",
                                                        StringComparison.Ordinal)
                && RenewalPolicy.ConnectKeepsTrying(LastError);
            if (will) ScheduleConnectRetry(LastError);
            else EndConnectRetry(false);
        }

        public void AfterConnected()
        {
            // Logs how many extra tries were needed and ends the retry without cancelling its wait
            // source; bumping the generation is enough to stop the loop.
            if (Retry != null)
            {
                Log.Append("connect", "connected after " + Retry.Attempt + " more tries (" + Retry.Code + ")");
                EndConnectRetry(false);
            }
        }

        private void ScheduleConnectRetry(string code)
        {
            // The first schedule gives attempt 1, and each later one adds one to the existing
            // count.
            int attempt = (Retry != null ? Retry.Attempt : 0) + 1;
            // The policy delay is spread by a factor from 0.5 to 1.5 and scaled by ReconnectPace.
            // A 10 s delay, jitter.NextDouble returning 0.2 and pace 1.0 give 10 × 0.7 × 1.0 = 7
            // s.
            double wait = RenewalPolicy.RetryDelay(attempt, code)
                * (0.5 + jitter.NextDouble()) * ReconnectPace;
            Retry = new ConnectRetry
            {
                Code = code,
                Attempt = attempt,
                Next = DateTime.UtcNow.AddSeconds(wait)
            };
            // A new generation and a new source make this the only live loop; an older loop sees
            // the changed generation and stops.
            int generation = ++retryGeneration;
            CancellationTokenSource cut = new CancellationTokenSource();
            retryWait = cut;
            Log.Append("connect", code + ": trying again in " + (int)wait + " s (try " + (attempt + 1) + ")");
            Show("恢复中", ConnectRetrying.Look(Retry).Desc);
            // Not awaited; the loop reports through Show and the Retry fields.
            Task ignored = RunConnectRetry(generation, wait, cut.Token);
        }

        private async Task RunConnectRetry(int generation, double wait, CancellationToken cut)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(wait), cut); }
            catch { return; }    // user cancelled; CancelConnect owns the outcome
            // A token cancelled right after the delay finished also stops the loop before any
            // network work.
            if (cut.IsCancellationRequested)
                return;
            // The loop runs only while it is still the newest generation, a retry is pending, no
            // connect is running and nothing cancelled it.
            while (retryGeneration == generation && Retry != null
                   && !Connecting && !cut.IsCancellationRequested)
            {
                double pace = ReconnectPace;
                DateTime now = DateTime.UtcNow;
                // A null or passed Next means the retry is due now, so the network is probed at once.
                bool due = Retry.Next == null || Retry.Next.Value <= now;
                // cycled is true once 30 s have passed since the probe first gave no verdict. The
                // probe runs only when the retry is due or cycled.
                bool cycled = retryOfflineSince != null
                    && now - retryOfflineSince.Value >= TimeSpan.FromSeconds(30);
                string verdict = (due || cycled) ? NetworkProbe.Run() : null;
                if (due || cycled)
                {
                    // A verdict clears the offline timer; the first missing verdict starts it, and
                    // later misses keep the original start.
                    if (verdict != null)
                        retryOfflineSince = null;
                    else if (retryOfflineSince == null)
                        retryOfflineSince = now;
                }
                // Reached when the retry isn't due and no offline period is being timed: the
                // offline text is shown and the loop polls again in 5 s.
                if (verdict == null && retryOfflineSince == null && !due)
                {
                    Retry.Code = ClientFailure.Offline;
                    Show("恢复中", Connectivity.Reconnecting(
                        Retry.Attempt, 5, OtherExitsExist(),
                        pace <= UserStopListener.ShortPace, ClientFailure.Offline));
                    await Task.Delay(TimeSpan.FromSeconds(5), cut);
                    continue;
                }
                string next = null;
                bool ran = false;
                // After 30 s without a verdict, a full Connect replaces the renewal. A null result
                // means success, and a named ServerError becomes the next failure code.
                if (verdict == null && cycled && !Connecting)
                {
                    ran = true;
                    try
                    {
                        next = await Connect();
                        retryOfflineSince = null;
                    }
                    catch (ServerError namedFailure)
                    {
                        next = namedFailure.Name;
                        retryOfflineSince = null;
                    }
                    catch (Exception)
                    {
                        // Any other exception restarts the offline timer and loops again without
                        // counting an attempt.
                        retryOfflineSince = DateTime.UtcNow;
                        continue;
                    }
                }
                // A connect that scheduled or ended a retry itself changed the generation, so this
                // loop leaves the outcome to that one.
                if (ran && retryGeneration != generation)
                    return;
                // Without a Connect, success is judged by a renewal.
                bool worked = ran ? next == null : await Renew();
                if (ran && CancelRequested) return;
                if (worked)
                {
                    Log.Append("connect", "reconnected at attempt " + Retry.Attempt);
                    EndConnectRetry(false);
                    Show("已连上", ClientPresentation.ConnectedStatus);
                    return;
                }
                // An adapter that still needs repair overrides the failure code; otherwise the
                // connect's failure name is used, or LastError.
                string code = ApplyResult.StillNeedsRepair(
                    ClientDiagnostics.WithAdapter(vpn.Status()))
                    ? StartFailure.NeedsRepair : next ?? LastError;
                // Unlike the first wait, later gaps have no jitter. A 20 s gap with pace 0.5
                // schedules the next try 10 s ahead.
                int gap = RenewalPolicy.RetryDelay(Retry.Attempt + 1, code);
                Retry.Attempt += 1;
                Retry.Code = code;
                Retry.Next = DateTime.UtcNow.AddSeconds(gap * pace);
                Show("恢复中", Connectivity.Reconnecting(
                    Retry.Attempt, gap, OtherExitsExist(),
                    pace <= UserStopListener.ShortPace, code));
                wait = gap * pace;
                try { await Task.Delay(TimeSpan.FromSeconds(wait), cut); }
                catch { return; }
            }
        }

        public void EndConnectRetry(bool cancel = true)
        {
            // The field is cleared before cancelling, so a later CancelConnect never cancels a
            // source that no loop owns any more.
            System.Threading.CancellationTokenSource stop = retryWait;
            retryWait = null;
            if (cancel && stop != null)
                try { stop.Cancel(); } catch (ObjectDisposedException) { }
            Retry = null;
            // The bumped generation stops a running loop at its next check, even when its wait is
            // not cancelled.
            retryGeneration++;
            retryOfflineSince = null;
        }

        // Stops a pending connect retry. True only when there was one.
        public bool StopConnectRetry()
        {
            // Returns false when nothing is pending, a connect is running or a session exists, so
            // a live or starting connection is never dropped here.
            if (Retry == null || Connecting || Session != null) return false;
            EndConnectRetry();
            LastFailure = "";
            FailedStep = null;
            Log.Append("cancel", "connect retry stopped by user");
            Show("准备连接", "已取消连接。");
            return true;
        }

        // Whether the failure is a cancellation by the user.
        private static bool Cancelled(Exception e)
        {
            // Two forms count as a user cancel: a VerificationError whose message is exactly
            // "cancelled" and a ServerError whose name ends in "_cancelled".
            return (e is VerificationError && e.Message == "cancelled")
                || (e is ServerError && ((ServerError)e).Name.EndsWith("_cancelled", StringComparison.Ordinal));
        }

        public async Task VerifyExit(Dictionary<string, object> settings)
        {
            DateTime start = DateTime.UtcNow;
            // Measure is called with the settings to start a stage and with null to end it, first
            // for boot and then for verify.
            Measure("boot", settings);
            Dictionary<string, object> status = await Local(new Dictionary<string, object>
            {
                { "action", "prepare" }, { "session", Session }, { "selection", settings }
            });
            // An error from the prepare step throws before any language change or exit check.
            if (!string.IsNullOrEmpty(S(status, "error"))) throw new ServerError(S(status, "error"));
            ApplyChromeLanguage();
            Measure("boot", null);
            Measure("verify", settings);
            Dictionary<string, object> ip = await Local(new Dictionary<string, object>
            {{ "action", "ip_verify" }, { "settings", settings }});
            Measure("verify", null);
            // A clean ip_verify or ip_verify_observed reply while HandsetIsPlain is false ends
            // with VerificationUnreliable.
            if ((S(ip, "action") == "ip_verify" || S(ip, "action") == "ip_verify_observed")
                && string.IsNullOrEmpty(S(ip, "error"))
                && !InternetProbe.HandsetIsPlain())
                throw new ServerError(ClientFailure.VerificationUnreliable);
            // When HandsetIsPlain is true the observed check replaces the first reply, and the
            // endpoint from the first reply is remembered as missing.
            if (InternetProbe.HandsetIsPlain())
            {
                Dictionary<string, object> plain = ip;
                ip = await Local(new Dictionary<string, object>
                {{ "action", "ip_verify_observed" }, { "settings", settings }});
                if (!string.IsNullOrEmpty(S(plain, "endpoint")))
                    IpExitCheck.RememberMissing(S(plain, "endpoint"));
            }
            if (ip.ContainsKey("error"))
            {
                LastError = (string)ip["error"];
                // A missing or "unavailable" endpoint counts as a quiet break; any other endpoint
                // counts as a lost tunnel.
                if (string.IsNullOrEmpty(S(ip, "endpoint"))
                    || S(ip, "endpoint") == "unavailable")
                    Breaks.Quiet("epk");
                else
                    Breaks.Lost("tunnel-not-verified");
                string ep = S(ip, "endpoint") ?? "";
                // clean is true for a not_selected reply or an unverified or unreachable endpoint;
                // it keeps the line's flap and quality records unchanged.
                bool clean = ip.ContainsKey("not_selected")
                             || ep == "unverified" || ep == "unreachable";
                string current = DnsPath.SignalOutage(ip);
                if (current != null)
                {
                    // A failure equal to the previous in-place failure isn't counted again as a
                    // break.
                    if (inPlaceFailure != current) Breaks.Lost(current);
                    inPlaceFailure = current;
                    LastReconnectStep = "升级失败 · " + ClientFailure.Description(current);
                    Log.Append("reconnect", "in place failed " + current
                               + " " + Roll.RunNow() + "ms");
                    Show("网络恢复中", NetErrors.Render(current));
                    // With no other exit to try, the foreground switch stops as offline and the
                    // method returns without throwing.
                    if (!OtherExitsExist())
                    {
                        StopForegroundSwitch(
                            StartFailure.Classify(ClientFailure.Offline), false);
                        return;
                    }
                    // A retry is scheduled only for a failure that ClientFailure says switches
                    // line. Node lists are fetched at most once a minute, and this path returns
                    // instead of throwing.
                    if (ClientFailure.SwitchesLine(current)
                        || (!clean && ClientFailure.SwitchesLine(inPlaceFailure)))
                        ScheduleConnectRetry(current);
                    if (DateTime.UtcNow - nodesTried >= TimeSpan.FromMinutes(1))
                        await FetchNodes();
                    return;
                }
                if (string.Equals(ep, "data_unreachable", StringComparison.Ordinal))
                    Flap.UnreachableSignal();
                // Only failures that aren't clean feed the flap history and mark the line's
                // quality as bad.
                if (!clean) Flap.Signal("no_exit " + ep + " " + Roll.RunNow());
                Log.Append("log", "no_exit " + ep + " " + Roll.RunNow() + "ms");
                if (!clean) LinkQuality.Judge(settings, false);
                if (DateTime.UtcNow - nodesTried >= TimeSpan.FromMinutes(1))
                    await FetchNodes();
                // The remaining failures reach the caller as a VerificationError carrying the
                // reply's error text, or an empty one.
                throw new VerificationError(S(ip, "error") ?? "");
            }
            Log.Append("log", "verify " + RequestName(
                       ClientDiagnostics.MarkIfDoubtful(ip)) + " " + Roll.RunNow() + "ms");
            // The exit timezone is kept only when following timezones is on and the reply has one.
            // A zone the Windows mapper knows shows its display name when present; otherwise the
            // raw zone is used.
            string displayTimezone = FollowTimezone() && S(ip, "timezone") != null
                ? S(ip, "timezone") : null;
            if (displayTimezone == null) ExitTimezone = "";
            else ExitTimezone = WindowsTimezoneMapper.Find(S(ip, "timezone")) != null
                ? S(ip, "timezone_display") ?? S(ip, "timezone") : S(ip, "timezone");
            // The fingerprint is disarmed only after a plain ip_verify reply that shows the
            // handset was scanned.
            if (S(ip, "action") == "ip_verify"
                && BrowserFingerprint.HandsetWasScanned(ip))
                BrowserFingerprint.Disarm();
            // The area prefers display_area, then location; an empty area isn't stored.
            string area = S(ip, "display_area") ?? S(ip, "location") ?? "";
            SessionSettings = settings;
            DateTime inHand = DateTime.UtcNow;
            // The flap read is skipped when verification took at most 15 s and the pending
            // external check confirms the endpoint as unproven; in every other case the read runs.
            if (!((inHand - start).TotalSeconds <= 15
                  && bridge.StillExternalPending().DocumentedConfirmsUnproven(S(ip, "endpoint"))))
                Flap.Read(DateTime.UtcNow);
            if (area.Length > 0) SettingsStore.SetString(
                storage, MigrationMarkers.LastExitArea, area);
            // A routing warning is kept as LastFailure only when the reply has every key in
            // VpnNames.Apps; otherwise it throws and the exit stays unverified.
            if (ip.ContainsKey("routing_warning"))
            {
                string warning = S(ip, "routing_warning");
                if (VpnNames.Apps.All(ip.ContainsKey))
                    LastFailure = warning;
                else throw new ServerError(warning);
            }
            else
            {
                // Without a warning, the session veto is retired and the latency proof is
                // confirmed for this endpoint and settings.
                LatencyLimit.RetireSessionVeto();
                LatencyProof.Confirm(S(ip, "endpoint") ?? "", settings, AccountFraming.UtcNow());
            }
            // Set only after every check above has passed, followed by the end of any foreground
            // switch.
            ExitVerified = true;
            EndForegroundSwitch();
            Log.Append("log", "verification passed");
        }

        public bool ApplyChromeLanguage()
        {
            // Does nothing without a locale or after a success and returns the current flag, so
            // repeated calls are cheap.
            if (ChromeLocale == null || ChromeLanguageApplied) return ChromeLanguageApplied;
            try
            {
                if (ChromeTweaks.ApplyLanguage(ChromeLocale))
                {
                    ChromeLanguageApplied = true;
                    Log.Append("chrome", "languages " + ChromeLocale);
                }
            }
            catch (Exception exception)
            {
                // A failure is logged only when its exception type differs from the last one, so
                // the same failure repeated logs once.
                if (chromeLanguageFailure != exception.GetType().Name)
                {
                    chromeLanguageFailure = exception.GetType().Name;
                    Log.Append("chrome", "languages not set " + chromeLanguageFailure);
                }
            }
            return ChromeLanguageApplied;
        }

        public async Task RestoreRegion()
        {
            if (ChromeLocale == null)
                return;
            // The locale is cleared first, so a second call returns at once and the next
            // ApplyChromeLanguage has nothing to apply.
            ChromeLocale = null;
            ChromeLanguageApplied = false;
            Dictionary<string, object> result = await Local(new Dictionary<string, object> { { "action", "vpn_stop" }, { "cleanup", true } });
            // Cleanup is logged only when the reply has no error and reports dns_done.
            if (string.IsNullOrEmpty(S(result, "error")) && B(result, "dns_done"))
                Log.Append("chrome", "downloader cleaned");
        }

        public static string UserSid()
        {
            try
            {
                // Null when the identity has no user SID or the lookup throws.
                using (System.Security.Principal.WindowsIdentity id
                       = System.Security.Principal.WindowsIdentity.GetCurrent())
                    return id.User == null ? null : id.User.Value;
            }
            catch { return null; }
        }

        public static IProxyHost ProxyHost()
        { return new WindowsProxyHost(AppDomain.CurrentDomain.BaseDirectory); }

        /// <summary>
        /// Built on first use; its records live under LocalApplicationData in
        /// Priredor\proxy-cleanup with user scope.
        /// </summary>
        private ProxyCleaner UserCleaner { get {
            if (userCleaner == null) {
                userCleaner = new ProxyCleaner(Connection.ProxyHost(),
                    Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "Priredor", "proxy-cleanup"),
                    ProxyCleaner.Scope.User);
                // The log instance is captured once, so reassigning Log later doesn't redirect the
                // cleaner's messages.
                ClientLog log = Log;
                userCleaner.Log = (System.Action<string>)(m => log.Append("proxy-cleanup", m));
            }
            return userCleaner;
        } }
    }
}
