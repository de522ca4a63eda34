using System;
using System.Globalization;
using System.IO;

namespace Priredor {
    /// <summary>The plan length (days) last picked in the plan picker, so the next picker opens on it.</summary>
    public static class PlanMemory {
        public static string DefaultPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "plan-days"); }
        }

        // 0 when nothing was saved or the file can't be read.
        public static int Load(string path = null) {
            try {
                int days;
                return int.TryParse(File.ReadAllText(path ?? DefaultPath).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out days) ? days : 0;
            } catch { return 0; }
        }

        // A failed write only loses the preference.
        public static void Save(int days, string path = null) {
            try {
                path = path ?? DefaultPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, days.ToString(CultureInfo.InvariantCulture));
            } catch { }
        }
    }
}
