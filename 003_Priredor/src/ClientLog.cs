using System;
using System.IO;
using System.Threading.Tasks;

namespace Priredor {
    /// <summary>The client's own log, %LOCALAPPDATA%\Priredor\client.log: one line per event,
    /// "time [tag] text"; past 1 MB the older half is dropped.</summary>
    public sealed class ClientLog {
        public const long MaxBytes = 1 << 20;
        public string Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "client.log");
        private readonly object gate = new object();

        public void Append(string tag, string text) {
            try {
                lock (gate) {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                    if (File.Exists(Path) && new FileInfo(Path).Length > MaxBytes) {
                        string kept = File.ReadAllText(Path);
                        File.WriteAllText(Path, kept.Substring(kept.Length / 2));
                    }
                    File.AppendAllText(Path, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + " [" + tag + "] " + (text ?? "").Replace("\n", " ") + Environment.NewLine);
                }
            } catch { }
        }

        /// <summary>The log at path followed by the diagnosis line, as one text for a support report.</summary>
        public async Task<string> Upload(string path, Func<Task<string>> diagnose) {
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            string diagnosis;
            try { diagnosis = await diagnose(); } catch (Exception e) { diagnosis = "diagnose failed: " + e.Message; }
            return text + Environment.NewLine + diagnosis;
        }
    }
}
