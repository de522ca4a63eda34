using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Priredor {
    /// <summary>
    /// The client's end of the BrinoTra service's pipe \\.\pipe\BrinoTra.v1: one request per
    /// connection, one UTF-8 JSON line each way. Requests are put in the form the service's
    /// RequestCodec accepts: the request's name (op, action or cmd) becomes op, session or
    /// session_token becomes session_id, and keys the service does not take are left out.
    /// </summary>
    public sealed class ServiceBridge {
        public const string PipeName = "BrinoTra.v1";
        public const int TimeoutMs = 5000;
        // A connect or reconnect answers once the engine is up and probed (the service allows
        // TransportPlan.AdapterSeconds, then a probe per transport).
        public const int StartTimeoutMs = 90000;
        private static readonly string[] NameKeys = { "op", "action", "cmd" };
        private static readonly string[] SessionKeys = { "session_id", "session", "session_token" };
        private static readonly HashSet<string> Fields = new HashSet<string>(new[] { "private_key", "expires_at", "settings", "routing", "zone",
            "down_mbps", "payload", "signature", "payload2", "signature2", "abroad", "direct", "ids", "token", "record" }, StringComparer.Ordinal);
        private static readonly string[] ProxyFields = { "ids", "token", "record" };

        public HelperResult Call(object request) { return Call(request, TimeoutMs); }

        public Task<HelperResult> CallAsync(Dictionary<string, object> request) { return Task.Run(() => Call(request)); }

        /// <summary>The answer's data; the task fails when the service does not answer in time.</summary>
        public Task<Dictionary<string, object>> CallAsync(GoBridge.Dict request, TimeSpan timeout) {
            return Task.Run(() => Call(request, (int)timeout.TotalMilliseconds).Data);
        }

        public Task RequestAsync(Dictionary<string, object> request) { return Task.Run(() => Call(request)); }

        /// <summary>The request as the service's RequestCodec takes it.</summary>
        public static Dictionary<string, object> Encode(object request) {
            var json = new JavaScriptSerializer();
            var given = json.Deserialize<Dictionary<string, object>>(json.Serialize(request)) ?? new Dictionary<string, object>();
            var named = new Dictionary<string, object>();
            string op = NameKeys.Select(k => given.ContainsKey(k) ? given[k] as string : null).FirstOrDefault(v => v != null);
            if (op != null) named["op"] = op;
            object session = SessionKeys.Select(k => given.ContainsKey(k) ? given[k] : null).FirstOrDefault(v => v != null);
            if (session != null) named["session_id"] = session;
            bool proxy = op != null && op.StartsWith("proxy_", StringComparison.Ordinal);
            foreach (var field in given)
                if (field.Value != null && Fields.Contains(field.Key) && (proxy || !ProxyFields.Contains(field.Key))) named[field.Key] = field.Value;
            return named;
        }

        private static HelperResult Call(object request, int timeoutMs) {
            var encoded = Encode(request);
            int answerMs = encoded.ContainsKey("op") && ((string)encoded["op"] == "connect" || (string)encoded["op"] == "reconnect") ? Math.Max(timeoutMs, StartTimeoutMs) : timeoutMs;
            byte[] line = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(encoded) + "\n");
            string text;
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut)) {
                pipe.Connect(timeoutMs);
                pipe.Write(line, 0, line.Length);
                pipe.Flush();
                Task<string> read = Task.Run(() => {
                    var reply = new List<byte>();
                    for (int b = pipe.ReadByte(); b >= 0 && b != '\n'; b = pipe.ReadByte()) reply.Add((byte)b);
                    return Encoding.UTF8.GetString(reply.ToArray());
                });
                if (!read.Wait(answerMs)) throw new TimeoutException("service_timeout");
                text = read.Result;
            }
            var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            if (data == null) throw new IOException("service_reply_empty");
            object ok, error;
            return new HelperResult { OK = data.TryGetValue("ok", out ok) && ok is bool && (bool)ok,
                Error = data.TryGetValue("error", out error) ? error as string : null, Data = data };
        }
    }
}
