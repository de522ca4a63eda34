using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static Priredor.Tests.Members;

namespace Priredor.Tests {
    /// <summary>The Claude tab's rules on profile folders the tests make: the moves between
    /// accounts and their failure codes, the sign-in read from a profile's cookie database
    /// (Debian's SQLite) and IndexedDB, and when Claude Code counts as at work.</summary>
    [Collection("BrinoTra service")]
    public class ClaudeTests : IDisposable {
        readonly string dir = Path.Combine(Path.GetTempPath(), "claude-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        string Live => Path.Combine(dir, "Claude");
        string Store => Path.Combine(dir, "store");
        static readonly string A = new string('a', 32), B = new string('b', 32);

        // The client's own folders (%LOCALAPPDATA%, %APPDATA%: Mono reads them from XDG_*) in the test's.
        readonly Dictionary<string, string> before = new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME" }.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        public ClaudeTests() {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("WINSTATE", Path.Combine(dir, "winstate"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "roaming"));
        }
        public void Dispose() {
            foreach (var kv in before) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            try { Directory.Delete(dir, true); } catch { }
        }

        // A profile as Claude Desktop leaves it: cookie database, and the email in IndexedDB.
        void Profile(string folder, string email, long expiresUtc) {
            Directory.CreateDirectory(Path.Combine(folder, "Network"));
            Sqlite.Exec(Path.Combine(folder, "Network", "Cookies"),
                "create table cookies(host_key text, name text, value text, expires_utc integer)",
                "insert into cookies values('.claude.ai','sessionKey','', " + expiresUtc + ")");
            var idb = Directory.CreateDirectory(Path.Combine(folder, "IndexedDB", "https_claude.ai_0.indexeddb.leveldb")).FullName;
            File.WriteAllBytes(Path.Combine(idb, "000003.log"), Encoding.ASCII.GetBytes("\x01{\"account\":{\"email_address\":\"" + email + "\"}}"));
        }
        static long Webkit(DateTime t) => (t - new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10;

        ClaudeProfiles Profiles() => new ClaudeProfiles(Live, Store) { Trash = null, Undoable = _ => false };

        ClaudeAccounts Accounts(params ClaudeAccount[] list) {
            var install = new ClaudeInstall { Live = Live, Kind = "none", Inside = new[] { Path.Combine(dir, "AnthropicClaude") } };
            return new ClaudeAccounts(new ClaudeAccountList { Accounts = list.ToList() }, Profiles(), new ClaudeDesktopApp(install)) { ListPath = Path.Combine(dir, "accounts.json") };
        }

        // Ann signed in to Claude now, Bob's profile in the store.
        ClaudeAccounts AnnInUseBobStored() {
            Profile(Live, "ann@example.com", 0);
            Profile(Path.Combine(Store, B), "bob@example.com", 0);
            var claude = Accounts(new ClaudeAccount { Id = A, Email = "ann@example.com" }, new ClaudeAccount { Id = B, Email = "bob@example.com" });
            claude.List.Current = A;
            return claude;
        }

        [Fact]
        public void Sign_in_is_read_from_the_cookie_database_and_the_email_from_IndexedDB() {
            Profile(Live, "Ann@Example.com", Webkit(DateTime.UtcNow.AddDays(20)));
            Assert.True(ClaudeProfiles.SignedIn(Live, DateTime.UtcNow));
            Assert.Equal("ann@example.com", ClaudeProfiles.Email(Live));
            Assert.False(ClaudeProfiles.SignedIn(Live, DateTime.UtcNow.AddDays(30)));    // the key ran out
            Assert.Equal(DateTime.UtcNow.AddDays(20).Date, ClaudeSKFound.Read(Live).Expires.Date);

            // A database that cannot be read leaves the cached email to decide.
            File.WriteAllText(Path.Combine(Live, "Network", "Cookies"), "not a database");
            Assert.True(ClaudeProfiles.SignedIn(Live, DateTime.UtcNow));
            // The serialized form: a quote, a varint length, the bytes.
            Assert.Equal("bo@x.io", ClaudeProfiles.EmailInCache(Encoding.ASCII.GetBytes("..email_address\"\x07" + "bo@x.io..")));
        }

        [Fact]
        public void Switching_moves_the_live_folder_into_the_store_and_the_other_account_in() {
            var claude = AnnInUseBobStored();

            Assert.True(claude.Open(B, out var error), error?.ToString());
            Assert.Equal(B, claude.List.Current);
            Assert.Equal("bob@example.com", ClaudeProfiles.Email(Live));
            Assert.Equal("ann@example.com", ClaudeProfiles.Email(Path.Combine(Store, A)));
            Assert.Equal(B, ClaudeAccountList.Load(claude.ListPath).Current);
            Assert.Equal("signed_in", claude.NoteEmail().Kind);

            // Removing the account in use parks and discards it: Claude is left signed out.
            claude.Remove(B);
            Assert.False(Directory.Exists(Live));
            Assert.Null(claude.List.Current);
            Assert.Single(Directory.GetDirectories(Path.Combine(Store, "discarded")), d => Path.GetFileName(d).StartsWith(B));
        }

        [Fact]
        public void Switching_quits_Claude_swaps_the_profiles_and_Claude_starts_again_on_the_other_account() {
            var home = Directory.CreateDirectory(Path.Combine(dir, "AnthropicClaude")).FullName;
            foreach (var f in new[] { "claude.exe", "claude.exe.config" })
                File.Copy(Path.Combine(WinRun.Repo, "stubs", "claude-desktop", "bin", f), Path.Combine(home, f));
            Environment.SetEnvironmentVariable("APPDATA", dir);   // Claude keeps its profile in %APPDATA%\Claude, which is Live
            Directory.CreateDirectory(Path.Combine(dir, "winstate"));
            File.WriteAllText(Path.Combine(dir, "winstate", "claude-sign-in"), "bob@example.com\n");   // who signs in next
            Profile(Live, "ann@example.com", Webkit(DateTime.UtcNow.AddDays(10)));
            var install = new ClaudeInstall { Exe = Path.Combine(home, "claude.exe"), Live = Live, Kind = "squirrel", Inside = new[] { home } };
            var claude = new ClaudeAccounts(new ClaudeAccountList { Accounts = { new ClaudeAccount { Id = A, Email = "ann@example.com" }, new ClaudeAccount { Id = B } }, Current = A },
                Profiles(), new ClaudeDesktopApp(install)) { ListPath = Path.Combine(dir, "accounts.json") };
            try {
                Assert.True(claude.Desktop.Start(out var error), error?.ToString());
                Assert.True(Within(10, () => claude.Desktop.Running));

                Assert.True(claude.Open(B, out error), error?.ToString());
                Assert.False(claude.Desktop.Running);
                Assert.True(claude.RestartPending);
                Assert.Equal("ann@example.com", ClaudeProfiles.Email(Path.Combine(Store, A)));

                Assert.True(claude.Desktop.Start(out error), error?.ToString());
                Assert.True(Within(10, () => claude.NoteEmail().Kind == "signed_in"));
                Assert.Equal("bob@example.com", claude.List.Find(B).Email);
                Assert.False(claude.RestartPending);
            } finally { claude.Desktop.Quit(TimeSpan.FromSeconds(10)); }
        }
        static bool Within(int seconds, Func<bool> done) {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; System.Threading.Thread.Sleep(200)) if (done()) return true;
            return done();
        }

        [Fact]
        public void A_second_account_signed_in_with_an_email_already_saved_is_a_duplicate_and_nothing_moves() {
            Profile(Live, "ann@example.com", 0);
            var claude = Accounts(new ClaudeAccount { Id = A, Email = "ann@example.com" }, new ClaudeAccount { Id = B });
            claude.List.Current = B;   // the new account, whose sign-in used ann's email again
            var signIn = claude.NoteEmail();
            Assert.Equal("duplicate", signIn.Kind);
            Assert.Equal(A, signIn.Other);

            Assert.False(claude.Open(A, out var error));
            Assert.Equal("twin", error.Message);
            Assert.True(Directory.Exists(Live));

            // Taking over: the live profile becomes ann's.
            Assert.True(claude.TakeOver(A, "", out error), error?.ToString());
            Assert.Equal(A, claude.List.Current);
            Assert.Throws<ClaudeProfileException>(() => claude.Add("again", null, adopt: true));
        }

        [Fact]
        public void A_web_sign_in_becomes_the_accounts_web_folder_unless_its_email_is_another_accounts() {
            var claude = Accounts(new ClaudeAccount { Id = A, Email = "ann@example.com" }, new ClaudeAccount { Id = B });
            claude.Web = new ClaudeWeb(null, Path.Combine(dir, "web"));
            string login = claude.Web.LoginFolder;

            claude.PrepareWebLogin(B, null, out var error, false, false);        // the window was closed first
            Assert.IsType<ClaudeCancelled>(error);

            Profile(Path.Combine(login, "Default"), "ann@example.com", 0);        // signed in with ann's email again
            claude.PrepareWebLogin(B, login, out error, false, false);
            Assert.Equal("duplicate", error.Message);
            Assert.True(Directory.Exists(login));
            Assert.Null(claude.List.Find(B).Email);

            claude.ClearWebCopy();
            Profile(Path.Combine(login, "Default"), "Bob@Example.com", 0);
            claude.PrepareWebLogin(B, login, out error, false, true);
            Assert.Null(error);
            Assert.False(Directory.Exists(login));
            Assert.Equal("bob@example.com", ClaudeProfiles.Email(Path.Combine(claude.Web.Folder(B), "Default")));
            Assert.Equal("bob@example.com", ClaudeAccountList.Load(claude.ListPath).Find(B).Email);
        }

        [Fact]
        public void A_login_credential_is_kept_only_from_a_profile_signed_in_as_that_account() {
            Profile(Live, "ann@example.com", Webkit(DateTime.UtcNow.AddDays(10)));
            var claude = Accounts(new ClaudeAccount { Id = A, Email = "ann@example.com" }, new ClaudeAccount { Id = B, Email = "bob@example.com" });
            claude.SK = Path.Combine(dir, "claude-sk.json");
            claude.List.Current = B;   // Live holds ann's sign-in, while bob is taken as current
            var entry = ClaudeSKFound.Read(Live).Entry(B, DateTime.UtcNow);
            var twin = Assert.Throws<ClaudeProfileException>(() => claude.KeepSessionKey(claude.List.Find(B), entry));
            Assert.Equal("twin", twin.Message);
            Assert.Equal(A, twin.Detail);
            Assert.Empty(claude.KeptKeys());

            claude.List.Current = A;
            Assert.True(claude.KeepSessionKey(claude.List.Find(A), ClaudeSKFound.Read(Live).Entry(A, DateTime.UtcNow)));
            Assert.Equal(9, claude.KeptKeys()[A].DaysLeft(DateTime.UtcNow));
        }

        [Fact]
        public void Moves_fail_with_their_codes_and_put_the_parked_profile_back() {
            var p = Profiles();
            Directory.CreateDirectory(Live);
            Assert.Equal("unknown_current", Assert.Throws<ClaudeProfileException>(() => p.Park(null)).Message);
            Directory.CreateDirectory(Path.Combine(Store, A));
            Assert.Equal("storage", Assert.Throws<ClaudeProfileException>(() => p.Park(A)).Message);   // never over a stored copy

            // The stored profile is held open: every try fails, and the parked one goes back.
            Directory.CreateDirectory(Path.Combine(Store, B));
            Directory.Delete(Path.Combine(Store, A));
            int tries = 0;
            p.MoveWait = 1;
            p.MoveFolder = (from, to) => { if (from.EndsWith(B)) { tries++; throw new IOException("in use"); } Directory.Move(from, to); };
            Assert.Equal("storage", Assert.Throws<ClaudeProfileException>(() => p.Use(A, B)).Message);
            Assert.Equal(6, tries);
            Assert.Equal("in use", p.LastFailure.Substring(p.LastFailure.Length - 6));
            Assert.True(Directory.Exists(Live));
            Assert.Equal("move", p.Step);

            // Across disks there is no retry, and the code says why.
            p.MoveFolder = (from, to) => throw new IOException("other disk", unchecked((int)0x80070011));
            Assert.Throws<ClaudeProfileException>(() => p.Use(A, B));
            Assert.Equal(ClaudeProfiles.NotSameVolume, p.LastFailure);
        }

        [Fact]
        public void Removing_deletes_deep_and_read_only_folders_without_following_links_and_discard_uses_the_bin() {
            var p = new ClaudeProfiles(Live, Store);
            var deep = Path.Combine(Store, A, string.Join("/", Enumerable.Repeat("deep-folder-name", 20)));
            Directory.CreateDirectory(deep);
            File.WriteAllText(Path.Combine(deep, "f"), "x");
            File.SetAttributes(Path.Combine(deep, "f"), FileAttributes.ReadOnly);
            var outside = Directory.CreateDirectory(Path.Combine(dir, "outside")).FullName;
            File.WriteAllText(Path.Combine(outside, "keep"), "x");
            using (var ln = System.Diagnostics.Process.Start("ln", "-s \"" + outside + "\" \"" + Path.Combine(Store, A, "link") + "\"")) ln.WaitForExit();
            p.Remove(A);
            Assert.False(Directory.Exists(Path.Combine(Store, A)));
            Assert.True(File.Exists(Path.Combine(outside, "keep")));

            Directory.CreateDirectory(Path.Combine(Store, B));
            p.Undoable = _ => true;
            p.Discard(B);
            Assert.False(p.Kept);
            Assert.Single(Directory.GetDirectories(Path.Combine(dir, "winstate", "recyclebin")));
        }

        [Fact]
        public void Claude_Code_is_at_work_while_a_tool_runs_it_uses_the_CPU_or_its_transcript_was_just_written() {
            const string id = "0123abcd-0000-0000-0000-00000000beef";
            var procs = ClaudeWork.Parse(new[] {
                Tuple.Create(10, 1, @"C:\Users\u\AppData\Roaming\npm\node_modules\claude-code\claude.exe", "claude --resume " + id.ToUpperInvariant()),
                Tuple.Create(11, 10, @"C:\Windows\bash.exe", @"bash -c 'source C:\Users\u\.claude\shell-snapshots\s.sh'"),
                Tuple.Create(12, 1, @"C:\Users\u\claude-code\claude.exe", "claude"),
                Tuple.Create(13, 1, @"C:\Program Files\claude-code\node.exe", "node claude"),
                Tuple.Create(14, 1, @"C:\Users\u\AppData\Local\AnthropicClaude\claude.exe", "claude"),
            });
            Assert.Equal(new[] { 10, 12 }, procs.Select(p => p.Pid));
            Assert.Equal(id, procs[0].Session);
            Assert.True(procs[0].Command);
            Assert.False(procs[1].Command);

            var now = DateTime.UtcNow;
            var quiet = new ClaudeWork.Proc { Pid = 1, Session = id };
            var busyCpu = new ClaudeWork.Proc { Pid = 2, Cpu = ClaudeWork.Cpu };
            Func<string, DateTime?> written = s => s == id ? now.AddSeconds(-50) : (DateTime?)null;
            Assert.Equal(new[] { 2 }, ClaudeWork.Busy(new List<ClaudeWork.Proc> { quiet, busyCpu }, now, written, () => now).Select(p => p.Pid));
            // Its own transcript written within 45 s; without a session id, any transcript counts.
            Assert.Single(ClaudeWork.Busy(new List<ClaudeWork.Proc> { quiet }, now.AddSeconds(-10), written, () => null));
            Assert.Single(ClaudeWork.Busy(new List<ClaudeWork.Proc> { new ClaudeWork.Proc() }, now, written, () => now.AddSeconds(-44)));
        }

        static readonly string Core = Path.Combine(WinRun.Repo, "stubs", "core", "bin", "priredor-client.exe");
        static Connection Link(string data, string core) =>
            new Connection(new SecureState(Path.Combine(data, "state.dpapi"), false), new GoBridge(core), new ServiceBridge(), RoutingPrefs.Load());

        [Fact]
        public async Task J39_after_the_profiles_are_swapped_the_session_goes_on_the_accounts_own_line() {
            string exit = "198.51.100." + new Random().Next(1, 255), lines = Environment.GetEnvironmentVariable("PRIREDOR_LINES");
            using (var service = new Service()) {
                // The service on a line whose exit is public (RFC 5737): the client's exit check
                // passes, and nothing here dials it (the sing-box stand-in answers the probe).
                service.Run.Sc("stop BrinoTra");
                Assert.True(Within(10, () => !service.Running("BrinoTra.exe")));
                service.Run.Env["PRIREDOR_LINES"] = exit + ":443";
                Assert.Equal(0, service.Run.Sc("start BrinoTra").Code);
                Assert.True(Within(20, () => { try { return service.Ask("{\"op\":\"status\"}").ContainsKey("state"); } catch { return false; } }));
                Environment.SetEnvironmentVariable("PRIREDOR_LINES", exit + ":443");
                string api = Directory.CreateDirectory(Path.Combine(dir, "api")).FullName;
                File.WriteAllText(Path.Combine(api, "lines.json"), "[{\"id\":\"residential\",\"name\":\"日本共享住宅\",\"kind\":\"shared\",\"requires\":\"vip\",\"endpoint\":\"" + exit
                    + ":443\",\"server_public_key\":\"" + Service.Key + "\",\"prefix\":\"10.8.0.\",\"dns\":\"10.8.0.1\",\"expected_exit_ipv4\":\"" + exit + "\"}]");
                var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(WinRun.Repo, "stubs", "server", "bin", "priredor-server.exe") + "\" " + port + " \"" + api + "\"") {
                    UseShellExecute = false, RedirectStandardOutput = true });
                server.StandardOutput.ReadLine();
                string pipe = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + ServiceBridge.PipeName), core = Path.Combine(dir, "priredor-client");
                File.WriteAllText(core, "#!/bin/sh\nexport PRIREDOR_API_BASE=http://127.0.0.1:" + port + " PRIREDOR_PROBE_URL=" + service.Run["PRIREDOR_PROBE_URL"] + "\nexec mono \"" + Core + "\" \"$@\"\n");
                try {
                    Assert.Equal(0, service.Run.Run("chmod", "+x \"" + core + "\"").Code);
                    Assert.Equal(0, service.Run.Run("ln", "-sf \"" + Path.Combine(service.Run["TMPDIR"], "CoreFxPipe_" + ServiceBridge.PipeName) + "\" \"" + pipe + "\"").Code);
                    var link = Link(dir, core);
                    Assert.True(await link.Authenticate("register", "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com", "correct horse", null), link.Detail);
                    var claude = AnnInUseBobStored();
                    claude.List.Find(B).Line = "residential";
                    // As SwitchClaude: the profiles swapped, then ConnectLine → ConnectLineTo → ConnectSilent.
                    Assert.True(claude.Open(B, out var error), error?.ToString());
                    Assert.False(await link.ConnectSilent(link.Lines.FirstOrDefault(l => l.Id == "dedicated")));   // a line the list lacks
                    Assert.True(await link.ConnectSilent(link.Lines.FirstOrDefault(l => l.Id == claude.List.Find(B).Line)), link.LastError);
                    Assert.Equal(exit, link.ConnectedExit);
                    Assert.Equal(true, service.Ask("{\"op\":\"status\"}")["handshake_verified"]);   // the service's connected state
                } finally {
                    Environment.SetEnvironmentVariable("PRIREDOR_LINES", lines);
                    File.Delete(pipe);
                    try { server.Kill(); } catch { }
                }
            }
        }

        [Fact]
        public async Task J45_the_usage_card_shows_the_command_line_Claudes_use_counted_by_the_core() {
            string home = Directory.CreateDirectory(Path.Combine(dir, ".claude", "projects", "p")).Parent.Parent.FullName;
            Func<double, string> login = hours => "{\"claudeAiOauth\":{\"accessToken\":\"t\",\"subscriptionType\":\"pro\",\"expiresAt\":" + DateTimeOffset.UtcNow.AddHours(hours).ToUnixTimeMilliseconds() + "}}";
            File.WriteAllText(Path.Combine(home, ".credentials.json"), login(-1));
            File.WriteAllText(Path.Combine(dir, ".claude.json"), "{\"oauthAccount\":{\"emailAddress\":\"ann@example.com\"}}");
            var at = DateTime.UtcNow.AddHours(-1);
            Func<DateTime, int, string> answer = (t, tokens) => "{\"timestamp\":\"" + t.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") + "\",\"message\":{\"usage\":{\"input_tokens\":" + tokens / 2 + ",\"output_tokens\":" + tokens / 2 + "}}}";
            File.WriteAllLines(Path.Combine(home, "projects", "p", "s.jsonl"), new[] { answer(at, 250000), "{\"type\":\"user\"}", answer(at.AddDays(-2), 250000), answer(at.AddDays(-8), 900000) });
            var link = Link(dir, Core);

            var result = await link.ClaudeUsage(home);     // the login ran out
            Assert.Equal("claude_signed_out", result.Error);

            File.WriteAllText(Path.Combine(home, ".credentials.json"), login(5));
            result = await link.ClaudeUsage(home);
            Assert.True(result.OK, result.Error + " " + result.Detail);
            var shown = ClaudeUsageShown.Parse(result.Data, DateTime.UtcNow, TimeZoneInfo.Utc);
            Assert.Equal("ann@example.com", shown.Email);
            Assert.Equal(new[] { 0.25, 0.05 }, shown.Rows.Select(r => Math.Round(r.Used, 4)));
            Assert.EndsWith(at.AddHours(5).ToString("HH:mm") + " 重置", shown.Rows[0].Text);
        }

        [Fact]
        public void J40_the_web_window_opens_on_the_accounts_own_folder_and_a_switch_closes_it_first() {
            var claude = AnnInUseBobStored();
            claude.Web = new ClaudeWeb(null, Path.Combine(dir, "web"));
            claude.OpenWeb(A, out var error);                       // no browser on this PC
            Assert.Equal("browser", error.Message);

            // The browser stand-in: the Claude Desktop one, copied as chrome.exe.
            var chrome = Directory.CreateDirectory(Path.Combine(dir, "Chrome")).FullName;
            foreach (var f in new[] { "", ".config" })
                File.Copy(Path.Combine(WinRun.Repo, "stubs", "claude-desktop", "bin", "claude.exe" + f), Path.Combine(chrome, "chrome.exe" + f));
            Directory.CreateDirectory(Path.Combine(dir, "winstate"));
            File.WriteAllText(Path.Combine(dir, "winstate", "claude-sign-in"), "ann@example.com\n");
            claude.Web = new ClaudeWeb(Path.Combine(chrome, "chrome.exe"), Path.Combine(dir, "web"));
            try {
                claude.OpenWeb(A, out error);
                Assert.Null(error);
                Assert.True(Within(10, () => claude.Web.OpenIds.Contains(A)));
                Assert.True(Within(10, () => ClaudeProfiles.Email(Path.Combine(claude.Web.Folder(A), "Default")) == "ann@example.com"));
                Assert.True(claude.Open(B, out error), error?.ToString());
                Assert.Empty(claude.Web.OpenIds);
            } finally { claude.Web.Close(null, 5000); }
        }

        [Fact]
        public void J46_unified_sessions_follow_a_switch_and_go_back_when_turned_off_and_the_command_line_login_follows_the_account() {
            Func<string, string, long, string> session = (folder, name, at) => {
                Directory.CreateDirectory(Path.Combine(folder, "claude-code-sessions"));
                var path = Path.Combine(folder, "claude-code-sessions", name + ".json");
                File.WriteAllText(path, "{\"sessionId\":\"" + name + "\",\"title\":\"" + name + "\",\"lastActivityAt\":" + at + "}");
                return path;
            };
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var claude = AnnInUseBobStored();
            session(Live, "report", now);
            session(Path.Combine(Store, B), "report", now - 60000);      // bob's older copy
            var home = Directory.CreateDirectory(Path.Combine(dir, ".claude")).FullName;
            File.WriteAllText(Path.Combine(home, ".credentials.json"), "ann's login");
            claude.Terminal = new ClaudeTerminal(home);
            var ledger = new ClaudeSessionLedger(Path.Combine(dir, "ledger"));

            // Turned off, a switch carries nothing.
            Assert.True(claude.Open(B, out var error), error?.ToString());
            Assert.Equal(0, ClaudeSessionCarry.AfterSwitch(claude, B, new ClaudeSessionSettings(), ledger));
            Assert.False(File.Exists(Path.Combine(home, ".credentials.json")));   // bob has no command-line login yet
            Assert.True(claude.Open(A, out error), error?.ToString());
            Assert.Equal("ann's login", File.ReadAllText(Path.Combine(home, ".credentials.json")));

            var unified = new ClaudeSessionSettings { Unified = true };
            Assert.True(claude.Open(B, out error), error?.ToString());
            Assert.Equal(1, ClaudeSessionCarry.AfterSwitch(claude, B, unified, ledger));
            Assert.Equal(now, new DateTimeOffset(ClaudeCodeSession.All(Live).Single().LastActive).ToUnixTimeMilliseconds());
            // While bob's folder can't be found, his entry and its backup are kept for the next restore.
            Assert.Equal(0, ledger.Restore(id => null));
            // Turning it off takes back what was carried and not used since: bob's copy returns.
            Assert.Equal(1, ledger.Restore(claude.Profile));
            Assert.Equal(now - 60000, new DateTimeOffset(ClaudeCodeSession.All(Live).Single().LastActive).ToUnixTimeMilliseconds());
        }

        // The window itself, never shown, on a thread of its own: its Claude tab on the test's
        // accounts, and each dialog it presents handed to `answer`.
        void OnWindow(ClaudeAccounts claude, Action<Dialog> answer, Action<MainWindow> job) {
            claude.ListPath = null;   // as ClaudeAccounts.Standard: the window saves to the default list
            InWindow(window => {
                Set(window, "claude", claude);
                window.PreviewDialog = d => answer((Dialog)d);
                job(window);
            });
        }
        internal static void InWindow(Action<MainWindow> job) {
            Exception failed = null;
            Assert.True(SupportUpdateTests.OnDialogThread(() => {
                MainWindow window = null;
                try {
                    window = new MainWindow();
                    job(window);
                } catch (Exception e) { failed = e; }
                finally { if (window != null) { ((IDisposable)Get(window, "tray")).Dispose(); window.Dispose(); } }
            }));
            if (failed != null) throw new Exception("on the window", failed);
        }
        // An awaited handler, its continuations run by the window thread's messages.
        internal static void Wait(object task) {
            var t = (Task)task;
            for (var until = DateTime.UtcNow.AddSeconds(30); !t.IsCompleted && DateTime.UtcNow < until; System.Threading.Thread.Sleep(10)) Application.DoEvents();
            t.GetAwaiter().GetResult();
        }
        // A handler run to its end, each message box it shows answered.
        internal static void Answering(DialogResult answer, Func<object> handler) {
            var box = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
            box.Tick += delegate { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.DialogResult = answer; };
            Wait(handler());
            box.Dispose();
        }
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        static void Click(Control button) => typeof(Control).GetMethod("OnClick", Own).Invoke(button, new object[] { EventArgs.Empty });
        static void Click(Dialog d, string button) => Click(All(d).OfType<FlatButton>().Single(b => b.Text == button));
        static void Press(MainWindow w, string button) => Click((Control)Get(w, button));
        // The sheet's warning: ClaudeWarn's label, added just before the sheet's button.
        static string Warned(Dialog d) => d.Body.Controls[d.Body.Controls.Count - 2].Text;
        // The lines the window offers: the built-in Japanese one and one in the US.
        static void TwoLines(MainWindow w) =>
            w.Link.Lines = new List<ServerLine> { ServerLines.Builtin()[0], new ServerLine { Id = "us-home", Name = "美国住宅", Kind = "shared", Region = "us", Exit = "", Note = "", Available = true } };
        // Signed in, the Claude tab shown (its usage card is J45's).
        static void OnClaudeTab(MainWindow w) {
            TwoLines(w);
            w.Link.State = new DeviceState { Token = "t" };
            Set(w, "claudeUsageAsked", DateTime.UtcNow);
            Set(w, "Tab", MainTab.Claude);
            w.Render();
        }
        string SavedList => Path.Combine(dir, "local", "Priredor", "claude-accounts.json");

        [Fact]
        public void J38_adopting_keeps_the_account_Claude_is_signed_in_to_on_its_line_and_a_second_adoption_is_refused() {
            Profile(Live, "bob@example.com", 0);
            var claude = Accounts(new ClaudeAccount { Id = A, Email = "ann@example.com" });   // ann saved, Claude signed in as bob
            var warned = new List<string>();
            OnWindow(claude, d => {
                All(d).OfType<InputBox>().Single().Box.Text = " 工作 ";
                All(d).OfType<ClaudeLinePickerView>().Single().Pick("us-home");
                Click(d, "加进来");
                warned.Add(d.IsDisposed ? "closed" : Warned(d));
            }, w => {
                TwoLines(w);
                Assert.True(claude.StrayAccount);
                Press(w, "claudeAdd");                        // a profile no saved account owns: the sheet adopts it
                var added = ((ClaudeAccounts)Get(w, "claude")).List;
                ClaudeAccount bob = added.Find(added.Current);
                Assert.Equal(new object[] { "bob@example.com", "工作", "us-home" }, new object[] { bob.Email, bob.Label, bob.Line });
                Assert.Equal(bob.Id, ClaudeAccountList.Load(SavedList).Current);
                Assert.Equal("已加进来。", Get(w, "claudeNote"));
                Assert.Equal("closed", warned.Single());

                Press(w, "claudeAdopt");                      // an account is in use now: nothing more to adopt
                Assert.Equal("这个邮箱已经加过了。", warned.Last());
                Assert.Equal(2, ((ClaudeAccounts)Get(w, "claude")).List.Accounts.Count);
            });
        }

        [Fact]
        public void J42_removing_an_account_discards_its_profile_and_a_profile_in_use_leaves_it_listed() {
            var claude = AnnInUseBobStored();
            OnWindow(claude, d => { }, w => {
                // The row's delete, its confirmation answered: Cancel keeps bob, OK removes his stored profile.
                OnClaudeTab(w);
                Action<string, DialogResult> confirm = (id, answer) => Answering(answer, () => Call(w, "ConfirmRemoveClaudeAccount", id));
                confirm(B, DialogResult.Cancel);
                Assert.True(Directory.Exists(Path.Combine(Store, B)));
                confirm(B, DialogResult.OK);
                var list = ((ClaudeAccounts)Get(w, "claude")).List;
                Assert.Null(list.Find(B));
                Assert.False(Directory.Exists(Path.Combine(Store, B)));
                Assert.Equal(new[] { A }, ClaudeAccountList.Load(SavedList).Accounts.Select(a => a.Id));
                Assert.Equal("已删除「bob@example.com」。", Get(w, "claudeNote"));

                // Ann's profile, in use, cannot be parked: the account stays, and the note says why.
                claude.Profiles.MoveWait = 1;
                claude.Profiles.MoveFolder = (from, to) => throw new IOException("in use");
                confirm(A, DialogResult.OK);
                Assert.Equal(A, ((ClaudeAccounts)Get(w, "claude")).List.Current);
                Assert.True(Directory.Exists(Live));
                Assert.StartsWith("Claude 的登录数据没能挪动，什么都没改。", (string)Get(w, "claudeNote"));
            });
        }

        [Fact]
        public void J43_editing_keeps_the_note_and_the_line_picked_and_a_full_line_cannot_be_picked() {
            var claude = AnnInUseBobStored();
            claude.List.Accounts.AddRange(new[] { "c", "d", "e" }.Select(c => new ClaudeAccount { Id = new string(c[0], 32), Line = "us-home" }));
            OnWindow(claude, d => {
                var pick = All(d).OfType<ClaudeLinePickerView>().Single();
                All(d).OfType<InputBox>().Single().Box.Text = "个人";
                pick.Pick("us-home");                          // three accounts on it already
                Assert.Equal("residential", pick.Chosen);
                Click(d, "保存");
            }, w => {
                OnClaudeTab(w);
                Click(((List<ClaudeRow>)Get(w, "claudeRows")).Single(r => r.Id == B).Edit);
                ClaudeAccount bob = ClaudeAccountList.Load(SavedList).Find(B);
                Assert.Equal(new[] { "个人", "residential" }, new[] { bob.Label, bob.Line });
                Assert.Equal("已保存。", Get(w, "claudeNote"));
            });
        }

        [Fact]
        public void J47_while_connected_the_region_card_is_red_off_the_accounts_region_and_green_on_it() {
            var claude = AnnInUseBobStored();
            claude.List.Find(A).Line = "us-home";
            OnWindow(claude, d => { }, w => {
                OnClaudeTab(w);
                w.Link.Session = "s";
                w.Link.Prefs.Line = "residential";             // connected in Japan
                Wait(Call(w, "RefreshClaudeChecks", A));
                var card = (Card)Get(w, "claudeRegion");
                Assert.True((bool)Get(w, "claudeShowRegion"));
                Assert.Equal(Palette.RedBg, card.Fill);
                var checks = (List<ClaudeCheck>)Get(w, "claudeChecks");
                Assert.Equal(new[] { CheckState.Ok, CheckState.Warn, CheckState.Fail }, checks.Select(c => c.State).ToArray());

                w.Link.Prefs.Line = "us-home";
                Wait(Call(w, "RefreshClaudeChecks", A));
                Assert.Equal(Palette.GreenBg, card.Fill);
                Assert.All((List<ClaudeCheck>)Get(w, "claudeChecks"), c => Assert.Equal(CheckState.Ok, c.State));
            });
        }

        [Fact]
        public void The_intro_shows_the_tabs_own_three_steps_each_with_its_line_under_the_title() {
            OnWindow(Accounts(new ClaudeAccount { Id = A }), d => { }, w => {
                OnClaudeTab(w);
                var steps = (Steps)Get(w, "claudeSteps");
                Assert.Equal(new[] { "添加 Claude 账号", "切换到这个号", "打开 Claude" }, steps.Items.Select(s => s[1]));
                // Steps draws the line under the title 50 units down, in the third of its width.
                using (var f = Palette.Font(9))
                    Assert.All(steps.Items, s => Assert.InRange(50 * Palette.Scale + TextRenderer.MeasureText(s[2], f, new Size(steps.Width / 3 - 8, 0), TextFormatFlags.WordBreak).Height, 0, steps.Height));
                Assert.True((bool)Get(w, "claudeShowSteps") && steps.Bottom <= ((Control)Get(w, "claudeIntro")).Height);
            });
        }

        [Fact]
        public void The_reminder_card_tells_the_days_left_of_a_kept_login() {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "local", "AnthropicClaude")).FullName, "claude.exe"), "");   // Claude Desktop where the window looks
            var claude = AnnInUseBobStored();
            claude.SK = Path.Combine(dir, "claude-sk.json");
            claude.KeepSessionKey(claude.List.Find(A), new ClaudeSKEntry { Expires = DateTime.UtcNow.AddDays(20.5) });
            OnWindow(claude, d => { }, w => {
                OnClaudeTab(w);
                Assert.True((bool)Get(w, "claudeShowSKCard"));
                Assert.Equal("记住的登录「ann@example.com」还能用 20 天，到期前切过去登录一次就好。", Get(w, "claudeSKReminder"));
            });
        }

        [Fact]
        public void After_a_start_the_window_reads_who_Claude_holds_once_it_has_its_handle() {
            OnWindow(AnnInUseBobStored(), d => { }, w => {
                System.Threading.Thread.Sleep(1000);   // the start settles the profile store before the window is shown
                Assert.NotEqual(IntPtr.Zero, w.Handle);
                for (var until = DateTime.UtcNow.AddSeconds(20); Get(w, "claudeSignIn") == null && DateTime.UtcNow < until; System.Threading.Thread.Sleep(20)) Application.DoEvents();
                Assert.Equal("signed_in", ((ClaudeSignIn)Get(w, "claudeSignIn"))?.Kind);
            });
        }

        [Fact]
        public void The_sessions_carry_rows_are_drawn_in_ink_and_the_footers_version_ends_inside_the_window() {
            var claude = AnnInUseBobStored();
            Directory.CreateDirectory(Path.Combine(Live, "claude-code-sessions"));
            File.WriteAllText(Path.Combine(Live, "claude-code-sessions", "s.json"), "{\"sessionId\":\"s\",\"title\":\"report\",\"lastActivityAt\":1}");
            var rows = new List<CheckBox>();
            OnWindow(claude, d => rows.AddRange(All(d).OfType<CheckBox>()), w => {
                Call(w, "CarryClaudeSessions");
                Assert.Equal(Palette.Ink, rows.Single().ForeColor);     // not the black the dark dialog would give
                Call(w, "Relayout");
                Assert.InRange(((Control)Get(w, "version")).Right, 1, ((Control)Get(w, "foot")).Width);
            });
        }

        [Fact]
        public void J39_the_rows_switch_swaps_the_profiles_and_starts_Claude_on_the_other_account() {
            // Claude Desktop (its stand-in) where the window looks for it, signing in as bob next.
            string home = Directory.CreateDirectory(Path.Combine(dir, "local", "AnthropicClaude")).FullName, appData = Environment.GetEnvironmentVariable("APPDATA");
            foreach (var f in new[] { "claude.exe", "claude.exe.config" })
                File.Copy(Path.Combine(WinRun.Repo, "stubs", "claude-desktop", "bin", f), Path.Combine(home, f));
            Directory.CreateDirectory(Path.Combine(dir, "winstate"));
            File.WriteAllText(Path.Combine(dir, "winstate", "claude-sign-in"), "bob@example.com\n");
            Environment.SetEnvironmentVariable("APPDATA", dir);   // the stand-in's %APPDATA%\Claude is Live
            var claude = AnnInUseBobStored();
            claude.Desktop = new ClaudeDesktopApp(new ClaudeInstall { Exe = Path.Combine(home, "claude.exe"), Live = Live, Kind = "squirrel", Inside = new[] { home } });
            try {
                OnWindow(claude, d => { }, w => {
                    OnClaudeTab(w);
                    Set(w, "claudeSignIn", claude.NoteEmail());
                    Click(((List<ClaudeRow>)Get(w, "claudeRows")).Single(r => r.Id == B).Action);
                    for (var until = DateTime.UtcNow.AddSeconds(40); DateTime.UtcNow < until && !(claude.Desktop.Running && claude.NoteEmail().Kind == "signed_in" && claude.List.Current == B); System.Threading.Thread.Sleep(20))
                        Application.DoEvents();
                    Assert.Equal(B, claude.List.Current);
                    Assert.Equal("ann@example.com", ClaudeProfiles.Email(Path.Combine(Store, A)));
                    Assert.Equal("bob@example.com", ClaudeProfiles.Email(Live));
                });
            } finally {
                claude.Desktop.Quit(TimeSpan.FromSeconds(10));
                Environment.SetEnvironmentVariable("APPDATA", appData);
            }
        }

        [Fact]
        public void J39_a_failed_switchs_retry_checks_again_that_Claude_is_closed() {
            var claude = AnnInUseBobStored();
            var move = claude.Profiles.MoveFolder;
            claude.Profiles.MoveWait = 1;
            claude.Profiles.MoveFolder = (from, to) => throw new IOException("in use");
            OnWindow(claude, d => { }, w => {
                OnClaudeTab(w);
                Wait(Call(w, "ClaudeRowSwitch", B, false));          // the profiles can't move: the card offers a retry
                var failed = (ClaudeProgress)Get(w, "claudeProgress");
                Assert.Equal(ClaudeProgress.Phases.Failed, failed.Phase);
                // Claude was opened since: the retry stops at the busy check, and nothing moves.
                claude.Profiles.MoveFolder = move;
                claude.Desktop.RunningInside = folder => new List<int> { int.MaxValue };   // no such process: nothing is ended
                failed.Retry();
                for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until && claude.List.Current == A && ((ClaudeProgress)Get(w, "claudeProgress")).Hint == null; System.Threading.Thread.Sleep(20))
                    Application.DoEvents();
                Assert.Equal(A, claude.List.Current);
                Assert.Equal("Claude 开着，先退出它，再来换号。", ((ClaudeProgress)Get(w, "claudeProgress")).Hint);
            });
        }
    }
}
