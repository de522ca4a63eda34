/*
 * Keeps two ordinal-keyed tables, line id to exit host and exit host to port, and stores them as
 * JSON in a per-user file. Load falls back to empty tables on any read or parse failure, and Save
 * swallows its errors, so neither call throws. Learn updates both tables from a settings
 * dictionary and reports whether anything changed, so a caller saves only then. Once a table holds
 * Most entries and a new key arrives, it is emptied as a whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Priredor
{
    /// <summary>
    /// Exit IPs learnt from server replies, keyed by line, with the Reality port each exit uses.
    /// </summary>
    public sealed class LinePaths
    {
        /// <summary>
        /// Caps both the length of a line id and the number of entries in each table.
        /// </summary>
        public const int Most = 64;

        public Dictionary<string, string> Lines = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, int> Reality = new Dictionary<string, int>(StringComparer.Ordinal);

        public static string DefaultPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "line-paths.json"); }
        }

        public static LinePaths Load(string path = null)
        {
            try
            {
                LinePaths l = new JavaScriptSerializer().Deserialize<LinePaths>(File.ReadAllText(path ?? DefaultPath, Encoding.UTF8));
                // A file missing either table counts as unreadable; the tables kept are rebuilt
                // with the ordinal comparer.
                if (l != null && l.Lines != null && l.Reality != null)
                    return new LinePaths { Lines = new Dictionary<string, string>(l.Lines, StringComparer.Ordinal), Reality = new Dictionary<string, int>(l.Reality, StringComparer.Ordinal) };
            }
            catch { }
            // A missing file, bad JSON or an absent table all end here with empty tables.
            return new LinePaths();
        }

        public void Save(string path = null)
        {
            try
            {
                path = path ?? DefaultPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>Records the pair when the settings carry a valid public address for the line.</summary>
        /// <returns>True when the table changed and should be saved.</returns>
        public bool Learn(string line, IDictionary<string, object> settings)
        {
            if (string.IsNullOrEmpty(line) || line.Length > Most || settings == null || !settings.TryGetValue("endpoint", out object ep) || !(ep is string))
                return false;
            string host = ((string)ep).Split(':')[0];
            if (!JapanLines.PublicIPv4(host))
                return false;
            bool dirty = false;
            if (!Lines.TryGetValue(line, out string had) || had != host)
            {
                // The whole table is cleared rather than one entry evicted: at 64 entries a new
                // line id leaves a count of 1.
                if (Lines.Count >= Most && !Lines.ContainsKey(line))
                    Lines.Clear();
                dirty = true;
            }
            Lines[line] = host;
            // The port is recorded only when the reality block names no server or names this same
            // host, and the port is an int in 1..65535.
            if (settings.TryGetValue("reality", out object r) && r is IDictionary<string, object> rr && (!rr.TryGetValue("server", out object s) || s as string == host)
                && rr.TryGetValue("port", out object p) && p is int port && port >= 1 && port <= 65535)
            {
                if (!Reality.TryGetValue(host, out int had2) || had2 != port)
                {
                    if (Reality.Count >= Most && !Reality.ContainsKey(host))
                        Reality.Clear();
                    dirty = true;
                }
                // Keyed by host, so lines sharing an exit share one port.
                Reality[host] = port;
            }
            return dirty;
        }
    }
}
