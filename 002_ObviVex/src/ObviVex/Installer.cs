/*
 * Installs or upgrades the Priredor files under Program.InstallRoot, registers and starts the
 * BrinoTra service, and turns failures into stable codes and bilingual advice. Run snapshots
 * folder and file ACLs and the existing service, unpacks the package into a staging folder, and
 * backs up and hash-checks the old files. It then stops the old service and its processes,
 * replaces each managed file, writes the records and reconfigures the service; any exception
 * unwinds those steps in its catch block. Shared static state links the later calls: Copied
 * carries the new hashes into SelfCheck, and look caches the security-software snapshot that
 * Cause, Advice, Guide and SelfCheck read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Threading;
using Priredor;

namespace ObviVex {
    internal static partial class Installer {
        /// <summary>
        /// The service name for ServiceController, registry paths and the diagnostics; the sc.exe
        /// command strings below spell it literally, so renaming it means changing those strings
        /// too.
        /// </summary>
        private const string Service = "BrinoTra";
        /// <summary>
        /// Well-known SIDs: LocalSystem, the built-in Administrators group and the built-in Users
        /// group, used for the owner and access rules of every folder and file written here.
        /// </summary>
        private const string SYSTEM = "S-1-5-18", Admins = "S-1-5-32-544", Users = "S-1-5-32-545";
        /// <summary>
        /// The payload components. Unpack requires each one, non-empty, under payload/ in the
        /// staging folder, and FileFindings checks each one in the installed folder.
        /// </summary>
        public static readonly string[] Names = { "Priredor.exe", "priredor-client.exe",
            "BrinoTra.exe", "wstunnel.exe", "sing-box.exe", "geosite-cn.srs", "geoip-cn.srs", "brand-logo-wide.png" };
        /// <summary>
        /// Managed together with Names, but SourceOf copies these from the running assembly rather
        /// than from the package, so Unpack does not expect them in the payload.
        /// </summary>
        private static readonly string[] Uninstallers = { "Uninstall.exe" };
        /// <summary>
        /// Every file Run snapshots, backs up, replaces and rolls back: Names first, then
        /// Uninstallers.
        /// </summary>
        private static IEnumerable<string> Managed { get { return Names.Concat(Uninstallers); } }
        /// <summary>Files earlier versions installed that a successful install removes.</summary>
        internal static readonly string[] Obsolete = { "Uninstall.ps1" };

        /// <summary>Components whose replacement may be skipped when their old copy is in use.</summary>
        internal static readonly string[] KeptWhenBusy = { "brand-logo-wide.png", "geosite-cn.srs", "geoip-cn.srs" };
        /// <summary>
        /// Filled by Replace with the components whose old copy stayed in place; nothing here
        /// clears it, so entries from every Run in one process accumulate.
        /// </summary>
        internal static readonly List<string> Kept = new List<string>();
        /// <summary>
        /// A no-op until a caller assigns a sink; every step and failure here reports only through
        /// this delegate.
        /// </summary>
        public static Action<string> Log = _ => { };
        /// <summary>
        /// Registry value names under the service key that ReadService records, with their kind,
        /// and that rollback writes back or deletes.
        /// </summary>
        private static readonly string[] RecoveryValues = { "FailureActions", "FailureActionsOnNonCrashFailures" };
        /// <summary>
        /// Retry's waits in milliseconds after successive access denials: five entries allow five
        /// retries totalling 15 s before the sixth denial is thrown.
        /// </summary>
        internal static readonly int[] DeniedWaits = { 1000, 2000, 3000, 4000, 5000 };
        /// <summary>
        /// Retry sleeps through this delegate rather than calling Thread.Sleep itself, so the
        /// waiting can be replaced without changing Retry.
        /// </summary>
        internal static Action<int> Pause = Thread.Sleep;
        /// <summary>
        /// The executables MissingBefore requires in an existing installation; data files such as
        /// the rule sets and the logo are not checked there.
        /// </summary>
        internal static readonly string[] Programs = { "Priredor.exe", "priredor-client.exe", "BrinoTra.exe", "wstunnel.exe", "sing-box.exe" };
        /// <summary>
        /// Every shortcut file name Shortcuts deletes from each folder before saving the current
        /// ShortcutName.
        /// </summary>
        internal static readonly string[] ShortcutNames = { "Priredor.lnk", "lanrera.lnk", "Obvivex.lnk" };
        /// <summary>
        /// Cached snapshot of the security software; null until Look first runs and again after
        /// ForgetSecuritySoftware.
        /// </summary>
        private static SecurityProducts.Snapshot look;
        /// <summary>
        /// Guidance text keyed by culprit name; Guide returns null for a culprit that has no entry.
        /// </summary>
        internal static readonly Dictionary<string, string> Guides = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Lowercase hashes of the files the last successful Run left in place; null before then,
        /// in which case FileFindings skips its hash comparison.
        /// </summary>
        internal static Dictionary<string, string> Copied;
        /// <summary>
        /// Program name and the argument SelfCheck's Probe starts it with; only a failure to start
        /// the program counts against it.
        /// </summary>
        internal static readonly string[][] Probes = {
            new[] { "Priredor.exe", "--probe" },
            new[] { "BrinoTra.exe", "--probe" },
            new[] { "priredor-client.exe", "--probe" },
            new[] { "sing-box.exe", "version" },
            new[] { "wstunnel.exe", "--version" },
        };
        /// <summary>
        /// Every path below derives from Program.InstallRoot on each access, so nothing here caches
        /// a stale root.
        /// </summary>
        private static string Root { get { return Program.InstallRoot; } }
        /// <summary>
        /// Holds service.log, owner.json, update.json, the manifest and the per-run staging and
        /// backup folders; Run gives it an ACL without read access for Users.
        /// </summary>
        private static string RuntimeDir { get { return Path.Combine(Root, "Runtime"); } }
        /// <summary>How old an update hold may be and still keep the connected session's protection
        /// through an install.</summary>
        internal const int UpdateHoldMaxSeconds = 1800;
        /// <summary>The scheduled task that clears a held session's protection when an update fails.</summary>
        internal const string UpdateTaskName = "Priredor\\UpdateFailsafe";
        /// <summary>
        /// SHChangeNotify event ids used by ShellNotify: directory updated, item created and item
        /// deleted.
        /// </summary>
        internal const int ShcneUpdateDir = 0x1000;
        internal const int ShcneCreate = 0x2;
        internal const int ShcneDelete = 0x4;
        /// <summary>The entry shown under Apps &amp; features.</summary>
        internal const string UninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Priredor";

        /// <summary>Deletes and copies one component; a busy component of <see cref="KeptWhenBusy"/>
        /// keeps its old copy. Returns whether the old copy was kept.</summary>
        internal static bool Replace(string name, string target, Action delete, Action copy) {
            try { Guard("delete", name, delete); }
            catch (InstallFailure e) {
                // All three must hold to keep the old copy: the delete failed as file_in_use, the
                // name is in KeptWhenBusy, and the old file still exists; with the target already
                // gone there is nothing left to keep, so the failure is rethrown.
                if (e.Cause != "file_in_use" || Array.IndexOf(KeptWhenBusy, name) < 0 || !File.Exists(target)) throw;
                Log("kept old " + name + ": " + e.Code);
                Kept.Add(name);
                return true;
            }
            // Reached only after a successful delete; Guard turns any copy exception into an
            // InstallFailure whose code reads "copy:<name>:<error>".
            Guard("copy", name, copy);
            return false;
        }

        private static SecurityIdentifier Sid(string s) { return new SecurityIdentifier(s); }

        /// <summary>
        /// Builds a protected folder ACL owned by Administrators with full control for SYSTEM and
        /// Administrators, inherited by subfolders and files. Run passes true only for Root;
        /// RuntimeDir, staging and backup get no Users rule, so ordinary accounts cannot list or
        /// read them.
        /// </summary>
        private static DirectorySecurity DirectoryAcl(bool readable) {
            var acl = new DirectorySecurity();
            // Blocks inheritance from the parent and discards inherited rules, so only the rules
            // added below apply.
            acl.SetAccessRuleProtection(true, false);
            acl.SetOwner(Sid(Admins));
            foreach (string who in new[] { SYSTEM, Admins })
                acl.AddAccessRule(new FileSystemAccessRule(Sid(who), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            if (readable)
                acl.AddAccessRule(new FileSystemAccessRule(Sid(Users), FileSystemRights.ReadAndExecute,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            return acl;
        }


        /// <summary>
        /// The file counterpart of DirectoryAcl(true) without inheritance flags; setting it
        /// replaces the file's whole ACL. Run applies it to each newly copied component, not to a
        /// component whose old copy was kept.
        /// </summary>
        public static void ProtectFile(string path) {
            var acl = new FileSecurity();
            acl.SetAccessRuleProtection(true, false);
            acl.SetOwner(Sid(Admins));
            foreach (string who in new[] { SYSTEM, Admins })
                acl.AddAccessRule(new FileSystemAccessRule(Sid(who), FileSystemRights.FullControl,
                    AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(Sid(Users), FileSystemRights.ReadAndExecute,
                AccessControlType.Allow));
            File.SetAccessControl(path, acl);
        }

        /// <summary>
        /// Any reparse point counts, symbolic links and junctions alike. File.GetAttributes throws
        /// for a path that does not exist, so callers test existence first.
        /// </summary>
        private static bool IsLink(string path) {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        /// <summary>A folder this installer created is owned by it; anything else at that path is
        /// not something to recover.</summary>
        private static bool TrustedOwner(string dir) {
            // Only the owner section is read. CreateDirectory leaves a folder that already exists
            // untouched, so Run checks the owner right after creating one to be sure the folder
            // now there carries the owner it just set.
            string owner = ((SecurityIdentifier)Directory.GetAccessControl(dir, AccessControlSections.Owner)
                .GetOwner(typeof(SecurityIdentifier))).Value;
            return owner == SYSTEM || owner == Admins;
        }

        /// <summary>
        /// SHA-256 as uppercase hex without dashes. Run compares backups in this form; the manifest
        /// stores it lowercased, and FileFindings compares case-insensitively.
        /// </summary>
        private static string Hash(string path) {
            using (FileStream file = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) {
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
            }
        }

        // --- who is running what ------------------------------------------------
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags,
            StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        /// <summary>
        /// Opens the process with limited query rights only and returns its full Win32 path, or
        /// null when the process cannot be opened or the query fails.
        /// </summary>
        private static string ImagePath(Process p) {
            IntPtr h = OpenProcess(0x1000 /* QUERY_LIMITED_INFORMATION */, false, p.Id);
            if (h == IntPtr.Zero) return null; // protected processes refuse; treat as not ours
            try {
                // The size passed is the buffer's capacity in characters; a path longer than 1024
                // characters makes the call fail, and the process is then treated as not matching.
                var name = new StringBuilder(1024); int size = name.Capacity;
                return QueryFullProcessImageName(h, 0, name, ref size) ? name.ToString() : null;
            } finally { CloseHandle(h); }
        }

        /// <summary>
        /// The identity of a process's owner via its token, or null on any failure; the caller owns
        /// and must dispose the returned WindowsIdentity.
        /// </summary>
        private static WindowsIdentity Owner(Process p) {
            IntPtr h = OpenProcess(0x1000, false, p.Id);
            if (h == IntPtr.Zero) return null;
            try {
                IntPtr token;
                if (!OpenProcessToken(h, 0x0008 /* QUERY */ | 0x0004 /* IMPERSONATE */ | 0x0002 /* DUPLICATE */, out token)) return null;
                try { return new WindowsIdentity(token); } finally { CloseHandle(token); }
            } catch { return null; } finally { CloseHandle(h); }
        }

        /// <summary>Every running process whose executable is one of <paramref name="paths"/>.</summary>
        internal static List<Process> Running(IEnumerable<string> paths) {
            // Full image paths are compared case-insensitively. Non-matching Process objects are
            // disposed here; matching ones are handed back undisposed, so every caller must
            // dispose them.
            var wanted = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            var hits = new List<Process>();
            foreach (Process p in Process.GetProcesses()) {
                string image = null;
                // A process whose path cannot be read counts as not ours and is skipped.
                try { image = ImagePath(p); } catch { }
                if (image != null && wanted.Contains(image)) hits.Add(p); else p.Dispose();
            }
            return hits;
        }

        /// <summary>
        /// Counts before disposing, because the list is only needed for its size.
        /// </summary>
        private static bool IsRunning(string path) {
            List<Process> hits = Running(new[] { path });
            int count = hits.Count;
            foreach (Process p in hits) p.Dispose();
            return count > 0;
        }

        /// <summary>
        /// Each matching process is killed and waited on for up to 5 s; errors such as a process
        /// that already exited or refused access are ignored, and StillRunning is what confirms the
        /// result.
        /// </summary>
        private static void Kill(IEnumerable<string> paths) {
            foreach (Process p in Running(paths)) {
                try { p.Kill(); p.WaitForExit(5000); } catch { } finally { p.Dispose(); }
            }
        }

        /// <summary>The first running executable from <paramref name="paths"/> once the seconds are
        /// up, or null when every one is gone.</summary>
        internal static string StillRunning(string[] paths, int seconds) {
            // Polls every 200 ms, and the first poll runs at once, so a call with 0 seconds still
            // checks once. With 20 seconds it makes about 100 passes before giving up.
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            for (;;) {
                List<Process> hits = Running(paths);
                string first = null;
                foreach (Process p in hits) {
                    // Only the first hit's name is kept; a path that cannot be read yields
                    // "process" at the deadline rather than null, since null means all are gone.
                    if (first == null) { try { first = Path.GetFileName(ImagePath(p)); } catch { } }
                    p.Dispose();
                }
                if (hits.Count == 0) return null;
                if (DateTime.UtcNow >= deadline) return first ?? "process";
                Thread.Sleep(200);
            }
        }

        /// <summary>A stopped service can leave processes that are still alive; waits for them and
        /// ends them before files are replaced.</summary>
        private static void WaitOwnProcessesExit() {
            // Only the service-side programs; Run kills the two UI programs itself before stopping
            // the service. The sequence is: wait 20 s, kill, wait up to 10 s for the service to
            // report Stopped, then give the processes another 5 s.
            string[] mine = new[] { "BrinoTra.exe", "sing-box.exe", "wstunnel.exe" }
                .Select(n => Path.Combine(Root, n)).ToArray();
            if (StillRunning(mine, 20) == null) return;
            Log("old processes still running after 20 s; ending them");
            Kill(mine);
            try { using (var service = new ServiceController(Service)) service.WaitForStatus(
                ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10)); }
            catch (InvalidOperationException) { /* the service itself is already gone */ }
            catch (System.ServiceProcess.TimeoutException) { Log("service not stopped 10 s after ending it"); }
            string left = StillRunning(mine, 5);
            if (left != null)
                throw new InstallFailure("old_version_stuck", "stuck:" + left,
                    "old service processes did not exit");
        }

        /// <summary>Closes Claude before the protected session ends and returns the accounts it ran under.</summary>
        internal static List<string> CloseClaude() {
            // Only processes with that name whose image path contains one of the two folder
            // fragments tested below are closed. Distinct owner SIDs are collected before each
            // kill, so an account is returned even when killing its process then fails.
            int closed = 0;
            var owners = new List<string>();
            foreach (Process p in Process.GetProcessesByName("claude")) {
                try {
                    string image = ImagePath(p);
                    if (image == null || (image.IndexOf("\\AnthropicClaude\\", StringComparison.OrdinalIgnoreCase) < 0
                        && image.IndexOf("\\WindowsApps\\Claude_", StringComparison.OrdinalIgnoreCase) < 0)) continue;
                    // Owner returns null when the token cannot be opened; such a process is still
                    // closed, it just adds no account.
                    using (WindowsIdentity id = Owner(p)) { if (id != null && id.User != null && !owners.Contains(id.User.Value)) owners.Add(id.User.Value); }
                    p.Kill(); p.WaitForExit(3000); ++closed;
                } catch { } finally { p.Dispose(); }
            }
            if (closed > 0) Log("closed Claude (" + closed + " processes) before ending the protected session");
            return owners;
        }

        /// <summary>The identity of an Explorer process running under the given account.</summary>
        private static WindowsIdentity Desktop(string sid) {
            // Returns the first Explorer identity for the given SID, undisposed for the caller;
            // identities of other accounts are disposed at once, and so is every Process object.
            WindowsIdentity found = null;
            foreach (Process p in Process.GetProcessesByName("explorer")) {
                try {
                    if (found == null) {
                        WindowsIdentity id = Owner(p);
                        if (id != null && id.User != null && id.User.Value == sid) found = id; else if (id != null) id.Dispose();
                    }
                } catch { } finally { p.Dispose(); }
            }
            return found;
        }

        /// <summary>The account signed in to this process's session, read from its Explorer.</summary>
        private static string SessionUser() {
            // Without this process's session id nothing can be matched, so failure to read it
            // gives null straight away.
            int session = -1;
            try { using (Process self = Process.GetCurrentProcess()) session = self.SessionId; } catch { return null; }
            string sid = null;
            foreach (Process p in Process.GetProcessesByName("explorer")) {
                // The first Explorer in the same session decides; with no Explorer in the session
                // the result is null and callers log that no signed-in user was found.
                try { if (sid == null && p.SessionId == session) { using (WindowsIdentity id = Owner(p)) { if (id != null && id.User != null) sid = id.User.Value; } } } catch { } finally { p.Dispose(); }
            }
            return sid;
        }

        /// <summary>Whether an older copy being replaced recently disconnected, read from the tail of
        /// its service log.</summary>
        private static bool OldAppTookLineDown() {
            // Only for older builds: an installed Priredor.exe reporting 0.9.3 or later returns
            // false without reading the log, while a version that does not parse falls through to
            // the log check.
            try {
                string installed = Path.Combine(Root, "Priredor.exe");
                if (!File.Exists(installed)) return false;
                Version version; string reported = FileVersionInfo.GetVersionInfo(installed).FileVersion;
                if (Version.TryParse(reported ?? "", out version) && version >= new Version(0, 9, 3))
                    return false;

                string path = Path.Combine(RuntimeDir, "service.log");
                // A missing log or one that is a link counts as no recent disconnect.
                if (!File.Exists(path) || IsLink(path)) return false;
                string tail;
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete)) {
                    // Reads at most the last 64 KiB: a 100 000-byte log seeks to offset 34 464.
                    // The loop tolerates short reads and stops early at end of file.
                    int keep = (int)Math.Min(file.Length, 65536);
                    file.Seek(-keep, SeekOrigin.End);
                    var bytes = new byte[keep];
                    int at = 0;
                    while (at < keep) {
                        int n = file.Read(bytes, at, keep - at);
                        if (n <= 0) break;
                        at += n;
                    }
                    // ASCII decoding turns any non-ASCII byte into '?'; the timestamps and
                    // keywords DisconnectedRecently looks for are plain ASCII.
                    tail = Encoding.ASCII.GetString(bytes, 0, at);
                }
                return DisconnectedRecently(tail, DateTime.UtcNow);
            } catch (Exception ex) { Log("previous update check: " + ex.GetType().Name); return false; }
        }

        /// <summary>True when the log holds a successful disconnect from about now.</summary>
        private static bool DisconnectedRecently(string log, DateTime now) {
            // Each line must read "<timestamp> disconnect ok ..." with single spaces. A line
            // stamped 3 minutes ago gives a gap of 3 min and returns true; one 10 minutes old is
            // skipped; one 30 s in the future still counts, since the window opens at minus one
            // minute.
            foreach (string raw in log.Split('\n')) {
                string[] f = raw.Trim().Split(' ');
                DateTime at;
                if (f.Length < 3 || f[1] != "disconnect" || f[2] != "ok" ||
                    !DateTime.TryParse(f[0], CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out at)) continue;
                TimeSpan gap = now - at.ToUniversalTime();
                if (gap > TimeSpan.FromMinutes(-1) && gap < TimeSpan.FromMinutes(5)) return true;
            }
            return false;
        }

        /// <summary>Leaves the new build a note in the user's ui.json to reconnect (and reopen Claude).
        /// The installer runs elevated, so the user's folder is read from the user's own hive.</summary>
        private static void LeaveResumeNote(string sid, bool claude) {
            // The installer runs elevated, so the user's Local AppData comes from their own hive's
            // Shell Folders and falls back to ProfileList's ProfileImagePath plus AppData\Local.
            // Any failure is logged and swallowed, since a missing note must not fail an install
            // that already succeeded.
            try {
                string localAppData = null;
                using (RegistryKey folders = Registry.Users.OpenSubKey(
                    sid + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders"))
                    if (folders != null) localAppData = folders.GetValue("Local AppData") as string;
                // The user's hive is reachable under HKEY_USERS only while loaded; an unloaded
                // hive yields a null key and this fallback.
                if (string.IsNullOrEmpty(localAppData))
                    using (RegistryKey profiles = Registry.LocalMachine.OpenSubKey(
                        "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList\\" + sid)) {
                        string profile = profiles == null ? null : profiles.GetValue("ProfileImagePath") as string;
                        if (!string.IsNullOrEmpty(profile)) localAppData = Path.Combine(profile, "AppData", "Local");
                    }
                if (string.IsNullOrEmpty(localAppData) || !Path.IsPathRooted(localAppData)) return;

                string folder = Path.Combine(localAppData, "Priredor"), ui = Path.Combine(folder, "ui.json");
                // Writing happens while impersonating the user's own Explorer identity, so the
                // file is read and written with the user's rights; without a desktop session for
                // that account no note is left.
                using (WindowsIdentity who = Desktop(sid)) {
                    if (who == null) { Log("resume note: no desktop session for the user"); return; }
                    using (who.Impersonate()) {
                        // A link where ours should be is not ours to write through.
                        if (!Directory.Exists(folder) || IsLink(folder) || (File.Exists(ui) && IsLink(ui))) return;
                        // A missing ui.json starts from "{}", which WithResumeNote turns into an
                        // object holding only the three note values.
                        string body = File.Exists(ui) ? File.ReadAllText(ui, Encoding.UTF8) : "{}";
                        string written = WithResumeNote(body, DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                            true, claude);
                        if (written == null) { Log("resume note: ui.json not understood, left alone"); return; }
                        File.WriteAllText(ui, written, Encoding.UTF8);
                    }
                }
                Log(claude ? "left the new build a note to reconnect and reopen Claude"
                           : "left the new build a note to reconnect");
            } catch (Exception ex) { Log("resume note: " + ex.GetType().Name); }
        }

        /// <summary>The note's three values inserted at top level of a flat JSON object, or null when
        /// the object is not understood.</summary>
        private static string WithResumeNote(string json, long at, bool reconnect, bool claude) {
            // Strips earlier Resume entries with boolean or integer values, then any trailing
            // comma before the closing brace. Example: {"Theme":"dark","ResumeAt":5} becomes
            // {"Theme":"dark",}, then {"Theme":"dark"}, and the result is
            // {"ResumeReconnect":true,"ResumeClaude":false,"ResumeAt":<at>,"Theme":"dark"}.
            json = Regex.Replace(json.Trim(), "\"Resume(Reconnect|Claude|At)\"\\s*:\\s*(true|false|-?[0-9]+)\\s*,?", "");
            json = Regex.Replace(json, ",\\s*}$", "}");
            // Any '{' after the first character, even one inside a string value, makes the object
            // count as not flat, and null leaves the file unchanged.
            if (json.Length < 2 || json[0] != '{' || json[json.Length - 1] != '}' || json.IndexOf('{', 1) >= 0)
                return null;
            string body = json.Substring(1, json.Length - 2).Trim();
            return "{\"ResumeReconnect\":" + (reconnect ? "true" : "false")
                + ",\"ResumeClaude\":" + (claude ? "true" : "false")
                + ",\"ResumeAt\":" + at.ToString(CultureInfo.InvariantCulture)
                + (body.Length > 0 ? "," + body : "") + "}";
        }

        // --- the update hold ------------------------------------------------
        internal static string UpdateFile { get { return Path.Combine(RuntimeDir, "update.json"); } }

        /// <summary>
        /// Needs both owner.json and update.json, neither a link, each parsed as a flat string map
        /// with size and depth limits. Any exception logs and returns false, so a damaged file
        /// never holds the session. A maxAge of 0 lifts the age limit in HoldsSession.
        /// </summary>
        private static bool UpdateHeld(int maxAge = UpdateHoldMaxSeconds) {
            try {
                string owner = Path.Combine(RuntimeDir, "owner.json");
                if (!File.Exists(owner) || !File.Exists(UpdateFile) || IsLink(owner) || IsLink(UpdateFile)) return false;
                var json = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 8 };
                return HoldsSession(json.Deserialize<Dictionary<string, string>>(File.ReadAllText(UpdateFile)),
                    json.Deserialize<Dictionary<string, string>>(File.ReadAllText(owner)), DateTime.UtcNow, maxAge);
            } catch (Exception e) { Log("update hold: " + e.GetType().Name); return false; }
        }

        /// <summary>Whether the update mark names the session the owner file names and is recent enough.</summary>
        internal static bool HoldsSession(IDictionary<string, string> update, IDictionary<string, string> owner,
            DateTime now, int maxAge = UpdateHoldMaxSeconds) {
            // Both maps must name the same non-empty session_id. Example with the default limit: a
            // mark 600 s old holds, one 2000 s old does not, and one stamped more than 60 s in the
            // future never holds; with maxAge 0 only that lower bound applies.
            string session, ownerSession;
            if (update == null || owner == null || !update.TryGetValue("session_id", out session)
                || !owner.TryGetValue("session_id", out ownerSession) || string.IsNullOrEmpty(session) || session != ownerSession)
                return false;
            string text; DateTime at;
            if (!update.TryGetValue("at", out text) || !DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out at)) return false;
            double age = (now - at.ToUniversalTime()).TotalSeconds;
            return age > -60 && (maxAge <= 0 || age < maxAge);
        }

        /// <summary>
        /// Also false when the service does not exist or its status cannot be read.
        /// </summary>
        private static bool ServiceRunning() {
            try { using (var service = new ServiceController(Service)) return service.Status == ServiceControllerStatus.Running; }
            catch { return false; }
        }

        /// <summary>
        /// Decides what happens to a held session once an install has failed: a running service
        /// keeps it, otherwise the protection is cleared directly and, only if that works,
        /// owner.json and update.json are removed so UpdateHeld reports no hold afterwards.
        /// </summary>
        private static void UpdateHoldLeftAlone() {
            if (ServiceRunning()) {
                Log("update hold: the service runs again and keeps the session");
            } else if (ClearedDirectly()) {
                foreach (string path in new[] { Path.Combine(RuntimeDir, "owner.json"), UpdateFile }) {
                    try { if (File.Exists(path) && !IsLink(path)) File.Delete(path); } catch { }
                }
                Log("update hold: no service after the failure, protection cleared");
            } else Log("update hold: no service after the failure, protection not cleared");
        }

        /// <summary>
        /// Runs from the failsafe task with the age limit off. Without a hold it removes its own
        /// task; with a running service it leaves everything as is, task included. Otherwise it
        /// waits up to 60 s for the service, applies UpdateHoldLeftAlone, and removes the task only
        /// once the hold is gone. It always returns 0.
        /// </summary>
        internal static int UpdateFailsafe() {
            try {
                if (!UpdateHeld(0)) { DeleteUpdateTask(); return 0; }
                if (ServiceRunning()) return 0;
                for (int i = 0; i < 60 && !ServiceRunning(); i++) Thread.Sleep(1000);
                Log("update failsafe task");
                UpdateHoldLeftAlone();
                if (!UpdateHeld(0)) DeleteUpdateTask();
            } catch (Exception e) { Log("update failsafe task: " + e.GetType().Name); }
            return 0;
        }

        /// <summary>
        /// Both output streams are read to the end before waiting, so schtasks cannot block on a
        /// full pipe; its exit code is not checked, so a task that no longer exists produces no log
        /// line.
        /// </summary>
        internal static void DeleteUpdateTask() {
            try {
                using (Process schtasks = Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "schtasks.exe"), "/Delete /TN \"" + UpdateTaskName + "\" /F") {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })) {
                    schtasks.StandardOutput.ReadToEnd();
                    schtasks.StandardError.ReadToEnd();
                    if (!schtasks.WaitForExit(15000)) { try { schtasks.Kill(); } catch { } }
                }
            } catch (Exception e) { Log("update task not removed: " + e.GetType().Name); }
        }

        // --- the previous protection and the service ---------------------------
        internal static void StartFirewallServices() { Leftovers.StartFirewallServices(Log); }

        /// <summary>
        /// Runs "--remove-protection" with the given executable, which Run takes from the staged
        /// new build. An absent or empty file is reported as removed. A nonzero exit or a 60 s
        /// timeout falls back to ClearedDirectly; only if that also leaves something behind does
        /// the install fail as protection_stuck.
        /// </summary>
        private static void RemoveProtection(string exe) {
            StartFirewallServices();
            if (!File.Exists(exe) || new FileInfo(exe).Length == 0) throw Removed("BrinoTra.exe");
            var said = new StringBuilder();
            Process started = null;
            Guard("exec", "BrinoTra.exe", () => {
                started = new Process { StartInfo = new ProcessStartInfo(exe, "--remove-protection") {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true } };
                DataReceivedEventHandler collect = (o, e) => {
                    if (e.Data == null) return;
                    // Output from both streams is kept only while under 2000 characters; the check
                    // comes before each append, so the last line kept may go past it.
                    lock (said) if (said.Length < 2000) said.AppendLine(e.Data);
                };
                started.ErrorDataReceived += collect;
                started.OutputDataReceived += collect;
                started.Start();
                started.BeginErrorReadLine();
                started.BeginOutputReadLine();
            });
            string result;
            using (started) {
                if (!started.WaitForExit(60000)) {
                    try { started.Kill(); } catch { }
                    result = "timeout";
                } else {
                    // The untimed wait after a successful timed one waits until the asynchronous
                    // output handlers have finished, so the output read below is complete.
                    started.WaitForExit();
                    if (started.ExitCode == 0) return;
                    result = started.ExitCode.ToString(CultureInfo.InvariantCulture);
                }
            }
            string output;
            lock (said) output = said.ToString().Trim();
            Log("remove_protection " + result + ": " + output);
            if (ClearedDirectly()) {
                Log("previous protection cleared directly after remove_protection " + result);
                return;
            }
            string token = ProtectionToken(output);
            // Example code: "remove_protection:1:wfp_open" for exit 1 with that word in the
            // output, or "remove_protection:timeout" when the output gives no token; Detail keeps
            // the first 300 characters.
            throw new InstallFailure("protection_stuck", "remove_protection:" + result + (token.Length > 0 ? ":" + token : ""),
                "could not remove the previous protection (" + result + ")") { Detail = output.Length > 300 ? output.Substring(0, 300) : output };
        }

        private static bool ClearedDirectly() {
            // Any exception from the clears or counts is logged and reported as not cleared.
            try {
                // Each clear runs only when its leftovers remain (the firewall's also restores the
                // saved profiles); success needs both filter and rule counts at zero.
                if (Leftovers.Wfp() != 0) Leftovers.Clear();
                if (Leftovers.Rules() != 0) Leftovers.ClearFirewall(Root);
                return Leftovers.Wfp() == 0 && Leftovers.Rules() == 0;
            } catch (Exception e) { Log("direct clear: " + e.GetType().Name); return false; }
        }

        /// <summary>A short word from the service's output for the failure code: an error name, or an HRESULT.</summary>
        internal static string ProtectionToken(string text) {
            // Prefers a lowercase word with at least one underscore part, cut to 40 characters:
            // "wfp_open failed" gives "wfp_open". Failing that, the first eight hex digits after
            // 0x: "error 0x80070422" gives "hr_80070422", uppercased so ProtectionAdvice's ordinal
            // searches match.
            if (string.IsNullOrEmpty(text)) return "";
            Match word = Regex.Match(text, "\\b[a-z][a-z0-9]*(_[A-Za-z0-9]+)+\\b");
            if (word.Success) return Safe(word.Value.Length > 40 ? word.Value.Substring(0, 40) : word.Value);
            Match hr = Regex.Match(text, "0x([0-9A-Fa-f]{8})");
            return hr.Success ? "hr_" + hr.Groups[1].Value.ToUpperInvariant() : "";
        }

        /// <summary>
        /// Runs sc.exe and collects both streams. The first word is the verb for logs and codes, so
        /// "sdset BrinoTra ..." failing with exit 5 throws antivirus_blocked with code
        /// "sc_sdset:5", and exit 1072 gives reboot_needed. With check false the output is returned
        /// whatever the exit code.
        /// </summary>
        private static string Sc(string arguments, bool check = true) {
            string verb = arguments.Split(' ')[0];
            var output = new StringBuilder();
            using (var sc = new Process { StartInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), arguments) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } }) {
                DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                sc.OutputDataReceived += collect;
                sc.ErrorDataReceived += collect;
                sc.Start();
                sc.BeginOutputReadLine();
                sc.BeginErrorReadLine();
                if (!sc.WaitForExit(30000)) {
                    try { sc.Kill(); } catch { }
                    throw new InstallFailure("timeout", "sc_" + verb + ":timeout", "sc.exe " + verb + " timed out");
                }
                // As in RemoveProtection, the untimed wait lets the output handlers finish before
                // the output is read.
                sc.WaitForExit();
                Log("sc " + verb + " exit=" + sc.ExitCode);
                if (check && sc.ExitCode != 0) {
                    string cause = sc.ExitCode == 1072 ? "reboot_needed" : sc.ExitCode == 5 ? "antivirus_blocked" : "service_failed";
                    throw new InstallFailure(cause, "sc_" + verb + ":" + sc.ExitCode, "sc.exe " + verb + " failed (" + sc.ExitCode + ")");
                }
                lock (output) return output.ToString();
            }
        }

        private static string ScPath(string path) {
            // For C:\P\BrinoTra.exe this yields "\"C:\P\BrinoTra.exe\"": the outer quotes keep it
            // one sc.exe argument and the escaped inner ones are stored in ImagePath, which
            // CheckImagePath then expects. Trimming first keeps an already quoted old ImagePath
            // from gaining a second pair.
            return "\"\\\"" + path.Trim('"') + "\\\"\"";
        }

        /// <summary>
        /// Reads the raw, unexpanded ImagePath, which must equal the binary in quotes apart from
        /// case; a missing key or value fails with "service path stored as nothing".
        /// </summary>
        private static void CheckImagePath(string binary) {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + Service)) {
                string path = key == null ? null : key.GetValue("ImagePath", null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                if (!string.Equals(path, "\"" + binary + "\"", StringComparison.OrdinalIgnoreCase))
                    throw new InstallFailure("service_failed", "imagepath", "service path stored as " + (path ?? "nothing"));
            }
        }

        /// <summary>The existing service's configuration, kept so a failed install can put it back;
        /// null when there is none.</summary>
        private static OldService ReadService() {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + Service)) {
                if (key == null) return null;
                var old = new OldService {
                    ImagePath = (key.GetValue("ImagePath") as string ?? "").Trim(),
                    Account = key.GetValue("ObjectName") as string ?? "",
                    Start = Convert.ToInt32(key.GetValue("Start", 3)),
                };
                if (!string.Equals(old.ImagePath.Trim('"'), Path.Combine(Root, "BrinoTra.exe"), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(old.Account, "LocalSystem", StringComparison.OrdinalIgnoreCase))
                    throw new InstallFailure("service_failed", "service_config", "unexpected existing service configuration");
                // Each recovery value is kept with its registry kind, or null when absent, so
                // rollback can delete a value the install added.
                foreach (string name in RecoveryValues)
                    old.Values[name] = key.GetValueNames().Contains(name) ? Tuple.Create(key.GetValue(name), key.GetValueKind(name)) : null;
                try {
                    using (var service = new ServiceController(Service)) old.Running = service.Status == ServiceControllerStatus.Running;
                } catch (InvalidOperationException) { return null; }
                old.Recovery = new SavedRecovery { Value = JalveTor.ServiceRecovery.Read(Service) };
                // Keeps only the lines of sdshow's output that begin with a DACL or SACL part and
                // joins them; an empty result means the permissions could not be recorded, and the
                // install does not proceed without them.
                old.Sddl = string.Join("", Sc("sdshow BrinoTra").Split('\n').Select(l => l.Trim())
                    .Where(l => l.StartsWith("D:") || l.StartsWith("S:")));
                if (old.Sddl.Length == 0) throw new InstallFailure("service_failed", "sdshow", "could not snapshot service permissions");
                return old;
            }
        }

        /// <summary>
        /// Writes an empty recovery configuration so the service manager does not restart the
        /// service while it is stopped and its processes killed. If that fails, a non-null previous
        /// snapshot is written back and the failure is mapped like sc.exe's: 5 blocked, 1072
        /// reboot, anything else service_failed.
        /// </summary>
        private static void RecoveryOff(JalveTor.ServiceRecovery.Snapshot previous) {
            try {
                JalveTor.ServiceRecovery.Restore(Service, new JalveTor.ServiceRecovery.Snapshot {
                    Reboot = "", Command = "", Actions = new JalveTor.ServiceRecovery.ActionSpec[0], NonCrash = false });
            } catch (System.ComponentModel.Win32Exception e) {
                if (previous != null) { try { JalveTor.ServiceRecovery.Restore(Service, previous); } catch { } }
                int code = e.NativeErrorCode;
                string cause = code == 5 ? "antivirus_blocked" : code == 1072 ? "reboot_needed" : "service_failed";
                throw new InstallFailure(cause, "recovery_off:" + code, "could not turn off service recovery", e);
            }
        }

        /// <summary>
        /// Returns at once for a stopped service and does not send a second stop to one already
        /// stopping. A refused stop and the 30 s timeout are only logged; WaitOwnProcessesExit,
        /// which Run calls next, is what enforces the exit.
        /// </summary>
        private static void StopService() {
            using (var service = new ServiceController(Service)) {
                service.Refresh();
                if (service.Status == ServiceControllerStatus.Stopped) return;
                try { if (service.Status != ServiceControllerStatus.StopPending) service.Stop(); }
                catch (InvalidOperationException) { }
                try { service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
                catch (System.ServiceProcess.TimeoutException) { Log("service did not stop in 30 s"); }
            }
        }

        /// <summary>
        /// Maps the native start error: 5 to antivirus_blocked, 1072 to reboot_needed, 2, 3, 193,
        /// 225 and 226 to antivirus_removed, and anything else to service_start. The code is
        /// "start:&lt;n&gt;", or the hex HRESULT when no Win32 error is inside.
        /// </summary>
        private static void StartService() {
            using (var service = new ServiceController(Service)) {
                try { service.Start(); }
                catch (InvalidOperationException e) {
                    var win32 = e.InnerException as System.ComponentModel.Win32Exception;
                    int code = win32 != null ? win32.NativeErrorCode : 0;
                    string cause = code == 5 ? "antivirus_blocked" : code == 1072 ? "reboot_needed"
                        : code == 2 || code == 3 || code == 193 || code == 225 || code == 226 ? "antivirus_removed" : "service_start";
                    throw new InstallFailure(cause, "start:" + (win32 != null ? code.ToString() : ((uint)e.HResult).ToString("X8")),
                        "service start: " + (win32 != null ? code.ToString() : e.Message), e);
                }
                // Started is not enough: the service must report Running within 30 s, or the
                // install fails with code "start:timeout" and is rolled back.
                try { service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); }
                catch (System.ServiceProcess.TimeoutException e) {
                    throw new InstallFailure("service_start", "start:timeout", "service did not start in 30 s", e);
                }
            }
        }

        /// <summary>Retries a file operation on sharing or lock violations, and on access denial
        /// with growing waits.</summary>
        internal static void Retry(Action action) {
            // Two counters: attempt counts every pass and caps busy retries, denied caps
            // access-denied retries. Denials also advance attempt, so after five denials only
            // three busy retries remain.
            int denied = 0;
            for (int attempt = 0; ; ++attempt) {
                try { action(); return; }
                catch (IOException e) {
                    // The low word of the HRESULT is the Win32 error; 32 and 33 retry every 750
                    // ms, giving nine attempts at most, and any other IOException is thrown at
                    // once.
                    int code = e.HResult & 0xFFFF;
                    if (attempt >= 8 || (code != 32 && code != 33)) throw;
                    Log("file busy, retrying");
                    Pause(750);
                } catch (UnauthorizedAccessException) {
                    if (denied >= DeniedWaits.Length) throw;
                    Log("access denied, retrying");
                    Pause(DeniedWaits[denied++]);
                }
            }
        }

        /// <summary>
        /// The Win32 number behind an exception, or -1. Example: an IOException with HRESULT
        /// 0x80070020 gives 32; an UnauthorizedAccessException gives 5 whatever its HRESULT; an
        /// exception with some other HRESULT gives -1.
        /// </summary>
        internal static int ErrorNumber(Exception e) {
            var w = e as System.ComponentModel.Win32Exception;
            if (w != null) return w.NativeErrorCode;
            if (e is UnauthorizedAccessException) return 5;
            int hr = e.HResult;
            if ((hr & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) || e is IOException) return hr & 0xFFFF;
            return -1;
        }

        /// <summary>
        /// Builds "action:file:number", falling back to the 8-digit hex HRESULT when there is no
        /// number: a sharing violation while copying sing-box.exe gives "copy:sing-box.exe:32".
        /// Doing reads the first part, CodeFile the file and LastNumber the number.
        /// </summary>
        internal static string ActionCode(string action, string file, Exception e) {
            int n = ErrorNumber(e);
            return Safe(action + ":" + file + ":" + (n >= 0 ? n.ToString(CultureInfo.InvariantCulture)
                : ((uint)e.HResult).ToString("X8")));
        }

        /// <summary>Every filesystem operation here wrapped with the failure code the client's
        /// verdict needs; an InstallFailure from deeper in passes through with its own code.</summary>
        internal static void Guard(string action, string file, Action a) {
            // Rethrowing an InstallFailure unchanged keeps the more specific code set deeper in,
            // such as in_use or removed, from being replaced by a generic one.
            try { a(); } catch (InstallFailure) { throw; }
            catch (Exception e) {
                throw new InstallFailure(Cause(e), ActionCode(action, file, e),
                    action + " " + file + ": " + e.Message, e);
            }
        }

        /// <summary>
        /// Extracts every entry under staging, refusing entries that resolve outside it, then
        /// checks that each component in Names arrived non-empty and is not a link.
        /// </summary>
        private static void Unpack(Stream package, string staging) {
            using (var zip = new ZipArchive(package, ZipArchiveMode.Read)) {
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    string dest = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                    // Appending the separator before the prefix test keeps a sibling folder such
                    // as "setup-abc2" from passing for "setup-abc", and rejects entry names that
                    // climb out with "..".
                    if (!dest.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InstallFailure("package_corrupt", "package_entry",
                            "package entry outside the folder");
                    if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(dest);
                    else {
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // Overwrite is off, so an entry name repeated in the package throws; virus
                        // codes are reported as that component being removed, with a code such as
                        // "removed:sing-box.exe:225".
                        try { entry.ExtractToFile(dest, false); }
                        catch (IOException e) { if (VirusCode(e)) throw Removed(entry.Name, e); throw; }
                    }
                }
            }
            // Antivirus may remove a file a moment after extraction; verify the whole payload now.
            Thread.Sleep(800);
            // Only the payload components are required; Uninstall.exe is not, since SourceOf takes
            // it from the running installer.
            foreach (string name in Names.Select(n => Path.Combine("payload", n))) {
                var f = new FileInfo(Path.Combine(staging, name));
                if (!f.Exists || f.Length == 0) throw Removed(Path.GetFileName(name));
                if (IsLink(f.FullName)) throw new InstallFailure("package_corrupt", "package_link",
                    "package component is a link");
            }
        }

        /// <summary>The operation did not complete because the file contains a virus or potentially
        /// unwanted software.</summary>
        private static bool VirusCode(Exception e) { int code = e.HResult & 0xFFFF; return code == 225 || code == 226; }

        /// <summary>
        /// Lets Run's backup step skip an old file that a scanner will not let it copy, instead of
        /// aborting the install.
        /// </summary>
        internal static bool BackupRefusedByScanner(InstallFailure f) {
            return f.InnerException != null && f.InnerException is IOException && VirusCode(f.InnerException);
        }

        /// <summary>
        /// Code "removed:&lt;name&gt;", plus ":&lt;low word&gt;" of the inner HRESULT when there is
        /// one.
        /// </summary>
        private static InstallFailure Removed(string name, Exception inner = null) {
            return new InstallFailure("antivirus_removed", "removed:" + name + (inner != null ? ":" + (inner.HResult & 0xFFFF) : ""),
                "component removed: " + name, inner);
        }

        /// <summary>
        /// Uninstall.exe is the running installer's own executable; every other name comes from the
        /// unpacked payload.
        /// </summary>
        private static string SourceOf(string name, string staging) {
            return name == "Uninstall.exe" ? Assembly.GetExecutingAssembly().Location : Path.Combine(staging, "payload", name);
        }

        /// <summary>Installs or upgrades; any failure rolls the files, records and service back to
        /// what was there before.</summary>
        public static void Run(Func<Stream> package, Action<string> step, string record = null) {
            // A link at Root or RuntimeDir stops everything before any state is read or changed.
            foreach (string dir in new[] { Root, RuntimeDir })
                if (Directory.Exists(dir) && IsLink(dir)) throw new InstallFailure("unsafe_folder", "link", dir + " is a link");
            // A null entry marks a folder that did not exist; rollback then deletes that folder if
            // empty instead of restoring an ACL.
            var oldDirAcls = new Dictionary<string, DirectorySecurity>();
            foreach (string dir in new[] { Root, RuntimeDir })
                oldDirAcls[dir] = Directory.Exists(dir) ? Directory.GetAccessControl(dir) : null;
            // Rollback reapplies these ACLs to the files it restores; a managed file that is a
            // link aborts before anything is touched.
            var oldFileAcls = new Dictionary<string, FileSecurity>();
            foreach (string name in Managed) {
                string path = Path.Combine(Root, name);
                if (File.Exists(path)) {
                    if (IsLink(path)) throw new InstallFailure("unsafe_folder", "link", path + " is a link");
                    oldFileAcls[name] = File.GetAccessControl(path);
                }
            }
            // Read before the try: a rejected existing configuration throws with nothing yet
            // changed, so no rollback is needed.
            OldService old = ReadService();
            string staging = null;
            string backup = null;
            // oldHashes lists the files that were backed up, and only these are restored; unsaved
            // lists files that existed but a scanner would not let be copied, and rollback leaves
            // whatever is at those paths.
            var oldHashes = new Dictionary<string, string>();
            var unsaved = new HashSet<string>();
            // These flags tell the catch block how far the install got: stopping is set before the
            // old service is touched, replacing before the first file is removed, createdService
            // only after sc create succeeded.
            bool createdService = false, replacing = false, stopping = false;
            List<string> claudeOwners = null;
            string sessionUser = null;
            string ownerFile = Path.Combine(RuntimeDir, "owner.json");
            // A hold counts only when a service already exists; while held, the old protection is
            // not removed and owner.json stays, so the connected session keeps its protection.
            bool held = old != null && UpdateHeld(UpdateHoldMaxSeconds);
            if (held) Log("update holds the connected session: its protection stays through the install");
            Dictionary<string, byte[]> oldRecords = null;
            bool recordsWritten = false;
            try {
                // A fresh install first clears protection objects an earlier uninstall left, if
                // any are counted; a failure here is only logged.
                if (old == null) {
                    int leftover = Leftovers.Wfp();
                    if (leftover > 0) {
                        try {
                            Leftovers.Clear();
                            Leftovers.FlushDns();
                            Log("cleared " + leftover + " protection objects an earlier uninstall left");
                        } catch (Exception e) { Log("leftover protection not cleared: " + e.GetType().Name); }
                    }
                }
                // An upgrade from an older build that recently disconnected, when the app is to be
                // opened afterwards and owner.json shows no session: the app is closed and the
                // session's user found, so resume notes can be left once the install succeeds.
                if (old != null && Program.OpenAfter && !File.Exists(ownerFile) && OldAppTookLineDown()) {
                    claudeOwners = CloseClaude();
                    sessionUser = SessionUser();
                    if (sessionUser == null) Log("previous update: no signed-in user found in this session");
                }
                foreach (string dir in new[] { Root, RuntimeDir }) {
                    if (!Directory.Exists(dir)) {
                        // Root is created readable by Users and RuntimeDir not; the owner check
                        // follows each creation.
                        Guard("acl", dir == Root ? "root" : "runtime", () => Directory.CreateDirectory(dir, DirectoryAcl(dir == Root)));
                        if (IsLink(dir) || !TrustedOwner(dir))
                            throw new InstallFailure("unsafe_folder", "owner", dir + " was not created by setup");
                    }
                }
                // The ACLs are written again even to existing folders, replacing whatever rules
                // they held; Retry covers a transient denial.
                Guard("acl", "root", () => Retry(() => Directory.SetAccessControl(Root, DirectoryAcl(true))));
                Guard("acl", "runtime", () => Retry(() => Directory.SetAccessControl(RuntimeDir, DirectoryAcl(false))));
                // A fresh GUID per run keeps staging and backup apart from folders an earlier run
                // could not delete.
                staging = Path.Combine(RuntimeDir, "setup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging, DirectoryAcl(false));
                step("extract");
                using (Stream stream = package()) Unpack(stream, staging);
                step("install");
                backup = Path.Combine(RuntimeDir, "install-backup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(backup, DirectoryAcl(false));
                // Each existing managed file is hashed and copied into the backup, and the copy
                // must hash the same or the install stops with code "backup_verify:<name>". A copy
                // refused by a scanner moves the name to unsaved and goes on.
                foreach (string name in Managed) {
                    string target = Path.Combine(Root, name);
                    if (!File.Exists(target)) continue;
                    try {
                        Guard("backup", name, () => Retry(() => {
                            oldHashes[name] = Hash(target);
                            File.Copy(target, Path.Combine(backup, name), true);
                        }));
                    } catch (InstallFailure f) {
                        if (!BackupRefusedByScanner(f)) throw;
                        oldHashes.Remove(name);
                        unsaved.Add(name);
                        Log("old " + name + " refused by security software: not backed up");
                        continue;
                    }
                    if (Hash(Path.Combine(backup, name)) != oldHashes[name])
                        throw new InstallFailure("antivirus_blocked", "backup_verify:" + name, "upgrade backup verification failed");
                }
                // A connected session, shown by owner.json, also closes the app and finds the
                // session user when the earlier branch did not run.
                if (claudeOwners == null && File.Exists(ownerFile)) {
                    claudeOwners = CloseClaude();
                    if (sessionUser == null) {
                        sessionUser = SessionUser();
                        if (sessionUser == null) Log("connected session: no signed-in user found in this session");
                    }
                }
                // The UI programs are killed first so they do not hold the files about to be
                // replaced.
                Kill(new[] { Path.Combine(Root, "Priredor.exe"), Path.Combine(Root, "priredor-client.exe") });
                // Recovery goes off before the stop, so stopping or killing the old service does
                // not make the service manager restart it.
                if (old != null) RecoveryOff(old.Recovery.Value);
                // Set before any stop, so rollback restores the recovery settings and service
                // configuration even if StopService itself throws.
                stopping = true;
                if (old != null) StopService();
                WaitOwnProcessesExit();
                // The remover is run from the staged new build rather than the installed copy, so
                // a damaged or missing old BrinoTra.exe cannot stop the old protection from
                // being removed.
                if (old != null && !held) RemoveProtection(Path.Combine(staging, "payload", "BrinoTra.exe"));
                // Without a hold, the session record goes once the old protection is removed; with
                // a hold it stays for the new service to keep.
                if (!held && File.Exists(ownerFile)) File.Delete(ownerFile);
                // Taken before WriteRecords so rollback can put the records back byte for byte, or
                // delete ones this install created.
                oldRecords = ReadRecords();
                replacing = true;
                var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
                // Each managed file is deleted and copied from its source. An absent source is
                // reported as removed; a delete still denied while the file is running becomes
                // file_in_use, which Replace may turn into keeping the old copy for a KeptWhenBusy
                // component.
                foreach (string name in Managed) {
                    string target = Path.Combine(Root, name);
                    string source = SourceOf(name, staging);
                    if (!File.Exists(source)) throw Removed(name);
                    bool kept = Replace(name, target, () => {
                        try { Retry(() => { if (File.Exists(target)) File.Delete(target); }); }
                        catch (UnauthorizedAccessException e) {
                            if (IsRunning(target)) throw new InstallFailure("file_in_use", "in_use:" + name, name + " is still running", e);
                            throw;
                        }
                    }, () => Retry(() => File.Copy(source, target)));
                    // A kept old copy keeps its existing ACL; only newly copied files get the
                    // ProtectFile rules.
                    if (!kept) Guard("protect", name, () => Retry(() => ProtectFile(target)));
                    // A file that cannot be hashed is only logged; it then has no manifest entry
                    // and FileFindings skips its hash comparison.
                    try { hashes[name] = Hash(target).ToLowerInvariant(); }
                    catch (Exception e) { Log("hash " + name + ": " + e.GetType().Name); }
                }
                // Set before writing, so rollback restores the records even if writing stopped
                // half-way.
                recordsWritten = true;
                WriteRecords(hashes, record);
                // Published for SelfCheck, which compares the installed files against these
                // hashes.
                Copied = hashes;
                step("service");
                string binary = Path.Combine(Root, "BrinoTra.exe");
                // An existing service is reconfigured in place; a new one is created, and
                // createdService is set only after sc create succeeded so rollback never deletes a
                // service this run did not make.
                if (old != null) Sc("config BrinoTra binPath= " + ScPath(binary) + " start= auto obj= LocalSystem");
                else {
                    Sc("create BrinoTra binPath= " + ScPath(binary) + " start= auto obj= LocalSystem DisplayName= \"Priredor VPN Protection\"");
                    createdService = true;
                }
                CheckImagePath(binary);
                // Restart after 1 s, 5 s and 10 s, with the failure count reset after 86 400 s;
                // failureflag 1 makes these actions also apply to failures that are not crashes.
                Sc("failure BrinoTra reset= 86400 actions= restart/1000/restart/5000/restart/10000");
                Sc("failureflag BrinoTra 1");
                // The service's permissions are replaced whole; rollback writes back the SDDL that
                // ReadService recorded.
                Sc("sdset BrinoTra D:(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;LCRC;;;IU)");
                // Starting comes last, so a service that fails to start also undoes the install.
                StartService();
            } catch (Exception ex) {
                // Undoes the steps in reverse, collecting every step that fails in failed instead
                // of stopping at the first, then rethrows the original exception.
                Log("failed: " + ex.GetType().Name + " " + ex.Message);
                var failed = new List<string>();
                bool stopped = true;
                // A failure to stop the new service sets stopped to false, which skips the file
                // restore, the service deletion and the old settings, all of which depend on it
                // being stopped.
                if (stopping) {
                    try {
                        if (ServiceExists()) {
                            try { RecoveryOff(null); } catch { }
                            StopService();
                        }
                        WaitOwnProcessesExit();
                    } catch { failed.Add("stop service"); stopped = false; }
                }
                // A target already matching its old hash is left alone, which covers kept copies
                // and files not yet replaced. Otherwise the backup is checked, copied back, given
                // its old ACL and checked again. A file with no old copy and not in unsaved is one
                // this install added, and it is deleted.
                if (replacing && stopped) {
                    foreach (string name in Managed) {
                        try {
                            string target = Path.Combine(Root, name);
                            if (oldHashes.ContainsKey(name)) {
                                if (File.Exists(target) && Hash(target) == oldHashes[name]) continue;
                                string saved = Path.Combine(backup, name);
                                if (Hash(saved) != oldHashes[name]) throw new InvalidDataException("backup checksum");
                                File.Copy(saved, target, true);
                                File.SetAccessControl(target, oldFileAcls[name]);
                                if (Hash(target) != oldHashes[name]) throw new InvalidDataException("restored checksum");
                            } else if (File.Exists(target) && !unsaved.Contains(name)) File.Delete(target);
                        } catch { failed.Add("restore " + name); }
                    }
                }
                // Runs whenever the records may have been written, independent of whether the
                // service stopped.
                if (recordsWritten) {
                    try { RestoreRecords(oldRecords); } catch { failed.Add("restore install records"); }
                }
                // Only a service this run created is deleted, and only once it is stopped.
                if (createdService && stopped) {
                    try { Sc("delete BrinoTra"); } catch { failed.Add("remove new service"); }
                }
                // Recovery settings and the raw registry values go back even when the stop failed,
                // so an old service that keeps running has its restart actions again.
                if (old != null && stopping) {
                    try {
                        JalveTor.ServiceRecovery.Restore(Service, old.Recovery.Value);
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + Service, true))
                            foreach (KeyValuePair<string, Tuple<object, RegistryValueKind>> value in old.Values)
                                if (value.Value != null) key.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
                                else key.DeleteValue(value.Key, false);
                    } catch { failed.Add("restore recovery"); }
                }
                // The old start value maps back to sc words: 2 is auto, 4 disabled, and anything
                // else, 3 included, demand.
                if (old != null && stopping && stopped) {
                    try {
                        string start = old.Start == 2 ? "auto" : old.Start == 4 ? "disabled" : "demand";
                        Sc("config BrinoTra binPath= " + ScPath(old.ImagePath) + " start= " + start + " obj= LocalSystem");
                        Sc("sdset BrinoTra " + old.Sddl);
                    } catch { failed.Add("restore service settings"); }
                }
                // Staging, backup and folder ACLs are cleaned up only after a complete rollback;
                // otherwise the backup stays, and its path is logged below for manual recovery.
                if (failed.Count == 0) {
                    try { if (staging != null && Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
                    try { if (backup != null && Directory.Exists(backup)) Directory.Delete(backup, true); } catch { }
                    // RuntimeDir first, so that if both were created by this run, Root is empty by
                    // the time its turn comes.
                    foreach (string dir in new[] { RuntimeDir, Root }) {
                        try {
                            if (oldDirAcls[dir] != null) Directory.SetAccessControl(dir, oldDirAcls[dir]);
                            else if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir, false);
                        } catch { failed.Add("restore folder permissions"); }
                    }
                }
                // The previous service restarts only if it was running before and every undo step
                // succeeded.
                if (old != null && stopping && old.Running && failed.Count == 0) {
                    try { StartService(); } catch { failed.Add("restart previous service"); }
                }
                if (failed.Count > 0) Log("rollback incomplete: " + string.Join(", ", failed) + "; backup " + backup);
                // Under a hold, a failed install decides whether the session keeps its protection
                // or has it cleared.
                if (held) UpdateHoldLeftAlone();
                throw;
            }
            // Every account that ran the app gets a note to reconnect and reopen it; the session
            // user, if not among them, gets a reconnect-only note.
            if (claudeOwners != null) foreach (string sid in claudeOwners) LeaveResumeNote(sid, true);
            if (sessionUser != null && (claudeOwners == null || !claudeOwners.Contains(sessionUser))) LeaveResumeNote(sessionUser, false);
            // From here on failures are logged only: the install itself has already succeeded.
            try { if (backup != null) Directory.Delete(backup, true); }
            catch { Log("backup cleanup deferred: " + backup); }
            try {
                string licenses = Path.Combine(staging, "licenses");
                if (Directory.Exists(licenses)) {
                    // The licenses folder is created under Root without an explicit ACL, so it
                    // takes the rules Root passes down.
                    Directory.CreateDirectory(Path.Combine(Root, "licenses"));
                    foreach (string file in Directory.GetFiles(licenses))
                        File.Copy(file, Path.Combine(Root, "licenses", Path.GetFileName(file)), true);
                }
            } catch (Exception e) { Log("licenses: " + e.GetType().Name + " " + e.Message); }
            try { if (staging != null) Directory.Delete(staging, true); }
            catch { Log("staging cleanup deferred"); }
            // Files of earlier versions are removed only after success, and never through a link.
            foreach (string name in Obsolete) {
                try {
                    string path = Path.Combine(Root, name);
                    if (File.Exists(path) && !IsLink(path)) {
                        File.Delete(path);
                        Log("removed old " + name);
                    }
                } catch (Exception e) { Log("old " + name + ": " + e.GetType().Name); }
            }
            step("shortcuts");
            // Shortcut and link-scheme failures are logged inside these calls and never fail the
            // install.
            TryShortcuts();
            UrlProtocol();
        }

        /// <summary>Registers the priredor: link scheme for the signed-in user.</summary>
        private static void UrlProtocol() {
            // Writes the scheme under the session user's own classes in HKEY_USERS; an unloaded
            // hive or a write error is logged and skipped. The command passes the clicked link to
            // Priredor.exe as the argument after --link.
            try {
                string sid = SessionUser();
                if (sid == null) { Log("url protocol: no signed-in user found in this session"); return; }
                string exe = Path.Combine(Root, "Priredor.exe");
                using (RegistryKey key = Registry.Users.CreateSubKey(sid + "\\Software\\Classes\\priredor")) {
                    if (key == null) { Log("url protocol: user hive not loaded"); return; }
                    key.SetValue("", "URL:lanrera", RegistryValueKind.String);
                    key.SetValue("URL Protocol", "", RegistryValueKind.String);
                    using (RegistryKey icon = key.CreateSubKey("DefaultIcon"))
                        icon.SetValue("", "\"" + exe + "\",0", RegistryValueKind.String);
                    using (RegistryKey command = key.CreateSubKey("shell\\open\\command"))
                        command.SetValue("", "\"" + exe + "\" --link \"%1\"", RegistryValueKind.String);
                }
                Log("url protocol registered");
            } catch (Exception e) { Log("url protocol: " + e.GetType().Name + " " + e.Message); }
        }

        internal static string InstallFile { get { return Path.Combine(Root, "install.json"); } }
        internal static string ManifestFile { get { return Path.Combine(RuntimeDir, "manifest.json"); } }

        /// <summary>The hashes this installation put down, in the form the client's tamper check reads.</summary>
        internal static string ManifestJson(IDictionary<string, string> hashes) {
            // Example: a map holding "Priredor.exe" gives {"files":{"Priredor.exe":"<hash>"}},
            // keys and values quoted by StepReport.Quote, in the dictionary's enumeration order.
            return "{\"files\":{" + string.Join(",", hashes.Select(h =>
                StepReport.Quote(h.Key) + ":" + StepReport.Quote(h.Value))) + "}}";
        }

        /// <summary>Each record's bytes before this install, or null where it did not exist, so a
        /// failure can put it back exactly.</summary>
        private static Dictionary<string, byte[]> ReadRecords() {
            // Keyed by full path, case-insensitively; a record that is a link counts as absent,
            // and RestoreRecords never deletes through a link.
            var bytes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in new[] { InstallFile, ManifestFile })
                bytes[path] = File.Exists(path) && !IsLink(path) ? File.ReadAllBytes(path) : null;
            return bytes;
        }

        /// <summary>Both records, the manifest first; a failure to write either is logged only.</summary>
        private static void WriteRecords(IDictionary<string, string> hashes, string record) {
            // The old manifest is deleted first, so a failed write leaves no manifest rather than
            // one listing the previous installation's hashes. The manifest is not readable by
            // Users; install.json is.
            try {
                if (File.Exists(ManifestFile)) File.Delete(ManifestFile);
                WriteProtected(ManifestFile, Encoding.UTF8.GetBytes(ManifestJson(hashes)), false);
            } catch (Exception e) { Log("manifest: " + e.GetType().Name + " " + e.Message); }
            // A null record leaves install.json as it is.
            if (record != null) try { WriteProtected(InstallFile, Encoding.UTF8.GetBytes(record), true); }
                catch (Exception e) { Log("install record: " + e.GetType().Name + " " + e.Message); }
        }

        private static void RestoreRecords(Dictionary<string, byte[]> old) {
            // Null means the records were never read, so there is nothing to put back.
            if (old == null) return;
            foreach (KeyValuePair<string, byte[]> before in old) if (before.Value == null) {
                // Installed for the first time: the install wrote them, so undoing it removes them.
                if (File.Exists(before.Key) && !IsLink(before.Key)) File.Delete(before.Key);
            } else WriteProtected(before.Key, before.Value, before.Key == InstallFile);
        }

        /// <summary>Protected and renamed into place whole.</summary>
        internal static void WriteProtected(string path, byte[] data, bool readable) {
            // Writes a whole new file under "<path>.new" with the final ACL from creation, flushes
            // it to disk, then swaps it in with File.Replace, or moves it when there was no file
            // before, so readers see either the old contents or the new.
            if (File.Exists(path) && IsLink(path)) throw new System.IO.InvalidDataException(path + " is a link");
            var acl = new FileSecurity();
            acl.SetAccessRuleProtection(true, false);
            acl.SetOwner(Sid(Admins));
            foreach (string who in new[] { SYSTEM, Admins })
                acl.AddAccessRule(new FileSystemAccessRule(Sid(who), FileSystemRights.FullControl,
                    AccessControlType.Allow));
            if (readable)
                acl.AddAccessRule(new FileSystemAccessRule(Sid(Users), FileSystemRights.ReadAndExecute,
                    AccessControlType.Allow));
            string temp = path + ".new";
            // CreateNew fails on an existing file, so a temp file left by an interrupted write is
            // removed first.
            if (File.Exists(temp)) File.Delete(temp);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileSystemRights.FullControl,
                FileShare.None, ShcneUpdateDir, FileOptions.WriteThrough, acl)) {
                stream.Write(data, 0, data.Length);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }

        /// <summary>The first program missing or empty in an existing installation, by size only.</summary>
        internal static string MissingBefore(string root) {
            // Only programs are checked and only by size; the first one missing or empty gives
            // "missing_before:<name>". Any exception, like a missing root, gives null.
            try {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return null;
                foreach (string name in Programs) {
                    var f = new FileInfo(Path.Combine(root, name));
                    if (!f.Exists || f.Length == 0) return Safe("missing_before:" + name);
                }
            } catch { }
            return null;
        }

        /// <summary>Only an InvalidOperationException says there is no service.</summary>
        private static bool ServiceExists() {
            // Reading Status forces the lookup; only an InvalidOperationException means absent,
            // anything else propagates to the caller.
            try { using (var service = new ServiceController(Service)) { var _ = service.Status; return true; } }
            catch (InvalidOperationException) { return false; }
        }





        // --- the desktop icon ---------------------------------------------
        internal static string ShortcutName { get { return (Program.Zh ? "lanrera" : "Priredor") + ".lnk"; } }


        /// <summary>The common Start Menu and desktop folders that exist on this machine.</summary>
        internal static IEnumerable<string> ShortcutFolders() {
            // The all-users Start Menu Programs folder and the public desktop; a folder the system
            // does not report is skipped.
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.CommonPrograms,
                Environment.SpecialFolder.CommonDesktopDirectory }) {
                string path = Environment.GetFolderPath(folder);
                if (!string.IsNullOrEmpty(path)) yield return path;
            }
        }


        /// <summary>Returns whether the desktop now has a shortcut of ours.</summary>
        internal static bool TryShortcuts() {
            // The result tells whether the public desktop holds the shortcut afterwards; any
            // exception logs and returns false.
            try { Shortcuts(); return DesktopShortcut(); } catch (Exception e) { Log("shortcuts: " + e.GetType().Name + " " + e.Message); return false; }
        }

        /// <summary>
        /// The method order must match the native interface's vtable exactly; reordering or
        /// dropping a member would call the wrong native method.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr data, int flags);
            void GetIDList(out IntPtr list); void SetIDList(IntPtr list);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int size);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short key); void SetHotkey(short key);
            void GetShowCmd(out int show); void SetShowCmd(int show);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
            void Resolve(IntPtr window, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        /// <summary>
        /// In each folder every known shortcut name is removed first, then one shortcut to
        /// Priredor.exe with Root as working folder is saved through IPersistFile; the COM object
        /// is released even when saving fails.
        /// </summary>
        private static void Shortcuts() {
            foreach (string folder in ShortcutFolders()) {
                foreach (string name in ShortcutNames) RemoveShortcut(Path.Combine(folder, name));
                string shortcut = Path.Combine(folder, ShortcutName);
                var link = (IShellLinkW)new ShellLink();
                try {
                    link.SetPath(Path.Combine(Root, "Priredor.exe"));
                    link.SetWorkingDirectory(Root);
                    link.SetDescription(Program.Zh ? "lanrera" : "Priredor");
                    link.SetIconLocation(Path.Combine(Root, "Priredor.exe"), 0);
                    ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcut, true);
                } finally { Marshal.FinalReleaseComObject(link); }
                ShellNotify(ShcneCreate, shortcut);
                ShellNotify(ShcneUpdateDir, folder);
            }
        }

        /// <summary>
        /// A shortcut that is a link is left alone; otherwise Explorer is told about the deletion
        /// and its folder.
        /// </summary>
        internal static void RemoveShortcut(string path) {
            if (!File.Exists(path) || IsLink(path)) return;
            File.Delete(path); ShellNotify(ShcneDelete, path); ShellNotify(ShcneUpdateDir, Path.GetDirectoryName(path));
        }

        internal static bool DesktopShortcut() {
            // Only the public desktop counts, matching where Shortcuts writes.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            return !string.IsNullOrEmpty(desktop) && File.Exists(Path.Combine(desktop, ShortcutName));
        }

        /// <summary>Notifying is a request to Explorer, not a dependency: a failure here cannot be
        /// allowed to surface as a failed installation.</summary>
        private static void ShellNotify(int what, string path) {
            // The shell flags make item1 a wide-character path and flush the notification without
            // waiting for Explorer.
            try { SHChangeNotify(what, 0x2000 /* FLUSHNOWAIT */ | 0x1000 /* FLUSH */ | 0x5 /* PATHW */, path, IntPtr.Zero); }
            catch (Exception e) { Log("shell notify: " + e.GetType().Name); }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int eventId, int flags, string item1, IntPtr item2);

        /// <summary>The Apps &amp; features entry, rewritten by every successful run with the size measured.</summary>
        internal static List<Tuple<string, object, RegistryValueKind>> RegistrationValues(string root,
            string version, string publisher, long bytes) {
            // EstimatedSize is in KiB, rounded up and at least 1: 1 500 000 bytes give (1 500 000
            // + 1023) / 1024 = 1465, and 0 bytes give 1.
            string uninstall = "\"" + Path.Combine(root, "Uninstall.exe") + "\"";
            return new List<Tuple<string, object, RegistryValueKind>> {
                Tuple.Create("DisplayName", (object)"lanrera", RegistryValueKind.String),
                Tuple.Create("DisplayVersion", (object)version, RegistryValueKind.String),
                Tuple.Create("DisplayIcon", (object)("\"" + Path.Combine(root, "Priredor.exe") + "\",0"), RegistryValueKind.String),
                Tuple.Create("Publisher", (object)publisher, RegistryValueKind.String),
                Tuple.Create("InstallLocation", (object)root, RegistryValueKind.String),
                Tuple.Create("EstimatedSize", (object)(int)Math.Min(int.MaxValue, Math.Max(1L, (bytes + 1023) / 1024)), RegistryValueKind.DWord),
                Tuple.Create("UninstallString", (object)uninstall, RegistryValueKind.String),
                Tuple.Create("QuietUninstallString", (object)(uninstall + " --quiet"), RegistryValueKind.String),
                Tuple.Create("NoModify", (object)1, RegistryValueKind.DWord),
                Tuple.Create("NoRepair", (object)1, RegistryValueKind.DWord),
                Tuple.Create("URLInfoAbout", (object)"https://support.example", RegistryValueKind.String),
                Tuple.Create("HelpLink", (object)"https://support.example", RegistryValueKind.String),
            };
        }

        /// <summary>
        /// Top-level files in root plus the licenses folder; an error returns the sum counted so
        /// far.
        /// </summary>
        private static long FolderBytes(string root) {
            long total = 0;
            try {
                foreach (FileInfo file in new DirectoryInfo(root).EnumerateFiles("*", SearchOption.TopDirectoryOnly)) total += file.Length;
                string licenses = Path.Combine(root, "licenses");
                if (Directory.Exists(licenses)) foreach (FileInfo file in new DirectoryInfo(licenses).EnumerateFiles()) total += file.Length;
            } catch { }
            return total;
        }

        public static void Register(string version, string publisher) {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey)) {
                foreach (Tuple<string, object, RegistryValueKind> value in RegistrationValues(
                    Root, version, publisher, FolderBytes(Root)))
                    key.SetValue(value.Item1, value.Item2, value.Item3);
                // InstallDate uses the local date and is rewritten on every registration.
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture), RegistryValueKind.String);
            }
        }



        // --- error classification for the UI ---------------------------------

        /// <summary>Drops the cached look at the security software so the next one is read fresh.</summary>
        public static void ForgetSecuritySoftware() { look = null; }

        /// <summary>
        /// Reads the security software once and caches it; ForgetSecuritySoftware forces a fresh
        /// read on the next call.
        /// </summary>
        public static SecurityProducts.Snapshot Look() {
            SecurityProducts.Snapshot s = look;
            if (s == null) look = s = SecurityProducts.Look(Root);
            return s;
        }

        public static string SecuritySoftware() { return SecurityProducts.Names(Look()); }

        public static string Security() { return SecurityProducts.Security(Look()); }

        /// <summary>
        /// Order matters: an InstallFailure keeps its own cause, then access denial, known Win32
        /// codes, IOException low words, FileNotFoundException, timeouts and InvalidDataException,
        /// which rollback and package checks raise.
        /// </summary>
        public static string Cause(Exception e) {
            var failure = e as InstallFailure;
            if (failure != null) return failure.Cause;
            if (e is UnauthorizedAccessException) return "antivirus_blocked";
            var win32 = e as System.ComponentModel.Win32Exception;
            if (win32 != null) {
                int n = win32.NativeErrorCode;
                if (n == 5 || n == 4551 || n == 1260) return "antivirus_blocked";
                if (n == 2 || n == 3 || n == 193 || n == 225 || n == 226) return "antivirus_removed";
            }
            int code = e.HResult & 0xFFFF;
            if (e is IOException) {
                if (code == 32 || code == 33) return "file_in_use";
                if (code == 112 || code == 39) return "disk_full";
                if (code == 225 || code == 226) return "antivirus_removed";
            }
            // Reached for a FileNotFoundException whose low word did not match above, such as 2,
            // which the IOException tests do not list.
            if (e is FileNotFoundException) return "antivirus_removed";
            if (e is System.TimeoutException || e is System.ServiceProcess.TimeoutException) return "timeout";
            if (e is InvalidDataException) return "package_corrupt";
            return "unknown";
        }

        /// <summary>
        /// An InstallFailure's own code wins. Without one, the inner exception is described
        /// instead, for example "IOException:80070070"; a failure with neither code nor inner
        /// exception gives "".
        /// </summary>
        public static string Code(Exception e) {
            var failure = e as InstallFailure;
            if (failure != null && !string.IsNullOrEmpty(failure.Code)) return Safe(failure.Code);
            if (failure != null) {
                if (failure.InnerException == null) return "";
                e = failure.InnerException;
            }
            var win32 = e as System.ComponentModel.Win32Exception;
            return Safe(e.GetType().Name + ":" + (win32 != null ? win32.NativeErrorCode.ToString() : ((uint)e.HResult).ToString("X8")));
        }

        /// <summary>A code safe to store and send: ASCII letters, digits and _ . : - only, at most 80 characters.</summary>
        private static string Safe(string code) {
            // Keeps ASCII letters, digits and _ . : - and turns every other character into '_': "a
            // b" becomes "a_b". Output stops at 80 characters.
            var text = new StringBuilder();
            foreach (char c in code) {
                if (text.Length >= 80) break;
                text.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == ':' || c == '-') ? c : '_');
            }
            return text.ToString();
        }

        /// <summary>
        /// The drive letter, uppercased, for a root such as "c:\"; a UNC root or any error gives
        /// null, and Advice then names no drive.
        /// </summary>
        private static string Drive() {
            try {
                string root = Path.GetPathRoot(Program.InstallRoot) ?? "";
                if (root.Length >= 2 && root[1] == ':' && char.IsLetter(root[0])) return root.Substring(0, 1).ToUpperInvariant();
            } catch { }
            return null;
        }

        private static string T(string zh, string en) { return Program.T(zh, en); }

        /// <summary>
        /// When no product is identified but Defender is among those found, the culprit becomes
        /// "defender_on", a likely rather than a certain Defender block.
        /// </summary>
        internal static string Who(SecurityProducts.Snapshot s, string code) {
            string who = SecurityProducts.Culprit(s, LastNumber(code), CodeFile(code));
            if (who == "unknown" && SecurityProducts.Names(s).Split(';').Contains("Defender")) return "defender_on";
            return who;
        }

        /// <summary>The first file name in a stage code; null for the codes without one.</summary>
        internal static string CodeFile(string code) { return (code ?? "").Split(':').Skip(1)
            .FirstOrDefault(p => p.IndexOf('.') > 0); }

        /// <summary>
        /// NumberStyles.None accepts digits only: "removed:geoip-cn.srs:225" gives 225,
        /// "start:timeout" gives 0.
        /// </summary>
        private static int LastNumber(string code) {
            string[] parts = (code ?? "").Split(':');
            int n;
            return parts.Length > 1 && int.TryParse(parts[parts.Length - 1], NumberStyles.None,
                CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        /// <summary>What setup was doing when the failure happened, in words.</summary>
        internal static string Doing(string stage, string code) {
            // The code's first part decides when known; service-related codes share one phrase;
            // otherwise the stage Run reported through step decides, and anything else falls back
            // to a general phrase.
            string action = (code ?? "").Split(':')[0];
            switch (action) {
                case "acl": return T("设置安装文件夹的权限", "setting the installation folder's permissions");
                case "backup": case "backup_verify": return T("备份旧版蜂速", "backing up the previous Priredor");
                case "delete": return T("替换旧版蜂速的文件", "replacing the previous Priredor's files");
                case "copy": return T("复制蜂速的文件", "copying Priredor's files");
                case "protect": return T("设置蜂速文件的权限", "setting the permissions of Priredor's files");
                case "exec": case "remove_protection": return T("运行蜂速的后台服务程序", "running Priredor's background service");
                case "removed": case "package_entry": case "package_link": return T("解压蜂速的文件", "unpacking Priredor's files");
                case "start": return T("启动蜂速的后台服务", "starting Priredor's background service");
            }
            if (action.StartsWith("sc_", StringComparison.Ordinal) || action.StartsWith("scm_", StringComparison.Ordinal)
                || action == "recovery_off" || action == "imagepath" || action == "service_config" || action == "sdshow")
                return T("安装蜂速的后台服务", "installing Priredor's background service");
            switch (stage) {
                case "extract": return T("解压蜂速的文件", "unpacking Priredor's files");
                case "install": return T("复制蜂速的文件", "copying Priredor's files");
                case "service": return T("安装蜂速的后台服务", "installing Priredor's background service");
            }
            return T("安装蜂速", "installing Priredor");
        }

        /// <summary>
        /// Names are stored ';'-separated; Defender is shown as Windows Security, and the separator
        /// follows the language.
        /// </summary>
        private static string Shown(SecurityProducts.Snapshot s) {
            string and = T("、", ", ");
            return string.Join(and, SecurityProducts.Names(s).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n == "Defender" ? T("Windows 安全中心", "Windows Security") : n));
        }

        /// <summary>The security software's own steps for a block an installation hit, or null when
        /// there are none to give.</summary>
        public static string Guide(string cause, string code) {
            // Only block and removal causes have product-specific steps; "defender_on" uses
            // Defender's guide.
            if (cause != "antivirus_blocked" && cause != "antivirus_removed") return null;
            string who = Who(Look(), code); if (who == "defender_on") who = "defender";
            string text; return Guides.TryGetValue(who, out text) ? text : null;
        }

        public static string Advice(string cause, string stage, string code) {
            return Advice(cause, stage, code, Look(), Program.InstallRoot);
        }

        /// <summary>
        /// named, the list of security software found, is added only to the service, timeout and
        /// corrupt-package messages.
        /// </summary>
        internal static string Advice(string cause, string stage, string code, SecurityProducts.Snapshot s, string root) {
            string shown = Shown(s);
            string named = shown.Length > 0 ? T("（检测到：" + shown + "）", "(found: " + shown + ")") : "";
            switch (cause) {
                case "antivirus_blocked": return Blocked(false, Who(s, code), Doing(stage, code), s, root);
                case "antivirus_removed": return Blocked(true, Who(s, code), Doing(stage, code), s, root);
                case "file_in_use":
                    return T("有文件正被其他程序占用（可能是旧版蜂速还在运行）。\n请稍等几秒点「重试」；仍不行就重启电脑后再安装。", "A file is in use by another program (perhaps an older Priredor).\nWait a few seconds and click Retry; if it persists, restart Windows and install again.");
                case "reboot_needed":
                    return T("上一次卸载还没有彻底完成，需要先重启电脑。\n重启后再运行安装程序即可。", "A previous uninstall is waiting for a restart.\nRestart Windows, then run the installer again.");
                case "disk_full": {
                    string drive = Drive(); if (drive == null) return T("安装位置所在的磁盘空间不足。\n请清理出至少 300 MB 空间后点「重试」。", "The drive Priredor installs to is full.\nFree at least 300 MB on it and click Retry."); return T(drive + " 盘空间不足。\n请在 " + drive + " 盘清理出至少 300 MB 空间后点「重试」。", "Drive " + drive + ": is full.\nFree at least 300 MB on it and click Retry.");
                }
                case "old_version_stuck":
                    return T("旧版蜂速没能完全退出。\n请重启电脑后再安装。", "The previous Priredor did not exit.\nRestart Windows and install again.");
                case "protection_stuck":
                    return ProtectionAdvice(code);
                case "service_failed": case "service_start":
                    return T("蜂速的后台服务没能装好或启动" + named + "。\n请先点「重试」；仍不行请重启电脑后再装，或者在下面点「提交问题反馈」。", "Priredor's background service could not be installed or started " + named + ".\nClick Retry; if it persists, restart Windows, or report the problem below.");
                case "timeout":
                    return T("安装超时了，电脑可能正忙或被安全软件拖慢" + named + "。\n请点「重试」。", "The installation timed out; the PC may be busy or slowed by security software " + named + ".\nClick Retry.");
                case "unsupported_os":
                    return T("蜂速需要 64 位的 Windows 10 或 Windows 11。", "Priredor needs 64-bit Windows 10 or Windows 11.");
                case "unsafe_folder":
                    return T("蜂速的安装文件夹不安全（可能是被做成了链接，或权限被改过），为了安全没有继续。\n请在下面点「提交问题反馈」，附上错误信息。", "The installation folder is unsafe (a link, or its permissions were changed), so setup stopped.\nPlease report the problem below with the details.");
                case "package_corrupt":
                    return T("安装程序文件不完整或已损坏（可能没下载完，或被安全软件改动过）" + named + "。\n请重新下载安装程序后再安装。", "The installer file is incomplete or damaged (an unfinished download, or changed by security software) " + named + ".\nDownload the installer again and run it.");
                default: return T("安装遇到了意外问题。\n请点「重试」；仍不行请在下面点「提交问题反馈」，附上错误信息。", "Setup hit an unexpected problem.\nClick Retry; if it persists, report the problem below with the details.");
            }
        }

        /// <summary>What the failure to remove the previous protection means and what to try.</summary>
        internal static string ProtectionAdvice(string code) {
            // Three tiers: markers of the firewall services not running, then markers of firewall
            // settings that could not be changed, then an unrecognised reason. The 80070422 test
            // is ordinal, which matches because ProtectionToken uppercases hex digits.
            string c = code ?? "";
            string firewall = c.IndexOf("wfp_open", StringComparison.Ordinal) >= 0 || c.IndexOf("80070422", StringComparison.Ordinal) >= 0 || c.IndexOf("800706D9", StringComparison.OrdinalIgnoreCase) >= 0
                ? T("Windows 的防火墙服务（「Base Filtering Engine」或「Windows Defender Firewall」）没有运行，可能被优化软件或网上的教程关掉了。安装程序试着打开它，没有成功。", "Windows' firewall services (Base Filtering Engine, Windows Defender Firewall) are not running, perhaps turned off by a tuning tool; setup could not start them.")
                : c.IndexOf("firewall", StringComparison.Ordinal) >= 0 || c.IndexOf("baseline", StringComparison.Ordinal) >= 0
                ? T("Windows 防火墙的设置读写失败，可能被安全软件或优化软件锁住了。", "Windows Firewall's settings could not be changed; security or tuning software may lock them.")
                : T("没认出具体原因。", "The reason was not recognised.");
            return T("安装程序没能解除旧版蜂速的断线保护，所以没有继续安装，旧版蜂速还在。" + firewall + "\n如果电脑现在上不了网：打开旧版蜂速点「断开」，或者运行下载页的「修复断网」小工具，或者重启电脑。\n然后再运行安装程序；还不行请在下面点「提交问题反馈」。", "Setup could not remove the previous Priredor's leak protection, so it stopped; the previous version is still installed. " + firewall + "\nIf this PC cannot reach the internet now: open the previous Priredor and disconnect, run 修复断网 from the download page, or restart Windows.\nThen run the installer again; if it persists, report the problem below.");
        }

        /// <summary>
        /// The first sentence depends on the culprit and on whether a file was removed or only
        /// stopped; the steps end with returning here to click Retry.
        /// </summary>
        private static string Blocked(bool removed, string who, string doing, SecurityProducts.Snapshot s, string root) {
            string so;
            switch (who) {
                case "sac":
                    so = T("蜂速在" + doing + "时被 Windows 的「智能应用控制」挡住了。它只放行能认出是哪家公司做的程序，在安全软件里添加信任对它没有用。", "Windows Smart App Control stopped Priredor while " + doing + ". It only lets signed programs run; trusting Priredor in security software does not help.");
                    break;
                case "defender": so = removed ? T("Windows 安全中心把蜂速的文件当成了病毒（误报）删掉了，没能" + doing + "。", "Windows Security took a Priredor file for a virus (a false alarm) and removed it while " + doing + ".") : T("Windows 安全中心把蜂速当成了病毒（误报），在" + doing + "时拦住了它。", "Windows Security took Priredor for a virus (a false alarm) and stopped it while " + doing + "."); break;
                case "defender_on":
                    so = removed ? T("蜂速的文件被删掉了，没能" + doing + "，可能是 Windows 安全中心当成了病毒（误报）。", "A Priredor file was removed while " + doing + "; Windows Security may have taken it for a virus (a false alarm).") : T("蜂速在" + doing + "时被拦住了，可能是 Windows 安全中心拦的。", "Priredor was stopped while " + doing + ", possibly by Windows Security.");
                    break;
                case "unknown": so = removed ? T("蜂速的文件被删掉了，没能" + doing + "，没认出是哪个安全软件。", "A Priredor file was removed while " + doing + "; no security software was recognised.") : T("蜂速在" + doing + "时被拦住了，没认出是哪个安全软件。", "Priredor was stopped while " + doing + "; no security software was recognised."); break;
                default: {
                    string named = Named(who, s);
                    so = removed
                        ? T("蜂速的文件被删掉了，没能" + doing + "，很可能是" + named + "当成了可疑文件（误报）。", "A Priredor file was removed while " + doing + ", most likely by " + named + " (a false alarm).")
                        : T("蜂速在" + doing + "时被拦住了，很可能是" + named + "拦的。", "Priredor was stopped while " + doing + ", most likely by " + named + ".");
                    break;
                }
            }
            return so + Steps(who, s, root, T("回到这里点「重试」。", "come back here and click Retry."), T("安装", "install"));
        }

        /// <summary>The security software's display name, or words for naming none.</summary>
        private static string Named(string who, SecurityProducts.Snapshot s) {
            // Falls back to generic wording when SecurityProducts has no display name for the
            // culprit.
            string name = SecurityProducts.Display(who, s);
            return name.Length > 0 ? name : T("安全软件", "your security software");
        }

        /// <summary>The steps to allow Priredor in the software that blocked it.</summary>
        private static string Steps(string who, SecurityProducts.Snapshot s, string root, string last, string purpose) {
            // Puts the install folder on its own indented line so it can be copied into an
            // exclusion list.
            string folder = "\n      " + root + "\n";
            switch (who) {
                case "sac":
                    return T("\n1. 打开「Windows 安全中心 → 应用和浏览器控制 → 智能应用控制设置」，看它是不是开着。\n2. 开着的话，要关掉它蜂速才能" + purpose + "。注意：关掉以后系统不允许再打开，请自己决定。\n3. 关掉后" + last + "\n蜂速的安装文件夹：" + root, "\n1. Open Windows Security → App & browser control → Smart App Control settings and see whether it is on.\n2. Priredor can " + purpose + " only with it off. Note that Windows does not let it be turned on again; the choice is yours.\n3. Then " + last + "\nPriredor's folder: " + root);
                case "defender":
                case "defender_on":
                    return T("\n1. 打开「Windows 安全中心 → 病毒和威胁防护 → 保护历史记录」，找到蜂速那几条，点「操作 → 允许」（已经隔离的点「还原」）。\n2. 在「病毒和威胁防护设置 → 管理设置 → 排除项」里点「添加排除项 → 文件夹」，选这个文件夹：" + folder + "3. " + last, "\n1. Open Windows Security → Virus & threat protection → Protection history, find Priredor's entries and choose Actions → Allow (Restore for a quarantined one).\n2. Under Virus & threat protection settings → Manage settings → Exclusions, add this folder:" + folder + "3. Then " + last);
                case "unknown":
                    return T("\n1. 如果电脑装了安全软件，打开它，在它的信任区或白名单里添加这个文件夹：" + folder + "2. 已经被它隔离或删掉的蜂速文件，先在它的隔离区里恢复；也可以先暂时退出它。\n3. " + last, "\n1. If this PC has security software, open it and add this folder to its trusted list:" + folder + "2. Restore any Priredor file it quarantined, or exit it for a moment.\n3. Then " + last);
            }
            // Any culprit without its own steps above gets the generic trusted-list steps with the
            // product's name.
            string named = Named(who, s);
            return T("\n1. 打开" + named + "，在它的信任区或白名单里添加这个文件夹：" + folder + "2. 已经被它隔离的蜂速文件，在它的隔离区（恢复区）里恢复；它再弹出提示时选「允许」或「信任」。\n3. " + last, "\n1. Open " + named + " and add this folder to its trusted list:" + folder + "2. Restore any Priredor file it quarantined; choose Allow or Trust when it asks.\n3. Then " + last);
        }

        /// <summary>What a probe's error means: the OS refusing is a block, anything gone is a removal,
        /// everything else may be a crash rather than a verdict.</summary>
        internal static string ProbeKind(int error) {
            // 2, 3, 193, 225 and 226 mean the program is gone; 5 and 1260 mean the system refused
            // to run it; 4551 is treated as Smart App Control; any other code, or -1, is just a
            // failure.
            switch (error) {
                case 2: case 3: case 193: case 225: case 226: return "removed";
                case 5: case 1260: return "blocked";
                case 4551: return "sac";
                default: return "failed";
            }
        }

        /// <summary>
        /// Groups files for the findings: the UI program, the service program, and everything else.
        /// </summary>
        internal static string FileCheck(string name) {
            return name == "Priredor.exe" ? "app_files" : name == "BrinoTra.exe" ? "service_files" : "core_files";
        }

        internal static Finding ProbeFinding(string name, int error) {
            string kind = ProbeKind(error);
            // A plain "failed" probe is recorded as blocked but Quiet, so CheckResult.Shown leaves
            // it out and Clean ignores it. The code reads "probe:<name>:<error>".
            return new Finding {
                Check = FileCheck(name),
                State = kind == "removed" ? "missing" : "blocked",
                Culprit = kind == "sac" ? "sac" : "unknown",
                File = name, Error = error,
                Code = ActionCode("probe", name, new System.ComponentModel.Win32Exception(error)),
                Quiet = kind == "failed",
            };
        }

        /// <summary>The installed files that are gone, empty, unreadable or no longer match what was installed.</summary>
        internal static List<Finding> FileFindings(string root, IDictionary<string, string> hashes) {
            // Per component: missing or empty gives "missing", a hash differing from the recorded
            // one gives "changed", and an exception while reading gives "blocked" with the error
            // number. A component without a recorded hash is only checked for presence.
            var found = new List<Finding>();
            foreach (string name in Names) {
                string path = Path.Combine(root, name);
                try {
                    var file = new FileInfo(path);
                    if (!file.Exists || file.Length == 0) {
                        found.Add(new Finding { Check = FileCheck(name), State = "missing", File = name,
                            Code = Safe((file.Exists ? "empty:" : "missing:") + name) });
                        continue;
                    }
                    string expected;
                    if (hashes != null && hashes.TryGetValue(name, out expected) &&
                        !string.Equals(Hash(path), expected, StringComparison.OrdinalIgnoreCase))
                        found.Add(new Finding { Check = FileCheck(name), State = "changed", File = name,
                            Code = Safe("changed:" + name) });
                } catch (Exception ex) {
                    found.Add(new Finding { Check = FileCheck(name), State = "blocked", File = name,
                        Error = ErrorNumber(ex), Code = ActionCode("read", name, ex) });
                }
            }
            return found;
        }

        /// <summary>The service's own verdict on its files, services and protection.</summary>
        internal static List<Finding> ServiceFindings(Dictionary<string, object> reply) {
            var found = new List<Finding>();
            // A reply without a boolean "ok" or with ok false yields one quiet finding and nothing
            // else; the code keeps the service's error text after "pipe:".
            if (reply == null || !reply.ContainsKey("ok") || !(reply["ok"] is bool)) {
                found.Add(new Finding { Check = "protection_probe", State = "blocked",
                    Code = "pipe:invalid", Quiet = true });
                return found;
            }
            if (!(bool)reply["ok"]) {
                found.Add(new Finding { Check = "protection_probe", State = "blocked",
                    Code = Safe("pipe:" + (reply.ContainsKey("error") ? reply["error"] as string : "")),
                    Quiet = true });
                return found;
            }
            // Only files the service names that are also in Names and not reported "ok" become
            // findings, as missing.
            var files = reply.ContainsKey("files") ? reply["files"] as Dictionary<string, object> : null;
            if (files != null) foreach (KeyValuePair<string, object> file in files) if (!"ok".Equals(file.Value)
                && Names.Contains(file.Key))
                found.Add(new Finding { Check = FileCheck(file.Key), State = "missing", File = file.Key,
                    Code = Safe("service_sees:" + file.Key) });
            var services = reply.ContainsKey("services") ? reply["services"] as Dictionary<string, object> : null;
            if (services != null) foreach (KeyValuePair<string, object> entry in services)
                if (!"running".Equals(entry.Value))
                    found.Add(new Finding { Check = "protection_probe", State = "blocked",
                        Code = Safe("service:" + entry.Key + ":" + (entry.Value as string ?? "")) });
            string engine = reply.ContainsKey("filter_engine") ? reply["filter_engine"] as string : null;
            if (engine != null && engine != "ok")
                found.Add(new Finding { Check = "protection_probe", State = "blocked",
                    Code = Safe("filter_engine:" + engine) });
            string trial = reply.ContainsKey("trial") ? reply["trial"] as string : null;
            // "skipped" and "skipped_session" are accepted outcomes of the trial, like "ok".
            if (trial != null && trial != "ok" && trial != "skipped" && trial != "skipped_session")
                found.Add(new Finding { Check = "protection_probe", State = "blocked",
                    Code = Safe("trial:" + trial) });
            // Leftover rules are recorded quietly: they show in Health but not in Shown, and do
            // not make the check unclean.
            if (reply.ContainsKey("leftover_rules") && true.Equals(reply["leftover_rules"]))
                found.Add(new Finding { Check = "protection_rules", State = "changed",
                    Code = "leftover_rules", Quiet = true });
            int start;
            // Only a start type the serializer delivered as an int is checked; any non-negative
            // value other than 2 is reported.
            if (reply.ContainsKey("start_type") && reply["start_type"] is int) {
                start = (int)reply["start_type"];
                if (start >= 0 && start != 2)   // 2 auto, 3 demand, 4 disabled
                    found.Add(new Finding { Check = "service_start_type", State = "changed",
                        Code = Safe("start_type:" + start.ToString(CultureInfo.InvariantCulture)) });
            }
            return found;
        }

        /// <summary>Attributes each finding to security software and gives it a detail.</summary>
        internal static void Attribute(List<Finding> found, SecurityProducts.Snapshot s) {
            // A null snapshot becomes an empty one so attribution still runs. A finding already
            // blamed on Smart App Control keeps that culprit.
            s = s ?? new SecurityProducts.Snapshot();
            foreach (Finding f in found) {
                if (f.Culprit != "sac") f.Culprit = SecurityProducts.Culprit(s, f.Error, f.File);
                SecurityProducts.Threat caught = f.File == null ? null : SecurityProducts.Caught(s, f.File);
                // A detected threat is used only when its own file name matches the finding's
                // file; otherwise the detail falls back to the finding's code.
                if (caught != null && !string.Equals(Path.GetFileName(caught.File ?? ""), f.File,
                    StringComparison.OrdinalIgnoreCase)) caught = null;
                string name = caught == null ? null : SecurityProducts.SafeThreat(caught.Name);
                f.Detail = name ?? f.Code;
            }
        }

        /// <summary>A missing file is a removal; anything else is a block.</summary>
        internal static string CheckCause(Finding f) {
            // Service findings can be "missing" too, but a service that is not registered or not
            // running is treated as blocked, not removed.
            return (f.State == "missing" && f.Check != "service_registered" && f.Check != "service_running")
                ? "antivirus_removed" : "antivirus_blocked";
        }

        /// <summary>Checks the installed files, probes the programs, and asks the service about itself.</summary>
        public static CheckResult SelfCheck(int waitMs) {
            // The wait runs first, before anything is examined. Probes skip files already found
            // missing, and a probe error is added only when no finding other than "changed"
            // already names that file.
            Thread.Sleep(waitMs);
            var result = new CheckResult();
            List<Finding> found = FileFindings(Root, Copied);
            var replaced = new HashSet<string>(found.Where(f => f.State == "missing").Select(f => f.File),
                StringComparer.OrdinalIgnoreCase);
            foreach (string[] probe in Probes) {
                if (replaced.Contains(probe[0])) continue;
                int error = Probe(Path.Combine(Root, probe[0]), probe[1]);
                if (error != 0 && !found.Any(f => f.File == probe[0] && f.State != "changed"))
                    found.Add(ProbeFinding(probe[0], error));
            }
            string image = Path.Combine(Root, "BrinoTra.exe");
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    "SYSTEM\\CurrentControlSet\\Services\\" + Service)) {
                    string path = key == null ? null : key.GetValue("ImagePath", null,
                        RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    if (path == null) found.Add(new Finding { Check = "service_registered",
                        State = "missing", Code = "service:missing" });
                    else if (!string.Equals(path, "\"" + image + "\"", StringComparison.OrdinalIgnoreCase))
                        found.Add(new Finding { Check = "service_registered",
                            State = "changed", Code = "service:path" });
                }
            } catch (Exception e) { Log("selfcheck service key: " + e.GetType().Name); }
            bool serviceRunning = false;
            try {
                using (var service = new ServiceController(Service)) {
                    service.Refresh();
                    serviceRunning = service.Status == ServiceControllerStatus.Running;
                    if (!serviceRunning) found.Add(new Finding { Check = "service_running",
                        State = "missing", Code = Safe("service:" + service.Status.ToString().ToLowerInvariant()) });
                }
            } catch (InvalidOperationException) {
                // The service controller not finding the service adds "service_registered" only if
                // the registry check has not already done so.
                if (!found.Any(f => f.Check == "service_registered"))
                    found.Add(new Finding { Check = "service_registered",
                        State = "missing", Code = "service:missing" });
            }
            if (serviceRunning) {
                Dictionary<string, object> reply = null;
                string pipeError = null;
                try { reply = CallService("{\"op\":\"selfcheck\"}"); }
                catch (Exception e) { pipeError = e.Message; }
                if (pipeError != null)
                    found.Add(new Finding { Check = "protection_probe", State = "blocked",
                        Code = Safe("pipe:" + pipeError), Quiet = true });
                else foreach (Finding f in ServiceFindings(reply))
                    if (!found.Any(x => x.File != null && x.File == f.File)) found.Add(f);
            }
            // Any finding forces a fresh look at the security software, so attribution does not
            // rely on a snapshot taken before the block.
            if (found.Count > 0) ForgetSecuritySoftware();
            result.Look = Look();
            Attribute(found, result.Look);
            result.Findings = found;
            result.At = StepReport.Unix(DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Returns 0 whenever the program started, even if it exited nonzero or ran past 5 s and
        /// was killed; only a failure to start gives an error, the Win32 code or ErrorNumber, with
        /// -1 when that has none.
        /// </summary>
        private static int Probe(string path, string arguments) {
            try {
                using (var child = Process.Start(new ProcessStartInfo(path, arguments) {
                    UseShellExecute = false, CreateNoWindow = true })) {
                    if (!child.WaitForExit(5000)) {
                        Log("probe " + Path.GetFileName(path) + ": still running after 5 s");
                        try { child.Kill(); } catch { }
                        return 0;
                    }
                    if (child.ExitCode != 0)
                        Log("probe " + Path.GetFileName(path) + ": exit " + child.ExitCode);
                    return 0;
                }
            } catch (System.ComponentModel.Win32Exception e) {
                Log("probe " + Path.GetFileName(path) + ": " + e.NativeErrorCode);
                return e.NativeErrorCode;
            } catch (Exception e) { int code = ErrorNumber(e);
                Log("probe " + Path.GetFileName(path) + ": " + e.GetType().Name + " " + code);
                return code > 0 ? code : -1; }
        }

        /// <summary>One newline-terminated JSON request to the service's own pipe; the reply is read
        /// to the newline and parsed. Bounded in size and time.</summary>
        private static Dictionary<string, object> CallService(string request) {
            // Connects within 3 s, then refuses any pipe server other than the process the service
            // manager reports for the running service.
            using (var pipe = new NamedPipeClientStream(".", "BrinoTra.v1", PipeDirection.InOut,
                PipeOptions.None, TokenImpersonationLevel.Impersonation)) {
                pipe.Connect(3000);
                // Answer to nothing but the running service itself.
                uint serverPid;
                if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out serverPid) || serverPid == 0 || serverPid != ServicePid())
                    throw new InvalidOperationException("service_identity_mismatch");
                // Disposing the pipe after 30 s makes a blocked read throw, which bounds the whole
                // call in time.
                var guard = new Timer(_ => { try { pipe.Dispose(); } catch { } }, null, 30000, Timeout.Infinite);
                try {
                    byte[] bytes = Encoding.UTF8.GetBytes(request + "\n");
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                    using (var line = new MemoryStream()) {
                        // Reads byte by byte up to the newline: at most 16 385 bytes before the
                        // limit throws, and a closed pipe throws too.
                        for (int n = 0; ; ++n) {
                            if (n > 16384) throw new InvalidDataException("response_too_large");
                            int b = pipe.ReadByte();
                            if (b < 0) throw new InvalidDataException("service_closed_pipe");
                            if (b == '\n') break;
                            line.WriteByte((byte)b);
                        }
                        // The strict UTF-8 decoder throws on invalid bytes instead of replacing
                        // them, and the serializer limits bound size and depth.
                        return new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 8 }.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(line.ToArray()));
                    }
                } finally { guard.Dispose(); }
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint pid);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatusEx(IntPtr service, int level, ref ServiceStatusEx status, uint size, out uint needed);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);
        private struct ServiceStatusEx {
            public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode,
                CheckPoint, WaitHint, ProcessId, ServiceFlags;
        }

        /// <summary>The process id of the running service.</summary>
        private static uint ServicePid() {
            // Asks the service manager for the service's status with connect and query rights
            // only; anything but the running state (4) throws, and both handles are closed on
            // every path.
            IntPtr manager = OpenSCManager(null, null, 0x0001 /* CONNECT */);
            IntPtr service = IntPtr.Zero;
            if (manager == IntPtr.Zero) throw new InvalidOperationException("service_manager_unavailable");
            try {
                service = OpenService(manager, Service, 0x0004 /* QUERY_STATUS */);
                if (service == IntPtr.Zero) throw new InvalidOperationException("service_not_installed");
                var status = new ServiceStatusEx(); uint needed;
                if (!QueryServiceStatusEx(service, 0 /* BASIC */, ref status,
                    (uint)Marshal.SizeOf(status), out needed) || status.CurrentState != 4 /* RUNNING */)
                    throw new InvalidOperationException("service_not_running");
                return status.ProcessId;
            } finally {
                if (service != IntPtr.Zero) CloseServiceHandle(service);
                CloseServiceHandle(manager);
            }
        }

        /// <summary>The headline when the installation finished but a part of it was blocked.</summary>
        internal static string KeptOutTitle(string who, SecurityProducts.Snapshot s, bool upgrade) {
            // The headline names the culprit as certain only for Defender and Smart App Control;
            // any other product is named as a possible cause.
            string done = upgrade ? T("升级完成", "Priredor is upgraded")
                : T("安装完成", "Priredor is installed");
            switch (who) {
                case "defender": return done + T("，但有一项被 Windows 安全中心拦住了", ", but Windows Security blocked a part of it");
                case "sac": return done + T("，但有一项被 Windows 智能应用控制拦住了", ", but Smart App Control blocked a part of it");
                case "defender_on": return done + T("，但有一项可能被 Windows 安全中心拦住了", ", but Windows Security may have blocked a part of it");
                case "unknown": return done + T("，但有一项被拦住了", ", but a part of it was blocked");
            }
            string named = Named(who, s);
            return done + T("，但有一项可能被" + named + "拦住了", ", but " + named + " may have blocked a part of it");
        }

        /// <summary>One short line on what the check found wrong with an installation.</summary>
        internal static string What(Finding f) {
            // The check decides first; for file checks the state picks between removed, changed
            // and not allowed to run.
            switch (f.Check) {
                case "service_registered": case "service_running": return T("蜂速的后台服务没有运行", "Priredor's background service is not running");
                case "service_start_type": return T("蜂速的后台服务被改成了不随开机启动", "Priredor's background service was set not to start with Windows");
                case "protection_probe": case "protection_rules": return T("蜂速的断线保护被拦住了", "Priredor's leak protection was blocked");
            }
            if (f.State == "missing") return T("蜂速的一个文件装好后被删掉了", "A Priredor file was removed right after it was installed");
            if (f.State == "changed") return T("蜂速的一个文件装好后被改动了", "A Priredor file was changed right after it was installed");
            return T("蜂速的一个程序被拦着不能运行", "A Priredor program is not allowed to run");
        }

        /// <summary>One paragraph with what was found, who likely did it, and the next steps.
        /// `quiet` ends with the steps that work with the window closed.</summary>
        internal static string KeptOutAdvice(List<Finding> shown, string who, SecurityProducts.Snapshot s, string root, bool quiet) {
            // Built from the first finding, adding the total when there are several. quiet ends
            // the steps with reinstalling from a fresh download, for use with the window closed;
            // otherwise with Check again and Reinstall.
            if (shown == null || shown.Count == 0) return "";
            string what = What(shown[0]) + (shown.Count > 1 ? T("（一共 " + shown.Count + " 项）", " (" + shown.Count + " problems)") : "");
            string so = what + T("，现在打开蜂速可能连不上。", ". Priredor may not connect until it is fixed.");
            if (who == "defender") so += T("Windows 安全中心把它当成了病毒（误报）。", " Windows Security took it for a virus (a false alarm).");
            else if (who == "defender_on") so += T("可能是 Windows 安全中心当成了病毒（误报）。", " Windows Security may have taken it for a virus (a false alarm).");
            else if (who == "sac") so += T("Windows 的「智能应用控制」只放行能认出是哪家公司做的程序，在安全软件里添加信任对它没有用。", " Smart App Control only lets signed programs run; trusting Priredor in security software does not help.");
            else if (who == "unknown") so += T("没认出是哪个安全软件。", " No security software was recognised.");
            else so += T("很可能是" + Named(who, s) + "当成了可疑文件（误报）。", " Most likely " + Named(who, s) + " took it for a threat (a false alarm).");
            string last = quiet ? T("做完后重新下载蜂速的安装程序，再装一次。", "download the Priredor installer and install again.") : T("点下面的「重新检查」；还不行就点「重新安装」。", "click Check again below; if it persists, click Reinstall.");
            return so + Steps(who, s, root, last, T("正常使用", "work"));
        }

        /// <summary>
        /// Everything Run needs to put the previous service back; a null entry in Values means the
        /// value was absent and is deleted on rollback.
        /// </summary>
        private sealed class OldService {
            public string ImagePath;
            public string Account;
            public int Start;
            public bool Running;
            public string Sddl;
            public SavedRecovery Recovery;
            public Dictionary<string, Tuple<object, RegistryValueKind>> Values = new Dictionary<string, Tuple<object, RegistryValueKind>>();
        }

        /// <summary>
        /// Holds the recovery snapshot so OldService can pass it to RecoveryOff and to the
        /// rollback's Restore.
        /// </summary>
        private sealed class SavedRecovery {
            public JalveTor.ServiceRecovery.Snapshot Value;
        }

        /// <summary>
        /// One problem SelfCheck found. Key joins check, file and state. Quiet findings count only
        /// in Health, not in Shown or Clean.
        /// </summary>
        internal sealed class Finding {
            public string Check;
            public string State;
            public string File;
            public int Error;
            public bool Quiet;
            public string Key { get { return Check + "|" + (File ?? "") + "|" + State; } }
            public string Culprit = "unknown";
            public string Detail = "";
            public string Code = "";
        }

        /// <summary>
        /// Shown and Clean leave out quiet findings; Health keeps the first ten findings, quiet
        /// ones included, each stamped with At.
        /// </summary>
        internal sealed class CheckResult {
            public long At;
            public List<Finding> Shown { get { return Findings.Where(f => !f.Quiet).ToList(); } }
            public bool Clean { get { return Findings.All(f => f.Quiet); } }
            public List<HealthEntry> Health() {
                return Findings.Take(10).Select(f => new HealthEntry {
                    Check = f.Check, State = f.State, Culprit = f.Culprit, Detail = f.Detail, At = At }).ToList();
            }
            public List<Finding> Findings = new List<Finding>();
            public SecurityProducts.Snapshot Look = new SecurityProducts.Snapshot();
        }
    }
}
