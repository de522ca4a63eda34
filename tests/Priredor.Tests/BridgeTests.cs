using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Xunit;

namespace Priredor.Tests {
    /// <summary>The API server stand-in on a free port with its data in a WinRun of its own, and
    /// the core stand-in pointed at it, as the client starts it.</summary>
    public sealed class ApiStandIn : IDisposable {
        readonly WinRun run = new WinRun();
        public readonly string Base;
        /// <summary>The server's data folder (state, catalogues, release/).</summary>
        public string Data => Path.Combine(run.Dir, "api");
        readonly Process server;
        public readonly GoBridge Bridge = new GoBridge(Path.Combine(WinRun.Repo, "stubs", "core", "bin", "priredor-client.exe"));

        /// <summary>One of the provider-side routes (/stub/...), as a test or a person calls it.</summary>
        public Dictionary<string, object> Stub(string route) {
            using (var web = new WebClient())
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(web.DownloadString(Base + "/stub/" + route));
        }

        public ApiStandIn() {
            // Port 0 lets the system pick a free port. The listener is stopped so the server can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Base = "http://127.0.0.1:" + port;
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(WinRun.Repo, "stubs", "server", "bin", "priredor-server.exe") + "\" " + port + " \"" + Path.Combine(run.Dir, "api") + "\"") {
                UseShellExecute = false, RedirectStandardOutput = true };
            server = Process.Start(start);
            // This waits for the server's first line before any test calls it.
            server.StandardOutput.ReadLine();
            // The core program inherits the setting from the process that starts it.
            Environment.SetEnvironmentVariable("PRIREDOR_API_BASE", Base);
        }

        /// <summary>
        /// Kill throws if the server has already exited, and the folder must still go.
        /// </summary>
        public void Dispose() { try { server.Kill(); } catch { } run.Dispose(); }
    }

    // One API server stand-in at a time: each sets PRIREDOR_API_BASE for the process.
    [Collection("API server stand-in")]
    public class BridgeTests : IClassFixture<ApiStandIn> {
        readonly ApiStandIn api;
        public BridgeTests(ApiStandIn api) { this.api = api; }

        [Fact]
        public void Refused_request_comes_back_as_failed_result_with_the_servers_code() {
            HelperResult keys = api.Bridge.Call(new { action = "generate_key" });
            Assert.True(keys.OK);
            // The public key decodes to 32 bytes.
            Assert.Equal(32, Convert.FromBase64String((string)keys.Data["public_key"]).Length);
            var register = new Dictionary<string, object> { { "action", "register" }, { "email", "Ann@Example.com" }, { "password", "correct horse" },
                { "public_key", keys.Data["public_key"] }, { "platform", "Windows" }, { "client_version", "1.2.0" }, { "client_os", "windows" } };
            HelperResult first = api.Bridge.Call(register);
            Assert.True(first.OK, first.Error);
            Assert.False(string.IsNullOrEmpty((string)first.Data["token"]));

            // The same address registered twice is refused.
            HelperResult again = api.Bridge.Call(register);
            Assert.False(again.OK);
            Assert.Equal("account_unavailable", again.Error);
            // The text form that Connection.Api parses carries the same code under "error".
            var text = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(api.Bridge.Call(new JavaScriptSerializer().Serialize(register)));
            Assert.Equal("account_unavailable", text["error"]);
        }

        [Fact]
        public void Missing_core_program_is_a_failed_result_not_an_exception() {
            var missing = new GoBridge(Path.Combine(WinRun.Repo, "no-such-folder", "priredor-client.exe"));
            HelperResult result = missing.Call(new { action = "status", token = "t" });
            Assert.False(result.OK);
            Assert.Equal("service_unavailable", result.Error);
            // The text form gives the same code.
            Assert.Contains("\"error\":\"service_unavailable\"", missing.Call("{\"action\":\"status\"}"));
        }
    }

    public class SecureStateTests {
        [Fact]
        public void Saved_state_is_sealed_and_loads_back_per_account() {
            using (var run = new WinRun()) {
                var store = new SecureState(Path.Combine(run["LOCALAPPDATA"], "Priredor", "state.dpapi"), false);
                Assert.Null(store.Load());
                store.Save(new DeviceState { Token = "tok-123456", PrivateKey = "priv", PublicKey = "pub", CustomerID = "c1", DeviceID = "d1" });
                // The token must not appear as plain text in the file.
                Assert.DoesNotContain("tok-123456", File.ReadAllText(store.Path));
                DeviceState loaded = store.Load();
                Assert.Equal(new[] { "tok-123456", "priv", "pub", "c1", "d1" }, new[] { loaded.Token, loaded.PrivateKey, loaded.PublicKey, loaded.CustomerID, loaded.DeviceID });
                // Surrounding spaces and case are ignored, so both forms give one path.
                SecureState ann = store.ForEmail(" Ann@Example.com");
                Assert.Equal(ann.Path, store.ForEmail("ann@example.com").Path);
                Assert.NotEqual(store.Path, ann.Path);
                // A store for an account not yet saved loads nothing.
                Assert.Null(ann.Load());
            }
        }
    }
}
