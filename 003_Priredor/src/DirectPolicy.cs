using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Priredor
{
    // The server's list of programs that may not keep a direct path. Enabled defaults to on, so an
    // account the server has not answered about keeps the protected behaviour.
    public sealed class DirectPolicy
    {
        public bool Enabled = true;
        public List<string> Deny = new List<string>();
        public bool OfficeLan = true;
        public bool FromServer;

        // An answer built from anything other than the server's own response is the built-in policy.
        public static DirectPolicy Next(Dictionary<string, object> reply, DirectPolicy last)
        {
            object v;
            // A reply not marked source=server keeps the previous policy, or the built-in one if
            // there is none.
            if (reply == null || !reply.TryGetValue("source", out v) || (v as string) != "server")
                return last ?? new DirectPolicy();
            // In a server reply, a missing or non-bool "enabled" turns the policy off.
            var p = new DirectPolicy { FromServer = true, Enabled = reply.TryGetValue("enabled", out v) && v is bool && (bool)v };
            // OfficeLan, by contrast, stays true when the key is absent or not a bool.
            p.OfficeLan = !(reply.TryGetValue("office_lan", out v) && v is bool) || (bool)v;
            // Strings are excluded because a string is itself enumerable. Names are kept at 1 to
            // 64 characters, de-duplicated case-insensitively, and capped at 64 entries; otherwise
            // Deny stays empty.
            if (reply.TryGetValue("deny", out v) && v is System.Collections.IEnumerable && !(v is string))
                p.Deny = ((System.Collections.IEnumerable)v).OfType<string>()
                    .Where(x => x.Length > 0 && x.Length <= 64).Distinct(StringComparer.OrdinalIgnoreCase).Take(64).ToList();
            return p;
        }

        // Matches the file name with or without its extension; a path that can't be read is denied.
        public bool Denies(string path)
        {
            string file;
            try { file = Path.GetFileName(path ?? ""); }
            catch { return true; }
            // A Deny entry "chrome" matches "chrome.exe", and "chrome.exe" matches too.
            return Deny.Any(d => string.Equals(d, file, StringComparison.OrdinalIgnoreCase) || string.Equals(d, Path.GetFileNameWithoutExtension(file), StringComparison.OrdinalIgnoreCase));
        }
    }
}
