using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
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
            // A fresh address on every sign-in, 10 of the GUID's 32 hex digits, so registrations
            // never collide across tests.
            Assert.True(await link.Authenticate("register", "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com", "correct horse", null), link.Detail);
            return link;
        }

        // The feedback form's send: the text, the diagnostics and a screenshot shrunk as the form takes it.
        static async Task<Web.Outcome> Ticket(Connection link, string text) {
            string png = Path.Combine(Folder(), "shot.png");
            using (var shot = new Bitmap(64, 48)) shot.Save(png);
            // The same shrinking the form applies before sending.
            byte[] jpeg = MainWindow.SupportImageFile(png);
            Assert.NotNull(jpeg);
            return await Web.Submit(link.Api, link.State.Token, "", "connect", text, true, new List<byte[]> { jpeg });
        }

        // The window's handlers on a window that is never shown, joined to the test's Connection.
        static MainWindow Window(Connection link) {
            var window = (MainWindow)FormatterServices.GetUninitializedObject(typeof(MainWindow));
            Members.Set(window, "link", link);
            return window;
        }

        // The window's job on a thread of its own. WinForms' context posts the dialog's awaits through
        // one control, made on the thread that first used it (maybe another test's): here, this one.
        internal static bool OnDialogThread(Action job) {
            var ui = new Thread(() => {
                var invoke = new Control();
                invoke.CreateControl();
                // Mono's WindowsFormsSynchronizationContext keeps the invoke control in this
                // private static field. Replacing it makes awaits post to this thread's control.
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, invoke);
                job();
            }) { IsBackground = true };
            // WinForms controls need an STA thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // 70 seconds, longer than Pump's one minute, so a dialog that times out still lets the
            // join finish; false means the job hung.
            return ui.Join(70000);
        }

        // A dialog shown until done (at most a minute), as Present shows it when the window has a preview hook.
        static void Pump(Form d, Func<bool> done) {
            // Show rather than ShowDialog, so this loop keeps control and can stop it.
            d.Show();
            for (var until = DateTime.UtcNow.AddMinutes(1); !done() && DateTime.UtcNow < until; Thread.Sleep(20)) Application.DoEvents();
            // The dialog may already have closed and disposed itself.
            if (!d.IsDisposed) d.Close();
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
            // Ticket ids increase across signed-in and guest submissions.
            Assert.True(guest.Id > sent.Id);
        }

        [Fact]
        public async Task J21_staff_answer_shows_unread_until_read_then_a_reply_and_solved_are_sent() {
            Connection link = await SignedIn();
            long id = (await Ticket(link, "网速慢")).Id;
            // The API server's stub route adds a staff reply to the ticket.
            using (var web = new WebClient()) web.DownloadString(api.Base + "/stub/support/" + id + "/reply?text=" + Uri.EscapeDataString("请换个线路试试"));
            var seen = new SupportSeen(link.State.CustomerID, Path.Combine(Folder(), "seen.json"));
            SupportTicket t = Mine(link, id);
            Assert.Equal(new[] { id }, seen.Fresh(new[] { t }));
            Assert.Contains(t.Replies, r => !r.Mine && r.Text == "请换个线路试试");
            // Opening the thread records it as read.
            seen.Mark(t, new[] { t });
            Assert.Empty(seen.Fresh(new[] { Mine(link, id) }));
            // Null means the reply text passes the form's check.
            Assert.Null(SupportThreads.Check("换了还是慢"));
            // Sent with surrounding spaces; the saved reply reads without them.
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
                // Null on success, the server error's name when the request is refused.
                try { link.Api(r, false).GetAwaiter().GetResult(); return null; } catch (ServerError e) { return e.Name; } } };
            string log = Path.Combine(api.Data, "telemetry.log");
            // The log is shared with other tests, so only lines added after this point are
            // compared.
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            telemetry.HelpImprove = false;
            Assert.Single(telemetry.Changes(new List<HealthItem> { new HealthItem { check = "service_running", state = "bad", culprit = "unknown", at = DateTimeOffset.UtcNow.ToUnixTimeSeconds() } }));
            // Opted out: nothing is sent and the log keeps its length.
            Assert.Equal(0, telemetry.FlushHealth("1.0.0", "Windows 10", "", "install-1"));
            Assert.Equal(before, File.Exists(log) ? File.ReadAllLines(log).Length : 0);
            telemetry.HelpImprove = true;
            // Opted in: the item queued while opted out is sent, and the queue empties.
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
            // The same version as the feed's is not newer.
            Assert.Null(await link.NewerRelease(new Version(91, 0, 0, 0)));
            UpdatePolicy.Installer installer = UpdatePolicy.InstallerOf(release);
            string path = await UpdatePolicy.Download(installer, Folder(), (got, total, speed) => { });
            Assert.True(UpdatePolicy.Matches(path, installer));
            // A minimum of 2.0.0 is above the current 1.0.0, so the update is forced. The file is
            // removed afterwards so other tests see a feed with no minimum.
            File.WriteAllText(Path.Combine(api.Data, "release", "release.json"), "{\"min\":\"2.0.0\"}");
            try { Assert.True(Connection.UpdateRequired(await link.NewerRelease(current), current)); }
            finally { File.Delete(Path.Combine(api.Data, "release", "release.json")); }
        }

        [Fact]
        public async Task J31_the_service_holds_the_session_through_the_update_until_it_is_given_back() {
            Connection link = await SignedIn();
            string pipe = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + ServiceBridge.PipeName);
            using (var service = new Service()) {
                try {
                    // .NET names a pipe's Unix socket CoreFxPipe_ plus the pipe name under the
                    // temp folder. Linking the test's path to the service's lets the client reach
                    // the service.
                    Assert.Equal(0, service.Run.Run("ln", "-sf \"" + Path.Combine(service.Run["TMPDIR"], "CoreFxPipe_" + ServiceBridge.PipeName) + "\" \"" + pipe + "\"").Code);
                    // Connected: RunUpdate takes the hold, and gives it back when the installer never starts.
                    link.Session = (string)service.Connect()["session_id"];
                    string hold = Path.Combine(service.Dir, "Runtime", "update.json");
                    // Null means the hold was taken.
                    Assert.Null(await link.HoldForUpdate());
                    Assert.Contains(link.Session, File.ReadAllText(hold));
                    await link.ReleaseUpdate(link.Session);
                    Assert.False(File.Exists(hold));
                } finally { File.Delete(pipe); }
            }
        }

        [Fact]
        public async Task J31_the_window_downloads_checks_and_starts_the_installer_with_the_clients_arguments() {
            Published("90.8.0");
            Connection link = await SignedIn();
            UpdatePolicy.Installer installer = UpdatePolicy.InstallerOf(await link.NewerRelease(new Version(1, 0, 0, 0)));
            MainWindow window = Window(link);
            window.PreviewDialog = d => Pump(d, () => d.IsDisposed || !d.Visible);
            using (var direct = new DirectHost())
            using (var run = new WinRun()) {
                // The client runs in the stand-in Windows, so the installer it starts inherits it.
                run.Env["PRIREDOR_DIRECT_HOSTS"] = direct.Address;
                run.Env["XDG_DATA_HOME"] = Path.Combine(run["HOME"], ".local", "share");   // Mono reads HOME once
                // Saved so the finally can put back each variable, or remove it where it was
                // unset.
                var before = run.Env.Keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
                foreach (var kv in run.Env) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
                try {
                    Members.Set(window, "launch", LaunchPrefs.Load());
                    Assert.True(OnDialogThread(() => window.RunUpdate(installer, false, false)));
                    string record = Path.Combine(run["ProgramFiles"], "Priredor", "install.json");
                    // Up to 90 seconds for the installer to write its record.
                    for (int i = 0; i < 900 && !File.Exists(record); i++) await Task.Delay(100);
                    Assert.Matches("\"install\":\"[0-9a-f]{16}\"", File.ReadAllText(record));
                } finally { foreach (var kv in before) Environment.SetEnvironmentVariable(kv.Key, kv.Value); }
            }
        }

        [Fact]
        public async Task J31_the_offer_s_size_row_and_the_offline_failure_show_their_whole_text() {
            Connection link = await SignedIn();
            UpdatePolicy.Installer installer = Published("90.9.0");
            MainWindow window = Window(link);
            Members.Set(window, "launch", LaunchPrefs.Load());
            // The offer's size row as the screen shows it a second on: no ink in the value's last column.
            Control value = null;
            bool inked = true;
            window.PreviewDialog = d => {
                var until = DateTime.UtcNow.AddSeconds(1);
                // The single | makes the assignment and Ink run once the second has passed, and
                // the predicate is then always true. Before that, && skips both.
                Pump(d, () => DateTime.UtcNow > until && (inked = Ink(value = ((Dialog)d).Body.Controls.OfType<TableLayoutPanel>().Single().Controls[1])) | true);
            };
            Assert.True(OnDialogThread(() => Members.Call(window, "OfferUpdate", installer, "1.0.0.0", new List<string> { "更快" })));
            Assert.False(inked, "the size row is cut: " + value.Text);
            // Not connected and offline (no direct host answers): the failure copy gets the lines it needs.
            Label status = null;
            window.PreviewDialog = d => Pump(d, () => (status = ((Dialog)d).Body.Controls.OfType<Label>().ElementAt(1)).Text.StartsWith("这台电脑现在连不上网"));
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Pointed at an empty folder for this call only, and restored afterwards.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder());
            try { Assert.True(OnDialogThread(() => window.RunUpdate(installer, false, false))); } finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
            Assert.StartsWith("这台电脑现在连不上网", status.Text);
            // The label must be at least as tall as its text wrapped at its width, so no line is
            // cut.
            Assert.True(status.Height >= TextRenderer.MeasureText(status.Text, status.Font, new Size(status.Width, 0), TextFormatFlags.WordBreak).Height, status.Text);
        }

        // Whether a control's last column on the screen differs from its first pixel (text reaching the edge).
        static bool Ink(Control c) {
            using (var column = new Bitmap(1, c.Height)) {
                // A one-pixel-wide copy of the control's last column as it is on the screen; the
                // control must be visible and uncovered.
                using (var g = Graphics.FromImage(column)) g.CopyFromScreen(c.PointToScreen(new Point(c.Width - 1, 0)), Point.Empty, column.Size);
                return Enumerable.Range(0, c.Height).Any(y => column.GetPixel(0, y) != column.GetPixel(0, 0));
            }
        }

        [Fact]
        public async Task J31_the_window_checks_every_five_minutes_until_the_feed_answers_then_every_six_hours() {
            Published("90.7.0");
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            MainWindow window = Window(await SignedIn());
            Members.Call(window, "StartTimers");
            // The timer StartTimers wires is the one the window's closing disposes.
            var closed = ((EventHandlerList)typeof(Component).GetProperty("Events", flags).GetValue(window))[typeof(Form).GetField("FormClosedEvent", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)];
            // The timer is read from the FormClosed handler's closure, so the test checks the very
            // timer the window disposes.
            var timer = (Timer)closed.Target.GetType().GetField("t").GetValue(closed.Target);
            Assert.True(timer.Enabled);
            // 300000 ms is five minutes.
            Assert.Equal(300000, timer.Interval);
            // Ticked by hand instead of waiting five minutes.
            typeof(Timer).GetMethod("OnTick", flags).Invoke(timer, new object[] { EventArgs.Empty });
            // Up to ten seconds for the feed's answer to change the interval.
            for (int i = 0; i < 100 && timer.Interval == 300000; i++) await Task.Delay(100);
            // 21600000 ms is six hours.
            Assert.Equal(21600000, timer.Interval);
            // The hidden window offers the newer release in a balloon.
            Assert.NotNull(Members.Get(window, "balloonAction"));
            // The window never closes, so its closing never disposes the timer.
            timer.Dispose();
        }

        [Fact]
        public async Task J32_repair_reinstalls_the_latest_release_when_none_is_newer() {
            Published("90.4.0");
            Connection link = await SignedIn();
            UpdatePolicy.Installer info = UpdatePolicy.InstallerOf(await link.LatestRelease());
            Assert.NotNull(info);
            // With the latest version installed, NewerRelease gives null, so repair has to ask
            // LatestRelease.
            Assert.Null(await link.NewerRelease(new Version(info.Version)));
        }

        [Fact]
        public async Task J33_about_names_the_newer_release_from_the_feed() {
            string latest = Published("90.6.0").Version;
            MainWindow window = Window(await SignedIn());
            string shown = null;
            // The About dialog shown as ShowAbout shows it, read once the feed has answered.
            window.PreviewDialog = d => Pump(d, () => (shown = ((Dialog)d).Body.Controls.OfType<Label>().First(l => l.Text.StartsWith("更新：")).Text) != "更新：正在检查…");
            Assert.True(OnDialogThread(window.ShowAbout));
            Assert.Equal("更新：有新版本 " + latest, shown);
        }
    }
}
