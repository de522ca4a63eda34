using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Priredor.Tests {
    // The support, telemetry and update jobs through Connection and the classes MainWindow calls,
    // against the same API server stand-in as the download rules (UpdatePolicy.Hosts is read once).
    public partial class SupportUpdateTests {
        static readonly string Core = Path.Combine(WinRun.Repo, "stubs", "core", "bin");

        // Signed in as the MainWindow constructor joins the Connection, with the state in a folder of its own.
        static async Task<Connection> SignedIn() {
            var link = new Connection(new SecureState(Path.Combine(Folder(), "state.dpapi"), false),
                new GoBridge(Path.Combine(Core, "priredor-client.exe")), new ServiceBridge(), RoutingPrefs.Load());
            Assert.True(await link.Authenticate("register", "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com", "correct horse", null), link.Detail);
            return link;
        }

        // The feedback form's send: the text, the diagnostics and a screenshot shrunk as the form takes it.
        static async Task<Web.Outcome> Ticket(Connection link, string text) {
            string png = Path.Combine(Folder(), "shot.png");
            using (var shot = new Bitmap(64, 48)) shot.Save(png);
            byte[] jpeg = MainWindow.SupportImageFile(png);
            Assert.NotNull(jpeg);
            return await Web.Submit(link.Api, link.State.Token, "", "connect", text, true, new List<byte[]> { jpeg });
        }

        static SupportTicket Mine(Connection link, long id) =>
            SupportThreads.Parse(link.Api(SupportThreads.MineRequest(link.State.Token), true).GetAwaiter().GetResult()).Tickets.Single(t => t.Id == id);

        [Fact]
        public async Task J20_ticket_is_sent_with_its_screenshot_signed_in_and_as_a_guest_signed_out() {
            Connection link = await SignedIn();
            Web.Outcome sent = await Ticket(link, "连不上，一直转圈");
            Assert.Equal(Web.SubmitResult.Accepted, sent.Result);
            Assert.Null(sent.Error);
            Assert.Equal(1, Mine(link, sent.Id).Shots);
            // Signed out, the form sends through the core beside the app.
            foreach (string f in Directory.GetFiles(Core).Where(f => !File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(f)))))
                File.Copy(f, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(f)));
            Assert.Equal(Web.SubmitResult.Refused, ApiSession.SubmitMailerTicket("not-an-email", "other", "hello").Result);
            Web.Outcome guest = ApiSession.SubmitMailerTicket("guest@example.com", "other", "登录不了");
            Assert.Equal(Web.SubmitResult.Accepted, guest.Result);
            Assert.True(guest.Id > sent.Id);
        }

        [Fact]
        public async Task J21_staff_answer_shows_unread_until_read_then_a_reply_and_solved_are_sent() {
            Connection link = await SignedIn();
            long id = (await Ticket(link, "网速慢")).Id;
            using (var web = new WebClient()) web.DownloadString(api.Base + "/stub/support/" + id + "/reply?text=" + Uri.EscapeDataString("请换个线路试试"));
            var seen = new SupportSeen(link.State.CustomerID, Path.Combine(Folder(), "seen.json"));
            SupportTicket t = Mine(link, id);
            Assert.Equal(new[] { id }, seen.Fresh(new[] { t }));
            Assert.Contains(t.Replies, r => !r.Mine && r.Text == "请换个线路试试");
            // Opening the thread records it as read.
            seen.Mark(t, new[] { t });
            Assert.Empty(seen.Fresh(new[] { Mine(link, id) }));
            Assert.Null(SupportThreads.Check("换了还是慢"));
            Assert.NotNull((await link.Api(SupportThreads.ReplyRequest(link.State.Token, id, " 换了还是慢 "), false))["reply"]);
            Assert.Equal("processing", Mine(link, id).State);
            await link.Api(SupportThreads.FeedbackRequest(link.State.Token, id, true), false);
            t = Mine(link, id);
            Assert.Equal("resolved", t.State);
            Assert.Contains(t.Replies, r => r.Mine && r.Text == "换了还是慢");
        }

        [Fact]
        public async Task Telemetry_sends_nothing_when_opted_out_and_the_queued_health_when_allowed() {
            Connection link = await SignedIn();
            // As Telemetry.Begin wires the window's own queue to the Connection.
            var telemetry = new Telemetry(Folder()) { Token = () => link.State.Token, Send = r => {
                try { link.Api(r, false).GetAwaiter().GetResult(); return null; } catch (ServerError e) { return e.Name; } } };
            string log = Path.Combine(api.Data, "telemetry.log");
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            telemetry.HelpImprove = false;
            Assert.Single(telemetry.Changes(new List<HealthItem> { new HealthItem { check = "service_running", state = "bad", culprit = "unknown", at = DateTimeOffset.UtcNow.ToUnixTimeSeconds() } }));
            Assert.Equal(0, telemetry.FlushHealth("1.0.0", "Windows 10", "", "install-1"));
            Assert.Equal(before, File.Exists(log) ? File.ReadAllLines(log).Length : 0);
            telemetry.HelpImprove = true;
            Assert.Equal(1, telemetry.FlushHealth("1.0.0", "Windows 10", "", "install-1"));
            Assert.Empty(telemetry.PendingHealth());
            Assert.Contains("service_running", File.ReadAllLines(log).Last());
        }

        [Fact]
        public async Task J31_version_feed_offers_the_release_downloads_it_checked_and_a_minimum_forces_it() {
            Published("91.0.0");
            Connection link = await SignedIn();
            var current = new Version(1, 0, 0, 0);
            Dictionary<string, object> release = await link.NewerRelease(current);
            Assert.True(link.VersionAnswered);
            Assert.Equal("91.0.0", release["version"]);
            Assert.False(Connection.UpdateRequired(release, current));
            Assert.Null(await link.NewerRelease(new Version(91, 0, 0, 0)));
            UpdatePolicy.Installer installer = UpdatePolicy.InstallerOf(release);
            string path = await UpdatePolicy.Download(installer, Folder(), (got, total, speed) => { });
            Assert.True(UpdatePolicy.Matches(path, installer));
            File.WriteAllText(Path.Combine(api.Data, "release", "release.json"), "{\"min\":\"2.0.0\"}");
            try { Assert.True(Connection.UpdateRequired(await link.NewerRelease(current), current)); }
            finally { File.Delete(Path.Combine(api.Data, "release", "release.json")); }
        }
    }
}
