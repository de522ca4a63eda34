using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;
using static Priredor.Tests.Members;

namespace Priredor.Tests {
    /// <summary>The service, the API server stand-in and the core program for one client, which
    /// is joined as the MainWindow constructor joins it. The service's lines are on RFC 5737
    /// documentation addresses (198.51.100.n), each listed with that address as its exit, so the
    /// engine stand-in's trace, the core's verify_exit and the client's exit check agree. Nothing
    /// dials them: the stand-ins implement no WireGuard, and wstunnel only forwards datagrams it
    /// receives (Connected() checks that no socket goes to a line). The core program is started
    /// through a script that gives it this run's API server and exit probe.</summary>
    sealed class LineRig : IDisposable {
        public readonly string[] Exits;
        public readonly Service Service;
        readonly WinRun data = new WinRun();
        readonly Process server;
        readonly string pipe = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + ServiceBridge.PipeName), linesBefore = Environment.GetEnvironmentVariable("PRIREDOR_LINES"),
            appDataBefore = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        public Connection Link;
        public string Email;
        readonly int port;

        public LineRig() {
            int n = new Random().Next(2, 120);
            Exits = new[] { "198.51.100." + n, "198.51.100." + (n + 1), "198.51.100." + (n + 2) };
            Service = new Service(string.Join(",", Exits.Select(e => e + ":443")));
            // The client's own check of the endpoint reads the same setting.
            Environment.SetEnvironmentVariable("PRIREDOR_LINES", Service.Line);
            // The window's own files (ui.json, routing prefs) in this run's folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(data.Dir, "appdata"));
            string api = Path.Combine(data.Dir, "api");
            Directory.CreateDirectory(api);
            Func<string, string, string, string, string> line = (id, kind, requires, exit) => "{\"id\":\"" + id + "\",\"name\":\"" + id + "\",\"kind\":\"" + kind + "\",\"region\":\"" + (kind == "datacenter" ? "us" : "jp") + "\",\"requires\":\"" + requires
                + "\",\"endpoint\":\"" + (exit == Exits[1] ? Exits[1] : Exits[0]) + ":443\",\"expected_exit_ipv4\":\"" + exit + "\",\"server_public_key\":\"" + Service.Key + "\",\"prefix\":\"10.8.0.\",\"dns\":\"10.8.0.1\"}";
            File.WriteAllText(Path.Combine(api, "lines.json"), "[" + line("residential", "shared", "vip", Exits[0]) + "," + line("sh-b", "shared", "vip", Exits[1]) + ","
                + line("sh-unlisted", "shared", "vip", "") + "," + line("dedicated", "dedicated", "svip", Exits[0]) + "," + line("datacenter", "datacenter", "free", Exits[1]) + "]");
            // The dedicated IPs an SVIP is given, lines of the service too.
            File.WriteAllText(Path.Combine(api, "ips.json"), "[" + string.Join(",", Exits.Skip(1).Select(e => "{\"address\":\"" + e + "\",\"country\":\"jp\",\"name\":\"日本\"}")) + "]");
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(WinRun.Repo, "stubs", "server", "bin", "priredor-server.exe") + "\" " + port + " \"" + api + "\"") {
                UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
            string core = Path.Combine(data.Dir, "priredor-client");
            File.WriteAllText(core, "#!/bin/sh\nexport PRIREDOR_API_BASE=http://127.0.0.1:" + port + " PRIREDOR_PROBE_URL=" + Service.Run["PRIREDOR_PROBE_URL"]
                + "\nexec mono \"" + Path.Combine(WinRun.Repo, "stubs", "core", "bin", "priredor-client.exe") + "\" \"$@\"\n");
            Assert.Equal(0, data.Run("chmod", "+x \"" + core + "\"").Code);
            Assert.Equal(0, Service.Run.Run("ln", "-sf \"" + Path.Combine(Service.Run["TMPDIR"], "CoreFxPipe_" + ServiceBridge.PipeName) + "\" \"" + pipe + "\"").Code);
            Link = Client();
        }

        /// <summary>The client as a start of Priredor.exe makes it, on this run's saved sign-in.</summary>
        public Connection Client() =>
            new Connection(new SecureState(Path.Combine(data.Dir, "state.dpapi"), false), new GoBridge(Path.Combine(data.Dir, "priredor-client")), new ServiceBridge(), RoutingPrefs.Load());

        /// <summary>The window as Priredor.exe builds it (never shown), joined to this rig's Connection.</summary>
        public MainWindow Window() {
            // No message loop runs here: the handlers' awaits go on without the WinForms context.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            var window = new MainWindow();
            Set(window, "link", Link);
            return window;
        }

        /// <summary>One of the window's handlers, run to its end.</summary>
        public static async Task Run(MainWindow window, string handler, params object[] args) => await (Task)Call(window, handler, args);

        public async Task<Connection> Registered() {
            Email = "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com";
            Assert.True(await Link.Authenticate("register", Email, "correct horse", null), Link.Detail);
            return Link;
        }

        /// <summary>Registered, connected by the key on the line and checked (Connected).</summary>
        public async Task<Connection> ConnectedOn(string line) {
            await Registered();
            Link.Prefs.Line = line;
            await Link.Connect();
            Connected(Exits[line == "sh-b" ? 1 : 0]);
            return Link;
        }

        /// <summary>The providers' side, through the server stand-in's /stub routes.</summary>
        public Dictionary<string, object> Stub(string route) {
            using (var web = new WebClient()) return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(web.DownloadString("http://127.0.0.1:" + port + "/stub/" + route));
        }

        public Dictionary<string, object> Status => Service.Ask("{\"op\":\"status\"}");
        public string State => (string)Status["state"];

        /// <summary>Connected, on the exit the line lists, and no socket of this machine goes to a line.</summary>
        public void Connected(string exit) {
            Assert.True(Link.Phase == UIPhase.Connected, Link.LastError + " " + Link.Detail);
            Assert.Equal(exit, Link.ConnectedExit);
            Assert.NotNull(Link.ConnectedAt);
            string sockets = data.Run("ss", "-tanu").Output;
            foreach (string line in Exits) Assert.DoesNotContain(line + ":", sockets);
        }

        public void Dispose() {
            // The service stops the engine (and waits for it) before the next test's takes its ports.
            try { if (Link.Session != null) Link.Disconnect().Wait(20000); } catch { }
            // So does the device's sign-off that a disconnect sends on its own: a call still running at the test run's end crashes the test host.
            try { ((Task)Get(Link, "pendingDisconnect"))?.Wait(20000); } catch { }
            Environment.SetEnvironmentVariable("PRIREDOR_LINES", linesBefore);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", appDataBefore);
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = true;
            File.Delete(pipe);
            try { server.Kill(); } catch { }
            Service.Dispose();
            data.Dispose();
        }
    }

    // Lines, connect and disconnect through Connection as MainWindow joins it (LineRig).
    [Collection("BrinoTra service")]
    public class LineJobTests {
        [Fact]
        public async Task J8_connect_verifies_the_exit_shows_it_and_the_key_disconnects() {
            using (var rig = new LineRig()) {
                var link = await rig.Registered();
                // The key's gate lets a trial account onto its plan's line.
                Assert.Null(TierView.ConnectGate(link.Account, "residential", false, true));
                await rig.ConnectedOn("residential");
                Assert.True(link.ExitVerified);
                Assert.Equal("connecting", rig.State);
                // The key again: disconnected, the network back.
                await link.Connect();
                Assert.Null(link.Session);
                Assert.Null(link.ConnectedAt);
                Assert.Equal("disconnected", rig.State);
                Assert.Equal(false, rig.Status["protection_active"]);
            }
        }

        [Fact]
        public async Task J8_a_failed_connect_names_its_code_and_step() {
            using (var rig = new LineRig()) {
                var link = await rig.Registered();
                // A trial account on an SVIP line: the server refuses the grant, nothing connects.
                link.Prefs.Line = "dedicated";
                await link.Connect();
                Assert.Equal("plan_required", link.LastError);
                Assert.Null(link.Session);
                // A line listed without its exit: granted and connected by the service, then the
                // exit check refuses it, the tunnel is taken down and the Bad card names step and code.
                link.Prefs.Line = "sh-unlisted";
                await link.Connect();
                Assert.Equal("VerificationError unexpected_exit", link.LastError);
                Assert.Equal(2, link.FailedStep);
                Assert.Null(link.Session);
                Assert.Equal("disconnected", rig.State);
            }
        }

        [Fact]
        public async Task J9_cancel_while_the_service_connects_restores_the_network() {
            using (var rig = new LineRig()) {
                var link = await rig.Registered();
                link.Prefs.Line = "residential";
                Task connecting = link.Connect();
                // The cancel key as the status card's handler (CancelConnectClick) presses it,
                // once the service is starting the tunnel.
                for (int i = 0; i < 1500 && link.ConnectStep != 1 && !connecting.IsCompleted; i++) await Task.Delay(10);
                Assert.True(link.ConnectStep == 1, link.LastError + " " + link.Detail);
                Assert.False(link.StopConnectRetry());
                await link.Cancel();
                await connecting;
                Assert.Equal("cancelled", link.LastError);
                Assert.Null(link.Session);
                Assert.Equal("disconnected", rig.State);
            }
        }

        [Fact]
        public async Task J37_quit_takes_the_connection_down() {
            using (var rig = new LineRig()) {
                var link = await rig.ConnectedOn("residential");
                // The window's close path (FormClosing_ once QuitFromMenu set exiting) with a session up.
                Assert.True(await link.Disconnect());
                Assert.Null(link.Session);
                Assert.Equal("disconnected", rig.State);
            }
        }

        [Fact]
        public async Task J11_switching_line_while_connected_moves_to_its_exit_and_J13_the_mode_is_locked() {
            using (var rig = new LineRig()) {
                var link = await rig.ConnectedOn("residential");
                Assert.NotNull(LineGate.ScopeRefusal(link.Busy, link.Connecting, link.Session != null));
                // The window's SwitchLine asks LineGate first: a trial account's SVIP line is refused.
                Func<string, string> refusal = id => LineGate.SwitchRefusal(link.Session != null, link.Busy, link.Connecting, link.Reconnecting,
                    link.Phase == UIPhase.Connected, false, link.Lines.FirstOrDefault(l => l.Id == id), link.Prefs.Line);
                Assert.NotNull(refusal("dedicated"));
                Assert.Null(refusal("sh-b"));
                Assert.True(await link.SwitchLine("sh-b"));
                Assert.Equal("sh-b", link.Prefs.Line);
                rig.Connected(rig.Exits[1]);
                Assert.Equal("connecting", rig.State);
            }
        }

        [Fact]
        public async Task J35_the_heartbeat_renews_the_lease_and_a_network_change_reconnects_on_the_line() {
            using (var rig = new LineRig()) {
                var link = await rig.ConnectedOn("residential");
                await Task.Delay(1100);
                double before = RenewalPolicy.LeaseRemaining(rig.Status, DateTime.UtcNow);
                // Renewed through the server and the service: back to the heartbeat's own schedule.
                Assert.False(await link.RenewalJob());
                Assert.Equal(0, link.RenewFailures);
                Assert.True(RenewalPolicy.LeaseRemaining(rig.Status, DateTime.UtcNow) > before);
                // After a network change or a wake the window's recovery reconnects the session.
                Assert.True(await link.Reconnect());
                rig.Connected(rig.Exits[0]);
            }
        }

        [Fact]
        public async Task J34_an_autostart_verifies_and_keeps_the_session_the_service_still_runs() {
            using (var rig = new LineRig()) {
                await rig.ConnectedOn("residential");
                // The client starts again (--autostart) while the service holds the session:
                // AutoStartup's first step verifies its exit and keeps it.
                var again = rig.Client();
                var s = await again.Status();
                Assert.NotNull(again.Session);
                Assert.False(again.IsConnected(s));
                await again.LoadNodes(false);
                // The server signs no entries or node list: nothing is shown for them.
                Assert.True(string.IsNullOrEmpty(again.LastError), again.LastError);
                await again.VerifyExit(await again.Api(new { action = "config", token = again.State.Token }, false));
                Assert.True(again.IsConnected(await again.Status()));
                Assert.Equal(rig.Exits[0], again.ConnectedExit);
            }
        }

        [Fact]
        public async Task J8_after_the_exit_check_the_clients_own_IPv6_probe_notes_a_leak() {
            string v6 = "";   // what the IPv6 probe answers at PRIREDOR_TRACE_BASE
            using (var rig = new LineRig())
            using (var trace = new HttpListener()) {
                var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
                string at = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/"; free.Stop();
                trace.Prefixes.Add(at);
                trace.Start();
                // Mono's listener still says IsListening once disposed: the loop ends when GetContext finds it disposed.
                _ = Task.Run(() => { while (trace.IsListening) try { var c = trace.GetContext(); var b = System.Text.Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath == "/api6.ipify.org/" ? v6 : ""); c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close(); } catch (ObjectDisposedException) { return; } catch { } });
                Environment.SetEnvironmentVariable("PRIREDOR_TRACE_BASE", at);
                try {
                    var link = await rig.ConnectedOn("residential");
                    Func<Task> checkedOnce = async () => { for (int i = 0; i < 300 && (int)Get(link, "ipv6Checking") == 1; i++) await Task.Delay(100); };
                    await checkedOnce();
                    Assert.NotEqual(Connection.IPv6LeakNote, link.Detail);
                    // An exit check again (as an autostart's), the probe now answering an IPv6 address.
                    v6 = "2001:db8::7";
                    await link.VerifyExit(await link.Api(new { action = "config", token = link.State.Token }, false));
                    await checkedOnce();
                    Assert.Equal(Connection.IPv6LeakNote, link.Detail);
                } finally { Environment.SetEnvironmentVariable("PRIREDOR_TRACE_BASE", null); }
            }
        }

        [Fact]
        public async Task J25_the_dedicated_line_and_an_extra_IP_s_line_leave_by_the_account_s_own_addresses() {
            using (var rig = new LineRig()) {
                var link = await rig.Registered();
                // SVIP by a card (ShowRedeemCard), then an extra IP in Japan bought and paid (ShowExtras).
                await link.Api(new { action = "redeem_card", token = link.State.Token, card = (string)rig.Stub("card?plan=dedicated&days=30")["code"] }, false);
                await link.Refresh(false);
                var order = (Dictionary<string, object>)(await link.Api(new { action = "create_order", token = link.State.Token, plan = "extra-jp" }, false))["order"];
                rig.Stub("pay/" + order["id"]);
                await link.LoadLines(true);
                Assert.Equal(rig.Exits[1], link.Lines.Single(l => l.Id == "dedicated").Exit);
                Assert.Equal(rig.Exits[2], link.Lines.Single(l => l.Id == "ded-2").Exit);
                link.Prefs.Line = "dedicated";
                await link.Connect();
                rig.Connected(rig.Exits[1]);
                Assert.True(await link.SwitchLine("ded-2"));
                rig.Connected(rig.Exits[2]);
            }
        }

        [Fact]
        public async Task J18_repair_restarts_a_silent_service_then_clears_the_session_and_protection() {
            using (var rig = new LineRig()) {
                var link = await rig.ConnectedOn("residential");
                // The service stops answering: RepairGateway's first try fails ...
                Assert.Equal(0, rig.Service.Run.Sc("stop BrinoTra").Code);
                Assert.False(await link.Repair());
                // ... so it runs Priredor.exe --restart-service elevated, then repairs again.
                Assert.Equal(0, rig.Service.Run.Mono("Priredor.exe", "--restart-service").Code);
                Assert.True(await link.Repair());
                Assert.Null(link.Session);
                Assert.Equal("disconnected", rig.State);
                Assert.Equal(false, rig.Status["protection_active"]);
            }
        }

        [Fact]
        public async Task J36_once_the_trial_ended_only_the_free_line_connects_and_the_window_tells_of_it_once() {
            using (var rig = new LineRig()) {
                var link = await rig.Registered();
                rig.Stub("expire?email=" + rig.Email);
                await link.Refresh(true);
                FreeTier free = AccountPolicy.Free(link.Account);
                Assert.Equal("datacenter", free.Line);
                // The paid line is refused by the key's gate, and by the server (its renew path).
                Assert.Equal("plan_required", TierView.ConnectGate(link.Account, "residential", false, true));
                link.Prefs.Line = "residential";
                await link.Connect();
                Assert.Equal("subscription_expired", link.LastError);
                // The free line: the key asks first (MoveToFreeLine), with the free tier's allowance, then connects on it.
                Assert.Equal("ask", TierView.ConnectGate(link.Account, free.Line, false, true));
                link.Prefs.Line = free.Line;
                using (var window = rig.Window()) {
                    string asked = null;
                    window.PreviewDialog = d => asked = ((Dialog)d).Body.Controls[0].Text;
                    await LineRig.Run(window, "ConnectOrDisconnectAsync", true);
                    Assert.StartsWith("流量用完了，可以先用免费的「" + free.LineName + "」", asked);
                }
                link.FreeTierCheckPassed();
                await link.Connect();
                rig.Connected(rig.Exits[1]);
                // On the free line the window tells of the ended trial once (TrialEndedAnswer stands for the dialog).
                using (var window = rig.Window()) {
                    var told = new List<string>();
                    window.TrialEndedAnswer = text => { told.Add(text); return false; };
                    await LineRig.Run(window, "OfferAfterTrialOnce");
                    await LineRig.Run(window, "OfferAfterTrialOnce");
                    Assert.Equal(new[] { TierView.TrialEndedText(free, true) }, told);
                    Assert.True(LaunchPrefs.Load().TrialEndedSeen(link.State.CustomerID));
                }
            }
        }

        [Fact]
        public void J10_the_status_card_offers_the_next_actions_its_state_calls_for() {
            Func<UIPhase, bool, string, NextAction[]> actions = (phase, expired, failure) =>
                AccountLook.Status(phase, expired, false, null, "日本共享住宅", "智能分流", "", failure: failure).Actions;
            Assert.Empty(actions(UIPhase.Connected, false, ""));
            Assert.Empty(actions(UIPhase.Connecting, false, ""));
            // A running session keeps its way out, even once the plan expired.
            Assert.Equal(new[] { NextAction.Disconnect, NextAction.Report }, actions(UIPhase.Fault, true, ""));
            Assert.Equal(new[] { NextAction.Renew, NextAction.Report }, actions(UIPhase.Idle, true, ""));
            Assert.Equal(new[] { NextAction.Retry, NextAction.Report }, actions(UIPhase.Idle, false, "line_full"));
            Assert.Empty(actions(UIPhase.Idle, false, ""));
        }

        [Fact]
        public async Task J10_the_card_s_switch_action_reconnects_while_connected() {
            using (var rig = new LineRig()) {
                var link = await rig.ConnectedOn("residential");
                DateTime? before = link.ConnectedAt;
                using (var window = rig.Window()) {
                    // The card says connected, with its running time.
                    window.Render();
                    var card = (StatusCard)Get(window, "status");
                    Assert.Equal("已连接", card.Big);
                    Assert.StartsWith("已连接 · ", card.Pill);
                    // RunNextAction(NextAction.SwitchLine): disconnect, then a new connect on the line.
                    await LineRig.Run(window, "SwitchToRoomiest");
                    for (int i = 0; i < 600 && link.Phase != UIPhase.Connected; i++) await Task.Delay(50);
                    rig.Connected(rig.Exits[0]);
                    Assert.True(link.ConnectedAt > before);
                }
            }
        }

        [Fact]
        public async Task J11_back_from_the_lines_page_the_connect_page_stands_its_cards_one_below_the_other() {
            using (var rig = new LineRig()) {
                await rig.ConnectedOn("residential");
                using (var window = rig.Window()) {
                    // 更换, then 返回.
                    window.PreviewLines(true);
                    window.PreviewLines(false);
                    var cards = new[] { "status", "exitCard", "lineCard", "scopeCard" }.Select(c => (System.Windows.Forms.Control)Get(window, c)).ToList();
                    Assert.True(cards[1].Height > 0);
                    for (int i = 1; i < cards.Count; i++) Assert.True(cards[i].Top >= cards[i - 1].Bottom, "card " + i + " overlaps the card above");
                }
            }
        }

        [Fact]
        public async Task J12_the_country_filter_regroups_the_lines_and_is_kept_in_ui_json() {
            using (var rig = new LineRig()) {
                var link = await rig.Registered();
                link.Prefs.Line = "residential";
                await link.LoadLines(true);
                using (var window = rig.Window()) {
                    window.Render();
                    Assert.Equal("jp", Get(window, "shownCountry"));
                    Assert.Contains("residential", (List<string>)Get(window, "pageRows"));
                    Call(window, "ShowCountry", "us");
                    Assert.Equal("us", Get(window, "shownCountry"));
                    var rows = (List<string>)Get(window, "pageRows");
                    Assert.Contains("datacenter", rows);
                    Assert.DoesNotContain("residential", rows);
                    Assert.Equal(new[] { "us" }, LaunchPrefs.Load().RecentCountries);
                }
            }
        }

        [Fact]
        public async Task J34_an_autostart_connects_on_its_own_and_after_a_restart_reconnects_the_left_session() {
            using (var rig = new LineRig()) {
                var link = await rig.Registered();
                link.Prefs.Line = "residential";
                link.Prefs.Save();
                using (var window = rig.Window()) {
                    window.AutoStarted = true;
                    await LineRig.Run(window, "AutoStartup");
                    rig.Connected(rig.Exits[0]);
                }
                // The computer restarts with the session up: the service holds it, with no tunnel.
                Assert.Equal(0, rig.Service.Run.Sc("stop BrinoTra").Code);
                Assert.Equal(0, rig.Service.Run.Sc("start BrinoTra").Code);
                string held = null;
                for (int i = 0; i < 100 && held == null; i++) try { held = rig.State; } catch { await Task.Delay(100); }
                Assert.Equal("protected_fault", held);
                rig.Link = rig.Client();
                using (var window = rig.Window()) {
                    window.AutoStarted = true;
                    await LineRig.Run(window, "AutoStartup");
                    rig.Connected(rig.Exits[0]);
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
