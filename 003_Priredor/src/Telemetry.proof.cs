/*
 * Wires the counts to the live connection and runs them. Begin points Send and Token at the
 * Connection, queues a first-time step request for each milestone, and starts Startup, which
 * records the security snapshot and install record, probes service health, forwards pending step
 * bodies from the service, stores health changes and uploads. Relay and Forward turn service step
 * bodies into queued requests, deduplicated by SHA-256 hash. Facts and Meta collect the diagnostic
 * line's data, and ProxiesSeen counts conflicting software in the background.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.ServiceProcess;

namespace Priredor
{
    /// <summary>Host wiring: Send and Token go through the connection, and the
    ///     startup pass counts, checks and uploads in the background.</summary>
    public sealed partial class Telemetry
    {
        /// <summary>Turns a step body from the service into an install_steps request,
        ///     or null when it is not one.</summary>
        public static Dictionary<string, object> Relay(string body)
        {
            Dictionary<string, object> request;
            try
            {
                // Bounds the parse at 65536 characters and nesting depth 8; a body over either
                // limit throws and yields null.
                var json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 8 };
                request = json.Deserialize<Dictionary<string, object>>(body ?? "");
            }
            catch { return null; }
            // A body needs a string install and at least one of steps or health.
            if (request == null || !request.ContainsKey("install") || !(request["install"] is string)
                || (!request.ContainsKey("steps") && !request.ContainsKey("health"))) return null;
            var relayed = new Dictionary<string, object> { { "action", "install_steps" } };
            foreach (var pair in RelayKeys)
            {
                object value;
                // Only listed keys with non-null values are copied, under their outgoing names.
                if (request.TryGetValue(pair[0], out value) && value != null) relayed[pair[1]] = value;
            }
            return relayed;
        }

        /// <summary>Queues each body once; bodies already forwarded are recognised by hash.</summary>
        public int Forward(IEnumerable<string> bodies)
        {
            if (bodies == null) return 0;
            int added = 0;
            lock (gate)
            {
                var forwarded = Load<List<string>>("forwarded-steps.json") ?? new List<string>();
                var queue = Load<List<Pending>>("pending-app-steps.json") ?? new List<Pending>();
                foreach (string body in bodies)
                {
                    string hash;
                    // The hash is the uppercase hex SHA-256 of the body's UTF-8 bytes, with dashes
                    // removed.
                    using (var sha = SHA256.Create())
                        hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(body ?? ""))).Replace("-", "");
                    if (forwarded.Contains(hash)) continue;
                    var request = Relay(body);
                    if (request == null) continue;
                    queue.Add(new Pending { queued = Now(), body = new JavaScriptSerializer().Serialize(request) });
                    // The hash is recorded only after Relay accepts the body, so a rejected body
                    // is checked again on each call; a duplicate within one call is caught because
                    // its hash is already added.
                    forwarded.Add(hash);
                    added++;
                }
                if (added > 0)
                {
                    // Keeps the newest KeepForwarded hashes; a body older than that window would
                    // be queued again.
                    if (forwarded.Count > KeepForwarded)
                        forwarded = forwarded.GetRange(forwarded.Count - KeepForwarded, KeepForwarded);
                    // Both files are saved only when something was added.
                    Save("forwarded-steps.json", forwarded);
                    Save("pending-app-steps.json", Trim(queue));
                }
            }
            return added;
        }

        public static MetaFacts Facts(Dictionary<string, object> apiState, IDictionary<string, string> ours)
        {
            // QuickLook returns Seen once Startup has stored it, otherwise a process list taken
            // now.
            var look = QuickLook();
            var rec = Record;
            // Only the first 8 characters of the install id go into the line. Breaks come in the
            // reverse of RecentBreaks.Load's order, and MetaLine keeps the first five of this
            // list.
            var facts = new MetaFacts
            {
                Version = AppVersion(),
                Os = StepReport.OsName(),
                Av = SecurityProducts.Names(look),
                Security = SecurityProducts.Security(look),
                Install = rec != null ? rec.Install.Substring(0, 8) : "",
                Check = LastCheck,
                Breaks = RecentBreaks.Load(RecentBreaks.DefaultPath).AsEnumerable().Reverse().ToList()
            };
            if (apiState != null)
            {
                object value;
                // Addresses pass through Addresses.Name with ours before they enter the line.
                if (apiState.TryGetValue("api", out value) && value is string)
                    facts.Api = Addresses.Name((string)value, ours);
                if (apiState.TryGetValue("bad", out value) && value is System.Collections.IEnumerable)
                {
                    foreach (var bad in ((System.Collections.IEnumerable)value).OfType<Dictionary<string, object>>())
                    {
                        object ip;
                        if (bad.TryGetValue("ip", out ip) && ip is string) facts.Bad.Add(Addresses.Name((string)ip, ours));
                    }
                }
                if (apiState.TryGetValue("renewals", out value) && value is System.Collections.IEnumerable)
                {
                    // At most three renewals; a missing at or ms becomes 0, ok is true only for a
                    // bool true, and an error is reduced by StepCode.
                    foreach (var r in ((System.Collections.IEnumerable)value).OfType<Dictionary<string, object>>().Take(3))
                    {
                        object at, ok, error, ms, ip;
                        facts.Renew.Add(new Dictionary<string, object> {
                            { "at", r.TryGetValue("at", out at) ? at : 0 },
                            { "ok", r.TryGetValue("ok", out ok) && ok is bool && (bool)ok },
                            { "error", r.TryGetValue("error", out error) && error is string ? StepCode((string)error) : "" },
                            { "ms", r.TryGetValue("ms", out ms) ? ms : 0 },
                            { "ip", r.TryGetValue("ip", out ip) && ip is string ? Addresses.Name((string)ip, ours) : "" } });
                    }
                }
            }
            return facts;
        }

        public static void Begin(Connection link, string root)
        {
            var t = Local;
            // Returns null on success, the ServerError name (or failed) for a server error and
            // failed for anything else, so only a server-named invalid_request is treated as
            // permanent. GetResult blocks the calling thread, which here is a background one.
            t.Send = r =>
            {
                try
                {
                    link.Api(r, false).GetAwaiter().GetResult();
                    return null;
                }
                catch (ServerError e) { return e.Name ?? "failed"; }
                catch { return "failed"; }
            };
            t.Token = () => link.State != null ? link.State.Token : null;
            // Each milestone runs on the thread pool, using Record or reading install.json when
            // Startup has not set it yet; exceptions are swallowed.
            link.Milestone += (step, ok, error) => Task.Run(() =>
            {
                try
                {
                    t.First(Record ?? InstallRecord.Read(Path.Combine(root, "install.json")),
                        step, ok, error, AppVersion(), StepReport.OsName(), AvNames(root));
                }
                catch { }
            });
            Task.Run(() =>
            {
                try { t.Startup(new ServiceBridge(), root); }
                catch { }
            });
        }

        private void Startup(ServiceBridge vpn, string root)
        {
            // Storing Seen first lets AvNames and QuickLook reuse this snapshot.
            var look = SecurityProducts.Look(root);
            Seen = look;
            Record = InstallRecord.Read(Path.Combine(root, "install.json"));
            string version = AppVersion();
            string os = StepReport.OsName();
            string av = SecurityProducts.Names(look);
            string install = Record != null ? Record.Install : "";
            // First returns false when the step was already counted or there is no record; the
            // queue is flushed anyway to send requests left from earlier runs.
            if (!First(Record, "first_launch", true, "", version, os, av)) FlushSteps();
            Thread.Sleep(15000);
            // Waits 15 seconds before probing; any service_running item, missing or blocked, gets
            // a 30-second wait and a second probe, whose result replaces the first.
            var found = Probe(vpn, root, look);
            if (found.Any(h => h.check == "service_running"))
            {
                Thread.Sleep(30000);
                found = Probe(vpn, root, look);
            }
            // LastPending is filled by Probe. Step forwarding and flushing come before the setting
            // check, and Changes, FlushHealth and UploadConflicts run only with it on.
            if (Forward(LastPending) > 0) FlushSteps();
            if (!HelpImprove) return;
            Changes(found);
            FlushHealth(version, os, av, install);
            UploadConflicts(version, os, av, install);
        }

        public static List<HealthItem> Probe(ServiceBridge vpn, string root, SecurityProducts.Snapshot look)
        {
            bool registered = false, running = false, answered = false;
            int startType = -1;
            List<Dictionary<string, object>> issues = null;
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\BrinoTra"))
                {
                    // startType stays -1 when the key or an int Start value is absent, so Assess
                    // skips the start-type check.
                    registered = key != null;
                    if (key != null)
                    {
                        object start = key.GetValue("Start");
                        if (start is int) startType = (int)start;
                    }
                }
            }
            catch { }
            try
            {
                using (var service = new ServiceController("BrinoTra"))
                    running = service.Status == ServiceControllerStatus.Running;
            }
            catch { }
            if (running)
            {
                try
                {
                    var status = vpn.Call(new { cmd = "status" });
                    // The status call counts as answered when it returns any data.
                    answered = status.Data != null;
                }
                catch { }
                try
                {
                    var health = vpn.Call(new { cmd = "health" });
                    object list;
                    if (health.OK && health.Data != null && health.Data.TryGetValue("issues", out list)
                        && list is System.Collections.IEnumerable)
                        issues = ((System.Collections.IEnumerable)list).OfType<Dictionary<string, object>>().ToList();
                    object pending;
                    if (health.OK && health.Data != null && health.Data.TryGetValue("pending", out pending)
                        && pending is System.Collections.IEnumerable)
                        LastPending = ((System.Collections.IEnumerable)pending).OfType<string>().ToList();
                }
                catch { }
            }
            string client = Path.Combine(root, "priredor-client.exe");
            bool present = false;
            // The client counts as present only when the file exists and is not empty.
            try { present = File.Exists(client) && new FileInfo(client).Length > 0; }
            catch { }
            var found = Assess(registered, running, startType, answered, present, issues,
                SecurityProducts.Culprit(look, 0, null), StepReport.Unix(DateTime.UtcNow));
            LastCheck = Checked
                .Select(c => found.FirstOrDefault(h => h.check == c) ?? new HealthItem { check = c, state = "ok", culprit = "" })
                .Concat(found.Where(h => !Checked.Contains(h.check)))
                .ToList();
            return found;
        }

        public static void ProxiesSeen(string root, string[] names, IEnumerable<string> allowed = null)
        {
            var direct = allowed == null ? new List<string>() : allowed.ToList();
            // Returns at once when there is neither a name nor an allowed path.
            if ((names == null || names.Length == 0) && direct.Count == 0) return;
            var t = Local;
            names = names ?? new string[0];
            Task.Run(() =>
            {
                try
                {
                    // Counting runs before the upload so this sighting can go out in the same
                    // call, subject to the ConflictEvery slot.
                    t.Count(names, "proxy_seen");
                    t.CountAllowed(direct);
                    t.UploadConflicts(AppVersion(), StepReport.OsName(), AvNames(root),
                        Record != null ? Record.Install : "");
                }
                catch { }
            });
        }

        public static async Task<string> Meta(Connection link)
        {
            Dictionary<string, object> state = null;
            // A failed api_state call leaves state null, and Facts then skips the address and
            // renewal parts.
            try { state = await link.Api(new { action = "api_state" }, false); }
            catch { }
            return await Task.Run(() => MetaLine(Facts(state, Addresses.Ours(DateTime.UtcNow))));
        }
    }
}
