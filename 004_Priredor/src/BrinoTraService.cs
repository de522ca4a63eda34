/*
 * Runs as a Windows service under LocalSystem that hosts the tunnel engine and answers local
 * clients over a named pipe. OnStart checks the caller identity and protected paths, then restores
 * the owner marker, the signed node and entry caches and any update hold from JSON files in the
 * runtime directory. It wires engine callbacks that write state back with a temp-file-then-replace
 * pattern, then starts health checks, the pipe server thread, the watchdog and a network-change
 * debounce timer. Each accepted connection gets its own thread, which reads one newline-terminated
 * frame, identifies the caller, routes by op and writes one JSON reply. OnStop sets the shared
 * stopping flag and tears everything down before joining the server thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Priredor
{
    public sealed class BrinoTraService : ServiceBase
    {
        public const string FixedServiceName = "BrinoTra";
        /// <summary>
        /// Joined to the \\.\pipe\ prefix in CreatePipe; clients must open exactly this name.
        /// </summary>
        public const string PipeName = "BrinoTra.v1";

        /// <summary>
        /// Owner marker. If it exists at start, a session is restored from it; SaveMarker rewrites
        /// it or deletes it when the owner becomes null.
        /// </summary>
        private readonly string runtimePath = Path.Combine(WindowsTunnelRuntime.RuntimeDirectory, "owner.json");
        /// <summary>
        /// One serializer reads every cache file and writes every pipe reply, capped at 16 KB of
        /// JSON and a nesting depth of 8.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 8 };
        private WindowsTunnelRuntime runtime;
        private TunnelEngine engine;
        private NamedPipeServerStream pipe;
        private Thread worker;
        private SingleFlightWatchdog watchdog;
        /// <summary>
        /// Set by OnStop and read by the Serve thread and the timer callbacks, so it is volatile to
        /// make the change visible across threads.
        /// </summary>
        private volatile bool stopping;
        private Timer networkSettle;

        // 网络地址变化后等系统稳定下来再通知引擎
        public const int NetworkSettleMilliseconds = 2000;
        /// <summary>
        /// Kept in a field so OnStop can unsubscribe the same delegate instance it subscribed.
        /// </summary>
        private System.Net.NetworkInformation.NetworkAddressChangedEventHandler networkChanged;
        // 上一轮还没跑完时再来一次地址变化，就推迟重来
        private int networkBusy;
        private readonly string healthFile = Path.Combine(WindowsTunnelRuntime.RuntimeDirectory, "health.json");
        private readonly string nodesFile = Path.Combine(WindowsTunnelRuntime.RuntimeDirectory, "nodes.json");
        private readonly string entriesFile = Path.Combine(WindowsTunnelRuntime.RuntimeDirectory, "entries.json");
        private readonly string updateFile = Path.Combine(WindowsTunnelRuntime.RuntimeDirectory, "update.json");

        // 服务自己跑的自检，登录用户不在时也要有人报
        public const int HealthFirstMs = 15 * 1000;
        // 六小时一次
        public const int HealthEveryMs = 6 * 3600 * 1000;
        private Timer healthTimer;
        /// <summary>
        /// Same 0/1 guard as networkBusy, used so health runs never overlap.
        /// </summary>
        private int healthRunning;
        private HealthWatch health;
        /// <summary>
        /// The service's own report queue, also handed to the "health" pipe op.
        /// </summary>
        private StepReport.Queue pendingSteps;

        /// <summary>
        /// CanHandlePowerEvent is what makes the SCM deliver OnPowerEvent. AutoLog false stops
        /// ServiceBase from writing its own start/stop event log entries.
        /// </summary>
        public BrinoTraService()
        {
            ServiceName = FixedServiceName;
            CanStop = true;
            CanHandlePowerEvent = true;
            AutoLog = false;
        }

        /// <summary>
        /// Suspend pauses the engine and all three resume kinds resume it; other statuses are
        /// ignored. It returns true even when the engine call throws.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus status)
        {
            try
            {
                if (engine != null)
                {
                    if (status == PowerBroadcastStatus.Suspend) engine.Suspend();
                    else if (status == PowerBroadcastStatus.ResumeAutomatic ||
                             status == PowerBroadcastStatus.ResumeSuspend ||
                             status == PowerBroadcastStatus.ResumeCritical) engine.Resume();
                }
            }
            catch
            {
                // 电源消息必须快速返回
            }
            return true;
        }

        [DllImport("kernel32.dll")]
        static extern bool QueryUnbiasedInterruptTime(out ulong time);

        /// <summary>
        /// Unbiased interrupt time counts 100-ns ticks and leaves out time spent asleep, so
        /// dividing by 1e7 gives awake seconds. For example, 36,000,000,000 ticks gives 3600 s. If
        /// the call fails, the engine receives NaN.
        /// </summary>
        static double AwakeSeconds()
        {
            ulong t;
            return QueryUnbiasedInterruptTime(out t) ? t / 1e7 : double.NaN;
        }

        protected override void OnStart(string[] args)
        {
            // S-1-5-18 is the LocalSystem SID. Starting under any other account throws, and the
            // SCM then reports a failed start.
            if (WindowsIdentity.GetCurrent().User.Value != "S-1-5-18") throw new InvalidOperationException("system_service_required");

            // Both directories are checked before any file inside them is read.
            WindowsTunnelRuntime.VerifyProtectedPath(WindowsTunnelRuntime.Root);
            WindowsTunnelRuntime.VerifyProtectedPath(WindowsTunnelRuntime.RuntimeDirectory);
            string owner = null;
            string session = null;
            string address = null;
            // With no marker, owner stays null: no session is restored and the runtime is built
            // with false.
            if (File.Exists(runtimePath))
            {
                WindowsTunnelRuntime.VerifyProtectedPath(runtimePath);
                // The indexer throws KeyNotFoundException when a key is missing, so a marker
                // without owner, session_id or address aborts the start.
                var marker = json.Deserialize<Dictionary<string, string>>(File.ReadAllText(runtimePath));
                owner = marker["owner"]; session = marker["session_id"]; address = marker["address"];
                // 解析不了的 owner 串直接中止启动（文件被动过）
                new SecurityIdentifier(owner);
                // 会话号是 16 个字节的十六进制，对不上就不是本服务写的文件
                if (session.Length != 32) throw new InvalidDataException("invalid_owner_marker");
            }

            // The first argument is just whether an owner marker was found.
            runtime = new WindowsTunnelRuntime(owner != null, null, null, null, null, null);
            // The engine gets a UTC clock and uses SaveMarker to persist owner changes back to
            // owner.json.
            engine = new TunnelEngine(runtime, () => DateTime.UtcNow, SaveMarker, new WindowsTimezone(), new WindowsAppWatcher(Path.Combine(WindowsTunnelRuntime.Root, "Priredor.exe")));
            engine.AwakeSeconds = AwakeSeconds;
            // 节点清单缓存。读回来的要和编译进去的公钥对上并且没过期
            // 才采用；损坏或过期就当没有
            try
            {
                if (File.Exists(nodesFile))
                {
                    WindowsTunnelRuntime.VerifyProtectedPath(nodesFile);
                    var nodeCache = json.Deserialize<Dictionary<string, string>>(File.ReadAllText(nodesFile));
                    // When Parse returns null the cache is ignored. Bad JSON, a missing key or a
                    // failed path check lands in the empty catch, so start continues with nothing
                    // adopted.
                    var cached = SignedNodes.Parse(nodeCache["payload"], nodeCache["signature"], DateTime.UtcNow, "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==");
                    if (cached != null) SignedNodes.Adopt(cached);
                }
            }
            catch
            {
            }
            // 入口表缓存，同一套规矩
            try
            {
                if (File.Exists(entriesFile))
                {
                    WindowsTunnelRuntime.VerifyProtectedPath(entriesFile);
                    var cache = json.Deserialize<Dictionary<string, string>>(File.ReadAllText(entriesFile));
                    string payload2, signature2;
                    // The second pair is optional: TryGetValue leaves it null when absent, so a
                    // file holding only payload/signature still parses. The first pair is required
                    // because the indexer throws.
                    cache.TryGetValue("payload2", out payload2); cache.TryGetValue("signature2", out signature2);
                    var cached = SignedEntries.ParsePair(cache["payload"], cache["signature"], payload2, signature2, DateTime.UtcNow, "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==");
                    if (cached != null) SignedEntries.Adopt(cached);
                }
            }
            catch
            {
            }
            // From here on, node and entry updates from the engine go through SaveSigned to the
            // same files read above.
            engine.SaveNodes = (p, g) => SaveSigned(nodesFile, p, g);
            engine.SaveEntries = (p, g, p2, g2) => SaveSigned(entriesFile, p, g, p2, g2);
            ServiceLog.Share();
            OwnAdapters.CleanLater(60000);
            // Stays null when there is no update file, when it cannot be read, or when
            // UpdateHold.Read rejects it for this session. The session is null when no marker was
            // found.
            DateTime? held = null;
            try
            {
                if (File.Exists(updateFile))
                {
                    WindowsTunnelRuntime.VerifyProtectedPath(updateFile);
                    var u = json.Deserialize<Dictionary<string, string>>(File.ReadAllText(updateFile));
                    held = UpdateHold.Read(u, session);
                    // A record that does not apply is removed so it is not read again on the next
                    // start.
                    if (held == null) File.Delete(updateFile);
                }
            }
            catch
            {
                // 读不了的守候记录直接删掉
                try { File.Delete(updateFile); } catch { }
            }
            // SaveUpdateFile deletes the record when the engine passes a null session or time.
            engine.SaveUpdate = SaveUpdateFile;
            engine.UpdateTask = new ScheduledUpdateTask();
            // Called before Restore, so a restored session starts from a stopped runtime.
            runtime.Stop();
            if (owner != null)
            {
                // Restore runs only when a marker existed, and it receives the hold read above,
                // which may be null.
                engine.Restore(owner, session, address, held);
                if (held != null) ServiceLog.Append("update_hold: the session came through the update, guarded until it reconnects");
            }
            engine.Released = ProxyCleanupService.ResumeLater;
            // With no owner there is no session whose release would trigger Released, so
            // ResumeLater is called directly.
            if (owner == null) ProxyCleanupService.ResumeLater();

            // A component counts as present when a file of that name exists directly under Root.
            engine.ComponentPresent = name => File.Exists(Path.Combine(WindowsTunnelRuntime.Root, name));

            // Health is built before the pipe exists, so the "health" op handled on client threads
            // always sees a non-null health field.
            StartHealth();

            // The first pipe uses the FirstPipeInstance flag, so start fails if another process
            // already holds this pipe name.
            stopping = false;
            pipe = CreateProtectedPipe();
            // The watchdog drives engine.Tick and uses engine.Fault("watchdog_failed") as its
            // failure path.
            watchdog = new SingleFlightWatchdog(() => engine.Tick(), () => engine.Fault("watchdog_failed"), 1000);
            worker = new Thread(Serve) { IsBackground = true };
            worker.Start();

            // The timer is created disarmed. Each address change re-arms it as a one-shot for 2000
            // ms, so a burst of changes collapses into one NetworkChanged call 2 s after the last
            // change.
            networkSettle = new Timer(_ =>
            {
                if (stopping) return;
                // If a previous call is still running, the callback re-arms itself for another 2 s
                // instead of running alongside it.
                if (Interlocked.CompareExchange(ref networkBusy, 1, 0) != 0)
                {
                    // 还有一轮在跑，稍后再来一次
                    try { networkSettle.Change(NetworkSettleMilliseconds, -1); } catch { }
                    return;
                }
                try { engine.NetworkChanged(); }
                catch { }
                finally { Interlocked.Exchange(ref networkBusy, 0); }
            }, null, Timeout.Infinite, Timeout.Infinite);
            networkChanged = (o, e) =>
            {
                try { networkSettle.Change(NetworkSettleMilliseconds, Timeout.Infinite); }
                catch { }
            };
            // The handler is subscribed last, after networkSettle exists, so it never sees a null
            // timer.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += networkChanged;
        }

        // 服务自己的自检。队列固定在运行目录里
        private void StartHealth()
        {
            // The service queue lives in the runtime directory. FlushPending also drains the
            // installer cache's queue of the same file name.
            var queue = new StepReport.Queue(Path.Combine(WindowsTunnelRuntime.RuntimeDirectory, "pending-steps.json"), null, true);
            // 服务自己报的是这个服务的版本
            StepReport.Agent = "BrinoTra/" + ServiceReports.Version();
            string root = WindowsTunnelRuntime.Root;
            pendingSteps = queue;
            // HealthWatch only reaches the host, the engine, storage and reporting through these
            // callbacks.
            health = new HealthWatch
            {
                Host = new WindowsHostChecks(root),
                Protected = () => engine.HoldsProtection,
                Look = () => SecurityProducts.Look(root),
                Notify = text => { if (ConsoleMessage.Show("lanrera", text)) ServiceLog.Append("health prompt shown"); },
                PromptOn = PromptSwitch,
                Report = b =>
                {
                    // SendOrQueue returns true when the report was sent; otherwise it is stored in
                    // the service queue for a later FlushPending.
                    bool ok = StepReport.SendOrQueue(StepReport.Json(b), queue);
                    ServiceLog.Append("health report " + (ok ? "sent" : "queued"));
                },
                // 两份待发队列：安装缓存里的和服务自己的
                FlushPending = () =>
                {
                    // Each file must exist and pass the protected-path check before it is flushed
                    // with an 8000 value passed to Flush. A failure on one file skips only that
                    // file.
                    foreach (string file in new[] { Path.Combine(ServiceReports.CacheDirectory, "pending-steps.json"), queue.File })
                    {
                        try
                        {
                            if (!File.Exists(file)) continue;
                            WindowsTunnelRuntime.VerifyProtectedPath(file);
                            int n = new StepReport.Queue(file, null, true).Flush(StepReport.Post, 8000);
                            if (n > 0) ServiceLog.Append("pending steps sent " + n.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                        catch
                        {
                            // 读写失败不能影响服务
                        }
                    }
                },
                Batch = snapshot => new StepBatch
                {
                    Source = "service", Version = ServiceReports.Version(), Os = StepReport.OsName(),
                    Av = SecurityProducts.Names(snapshot), Security = SecurityProducts.Security(snapshot),
                    Machine = ServiceReports.Machine()
                },
                InstallOf = kept => ServiceReports.Install(root, kept),
                Load = () =>
                {
                    // A missing file yields null, which HealthWatch receives as no saved state.
                    if (!File.Exists(healthFile)) return null;
                    WindowsTunnelRuntime.VerifyProtectedPath(healthFile);
                    return File.ReadAllText(healthFile, Encoding.UTF8);
                },
                Save = text => SavePrivate(healthFile, text)
            };
            // First run 15 s after start, then every 21,600,000 ms (6 h).
            healthTimer = new Timer(_ => RunHealth(), null, HealthFirstMs, HealthEveryMs);
        }

        // 弹提示的开关跟着注册表里 HealthPrompt 的值。服务跑在 LocalSystem 上，
        // 读不到某个用户的 HKCU
        public static bool PromptSwitch()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Priredor"))
                {
                    object v = key == null ? null : key.GetValue("HealthPrompt");
                    // Prompts stay on unless HealthPrompt is a DWORD 0. A missing key, a missing
                    // value or a string "0" all read as on; 1 gives true and 0 gives false.
                    return !(v is int) || (int)v != 0;
                }
            }
            catch
            {
                // A registry read failure also leaves prompts on.
                return true;
            }
        }

        private void RunHealth()
        {
            // A run that arrives while another is still in progress is skipped, not queued.
            if (Interlocked.CompareExchange(ref healthRunning, 1, 0) != 0) return;
            try
            {
                health.Run();
                var found = health.Current();
                // Logs "health ok", or each finding as check:state:culprit joined by commas.
                ServiceLog.Append("health " + (found.Count == 0 ? "ok" : string.Join(",", found.Select(i => i.Check + ":" + i.State + ":" + i.Culprit))));
            }
            catch (Exception ex)
            {
                // 探测炸了不能把服务带停
                ServiceLog.Append("health failed " + ex.GetType().Name);
            }
            finally
            {
                Interlocked.Exchange(ref healthRunning, 0);
            }
        }
        /// <summary>
        /// Writes through a temp file. A stale .new left by a crash is removed first because
        /// CreateNew fails if the file exists. The private ACL is set at creation, and WriteThrough
        /// plus Flush(true) put the bytes on disk before File.Replace swaps the file in, or
        /// File.Move when there is no target yet.
        /// </summary>
        private void SavePrivate(string path, string text)
        {
            string temp = path + ".new";
            if (File.Exists(temp)) File.Delete(temp);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.WriteThrough, WindowsTunnelRuntime.PrivateFileAcl()))
            {
                stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }

        // 缓存文件和 owner.json 一样的规矩：私有权限、写穿到盘
        private void SaveSigned(string path, string payload, string signature, string payload2 = null, string signature2 = null)
        {
            string temp = path + ".new";
            if (File.Exists(temp)) File.Delete(temp);
            // The written layout is the one OnStart reads back: payload/signature, plus
            // payload2/signature2 only when present.
            var saved = new Dictionary<string, string> { { "payload", payload }, { "signature", signature } };
            // The v2 pair is kept beside v1 when the entries came from it.
            if (payload2 != null) { saved["payload2"] = payload2; saved["signature2"] = signature2; }
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(saved));
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.WriteThrough, WindowsTunnelRuntime.PrivateFileAcl()))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        // 更新的守候记录；没有会话或到期时间就删掉
        private void SaveUpdateFile(string session, DateTime? at)
        {
            // A null for either argument ends the hold, so the file is deleted rather than
            // written.
            if (session == null || at == null)
            {
                if (File.Exists(updateFile)) File.Delete(updateFile);
                return;
            }
            SavePrivate(updateFile, json.Serialize(UpdateHold.Write(session, at.Value)));
        }

        private void SaveMarker(string owner, string session, string address)
        {
            // Deleting the marker means the next start restores no session.
            if (owner == null)
            {
                if (File.Exists(runtimePath)) File.Delete(runtimePath);
                return;
            }
            // 先写唯一临时文件，再原子替换，避免崩溃时留下半写的 owner 记录
            string temporary = runtimePath + ".new";
            if (File.Exists(temporary)) File.Delete(temporary);
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, string> {
                { "owner", owner }, { "session_id", session }, { "address", address } }));
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.WriteThrough, WindowsTunnelRuntime.PrivateFileAcl()))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(runtimePath)) File.Replace(temporary, runtimePath, null);
            else File.Move(temporary, runtimePath);
        }

        /// <summary>
        /// Keeps only the latest failure, overwriting transport-diagnostic.json each time.
        /// SafeTransportDiagnostic decides what is written. Every error here is swallowed.
        /// </summary>
        private void SaveSafeDiagnostic(string phase, Exception failure, bool readAuthTimedOut)
        {
            try
            {
                string path = Path.Combine(WindowsTunnelRuntime.RuntimeDirectory, "transport-diagnostic.json");
                string temp = path + ".new";
                byte[] bytes = Encoding.UTF8.GetBytes(SafeTransportDiagnostic.Serialize(phase, failure, readAuthTimedOut, DateTime.UtcNow));
                if (File.Exists(temp)) File.Delete(temp);
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.WriteThrough, WindowsTunnelRuntime.PrivateFileAcl()))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                // Re-applies the private ACL to the final path, whichever way the file got there.
                File.SetAccessControl(path, WindowsTunnelRuntime.PrivateFileAcl());
            }
            catch
            {
                // 诊断写不下来也不能影响管道服务
            }
        }

        private void Serve()
        {
            while (!stopping)
            {
                // The field is copied first because the loop below replaces it and OnStop may
                // dispose it.
                NamedPipeServerStream current = pipe;
                bool connected = false;
                try
                {
                current.WaitForConnection();
                connected = true;
                }
                catch (Exception diagnosticFailure)
                {
                    // WaitForConnection throws when OnStop disposes the pipe; the stopping check
                    // keeps that expected case out of the diagnostic.
                    if (!stopping) SaveSafeDiagnostic("read_auth", diagnosticFailure, false);
                }
                if (stopping) return;
                if (connected)
                {
                    // The connected instance now belongs to the client thread, which disposes it.
                    // The captured local keeps the lambda from seeing later changes to pipe.
                    var finishedPipe = current;
                    var client = new Thread(() => HandleClient(finishedPipe)) { IsBackground = true, Name = "priredor-pipe-client" };
                    client.Start();
                }
                else
                {
                    // An instance that never connected is disposed here instead.
                    try { current.Dispose(); } catch { }
                }
                pipe = null;
                int retries = 0;
                // Retries every 200 ms until an instance is created or the service stops. With the
                // cap of 4 instances, creation keeps failing while four are held open by clients.
                while (!stopping && pipe == null)
                {
                    try
                    {
                        // 连上过就补一个普通实例；没连上时先试着重新拿第一实例
                        pipe = connected ? CreateNextPipe() : CreateRecoveryPipe();
                    }
                    catch (Exception diagnosticFailure)
                    {
                        // Only the first failure of a retry streak is written to the diagnostic.
                        if (retries == 0) SaveSafeDiagnostic("recycle", diagnosticFailure, false);
                        Thread.Sleep(200);
                    }
                    retries++;
                }
            }
        }

        /// <summary>
        /// The first-instance flag fails whenever any instance with this name exists, including
        /// ones still held by client threads, so it falls back to an ordinary instance.
        /// </summary>
        private static NamedPipeServerStream CreateRecoveryPipe()
        {
            try { return CreateProtectedPipe(); }
            catch { return CreateNextPipe(); }
        }

        private void HandleClient(NamedPipeServerStream current)
        {
            // 诊断用的阶段名，出错时记下停在哪一步
            string diagnosticPhase = "read_auth";
            // Shared with the read timer so each diagnostic can record whether the 5-second
            // timeout fired.
            var readTimeoutState = new ReadTimeoutState();
            try
            {
                // If reading or identifying fails, control jumps to the outer catch with phase
                // read_auth and no reply is written.
                Caller callerIdentity; string request = ReadAuthenticatedFrameCore(current, out callerIdentity, readTimeoutState);
                diagnosticPhase = "handle";
                VpnReply reply;
                string op = "?"; DateTime operationStarted = DateTime.UtcNow;
                try
                {
                    var parsed = RequestCodec.Parse(request);
                    op = parsed.op;
                    // "status" requests are not logged, either here or when they finish.
                    if (op != "status") ServiceLog.Append(op + " received");
                    // Ops starting with proxy_ go to ProxyOps. cancel, proxies/stop_proxies,
                    // install_log, diagnose, selfcheck and health have their own handlers.
                    // Everything else, including status and a null op, goes to engine.Handle.
                    reply = op != null && op.StartsWith("proxy_", StringComparison.Ordinal) ? ProxyOps.Handle(ProxyCleanupService.Cleaner, parsed, callerIdentity) : op == "cancel" ? engine.Cancel(callerIdentity) : op == "proxies" || op == "stop_proxies" ? engine.Proxies(parsed, callerIdentity) : op == "install_log" ? InstallLog(parsed, callerIdentity) : op == "diagnose" ? Diagnose(parsed, callerIdentity) : op == "selfcheck" ? ServiceSelfCheck.Run(parsed, callerIdentity, new WindowsHostChecks(WindowsTunnelRuntime.Root), engine) : op == "health" ? ServiceSelfCheck.Health(parsed, callerIdentity, health, pendingSteps) : engine.Handle(parsed, callerIdentity);
                }
                catch (ArgumentException reject)
                {
                    SaveSafeDiagnostic(diagnosticPhase, reject, readTimeoutState.Fired != 0);
                    // The message is passed through only if SafeCode accepts it and it has at most
                    // 55 characters. For example, "unauthorized_caller" (19 characters) becomes
                    // "rejected_unauthorized_caller"; anything else becomes "request_rejected".
                    // ArgumentNullException also lands here.
                    reply = new VpnReply { ok = false, error = TunnelEngine.SafeCode(reject.Message) && reject.Message.Length <= 55 ? "rejected_" + reject.Message : "request_rejected" };
                }
                catch (InvalidOperationException fail) { SaveSafeDiagnostic(diagnosticPhase, fail, readTimeoutState.Fired != 0); reply = new VpnReply { ok = false, error = fail.Message }; }
                catch (Exception unexpected)
                {
                    SaveSafeDiagnostic(diagnosticPhase, unexpected, readTimeoutState.Fired != 0);
                    reply = new VpnReply { ok = false, error = "service_operation_failed" };
                }
                // The duration is measured from just after the frame was read, so it covers only
                // parsing and handling.
                if (op != "status") ServiceLog.Append(op + ' ' + (reply.ok ? "ok state=" + reply.state : "error=" + reply.error) + ' ' + (int)(DateTime.UtcNow - operationStarted).TotalMilliseconds + "ms");
                diagnosticPhase = "write";
                // Exactly one reply per connection; the finally block then disposes the instance.
                WriteFrame(current, json.Serialize(reply));
            }
            catch (Exception unexpected)
            {
                SaveSafeDiagnostic(diagnosticPhase, unexpected, readTimeoutState.Fired != 0);
            }
            finally { try { current.Dispose(); } catch { } }
        }

        // 只读诊断：Defender 拦截记录和上次虚拟网卡的失败记录。
        // 只有交互式登录用户或管理员可以调用
        private static VpnReply Diagnose(VpnRequest r, Caller caller) {
            // The caller must have a SID and be either interactive or an administrator.
            if (caller == null || string.IsNullOrEmpty(caller.Sid) || (!caller.Interactive && !caller.Administrator)) throw new ArgumentException("unauthorized_caller");
            // Any field that carries session, key or settings data makes the request invalid for
            // this read-only op.
            if (r.private_key != null || r.session_id != null || r.expires_at != null || r.settings != null || r.routing != null || r.zone != null || r.payload != null || r.signature != null || r.down_mbps.HasValue || r.direct != null) throw new ArgumentException("unexpected_fields");
            string found = DefenderLog.Text(DefenderLog.Read(WindowsTunnelRuntime.Root));
            string exit = WindowsTunnelRuntime.LastEngineExit();
            // Each part falls back to a fixed text when empty, and line breaks in the exit record
            // are changed to CRLF.
            return LogReply.Of((found.Length > 0 ? found : "Defender 最近 " + 24 + " 小时没有拦截蜂速的文件") + "\r\n" + (exit.Length > 0 ? "上次虚拟网卡没建起来：" + exit.Replace("\n", "\r\n") : "虚拟网卡：没有失败记录"), "diagnose");
        }

        // 安装日志有固定的两个候选，取最近写过的那份
        private static VpnReply InstallLog(VpnRequest r, Caller caller) {
            if (caller == null || string.IsNullOrEmpty(caller.Sid) || (!caller.Interactive && !caller.Administrator)) throw new ArgumentException("unauthorized_caller");
            if (r.private_key != null || r.session_id != null || r.expires_at != null || r.settings != null || r.routing != null || r.zone != null || r.payload != null || r.signature != null || r.down_mbps.HasValue || r.direct != null) throw new ArgumentException("unexpected_fields");
            string[] candidates = new[] {
                Path.Combine(WindowsTunnelRuntime.RuntimeDirectory, "install-log.txt"),
                Path.Combine(ServiceReports.CacheDirectory, "install-log.txt")
            };
            // Keeps the candidates that exist and pass the path check, then picks the one written
            // most recently. A check that throws simply excludes that file.
            string file = candidates.Where(c => { try { if (!File.Exists(c)) return false; WindowsTunnelRuntime.VerifyProtectedPath(c); return true; } catch { return false; } }).OrderByDescending(c => File.GetLastWriteTimeUtc(c)).FirstOrDefault();
            if (file == null) return new VpnReply { ok = false, error = "install_log_unavailable" };
            // ReadWrite and Delete sharing let the writer keep working while the log is read.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Only the last 64 KiB is returned. For example, a 100,000-byte file is read from
                // offset 34,464.
                if (stream.Length > 65536) stream.Seek(-65536, SeekOrigin.End);
                using (var reader = new StreamReader(stream, Encoding.UTF8)) return LogReply.Of(reader.ReadToEnd(), "install_log");
            }
        }

        /// <summary>
        /// 读帧必须从接受连接时就开始计时：
        /// 5 秒内没收到数据，定时器释放管道，ReadFrame 将抛出异常。
        /// </summary>
        private static string ReadAuthenticatedFrame(NamedPipeServerStream current, out Caller caller)
        {
            // Passes a fresh state object, so this caller cannot tell a timeout from any other
            // read failure.
            return ReadAuthenticatedFrameCore(current, out caller, new ReadTimeoutState());
        }

        private static string ReadAuthenticatedFrameCore(NamedPipeServerStream current, out Caller caller, ReadTimeoutState state)
        {
            // Timing starts before the first byte. If 5 s pass, Fired is set and the pipe is
            // disposed, which makes the blocked ReadByte throw.
            var timeout = new Timer(_ => { Interlocked.Exchange(ref state.Fired, 1); try { current.Dispose(); } catch { } }, null, 5000, Timeout.Infinite);
            try
            {
                // The frame is read before RunAsClient because a pipe server cannot impersonate a
                // client until it has read data from it.
                Caller identityCaller = new Caller(); string request = ReadFrame(current);
                current.RunAsClient(() =>
                {
                    using (var identity = WindowsIdentity.GetCurrent())
                    {
                        var principal = new WindowsPrincipal(identity);
                        identityCaller.Sid = identity.User == null ? null : identity.User.Value;
                        // Interactive requires membership in both the Interactive and
                        // Authenticated Users groups.
                        identityCaller.Interactive = identity.IsAuthenticated && principal.IsInRole(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null)) && principal.IsInRole(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null));
                        identityCaller.Administrator = identity.IsAuthenticated && principal.IsInRole(WindowsBuiltInRole.Administrator);
                    }
                });
                // 读不到会话号，或者会话 0 上的非管理员，一律拒绝
                uint pipeSession;
                // Session 0 is where services run, so a client there is accepted only if it is an
                // administrator; a failed lookup is rejected.
                if (!GetNamedPipeClientSessionId(current.SafePipeHandle, out pipeSession) || (pipeSession == 0 && !identityCaller.Administrator)) throw new ArgumentException("interactive_session_required");
                caller = identityCaller;
                return request;
            }
            finally { timeout.Dispose(); }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientSessionId(Microsoft.Win32.SafeHandles.SafePipeHandle handle, out uint sessionId);
        /// <summary>
        /// The reply is one newline-terminated UTF-8 line. If the client stops reading for 5 s, the
        /// pipe is disposed and Write throws.
        /// </summary>
        private static void WriteFrame(NamedPipeServerStream current, string json)
        {
            var timeout = new Timer(_ => { try { current.Dispose(); } catch { } }, null, 5000, Timeout.Infinite);
            try
            {
                byte[] payload = Encoding.UTF8.GetBytes(json + "\n");
                current.Write(payload, 0, payload.Length); current.Flush();
            }
            finally { timeout.Dispose(); }
        }

        /// <summary>
        /// Reads one byte at a time so nothing after the newline is consumed. The loop allows
        /// 16,385 iterations: up to 16,384 data bytes followed by the newline. A 16,385th data byte
        /// throws request_too_large, and end of stream before the newline throws
        /// incomplete_request.
        /// </summary>
        private static string ReadFrame(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                for (int index = 0; index <= 16 * 1024; index++)
                {
                    int value = stream.ReadByte();
                    if (value < 0) throw new InvalidDataException("incomplete_request");
                    if (value == (int)'\n')
                        // 非法 UTF-8 直接拒收，不做静默替换
                        return new UTF8Encoding(false, true).GetString(memory.ToArray());
                    memory.WriteByte((byte)value);
                }
                throw new InvalidDataException("request_too_large");
            }
        }

        private static NamedPipeServerStream CreateProtectedPipe()
        {
            return CreatePipe(true);
        }

        private static NamedPipeServerStream CreateNextPipe()
        {
            return CreatePipe(false);
        }

        private static NamedPipeServerStream CreatePipe(bool first)
        {
            var security = new PipeSecurity();
            // Protection drops inherited rules, so only the rules below apply.
            security.SetAccessRuleProtection(true, false);
            // 远程访问一律拒绝；本机只给 SYSTEM、管理员和交互式登录用户
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            foreach (WellKnownSidType sidType in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sidType, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            // Interactive users get read/write only, while SYSTEM and Administrators get full
            // control.
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));

            byte[] descriptorBytes = security.GetSecurityDescriptorBinaryForm();
            // Pinned so the native call can read the descriptor through a raw pointer.
            GCHandle pinnedDescriptor = GCHandle.Alloc(descriptorBytes, GCHandleType.Pinned);
            try
            {
                var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = pinnedDescriptor.AddrOfPinnedObject() };
                uint openMode = (first ? 0x00080000u : 0u) | 0x40000003u; // FirstPipeInstance | Overlapped | Duplex
                // Pipe mode 0 is byte mode with blocking waits. Each direction gets a 16,384-byte
                // buffer.
                var handle = CreateNamedPipe(@"\\.\pipe\" + PipeName, openMode, 0u, PipeInstances, 16384, 16384, 0, ref attributes);
                if (handle.IsInvalid)
                {
                    handle.Dispose();
                    throw new InvalidOperationException("pipe_creation_failed");
                }
                // isAsync true matches the Overlapped flag the handle was created with.
                return new NamedPipeServerStream(PipeDirection.InOut, true, false, handle);
            }
            finally { pinnedDescriptor.Free(); }
        }

        // 管道实例数上限
        private const uint PipeInstances = 4;

        /// <summary>
        /// Laid out to match Win32 SECURITY_ATTRIBUTES; Inherit is left at 0, so the handle is not
        /// inherited.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes
        {
            public int Length;
            public IntPtr Descriptor;
            public int Inherit;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Microsoft.Win32.SafeHandles.SafePipeHandle CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maxInstances, uint outputSize, uint inputSize, uint timeout, ref SecurityAttributes attributes);

        /// <summary>
        /// stopping is set first so Serve and the timer callbacks exit. The handler is removed
        /// before its timer is disposed. Disposing the pipe unblocks WaitForConnection. The engine
        /// is faulted before the worker is joined for up to 6 s, and the runtime is disposed last.
        /// </summary>
        protected override void OnStop()
        {
            stopping = true;
            if (healthTimer != null) healthTimer.Dispose();
            if (networkChanged != null) System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= networkChanged;
            if (networkSettle != null) networkSettle.Dispose();
            if (watchdog != null) watchdog.Dispose();
            if (pipe != null) pipe.Dispose();
            if (engine != null) engine.Fault("service_stopped");
            if (worker != null) worker.Join(6000);
            if (runtime != null) runtime.Dispose();
        }

        public static int Main(string[] args)
        {
            // --probe exits with 0 without starting anything; --remove-protection reports its
            // error on stderr and exits with 1 on failure. Any other arguments run the service.
            if (args.Length == 1 && args[0] == "--probe") return 0;
            if (args.Length == 1 && args[0] == "--remove-protection")
            {
                try
                {
                    WindowsTunnelRuntime.RemoveAllProtection();
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }
            ServiceBase.Run(new BrinoTraService());
            return 0;
        }

        /// <summary>
        /// A reference holder so HandleClient and the timer lambda share one Fired value; it is an
        /// int so Interlocked can set it.
        /// </summary>
        private sealed class ReadTimeoutState
        {
            public int Fired;
        }
    }

}
