using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Priredor.Tests {
    /// <summary>The update's download from the server stand-in's version feed and mirror, and the
    /// support rules the window's jobs rest on.</summary>
    [Collection("API server stand-in")]
    public partial class SupportUpdateTests : IClassFixture<ApiStandIn> {
        readonly ApiStandIn api;
        public SupportUpdateTests(ApiStandIn api) { this.api = api; }

        // A release as the server publishes it: the installer's ObviVex.exe under the release name.
        UpdatePolicy.Installer Published(string version) {
            Directory.CreateDirectory(Path.Combine(api.Data, "release"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ObviVex.exe"), Path.Combine(api.Data, "release", "Priredor-Windows-" + version + ".exe"), true);
            HelperResult feed = api.Bridge.Call(new { request = "version" });
            Assert.True(feed.OK, feed.Error);
            return UpdatePolicy.InstallerOf((Dictionary<string, object>)feed.Data["windows"]);
        }

        /// <summary>
        /// A fresh folder per call keeps part files from leaking between tests.
        /// </summary>
        static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public async Task Update_resumes_a_partial_download_from_the_mirror_in_ranges_and_checks_it() {
            UpdatePolicy.Installer release = Published("90.1.0");
            Assert.NotNull(release);
            Assert.StartsWith(api.Base, UpdatePolicy.Hosts[0]);
            string dir = Folder();
            byte[] whole = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "ObviVex.exe"));
            // The part file holds the first 1000 genuine bytes, so the download resumes at offset
            // 1000 rather than starting over.
            File.WriteAllBytes(Path.Combine(dir, release.File + ".part"), whole.Take(1000).ToArray());
            long first = -1;
            string path = await UpdatePolicy.Download(release, dir, (got, total, speed) => { if (first < 0) first = got; }, chunk: 65536);
            // The first progress report comes after one chunk read from the resumed offset, so
            // 1000 + 65536 = 66536 bytes, or the whole file if the installer is smaller.
            Assert.Equal(Math.Min(whole.Length, 1000 + 65536), first);
            Assert.True(UpdatePolicy.Matches(path, release));
            Assert.Equal(whole, File.ReadAllBytes(path));
        }

        [Fact]
        public async Task A_download_that_fails_its_hash_starts_over_once_and_then_gives_up() {
            UpdatePolicy.Installer release = Published("90.2.0");
            string dir = Folder();
            // Foreign bytes at the head of the part file: the whole fails its hash, the retry from empty passes.
            File.WriteAllBytes(Path.Combine(dir, release.File + ".part"), new byte[1000]);
            Assert.True(UpdatePolicy.Matches(await UpdatePolicy.Download(release, dir, (a, b, c) => { }, chunk: 1 << 20), release));

            // Sixty-four zeros stand in for a hash the bytes don't have, so both the first try and
            // the retry fail and the kind is Checksum.
            var wrong = new UpdatePolicy.Installer { Version = release.Version, File = release.File, Size = release.Size, SHA256 = new string('0', 64) };
            var failure = await Assert.ThrowsAsync<UpdatePolicy.UpdateFailure>(() => UpdatePolicy.Download(wrong, Folder(), (a, b, c) => { }, chunk: 1 << 20));
            Assert.Equal(UpdatePolicy.Failure.Checksum, failure.Kind);
        }

        [Fact]
        public void Versions_compare_by_number_and_only_a_well_formed_release_is_installable() {
            // Compared as numbers 10 beats 9, where comparing as text would rank 2.9 higher.
            Assert.True(UpdatePolicy.IsNewer(new Version("2.10"), new Version("2.9")));
            Assert.False(UpdatePolicy.IsNewer(new Version("2.1.0.7"), new Version("2.1")));
            string hash = new string('a', 64);
            Func<string, string, string, object, UpdatePolicy.Installer> of = (v, f, h, size) =>
                UpdatePolicy.InstallerOf(new Dictionary<string, object> { { "version", v }, { "file", f }, { "sha256", h }, { "size", size } });
            Assert.NotNull(of("2.3.1", "Priredor-Windows-2.3.1.exe", hash, 10));
            // The file name must carry the same version, the hash must be lowercase and the size
            // must be above zero.
            Assert.Null(of("2.3.1", "Priredor-Windows-2.3.0.exe", hash, 10));
            Assert.Null(of("2.3.1", "Priredor-Windows-2.3.1.exe", hash.ToUpperInvariant(), 10));
            Assert.Null(of("2.3.1", "Priredor-Windows-2.3.1.exe", hash, 0));
        }

        [Fact]
        public void Telemetry_keeps_the_newest_fifty_of_a_month_sends_ten_a_batch_and_keeps_what_a_retryable_error_stops() {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A null answer means sent, "invalid_request" drops the batch and "busy" stops the
            // flush and keeps it.
            var answers = new Queue<string>(new[] { null, "invalid_request", "busy" });
            var batches = new List<int>();
            var telemetry = new Telemetry(Folder()) { HelpImprove = true, Token = () => "t",
                Send = r => { batches.Add(((Array)r["health"]).Length); return answers.Dequeue(); } };
            var found = Enumerable.Range(0, 60).Select(i => new HealthItem { check = "c" + i, state = "bad", culprit = "unknown", at = now }).ToList();
            found.Add(new HealthItem { check = "old", state = "bad", culprit = "unknown", at = now - 31 * 86400 });
            telemetry.Changes(found);
            // The month-old item is dropped and, of sixty equal times, the last fifty, c10 to c59,
            // remain.
            Assert.Equal(Enumerable.Range(10, 50).Select(i => "c" + i), telemetry.PendingHealth().Select(h => h.check));
            // Sent, then dropped as invalid (not counted), then kept by a retryable error.
            Assert.Equal(10, telemetry.FlushHealth("1.0.0", "Windows 10", "", "install-1"));
            Assert.Equal(new[] { 10, 10, 10 }, batches);
            // c10–c19 were sent and c20–c29 dropped, so the kept batch starts at c30.
            Assert.Equal("c30", telemetry.PendingHealth()[0].check);
        }

        [Fact]
        public void Self_help_puts_the_account_first_and_names_what_to_do() {
            var found = SupportHelp.Findings(new SupportCheck { Expired = true, Latest = "3.0.0", Proxies = { "Clash", "V2rayN", "Shadowrocket", "Surge" },
                LineFull = true, Roomiest = "东京 2", WokeDisconnected = true });
            Assert.Equal(new[] { "renew", "update", "cleanup", "switch", "reconnect" }, found.Select(f => f.Fix));
            // With four proxy apps named, the detail leaves out the fourth.
            Assert.DoesNotContain("Surge", found[2].Detail);
            Assert.Equal("换到「东京 2」", found[3].Button);
            Assert.Empty(SupportHelp.Findings(new SupportCheck()));
        }

        [Fact]
        public void Support_answers_already_there_at_first_sight_are_not_announced_a_new_one_is_once() {
            string dir = Folder();
            var seen = new SupportSeen("c1", Path.Combine(dir, "seen.json"));
            var told = new SupportSeen("c1", Path.Combine(dir, "told.json"));
            Func<string, List<SupportTicket>> list = at => SupportThreads.Parse(new Dictionary<string, object> { { "tickets", new List<object> {
                new Dictionary<string, object> { { "id", 7 }, { "kind", "slow" }, { "status", "done" }, { "last_answer", at } } } } }).Tickets;
            // An answer present at first sight is only marked as seen, so repeating the call still
            // announces nothing.
            Assert.Empty(SupportNotify.Due(list("2026-01-01T08:00:00Z"), seen, told));
            Assert.Empty(SupportNotify.Due(list("2026-01-01T08:00:00Z"), seen, told));
            var later = list("2026-01-02T08:00:00Z");
            Assert.Equal("replied", later[0].State);
            Assert.Single(SupportNotify.Due(later, seen, told));
            Assert.Empty(SupportNotify.Due(later, seen, told));
        }

        [Fact]
        public void Diagnostics_file_hides_keys_emails_and_subscription_links() {
            string dir = Folder();
            var log = new ClientLog { Path = Path.Combine(dir, "client.log") };
            log.Append("login", "ann@example.com token=abc123 ok");
            string zip = Path.Combine(dir, SupportBundle.FileName(new DateTime(2026, 1, 2, 3, 4, 5)));
            // Secrets go in through the log, the status and an extra source, so masking is checked
            // on each entry kind.
            SupportBundle.WriteZip(SupportBundle.Entries("summary", new Dictionary<string, object> { { "private_key", "SECRETKEY" } }, "net",
                log, new[] { new DiagnosticSource { Name = "extra.txt", Text = "sub https://jp.example/api/v1/mobile/sub/XYZ" } }), zip);
            using (var archive = new ZipArchive(File.OpenRead(zip))) {
                Assert.Equal(new[] { "summary.txt", "status.json", "network.txt", "client.log", "extra.txt" }, archive.Entries.Select(e => e.Name));
                string all = string.Concat(archive.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
                Assert.DoesNotContain("SECRETKEY", all);
                Assert.DoesNotContain("ann@example.com", all);
                Assert.DoesNotContain("abc123", all);
                Assert.DoesNotContain("XYZ", all);
                // The log tag must survive, so masking can't simply blank the log.
                Assert.Contains("[login]", all);
            }
        }
    }
}
