using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Priredor
{
    /// <summary>The last few times the service broke, kept on this machine so a trace can be
    /// pulled back up later.</summary>
    public static class RecentBreaks
    {
        /// <summary>How many breaks are kept; the oldest go first.</summary>
        public const int Keep = 5;

        /// <summary>
        /// Sits in the shared telemetry folder, so it moves whenever that folder moves.
        /// </summary>
        public static string DefaultPath
        {
            get { return Path.Combine(Telemetry.DefaultDir, "recent-breaks.json"); }
        }

        public static List<Interruption> Load(string path)
        {
            try
            {
                // A missing, unreadable or malformed file, or a literal null in it, all come back
                // as an empty list. Callers never see null or an exception.
                return new JavaScriptSerializer()
                    .Deserialize<List<Interruption>>(File.ReadAllText(path))
                    ?? new List<Interruption>();
            }
            catch { return new List<Interruption>(); }
        }

        public static void Add(string path, Interruption i)
        {
            try
            {
                if (i == null) return;
                List<Interruption> all = Load(path);
                all.Add(i);
                // This keeps the newest Keep entries. With 6 entries and Keep = 5, GetRange(1, 5)
                // drops the oldest one at index 0.
                if (all.Count > Keep) all = all.GetRange(all.Count - Keep, Keep);
                // The folder may not exist yet on a first run. WriteAllText alone would throw, and
                // the trace would be lost.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(all));
            }
            catch { } // Out of disk or locked: support just loses this one trace; never the app
        }
    }
}
