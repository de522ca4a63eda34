using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Priredor {
    /// <summary>The install and health report shared by the installer, the client and the
    /// service; each program links this one file.</summary>
    public static class StepReport {
        /// <summary>Hosts that answer on port 443 without the tunnel, probed to tell whether
        /// the PC is online: the product's own reachability hosts. The setting
        /// PRIREDOR_DIRECT_HOSTS (comma-separated) replaces them.</summary>
        public static string[] Direct =>
            (Environment.GetEnvironmentVariable("PRIREDOR_DIRECT_HOSTS") ?? "control.example,jp.node.example")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(h => h.Trim()).ToArray();

        // ---- the service's reports (BrinoTra) ----

        /// <summary>The User-Agent of the reports, "program/version".</summary>
        public static string Agent = "Priredor";
        /// <summary>Where reports go. The setting PRIREDOR_REPORT_URL replaces it.</summary>
        public static string Endpoint => Environment.GetEnvironmentVariable("PRIREDOR_REPORT_URL") ?? "https://control.example/v1/steps";

        public static long Unix(DateTime utc) => (long)(utc.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        public static string OsName() => Environment.OSVersion.VersionString;

        /// <summary>A batch worth sending: a source, a version and at least one step or health entry.</summary>
        public static bool Valid(StepBatch b) =>
            b != null && !string.IsNullOrEmpty(b.Source) && !string.IsNullOrEmpty(b.Version) && b.Attempt >= 1
            && ((b.Steps != null && b.Steps.Count > 0) || (b.Health != null && b.Health.Count > 0));

        public static string Json(StepBatch b) => new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
            { "install", b.Install ?? "" }, { "platform", b.Platform }, { "source", b.Source }, { "version", b.Version },
            { "os", b.Os }, { "av", b.Av }, { "security", b.Security }, { "machine", b.Machine }, { "upgrade", b.Upgrade },
            { "attempt", b.Attempt },
            { "steps", (b.Steps ?? new List<StepEntry>()).Select(s => new Dictionary<string, object> {
                { "step", s.Step }, { "at", s.At }, { "ok", s.Ok }, { "ms", s.Ms }, { "cause", s.Cause }, { "code", s.Code } }).ToList() },
            { "health", (b.Health ?? new List<HealthEntry>()).Select(h => new Dictionary<string, object> {
                { "check", h.Check }, { "state", h.State }, { "at", h.At }, { "culprit", h.Culprit }, { "detail", h.Detail } }).ToList() } });

        /// <summary>POSTs one report body; true when the server took it (2xx).</summary>
        public static bool Post(string body, int timeoutMs) {
            try {
                var request = (HttpWebRequest)WebRequest.Create(Endpoint);
                request.Method = "POST"; request.ContentType = "application/json"; request.UserAgent = Agent;
                request.Timeout = timeoutMs; request.ReadWriteTimeout = timeoutMs;
                var bytes = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                using (var response = (HttpWebResponse)request.GetResponse()) return (int)response.StatusCode / 100 == 2;
            } catch { return false; }
        }

        /// <summary>Sends now, or keeps the body in the queue for a later flush.</summary>
        public static bool SendOrQueue(string body, Queue queue) {
            if (Post(body, 8000)) return true;
            queue.Add(body);
            return false;
        }

        /// <summary>Report bodies waiting in a file, oldest first, at most Keep of them.</summary>
        public sealed class Queue {
            public const int Keep = 20;
            public readonly string File;
            readonly Func<DateTime> clock;
            readonly bool keepOnFailure;
            public Queue(string file, Func<DateTime> clock, bool keepOnFailure) { File = file; this.clock = clock ?? (() => DateTime.UtcNow); this.keepOnFailure = keepOnFailure; }
            sealed class Item { public long queued; public string body; }
            List<Item> Load() {
                try { return System.IO.File.Exists(File) ? new JavaScriptSerializer().Deserialize<List<Item>>(System.IO.File.ReadAllText(File)) ?? new List<Item>() : new List<Item>(); }
                catch { return new List<Item>(); }
            }
            void Save(List<Item> items) {
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                System.IO.File.WriteAllText(File, new JavaScriptSerializer().Serialize(items.Skip(Math.Max(0, items.Count - Keep)).ToList()));
            }
            public void Add(string body) { var items = Load(); items.Add(new Item { queued = Unix(clock()), body = body }); Save(items); }
            public List<string> Bodies() => Load().Select(i => i.body).ToList();
            /// <summary>Posts the bodies in order; returns how many went. A failed post keeps it
            /// and the rest (or drops it when the queue keeps nothing that failed).</summary>
            public int Flush(Func<string, int, bool> post, int timeoutMs) {
                var items = Load();
                int sent = 0;
                var left = new List<Item>();
                foreach (var item in items) {
                    if (left.Count == 0 && post(item.body, timeoutMs)) { sent++; continue; }
                    if (keepOnFailure) left.Add(item);
                }
                if (items.Count > 0) Save(left);
                return sent;
            }
        }

        /// <summary>Why this PC is not online, or null when it is: "no_network" when no Direct
        /// host can be routed to; with probe, "unreachable" when none answers on port 443 within
        /// the seconds given.</summary>
        public static string LocalError(int seconds, bool probe) {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            bool routed = false;
            foreach (var host in Direct) {
                try {
                    // A UDP connect sends nothing; it only finds a route to the host.
                    using (var udp = new System.Net.Sockets.UdpClient()) udp.Connect(host, 443);
                    routed = true;
                    if (!probe) return null;
                    int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) break;
                    using (var tcp = new System.Net.Sockets.TcpClient()) {
                        var pending = tcp.BeginConnect(host, 443, null, null);
                        if (!pending.AsyncWaitHandle.WaitOne(Math.Min(left, 1500))) continue;
                        tcp.EndConnect(pending);
                        if (tcp.Connected) return null;
                    }
                } catch { }
            }
            return routed ? "unreachable" : "no_network";
        }

        /// <summary>A JSON string literal, quotes included.</summary>
        public static string Quote(string text) => new JavaScriptSerializer().Serialize(text ?? "");
    }
}
