using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using Xunit;

namespace Priredor.Tests {
    // J29, the phone setup, as Connection.LoadMobile asks for it (mobile_state with the token, through
    // the core program) and MobileSetup.Parse reads it; J17's direct list rules as the settings add them,
    // and the other proxies' cleanup as Connection.CleanupCall sends it to the service and reads it.
    [Collection("API server stand-in")]
    public class PhoneSetupTests : IClassFixture<ApiStandIn> {
        readonly ApiStandIn api;
        public PhoneSetupTests(ApiStandIn api) { this.api = api; }

        Dictionary<string, object> Mobile(string token, bool reset = false) {
            var request = new Dictionary<string, object> { { "action", "mobile_state" }, { "token", token } };
            if (reset) request["reset"] = true;
            HelperResult r = api.Bridge.Call(request);
            return r.OK ? (Dictionary<string, object>)r.Data["mobile"] : new Dictionary<string, object> { { "error", r.Error } };
        }

        [Fact]
        public void Svip_gets_a_scannable_setup_and_a_reset_replaces_the_address() {
            HelperResult keys = api.Bridge.Call(new { action = "generate_key" });
            HelperResult account = api.Bridge.Call(new { action = "register", email = "phone@example.com", password = "correct horse",
                public_key = keys.Data["public_key"], platform = "Windows" });
            string token = (string)account.Data["token"];
            // A trial is no SVIP: the server refuses and nothing is parsed.
            Assert.Equal("mobile_plan_required", Mobile(token)["error"]);

            HelperResult order = api.Bridge.Call(new { action = "create_order", token, plan = "svip-30" });
            string id = (string)((Dictionary<string, object>)order.Data["order"])["id"];
            using (var web = new WebClient()) web.DownloadString(api.Base + "/stub/pay/" + id);

            MobileSetup first = MobileSetup.Parse(Mobile(token));
            Assert.NotNull(first);
            Assert.StartsWith("sub://", first.Uri);
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, first.QrPng.Take(4).ToArray());
            Assert.NotNull(first.AndroidQr);
            Assert.True(first.LineCount > 0);
            Assert.Equal("svip", first.Plan["tier"]);
            Assert.Equal(first.SubscriptionURL, MobileSetup.Parse(Mobile(token)).SubscriptionURL);
            Assert.NotEqual(first.SubscriptionURL, MobileSetup.Parse(Mobile(token, true)).SubscriptionURL);
        }

        [Fact]
        public void Parse_refuses_an_inconsistent_reply() {
            var good = new Dictionary<string, object> { { "uri", "sub://abc" }, { "subscription_url", "https://jp.service.example/api/v1/mobile/sub/Ab-9_" },
                { "qr_png", Convert.ToBase64String(new byte[] { 137, 80, 78, 71, 13, 10 }) } };
            Assert.NotNull(MobileSetup.Parse(good));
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
            Assert.Null(DirectListCopy.Add(list, " https://Intranet.Example.COM:8443/login?x=1 "));
            Assert.Null(DirectListCopy.Add(list, "203.0.113.0/24"));
            Assert.Equal(new[] { "intranet.example.com", "203.0.113.0/24" }, list);
            Assert.Equal(DirectListCopy.Already, DirectListCopy.Add(list, "*.intranet.example.com"));
            Assert.Equal(DirectListCopy.Refused, DirectListCopy.Add(list, "not a host"));
            Assert.Equal(DirectListCopy.Refused, DirectListCopy.Add(list, "203.0.113.0/33"));
            for (int i = list.Count; i < 100; i++) Assert.Null(DirectListCopy.Add(list, "h" + i + ".example.com"));
            Assert.Equal(DirectListCopy.Full, DirectListCopy.Add(list, "one-more.example.com"));
        }
    }

    [Collection("BrinoTra service")]
    public class OtherProxiesTests {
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

                ProxyResult stale = Ask(s, new { action = "proxy_clean", ids = new[] { found.id }, token = "0000" });
                Assert.False(stale.ok);
                Assert.Equal("scan_required", stale.error);
                Assert.True(Directory.Exists(folder));

                ProxyResult clean = Ask(s, new { action = "proxy_clean", ids = new[] { found.id }, token = scan.token });
                Assert.True(clean.ok);
                Assert.False(Directory.Exists(folder));
                ProxyRecordInfo record = Ask(s, new { action = "proxy_records" }).records.Single();
                Assert.True(record.restorable);
                Assert.Equal(clean.cleaned.Single().record, record.record);

                Assert.True(Ask(s, new { action = "proxy_restore", record = record.record }).ok);
                Assert.True(File.Exists(Path.Combine(folder, "clash-verge.exe")));
            }
        }
    }
}
