using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Priredor {
  // OpenAI's desktop apps (ChatGPT, Codex), Microsoft Store packages: which run, and quitting them.
  public static class OpenAIDesktopApps {
    static readonly string[][] Packages = { new[] { @"\WindowsApps\OpenAI.ChatGPT", "ChatGPT" }, new[] { @"\WindowsApps\OpenAI.Codex", "Codex" } };

    static List<KeyValuePair<int, string>> Processes() {
      var found = new List<KeyValuePair<int, string>>();
      using (var q = new ManagementObjectSearcher("SELECT ProcessId,ExecutablePath FROM Win32_Process"))
        foreach (ManagementObject o in q.Get()) using (o) {
          // ExecutablePath can be null for processes that can't be read; those become empty and
          // match nothing. Slashes are turned into backslashes so the package patterns match.
          var path = (o["ExecutablePath"] as string ?? "").Replace('/', '\\');
          var app = Packages.FirstOrDefault(p => path.IndexOf(p[0], StringComparison.OrdinalIgnoreCase) >= 0);
          // There is one entry per process, so an app with several processes appears several
          // times. Running removes duplicates.
          if (app != null) found.Add(new KeyValuePair<int, string>(Convert.ToInt32(o["ProcessId"]), app[1]));
        }
      return found;
    }

    public static List<string> Running() { return Processes().Select(p => p.Value).Distinct().ToList(); }

    /// <summary>
    /// The list goes over as a function, so End can read it again while waiting.
    /// </summary>
    public static bool Quit(TimeSpan timeout) { return ClaudeDesktopApp.End(() => Processes().Select(p => p.Key).ToList(), timeout); }
  }
}
