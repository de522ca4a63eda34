/*
 * Checks a routing request and returns a new Routing whose arrays are clones of the caller's, so
 * later edits to the input arrays never reach the validated result. Validate checks the mode, the
 * array sizes, every application path, every AI domain and the direct list in that order, and
 * throws ArgumentException with a short code at the first failure. Each application path must pass
 * shape, canonical-form and existence checks before its ancestors are scanned for reparse points.
 * The file-system probes are delegates that default to File.Exists and the ancestor scan.
 * DirectProbe keeps one machine-wide probe in a static field until Invalidate clears it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Priredor
{
    public static class RoutingValidator
    {
        /// <summary>
        /// Needs at least one lowercase label of letters, digits or hyphens followed by a dot, then
        /// a 2–63 letter final label; \z also rejects a trailing newline. For example
        /// "api.example.com" matches, while "Example.com" (uppercase) and "localhost" (no dot) do
        /// not.
        /// </summary>
        static readonly Regex AISuffix = new Regex(@"^([a-z0-9-]{1,63}\.)+[a-z]{2,63}\z",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Needs a drive letter, a colon and backslash-separated non-empty segments with no
        /// separators, wildcards, quotes, pipes or control characters, ending in .exe in any case,
        /// so relative and UNC paths fail.
        /// </summary>
        static readonly Regex AppShape = new Regex(
            @"^[A-Za-z]:(\\[^\\/:*?""<>|\x00-\x1f]+)+\.[Ee][Xx][Ee]\z",
            RegexOptions.CultureInvariant);

        public static Routing Validate(Routing r,
            Func<string,bool> exists = null,
            Func<string,bool> reparse = null)
        {
            exists = exists ?? new Func<string,bool>(File.Exists);
            reparse = reparse ?? new Func<string,bool>(AnyReparse);
            // Rejects a null request, any mode other than the three listed, null arrays, more than
            // 32 apps and more than 256 domains, before any per-item work runs.
            if (r == null || (r.mode != "ai" && r.mode != "global" && r.mode != "full")
                || r.apps == null || r.apps.Length > 32 || r.ai_domains == null
                || r.ai_domains.Length > 256)
                throw new ArgumentException("invalid_routing");
            foreach (string app in r.apps)
                if (!UsableApp(app, exists, reparse))
                    throw new ArgumentException("invalid_app");
            // Only "full" mode may carry an empty domain list; an empty apps list is accepted in
            // every mode.
            if (r.mode != "full" && r.ai_domains.Length == 0)
                throw new ArgumentException("invalid_routing");
            foreach (string d in r.ai_domains)
                if (d == null || d.Length > 253 || !AISuffix.IsMatch(d))
                    throw new ArgumentException("invalid_domain");
            // validate ONCE, store a copy of the list
            string[] dl = r.direct_list ?? new string[0];
            if (dl.Length > 100 || !dl.All(DirectList.Valid))
                throw new ArgumentException("invalid_direct_list");
            return new Routing {
                mode = r.mode,
                apps = (string[])r.apps.Clone(),
                ai_domains = (string[])r.ai_domains.Clone(),
                direct_list = (string[])dl.Clone()
            };
        }

        // shape + canonical-path + exists, then a reparse-point scan of the
        // ancestors. The shape and FullPath checks run FIRST, the scan last.
        public static bool UsableApp(string app,
            Func<string,bool> exists = null,
            Func<string,bool> reparse = null)
        {
            exists = exists ?? new Func<string,bool>(File.Exists);
            reparse = reparse ?? new Func<string,bool>(AnyReparse);
            try {
                // A "." or ".." segment, or a segment ending in a dot or a space, fails even when
                // the regex matches: "C:\Tools\..\a.exe" fails on "..", and "C:\Tools \a.exe"
                // fails on "Tools ". GetFullPath must give back exactly the same string.
                if (app == null || app.Length > 260 || !AppShape.IsMatch(app)
                    || app.Split('\\').Any(p => p == "." || p == ".."
                        || p.EndsWith(".", StringComparison.Ordinal)
                        || p.EndsWith(" ", StringComparison.Ordinal))
                    || Path.GetFullPath(app) != app
                    || !exists(app)) return false;
                // The scan runs only after exists succeeds, because File.GetAttributes throws on a
                // missing entry; the catch turns any such exception into false.
                return !reparse(app);
            }
            catch { return false; }
        }
        // A reparse point above the program makes the canonical-path check
        // meaningless, so every entry below the root is checked.
        static bool AnyReparse(string path)
        {
            // Starts at the file itself and moves up one parent at a time, stopping when
            // GetDirectoryName returns null, so the root is never read. For "C:\A\b.exe" the loop
            // checks "C:\A\b.exe" and "C:\A", then stops at "C:\".
            for (string d = path; !string.IsNullOrEmpty(d) && Path.GetDirectoryName(d) != null;
                d = Path.GetDirectoryName(d))
            {
                if ((File.GetAttributes(d) & FileAttributes.ReparsePoint)
                        != (FileAttributes)0)
                    return true;
            }
            return false;
        }
    }

    // one application entry of the live application directory.
    public sealed class DirectApp
    {
        public string Id;
        public string Name;
        public string Category;
        public string[] Uninstall;
        public string[] Dirs;
        public string[] Services;
        public string[] UI;
        public string[] Signers;
    }

    public sealed class DirectProbe
    {
        public Func<string,bool> Exists;
        public Func<string,bool> Reparse;
        public Func<string,string> Signer;
        public string[] Roots;
        public string BrowserHome;
        static DirectProbe live;
        // Drops the kept probe, so the next Live() looks at the machine again.
        public static void Invalidate() { live = null; }
        public static DirectProbe Live()
        {
            // Reads the static field once into a local, so an Invalidate that runs between the
            // test and the return cannot turn the result into null.
            var kept = live;
            if (kept != null) return kept;
            // ProgramW6432 is read first so that a 32-bit process still gets the 64-bit Program
            // Files folder; the SpecialFolder value is used only when that variable is missing or
            // empty.
            string pf = Environment.GetEnvironmentVariable("ProgramW6432");
            if (string.IsNullOrEmpty(pf))
                pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Empty folder paths are dropped, and folders that resolve to the same path, compared
            // without case, are listed once.
            string[] roots = new[] {
                pf,
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            }.Where(r => !string.IsNullOrEmpty(r))
             .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            string eng = BrowserEngine.Find();
            string home = null;
            // Two GetDirectoryName calls give the engine's grandparent folder, so "C:\X\Y\e.exe"
            // yields "C:\X"; any exception leaves home null.
            try { if (eng != null) home = Path.GetDirectoryName(Path.GetDirectoryName(eng)); }
            catch { }
            return live = new DirectProbe {
                Exists = File.Exists,
                Reparse = null,   // Routing's AnyReparse
                Signer = DirectApps.Signer,
                Roots = roots,
                BrowserHome = home
            };
        }
    }
}
