using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace Priredor.Tests {
    // The account jobs through Connection as MainWindow creates it, against the API server and
    // core stand-ins; the providers' side (mail, web approval, links) through the server's routes.
    [Collection("API server stand-in")]
    public class AccountJobTests : IClassFixture<ApiStandIn> {
        static readonly string Core = Path.Combine(WinRun.Repo, "stubs", "core", "bin");
        readonly ApiStandIn api;
        public AccountJobTests(ApiStandIn api) { this.api = api; }

        // As the MainWindow constructor joins it, with the state file in a folder of the test's own.
        static Connection Client(string data) =>
            new Connection(new SecureState(Path.Combine(data, "state.dpapi"), false),
                new GoBridge(Path.Combine(Core, "priredor-client.exe")), new ServiceBridge(), RoutingPrefs.Load());

        // Gone with the stand-in's own folder.
        string Fresh() => Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(api.Data), "client-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// The fixture's server keeps its accounts for the whole class, and a second register of an
        /// address is refused, so each test needs an unused address: "u" plus 10 hex digits.
        /// </summary>
        static string NewEmail() => "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com";

        // The redeem and the sign-out first ask the service that nothing is connected: the test's
        // service is reached where this process looks for the pipe (Mono: a socket in its temp folder).
        static async Task<T> Served<T>(Func<Task<T>> call) {
            using (var service = new Service()) {
                string pipe = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + ServiceBridge.PipeName);
                // A link left by another test would route the calls to a service that is gone.
                Assert.False(File.Exists(pipe));
                // The path this process opens is linked to the socket that the test's service made
                // in its own TMPDIR.
                Assert.Equal(0, service.Run.Run("ln", "-sf \"" + Path.Combine(service.Run["TMPDIR"], "CoreFxPipe_" + ServiceBridge.PipeName) + "\" \"" + pipe + "\"").Code);
                // Removed even on failure, so the next Served finds no link.
                try { return await call(); } finally { File.Delete(pipe); }
            }
        }

        async Task<Connection> Registered(string email, string password = "correct horse") {
            // A folder of its own, so this account's saved state never mixes with another test's.
            Connection link = Client(Fresh());
            Assert.True(await link.Authenticate("register", email, password, null), link.Detail);
            return link;
        }

        [Fact]
        public async Task J2_register_refuses_a_short_password_then_signs_the_new_account_in() {
            string data = Fresh();
            Connection link = Client(data);
            Assert.False(await link.Authenticate("register", NewEmail(), "short", null));
            Assert.Equal("密码至少 8 位，字母、数字、符号都可以。", link.Detail);
            string email = NewEmail();
            Assert.True(await link.Authenticate("register", email, "correct horse", null), link.Detail);
            Assert.False(string.IsNullOrEmpty(link.State.Token));
            Assert.Equal(email, AccountPolicy.Text(link.Account, "email"));
            // A second Connection on the same folder loads the token that the first one saved, so
            // registering stored it.
            Assert.Equal(link.State.Token, Client(data).State.Token);
        }

        [Fact]
        public async Task J1_sign_in_refuses_a_bad_email_and_a_wrong_password_then_signs_in() {
            string email = NewEmail();
            await Registered(email);
            Connection link = Client(Fresh());
            Assert.False(await link.Authenticate("login", "not-an-email", "correct horse", null));
            Assert.Equal("请填写有效邮箱和密码。", link.Detail);
            Assert.False(await link.Authenticate("login", email, "wrong horse", null));
            Assert.NotNull(link.AuthError);
            // The address is matched whatever its case.
            Assert.True(await link.Authenticate("login", email.ToUpperInvariant(), "correct horse", null), link.Detail);
            Assert.Equal(email, AccountPolicy.Text(link.Account, "email"));
            Assert.True(link.LinesListed);
        }

        [Fact]
        public async Task J3_forgot_password_mails_a_code_that_resets_it_and_a_wrong_code_does_not() {
            string email = NewEmail();
            await Registered(email);
            Connection link = Client(Fresh());
            Assert.False(await link.ForgotPassword("bad"));
            Assert.True(await link.ForgotPassword(email), link.Detail);
            // A second mail within 60 s is refused.
            Assert.False(await link.ForgotPassword(email));
            var mails = (System.Collections.ArrayList)api.Stub("outbox?email=" + email)["mails"];
            // The newest mail carries the code that counts.
            string code = (string)((Dictionary<string, object>)mails[mails.Count - 1])["code"];
            // This always differs from the real code, whatever it is.
            string wrong = code == "000000" ? "111111" : "000000";
            Assert.False(await link.ResetPassword(email, wrong, "new horse 1"));
            Assert.True(await link.ResetPassword(email, code, "new horse 1"), link.Detail);
            Assert.False(await link.Authenticate("login", email, "correct horse", null));
            Assert.True(await link.Authenticate("login", email, "new horse 1", null), link.Detail);
        }

        [Fact]
        public async Task J4_web_login_waits_for_approval_and_stops_when_cancelled() {
            Connection link = Client(Fresh());
            using (var cancel = new CancellationTokenSource()) {
                // The callback gets the approval URL. Cancelling 500 ms later must end the wait
                // with false and clear the waiting flag.
                Assert.False(await link.FxisvLogin(url => cancel.CancelAfter(500), cancel.Token));
                Assert.False(link.FxisvWaiting);
            }
            string email = NewEmail();
            await Registered(email);
            // The part after "r=" names the pending request, and the stub route approves it for
            // the registered address.
            Assert.True(await link.FxisvLogin(url => api.Stub("fxisv/" + url.Substring(url.IndexOf("r=") + 2) + "?email=" + email), CancellationToken.None), link.Detail);
            Assert.Equal(email, AccountPolicy.Text(link.Account, "email"));
        }

        [Fact]
        public async Task J5_login_link_is_peeked_then_redeemed_once() {
            string email = NewEmail();
            string url = (string)api.Stub("ticket?email=" + email + "&from=web")["link"];
            string ticket = WebLink.Parse(url);
            Connection link = Client(Fresh());
            TicketPeek peek = await link.PeekTicket(ticket);
            // The first two characters of the name are kept. For example, "u1ab…@example.com"
            // shows as "u1***@example.com".
            Assert.Equal(email.Substring(0, 2) + "***@example.com", peek.MaskedEmail);
            // Redeeming first asks the service, so it needs a test service.
            TicketReply done = await Served(() => link.RedeemTicket(ticket));
            Assert.Null(done.Error);
            Assert.Equal(email, AccountPolicy.Text(link.Account, "email"));
            // Used once, the link has expired.
            Assert.Equal("ticket_expired", (await Assert.ThrowsAsync<ServerError>(() => link.PeekTicket(ticket))).Name);
        }

        [Fact]
        public async Task J6_sign_out_asks_the_service_first_and_drops_the_account() {
            Connection link = await Registered(NewEmail());
            // The test's service has nothing connected, so no session is reported.
            Assert.Null(await Served(async () => { await link.Status(); return link.Session; }));
            link.SignedOut();
            Assert.Null(link.Account);
            Assert.False(link.LinesListed);
        }

        [Fact]
        public async Task J7_another_computer_is_signed_out_from_the_devices_list() {
            string email = NewEmail();
            Connection mine = await Registered(email);
            Connection other = Client(Fresh());
            Assert.True(await other.Authenticate("login", email, "correct horse", null), other.Detail);
            await mine.Refresh(true);
            var devices = AccountDevice.Parse(mine.Account);
            // Both this computer and the other one are listed.
            Assert.Equal(2, devices.Count);
            // An id the account does not have is refused.
            await Assert.ThrowsAsync<ServerError>(() => mine.Api(new { action = "sign_out_device", token = mine.State.Token, device_id = "no-such-device" }, false));
            // The device that is not Current is the other computer.
            await mine.Api(new { action = "sign_out_device", token = mine.State.Token, device_id = devices.First(d => !d.Current).Id }, false);
            // The other computer's token no longer works.
            Assert.Equal("unauthorized", (await Assert.ThrowsAsync<ServerError>(() => other.Api(new Dictionary<string, string> { { "action", "status" }, { "token", other.State.Token } }, true))).Name);
        }

        [Fact]
        public async Task J28_email_is_bound_to_a_web_account_and_its_password_changed() {
            Connection link = Client(Fresh());
            // No email is given, so the web account starts without one.
            Assert.True(await link.FxisvLogin(url => api.Stub("fxisv/" + url.Substring(url.IndexOf("r=") + 2)), CancellationToken.None), link.Detail);
            string email = NewEmail();
            Assert.NotNull(BindEmail.Check(email, "short", "short"));
            Assert.Null(BindEmail.Check(email, "correct horse", "correct horse"));
            Assert.Equal(email, BindEmail.Submit(link, email, "correct horse")["email"]);
            Assert.True(BindEmail.SendCode(link, email), link.Detail);
            var mails = (System.Collections.ArrayList)api.Stub("outbox?email=" + email)["mails"];
            // The address is fresh, so its only mail is the first one.
            Assert.True(BindEmail.ChangePassword(link, email, (string)((Dictionary<string, object>)mails[0])["code"], "new horse 2"), link.Detail);
            Assert.True(await Client(Fresh()).Authenticate("login", email, "new horse 2", null));
        }

        [Fact]
        public async Task Release_device_gives_this_computers_registration_back() {
            Connection link = await Registered(NewEmail());
            string token = link.State.Token;
            using (var run = new WinRun()) {
                // The saved state where Priredor.exe looks for it, sealed for this user.
                run.Env["XDG_DATA_HOME"] = Path.Combine(run.Dir, "data");
                // HOME is this process's own, so the child runs as the same user that sealed the
                // state.
                run.Env["HOME"] = Environment.GetEnvironmentVariable("HOME");
                new SecureState(Path.Combine(run.Dir, "data", "Priredor", "state.dpapi"), false).Save(link.State);
                string exe = Path.Combine(run.Dir, "client");
                Directory.CreateDirectory(exe);
                foreach (string f in Directory.GetFiles(AppContext.BaseDirectory, "Priredor.exe*").Concat(Directory.GetFiles(Core)))
                    File.Copy(f, Path.Combine(exe, Path.GetFileName(f)));
                Assert.Equal(0, run.Run("mono", "\"" + Path.Combine(exe, "Priredor.exe") + "\" --release-device").Code);
            }
            // The released token is refused from then on.
            Assert.Equal("unauthorized", (await Assert.ThrowsAsync<ServerError>(() => link.Api(new Dictionary<string, string> { { "action", "status" }, { "token", token } }, true))).Name);
        }

        [Fact]
        public async Task Api_shows_a_refusal_unless_quiet_unconfirms_a_failed_status_and_stops_a_revoked_version() {
            Connection link = await Registered(NewEmail());
            Assert.NotNull(link.Account);
            // Kept, to show that a quiet call leaves the shown error alone.
            string shown = link.LastError;
            // Quiet: the server's code comes back, nothing is shown, but the account is no longer confirmed.
            Assert.Equal("unauthorized", (await Assert.ThrowsAsync<ServerError>(() => link.Api(new { action = "status", token = "stale" }, true))).Name);
            Assert.Null(link.Account);
            Assert.Equal(shown, link.LastError);
            await Assert.ThrowsAsync<ServerError>(() => link.Api(new { action = "status", token = "stale" }, false));
            Assert.Equal(ErrorCopy.Text("unauthorized"), link.LastError);
            // A build below the release's "min" is revoked: callers get needs_update.
            Directory.CreateDirectory(Path.Combine(api.Data, "release"));
            // This is above any build, so every call is revoked.
            File.WriteAllText(Path.Combine(api.Data, "release", "release.json"), "{\"min\":\"99999.0.0\"}");
            try {
                Assert.Equal("needs_update", (await Assert.ThrowsAsync<ServerError>(() => link.Api(new { action = "status", token = link.State.Token }, true))).Name);
                Assert.True(link.Revoked);
            } finally { File.Delete(Path.Combine(api.Data, "release", "release.json")); }
        }

        [Theory]
        [InlineData("priredor://login?v=1&t=", true)]
        [InlineData("PRIREDOR://login/?t=&v=1", true)]
        [InlineData("priredor://login?v=2&t=", false)]              // another version
        [InlineData("priredor://login?v=1&t=&t=", false)]           // a key twice
        [InlineData("priredor://login?v=1&t=&x=1", false)]          // an unknown key
        [InlineData("priredor://login?v=1&t=#", false)]             // a fragment
        [InlineData("priredor://login:80?v=1&t=", false)]           // a port
        [InlineData("https://login?v=1&t=", false)]                 // another scheme
        public void Login_link_gives_its_ticket_only_in_the_one_accepted_form(string link, bool accepted) {
            // 43 characters: 42 'A' and '_'.
            string ticket = new string('A', 42) + "_";
            Assert.Equal(accepted ? ticket : null, WebLink.Parse(link.Replace("t=", "t=" + ticket)));
            // A ticket one character shorter, 42, is refused in every form.
            Assert.Null(WebLink.Parse(link.Replace("t=", "t=" + ticket.Substring(1))));
            // The --link argument follows the same rules.
            Assert.Equal(accepted ? ticket : null, WebLink.FromArgs(new[] { "--link", link.Replace("t=", "t=" + ticket) }));
        }

        [Fact]
        public void Handed_over_link_is_taken_once_and_only_while_fresh() {
            string inbox = Path.Combine(Fresh(), "link-inbox.json"), link = "priredor://login?v=1&t=" + new string('b', 43);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            Assert.True(LinkInbox.Write(link, now, inbox));
            // At 60 s the link is still fresh.
            Assert.Equal(new string('b', 43), LinkInbox.Consume(now.AddSeconds(60), inbox));
            // Taken once, the link is gone.
            Assert.Null(LinkInbox.Consume(now.AddSeconds(60), inbox));
            Assert.True(LinkInbox.Write(link, now, inbox));
            // At 121 s it is stale and not handed over.
            Assert.Null(LinkInbox.Consume(now.AddSeconds(121), inbox));
            // A link without a ticket is not written.
            Assert.False(LinkInbox.Write("priredor://login?v=1", now, inbox));
        }
    }
}
