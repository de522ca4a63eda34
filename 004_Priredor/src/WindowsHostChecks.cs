/*
 * Answers the host questions that the self-check and health watch ask, by looking at files under
 * an install root, at the service manager, the registry and the Windows Filtering Platform. Each
 * probe catches its own exceptions and turns them into a fixed code, null, false or -1.
 * ConsoleMessage separately shows a message box in the session attached to the console.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Priredor {
    public sealed class WindowsHostChecks : IHostChecks {
        readonly string root;
        public WindowsHostChecks(string root) { this.root = root; }

        /// <summary>
        /// Any error, such as an invalid path or denied access, is reported as missing.
        /// </summary>
        public string FileState(string name) {
            try {
                var info = new FileInfo(Path.Combine(root, name));
                return !info.Exists ? "missing" : info.Length == 0 ? "empty" : "ok";
            } catch { return "missing"; }
        }

        /// <summary>
        /// Opens the file with sharing that allows writers and deletion, so a file in use can still
        /// be hashed. Returns lowercase hex without dashes, or null on any error, which Find treats
        /// as not changed.
        /// </summary>
        public string Sha256(string name) {
            try {
                using (var sha = SHA256.Create())
                using (var stream = new FileStream(Path.Combine(root, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            } catch { return null; }
        }

        // name (case-insensitive) -> 64-hex digest, or null.
        public System.Collections.Generic.IDictionary<string, string> Manifest() {
            // Returns null when the file is absent, fails VerifyProtectedPath, will not parse or
            // has no files object. Otherwise it keeps only entries whose value is a 64-character
            // string, keyed without regard to case.
            var path = Path.Combine(root, "Runtime", "manifest.json");
            try {
                if (!File.Exists(path)) return null;
                WindowsTunnelRuntime.VerifyProtectedPath(path);
                // A 64 KB cap and depth four keep a malformed file from stalling the parser.
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 64 * 1024, RecursionLimit = 4 };
                var m = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(
                    File.ReadAllText(path, System.Text.Encoding.UTF8));
                object files;
                if (m == null || !m.TryGetValue("files", out files) ||
                    !(files is System.Collections.Generic.Dictionary<string, object>)) return null;
                var left = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in (System.Collections.Generic.Dictionary<string, object>)files) {
                    var digest = kv.Value as string;
                    if (digest != null && digest.Length == 64) left[kv.Key] = digest;
                }
                return left;
            } catch { return null; }
        }

        /// <summary>
        /// A ServiceController for a service that does not exist throws InvalidOperationException
        /// on Status, which is reported as missing. Every state other than Running, including the
        /// pending states, reads as stopped.
        /// </summary>
        public string ServiceState(string name) {
            try {
                using (var controller = new System.ServiceProcess.ServiceController(name))
                return controller.Status == System.ServiceProcess.ServiceControllerStatus.Running
                    ? "running" : "stopped";
            } catch (InvalidOperationException) { return "missing"; }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Opens and disposes the engine only to prove it can be opened. An exception message is
        /// passed on only if TunnelEngine.SafeCode accepts it.
        /// </summary>
        public string FilterEngine() {
            try { using (new WfpEngine()) return "ok"; }
            catch (InvalidOperationException ex) {
                return TunnelEngine.SafeCode(ex.Message) ? ex.Message : "wfp_open_failed";
            }
            catch { return "wfp_open_failed"; }
        }

        /// <summary>
        /// Any failure reads as no leftover rules.
        /// </summary>
        public bool LeftoverRules() {
            try { using (var wfp = new WfpEngine()) return wfp.AnyPriredorFilter(root); }
            catch { return false; }
        }

        public string Trial() {
            try { using (var wfp = new WfpEngine()) return wfp.Trial(); }
            catch (InvalidOperationException ex) {
                return TunnelEngine.SafeCode(ex.Message) ? ex.Message : "wfp_trial_failed";
            }
            catch { return "wfp_trial_failed"; }
        }

        /// <summary>
        /// Reads the Start value of the BrinoTra service key. Returns -1 when the key or an integer
        /// value is missing, or when the read fails.
        /// </summary>
        public int StartType() {
            try {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\BrinoTra"))
                    return key != null && key.GetValue("Start") is int ? (int)key.GetValue("Start") : -1;
            } catch { return -1; }
        }
    }

    public static class ConsoleMessage {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
        [System.Runtime.InteropServices.DllImport("wtsapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern bool WTSSendMessage(IntPtr server, uint session, string title, int titleBytes, string message, int messageBytes, int style, int timeout, out int response, bool wait);
        public static bool Show(string title, string text) {
            // Gives up when no session is attached to the console (uint.MaxValue) or when it is
            // session 0. Lengths are passed in bytes, two per UTF-16 char, and the call returns
            // without waiting for a reply.
            uint session = WTSGetActiveConsoleSessionId();
            if (session == uint.MaxValue || session == 0) return false;
            int response;
            return WTSSendMessage(IntPtr.Zero, session, title, title.Length * 2, text, text.Length * 2, 0x00050030, 0, out response, false);
        }
    }
}
