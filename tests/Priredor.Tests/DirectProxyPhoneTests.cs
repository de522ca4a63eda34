using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace Priredor.Tests {
    // J29, the phone setup, as Connection.LoadMobile asks for it (mobile_state with the token, through
    // the core program) and MobileSetup.Parse reads it; J17's direct list rules as the settings add them,
    // and the other proxies' cleanup as Connection.CleanupCall sends it to the service and reads it.
    [Collection("API server stand-in")]
    public class PhoneSetupTests : IClassFixture<ApiStandIn> {
        readonly ApiStandIn api;
        public PhoneSetupTests(ApiStandIn api) { this.api = api; }

        /// <summary>
        /// Asks the core program for mobile_state and returns the mobile part of the reply, or on
        /// failure a dictionary holding only the error.
        /// </summary>
        Dictionary<string, object> Mobile(string token, bool reset = false) {
            var request = new Dictionary<string, object> { { "action", "mobile_state" }, { "token", token } };
            if (reset) request["reset"] = true;
            HelperResult r = api.Bridge.Call(request);
            return r.OK ? (Dictionary<string, object>)r.Data["mobile"] : new Dictionary<string, object> { { "error", r.Error } };
        }

        /// <summary>
        /// A new account with its own generated key pair; returns its token.
        /// </summary>
        string Registered(string email) {
            HelperResult keys = api.Bridge.Call(new { action = "generate_key" });
            HelperResult account = api.Bridge.Call(new { action = "register", email, password = "correct horse",
                public_key = keys.Data["public_key"], platform = "Windows" });
            return (string)account.Data["token"];
        }
        /// <summary>
        /// Orders svip-30 for the token and pays it by loading the server's pay page for the order
        /// id.
        /// </summary>
        void Svip(string token) {
            HelperResult order = api.Bridge.Call(new { action = "create_order", token, plan = "svip-30" });
            string id = (string)((Dictionary<string, object>)order.Data["order"])["id"];
            using (var web = new WebClient()) web.DownloadString(api.Base + "/stub/pay/" + id);
        }

        [Fact]
        public void Svip_gets_a_scannable_setup_and_a_reset_replaces_the_address() {
            string token = Registered("phone@example.com");
            // A trial is no SVIP: the server refuses and nothing is parsed.
            Assert.Equal("mobile_plan_required", Mobile(token)["error"]);
            Svip(token);

            MobileSetup first = MobileSetup.Parse(Mobile(token));
            Assert.NotNull(first);
            Assert.StartsWith("sub://", first.Uri);
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, first.QrPng.Take(4).ToArray());
            Assert.NotNull(first.AndroidQr);
            Assert.True(first.LineCount > 0);
            Assert.Equal("svip", first.Plan["tier"]);
            // Asking again gives the same address; only a reset replaces it.
            Assert.Equal(first.SubscriptionURL, MobileSetup.Parse(Mobile(token)).SubscriptionURL);
            Assert.NotEqual(first.SubscriptionURL, MobileSetup.Parse(Mobile(token, true)).SubscriptionURL);
        }

        [Fact]
        public void The_windows_phone_reset_asks_for_a_new_address_once_confirmed_and_shows_its_code() {
            string token = Registered("reset@example.com"), data = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N")), before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Svip(token);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);   // the window's own files in the test's folder
            try {
                ClaudeTests.InWindow(window => {
                    var link = new Connection(new SecureState(Path.Combine(data, "state.dpapi"), false), api.Bridge, new ServiceBridge(), RoutingPrefs.Load()) { State = new DeviceState { Token = token } };
                    Members.Set(window, "link", link);
                    ClaudeTests.Wait(link.LoadMobile(true));
                    string first = link.Mobile.SubscriptionURL;
                    // Cancelling the confirmation leaves the server's address as it was.
                    ClaudeTests.Answering(DialogResult.Cancel, () => Members.Call(window, "ResetSubscription"));
                    Assert.Equal(first, MobileSetup.Parse(Mobile(token)).SubscriptionURL);
                    ClaudeTests.Answering(DialogResult.OK, () => Members.Call(window, "ResetSubscription"));
                    Assert.NotEqual(first, link.Mobile.SubscriptionURL);
                    // The client's copy matches what the server now hands out.
                    Assert.Equal(MobileSetup.Parse(Mobile(token)).SubscriptionURL, link.Mobile.SubscriptionURL);
                    Assert.Same(link.Mobile.QrPng, ((PictureBox)Members.Get(window, "qr")).Tag);   // the page shows the new code
                });
            } finally {
                // Restored, and the folder removed, even when the test fails; a failed delete is
                // ignored.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
                try { Directory.Delete(data, true); } catch { }
            }
        }

        [Fact]
        public void Parse_refuses_an_inconsistent_reply() {
            var good = new Dictionary<string, object> { { "uri", "sub://abc" }, { "subscription_url", "https://jp.service.example/api/v1/mobile/sub/Ab-9_" },
                { "qr_png", Convert.ToBase64String(new byte[] { 137, 80, 78, 71, 13, 10 }) } };
            Assert.NotNull(MobileSetup.Parse(good));
            // Refused: a subscription address on another host, one with an extra path segment, a
            // uri of another scheme, and a code whose first bytes differ from the good one's or
            // that runs to 60000 bytes.
            Assert.Null(MobileSetup.Parse(new Dictionary<string, object>(good) { ["subscription_url"] = "https://elsewhere.example/api/v1/mobile/sub/Ab" }));
            Assert.Null(MobileSetup.Parse(new Dictionary<string, object>(good) { ["subscription_url"] = "https://jp.service.example/api/v1/mobile/sub/a/b" }));
            Assert.Null(MobileSetup.Parse(new Dictionary<string, object>(good) { ["uri"] = "https://abc" }));
            Assert.Null(MobileSetup.Parse(new Dictionary<string, object>(good) { ["qr_png"] = Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }) }));
            Assert.Null(MobileSetup.Parse(new Dictionary<string, object>(good) { ["qr_png"] = Convert.ToBase64String(new byte[60000]) }));
        }
    }

    public class DirectListTests {
        [Fact]
        public void Adding_keeps_one_plain_form_and_refuses_invalid_duplicate_and_the_101st() {
            var list = new List<string>();
            // Spaces, scheme, port, path and query are dropped, and the host is lowercased.
            Assert.Null(DirectListCopy.Add(list, " https://Intranet.Example.COM:8443/login?x=1 "));
            Assert.Null(DirectListCopy.Add(list, "203.0.113.0/24"));
            Assert.Equal(new[] { "intranet.example.com", "203.0.113.0/24" }, list);
            // A wildcard over a host already listed counts as a duplicate.
            Assert.Equal(DirectListCopy.Already, DirectListCopy.Add(list, "*.intranet.example.com"));
            Assert.Equal(DirectListCopy.Refused, DirectListCopy.Add(list, "not a host"));
            // A prefix length over 32 is refused.
            Assert.Equal(DirectListCopy.Refused, DirectListCopy.Add(list, "203.0.113.0/33"));
            // Filled to exactly 100, so the next add is refused as full.
            for (int i = list.Count; i < 100; i++) Assert.Null(DirectListCopy.Add(list, "h" + i + ".example.com"));
            Assert.Equal(DirectListCopy.Full, DirectListCopy.Add(list, "one-more.example.com"));
        }
    }

    // The rules the direct lane's strip and the connect's routing rest on.
    public class DirectRuleTests {
        const long Now = 1000000000;

        [Fact]
        public void Routing_is_refused_past_its_limits() {
            // n copies of one entry, to go just past a limit.
            Func<string[], int, string[]> many = (one, n) => Enumerable.Repeat(one[0], n).ToArray();
            var ok = new Routing { mode = "ai", apps = new string[0], ai_domains = new[] { "claude.ai" } };
            Routing valid = RoutingValidator.Validate(ok);
            // Validate returns a copy: a missing direct list comes back empty, and the arrays are
            // not the caller's.
            Assert.Empty(valid.direct_list);
            Assert.NotSame(ok.ai_domains, valid.ai_domains);
            Assert.NotNull(RoutingValidator.Validate(new Routing { mode = "full", apps = new string[0], ai_domains = new string[0] }));
            Func<Routing, string> refusal = r => Assert.Throws<ArgumentException>(() => RoutingValidator.Validate(r)).Message;
            // Refused: a mode in capitals or not known, 33 apps, 257 AI domains, a single-label
            // domain, 101 or malformed direct entries, and a relative program path. Each fault has
            // its own message.
            Assert.Equal("invalid_routing", refusal(new Routing { mode = "AI", apps = new string[0], ai_domains = ok.ai_domains }));
            Assert.Equal("invalid_routing", refusal(new Routing { mode = "ai", apps = many(new[] { "x" }, 33), ai_domains = ok.ai_domains }));
            Assert.Equal("invalid_routing", refusal(new Routing { mode = "ai", apps = new string[0], ai_domains = many(ok.ai_domains, 257) }));
            Assert.Equal("invalid_routing", refusal(new Routing { mode = "global", apps = new string[0], ai_domains = new string[0] }));
            Assert.Equal("invalid_domain", refusal(new Routing { mode = "ai", apps = new string[0], ai_domains = new[] { "claude" } }));
            Assert.Equal("invalid_direct_list", refusal(new Routing { mode = "ai", apps = new string[0], ai_domains = ok.ai_domains, direct_list = many(new[] { "intranet.example.com" }, 101) }));
            Assert.Equal("invalid_direct_list", refusal(new Routing { mode = "ai", apps = new string[0], ai_domains = ok.ai_domains, direct_list = new[] { "not a host" } }));
            Assert.Equal("invalid_app", refusal(new Routing { mode = "ai", apps = new[] { "relative\\tool.exe" }, ai_domains = ok.ai_domains }));
        }

        [Fact]
        public void The_strip_shows_a_corp_takeover_then_an_offer_a_guide_a_hint_each_until_put_off_or_listed() {
            var prefs = new RoutingPrefs();
            var offer = new DirectBarLook { Kind = DirectBarKind.Offer, Key = "forticlient", Name = "FortiClient" };
            var guide = new DirectBarLook { Kind = DirectBarKind.Guide, Key = "atrust", Name = "深信服 aTrust" };
            DirectBarLook hint = DirectBar.HintLook(new BlockedApp { Path = @"C:\Tools\sync.exe" });
            var seen = new DirectConnect.Seen();
            seen.Corp.Add(new KeyValuePair<string, bool>("TAP", true));
            var off = new DirectPolicy { Enabled = false };
            // A seen takeover shows the full strip even with the policy off when the second
            // argument is true. With that argument false and the policy off, nothing shows; with
            // no policy, the offer shows.
            Assert.Equal(DirectBarKind.Full, DirectBar.Pick(seen, true, offer, hint, prefs, off, Now, guide).Kind);
            Assert.Null(DirectBar.Pick(seen, false, offer, hint, prefs, off, Now, guide));
            Assert.Same(offer, DirectBar.Pick(seen, false, offer, hint, prefs, null, Now, guide));
            // The offer was put off 10 s ago, so the guide shows instead.
            prefs.DirectDismissed["forticlient"] = Now - 10;
            Assert.Same(guide, DirectBar.Pick(null, true, offer, hint, prefs, null, Now, guide));
            prefs.DirectDismissed["atrust"] = Now + 10;   // a clock moved back puts nothing off
            Assert.Same(guide, DirectBar.Pick(null, true, offer, hint, prefs, null, Now, guide));
            prefs.DirectDismissed["atrust"] = Now - 10;
            // With both put off, it is the hint's turn.
            Assert.Same(hint, DirectBar.Pick(null, true, offer, hint, prefs, null, Now, guide));
            // Once PutOff has passed, the offer comes back.
            Assert.Same(offer, DirectBar.Pick(null, true, offer, hint, prefs, null, Now + DirectBar.PutOff, guide));   // a week later
            // Listing the hinted program, in another case, ends the hint. Offer and guide are
            // still put off, so nothing shows.
            prefs.DirectApps.Add(@"c:\tools\SYNC.exe");
            Assert.Null(DirectBar.Pick(null, true, offer, hint, prefs, null, Now, guide));
        }

        [Fact]
        public void A_hint_names_the_most_blocked_program_that_qualifies_once_a_week() {
            var prefs = new RoutingPrefs();
            Func<int, int, string, BlockedApp> item = (count, minutes, path) => new BlockedApp { App = path, Path = path, Count = count, Minutes = minutes };
            // Only sync.exe qualifies: few.exe has 19 blocks, brief.exe 2 minutes, gone.exe no
            // Windows path, and the last one a denied check. It wins over higher counts that fail.
            var items = new List<BlockedApp> { item(19, 30, "few.exe"), item(99, 2, "brief.exe"), item(20, 3, "sync.exe"), item(50, 9, "chrome.exe"), item(40, 9, "gone.exe") };
            Func<string, string> dos = p => p == "gone.exe" ? null : @"C:\Apps\" + p;
            Func<string, string> check = p => p.EndsWith("chrome.exe") ? "denied_browser" : "unsigned";
            Assert.Equal(@"C:\Apps\sync.exe", DirectHints.Pick(items, prefs, Now, dos, check).Path);
            // Hinted with one second of the wait still to go; keys are lowercased paths.
            prefs.DirectHinted[@"c:\apps\sync.exe"] = Now - DirectHints.Again + 1;
            Assert.Null(DirectHints.Pick(items, prefs, Now, dos, check));
            Assert.NotNull(DirectHints.Pick(items, prefs, Now + 1, dos, check));
            prefs.DirectHinted[@"c:\apps\sync.exe"] = Now + 60;   // hinted "in the future": no cooldown
            Assert.NotNull(DirectHints.Pick(items, prefs, Now, dos, check));
            // A program already routed, matched in any case, gets no hint.
            prefs.Apps.Add(@"C:\Apps\SYNC.exe");
            Assert.Null(DirectHints.Pick(items, prefs, Now, dos, check));
        }

        [Fact]
        public void A_pac_scripts_socks_lines_and_proxies_give_the_verdict() {
            const string pac = "function FindProxyForURL(url, host) {\n if (dnsDomainIs(host, \".claude.ai\")) return \"SOCKS5 127.0.0.1:7890\";\n"
                + " if (isInNet(host, \"10.0.0.0\", \"255.0.0.0\")) return \"SOCKS 10.1.2.3:1080; PROXY 10.9.9.9:3128\";\n return \"DIRECT\"; }";
            string script = ProxyCheck.ScriptSocks(pac);
            // Only SOCKS entries are kept, SOCKS5 written as SOCKS, joined by "; ".
            Assert.Equal("SOCKS 127.0.0.1:7890; SOCKS 10.1.2.3:1080", script);
            Func<string, IPAddress[]> resolve = h => h == "proxy.corp.example" ? new[] { IPAddress.Parse("192.168.1.10") } : null;
            Func<int, string> listener = port => port == 7890 ? @"C:\Clash\clash.exe" : null;
            ProxyVerdict v = ProxyCheck.Classify(new[] { script, "PROXY proxy.corp.example:8080; DIRECT", "PROXY 203.0.113.5:80", "172.19.0.1:8080", "https=socks://172.19.0.9" },
                resolve, listener, new[] { @"c:\clash\CLASH.exe" });
            Assert.False(v.Unknown);
            Assert.Equal(new[] { "10.1.2.3:1080", "192.168.1.10:8080", "172.19.0.9:1080" }, v.Block);
            Assert.Equal(new[] { @"C:\Clash\clash.exe" }, v.Deny);
            // With an empty list, the loopback's program is not denied.
            Assert.Empty(ProxyCheck.Classify(new[] { script }, resolve, listener, new string[0]).Deny);
            // Unknown: a host that does not resolve, a null entry, and a line of five entries.
            Assert.True(ProxyCheck.Classify(new[] { "PROXY nowhere.example:8080" }, resolve, listener, null).Unknown);
            Assert.True(ProxyCheck.Classify(new string[] { null }, resolve, listener, null).Unknown);
            Assert.True(ProxyCheck.Classify(new[] { "10.0.0.1:1;10.0.0.2:1;10.0.0.3:1;10.0.0.4:1;10.0.0.5:1" }, resolve, listener, null).Unknown);
        }
    }

    // J15's bypass as the verified exit applies it and the disconnect restores it (ClaudeBypass), run
    // by the installed client's code in a stand-in Windows, whose HKCU is Mono's registry of its own.
    public class ClaudeBypassTests {
        static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));

        /// <summary>
        /// Mono keeps HKCU as values.xml files under ~/.mono/registry; this is one key's file in
        /// the run's HOME.
        /// </summary>
        static string Key(WinRun run, string key) => Path.Combine(run["HOME"], ".mono", "registry", "CurrentUser", key, "values.xml");
        static void Plant(WinRun run, string key, string name, string value) {
            Directory.CreateDirectory(Path.GetDirectoryName(Key(run, key)));
            // Writes the whole file, so the key holds this one value; the value is HTML-encoded
            // for the XML.
            File.WriteAllText(Key(run, key), "<values>\n<value name=\"" + name + "\"\ntype=\"string\">" + WebUtility.HtmlEncode(value) + "</value>\n</values>\n");
        }
        static string Value(WinRun run, string key, string name) {
            var found = System.Xml.Linq.XDocument.Load(Key(run, key)).Root.Elements("value").SingleOrDefault(v => (string)v.Attribute("name") == name);
            return found == null ? null : found.Value;
        }

        [Fact]
        public void J15_the_ai_names_bypass_the_users_proxy_and_only_they_are_taken_back() {
            using (var run = new WinRun()) {
                const string internet = "software/microsoft/windows/currentversion/internet settings", own = "intranet.example.com;*.openai.com;<local>";
                Plant(run, internet, "ProxyOverride", own);
                Plant(run, "environment", "HTTPS_PROXY", "http://127.0.0.1:7890");
                string exe = Path.Combine(WinRun.Repo, "003_Priredor", "bin", Configuration, "net48", "Priredor.exe");
                // Runs a ClaudeBypass call inside the run through csharp, with the built client
                // loaded, and returns what it prints.
                Func<string, string> client = call => run.Run("csharp", "-r:\"" + exe + "\" -e \"Priredor.ClaudeBypass." + call + "\"").Output.Trim();

                Assert.Equal("true", client("Apply()"));
                string[] entries = Value(run, internet, "ProxyOverride").Split(';');
                // The user's own entries stay first and in order, with the additions after them.
                Assert.Equal(new[] { "intranet.example.com", "*.openai.com", "anthropic.com", "*.anthropic.com" }, entries.Take(4));
                Assert.Equal(16, entries.Length);   // 13 of the 14 added: *.openai.com was there already
                // <local> stays last.
                Assert.Equal("<local>", entries.Last());
                // NO_PROXY gets the whole domain list, comma-separated.
                Assert.Equal(string.Join(",", ClaudeBypass.Domains), Value(run, "environment", "NO_PROXY"));
                // A second Apply changes nothing and reports false, while Pending still reports a
                // bypass to take back.
                Assert.Equal("false", client("Apply()"));
                Assert.Equal("true", client("Pending()"));

                client("Restore()");
                // Restore leaves exactly the user's own entries and removes NO_PROXY.
                Assert.Equal(own, Value(run, internet, "ProxyOverride"));
                Assert.Null(Value(run, "environment", "NO_PROXY"));
                Assert.Equal("false", client("Pending()"));
            }
        }
    }

    [Collection("BrinoTra service")]
    public class OtherProxiesTests {
        /// <summary>
        /// Encodes the request as ServiceBridge does, then round-trips the untyped reply through
        /// JSON into a ProxyResult.
        /// </summary>
        static ProxyResult Ask(Service s, object request) {
            var json = new JavaScriptSerializer();
            return json.Deserialize<ProxyResult>(json.Serialize(s.Ask(json.Serialize(ServiceBridge.Encode(request)))));
        }

        [Fact]
        public void Found_proxy_software_is_cleaned_with_the_scans_token_and_restored_from_its_record() {
            using (var s = new Service()) {
                string folder = Path.Combine(s.Run["ProgramFiles"], "Clash Verge");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "clash-verge.exe"), "");
                ProxyResult scan = Ask(s, new { op = "proxy_scan" });
                ProxyFoundItem found = scan.found.Single(f => f.id == "clash_verge");   // the PC's own may be found beside it
                Assert.Equal("Clash Verge", found.App);
                Assert.True(found.present);

                // A token other than the scan's is refused, and nothing is removed.
                ProxyResult stale = Ask(s, new { action = "proxy_clean", ids = new[] { found.id }, token = "0000" });
                Assert.False(stale.ok);
                Assert.Equal("scan_required", stale.error);
                Assert.True(Directory.Exists(folder));

                ProxyResult clean = Ask(s, new { action = "proxy_clean", ids = new[] { found.id }, token = scan.token });
                Assert.True(clean.ok);
                Assert.False(Directory.Exists(folder));
                // The clean left exactly one record; it is restorable and is the one the clean
                // reported.
                ProxyRecordInfo record = Ask(s, new { action = "proxy_records" }).records.Single();
                Assert.True(record.restorable);
                Assert.Equal(clean.cleaned.Single().record, record.record);

                Assert.True(Ask(s, new { action = "proxy_restore", record = record.record }).ok);
                Assert.True(File.Exists(Path.Combine(folder, "clash-verge.exe")));
            }
        }

        // The caller's system proxy, HKEY_USERS\<its SID>\...\Internet Settings in the run's registry.
        static string Internet(Service s) => Path.Combine(s.Run["MONO_REGISTRY_PATH"], "Users", "s-1-5-21-1000-1000-1000-1000", "software", "microsoft", "windows", "currentversion", "internet settings", "values.xml");
        static void SystemProxy(Service s, int port) {
            Directory.CreateDirectory(Path.GetDirectoryName(Internet(s)));
            File.WriteAllText(Internet(s), "<values>\n<value name=\"ProxyServer\"\ntype=\"string\">127.0.0.1:" + port + "</value>\n<value name=\"ProxyEnable\"\ntype=\"int\">1</value>\n</values>\n");
        }
        static bool ProxyOn(Service s) => File.ReadAllText(Internet(s)).Contains("type=\"int\">1<");

        [Fact]
        public void A_product_listening_on_the_system_proxys_port_is_its_proxy_and_a_dead_proxy_is_switched_off() {
            using (var s = new Service()) {
                // The product's program (a native one, perl under its name) listens where the user's system proxy points.
                string exe = Path.Combine(s.Run["ProgramFiles"], "Clash Verge", "clash-verge.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                File.Copy("/usr/bin/perl", exe);
                // Port 0 lets the system pick a free port; the listener is stopped so the
                // product's program can bind it.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                var proxy = Process.Start(new ProcessStartInfo(exe, "-e \"socket(S, 2, 1, 0); bind(S, pack(q(SnC4x8), 2, " + port + ", 127, 0, 0, 1)) or die; listen(S, 5); $| = 1; print qq(up\\n); sleep 120\"") { UseShellExecute = false, RedirectStandardOutput = true });
                // The program prints "up" once it listens, so the scan below finds the port taken.
                Assert.Equal("up", proxy.StandardOutput.ReadLine());
                SystemProxy(s, port);
                Assert.Equal(true, Ask(s, new { op = "proxy_scan" }).found.Single(f => f.id == "clash_verge").parts["proxy"]);
                // Pausing stops the program and switches the system proxy off.
                Assert.Equal(new[] { "clash_verge" }, Ask(s, new { action = "proxy_pause", ids = new[] { "clash_verge" } }).paused);
                Assert.False(ProxyOn(s));
                Assert.True(proxy.WaitForExit(5000));

                SystemProxy(s, port);   // on again, and nothing listens there now
                ProxyResult scan = Ask(s, new { op = "proxy_scan" });
                // Cleaning also switches off a proxy nothing listens behind.
                Assert.True(Ask(s, new { action = "proxy_clean", ids = new[] { "clash_verge" }, token = scan.token }).ok);
                Assert.False(ProxyOn(s));
            }
        }

        [Fact]
        public void A_products_scheduled_task_is_found_cleaned_and_restored() {
            using (var s = new Service()) {
                var xml = Path.Combine(s.Run.Dir, "task.xml");
                // Written as UTF-16 to match the encoding its declaration names.
                File.WriteAllText(xml, "<?xml version=\"1.0\" encoding=\"UTF-16\"?><Task><Actions><Exec><Command>mihomo-party.exe</Command></Exec></Actions></Task>", Encoding.Unicode);
                Assert.Equal(0, s.Run.Run(Path.Combine(WinRun.Repo, "stubs", "bin", "schtasks.exe"), "/Create /TN mihomo-party /XML \"" + xml + "\"").Code);
                string task = s.Run.State("tasks/mihomo-party.xml");
                ProxyResult scan = Ask(s, new { op = "proxy_scan" });
                // The scan counts one autostart entry for the product.
                Assert.Equal(1, scan.found.Single(f => f.id == "mihomo_party").parts["autostart"]);
                Assert.True(Ask(s, new { action = "proxy_clean", ids = new[] { "mihomo_party" }, token = scan.token }).ok);
                Assert.False(File.Exists(task));
                // Restoring the only record writes the task back.
                Assert.True(Ask(s, new { action = "proxy_restore", record = Ask(s, new { action = "proxy_records" }).records.Single().record }).ok);
                Assert.Contains("<Command>mihomo-party.exe</Command>", File.ReadAllText(task));
            }
        }
    }
}
