/*
 * Builds, once per process, the machine-scope proxy cleaner that the SYSTEM service uses. It first
 * creates the journal folder and its parent under an ACL that grants access only to SYSTEM and
 * Administrators. The Cleaner getter then routes the cleaner's Read, Write and Log hooks to
 * protected-file helpers and the service log, so all journal I/O goes through them. ResumeLater
 * looks for a paused.json journal. Only if that file exists does it resume paused proxies on a
 * thread-pool thread, reaching the cleaner through the same lazy getter.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Priredor {
    public static class ProxyCleanupService {
        static readonly object gate = new object();
        static ProxyCleaner cleaner;
        // Where the SYSTEM service keeps its decision journals; same protection as
        // runtime state, since everything in them was taken from a wire request.
        public static string Folder {
            // %ProgramData% is CommonApplicationData on Windows; Mono's is /usr/share whatever the variable says.
            get { return Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Priredor", "proxy-cleanup"); }
        }

        /// <summary>
        /// Created lazily under gate, so concurrent callers share one instance. If Prepare throws,
        /// cleaner stays null and the next call tries again from the start. The parent directory is
        /// prepared before the folder itself.
        /// </summary>
        public static ProxyCleaner Cleaner {
            get {
                lock (gate) {
                    if (cleaner != null) return cleaner;
                    string folder = Folder;
                    Prepare(Path.GetDirectoryName(folder));
                    Prepare(folder);
                    cleaner = new ProxyCleaner(new WindowsProxyHost(WindowsTunnelRuntime.Root),
                        folder, ProxyCleaner.Scope.Machine);
                    cleaner.Log = ServiceLog.Append;
                    // Returns null when a journal is absent. An existing journal must pass
                    // VerifyProtectedPath before its text is read.
                    cleaner.Read = path => {
                        if (!File.Exists(path)) return null;
                        WindowsTunnelRuntime.VerifyProtectedPath(path);
                        return File.ReadAllText(path, Encoding.UTF8);
                    };
                    cleaner.Write = (path, text) => {
                        // An existing reparse point is refused rather than written through.
                        // FileMode.Create truncates an existing file, and WriteThrough plus
                        // Flush(true) push the bytes to disk before the hook returns.
                        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                            throw new InvalidOperationException("reparse_runtime_file");
                        using (var stream = new FileStream(path, FileMode.Create, FileSystemRights.FullControl,
                            FileShare.None, 4096, FileOptions.WriteThrough, WindowsTunnelRuntime.PrivateFileAcl())) {
                            var bytes = Encoding.UTF8.GetBytes(text);
                            stream.Write(bytes, 0, bytes.Length);
                            stream.Flush(true);
                        }
                        // Applied again after writing because an existing file keeps its old ACL
                        // when it is truncated. Where files carry no ACL (Mono off Windows) the
                        // file stays as created.
                        try { File.SetAccessControl(path, WindowsTunnelRuntime.PrivateFileAcl()); } catch (PlatformNotSupportedException) { }
                    };
                    return cleaner;
                }
            }
        }

        /// <summary>
        /// Only a new directory gets this ACL. Inheritance is switched off and inherited rules are
        /// dropped, then SYSTEM and Administrators get full control that flows down to subfolders
        /// and files. An existing directory is left as it is, but both paths end in
        /// VerifyProtectedPath.
        /// </summary>
        static void Prepare(string dir) {
            if (!Directory.Exists(dir)) {
                var acl = new DirectorySecurity();
                acl.SetAccessRuleProtection(true, false);
                var sids = new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid };
                foreach (var sid in sids)
                    acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                        FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                Directory.CreateDirectory(dir, acl);
            }
            WindowsTunnelRuntime.VerifyProtectedPath(dir);
        }

        public static void ResumeLater() {
            // The file check comes first, so when there is nothing to resume no cleaner is built
            // and no folder is touched.
            if (!File.Exists(Path.Combine(Folder, "paused.json"))) return;
            ThreadPool.QueueUserWorkItem(_ => {
                try {
                    var c = Cleaner;
                    if (c.PausedAny()) c.Resume();
                } catch (Exception ex) {
                    ServiceLog.Append("proxies resume " + ex.GetType().Name);
                }
            });
        }
    }
}
