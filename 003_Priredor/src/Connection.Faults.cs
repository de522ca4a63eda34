/*
 * Handles the upkeep and failure side of a connection: it caches and reloads a signed node list on
 * disk, refreshes the line list while idle, turns errors into the Summary and Detail text shown to
 * the user, and logs and reports finished connection breaks. Fault is the main entry point. It
 * records the error, picks Detail by branch, and may hand off to ShowError, to repair listeners or
 * to NoteProxiesBack. Events are raised through local copies of their delegates. Cached nodes pass
 * through SignedNodes.Parse before Adopt, and an unreadable or missing cache only yields null.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Priredor {
    public sealed partial class Connection {
        // 下载线路配置：正常时自动刷新；这里只保存最近一次成功结果，失败不影响连接/内置线路。
        public static void SaveNodes(string payload, string signature, string path) {
            // Creates the folder first, then writes a JSON object holding the payload and
            // signature keys. Any failure is swallowed, so callers never see an exception from
            // saving.
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                    new Dictionary<string, string> { { "payload", payload }, { "signature", signature } }), Encoding.UTF8);
            } catch { /* 保存是加分项，写不进去就下次再来 */ }
        }
        /// <summary>
        /// The key argument is passed unchanged to SignedNodes.Parse, together with the time, to
        /// check the cached pair.
        /// </summary>
        public static SignedNodes SavedNodes(string path, DateTime now,
                                             string key = "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==") {
            try {
                // Files larger than 64 KiB are refused before they are read, which caps what the
                // deserializer must handle.
                if (!File.Exists(path) || new FileInfo(path).Length > 65536) return null;
                var raw = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<string, string>>(File.ReadAllText(path, Encoding.UTF8));
                string pl, sg;
                // Both keys must be present and non-null before Parse is called; otherwise the
                // result is null.
                return raw != null && raw.TryGetValue("payload", out pl)
                                   && raw.TryGetValue("signature", out sg) && pl != null && sg != null
                    ? SignedNodes.Parse(pl, sg, now, key) : null;
            } catch {
                // Malformed JSON, read errors or a Parse exception all give null, so a bad cache
                // behaves like no cache.
                return null;
            }
        }
        void AdoptSavedNodes() {
            // Uses the current UTC time so the cached list is judged against now. A null result
            // leaves the current nodes as they are.
            var s = SavedNodes(NodesPath, DateTime.UtcNow);
            if (s != null) SignedNodes.Adopt(s);
        }

        public Task<string> ServiceDiagnose() {
            // Asks the service for a diagnosis and waits at most 16 seconds.
            return vpn.CallAsync(new GoBridge.Dict { { "cmd", "diagnose" } }, TimeSpan.FromSeconds(16))
                .ContinueWith(t => {
                    // A faulted call becomes a null reply instead of an exception, so the
                    // space-separated key=value line is still built; each value then comes from
                    // whatever CleanupDiagnostics gives for null.
                    var r = t.IsFaulted ? null : t.Result;
                    return string.Join(" ", new[] {
                        "version=" + CleanupDiagnostics.S(r, "version"),
                        "adapter=" + CleanupDiagnostics.S(r, "route_interface"),
                        "protection=" + CleanupDiagnostics.S(r, "protection"),
                        "firewall_status=" + CleanupDiagnostics.S(r, "firewall_status"),
                        "firewall_rules=" + CleanupDiagnostics.ListText(r, "firewall_rules"),
                        "prev_retained=" + CleanupDiagnostics.S(r, "prev_retained"),
                        "snapshot=" + CleanupDiagnostics.S(r, "snapshot"),
                        "state=" + CleanupDiagnostics.S(r, "state"),
                        "failure=" + CleanupDiagnostics.S(r, "failure")
                    });
                });
        }

        public Task<string> InstallLog() {
            // Uploads server.log from the bridge directory and passes ServiceDiagnose itself, not
            // its result, to Log.Upload.
            return Log.Upload(Path.Combine(bridge.Dir, "server.log"), ServiceDiagnose);
        }


        // Keeps the saved sign-in in step with the answer just taken.
        void Persist() { try { State.Save(); } catch { } }

        async Task FetchLinesVersion(string version) {
            // Persist runs before the reply is parsed, so it happens even when FromReply returns
            // null.
            var r = await Api(new { action = "lines", token = State.Token }); Persist();
            var lines = ServerLines.FromReply(r);
            // Lines and LinesV change only when FromReply yields a list; otherwise the current
            // lines stay and no redraw happens.
            if (lines != null) { Lines = lines; LinesV = ServerLines.LinesVersion(r); Show(null, null); }
        }

        // 心跳沿用上一次续期的版本；这里只在空闲、已取过列表、距上次取列表至少一分钟时补取。
        public void RefreshIdleLines() {
            // Also skipped with no sign-in token or while a session, connect or other job is
            // active. For example, a call 45 seconds after the last fetch returns without doing
            // anything.
            if (Session != null || Busy || Connecting || !LinesListed || State == null
                || string.IsNullOrEmpty(State.Token)
                || (DateTime.UtcNow - linesFetched).TotalSeconds < 60) return;
            // The timestamp is set before the fetch starts, so a slow or failed fetch still holds
            // off the next attempt for 60 seconds. The load task is started here and not awaited.
            linesFetched = DateTime.UtcNow;
            var changed = LoadLines(false);
        }

        async Task NodesThenLines() {
            // A failed node download is ignored. The saved signed list is then adopted if it
            // checks out, and lines load last so they see whichever nodes ended up in place.
            try { await LoadNodes(false); } catch { /* 保持现状 */ }
            AdoptSavedNodes();
            await LoadLines(false);
        }


        public void ClearFailure() { LastFailure = ""; FailedStep = null; FailedAt = null; FullPeer = null; }

        // 记下来时的候补节点；选线页刷新列表后查当前可用性，候补自己失效就当没有
        public ServerLine FullPeerLine { get { return FullPeer == null ? null : Lines.FirstOrDefault(l => l.Id == FullPeer && l.Available && !l.Full && !l.Locked); } }

        public void SignedOut() {
            // Swaps in the built-in lines and clears LinesListed, so RefreshIdleLines stays idle
            // until a list is fetched again.
            Account = null; Mobile = null; MobileError = null; Lines = ServerLines.Builtin();
            LinesListed = false; LinesV = null; FallbackReason = null; ConnectedAt = null;
            ClearFailure(); Show(null, null);
        }

        public static string ProtectionCause(string error) {
            // Null or empty gives plain protection. Otherwise the text is lowercased and any
            // character outside a-z, 0-9 and underscore becomes an underscore, e.g. "WFP Error"
            // becomes protection_wfp_error, then it is cut to TransportEventsPerReply characters.
            if (string.IsNullOrEmpty(error)) return "protection";
            var clean = Regex.Replace(error.ToLowerInvariant(), "[^a-z0-9_]", "_");
            var cause = "protection_" + clean;
            return cause.Length > TransportEventsPerReply ? cause.Substring(0, TransportEventsPerReply) : cause;
        }

        public static bool ReleasedByUpdate(string before, Dictionary<string, object> reply) {
            return ReleasedBy(before, reply, "update");
        }
        public static bool ReleasedBy(string before, Dictionary<string, object> reply, string why) {
            object sid;
            // True only when the caller had a session before, the reply lacks a non-empty string
            // session_id, and released equals why. E.g. before "abc" with a reply that has
            // released "update" and no session_id gives true for update; adding session_id "x"
            // gives false.
            var alreadyGone = reply == null || !reply.TryGetValue("session_id", out sid)
                              || !(sid is string) || ((string)sid).Length == 0;
            return !string.IsNullOrEmpty(before) && alreadyGone && S(reply, "released") == why;
        }

        static bool Reach(string host, int ms) {
            try {
                using (var c = new TcpClient()) {
                    // Tries TCP port 443 and waits up to ms milliseconds; a timeout or any connect
                    // error returns false.
                    var r = c.BeginConnect(host, 443, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(ms)) return false;
                    c.EndConnect(r);
                    return c.Connected;
                }
            }
            catch { return false; }
        }


        /// <summary>
        /// Signed-in means a non-empty token. The connected flag is passed as null while no local
        /// status has arrived, so UI.Phase can tell unknown apart from disconnected.
        /// </summary>
        public UIPhase Phase { get { return UI.Phase(State != null && !string.IsNullOrEmpty(State.Token), Connecting, Session, LatestLocal == null ? (bool?)null : IsConnected(LatestLocal)); } }


        void FinishBreak(string outcome) {
            // When End returns null, nothing is logged, stored or sent.
            var b = Breaks.End(outcome, DateTime.UtcNow);
            if (b == null) return;
            // An empty transport prints as "-". Failure and step are added only when there is a
            // failure, and sleep time only when it is positive.
            Log.Append("break", b.reason + " " + b.outcome + " " + b.seconds + "s attempts=" + b.attempts
                + " transport=" + (b.transport.Length == 0 ? "-" : b.transport) + " relayed=" + b.relayed
                + (b.fail.Length == 0 ? "" : " fail=" + b.fail + " step=" + b.step)
                + (b.slept > 0 ? " slept=" + b.slept + "s" : ""));
            Interruptions.Append(b);
            // Resetting the send time lets SendInterruptions pass its 60-second throttle, so the
            // new break goes out right away.
            interruptionsSentAt = DateTime.MinValue;
            SendInterruptions();
        }

        public void SendInterruptions() {
            // Sends at most once a minute and only with a sign-in token. The push runs on the
            // thread pool, so the caller does not wait.
            if ((DateTime.UtcNow - interruptionsSentAt).TotalSeconds < 60 || State == null || string.IsNullOrEmpty(State.Token)) return;
            Task.Run(() => PushInterruptions());
        }

        public bool LineSwitchable { get { return Session != null && !Busy && !Connecting && !Reconnecting && Phase == UIPhase.Connected; } }

        public void Nudge() {
            // Copies nap first so the same instance is checked and cancelled. Cancelling a source
            // that is already disposed is ignored.
            var n = nap;
            try { if (n != null) n.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void ShowWaitingForNetwork() {
            WaitingForNetwork = true;
            Show("等待网络…", "网络暂时不可用，恢复后自动续上。断线保护保持开启，可点断开恢复网络。");
        }

        public static bool ExitChanged(Dictionary<string, object> old, Dictionary<string, object> now) {
            object was;
            // Reports a change only when the old status had a non-empty expected_exit_ipv4. A
            // missing, non-string or different value in the new status then counts as changed, and
            // a null new status does too.
            if (old == null || !old.TryGetValue("expected_exit_ipv4", out was) || !(was is string) || ((string)was).Length == 0) return false;
            object exit;
            return now == null || !now.TryGetValue("expected_exit_ipv4", out exit) || !(exit is string) || (string)exit != (string)was;
        }

        /// <summary>
        /// Events use explicit add and remove over these private fields so the class can invoke the
        /// delegates itself.
        /// </summary>
        Action updateRequiredSeen; Action<string> repairSuggested; Action<string, bool, string> milestone;
        public event Action UpdateRequiredSeen { add { updateRequiredSeen += value; } remove { updateRequiredSeen -= value; } }
        public event Action<string> RepairSuggested { add { repairSuggested += value; } remove { repairSuggested -= value; } }
        public event Action<string, bool, string> Milestone { add { milestone += value; } remove { milestone -= value; } }

        void Reached(string step, bool ok, string error) {
            // Copies the delegate before calling it and swallows handler exceptions, so a failing
            // listener cannot break the connection flow.
            var m = milestone;
            if (m != null) { try { m(step, ok, error); } catch { } }
        }

        // 明确拿到的错误码 → 服务器列表里人话化，原样只给说不清的那些
        public void ShowError(string error) {
            switch (error) {
            case "line_full": {
                // Advice is built for the preferred line, and the roomiest alternative is kept in
                // FullPeer for FullPeerLine to re-check later.
                var line = Lines.FirstOrDefault(l => l.Id == Prefs.Line);
                Summary = "线路满了";
                Detail = LineFull.Advice(line, Lines, false);
                var roomiest = LineFull.Roomiest(line, Lines, "");
                FullPeer = roomiest != null ? roomiest.Id : null;
                break;
            }
            case "subscription_expired":
                Summary = "账号已到期";
                Detail = ErrorCopy.Text(error);
                break;
            case "plan_required": {
                Summary = "这条线路要开通才能用";
                Detail = TierView.PlanRequiredText(Prefs.Line, AccountPolicy.Tier(Account), AccountPolicy.Free(Account));
                break;
            }
            // Also raises UpdateRequiredSeen through a local copy of the delegate.
            case "update_required":
                Summary = "需要更新";
                Detail = ErrorCopy.Text(error);
                { var k = updateRequiredSeen; if (k != null) k(); }
                break;
            case "rejected_invalid_lease":
                Summary = "电脑时间不准";
                Detail = "这台电脑的时间不准，连接被拒绝。右键右下角的时间 →「调整日期和时间」→ 打开「自动设置时间」并点「立即同步」，再连接。";
                break;
            default:
                // Tries the error copy table first, then the service trouble text, then generic
                // advice. Summary is left as it was in this case.
                Detail = ErrorCopy.Text(error) ?? ServiceTrouble.Text(error) ?? "操作没完成，稍后再试；还不行点「提交工单」，会自动附上诊断。";
                break;
            }
            Show(null, null);
        }
        public void Fault(Exception error) {
            // A ServerError contributes only its name. Other exceptions give their type name plus
            // message, and later branches search this text for markers such as tun_not_ready.
            LastError = error is ServerError ? ((ServerError)error).Name : error.GetType().Name + " " + error.Message;
            Log.Append("fault", LastError);
            var trouble = ServiceTrouble.Of(error);
            ExitVerified = false;
            // With a session open, the wording depends on whether the last local status reports
            // protection_active; without one it is always the not-completed text.
            Summary = Session != null ? (B(LatestLocal, "protection_active") ? "线路故障 · 断线保护开着" : "线路故障 · 保护状态未确认") : "连接未完成";
            if (Session != null) Detail = B(LatestLocal, "protection_active") ? "断线保护开着，流量不会回落到本地网络。请点按钮断开后重试，或点底部「修复网络」。" : "请点按钮断开，或点底部「修复网络」完成恢复。";
            else if (error is ServerError && ((ServerError)error).Name.StartsWith("connect_failed_", StringComparison.Ordinal)) {
                // Reached only with no session and a connect_failed_ server error. This branch is
                // checked before the trouble and ShowError branches, so those errors never reach
                // ShowError.
                var line = Lines.FirstOrDefault(l => l.Id == Prefs.Line);
                var adapters = "";
                // Adapter lookup runs only for tun_not_ready; if it fails, the adapter text stays
                // empty.
                if (LastError.Contains("tun_not_ready")) {
                    try {
                        var found = TunnelAdapters.Find();
                        adapters = TunnelAdapters.Named(found);
                        Log.Append("adapters", TunnelAdapters.Diag(found));
                    } catch { }
                }
                Detail = UI.ConnectFailureText(LastError, line != null ? Countries.Name(line.Region) : "", adapters);
                // Start and probe failures also look for saved proxy records without waiting,
                // which may extend Detail afterwards.
                if (LastError.Contains("_start_") || LastError.Contains("_probe")) { _ = NoteProxiesBack(); }
            }
            else if (trouble != null) { Detail = trouble; var code = ServiceTrouble.Code(error); var repair = repairSuggested; if (ServiceTrouble.Repairable(code) && repair != null) { try { repair(code); } catch { } } }
            else if (error is ServerError) ShowError(((ServerError)error).Name);
            else if (error is TimeoutException || error.Message.StartsWith("service_", StringComparison.Ordinal)) Detail = "蜂速服务没有响应。请重新打开蜂速；仍不行请重新安装蜂速。";
            else if (error is VerificationError) { Detail = UI.ConnectFailureText("exit_mismatch", "", ""); _ = NoteProxiesBack(); }
            else Detail = "连接没有成功，网络已恢复正常。请稍后重试或换一条线路；还不行点「提交工单」。";
            // Redraws after every branch, even when ShowError has already called Show.
            Show(null, null);
        }
        async Task NoteProxiesBack() {
            try {
                // Reads proxy records on the thread pool and counts only restorable ones, with a
                // null list counting as none. Any error leaves Detail unchanged.
                var cleanup = await Task.Run<ProxyResult>(() => UserCleaner.Records());
                var backups = (cleanup.records ?? new ProxyRecordInfo[0]).Where(x => x.restorable).ToList();
                if (backups.Count > 0) Detail = Detail + " 原网络设置这台只由第 " + backups.Count + " 次存下了，主人留下带出来的话。";
            } catch (Exception) { }
        }
    }
}
