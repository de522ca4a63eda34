/*
 * DirectApp is a plain catalog record. DirectProbe bundles the environment hooks that DirectApps
 * consults, so callers can supply their own existence test, signer or roots; Live builds one for
 * the real machine.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;

namespace Priredor
{
    public sealed class DirectApp
    {
        public string Id, Name, Category;
        public string[] Uninstall, Dirs, Services, UI, Signers;
    }
    public sealed class DirectProbe
    {
        public Func<string, bool> Exists;
        public Func<string, bool> Reparse;
        public Func<string, string> Signer;
        public string[] Roots;
        public string BrowserHome;
        public static DirectProbe Live()
        {
            // ProgramW6432 gives the 64-bit Program Files even in a 32-bit process; when it is
            // unset, the process's own Program Files is used.
            string p64 = Environment.GetEnvironmentVariable("ProgramW6432");
            if (string.IsNullOrEmpty(p64))
                p64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string[] packageRoots = { p64,
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) };
            // Empty entries and case-insensitive duplicates are removed.
            string[] roots = packageRoots.Where(r => !string.IsNullOrEmpty(r)).Distinct(
                StringComparer.OrdinalIgnoreCase).ToArray();
            string engine = BrowserEngine.Find(null, null);
            string home = null;
            // The browser home is two folder levels above the engine path; a failure leaves it
            // null, which turns off Check's browser gate.
            try { if (engine != null) home = Path.GetDirectoryName(Path.GetDirectoryName(engine)); }
            catch { }
            return new DirectProbe { Exists = File.Exists, Reparse = null,
                Signer = DirectApps.Signer, Roots = roots, BrowserHome = home };
        }
    }
}
