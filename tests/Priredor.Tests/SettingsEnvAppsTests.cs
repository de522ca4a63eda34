using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Priredor.Tests {
    // J16 settings as ui.json and telemetry.json hold them and the installed client applies them at its
    // start (the Run key in Mono's registry); J19 the environment check as ShowEnvCheck runs it, its
    // probes on a trace stand-in of the test's own; J14 the app picker's running apps (RunningApps.List over this
    // machine's processes and the display's windows) and known AI apps as ChooseApps
    // lists and saves them.
    public class SettingsEnvAppsTests {
        /// <summary>
        /// Build configuration the tests run under, taken from the output path:
        /// ".../bin/Debug/net48/" loses its trailing slash, then its last folder, leaving "Debug".
        /// The client's build is looked up under the same name.
        /// </summary>
        static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
        static readonly string Core = Path.Combine(WinRun.Repo, "stubs", "core", "bin");

        static bool Until(Func<bool> done, int seconds = 60) {
            // Polls every 250 ms until the deadline.
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(250)) if (done()) return true;
            // One last look after the deadline, so a condition that came true during the final
            // sleep still counts.
            return done();
        }

        // HKCU's Run values as Mono keeps them for the stand-in's user, null when Priredor has none.
        static string RunValue(WinRun run) {
            string file = Path.Combine(run["HOME"], ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
            // The whole file comes back, so callers' Contains checks look at every Run value in
            // it. A file or folder not yet written raises an IOException subtype and reads as no
            // value.
            try { string xml = File.ReadAllText(file); return xml.Contains("name=\"Priredor\"") ? xml : null; } catch (IOException) { return null; }
        }

        // The client installed in the run's Program Files with the core program beside it: Priredor.exe.
        static string Install(WinRun run) {
            string app = Path.Combine(run["ProgramFiles"], "Priredor");
            Directory.CreateDirectory(app);
            // The core folder is copied second with overwrite on, so a file both folders hold ends
            // up as the core's copy.
            foreach (var dir in new[] { Path.Combine(WinRun.Repo, "003_Priredor", "bin", Configuration, "net48"), Core })
                foreach (var file in Directory.GetFiles(dir)) File.Copy(file, Path.Combine(app, Path.GetFileName(file)), true);
            return Path.Combine(app, "Priredor.exe");
        }

        // Runs a program under mono in the run until done() holds (true) or a minute passed (false).
        static bool WhileRunning(WinRun run, string exe, Func<bool> done) {
            // Standard input is a pipe the test never writes to, so a program that waits for a
            // request line keeps waiting until it is killed.
            var psi = new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardInput = true };
            // Cleared first so the child sees only the run's variables, none of the test host's.
            psi.EnvironmentVariables.Clear();
            foreach (var kv in run.Env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            // Killed if still running, then waited for, so no child outlives the test or holds
            // files the next start needs.
            using (var p = System.Diagnostics.Process.Start(psi))
                try { return Until(done); } finally { if (!p.HasExited) p.Kill(); p.WaitForExit(); }
        }

        [Fact]
        public void J16_settings_are_kept_and_the_installed_client_follows_start_with_windows() {
            using (var run = new WinRun()) {
                string exe = Install(run), app = Path.GetDirectoryName(exe);
                // The installed copy is the one beside the service's program.
                Assert.Equal(0, run.Sc("create BrinoTra binPath= \"" + Path.Combine(app, "BrinoTra.exe") + "\"").Code);
                string data = Path.Combine(run["HOME"], ".local", "share", "Priredor");
                string ui = Path.Combine(data, "ui.json");
                // Saved before the client starts, since the client applies these settings at its
                // start.
                var launch = new LaunchPrefs { StartWithWindows = true, FollowTimezone = false, FollowRegion = false };
                launch.Save(ui);
                new Telemetry(data).HelpImprove = false;

                Func<Func<bool>, bool> client = done => WhileRunning(run, exe, done);
                // Polled until the Run value carries the autostart argument, or a minute passes.
                Assert.True(client(() => RunValue(run) != null && RunValue(run).Contains("--autostart")), "no Run value");

                LaunchPrefs back = LaunchPrefs.Load(ui);
                Assert.False(back.FollowTimezone);
                Assert.False(back.FollowRegion);
                Assert.False(new Telemetry(data).HelpImprove);
                // Turned off and saved, then the client started again: the Run value must go.
                back.StartWithWindows = false;
                back.Save(ui);
                Assert.True(client(() => RunValue(run) == null), "the Run value stayed");
            }
        }

        [Fact]
        public async Task J16_chrome_takes_the_lines_language_while_closed_and_gets_its_own_back() {
            // Mono's %LOCALAPPDATA% is XDG_DATA_HOME: Chrome's profiles and the client's record there.
            string local = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "chrome-" + Guid.NewGuid().ToString("N"))).FullName;
            string data = Path.Combine(local, "Google", "Chrome", "User Data"), first = Path.Combine(data, "Default"), second = Path.Combine(data, "Profile 1");
            Directory.CreateDirectory(first); Directory.CreateDirectory(second);
            // The first profile has languages of its own plus an unrelated key; the second has no
            // intl section at all.
            File.WriteAllText(Path.Combine(first, "Preferences"), "{\"browser\":{\"x\":1},\"intl\":{\"accept_languages\":\"zh-CN,zh\",\"selected_languages\":\"zh-CN\"}}");
            File.WriteAllText(Path.Combine(second, "Preferences"), "{\"browser\":{}}");
            // MainlandSecureDns reads this template back from Local State.
            File.WriteAllText(Path.Combine(data, "Local State"), "{\"dns_over_https\":{\"mode\":\"secure\",\"templates\":\"https://dns.alidns.com/dns-query\"}}");
            string chrome = Path.Combine(local, "chrome");
            // A copy of sleep under the name chrome gives a running process with that name for as
            // long as the test wants.
            File.Copy("/bin/sleep", chrome);
            // This is process-wide, and it is cleared in the finally so later tests see no value.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
            try {
                var link = new Connection(new SecureState(Path.Combine(local, "state.dpapi"), false),
                    new GoBridge(Path.Combine(Core, "priredor-client.exe")), new ServiceBridge(), RoutingPrefs.Load());
                Assert.Equal("https://dns.alidns.com/dns-query", ChromeTweaks.MainlandSecureDns());
                // As the verified exit of a Japanese line sets it; a running Chrome would write its
                // own Preferences back, so nothing is touched while it runs.
                link.ChromeLocale = RegionFollow.LocaleFor("jp");
                // Sleeps 60 seconds; it is killed right after the check, so the next apply sees
                // nothing running.
                using (var running = System.Diagnostics.Process.Start(chrome, "60"))
                    try { Assert.False(link.ApplyChromeLanguage()); } finally { running.Kill(); running.WaitForExit(); }
                Assert.Equal("zh-CN,zh", ChromeTweaks.Languages(first));
                Assert.True(link.ApplyChromeLanguage());
                Assert.Equal("ja-JP,ja,en-US,en", ChromeTweaks.Languages(first));
                Assert.Equal("ja-JP,ja,en-US,en", ChromeTweaks.Languages(second));
                var json = new System.Web.Script.Serialization.JavaScriptSerializer();
                // The rewritten Preferences of a profile that had no intl must still parse as
                // JSON.
                json.DeserializeObject(File.ReadAllText(Path.Combine(second, "Preferences")));

                await link.RestoreRegion();   // disconnected: the profiles get what they had
                Assert.False(ChromeTweaks.LanguagePending());
                Assert.Equal("zh-CN,zh", ChromeTweaks.Languages(first));
                // The second profile had no languages, so the restore leaves it with none rather
                // than an empty value.
                Assert.Null(ChromeTweaks.Languages(second));
                // Restore puts back selected_languages as well, not only accept_languages.
                Assert.Equal("zh-CN", ((Dictionary<string, object>)((Dictionary<string, object>)json.DeserializeObject(
                    File.ReadAllText(Path.Combine(first, "Preferences"))))["intl"])["selected_languages"]);
                json.DeserializeObject(File.ReadAllText(Path.Combine(second, "Preferences")));
            } finally {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                Directory.Delete(local, true);
            }
        }

        [Fact]
        public async Task J19_environment_check_reports_what_the_probes_saw() {
            int port;
            var free = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port; the listener is stopped so HttpListener can
            // bind the same port.
            free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            // Keys are request paths under PRIREDOR_TRACE_BASE: the probed host, then its path.
            var traces = new Dictionary<string, string> {
                { "/claude.ai/cdn-cgi/trace", "fl=1\nip=203.0.113.7\nloc=JP\n" },
                { "/api.anthropic.com/cdn-cgi/trace", "ip=203.0.113.7\nloc=JP\n" },
                { "/chatgpt.com/cdn-cgi/trace", "ip=198.51.100.9\nloc=CN\n" },   // ab.chatgpt.com answers nothing
                { "/api6.ipify.org/", "2001:db8::7" } };
            using (var server = new HttpListener()) {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                var serving = Task.Run(() => {
                    while (server.IsListening) {
                        HttpListenerContext c;
                        // GetContext throws once Stop runs, and that ends the loop.
                        try { c = server.GetContext(); } catch { return; }
                        string body;
                        // Any other path gets a 404 with an empty body, which the check reports as
                        // undetectable.
                        c.Response.StatusCode = traces.TryGetValue(c.Request.Url.AbsolutePath, out body) ? 200 : 404;
                        byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        c.Response.Close();
                    }
                });
                string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "envcheck-" + Guid.NewGuid().ToString("N"))).FullName;
                Environment.SetEnvironmentVariable("PRIREDOR_TRACE_BASE", "http://127.0.0.1:" + port);
                try {
                    var link = new Connection(new SecureState(Path.Combine(data, "state.dpapi"), false),
                        new GoBridge(Path.Combine(Core, "priredor-client.exe")), new ServiceBridge(), RoutingPrefs.Load());
                    // No constructor runs, so the window has no handle and only the fields set
                    // here.
                    var window = (MainWindow)FormatterServices.GetUninitializedObject(typeof(MainWindow));
                    Members.Set(window, "link", link);
                    var check = (Task<List<EnvItem>>)Members.Call(window, "RunCheck");
                    List<EnvItem> items = await check;

                    Assert.Equal(2, items.First().Level);   // not connected
                    EnvItem web = items.Single(i => i.Title == "Claude 网页和桌面版看到的 IP");
                    Assert.Equal(0, web.Level);
                    Assert.Equal("203.0.113.7（" + Countries.Name("jp") + "）", web.Detail);
                    Assert.Equal(0, items.Single(i => i.Title == "Claude Code 看到的 IP").Level);
                    EnvItem chat = items.Single(i => i.Title.StartsWith("ChatGPT 网页看到的 IP", StringComparison.Ordinal));
                    // A trace from a country outside the service's reach gives level 2 even when
                    // the probe answered.
                    Assert.Equal("ChatGPT 网页看到的 IP：Claude 不服务这个网络", chat.Title);
                    Assert.Equal(2, chat.Level);
                    Assert.Equal("ChatGPT / Codex 应用看到的 IP：检测不到", items.Single(i => i.Title.StartsWith("ChatGPT / Codex", StringComparison.Ordinal)).Title);
                    Assert.Equal(3, items.Single(i => i.Title == "本机有 IPv6：2001:db8::7").Level);

                    // The dialog shows each finding's detail under its title.
                    var shown = new List<string>();
                    window.PreviewDialog = d => shown.AddRange(((Dialog)d).Body.Controls.OfType<System.Windows.Forms.Label>().Select(l => l.Text));
                    // ShowEnvCheck is called as the button's click handler would call it; false
                    // here means the dialog thread did not finish in time.
                    Assert.True(SupportUpdateTests.OnDialogThread(() => ClaudeTests.Wait(Members.Call(window, "ShowEnvCheck", null, new FlatButton("检测环境", FlatButton.Kind.Primary)))));
                    Assert.Contains(web.Detail, shown);
                    Assert.Contains(chat.Detail, shown);
                } finally {
                    Environment.SetEnvironmentVariable("PRIREDOR_TRACE_BASE", null);
                    server.Stop();
                    Directory.Delete(data, true);
                }
            }
        }

        [Fact]
        public void J14_a_running_program_with_a_window_is_offered_and_one_without_is_not() {
            using (var run = new WinRun()) {
                string exe = Install(run), core = Path.Combine(Path.GetDirectoryName(exe), "priredor-client.exe");
                // The core program waits for its request line with no window; the client shows its sign-in page.
                Assert.True(WhileRunning(run, core, () => WhileRunning(run, exe,
                    () => RunningApps.List().Any(a => a.Path == exe) && !RunningApps.List().Any(a => a.Path == core))), "the client's window not offered alone");
            }
        }

        [Fact]
        public void J14_known_ai_apps_are_listed_and_the_picked_one_is_kept() {
            string local = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "apps-" + Guid.NewGuid().ToString("N"))).FullName;
            try {
                // The first relative path the catalog gives for Cursor, created under the test's
                // own local folder.
                string cursor = Path.Combine(local, KnownAIApps.Catalog.Single(a => a.Id == "cursor").Relative[0]);
                Directory.CreateDirectory(Path.GetDirectoryName(cursor));
                File.WriteAllText(cursor, "");
                // As Installed() hands them in, with no store aliases and no running app.
                List<KnownAIApps.Found> found = KnownAIApps.Installed(local, new string[0],
                    dir => { try { return Directory.GetFiles(dir, "*.exe"); } catch { return new string[0]; } },
                    AppAlias.Resolve, File.Exists, new List<string>());
                KnownAIApps.Found only = found.Single();
                Assert.Equal("Cursor", only.App.Name);
                Assert.Equal(cursor, only.Path);

                // The picker's 完成: an AI app ticked off and a browsed program ticked on, saved to prefs.json.
                string prefs = Path.Combine(local, "prefs.json");
                string tool = Path.Combine(local, "tool.exe");
                File.WriteAllText(tool, "");
                var routing = new RoutingPrefs();
                // Before any choice, every installed AI app that was found is routed.
                Assert.Equal(new[] { cursor }, routing.EffectiveApps(found));
                routing.SetTarget("ai", only.App.Id, false);
                routing.SetTarget("path", tool, true);
                routing.Save(prefs);
                RoutingPrefs back = RoutingPrefs.Load(prefs);
                Assert.False(back.UsesAIApp("cursor"));
                // Untouched apps keep their default; only the one switched off is off.
                Assert.True(back.UsesAIApp("claude"));
                // After the round trip, the found Cursor is left out and only the browsed program
                // is routed.
                Assert.Equal(new[] { tool }, back.EffectiveApps(found));
            } finally { Directory.Delete(local, true); }
        }
    }
}
