using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace Priredor.Tests {
    /// <summary>BrinoTra installed in a stand-in Windows of its own and started by its service
    /// manager; requests go over \\.\pipe\BrinoTra.v1 as the client sends them.</summary>
    sealed class Service : IDisposable {
        public readonly WinRun Run = new WinRun();
        /// <summary>
        /// Each run gets a random loopback address on port 443. Connect expects its host part back
        /// as the exit.
        /// </summary>
        public readonly string Dir, Line = "127.0." + new Random().Next(1, 255) + "." + new Random().Next(2, 255) + ":443";
        public const string Key = "BwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwc=";
        public string Exe => Path.Combine(Dir, "BrinoTra.exe");

        public Service(string line = null) {
            if (line != null) Line = line;
            Dir = Path.Combine(Run["ProgramFiles"], "Priredor");
            Directory.CreateDirectory(Path.Combine(Dir, "Runtime"));
            foreach (var f in new[] { "BrinoTra.exe", "BrinoTra.exe.config", "BouncyCastle.Cryptography.dll", "libwinstub.so" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(Dir, f));
            foreach (var f in new[] { "sing-box", "wstunnel" }) File.Copy(Path.Combine(WinRun.Repo, "stubs", f, "bin", f + ".exe"), Path.Combine(Dir, f + ".exe"));
            // The rest of what the installer lays down beside them.
            foreach (var f in new[] { "priredor-client.exe", "geosite-cn.srs", "geoip-cn.srs" }) File.WriteAllText(Path.Combine(Dir, f), "");
            // Port 0 lets the system pick a free port. The listener stops at once, so only the
            // number is kept for the probe URL.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Run.Env["PRIREDOR_PROBE_URL"] = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/cdn-cgi/trace";
            probe.Stop();
            Run.Env["PRIREDOR_LINES"] = Line;
            Run.Env["PRIREDOR_REPORT_URL"] = "http://127.0.0.1:1/steps";   // nobody there: reports wait in the queue
            // The escaped quotes put the exe path in quotes inside binPath, so a path with spaces
            // stays one argument.
            Assert.Equal(0, Run.Sc("create BrinoTra binPath= \"\\\"" + Exe + "\\\"\" start= auto").Code);
            Assert.Equal(0, Run.Sc("start BrinoTra").Code);
        }

        public Dictionary<string, object> Ask(string json) => Ask(Run, json);
        /// <summary>A request to the service the run's service manager started (once its pipe is there).</summary>
        public static Dictionary<string, object> Ask(WinRun run, string json) {
            // Waits up to 200 × 100 ms = 20 s for the pipe, which under mono shows as a
            // CoreFxPipe_ file in TMPDIR. If it never shows, the request is sent anyway.
            for (int i = 0; i < 200 && !File.Exists(Path.Combine(run["TMPDIR"], "CoreFxPipe_BrinoTra.v1")); i++) Thread.Sleep(100);
            var client = Path.Combine(WinRun.Repo, "tests", "PipeClient", "bin", "PipeClient.exe");
            // Quotes are backslash-escaped so the JSON arrives as one command-line argument. The
            // client prints the reply as JSON.
            var (_, output) = run.Run("mono", "\"" + client + "\" \"" + json.Replace("\"", "\\\"") + "\"");
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output);
        }

        /// <summary>
        /// The lease is UTC to the second with a Z, the only form the lease check takes.
        /// </summary>
        public static string Lease(int seconds) => DateTime.UtcNow.AddSeconds(seconds).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        /// <summary>
        /// expected_exit_ipv4 is the host part of Line, so Line has to be host:port.
        /// </summary>
        public Dictionary<string, object> Connect(string op = "connect", int lease = 120, string session = null) => Ask("{\"op\":\"" + op + "\"," + (session == null ? "" : "\"session_id\":\"" + session + "\",") + "\"private_key\":\"" + Key + "\",\"settings\":{\"address\":\"10.8.0.2/32\",\"dns\":\"10.8.0.1\","
            + "\"server_public_key\":\"" + Key + "\",\"endpoint\":\"" + Line + "\",\"carrier_path\":\"/carrier\",\"tls_name\":\"jp.nodes.example\",\"expires_at\":\"" + Lease(lease) + "\","
            + "\"expected_exit_ipv4\":\"" + Line.Split(':')[0] + "\"},"
            + "\"routing\":{\"mode\":\"ai\",\"apps\":[],\"ai_domains\":[\"claude.ai\"]}}");

        /// <summary>
        /// A missing state file reads as empty, so a DoesNotContain holds before anything was
        /// written. Profiles has no such fallback.
        /// </summary>
        public string Wfp => File.Exists(Run.State("wfp")) ? File.ReadAllText(Run.State("wfp")) : "";
        public string Rules => File.Exists(Run.State("firewall/rules")) ? File.ReadAllText(Run.State("firewall/rules")) : "";
        public string Profiles => File.ReadAllText(Run.State("firewall/profiles"));

        /// <summary>A program of the install running now (stand-ins run under mono).</summary>
        public bool Running(string exe) => Directory.GetDirectories("/proc").Any(p => {
            try { return File.ReadAllText(Path.Combine(p, "cmdline")).Contains(Path.Combine(Dir, exe)); } catch { return false; }
        });

        public void Dispose() {
            // Waits up to 10 s for the service to exit before the run is torn down beneath it.
            Run.Sc("stop BrinoTra");
            for (int i = 0; i < 100 && Running("BrinoTra.exe"); i++) Thread.Sleep(100);
            Run.Dispose();
        }
    }

    // The engine's inbounds and the carrier listen on the fixed ports of EngineConfig, so the
    // tests that run the service take turns.
    [Collection("BrinoTra service")]
    public class ServiceTests {
        /// <summary>
        /// The GUID less its last three hex digits, which each assertion appends to name the
        /// provider, sublayer or filter.
        /// </summary>
        const string Product = "6c1f4a52-9d2e-4b1e-9a77-1f3e5a0c2";

        [Fact]
        public void Status_is_answered_once_the_service_manager_started_the_service() {
            using (var s = new Service()) {
                var reply = s.Ask("{\"op\":\"status\"}");
                Assert.Equal(true, reply["ok"]);
                Assert.Equal("disconnected", reply["state"]);
                Assert.Equal(false, reply["protection_active"]);
            }
        }

        [Fact]
        public void Connect_puts_up_the_protection_and_starts_engine_and_carrier() {
            using (var s = new Service()) {
                var reply = s.Connect();
                Assert.Equal("connecting", reply["state"]);
                Assert.Equal(true, reply["protection_active"]);
                Assert.Equal("carrier", reply["transport"]);
                // The exit probe went through the engine, which answered with the line's exit.
                Assert.Equal("verified", reply["probe_note"]);
                Assert.Equal(true, reply["handshake_verified"]);
                Assert.Matches("^[0-9a-f]{32}$", (string)reply["session_id"]);
                // WFP: the product's provider, sublayer, permits and the block-all filters (v4 key 261, v6 key 265).
                Assert.Contains("provider " + Product + "b01", s.Wfp);
                Assert.Contains("sublayer " + Product + "b02", s.Wfp);
                Assert.Contains("filter " + Product + "105", s.Wfp);
                Assert.Contains("filter " + Product + "109", s.Wfp);
                // Firewall: outbound blocked in every profile, the tunnel's programs let out.
                Assert.Contains("Priredor.FailClosed.v2\tPriredor.FailClosed.v2.sing-box", s.Rules);
                Assert.Contains("Priredor.FailClosed.v2\tPriredor.FailClosed.v2.wstunnel", s.Rules);
                // Connect sets the third field of each profile line to 0, and disconnect puts 1
                // back. Lines are sorted because their file order is not relied on.
                Assert.Equal(new[] { "1 1 0 0", "2 1 0 0", "4 1 0 0" }, s.Profiles.Trim().Split('\n').OrderBy(l => l));
                Assert.True(File.Exists(Path.Combine(s.Dir, "Runtime", "firewall-baseline.json")));
                Assert.True(s.Running("sing-box.exe"));
                Assert.True(s.Running("wstunnel.exe"));
                Assert.Equal("probe_carrier", File.ReadAllText(Path.Combine(s.Dir, "phase.txt")).Split(' ')[0]);
                // The engine's TUN adapter is up with the tunnel address.
                Assert.EndsWith(" 172.19.0.1/30", File.ReadAllText(s.Run.State("adapters/priredor")));
            }
        }

        [Fact]
        public void Disconnect_takes_the_protection_down_and_stops_the_engine() {
            using (var s = new Service()) {
                var session = (string)s.Connect()["session_id"];
                var reply = s.Ask("{\"op\":\"disconnect\",\"session_id\":\"" + session + "\"}");
                Assert.Equal("disconnected", reply["state"]);
                Assert.DoesNotContain(Product, s.Wfp);
                Assert.DoesNotContain("Priredor.FailClosed", s.Rules);
                Assert.Equal(new[] { "1 1 1 0", "2 1 1 0", "4 1 1 0" }, s.Profiles.Trim().Split('\n').OrderBy(l => l));
                // Disconnect removes the owner record too.
                Assert.False(File.Exists(Path.Combine(s.Dir, "Runtime", "owner.json")));
                Assert.False(s.Running("sing-box.exe"));
                Assert.False(s.Running("wstunnel.exe"));
            }
        }

        [Fact]
        public void Renew_moves_the_lease_of_the_owned_session() {
            using (var s = new Service()) {
                var connected = s.Connect();
                var reply = s.Ask("{\"op\":\"renew\",\"session_id\":\"" + connected["session_id"] + "\",\"expires_at\":\"" + Service.Lease(280) + "\"}");
                Assert.Equal(true, reply["ok"]);
                Assert.Equal("connecting", reply["state"]);
                // Worked: the lease moves from about 120 s to 280 s ahead, some 160 s. The 100 s
                // bound leaves room for seconds lost between calls.
                Assert.True(DateTime.Parse((string)reply["lease_expires_at"]) > DateTime.Parse((string)connected["lease_expires_at"]).AddSeconds(100));
                // A well-formed 32-character id that is not the owner's is refused.
                var other = s.Ask("{\"op\":\"renew\",\"session_id\":\"" + new string('0', 32) + "\",\"expires_at\":\"" + Service.Lease(280) + "\"}");
                Assert.Equal("session_owner_mismatch", other["error"]);
            }
        }

        [Fact]
        public void Signed_lists_not_signed_by_the_embedded_key_are_refused() {
            using (var s = new Service()) {
                // These are signed by the test's own key, not the one built into the service. So
                // both lists are refused and nothing is saved.
                var v1 = Signed.Pair(Signed.V1);
                var v2 = Signed.Pair(Signed.V2);
                var entries = s.Ask("{\"op\":\"entries\",\"payload\":\"" + v1.Item1 + "\",\"signature\":\"" + v1.Item2 + "\",\"payload2\":\"" + v2.Item1 + "\",\"signature2\":\"" + v2.Item2 + "\"}");
                Assert.Equal("rejected_invalid_entries", entries["error"]);
                var nodes = Signed.Pair(Signed.Nodes);
                Assert.Equal("rejected_invalid_nodes", s.Ask("{\"op\":\"nodes\",\"payload\":\"" + nodes.Item1 + "\",\"signature\":\"" + nodes.Item2 + "\"}")["error"]);
                Assert.False(File.Exists(Path.Combine(s.Dir, "Runtime", "entries.json")));
            }
        }

        [Fact]
        public void Selfcheck_reports_components_services_and_the_filter_engine() {
            using (var s = new Service()) {
                var reply = s.Ask("{\"op\":\"selfcheck\"}");
                var files = (Dictionary<string, object>)reply["files"];
                Assert.Equal("ok", files["sing-box.exe"]);
                // The empty placeholders laid down above read as empty; a file never laid down
                // reads as missing.
                Assert.Equal("empty", files["priredor-client.exe"]);
                Assert.Equal("missing", files["Priredor.exe"]);
                Assert.Equal("running", ((Dictionary<string, object>)reply["services"])["BFE"]);
                Assert.Equal("ok", reply["filter_engine"]);
                Assert.Equal("ok", reply["trial"]);
                Assert.Equal(false, reply["leftover_rules"]);
                Assert.Equal(2, reply["start_type"]);
            }
        }

        [Fact]
        public void Set_timezone_goes_through_tzutil_and_the_zone_comes_back_on_disconnect() {
            using (var s = new Service()) {
                var session = (string)s.Connect()["session_id"];
                Assert.Equal(true, s.Ask("{\"op\":\"set_timezone\",\"session_id\":\"" + session + "\",\"zone\":\"Asia/Tokyo\"}")["ok"]);
                Assert.Equal("Tokyo Standard Time", File.ReadAllText(s.Run.State("timezone")));
                Assert.Equal("invalid_zone", s.Ask("{\"op\":\"set_timezone\",\"session_id\":\"" + session + "\",\"zone\":\"Mars/Olympus\"}")["error"]);
                s.Ask("{\"op\":\"disconnect\",\"session_id\":\"" + session + "\"}");
                Assert.Equal("UTC", File.ReadAllText(s.Run.State("timezone")));
            }
        }

        [Fact]
        public void Update_hold_arms_the_failsafe_task_and_update_release_removes_it() {
            using (var s = new Service()) {
                var session = (string)s.Connect()["session_id"];
                var task = s.Run.State("tasks/Priredor/UpdateFailsafe.xml");
                s.Ask("{\"op\":\"update_hold\",\"session_id\":\"" + session + "\"}");
                // The task file is read as UTF-16.
                Assert.Contains("--update-failsafe", File.ReadAllText(task, Encoding.Unicode));
                Assert.True(File.Exists(Path.Combine(s.Dir, "Runtime", "update.json")));
                s.Ask("{\"op\":\"update_release\",\"session_id\":\"" + session + "\"}");
                Assert.False(File.Exists(task));
                Assert.False(File.Exists(Path.Combine(s.Dir, "Runtime", "update.json")));
            }
        }

        [Fact]
        public void A_session_comes_back_protected_after_a_restart_and_reconnects() {
            using (var s = new Service()) {
                var session = (string)s.Connect()["session_id"];
                // Stopped without a disconnect: the block filter must outlive the service.
                Assert.Equal(0, s.Run.Sc("stop BrinoTra").Code);
                for (int i = 0; i < 100 && s.Running("BrinoTra.exe"); i++) Thread.Sleep(100);
                Assert.Contains("filter " + Product + "105", s.Wfp);
                Assert.Equal(0, s.Run.Sc("start BrinoTra").Code);
                var restored = s.Ask("{\"op\":\"status\"}");
                Assert.Equal("protected_fault", restored["state"]);
                Assert.Equal(true, restored["protection_active"]);
                // The old session id is taken for a reconnect after the restart.
                Assert.Equal("connecting", s.Connect("reconnect", 120, session)["state"]);
            }
        }

        [Fact]
        public void A_lapsed_lease_closes_the_tunnel_and_keeps_the_protection() {
            using (var s = new Service()) {
                s.Connect("connect", 10);   // clamped to 30 s
                // This waits two seconds past the 30 s lease, the margin the service has to notice
                // it.
                Thread.Sleep(32000);
                var reply = s.Ask("{\"op\":\"status\"}");
                Assert.Equal("lease_expired", reply["state"]);
                Assert.Equal(true, reply["protection_active"]);
                Assert.False(s.Running("sing-box.exe"));
            }
        }

        [Fact]
        public void An_engine_that_exits_keeps_the_protection_and_diagnose_tells_why() {
            using (var s = new Service()) {
                // Without this rule set, the engine exits before its TUN adapter appears.
                File.Delete(Path.Combine(s.Dir, "geosite-cn.srs"));
                Assert.Equal("connect_failed_start_tun_not_ready_exited", s.Connect()["error"]);
                Assert.Equal("transport_failed", s.Ask("{\"op\":\"status\"}")["state"]);
                Assert.Contains("filter " + Product + "105", s.Wfp);
                var log = (string)s.Ask("{\"op\":\"diagnose\"}")["log"];
                Assert.Contains("上次虚拟网卡没建起来：tun_not_ready_exited", log);
                Assert.Contains("geosite-cn.srs", log);
            }
        }

        [Fact]
        public void Health_check_finds_the_missing_app_prompts_and_queues_its_report() {
            using (var s = new Service()) {
                Thread.Sleep(17000);   // the first check runs 15 s after the start
                var reply = s.Ask("{\"op\":\"health\"}");
                Assert.Contains(((System.Collections.IList)reply["issues"]).Cast<Dictionary<string, object>>(), i => (string)i["check"] == "app_files");
                // One report is pending, since nobody answers at the report URL.
                Assert.Equal(1, reply["pending_count"]);
                Assert.Contains("\"source\":\"service\"", (string)((System.Collections.IList)reply["pending"])[0]);
                Assert.StartsWith("lanrera: ", File.ReadAllText(s.Run.State("messages")));
            }
        }

        [Fact]
        public void A_cancel_while_protection_goes_up_ends_the_connect_and_restores_the_network() {
            using (var s = new Service()) {
                // Many rules of other programs make Protect slow.
                Directory.CreateDirectory(s.Run.State("firewall"));
                // The rules are written before connect, so Protect meets all of them.
                File.WriteAllLines(s.Run.State("firewall/rules"), Enumerable.Range(0, 400000).Select(i => "Other\tOther." + i));
                var connect = System.Threading.Tasks.Task.Run(() => s.Connect());
                var phase = Path.Combine(s.Dir, "phase.txt");
                // Polls up to 300 × 50 ms = 15 s, so the cancel lands while Protect runs.
                for (int i = 0; i < 300 && !(File.Exists(phase) && File.ReadAllText(phase).StartsWith("protect")); i++) Thread.Sleep(50);
                Assert.Equal("cancelling", s.Ask("{\"op\":\"cancel\"}")["state"]);
                // Result blocks until the connect has ended.
                Assert.Equal("connect_failed_start_cancelled", connect.Result["error"]);
                Assert.DoesNotContain(Product, s.Wfp);
                Assert.DoesNotContain("Priredor.FailClosed", s.Rules);
                Assert.Equal(new[] { "1 1 1 0", "2 1 1 0", "4 1 1 0" }, s.Profiles.Trim().Split('\n').OrderBy(l => l));
            }
        }

        [Fact]
        public void Install_log_and_the_installers_queued_reports_are_read_from_its_ProgramData_folder() {
            using (var run = new WinRun()) {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                run.Env["PRIREDOR_REPORT_URL"] = url + "steps";   // nobody there while it installs: its reports wait in the queue
                Assert.Equal(0, run.Mono("ObviVex.exe", "--quiet --report-id=00112233aabbccdd").Code);
                // The service hands back the installer's log exactly as it is on disk.
                Assert.Equal(File.ReadAllText(Path.Combine(run["ProgramData"], "PriredorInstallerCache", "install-log.txt")), Service.Ask(run, "{\"op\":\"install_log\"}")["log"]);
                using (var server = new HttpListener()) {
                    server.Prefixes.Add(url);
                    server.Start();
                    // Restarted now that the address answers, the service sends the queue with its
                    // first health check, 15 s after its start.
                    run.Sc("stop BrinoTra");
                    run.Sc("start BrinoTra");
                    var bodies = new List<string>();
                    // Service reports may arrive first, so bodies are read until one from the
                    // installer comes. Each wait is capped at 60 s.
                    while (!bodies.Any(b => b.Contains("\"source\":\"installer\""))) {
                        var next = server.GetContextAsync();
                        Assert.True(next.Wait(60000));
                        using (var reader = new StreamReader(next.Result.Request.InputStream)) bodies.Add(reader.ReadToEnd());
                        // Each request is answered so the sender is not left waiting.
                        next.Result.Response.Close();
                    }
                }
            }
        }

        [Fact]
        public void Remove_protection_clears_what_connect_put_up() {
            using (var s = new Service()) {
                s.Connect();
                // Runs as a separate process while the service still holds the session.
                var (code, _) = s.Run.Run("mono", "\"" + s.Exe + "\" --remove-protection");
                Assert.Equal(0, code);
                Assert.DoesNotContain(Product, s.Wfp);
                Assert.DoesNotContain("Priredor.FailClosed", s.Rules);
                Assert.Contains("4 1 1 0", s.Profiles);
                Assert.False(File.Exists(Path.Combine(s.Dir, "Runtime", "firewall-baseline.json")));
            }
        }
    }

    /// <summary>Signed lists made with a key of the test's own (P-256, r||s over SHA-256, as the vendor signs).</summary>
    static class Signed {
        static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("P-256");
        /// <summary>
        /// A fixed scalar, so PublicKey is the same on every run.
        /// </summary>
        static readonly ECPrivateKeyParameters Private = new ECPrivateKeyParameters(new Org.BouncyCastle.Math.BigInteger(1, Enumerable.Repeat((byte)9, 32).ToArray()), new ECDomainParameters(Curve));
        public static string PublicKey {
            get {
                var q = new ECDomainParameters(Curve).G.Multiply(Private.D).Normalize();
                // The public key is the raw X then Y coordinates, base64, with no leading format
                // byte.
                return Convert.ToBase64String(q.AffineXCoord.GetEncoded().Concat(q.AffineYCoord.GetEncoded()).ToArray());
            }
        }
        /// <summary>
        /// Valid from a day ago to 30 days on, measured from the current clock.
        /// </summary>
        static string Window => "\"issued\":\"" + DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\",\"expires\":\"" + DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\"";
        public static string V1 => "{\"v\":3," + Window + ",\"entries\":[{\"host\":\"198.51.100.7\",\"via\":\"198.51.100.8\"}],\"api\":[\"198.51.100.9\"]}";
        public static string V2 => "{\"v\":3," + Window + ",\"relays\":[{\"host\":\"198.51.100.7\",\"name\":\"tokyo\",\"via\":[{\"ip\":\"198.51.100.8\",\"name\":\"osaka\"},{\"ip\":\"198.51.100.10\",\"name\":\"kobe\"}]}],\"api\":[\"198.51.100.9\"]}";
        public static string Nodes => "{\"v\":1," + Window + ",\"nodes\":[{\"id\":\"jp-1\",\"name\":\"datacenter\",\"host\":\"198.51.100.20\",\"port\":443,\"udp_port\":0,\"carrier_path\":\"carrier\",\"dns\":\"10.9.0.1\",\"prefix\":\"10.9.\",\"tls_name\":\"jp1.nodes.example\",\"country\":\"JP\"}]}";

        /// <summary>(payload, signature), both base64.</summary>
        public static Tuple<string, string> Pair(string document) {
            var body = Encoding.UTF8.GetBytes(document);
            var signer = new ECDsaSigner();
            signer.Init(true, new ParametersWithRandom(Private, new SecureRandom()));
            var rs = signer.GenerateSignature(DigestUtilities.CalculateDigest("SHA-256", body));
            // Each of r and s is left-padded with zeros to 32 bytes big-endian. A 31-byte r gets
            // one leading zero, giving 64 bytes in all.
            var sig = rs.SelectMany(n => n.ToByteArrayUnsigned().Reverse().Concat(new byte[32]).Take(32).Reverse()).ToArray();
            return Tuple.Create(Convert.ToBase64String(body), Convert.ToBase64String(sig));
        }
    }
}
