using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Priredor.Tests {
    // Lines, connect and disconnect through Connection as MainWindow joins it: the API server
    // stand-in's line catalogue names the service's built-in line (its PRIREDOR_LINES, prefix and
    // dns), so the service approves the grant and connects. The core program is started through a
    // script that gives it this test's API server, as the process-wide setting belongs to the
    // "API server stand-in" collection.
    [Collection("BrinoTra service")]
    public class LineJobTests {
        [Fact]
        public async Task J8_connect_is_granted_per_plan_checks_the_exit_and_the_key_disconnects() {
            using (var service = new Service())
            using (var data = new WinRun()) {
                string api = Path.Combine(data.Dir, "api");
                Directory.CreateDirectory(api);
                File.WriteAllText(Path.Combine(api, "lines.json"), "[{\"id\":\"residential\",\"name\":\"日本共享住宅\",\"kind\":\"shared\",\"requires\":\"vip\",\"endpoint\":\"" + service.Line
                    + "\",\"server_public_key\":\"" + Service.Key + "\",\"prefix\":\"10.8.0.\",\"dns\":\"10.8.0.1\"},"
                    + "{\"id\":\"dedicated\",\"name\":\"日本独享\",\"kind\":\"dedicated\",\"requires\":\"svip\",\"endpoint\":\"" + service.Line + "\"}]");
                var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                var server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(WinRun.Repo, "stubs", "server", "bin", "priredor-server.exe") + "\" " + port + " \"" + api + "\"") {
                    UseShellExecute = false, RedirectStandardOutput = true });
                server.StandardOutput.ReadLine();
                string pipe = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + ServiceBridge.PipeName);
                string core = Path.Combine(data.Dir, "priredor-client");
                File.WriteAllText(core, "#!/bin/sh\nexport PRIREDOR_API_BASE=http://127.0.0.1:" + port + "\nexec mono \"" + Path.Combine(WinRun.Repo, "stubs", "core", "bin", "priredor-client.exe") + "\" \"$@\"\n");
                Assert.Equal(0, data.Run("chmod", "+x \"" + core + "\"").Code);
                try {
                    Assert.Equal(0, service.Run.Run("ln", "-sf \"" + Path.Combine(service.Run["TMPDIR"], "CoreFxPipe_" + ServiceBridge.PipeName) + "\" \"" + pipe + "\"").Code);
                    var link = new Connection(new SecureState(Path.Combine(data.Dir, "state.dpapi"), false),
                        new GoBridge(core), new ServiceBridge(), RoutingPrefs.Load());
                    Assert.True(await link.Authenticate("register", "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com", "correct horse", null), link.Detail);
                    // A trial account on an SVIP line: the server refuses the grant, nothing connects.
                    link.Prefs.Line = "dedicated";
                    await link.Connect();
                    Assert.Equal("plan_required", link.LastError);
                    Assert.Null(link.Session);
                    // The shared line: granted, approved by the service and connected, then the exit
                    // check refuses it (a line on this machine has no public exit to verify), the tunnel
                    // is taken down and the Bad card names the step and code.
                    link.Prefs.Line = "residential";
                    await link.Connect();
                    Assert.Equal("VerificationError unexpected_exit", link.LastError);
                    Assert.Equal(2, link.FailedStep);
                    Assert.Null(link.Session);
                    Assert.Equal("disconnected", service.Ask("{\"op\":\"status\"}")["state"]);
                    // A session the service holds: the big key disconnects it and the network is back.
                    Assert.NotNull(service.Connect()["session_id"]);
                    await link.Connect();
                    Assert.Null(link.Session);
                    Assert.Equal(false, service.Ask("{\"op\":\"status\"}")["protection_active"]);
                } finally {
                    File.Delete(pipe);
                    try { server.Kill(); } catch { }
                }
            }
        }

        [Fact]
        public void Line_list_drops_unknown_repeated_and_privately_exiting_lines_and_the_pick_never_swaps_a_line() {
            Func<string, string, Dictionary<string, object>> line = (id, exit) => new Dictionary<string, object> { { "id", id }, { "name", "线路" }, { "expected_exit_ipv4", exit } };
            var lines = ServerLines.Parse(new Dictionary<string, object> { { "lines", new List<object> {
                line("residential", "203.0.113.20"), line("residential", ""), line("no such line", ""), line("dedicated", "127.0.0.1"), line("sh-2", "") } } });
            Assert.Equal(new[] { "residential", "sh-2" }, lines.Select(l => l.Id));
            Assert.Equal(LinePick.Connect, ServerLines.Pick("sh-2", lines, true));
            Assert.Equal(LinePick.Gone, ServerLines.Pick("dedicated", lines, true));
            Assert.Equal(LinePick.Unlisted, ServerLines.Pick("dedicated", lines, false));
        }
    }
}
