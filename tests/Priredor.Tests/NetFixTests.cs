using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Priredor.Tests {
    /// <summary>Answers on port 443 of a loopback address of its own, the host that
    /// PRIREDOR_DIRECT_HOSTS points the online check at.</summary>
    public sealed class DirectHost : IDisposable {
        /// <summary>
        /// Next(1, 255) gives 1 to 254 and Next(2, 255) gives 2 to 254, for example 127.0.17.40.
        /// Any 127.x address is loopback, so port 443 is bound there rather than on 127.0.0.1.
        /// </summary>
        public readonly string Address = "127.0." + new Random().Next(1, 255) + "." + new Random().Next(2, 255);
        readonly TcpListener listener;
        public DirectHost() { listener = new TcpListener(IPAddress.Parse(Address), 443); listener.Start(); Accept(); }
        /// <summary>
        /// Accepting each connection and closing it at once is all a connect check needs. The
        /// ObjectDisposedException raised once Dispose stops the listener ends the loop.
        /// </summary>
        async void Accept() { try { while (true) (await listener.AcceptTcpClientAsync()).Close(); } catch (ObjectDisposedException) { } }
        public void Dispose() => listener.Stop();
    }

    /// <summary>
    /// One DirectHost is shared by every test in this class.
    /// </summary>
    public class NetFixTests : IClassFixture<DirectHost> {
        readonly DirectHost direct;
        public NetFixTests(DirectHost direct) { this.direct = direct; }
        /// <summary>
        /// Prefix lacks the last three hex digits of a GUID, so Prefix + "b01" is a whole one.
        /// Foreign differs in its first group and must outlive the fix.
        /// </summary>
        const string Prefix = "6c1f4a52-9d2e-4b1e-9a77-1f3e5a0c2";
        const string Foreign = "filter aaaaaaaa-9d2e-4b1e-9a77-1f3e5a0c2100\n";

        WinRun Planted(out string root, string image = "\\\"{root}/BrinoTra.exe\\\"") {
            var run = new WinRun();
            run.Env["PRIREDOR_DIRECT_HOSTS"] = direct.Address;
            root = Path.Combine(run["ProgramFiles"], "Priredor");
            Directory.CreateDirectory(Path.Combine(root, "Runtime"));
            File.WriteAllText(Path.Combine(root, "Runtime", "owner.json"), "{\"session_id\":\"s1\"}");
            Assert.Equal(0, run.Sc("create BrinoTra binPath= \"" + image.Replace("{root}", root) + "\" start= auto").Code);
            File.WriteAllText(run.State("wfp"), "provider " + Prefix + "b01\nsublayer " + Prefix + "b02\nfilter " + Prefix + "100\nfilter " + Prefix + "3ff\n" + Foreign);
            Directory.CreateDirectory(run.State("firewall"));
            // Each line holds a group, a tab and a rule name. Both Priredor.FailClosed groups go
            // and Core Networking stays.
            File.WriteAllText(run.State("firewall/rules"), "Priredor.FailClosed.v1\tPriredor.FailClosed.v1.out\nPriredor.FailClosed.v2\tPriredor.FailClosed.v2.dns\nCore Networking\tCore Networking - DNS\n");
            return run;
        }

        static string Log(WinRun run) => File.ReadAllText(Path.Combine(run["HOME"], "Desktop", "Priredor network fix log.txt"));

        [Fact]
        public void Quiet_fix_clears_planted_leftovers_and_exits_0() {
            using (var run = Planted(out var root)) {
                // After the fix, this baseline's four values show in the profiles file as "4 1 1
                // 1", with true written as 1.
                File.WriteAllText(Path.Combine(root, "Runtime", "firewall-baseline.json"), "[{\"profile\":4,\"enabled\":true,\"outbound\":1,\"inbound\":1}]");
                // BFE was disabled and stopped: the fix enables and starts it before it clears WFP.
                Assert.Equal(0, run.Sc("stop BFE").Code);
                Assert.Equal(0, run.Sc("config BFE start= disabled").Code);

                var (code, _) = run.Mono("NetFix.exe", "--quiet");

                var log = Log(run);
                Assert.Equal(0, code);
                Assert.Contains("BFE was disabled; set to automatic", log);
                Assert.Contains("installed: " + root, log);
                Assert.Contains("protection cleared directly", log);
                Assert.Contains("left: wfp 0 rules 0", log);
                Assert.Contains("online: True", log);
                Assert.Equal(Foreign, File.ReadAllText(run.State("wfp")));
                Assert.Equal("Core Networking\tCore Networking - DNS\n", File.ReadAllText(run.State("firewall/rules")));
                Assert.Contains("4 1 1 1", File.ReadAllText(run.State("firewall/profiles")));
                Assert.False(File.Exists(Path.Combine(root, "Runtime", "owner.json")));
                Assert.Contains("STOPPED", run.Sc("query BrinoTra").Output);
            }
        }

        [Theory]
        [InlineData("  \\\"{root}/BrinoTra.exe\\\"  ", true)]
        [InlineData("BrinoTra.exe", false)]
        [InlineData("{root}/Other.exe", false)]
        public void Installed_root_comes_only_from_a_rooted_BrinoTra_image_path(string image, bool found) {
            using (var run = Planted(out var planted, image)) {
                // Without a usable ImagePath the %ProgramFiles%\Priredor guess (relative on Mono) is not there either.
                run.Mono("NetFix.exe", "--quiet");
                Assert.Contains("installed: " + (found ? planted : "none"), Log(run));
                // owner.json is removed only when the install root was found, so its absence
                // tracks found.
                Assert.Equal(found, !File.Exists(Path.Combine(planted, "Runtime", "owner.json")));
            }
        }

        [Fact]
        public void Session_marker_that_is_a_link_is_left_in_place() {
            using (var run = Planted(out var root)) {
                var marker = Path.Combine(root, "Runtime", "owner.json");
                var target = Path.Combine(run.Dir, "elsewhere.json");
                File.WriteAllText(target, "keep");
                File.Delete(marker);
                Assert.Equal(0, run.Run("ln", "-s \"" + target + "\" \"" + marker + "\"").Code);

                run.Mono("NetFix.exe", "--quiet");

                // Neither the link nor the file it points to may be removed.
                Assert.True(File.Exists(marker));
                Assert.Equal("keep", File.ReadAllText(target));
                Assert.DoesNotContain("session marker removed", Log(run));
            }
        }

        [Fact]
        public void Leftovers_that_cannot_be_cleared_exit_1() {
            using (var run = Planted(out _)) {
                // The filter engine runs in BFE; a BFE that cannot start leaves the filters in place.
                Assert.Equal(0, run.Sc("stop BFE").Code);
                Assert.Equal(0, run.Sc("config BFE binPath= C:/Windows/gone/bfe.exe").Code);

                var (code, _) = run.Mono("NetFix.exe", "--quiet");

                Assert.Equal(1, code);
                Assert.Contains("BFE not started", Log(run));
                Assert.Contains("left: wfp -1 rules 0", Log(run));
                // With BFE down, the planted filters stay in the WFP state.
                Assert.Contains("filter " + Prefix + "100", File.ReadAllText(run.State("wfp")));
            }
        }

        [Fact]
        public void Quiet_fix_ends_the_engine_and_carrier_a_crashed_service_left() {
            using (var s = new Service()) {
                Assert.Equal("carrier", s.Connect()["transport"]);
                // The service crashes: its process ends, the engine and carrier it started run on.
                Assert.Equal(0, s.Run.Run("kill", "-9 " + File.ReadAllText(s.Run.State("services/brinotra.status")).Split(' ')[1]).Code);
                Assert.True(s.Running("sing-box.exe") && s.Running("wstunnel.exe"));

                s.Run.Mono("NetFix.exe", "--quiet");

                Assert.Contains("ended sing-box.exe", Log(s.Run));
                Assert.Contains("ended wstunnel.exe", Log(s.Run));
                Assert.False(s.Running("sing-box.exe") || s.Running("wstunnel.exe"));
            }
        }

        [Fact]
        public void Not_administrator_exits_5_before_any_change() {
            using (var run = Planted(out var root)) {
                // Run as nobody, the fix must exit with 5, and owner.json still being there shows
                // nothing was touched.
                var (code, _) = run.Run("runuser", "-u nobody -- mono \"" + Path.Combine(AppContext.BaseDirectory, "NetFix.exe") + "\" --quiet");
                Assert.Equal(5, code);
                Assert.True(File.Exists(Path.Combine(root, "Runtime", "owner.json")));
            }
        }
    }
}
