/*
 * Validates routing settings and app paths. Validate checks the mode, list sizes, each app path,
 * the AI domains and the direct list, throwing ArgumentException with a short code; it returns a
 * copy with cloned arrays, so later changes to the input do not carry over.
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
        /// Lowercase labels only, at least two of them: api.example.com matches, while Example.com
        /// and example fail.
        /// </summary>
        private static readonly Regex AISuffix = new Regex(
            @"^([a-z0-9-]{1,63}\.)+[a-z]{2,63}\z",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// A drive letter, one or more backslash segments without forbidden characters, and a final
        /// .exe in any case.
        /// </summary>
        private static readonly Regex AppShape = new Regex(
            @"^[A-Za-z]:(\\[^\\/:*?""<>|\x00-\x1f]+)+\.[Ee][Xx][Ee]\z",
            RegexOptions.CultureInvariant);
        public static Routing Validate(Routing r,
            Func<string, bool> exists = null, Func<string, bool> reparse = null)
        {
            exists = exists ?? new Func<string, bool>(File.Exists); reparse = reparse ?? new Func<string, bool>(AnyReparse);
            if (r == null || (r.mode != "ai" && r.mode != "global" && r.mode != "full")
                || r.apps == null || r.apps.Length > 32
                || r.ai_domains == null || r.ai_domains.Length > 256)
                throw new ArgumentException("invalid_routing");
            foreach (string app in r.apps)
                if (!UsableApp(app, exists, reparse)) throw new ArgumentException("invalid_app");
            // Only full mode may have an empty domain list.
            if (r.mode != "full" && r.ai_domains.Length == 0)
                throw new ArgumentException("invalid_routing");
            foreach (string domain in r.ai_domains)
                if (domain == null || domain.Length > 253 || !AISuffix.IsMatch(domain))
                    throw new ArgumentException("invalid_domain");
            // A missing direct list is treated as empty.
            string[] list = r.direct_list ?? new string[0];
            if (list.Length > 100 || !list.All(DirectList.Valid))
                throw new ArgumentException("invalid_direct_list");
            return new Routing {
                mode = r.mode,
                apps = (string[])r.apps.Clone(),
                ai_domains = (string[])r.ai_domains.Clone(),
                direct_list = (string[])list.Clone()
            };
        }
        // Accept only an existing clean driveful .exe absolute path.
        public static bool UsableApp(string app,
            Func<string, bool> exists = null, Func<string, bool> reparse = null)
        {
            exists = exists ?? new Func<string, bool>(File.Exists); reparse = reparse ?? new Func<string, bool>(AnyReparse);
            try {
                // GetFullPath must return the string unchanged, so any path that normalizes to
                // something else is refused; any exception gives false.
                return app != null && app.Length <= 260 && AppShape.IsMatch(app)
                    && !app.Split('\\').Any(p => p == "." || p == ".." || p.EndsWith(".", StringComparison.Ordinal)
                        || p.EndsWith(" ", StringComparison.Ordinal))
                    && Path.GetFullPath(app) == app && exists(app) && !reparse(app);
            } catch { return false; }
        }
        private static bool AnyReparse(string path)
        {
            // Walks from the path up to, but not including, the drive root, because
            // GetDirectoryName of C:\ is null; any reparse point on the way gives true.
            for (string q = path; !string.IsNullOrEmpty(q) && Path.GetDirectoryName(q) != null;
                 q = Path.GetDirectoryName(q))
                if ((File.GetAttributes(q) & FileAttributes.ReparsePoint) != 0) return true;
            return false;
        }
    }
}
