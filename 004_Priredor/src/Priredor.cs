/*
 * Supports a Windows service that runs a tunnel. It starts a desktop app in the active console
 * user's session, switches the system time zone and later restores it, and checks incoming JSON
 * requests strictly before turning them into a connect plan. A request first passes
 * RequestCodec.Parse, which rejects duplicate keys, unknown fields and wrong shapes, and then
 * SettingsValidator.Validate, which builds a ConnectPlan with a clamped lease deadline. Failures
 * are reduced to short fixed codes built from phase names and HRESULTs, and ServiceLog appends
 * timestamped ASCII lines to a size-rotated file under one lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Diagnostics;
using System.Management;
using System.Web.Script.Serialization;

namespace Priredor {
    /// <summary>
    /// Acts on the executable path given to the constructor, and only when the active console
    /// session belongs to the requested user SID.
    /// </summary>
    public sealed class WindowsAppWatcher : IAppWatcher {
        readonly string app;
        public WindowsAppWatcher(string app) { this.app = app; }
        [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(uint session, out IntPtr token);
        [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
        [DllImport("userenv.dll", SetLastError = true)] static extern bool DestroyEnvironmentBlock(IntPtr environment);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool CreateProcessAsUser(IntPtr token, string application, string command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation info);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr handle);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct StartupInfo { public int cb; public String reserved, desktop, title; public int x, y, xSize, ySize, xChars, yChars, fill, flags; public short show, reserved2; public IntPtr reserved3, stdIn, stdOut, stdErr; }
        struct ProcessInformation { public IntPtr process, thread; public int processId, threadId; }
        /// <summary>
        /// Returns the console session's user token only if its SID string equals sid, and
        /// otherwise IntPtr.Zero with no handle left open. session is set even on failure, and
        /// uint.MaxValue means no session is attached. A non-zero token belongs to the caller, who
        /// must close it.
        /// </summary>
        static IntPtr ConsoleToken(string sid, out uint session) {
            session = WTSGetActiveConsoleSessionId();
            IntPtr token; if (session == uint.MaxValue || !WTSQueryUserToken(session, out token)) return IntPtr.Zero;
            var current = false;
            // If WindowsIdentity throws, current stays false and the token is closed on the next
            // line.
            try { using (var identity = new WindowsIdentity(token)) current = identity.User != null && identity.User.Value == sid; } catch { }
            if (!current) { CloseHandle(token); return IntPtr.Zero; }
            return token;
        }
        public bool Running(string sid) {
            // When the console user isn't sid, the method reports true, which tells a caller there
            // is nothing to launch. Otherwise it looks for a process named "Priredor" in that same
            // session, skipping any process whose SessionId can't be read.
            uint session; var token = ConsoleToken(sid, out session); if (token == IntPtr.Zero) return true;
            CloseHandle(token);
            foreach (var p in Process.GetProcessesByName("Priredor")) using (p) { try { if (p.SessionId == session) return true; } catch { } }
            return false;
        }
        public void Launch(string sid) {
            // Returns silently if the executable is missing or the console session belongs to
            // another user.
            if (!File.Exists(app)) return; uint session; var token = ConsoleToken(sid, out session); if (token == IntPtr.Zero) return;
            var env = IntPtr.Zero;
            try {
                // When the block can't be built, passing IntPtr.Zero makes the child inherit the
                // service's own environment instead of the user's.
                if (!CreateEnvironmentBlock(out env, token, false)) env = IntPtr.Zero;
                // The "winsta0\\default" desktop places the window on the interactive user's
                // desktop rather than the service's.
                var startup = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)), desktop = "winsta0\\default" };
                ProcessInformation info;
                // 0x400 is CREATE_UNICODE_ENVIRONMENT, which the Unicode block from
                // CreateEnvironmentBlock needs. The path is quoted so spaces in it survive as one
                // argument. Both returned handles are closed at once, and the child keeps running.
                if (CreateProcessAsUser(token, app, "\"" + app + "\"", IntPtr.Zero, IntPtr.Zero, false, 0x400, env, Path.GetDirectoryName(app), ref startup, out info)) { CloseHandle(info.thread); CloseHandle(info.process); }
            } finally { if (env != IntPtr.Zero) DestroyEnvironmentBlock(env); CloseHandle(token); }
        }
    }
    /// <summary>
    /// Apply saves the original zone and the tzautoupdate start value in timezone.json, then
    /// disables automatic updates and switches the zone. Restore puts both back and deletes the
    /// file, so the file marks that a restore is pending.
    /// </summary>
    public sealed class WindowsTimezone : ITimezone {
        readonly string path = Path.Combine(WindowsTunnelRuntime.RuntimeDirectory, "timezone.json");
        const string AutoKey = @"SYSTEM\CurrentControlSet\Services\tzautoupdate";
        /// <summary>
        /// TimeZoneInfo.Local is cached per process, so it would miss a change made by tzutil
        /// unless the cache is cleared first.
        /// </summary>
        static string CurrentId() { TimeZoneInfo.ClearCachedData(); return TimeZoneInfo.Local.Id; }
        static void Set(string id) {
            // Throws tzutil_timeout after 15 seconds, killing the process, and throws
            // tzutil_failed on any non-zero exit code.
            var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "tzutil.exe"), "/s \"" + id + "\"") { UseShellExecute = false, CreateNoWindow = true });
            using (p) { if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } throw new InvalidOperationException("tzutil_timeout"); } if (p.ExitCode != 0) throw new InvalidOperationException("tzutil_failed"); }
        }
        // Windows can replace the zone while an independent tzautoupdate start type is Manual; automatic
        // updates off means the service is Disabled (4), not Manual.
        static object AutoStart() { using (var key = Registry.LocalMachine.OpenSubKey(AutoKey)) return key == null ? null : key.GetValue("Start"); }
        /// <summary>
        /// Does nothing when the service key is absent.
        /// </summary>
        static void SetAutoStart(int value) { using (var key = Registry.LocalMachine.OpenSubKey(AutoKey, true)) if (key != null) key.SetValue("Start", value, RegistryValueKind.DWord); }
        public void Apply(string iana) {
            var id = Zones.WindowsId(iana); if (id == null) throw new ArgumentException("invalid_zone");
            // The snapshot is written only when no file exists, so repeated Apply calls keep the
            // first original state rather than a zone set by an earlier Apply. "auto" is stored as
            // null when Start is missing or not an int.
            if (!File.Exists(path)) { var original = AutoStart();
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"zone",CurrentId()},{"auto",original is int ? (int)original : (object)null}}));
            }
            // Disabling auto-update is best effort; the zone is still set and then verified below.
            try { SetAutoStart(4); } catch { }
            if (CurrentId() != id) Set(id);
            // Reads the zone again so a tzutil run that exits 0 without changing it is still
            // reported.
            if (CurrentId() != id) throw new InvalidOperationException("timezone_not_applied");
        }
        /// <summary>
        /// Throttles Restore to one retry per minute after a failed attempt.
        /// </summary>
        DateTime nextRestore = DateTime.MinValue;
        /// <summary>
        /// Restore does nothing while no file exists or during the back-off. Any exception keeps
        /// the file and sets nextRestore a minute ahead. On success the file is deleted, so later
        /// calls do nothing until Apply runs again.
        /// </summary>
        public void Restore() { if (!File.Exists(path) || DateTime.UtcNow < nextRestore) return; try {
            var saved = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
            // The zone is set back only if the saved id still exists among system zones and
            // differs from the current one.
            object original; if (saved != null && saved.TryGetValue("zone", out original) && original is string && TimeZoneInfo.GetSystemTimeZones().Any(z => z.Id == (string)original) && CurrentId() != (string)original) Set((string)original);
            // A null "auto" leaves Start at whatever Apply set.
            object auto; if (saved != null && saved.TryGetValue("auto", out auto) && auto is int) SetAutoStart((int)auto);
            } catch { nextRestore = DateTime.UtcNow.AddMinutes(1); return; } File.Delete(path); }
    }

    public static class SettingsValidator {
        /// <summary>
        /// The value must parse with a zero offset, and now is compared against its UTC instant.
        /// Leases from just under 600 seconds past up to 720 seconds ahead are accepted, and the
        /// deadline is clamped to 30–300 seconds from now. For example, expiry 500s ahead gives
        /// now+300, 300s past gives now+30, and exactly 600s past is rejected.
        /// </summary>
        public static DateTime Deadline(string value, DateTime now) {
            DateTimeOffset expiry;
            if (value == null || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry) || expiry.Offset != TimeSpan.Zero) throw new ArgumentException("invalid_lease");
            double seconds = (expiry.UtcDateTime - now).TotalSeconds; if (seconds <= -600 || seconds > 720) throw new ArgumentException("invalid_lease");
            return now.AddSeconds(Math.Min(Math.Max(seconds, 30), 300));
        }
        public static bool Key(string value) { return TunnelKey.Valid(value); }
        /// <summary>
        /// op "connect" must have no session_id, and any other op must be "reconnect" with one. A
        /// top-level expires_at is refused because the lease comes only from settings.expires_at.
        /// exists and reparse are passed on to RoutingValidator. A missing down_mbps becomes 0, and
        /// otherwise it must lie within 10–1000.
        /// </summary>
        public static ConnectPlan Validate(VpnRequest r, DateTime now, Func<string,bool> exists = null, Func<string,bool> reparse = null) {
            if (r == null || r.settings == null || r.routing == null || (r.op == "connect" ? r.session_id != null : r.op != "reconnect" || r.session_id == null) || r.expires_at != null) throw new ArgumentException("invalid_connect");
            if (!Key(r.private_key)) throw new ArgumentException("invalid_tunnel_settings");
            var line = JapanLines.Match(r.settings); var route = RoutingValidator.Validate(r.routing, exists, reparse);
            if (r.down_mbps != null && (r.down_mbps < 10 || r.down_mbps > 1000)) throw new ArgumentException("invalid_down_mbps");
            return new ConnectPlan { Line=line, Routing=route, Settings=r.settings, PrivateKey=r.private_key, Expires=Deadline(r.settings.expires_at, now), DownMbps=r.down_mbps ?? 0 };
        }
    }
    public static class RequestCodec {
        /// <summary>
        /// Parse rejects any top-level key not in this set.
        /// </summary>
        static readonly HashSet<string> RequestFields = new HashSet<string>(new[] { "op", "private_key", "session_id", "expires_at", "settings", "routing", "zone", "down_mbps", "payload", "signature", "direct", "ids", "token", "record" }, StringComparer.Ordinal);
        /// <summary>
        /// A settings key must be one of these with a string value, or else a transport key that
        /// passes TransportShape.
        /// </summary>
        static readonly HashSet<string> SettingsFields = new HashSet<string>(new[] { "address", "dns", "server_public_key", "endpoint", "carrier_url", "carrier_path", "tls_name", "expected_exit_ipv4", "expires_at" }, StringComparer.Ordinal);
        static readonly Dictionary<string,string[]> TransportFields = new Dictionary<string,string[]>(StringComparer.Ordinal) {
            {"hy2", new[] { "server", "port", "password", "obfs_password", "cert_sha256", "sni" }},
            {"reality", new[] { "server", "port", "uuid", "flow", "public_key", "short_id", "sni" }}
        };
        /// <summary>
        /// Recursive scan of the raw text that throws on a repeated key within one object, on
        /// nesting deeper than 8, and on text after the value. Scalars are only skipped up to the
        /// next delimiter; checking their syntax is left to JavaScriptSerializer.
        /// </summary>
        sealed class UniqueKeys {
            readonly string text; readonly JavaScriptSerializer json; int i, depth;
            public UniqueKeys(string text, JavaScriptSerializer json) { this.text = text; this.json = json; }
            public void Check() { Value(); Space(); if (i != text.Length) throw new ArgumentException(); }
            void Space() { while (i < text.Length && char.IsWhiteSpace(text[i])) i++; }
            void Expect(char c) { Space(); if (i >= text.Length || text[i++] != c) throw new ArgumentException(); }
            string Str() {
                Space(); int start = i; Expect('"'); bool escaped = false;
                while (i < text.Length) { char c = text[i++]; if (!escaped && c == '"') return json.Deserialize<string>(text.Substring(start, i - start)); escaped = !escaped && c == '\\'; }
                throw new ArgumentException();
            }
            void Value() {
                // depth rises on entry and falls at the end of the method or on the empty-object
                // early return, so it tracks the current nesting level.
                Space(); if (++depth > 8 || i >= text.Length) throw new ArgumentException(); char c = text[i];
                // Each object gets its own key set, so one name may appear in separate nested or
                // sibling objects.
                if (c == '{') { i++; Space(); var keys = new HashSet<string>(StringComparer.Ordinal); if (i < text.Length && text[i] == '}') { i++; depth--; return; } while (true) { if (!keys.Add(Str())) throw new ArgumentException(); Expect(':'); Value(); Space(); if (i < text.Length && text[i] == '}') { i++; break; } Expect(','); } }
                else if (c == '[') { i++; Space(); if (i < text.Length && text[i] == ']') i++; else while (true) { Value(); Space(); if (i < text.Length && text[i] == ']') { i++; break; } Expect(','); } }
                else if (c == '"') Str(); else { int start = i; while (i < text.Length && text[i] != ',' && text[i] != ']' && text[i] != '}' && !char.IsWhiteSpace(text[i])) i++; if (start == i) throw new ArgumentException(); }
                depth--;
            }
        }
        /// <summary>
        /// cdnws needs uuid, host, path, port and ips, plus an optional tls. port must be an int,
        /// tls a bool, the rest strings, and ips a list of 1–4 strings. hy2 and reality need
        /// exactly their listed fields, with port an int and the rest strings. The count check plus
        /// ContainsKey rules out extra fields, and any other key fails.
        /// </summary>
        static bool TransportShape(string key, object value) {
            var data = value as Dictionary<string,object>;
            if (key == "cdnws") {
                if (data == null || data.Count != (data.ContainsKey("tls") ? 6 : 5) || !new[]{"uuid","host","path","port","ips"}.All(data.ContainsKey)) return false;
                // ips is let through in the per-field check because its list rules are checked
                // separately after it.
                var ips = data["ips"] as IList; return data.All(f => f.Key=="ips" ? true : f.Key=="port" ? f.Value is int : f.Key=="tls" ? f.Value is bool : f.Value is string) && ips != null && ips.Count >= 1 && ips.Count <= 4 && ips.Cast<object>().All(x=>x is string);
            }
            string[] expected;
            if (!TransportFields.TryGetValue(key, out expected) || data == null || data.Count != expected.Length || !expected.All(data.ContainsKey)) return false;
            return data.All(f => f.Key == "port" ? f.Value is int : f.Value is string);
        }
        /// <summary>
        /// A missing key counts as a failure, which makes the field required.
        /// </summary>
        static bool StringList(Dictionary<string,object> o, string key) { object value; if (!o.TryGetValue(key, out value)) return false; var list = value as IList; return list != null && list.Cast<object>().All(x=>x is string); }
        /// <summary>
        /// corp and office_lan must be bools. apps and pac_deny must be lists of at most 16
        /// strings, and pac_block at most 4. Any other key gets a maximum of -1 and fails, while an
        /// empty object passes.
        /// </summary>
        static bool DirectShape(Dictionary<string,object> o) {
            foreach (var f in o) { int maximum = f.Key == "apps" || f.Key == "pac_deny" ? 16 : f.Key == "pac_block" ? 4 : -1; if (f.Key=="corp" || f.Key=="office_lan") { if (!(f.Value is bool)) return false; } else { var v=f.Value as IList; if (maximum < 0 || v == null || v.Count > maximum || !v.Cast<object>().All(x=>x is string)) return false; } }
            return true;
        }
        public static VpnRequest Parse(string text) {
            // Every failure, including the specific codes thrown inside, is replaced with
            // malformed_request, so callers see one code.
            try {
                // The limit is counted in UTF-8 bytes, matching MaxJsonLength.
                if (text == null || Encoding.UTF8.GetByteCount(text) > 16384) throw new ArgumentException("request_too_large");
                var json = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 8 };
                // JavaScriptSerializer is last-value-wins. Security fields may be nested, so the
                // uniqueness parser walks all object siblings before field-level shape validation.
                new UniqueKeys(text, json).Check();
                // The untyped dictionary lets field types be checked before binding to VpnRequest,
                // which could otherwise coerce or drop mismatched values.
                var raw = json.Deserialize<Dictionary<string,object>>(text);
                if (raw == null || raw.Keys.Any(k => !RequestFields.Contains(k))) throw new ArgumentException("unknown_field");
                foreach (var pair in raw) if (pair.Key == "settings") {
                        var settings = pair.Value as Dictionary<string,object>;
                        if (settings == null || settings.Any(f => (!SettingsFields.Contains(f.Key) || !(f.Value is string)) && !TransportShape(f.Key, f.Value))) throw new ArgumentException("invalid_settings_shape");
                    }
                    else if (pair.Key == "routing") {
                        var routing = pair.Value as Dictionary<string,object>;
                        // routing must have exactly mode, apps and ai_domains, plus an optional
                        // direct_list that may be null.
                        if (routing == null || routing.Count != (routing.ContainsKey("direct_list") ? 4 : 3) || !routing.ContainsKey("mode") || !(routing["mode"] is string) || !StringList(routing, "apps") || !StringList(routing, "ai_domains") || (routing.ContainsKey("direct_list") && routing["direct_list"] != null && !StringList(routing, "direct_list"))) throw new ArgumentException("invalid_routing_shape");
                    }
                    else if (pair.Key == "down_mbps") { if (!(pair.Value is int)) throw new ArgumentException("invalid_field_type"); }
                    else if (pair.Key == "direct") { var direct = pair.Value as Dictionary<string,object>; if (direct == null || !DirectShape(direct)) throw new ArgumentException("invalid_direct_shape"); }
                    else if (pair.Key == "ids") { var ids=pair.Value as IList; if (ids == null || ids.Count > 32 || !ids.Cast<object>().All(x=>x is string && ((string)x).Length <= 40)) throw new ArgumentException("invalid_ids_shape"); }
                    else if (!(pair.Value is string)) throw new ArgumentException("invalid_field_type");
                var request = json.Deserialize<VpnRequest>(text);
                // ids, token and record are accepted only with an op that starts with "proxy_".
                if ((request.ids != null || request.token != null || request.record != null) && (request.op == null || !request.op.StartsWith("proxy_", StringComparison.Ordinal))) throw new ArgumentException("unexpected_field");
                return request;
            } catch { throw new ArgumentException("malformed_request"); }
        }
    }
    /// <summary>
    /// Carries only a SafeCode built from a rule index or profile number and the HRESULT as eight
    /// hex digits, e.g. -2147024891 gives 80070005. Policy keeps the message only when it starts
    /// with "wfp_" and TunnelEngine.SafeCode accepts it.
    /// </summary>
    public sealed class ProtectionDiagnosticException : Exception { public readonly string SafeCode; ProtectionDiagnosticException(string code){SafeCode=code;} public static ProtectionDiagnosticException Rule(int index, Exception failure){return new ProtectionDiagnosticException("rule_"+index.ToString(CultureInfo.InvariantCulture)+"_hresult_"+((uint)failure.HResult).ToString("X8", CultureInfo.InvariantCulture));} public static ProtectionDiagnosticException Profile(int profile, Exception failure){return new ProtectionDiagnosticException("profile_"+profile.ToString(CultureInfo.InvariantCulture)+"_hresult_"+((uint)failure.HResult).ToString("X8", CultureInfo.InvariantCulture));} public static ProtectionDiagnosticException Policy(Exception failure){if(failure is InvalidOperationException && failure.Message.StartsWith("wfp_", StringComparison.Ordinal) && TunnelEngine.SafeCode(failure.Message))return new ProtectionDiagnosticException("policy_"+failure.Message);return new ProtectionDiagnosticException("policy_hresult_"+((uint)failure.HResult).ToString("X8", CultureInfo.InvariantCulture));}}
    public static class SafeTransportDiagnostic {
        /// <summary>
        /// Accepts only four phase names. It records the exception type name, the HRESULT as an
        /// unsigned number, the round-trip UTC time and the timeout flag, but never the message.
        /// </summary>
        public static string Serialize(string phase, Exception failure, bool readAuthTimedOut, DateTime utc) {
            if (phase != "read_auth" && phase != "handle" && phase != "write" && phase != "recycle") throw new ArgumentException("invalid_diagnostic_phase"); if (failure == null) throw new ArgumentException("missing_diagnostic_failure");
            var diagnostic = new Dictionary<string,object>{{"phase",phase},{"exception_type",failure.GetType().Name},{"hresult",unchecked((uint)failure.HResult)},{"time_utc",utc.ToUniversalTime().ToString("o")},{"read_auth_timed_out",readAuthTimedOut}};
            return new JavaScriptSerializer().Serialize(diagnostic);
        }
    }
    public sealed class FirewallBaseline { public int profile; public bool enabled; public int outbound; public int inbound; }
    public static class ServiceLog {
        public static readonly string Path = System.IO.Path.Combine(WindowsTunnelRuntime.RuntimeDirectory, "service.log");
        static readonly object gate = new object();
        /// <summary>
        /// Adds read-only access for built-in Users to the private file ACL, so users can read the
        /// log but not change it.
        /// </summary>
        public static FileSecurity ReadableAcl() {
            var acl = WindowsTunnelRuntime.PrivateFileAcl(); var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            acl.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize, AccessControlType.Allow));
            return acl;
        }
        /// <summary>
        /// Past 512 KiB the log is moved to ".1", replacing any older copy, and if the move fails
        /// the log is deleted instead. gate serializes writers within this process, and all errors
        /// are swallowed so logging never throws.
        /// </summary>
        public static void Append(string line) {
            lock (gate) {
            try {
                if (File.Exists(Path) && new FileInfo(Path).Length > 512 * 1024) {
                    try { if (File.Exists(Path+".1")) File.Delete(Path+".1"); File.Move(Path, Path+".1"); }
                    catch { File.Delete(Path); }
                }
                // Creating the file with the ACL means it never exists with default permissions.
                if (!File.Exists(Path)) using (new FileStream(Path, FileMode.CreateNew, FileSystemRights.FullControl, FileShare.Read|FileShare.Write|FileShare.Delete, 4096, FileOptions.None, ReadableAcl())) { }
                File.AppendAllText(Path, DateTime.UtcNow.ToString("o")+" "+line+"\r\n", Encoding.ASCII);
            } catch { }
            }
        }
        /// <summary>
        /// Reapplies the readable ACL to an existing log, for example one made before that ACL was
        /// used.
        /// </summary>
        public static void Share() { lock (gate) { try { if (File.Exists(Path)) File.SetAccessControl(Path, ReadableAcl()); } catch { } } }
    }
    public static class ConnectPhase {
        /// <summary>
        /// Lives under Root rather than RuntimeDirectory, and each Set overwrites the file with one
        /// phase and a UTC time, ignoring errors.
        /// </summary>
        public static readonly string Path = System.IO.Path.Combine(WindowsTunnelRuntime.Root, "phase.txt");
        public static void Set(string phase) { try { File.WriteAllText(Path, phase+" "+DateTime.UtcNow.ToString("o"), Encoding.ASCII); } catch { } }
    }
    public static class SafeProbeDiagnostic {
        static readonly string[] RefusedWeb = new[] { "ConnectFailure", "ConnectionClosed", "ReceiveFailure", "SendFailure", "SecureChannelFailure", "KeepAliveFailure" };
        /// <summary>
        /// Any non-200 status becomes http_status_N. Otherwise the exit parsed by
        /// EngineConfig.TraceExit must equal expected, and null gives invalid_trace.
        /// </summary>
        public static string Outcome(int status, string body, string expected) { if (status != 200) return "http_status_"+status.ToString(CultureInfo.InvariantCulture); var measured=EngineConfig.TraceExit(body); return measured == null ? "invalid_trace" : measured == expected ? "verified" : "exit_mismatch"; }
        /// <summary>
        /// A WebException carrying an HTTP response reports its status code, and otherwise its
        /// WebExceptionStatus name and HRESULT.
        /// </summary>
        public static string Failure(Exception failure) { var web=failure as WebException; if (web != null) { var response=web.Response as HttpWebResponse; return response != null ? "http_status_"+((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) : "web_"+web.Status.ToString()+"_hresult_"+((uint)web.HResult).ToString("X8", CultureInfo.InvariantCulture); } return "exception_hresult_"+((uint)failure.HResult).ToString("X8", CultureInfo.InvariantCulture); }
        /// <summary>
        /// "web_ConnectFailure_hresult_80131509" counts as refused, but "web_Timeout_…", any
        /// http_status code and invalid_trace do not.
        /// </summary>
        public static bool Refused(string outcome) { return outcome == "exit_mismatch" || (outcome != null && RefusedWeb.Any(w => outcome.StartsWith("web_"+w+"_hresult_", StringComparison.Ordinal))); }
    }
}
