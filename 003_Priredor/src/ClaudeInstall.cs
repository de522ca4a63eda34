using System;
using System.IO;
using System.Linq;

namespace Priredor {
  // Where Claude Desktop is installed and where it keeps its profile (the Electron user-data
  // folder that ClaudeProfiles moves between accounts).
  public sealed class ClaudeInstall {
    public string Exe;        // claude.exe; null when none was found
    public string Live;       // the profile folder the app reads at start
    public string Kind;       // "squirrel" (per-user install), "store" (Microsoft Store package) or "none"
    public string[] Inside = new string[0]; // folders the app runs out of
    public string OldCopy;    // a profile an earlier install left behind, which can bring an account back
    public string Note;       // for the log

    public static ClaudeInstall Standard() {
      string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      string home = Path.Combine(local, "AnthropicClaude");
      string exe = Path.Combine(home, "claude.exe");
      string profile = Path.Combine(roaming, "Claude");
      string packages = Path.Combine(local, "Packages");
      string store = Directory.Exists(packages) ? Directory.GetDirectories(packages, "Claude_*").FirstOrDefault() : null;
      if (File.Exists(exe))
        return new ClaudeInstall { Exe = exe, Kind = "squirrel", Live = profile, Inside = new[] { home },
          OldCopy = store == null ? null : StoreProfile(store) };
      if (store != null) {
        // A packaged app keeps its roaming folder inside the package; it runs out of that folder too.
        var live = StoreProfile(store);
        return new ClaudeInstall { Kind = "store", Live = live, Inside = new[] { live, store },
          OldCopy = Directory.Exists(profile) ? profile : null, Note = Path.GetFileName(store) };
      }
      return new ClaudeInstall { Kind = "none", Live = profile, Inside = new[] { home } };
    }

    static string StoreProfile(string package) {
      return Path.Combine(package, "LocalCache", "Roaming", "Claude");
    }

    // Whether a program's file lies inside a folder (any depth).
    public static bool Under(string exe, string folder) {
      if (string.IsNullOrEmpty(exe) || string.IsNullOrEmpty(folder)) return false;
      try {
        string f = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(exe).StartsWith(f, StringComparison.OrdinalIgnoreCase);
      } catch { return false; }
    }
  }
}
