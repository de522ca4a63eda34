using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace Priredor {
  // Claude's web chat, one browser window of its own per account: Chrome or Edge started as an
  // app window on claude.ai with a user-data folder per account, so their cookies never meet.
  public sealed class ClaudeWeb {
    public readonly string Browser, Root;

    public ClaudeWeb(string browser, string root) { Browser = browser; Root = root; }

    public static ClaudeWeb Standard() {
      return new ClaudeWeb(FindBrowser(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "claude-web"));
    }
    public static bool Available { get { return FindBrowser() != null; } }

    static string FindBrowser() {
      var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      foreach (var root in new[] { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramFiles(x86)"), local })
        if (!string.IsNullOrEmpty(root))
          foreach (var exe in new[] { @"Google\Chrome\Application\chrome.exe", @"Microsoft\Edge\Application\msedge.exe" }) {
            var path = Path.Combine(root, exe);
            if (File.Exists(path)) return path;
          }
      return null;
    }

    public string Folder(string id) { return Path.Combine(Root, id); }

    public void Open(string id) {
      if (Browser == null) throw new ClaudeProfileException("browser");
      if (!ClaudeAccount.ValidId(id)) throw new ClaudeProfileException("storage");
      Directory.CreateDirectory(Folder(id));
      using (Process.Start(new ProcessStartInfo(Browser, "--user-data-dir=\"" + Folder(id) + "\" --no-first-run --app=https://claude.ai/") { UseShellExecute = false })) { }
    }

    // Browser processes started on one of the accounts' folders, by account id.
    Dictionary<int, string> Windows() {
      var found = new Dictionary<int, string>();
      const string mark = "--user-data-dir=";
      using (var q = new ManagementObjectSearcher("SELECT ProcessId,CommandLine FROM Win32_Process"))
        foreach (ManagementObject o in q.Get()) using (o) {
          var cmd = o["CommandLine"] as string ?? "";
          int at = cmd.IndexOf(mark, StringComparison.OrdinalIgnoreCase);
          if (at < 0) continue;
          var folder = cmd.Substring(at + mark.Length).TrimStart('"');
          if (!folder.StartsWith(Root, StringComparison.OrdinalIgnoreCase)) continue;
          var id = new string(folder.Substring(Root.Length).TrimStart('\\', '/').TakeWhile(char.IsLetterOrDigit).ToArray());
          if (ClaudeAccount.ValidId(id)) found[Convert.ToInt32(o["ProcessId"])] = id;
        }
      return found;
    }

    public List<string> OpenIds { get { return Windows().Values.Distinct().ToList(); } }

    // Closes the window of one account, or of all when id is null; false when one stays open.
    public bool Close(string id, int waitMs) {
      return ClaudeDesktopApp.End(() => Windows().Where(w => id == null || w.Value == id).Select(w => w.Key).ToList(), TimeSpan.FromMilliseconds(waitMs));
    }
  }
}
