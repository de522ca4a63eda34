using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Priredor {
    /// <summary>
    /// The client's end of its core program, priredor-client.exe beside Priredor.exe. Each call
    /// starts the program, writes one JSON request line to its standard input and reads one JSON
    /// line back: {"ok":true,"data":{...}} or {"ok":false,"error":"...","detail":"..."}. The core
    /// answers local requests (generate_key, api_state, ...) itself and hands the others to the
    /// API server. Started with --local it answers only local ones.
    /// </summary>
    public sealed class GoBridge {
        /// <summary>A request body built key by key.</summary>
        public sealed class Dict : Dictionary<string, object> { }

        public const int TimeoutMs = 30000;
        private readonly string exe;

        public GoBridge(string exe) { this.exe = exe; }

        public string Dir { get { return Path.GetDirectoryName(exe); } }

        /// <summary>Text form: the answer's data, or {"error","detail"} when it was refused.</summary>
        public string Call(string json) { return Text(Run(json, false, TimeoutMs)); }

        public string LocalCall(string json) { return Text(Run(json, true, TimeoutMs)); }

        public HelperResult Call(object request) { return Run(Serialize(request), false, TimeoutMs); }

        public Task<HelperResult> CallAsync(Dictionary<string, object> request) { return Task.Run(() => Call(request)); }

        /// <summary>Measurements and policies the core makes on this computer.</summary>
        public HelperResult CallSeparate(object request) { return Run(Serialize(request), true, TimeoutMs); }

        /// <summary>Sends a request and waits for it at most timeoutMs; the answer is not needed.</summary>
        public void CallEnd(Dictionary<string, object> request, int timeoutMs) { Run(Serialize(request), false, timeoutMs); }

        /// <summary>A call whose failure is handed to failed; the answer (null after a failure) is returned.</summary>
        public Task<HelperResult> CallSecureAsync(object request, Action<string> failed) {
            return Task.Run(() => {
                HelperResult result = CallSeparate(request);
                if (!result.OK && failed != null) failed(result.Error);
                return result.OK ? result : null;
            });
        }

        public void RestoreNetworkGuard() { CallSeparate(new { action = "restore_network_guard" }); }

        private static string Serialize(object request) {
            return request as string ?? new JavaScriptSerializer().Serialize(request);
        }

        private static string Text(HelperResult result) {
            object body = result.OK ? (object)result.Data
                : new Dictionary<string, object> { { "error", result.Error }, { "detail", result.Detail } };
            return new JavaScriptSerializer().Serialize(body);
        }

        private HelperResult Run(string json, bool local, int timeoutMs) {
            string line;
            try {
                var start = new ProcessStartInfo(exe, local ? "--local" : "") {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                    RedirectStandardOutput = true, StandardOutputEncoding = new UTF8Encoding(false)
                };
                using (Process core = Process.Start(start)) {
                    byte[] request = Encoding.UTF8.GetBytes(json.Replace("\r", "").Replace("\n", "") + "\n");
                    core.StandardInput.BaseStream.Write(request, 0, request.Length);
                    core.StandardInput.Close();
                    Task<string> read = core.StandardOutput.ReadLineAsync();
                    if (!read.Wait(timeoutMs)) {
                        try { core.Kill(); } catch { }
                        return Failed("timeout", null);
                    }
                    line = read.Result;
                    core.WaitForExit(timeoutMs);
                }
            } catch (Exception e) {
                return Failed("service_unavailable", e.Message);
            }
            Dictionary<string, object> reply = null;
            try { reply = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line ?? ""); } catch { }
            if (reply == null) return Failed("invalid_server_response", null);
            object ok, data;
            if (reply.TryGetValue("ok", out ok) && ok is bool && (bool)ok)
                return new HelperResult { OK = true, Data = reply.TryGetValue("data", out data) ? data as Dictionary<string, object> ?? new Dictionary<string, object>() : new Dictionary<string, object>() };
            return new HelperResult { OK = false, Error = reply.ContainsKey("error") ? reply["error"] as string : null,
                Detail = reply.ContainsKey("detail") ? reply["detail"] as string : null, Data = reply };
        }

        private static HelperResult Failed(string error, string detail) {
            return new HelperResult { OK = false, Error = error, Detail = detail,
                Data = new Dictionary<string, object> { { "error", error }, { "detail", detail } } };
        }
    }
}
