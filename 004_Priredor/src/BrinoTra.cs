/*
 * Supports a Windows tunnel service in six areas: starting a desktop app in the console user's
 * session, switching the system time zone and putting it back, parsing and validating JSON
 * requests, building fixed-format diagnostic codes, and writing a log file and a phase file.
 * RequestCodec.Parse checks the request's shape and rejects duplicate keys before
 * SettingsValidator.Validate turns it into a ConnectPlan. WindowsTimezone.Apply saves the original
 * zone to timezone.json in the runtime directory, and Restore later reads that file back and
 * deletes it. ServiceLog and ConnectPhase ignore every I/O error, so logging can never interrupt
 * the caller.
 */
using System;
using System.Web;
using System.Net;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Security.Permissions;
using System.Security.AccessControl;

namespace Priredor {
    public static class AppLaunchPolicy {
        /// <summary>
        /// Returns an empty string when launching is allowed, or a reason code from the first check
        /// that fails: existence, then version, then company. The version string is trimmed before
        /// parsing, and any version equal to the minimum passes. The company must match ownCompany
        /// exactly and case-sensitively, so a null company is refused.
        /// </summary>
        public static string Refusal(bool exists, string fileVersion, string company, Version minimum, string ownCompany) {
            if (!exists) return "missing";
            Version version;
            if (string.IsNullOrEmpty(fileVersion) || !Version.TryParse(fileVersion.Trim(), out version) || version < minimum) return "version";
            return string.Equals(company, ownCompany, StringComparison.Ordinal) ? "" : "company";
        }
    }
    /// <summary>
    /// Acts only on the session attached to the physical console, and only when that session's user
    /// SID equals the sid argument.
    /// </summary>
    public sealed class WindowsAppWatcher : IAppWatcher {
        private readonly string app;
        [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll", SetLastError=true)] private static extern bool WTSQueryUserToken(uint session, out IntPtr token);
        [DllImport("userenv.dll", SetLastError=true)] private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
        [DllImport("userenv.dll", SetLastError=true)] private static extern bool DestroyEnvironmentBlock(IntPtr environment);
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] private struct StartupInfo {
            public int cb; public string reserved; public string desktop; public string title; public int x; public int y;
            public int xSize; public int ySize; public int xChars; public int yChars; public int fill; public int flags;
            public short show; public short reserved2; public IntPtr reserved3; public IntPtr stdIn; public IntPtr stdOut; public IntPtr stdErr;
        }
        private struct ProcessInformation { public IntPtr process; public IntPtr thread; public int processId; public int threadId; }
        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool CreateProcessAsUser(IntPtr token, string application, string command,
            IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string directory,
            ref StartupInfo startup, out ProcessInformation info);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("wtsapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool WTSSendMessage(IntPtr server, uint session,
            string title, int titleLength, string message, int messageLength, uint style, uint timeout, out uint response, bool wait);
        public WindowsAppWatcher(string app) { this.app = app; }
        /// <summary>
        /// Returns a user token that the caller must close, or IntPtr.Zero in three cases: there is
        /// no console session (uint.MaxValue), the token query fails, or the token's user SID is
        /// different or cannot be read.
        /// </summary>
        private static IntPtr ConsoleToken(string sid, out uint session) {
            session = WTSGetActiveConsoleSessionId();
            IntPtr token;
            if (session == uint.MaxValue || !WTSQueryUserToken(session, out token)) return IntPtr.Zero;
            bool matches = false;
            try {
                using (var identity = new WindowsIdentity(token)) matches = identity.User != null && identity.User.Value == sid;
            } catch { }
            // A token that does not match is closed here, so every non-zero token this method
            // returns belongs to sid.
            if (!matches) { CloseHandle(token); return IntPtr.Zero; }
            return token;
        }
        /// <summary>
        /// Returns true when the console user is not sid, which treats that case the same as the
        /// app already running. Otherwise it returns true only if a process named Priredor is in
        /// the console session.
        /// </summary>
        public bool Running(string sid) {
            uint session;
            IntPtr token = ConsoleToken(sid, out session);
            if (token == IntPtr.Zero) return true;
            CloseHandle(token);
            bool found = false;
            // Each process object is disposed. A process whose SessionId throws, for example
            // because it has exited, is skipped.
            foreach (Process process in Process.GetProcessesByName("Priredor")) using (process) try { found |= process.SessionId == (int)session; } catch { }
            return found;
        }
        /// <summary>
        /// Does nothing unless sid owns the console. The call passes false for waiting and 0 for
        /// the timeout, so it does not block for an answer. WTSSendMessage takes lengths in bytes,
        /// so the UTF-16 character counts are doubled.
        /// </summary>
        public void Notify(string sid, string text) {
            uint session;
            IntPtr token = ConsoleToken(sid, out session);
            if (token == IntPtr.Zero) return;
            CloseHandle(token);
            uint answer;
            WTSSendMessage(IntPtr.Zero, session, "lanrera", "lanrera".Length * 2, text, text.Length * 2, 0x00040040, 0, out answer, false);
        }
        /// <summary>
        /// Returns false after logging a refusal, or when CreateProcessAsUser fails. It returns
        /// true when the process starts or when sid does not own the console.
        /// </summary>
        public bool Launch(string sid) {
            string refusal;
            try {
                bool exists = File.Exists(app);
                // This check runs only for a file that exists. If it throws
                // InvalidOperationException, the catch below records unsafe_path; any other
                // failure records unreadable.
                if (exists) WindowsTunnelRuntime.VerifyProtectedPath(app);
                FileVersionInfo info = exists ? FileVersionInfo.GetVersionInfo(app) : null;
                // The minimum is this assembly's own version, so the app cannot be older than the
                // code that starts it.
                Version minimum = typeof(WindowsAppWatcher).Assembly.GetName().Version;
                refusal = AppLaunchPolicy.Refusal(info != null, info == null ? null : info.FileVersion, info == null ? null : info.CompanyName, minimum, "lanrera");
            } catch (InvalidOperationException) { refusal = "unsafe_path"; } catch { refusal = "unreadable"; }
            if (refusal != "") { ServiceLog.Append("app watch: " + Path.GetFileName(app) + " not started (" + refusal + ")"); return false; }
            uint session;
            IntPtr token = ConsoleToken(sid, out session);
            if (token == IntPtr.Zero) return true;
            IntPtr environment = IntPtr.Zero;
            // The finally block releases the token and the environment block on every exit path,
            // including the early return false.
            try {
                // If the user environment cannot be built, a zero pointer is passed on and the
                // process starts without that block.
                if (!CreateEnvironmentBlock(out environment, token, false)) environment = IntPtr.Zero;
                // winsta0\default is the interactive desktop, so the new window shows up on the
                // user's screen.
                StartupInfo startup = new StartupInfo(); startup.cb = Marshal.SizeOf(typeof(StartupInfo)); startup.desktop = "winsta0\\default";
                ProcessInformation info;
                // The app path is quoted in the command line so a path with spaces stays a single
                // argument. The app's own folder is its working directory.
                if (!CreateProcessAsUser(token, app, "\"" + app + "\"", IntPtr.Zero, IntPtr.Zero, false,
                    0x00000400, environment, Path.GetDirectoryName(app), ref startup, out info)) return false;
                // Both handles are closed at once; the started process is not tracked afterward.
                CloseHandle(info.thread); CloseHandle(info.process); return true;
            } finally { if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment); CloseHandle(token); }
        }
    }
    public sealed class WindowsTimezone : ITimezone {
        /// <summary>
        /// Registry key whose Start value Apply saves and overwrites, and Restore writes back.
        /// </summary>
        private const string AutoKey = @"SYSTEM\CurrentControlSet\Services\tzautoupdate";
        /// <summary>
        /// If this file exists, an original zone has been saved and not yet restored.
        /// </summary>
        private readonly string path = Path.Combine(WindowsTunnelRuntime.RuntimeDirectory, "timezone.json");
        /// <summary>
        /// After a failed Restore, further attempts are skipped until this UTC time.
        /// </summary>
        private DateTime nextRestore = DateTime.MinValue;
        /// <summary>
        /// TimeZoneInfo.Local is cached, so the cache is cleared first; otherwise a change made by
        /// tzutil would not show.
        /// </summary>
        private static string CurrentId() { TimeZoneInfo.ClearCachedData(); return TimeZoneInfo.Local.Id; }
        /// <summary>
        /// Runs tzutil /s with the quoted zone id. It throws tzutil_timeout after 15 seconds,
        /// killing the process, and throws tzutil_failed on a non-zero exit code.
        /// </summary>
        private static void Set(string id) {
            using (var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "tzutil.exe"), "/s \"" + id + "\"") {
                UseShellExecute=false, CreateNoWindow=true})) {
                if (!process.WaitForExit(15000)) { try { process.Kill(); } catch { } throw new InvalidOperationException("tzutil_timeout"); }
                if (process.ExitCode != 0) throw new InvalidOperationException("tzutil_failed");
            }
        }
        /// <summary>
        /// Returns the raw Start value, or null when the key does not exist.
        /// </summary>
        private static object AutoStart() { using (var key = Registry.LocalMachine.OpenSubKey(AutoKey)) return key == null ? null : key.GetValue("Start"); }
        /// <summary>
        /// Does nothing when the key does not exist.
        /// </summary>
        private static void SetAutoStart(int value) { using (var key = Registry.LocalMachine.OpenSubKey(AutoKey, true)) if (key != null) key.SetValue("Start", value, RegistryValueKind.DWord); }
        /// <summary>
        /// Throws invalid_zone when the IANA name has no Windows id. The current state is saved
        /// only when no save file exists yet, so repeated calls keep the first original rather than
        /// a zone set by an earlier Apply. auto is stored as null when Start is missing or is not
        /// an int.
        /// </summary>
        public void Apply(string iana) {
            string id = Zones.WindowsId(iana);
            if (id == null) throw new ArgumentException("invalid_zone");
            if (!File.Exists(path)) {
                object auto = AutoStart();
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                    { "zone", CurrentId() }, { "auto", auto is int ? (int)auto : (int?)null } }));
            }
            // A failure to change the Start value is ignored and does not stop the zone change.
            try { SetAutoStart(4); } catch { }
            // tzutil runs only when the zone differs. The zone is then read again, so a change
            // that did not take effect throws timezone_not_applied.
            if (CurrentId() != id) Set(id);
            if (CurrentId() != id) throw new InvalidOperationException("timezone_not_applied");
        }
        /// <summary>
        /// The zone is restored only when it is a string naming an installed Windows zone that
        /// differs from the current one. Start is written back only when auto is an int; a stored
        /// null leaves Start unchanged. Any exception keeps the file and delays retries by one
        /// minute. Otherwise the file is deleted, even if neither value was usable.
        /// </summary>
        public void Restore() {
            if (!File.Exists(path) || DateTime.UtcNow < nextRestore) return;
            try {
                var value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                object zone; if (value != null && value.TryGetValue("zone", out zone) && zone is string && TimeZoneInfo.GetSystemTimeZones().Any(z => z.Id == (string)zone) && CurrentId() != (string)zone) Set((string)zone);
                object auto; if (value != null && value.TryGetValue("auto", out auto) && auto is int) SetAutoStart((int)auto);
            } catch { nextRestore = DateTime.UtcNow.AddMinutes(1); return; }
            File.Delete(path);
        }
    }
    public static class SettingsValidator {
        /// <summary>
        /// The value must parse with a zero offset; a string with no offset takes the machine's
        /// local offset. now is compared with a UTC instant, so it must be UTC. The lease can be up
        /// to 600 seconds in the past and up to 720 in the future, and is then clamped to 30–300
        /// seconds. Examples: 500 seconds ahead gives now+300; 100 seconds in the past gives
        /// now+30; -600 is rejected.
        /// </summary>
        public static DateTime Deadline(string value, DateTime now) {
            DateTimeOffset parsed;
            if (value == null || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out parsed) || parsed.Offset != TimeSpan.Zero) throw new ArgumentException("invalid_lease");
            double seconds = (parsed.UtcDateTime - now).TotalSeconds;
            if (seconds <= -600 || seconds > 720) throw new ArgumentException("invalid_lease");
            return now.AddSeconds(Math.Min(Math.Max(seconds, 30), 300));
        }
        public static bool Key(string value) {
            return TunnelKey.Valid(value);
        }
        /// <summary>
        /// op "connect" must have no session_id, "reconnect" must have one, and any other op is
        /// rejected. A top-level expires_at is refused because the lease comes from
        /// settings.expires_at. Checks run in order: key, line, routing, down_mbps range of
        /// 10–1000, then the deadline. A missing down_mbps becomes 0, and abroad is true only when
        /// it is explicitly true.
        /// </summary>
        public static ConnectPlan Validate(VpnRequest r, DateTime now, Func<string, bool> exists = null,
            Func<string, bool> reparse = null) {
            if (r == null || r.settings == null || r.routing == null || (r.op == "connect"
                ? r.session_id != null
                : r.op != "reconnect" || r.session_id == null) || r.expires_at != null) throw new ArgumentException("invalid_connect");
            if (!Key(r.private_key)) throw new ArgumentException("invalid_tunnel_settings");
            LineSpec line = JapanLines.Match(r.settings);
            Routing routing = RoutingValidator.Validate(r.routing, exists, reparse);
            if (r.down_mbps.HasValue && (r.down_mbps.Value < 10 || r.down_mbps.Value > 1000)) throw new ArgumentException("invalid_down_mbps");
            return new ConnectPlan { Line = line, Routing = routing, Settings = r.settings,
                PrivateKey = r.private_key, Expires = Deadline(r.settings.expires_at, now),
                DownMbps = r.down_mbps ?? 0, Abroad = r.abroad == true };
        }
    }
    public static class RequestCodec {
        /// <summary>
        /// Allowlist of top-level keys. Parse rejects any other key.
        /// </summary>
        private static readonly HashSet<string> RequestFields = new HashSet<string>(new[] {
            "op","private_key","session_id","expires_at","settings","routing","zone","down_mbps",
            "payload","signature","direct","ids","token","record","payload2","signature2","abroad"}, StringComparer.Ordinal);
        /// <summary>
        /// Keys under settings whose values must be plain strings. Any other settings key must pass
        /// TransportShape.
        /// </summary>
        private static readonly HashSet<string> SettingsFields = new HashSet<string>(new[] {
            "address", "dns", "server_public_key", "endpoint", "carrier_url", "carrier_path",
            "tls_name", "expected_exit_ipv4", "expires_at"}, StringComparer.Ordinal);
        /// <summary>
        /// Exact key sets for the hy2 and reality objects; both extra and missing keys fail.
        /// </summary>
        private static readonly Dictionary<string, string[]> TransportFields = new Dictionary<string, string[]>(StringComparer.Ordinal) {
            {"hy2",new[]{"server","port","password","obfs_password","cert_sha256","sni"}},
            {"reality",new[]{"server","port","uuid","flow","public_key","short_id","sni"}}};
        /// <summary>
        /// Any failure inside, including the specific codes thrown here, is rethrown as
        /// malformed_request, so callers see only that one message. The text is read three times: a
        /// duplicate-key scan, an untyped pass for shape and type checks, then a typed deserialize.
        /// </summary>
        public static VpnRequest Parse(string text) {
            try {
                if (text == null || Encoding.UTF8.GetByteCount(text) > 16384) throw new ArgumentException("request_too_large");
                var json = new JavaScriptSerializer { MaxJsonLength=16384, RecursionLimit=8 };
                // Runs before deserializing, because a dictionary cannot show that a key appeared
                // twice.
                new UniqueKeys(text, json).Check();
                var value = json.Deserialize<Dictionary<string, object>>(text);
                if (value == null || value.Keys.Any(k => !RequestFields.Contains(k))) throw new ArgumentException("unknown_field");
                foreach (var pair in value) {
                    if (pair.Key=="settings") {
                        var settings=pair.Value as Dictionary<string,object>;
                        // A settings entry passes when it is a known string field or a valid
                        // transport object.
                        if (settings==null || settings.Any(x=>(!SettingsFields.Contains(x.Key) || !(x.Value is string)) && !TransportShape(x.Key,x.Value))) throw new ArgumentException("invalid_settings_shape");
                    } else if (pair.Key=="routing") {
                        var o=pair.Value as Dictionary<string,object>;
                        // Routing needs mode, apps and ai_domains, plus an optional direct_list
                        // that may be null. The count check rules out extra keys: 4 with
                        // direct_list, 3 without.
                        if (o==null || o.Count != (o.ContainsKey("direct_list") ? 4 : 3) || !o.ContainsKey("mode") || !(o["mode"] is string)
                            || !StringList(o,"apps") || !StringList(o,"ai_domains")
                            || (o.ContainsKey("direct_list") && o["direct_list"] != null && !StringList(o,"direct_list"))) throw new ArgumentException("invalid_routing_shape");
                    } else if (pair.Key=="down_mbps") {
                        if (!(pair.Value is int)) throw new ArgumentException("invalid_field_type");
                    } else if (pair.Key=="abroad") {
                        if (!(pair.Value is bool)) throw new ArgumentException("invalid_field_type");
                    } else if (pair.Key=="direct") {
                        if (!DirectShape(pair.Value as Dictionary<string,object>)) throw new ArgumentException("invalid_direct_shape");
                    } else if (pair.Key=="ids") {
                        var ids=pair.Value as IList;
                        // At most 32 ids, each a string of no more than 40 characters.
                        if (ids==null || ids.Count>32 || ids.Cast<object>().Any(x=>!(x is string) || ((string)x).Length>40)) throw new ArgumentException("invalid_ids_shape");
                    } else if (!(pair.Value is string)) throw new ArgumentException("invalid_field_type");
                }
                VpnRequest request = json.Deserialize<VpnRequest>(text);
                // ids, token and record are accepted only when op starts with proxy_.
                if ((request.ids != null || request.token != null || request.record != null) && (request.op==null || !request.op.StartsWith("proxy_", StringComparison.Ordinal))) throw new ArgumentException("unexpected_field");
                return request;
            } catch { throw new ArgumentException("malformed_request"); }
        }
        /// <summary>
        /// speed_floor_kbps must be an int from 0 to 1000000. cdnws needs five keys plus an
        /// optional tls bool; port must be an int and ips 1–4 strings. Any other key must match its
        /// TransportFields set exactly, with port as an int and everything else as strings.
        /// </summary>
        private static bool TransportShape(string key, object value) {
            if (key=="speed_floor_kbps") return value is int && (int)value >= 0 && (int)value <= 1000000;
            string[] fields; var o=value as Dictionary<string,object>;
            if (key=="cdnws") {
                if (o == null || o.Count != (o.ContainsKey("tls") ? 6 : 5)
                    || !(new[]{"uuid","host","path","port","ips"}).All(o.ContainsKey)) return false;
                var ips=o["ips"] as IList;
                return o.All(f=>f.Key=="ips" || (f.Key=="port" ? f.Value is int : f.Key=="tls" ? f.Value is bool : f.Value is string))
                    && ips != null && ips.Count>=1 && ips.Count<=4 && ips.Cast<object>().All(x=>x is string);
            } else if (!TransportFields.TryGetValue(key, out fields) || o == null || o.Count != fields.Length || !fields.All(o.ContainsKey)) return false;
            return o.All(f=>f.Key=="port" ? f.Value is int : f.Value is string);
        }
        /// <summary>
        /// Returns false when the key is missing or the value is not a list of strings. An empty
        /// list passes.
        /// </summary>
        private static bool StringList(Dictionary<string,object> o,string key) {
            object value; if (!o.TryGetValue(key,out value)) return false;
            var list=value as IList; return list!=null && list.Cast<object>().All(x=>x is string);
        }
        /// <summary>
        /// apps and pac_deny may hold up to 16 strings and pac_block up to 4; corp and office_lan
        /// must be bools. Any other key gets max -1 and fails. An empty object passes.
        /// </summary>
        private static bool DirectShape(Dictionary<string,object> o) {
            return o!=null && o.All(f=>{int max=(f.Key=="apps" || f.Key=="pac_deny") ? 16 : f.Key=="pac_block" ? 4 : -1;
                if (f.Key=="corp" || f.Key=="office_lan") return f.Value is bool;
                var list=f.Value as IList;
                return max>=0 && list!=null && list.Count<=max && list.Cast<object>().All(x=>x is string);});
        }
        /// <summary>
        /// Hand-written scanner over the raw text that tracks position i and nesting depth. It
        /// rejects duplicate keys within one object, nesting deeper than 8, and trailing text. A
        /// scalar only has to be a non-empty run up to a delimiter; checking its full syntax is
        /// left to the serializer.
        /// </summary>
        private sealed class UniqueKeys {
            private readonly string text; private readonly JavaScriptSerializer json; private int i; private int depth;
            public UniqueKeys(string text, JavaScriptSerializer json) { this.text=text; this.json=json; }
            public void Check() { Value(); Space(); if (i!=text.Length) throw new ArgumentException(); }
            private void Space() { while (i<text.Length && char.IsWhiteSpace(text[i])) i++; }
            private void Expect(char c) { Space(); if (i>=text.Length || text[i++]!=c) throw new ArgumentException(); }
            private string Str() {
                Space(); int start=i; Expect('"'); bool escaped=false;
                while (i<text.Length) { char c=text[i++]; if (!escaped && c=='"') return json.Deserialize<string>(text.Substring(start,i-start)); escaped=!escaped && c=='\\'; }
                throw new ArgumentException();
            }
            private void Value() {
                // Every value, scalar or not, raises depth. A top-level object is depth 1 and its
                // fields are depth 2, which matches RecursionLimit 8.
                Space(); if (++depth>8 || i>=text.Length) throw new ArgumentException(); char c=text[i];
                if (c=='{') { i++; Space(); var keys=new HashSet<string>(StringComparer.Ordinal);
                    // An empty object returns early, so depth has to be restored here as well.
                    if (i<text.Length && text[i]=='}') { i++; depth--; return; }
                    while (true) { if (!keys.Add(Str())) throw new ArgumentException(); Expect(':'); Value(); Space(); if (i<text.Length && text[i]=='}') { i++; break; } Expect(','); }
                } else if (c=='[') { i++; Space(); if (i<text.Length && text[i]==']') i++; else while (true) { Value(); Space(); if (i<text.Length && text[i]==']') { i++; break; } Expect(','); }
                } else if (c=='"') Str(); else { int start=i; while (i<text.Length && text[i]!=',' && text[i]!=']' && text[i]!='}' && !char.IsWhiteSpace(text[i])) i++; if (start==i) throw new ArgumentException(); }
                depth--;
            }
        }
    }
    public sealed class ProtectionDiagnosticException : Exception {
        /// <summary>
        /// The code holds only fixed words, numbers, HResult hex and vetted wfp_ messages, never
        /// free exception text.
        /// </summary>
        public readonly string SafeCode;
        private ProtectionDiagnosticException(string code) { SafeCode=code; }
        /// <summary>
        /// Example: index 3 with HResult -2147024891 gives rule_3_hresult_80070005, since the
        /// negative HResult is reread as unsigned.
        /// </summary>
        public static ProtectionDiagnosticException Rule(int index,Exception failure) { return new ProtectionDiagnosticException("rule_"+index.ToString(CultureInfo.InvariantCulture)+"_hresult_"+unchecked((uint)failure.HResult).ToString("X8",CultureInfo.InvariantCulture)); }
        public static ProtectionDiagnosticException Profile(int profile,Exception failure) { return new ProtectionDiagnosticException("profile_"+profile.ToString(CultureInfo.InvariantCulture)+"_hresult_"+unchecked((uint)failure.HResult).ToString("X8",CultureInfo.InvariantCulture)); }
        public static ProtectionDiagnosticException Policy(Exception failure) {
            // The exception message is passed through only when it starts with wfp_ and
            // TunnelEngine.SafeCode accepts it; otherwise only the HResult is kept.
            if (failure is InvalidOperationException && failure.Message.StartsWith("wfp_", StringComparison.Ordinal) && TunnelEngine.SafeCode(failure.Message)) return new ProtectionDiagnosticException("policy_"+failure.Message);
            return new ProtectionDiagnosticException("policy_hresult_"+unchecked((uint)failure.HResult).ToString("X8",CultureInfo.InvariantCulture));
        }
    }
    public static class SafeTransportDiagnostic {
        /// <summary>
        /// Only four phases are accepted. The output keeps the exception's type name and unsigned
        /// HResult but never its message. The time is converted to UTC in round-trip "o" format.
        /// </summary>
        public static string Serialize(string phase,Exception failure,bool readAuthTimedOut,DateTime utc) {
            if (phase!="read_auth" && phase!="handle" && phase!="write" && phase!="recycle") throw new ArgumentException("invalid_diagnostic_phase");
            if (failure==null) throw new ArgumentException("missing_diagnostic_failure");
            return new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"phase",phase},{"exception_type",failure.GetType().Name},{"hresult",unchecked((uint)failure.HResult)},{"time_utc",utc.ToUniversalTime().ToString("o")},{"read_auth_timed_out",readAuthTimedOut}});
        }
    }
    public static class SafeProbeDiagnostic {
        static readonly string[] RefusedWeb = new[] { "ConnectFailure", "ConnectionClosed", "ReceiveFailure", "SendFailure", "SecureChannelFailure", "KeepAliveFailure" };
        /// <summary>
        /// A non-200 status gives http_status_N. A 200 response gives invalid_trace when no exit
        /// can be read from the body, verified when it equals expected, and exit_mismatch
        /// otherwise.
        /// </summary>
        public static string Outcome(int status, string body, string expected) { if (status != 200) return "http_status_"+status.ToString(CultureInfo.InvariantCulture); var measured=EngineConfig.TraceExit(body); return measured == null ? "invalid_trace" : measured == expected ? "verified" : "exit_mismatch"; }
        /// <summary>
        /// A WebException that carries an HTTP response reports its status code; one without a
        /// response reports its status name and HResult. Any other exception reports only its
        /// HResult.
        /// </summary>
        public static string Failure(Exception failure) { var web=failure as WebException; if (web != null) { var response=web.Response as HttpWebResponse; return response != null ? "http_status_"+((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) : "web_"+web.Status.ToString()+"_hresult_"+((uint)web.HResult).ToString("X8", CultureInfo.InvariantCulture); } return "exception_hresult_"+((uint)failure.HResult).ToString("X8", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Only exit_mismatch and the listed web failures count as refused; http_status and
        /// invalid_trace outcomes do not.
        /// </summary>
        public static bool Refused(string outcome) { return outcome == "exit_mismatch" || (outcome != null && RefusedWeb.Any(w => outcome.StartsWith("web_"+w+"_hresult_", StringComparison.Ordinal))); }
    }
    public sealed class FirewallBaseline { public int profile; public bool enabled; public int outbound; public int inbound; }
    public static class ServiceLog {
        public static readonly string Path = System.IO.Path.Combine(WindowsTunnelRuntime.RuntimeDirectory, "service.log");
        private static readonly object gate = new object();
        /// <summary>
        /// Starts from the private ACL and adds read-only access for the built-in Users group.
        /// </summary>
        public static FileSecurity ReadableAcl() {
            FileSecurity security = WindowsTunnelRuntime.PrivateFileAcl();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize, AccessControlType.Allow));
            return security; }
        /// <summary>
        /// A log over 512 KiB is moved to .1, replacing any older .1; if the move fails, the log is
        /// deleted. A missing file is first created with the readable ACL, and then the line is
        /// appended as ASCII with a UTC timestamp. The lock serializes writers in this process; any
        /// error, including losing a CreateNew race, silently drops the line.
        /// </summary>
        public static void Append(string line) { lock (gate) try {
            if (File.Exists(Path) && new FileInfo(Path).Length > 512*1024) { try { if (File.Exists(Path+".1")) File.Delete(Path+".1"); File.Move(Path, Path+".1"); } catch { File.Delete(Path); } }
            if (!File.Exists(Path)) using (new FileStream(Path, FileMode.CreateNew, FileSystemRights.FullControl, FileShare.Read|FileShare.Write|FileShare.Delete, 4096, FileOptions.None, ReadableAcl())) { }
            File.AppendAllText(Path, DateTime.UtcNow.ToString("o") + " " + line + "\r\n", Encoding.ASCII); } catch { } }
        /// <summary>
        /// Applies the readable ACL again to a log that already exists.
        /// </summary>
        public static void Share() { lock (gate) try {
            if (File.Exists(Path)) File.SetAccessControl(Path, ReadableAcl()); } catch { } }
    }
    public static class ConnectPhase {
        public static readonly string Path = System.IO.Path.Combine(WindowsTunnelRuntime.Root, "phase.txt");
        /// <summary>
        /// Overwrites the whole file each time, so it holds only the latest phase and its UTC time.
        /// Write errors are ignored.
        /// </summary>
        public static void Set(string phase) { try { File.WriteAllText(Path, phase + " " + DateTime.UtcNow.ToString("o"), Encoding.ASCII); } catch { } }
    }
}
