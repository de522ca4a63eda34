using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using Installer = ObviVex.Installer;
using InstallFailure = ObviVex.InstallFailure;
using Xunit;

namespace Priredor.Tests {
    public class InstallerTests {
        /// <summary>
        /// These two filter lines differ only in their first group. Every cleanup below must keep
        /// Foreign.
        /// </summary>
        const string Own = "filter 6c1f4a52-9d2e-4b1e-9a77-1f3e5a0c2100\n", Foreign = "filter aaaaaaaa-9d2e-4b1e-9a77-1f3e5a0c2100\n";

        static string Root(WinRun run) => Path.Combine(run["ProgramFiles"], "Priredor");
        static string Log(WinRun run) => File.ReadAllText(Path.Combine(run["ProgramData"], "PriredorInstallerCache", "install-log.txt"));
        static string Key(WinRun run, string path) {
            // Mono keeps the registry as files: <MONO_REGISTRY_PATH>/LocalMachine/<lowercased
            // key>/values.xml. A missing file means the key does not exist.
            var file = Path.Combine(run["MONO_REGISTRY_PATH"], "LocalMachine", path.ToLowerInvariant(), "values.xml");
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }
        const string ServiceKey = @"system/currentcontrolset/services/brinotra", AppsKey = @"software/microsoft/windows/currentversion/uninstall/priredor";

        static WinRun Installed() {
            var run = new WinRun();
            // Every upgrade test starts from a quiet install that exited 0.
            Assert.Equal(0, run.Mono("ObviVex.exe", "--quiet").Code);
            return run;
        }

        /// <summary>sc.exe refuses the verb once with access denied (5), as security software does.</summary>
        static void Refuse(WinRun run, string verb) {
            var dir = Path.Combine(run.Dir, "refuse");
            Directory.CreateDirectory(dir);
            // The wrapper fails the verb only the first time, which it records with a "done" file.
            // Every other call goes to the stub sc.exe, so a rollback or retry of the same verb
            // succeeds.
            File.WriteAllText(Path.Combine(dir, "sc.exe"), "#!/bin/sh\nif [ \"$1\" = " + verb + " ] && [ ! -e \"" + dir + "/done\" ]; then touch \"" + dir + "/done\"; echo '[SC] FAILED 5:'; exit 5; fi\nexec \"" +
                Path.Combine(WinRun.Repo, "stubs", "bin", "sc.exe") + "\" \"$@\"\n");
            run.Run("chmod", "+x \"" + dir + "/sc.exe\"");
            // Putting the wrapper first in PATH makes it shadow the stub.
            run.Env["PATH"] = dir + ":" + run["PATH"];
        }

        static (int Code, string Output) Schtasks(WinRun run, string args) => run.Run(Path.Combine(WinRun.Repo, "stubs", "bin", "schtasks.exe"), args);

        /// <summary>The service's session marker, as it writes it for a connected session.</summary>
        const string Session = "0123456789abcdef0123456789abcdef";
        /// <summary>
        /// Marker writes only the owner file. Hold also writes update.json naming the same session
        /// with a timestamp.
        /// </summary>
        static void Marker(WinRun run) => File.WriteAllText(Path.Combine(Root(run), "Runtime", "owner.json"),
            "{\"owner\":\"S-1-5-21-1-2-3-1001\",\"session_id\":\"" + Session + "\",\"address\":\"172.19.0.2\"}");

        static void Hold(WinRun run, DateTime at) {
            Marker(run);
            File.WriteAllText(Path.Combine(Root(run), "Runtime", "update.json"), "{\"session_id\":\"" + Session + "\",\"at\":\"" + at.ToString("o") + "\"}");
        }

        [Fact]
        public void Fresh_install_puts_down_files_service_records_and_registration() {
            using (var run = Installed()) {
                var root = Root(run);
                foreach (var name in Installer.Names) Assert.True(new FileInfo(Path.Combine(root, name)).Length > 0, name);
                Assert.True(File.Exists(Path.Combine(root, "Uninstall.exe")));
                Assert.True(File.Exists(Path.Combine(root, "licenses", "README.txt")));
                Assert.Contains("\"upgrade\":false", File.ReadAllText(Path.Combine(root, "install.json")));
                Assert.Contains("\"wstunnel.exe\":", File.ReadAllText(Path.Combine(root, "Runtime", "manifest.json")));
                // values.xml escapes quotes, so the quoted service path shows up as &quot;.
                Assert.Contains("&quot;" + root + "/BrinoTra.exe&quot;", Key(run, ServiceKey));
                Assert.Contains("FailureActions", Key(run, ServiceKey));
                Assert.Contains("(A;;LCRC;;;IU)", Key(run, ServiceKey + "/security"));
                Assert.Contains("RUNNING", run.Sc("query BrinoTra").Output);
                var apps = Key(run, AppsKey);
                Assert.Contains(">0.9.3.0<", apps);
                Assert.Contains(">Priredor<", apps);
                Assert.Contains("&quot;" + root + "/Uninstall.exe&quot; --quiet", apps);
            }
        }

        [Fact]
        public void Step_report_is_queued_for_the_service_when_it_cannot_be_sent() {
            using (var run = new WinRun()) {
                // This URL makes sending fail, so the steps must be queued in pending-steps.json
                // for the service to send later.
                run.Env["PRIREDOR_REPORT_URL"] = "http://127.0.0.1:9/v1/steps";
                Assert.Equal(0, run.Mono("ObviVex.exe", "--quiet --report-id=00112233aabbccdd").Code);
                var queued = File.ReadAllText(Path.Combine(run["ProgramData"], "PriredorInstallerCache", "pending-steps.json"));
                // The queued report is JSON stored inside a JSON string, hence the doubly escaped
                // quotes.
                Assert.Contains("\\\"install\\\":\\\"00112233aabbccdd\\\"", queued);
                Assert.Contains("\\\"source\\\":\\\"installer\\\"", queued);
                foreach (var step in new[] { "extract", "install", "service", "shortcuts" }) Assert.Contains("\\\"step\\\":\\\"" + step + "\\\"", queued);
                Assert.Contains("step report queued", Log(run));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Upgrade_keeps_a_held_session_protected_and_clears_it_otherwise(bool held) {
            using (var run = Installed()) {
                if (held) Hold(run, DateTime.UtcNow.AddMinutes(-5));
                else Marker(run);
                File.WriteAllText(run.State("wfp"), Own + Foreign);

                Assert.Equal(0, run.Mono("ObviVex.exe", "--quiet --open --report-id=0123456789abcdef").Code);

                // If the session is held, both filters stay. If not, only the own filter goes and
                // owner.json is removed. Foreign survives either way.
                Assert.Equal(held ? Own + Foreign : Foreign, File.ReadAllText(run.State("wfp")));
                Assert.Equal(held, File.Exists(Path.Combine(Root(run), "Runtime", "owner.json")));
                // install.json is rewritten whole, with the report id and upgrade true.
                Assert.Equal("{\"install\":\"0123456789abcdef\",\"upgrade\":true}", File.ReadAllText(Path.Combine(Root(run), "install.json")));
                Assert.Contains("RUNNING", run.Sc("query BrinoTra").Output);
            }
        }

        [Fact]
        public void Refused_service_creation_rolls_everything_back_with_advice() {
            using (var run = new WinRun()) {
                Refuse(run, "create");
                // A refused create must exit 1 and leave no directory and neither registry key.
                Assert.Equal(1, run.Mono("ObviVex.exe", "--quiet").Code);
                Assert.False(Directory.Exists(Root(run)));
                Assert.Null(Key(run, ServiceKey));
                Assert.Null(Key(run, AppsKey));
                // The log line carries the cause, the code as verb:exit code, and the step where
                // it failed.
                Assert.Contains("install failed: antivirus_blocked sc_create:5 at service", Log(run));
                Assert.Contains("Priredor was stopped while installing Priredor's background service", Log(run));
            }
        }

        [Fact]
        public void Failed_upgrade_restores_the_old_files_by_hash_and_the_service() {
            using (var run = Installed()) {
                var app = Path.Combine(Root(run), "Priredor.exe");
                File.WriteAllText(app, "the previous build");
                // Config is refused during an upgrade, after the new files are already down.
                Refuse(run, "config");
                Assert.Equal(1, run.Mono("ObviVex.exe", "--quiet").Code);
                Assert.Equal("the previous build", File.ReadAllText(app));
                // install.json returns to the previous install's content along with the files.
                Assert.Contains("\"upgrade\":false", File.ReadAllText(Path.Combine(Root(run), "install.json")));
                Assert.Contains("RUNNING", run.Sc("query BrinoTra").Output);
            }
        }

        /// <summary>Security software that takes wstunnel.exe away once the files are down.</summary>
        static Task Scanner(string root) => Task.Run(() => {
            // Waits up to 600 × 50 ms = 30 s for install.json, which marks the files as written,
            // then deletes wstunnel.exe once.
            for (int i = 0; i < 600 && !File.Exists(Path.Combine(root, "install.json")); i++) System.Threading.Thread.Sleep(50);
            File.Delete(Path.Combine(root, "wstunnel.exe"));
        });

        [Fact]
        public void Self_check_finds_a_file_removed_after_install() {
            using (var run = new WinRun()) {
                var root = Root(run);
                var scanner = Scanner(root);
                // Exit code 3 means installed, but the self-check found a missing file.
                Assert.Equal(3, run.Mono("ObviVex.exe", "--quiet").Code);
                scanner.Wait();
                Assert.Contains("finding core_files|wstunnel.exe|missing missing:wstunnel.exe", Log(run));
                Assert.Contains("Priredor is installed, but a part of it was blocked", Log(run));
            }
        }

        [Fact]
        public void Kept_out_warning_checks_again_and_reinstalls_by_its_named_buttons() {
            using (var run = new WinRun()) {
                var root = Root(run);
                var scanner = Scanner(root);
                // The installer run with its dialogs, answered as a user answers: Check again, then Reinstall, each seen inside its form, then OK (any other dialog: OK).
                var script = Path.Combine(run.Dir, "answer.cs");
                // Only modal forms are answered, every 300 ms. If the awaited button lies outside
                // its form's client area, the script exits with 3, so a clipped button fails the
                // test.
                File.WriteAllText(script, "using System.Windows.Forms; using System.Reflection;\n" +
                    "var answers = new Queue<string>(new[] { \"Check again\", \"Reinstall\" });\n" +
                    "Func<Control, IEnumerable<Control>> all = null; all = c => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(all(x)));\n" +
                    "var timer = new Timer { Interval = 300, Enabled = true };\n" +
                    "timer.Tick += (o, e) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) {\n" +
                    "  var b = all(f).OfType<Button>().FirstOrDefault(x => answers.Count > 0 && x.Text == answers.Peek());\n" +
                    "  if (b != null && !f.ClientRectangle.Contains(f.RectangleToClient(b.RectangleToScreen(b.ClientRectangle)))) Environment.Exit(3);\n" +
                    "  if (b != null) { answers.Dequeue(); b.PerformClick(); } else f.DialogResult = DialogResult.OK; } };\n" +
                    "Environment.Exit((int)Assembly.LoadFrom(\"" + Path.Combine(AppContext.BaseDirectory, "ObviVex.exe") +
                    "\").GetType(\"ObviVex.Program\").GetMethod(\"Main\", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new string[0] }));\n");
                Assert.Equal(0, run.Run("csharp", "-r:System.Windows.Forms \"" + script + "\"").Code);
                scanner.Wait();
                // There must be exactly two findings: one from the install and one from "Check
                // again". After Reinstall the file is back, so no third finding appears.
                Assert.Equal(2, Log(run).Split(new[] { "finding core_files|wstunnel.exe|missing" }, StringSplitOptions.None).Length - 1);
                Assert.True(File.Exists(Path.Combine(root, "wstunnel.exe")));
                // The reinstall runs as an upgrade over the existing install.
                Assert.Contains("\"upgrade\":true", File.ReadAllText(Path.Combine(root, "install.json")));
            }
        }

        [Fact]
        public void Update_failsafe_clears_a_held_session_the_service_did_not_take_back() {
            using (var run = new WinRun()) {
                var root = Root(run);
                Directory.CreateDirectory(Path.Combine(root, "Runtime"));
                File.Copy(Path.Combine(AppContext.BaseDirectory, "ObviVex.exe"), Path.Combine(root, "Uninstall.exe"));
                // A two-hour-old hold is one the service did not take back, so the failsafe clears
                // it.
                Hold(run, DateTime.UtcNow.AddHours(-2));
                File.WriteAllText(run.State("wfp"), Own + Foreign);
                // The fail-closed firewall too: an owned rule, public outbound blocked, the profiles saved before.
                Directory.CreateDirectory(run.State("firewall"));
                File.WriteAllText(run.State("firewall/rules"), "Priredor.FailClosed.v2\tPriredor.FailClosed.v2.sing-box\n");
                File.WriteAllText(run.State("firewall/profiles"), "4 1 0 0\n");
                File.WriteAllText(Path.Combine(root, "Runtime", "firewall-baseline.json"), "[{\"profile\":4,\"enabled\":true,\"outbound\":1,\"inbound\":0}]");
                var task = Path.Combine(run.Dir, "task.xml");
                File.WriteAllText(task, "<Task/>");
                Assert.Equal(0, Schtasks(run, "/Create /TN \"Priredor\\UpdateFailsafe\" /XML \"" + task + "\" /F").Code);

                // The failsafe runs from Uninstall.exe, which here is a copy of the installer
                // binary.
                Assert.Equal(0, run.Run("mono", "\"" + Path.Combine(root, "Uninstall.exe") + "\" --update-failsafe").Code);

                Assert.Equal(Foreign, File.ReadAllText(run.State("wfp")));
                Assert.Equal("", File.ReadAllText(run.State("firewall/rules")).Trim());
                // The profile state must be rewritten from firewall-baseline.json.
                Assert.Contains("4 1 1 0", File.ReadAllText(run.State("firewall/profiles")));
                Assert.False(File.Exists(Path.Combine(root, "Runtime", "owner.json")));
                Assert.False(File.Exists(Path.Combine(root, "Runtime", "update.json")));
                // A nonzero query exit means the task is gone.
                Assert.NotEqual(0, Schtasks(run, "/Query /TN \"Priredor\\UpdateFailsafe\"").Code);
            }
        }

        [Fact]
        public void Quiet_uninstall_removes_service_protection_task_registration_and_files() {
            using (var run = Installed()) {
                var root = Root(run);
                // The service's connect-phase marker, left by any connect.
                File.WriteAllText(Path.Combine(root, "phase.txt"), "done 1");
                File.WriteAllText(run.State("wfp"), Own + Foreign);
                var task = Path.Combine(run.Dir, "task.xml");
                File.WriteAllText(task, "<Task/>");
                Schtasks(run, "/Create /TN \"Priredor\\UpdateFailsafe\" /XML \"" + task + "\" /F");

                Assert.Equal(0, run.Run("mono", "\"" + Path.Combine(root, "Uninstall.exe") + "\" --quiet").Code);

                Assert.False(Directory.Exists(root));
                Assert.Null(Key(run, ServiceKey));
                Assert.Null(Key(run, AppsKey));
                Assert.Equal(Foreign, File.ReadAllText(run.State("wfp")));
                Assert.NotEqual(0, Schtasks(run, "/Query /TN \"Priredor\\UpdateFailsafe\"").Code);
            }
        }

        [Fact]
        public void Uninstall_reports_protection_it_could_not_clear_and_exits_1() {
            using (var run = Installed()) {
                File.WriteAllText(run.State("wfp"), Own);
                // The filter engine runs in BFE; a BFE that cannot start keeps the filters.
                run.Sc("stop BFE");
                // A stopped BFE pointed at a missing binary cannot start again, so the own filter
                // cannot be removed.
                run.Sc("config BFE binPath= C:/Windows/gone/bfe.exe");

                // Uninstall still removes the service and files, but it exits 1 and logs the
                // protection it left.
                Assert.Equal(1, run.Run("mono", "\"" + Path.Combine(Root(run), "Uninstall.exe") + "\" --quiet").Code);

                Assert.Contains("uninstall: protection", Log(run));
                Assert.Equal(Own, File.ReadAllText(run.State("wfp")));
                Assert.Null(Key(run, ServiceKey));
                Assert.False(File.Exists(Path.Combine(Root(run), "BrinoTra.exe")));
            }
        }

        public static IEnumerable<object[]> Failures() => new[] {
            new object[] { new Win32Exception(5), "antivirus_blocked", "Win32Exception:5" },
            new object[] { new Win32Exception(225), "antivirus_removed", "Win32Exception:225" },
            new object[] { new IOException("busy", unchecked((int)0x80070020)), "file_in_use", "IOException:80070020" },
            new object[] { new IOException("full", unchecked((int)0x80070070)), "disk_full", "IOException:80070070" },
            new object[] { new FileNotFoundException("gone"), "antivirus_removed", "FileNotFoundException:80070002" },
            new object[] { new InvalidDataException("bad"), "package_corrupt", "InvalidDataException:80131503" },
            new object[] { new InstallFailure("protection_stuck", "remove_protection:1:wfp_open", "x"), "protection_stuck", "remove_protection:1:wfp_open" },
            new object[] { new InstallFailure("unknown", "", "x", new Win32Exception(193)), "unknown", "Win32Exception:193" },
            new object[] { new ArgumentException("a b"), "unknown", "ArgumentException:80070057" },
        };

        [Theory]
        [MemberData(nameof(Failures))]
        public void Failures_are_classified_by_cause_and_code(Exception e, string cause, string code) {
            // Win32 and IO exceptions report their own codes. An InstallFailure keeps its cause
            // and code, and if its code is empty it takes the inner exception's. Any other
            // exception is "unknown" with its HResult in hex.
            Assert.Equal(cause, Installer.Cause(e));
            Assert.Equal(code, Installer.Code(e));
        }

        /// <summary>
        /// A hold needs the same session id and an age under maxAge. -1799 s holds, -1800 s does
        /// not. Up to 60 s in the future is accepted (59 holds, 61 does not). maxAge 0 skips the
        /// age test, so a day-old update still holds.
        /// </summary>
        [Theory]
        [InlineData("s1", -10, 1800, true)]
        [InlineData("s1", -1799, 1800, true)]
        [InlineData("s1", -1800, 1800, false)]
        [InlineData("s1", 59, 1800, true)]
        [InlineData("s1", 61, 1800, false)]
        [InlineData("s1", -86400, 0, true)]
        [InlineData("s2", -10, 1800, false)]
        public void An_update_holds_the_session_only_when_it_names_it_and_is_recent(string session, int ageSeconds, int maxAge, bool held) {
            // A fixed clock keeps every age exact.
            var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            var update = new Dictionary<string, string> { ["session_id"] = session, ["at"] = now.AddSeconds(ageSeconds).ToString("o") };
            Assert.Equal(held, Installer.HoldsSession(update, new Dictionary<string, string> { ["session_id"] = "s1" }, now, maxAge));
        }

        [Theory]
        [InlineData("../outside.txt", "package_entry")]
        [InlineData("payload/Priredor.exe", "removed:Priredor.exe")]
        public void Unpack_refuses_entries_outside_staging_and_empty_programs(string entry, string code) {
            var staging = Path.Combine(Path.GetTempPath(), "unpack-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try {
                var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true)) {
                    foreach (var name in Installer.Names)
                        using (var w = new StreamWriter(archive.CreateEntry("payload/" + name).Open())) if (entry != "payload/" + name) w.Write("x");
                    // An escaping entry is added next to the full payload, so that entry is the
                    // only fault.
                    if (!entry.StartsWith("payload/")) using (var w = new StreamWriter(archive.CreateEntry(entry).Open())) w.Write("x");
                }
                zip.Position = 0;
                var unpack = typeof(Installer).GetMethod("Unpack", BindingFlags.NonPublic | BindingFlags.Static);
                // Unpack is private, and Invoke wraps what it throws in TargetInvocationException.
                var failure = Assert.IsType<InstallFailure>(Assert.Throws<TargetInvocationException>(() => unpack.Invoke(null, new object[] { zip, staging })).InnerException);
                Assert.Equal(code, failure.Code);
                // Even though it is rejected, the escaping entry must not be written next to
                // staging.
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(staging), "outside.txt")));
            } finally { Directory.Delete(staging, true); }
        }
    }
}
