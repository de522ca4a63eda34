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
      try { ClaudeFlash.Write("switched", OpenIds.Contains(id)); } catch { }
      Start(Folder(id), "https://claude.ai/");
    }

    void Start(string folder, string url) {
      using (Process.Start(new ProcessStartInfo(Browser, "--user-data-dir=\"" + folder + "\" --no-first-run --app=" + url) { UseShellExecute = false })) { }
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
          if (ClaudeAccount.ValidId(id) || id == "login") found[Convert.ToInt32(o["ProcessId"])] = id;
        }
      return found;
    }

    // A web sign-in happens in a folder of its own, which becomes the account's once it holds one.
    public string LoginFolder { get { return Path.Combine(Root, "login"); } }

    // The web chat can be used for a sign-in: a browser is there.
    public static bool Setup(out Exception error) {
      error = Available ? null : new ClaudeProfileException("browser");
      return error == null;
    }

    // Opens claude.ai's login in a fresh window and waits until its folder holds a sign-in, which
    // `commit` then keeps; closing the window first hands `commit` null (cancelled).
    public static bool Run(Action<string> commit, ProgressProvider progress) {
      var web = Standard();
      string folder = web.LoginFolder;
      ClearStored(folder);
      Directory.CreateDirectory(folder);
      web.Start(folder, "https://claude.ai/login");
      Func<bool> open = () => web.Windows().Count(w => w.Value == "login") > 0;
      for (DateTime since = DateTime.UtcNow; ; System.Threading.Thread.Sleep(1000)) {
        if (ClaudeProfiles.SignedIn(Path.Combine(folder, "Default"), DateTime.UtcNow)) break;
        // The window gets a few seconds to come up before its absence counts as closed.
        if ((DateTime.UtcNow - since).TotalSeconds > 10 && !open()) { commit(null); return false; }
      }
      if (progress != null) progress.SignedIn();
      commit(folder);
      return true;
    }

    // The web windows open on accounts' folders; -1 when the process list can't be read.
    public static int StillPresent() {
      try { return Standard().OpenIds.Count; } catch { return -1; }
    }

    // Drops what a web sign-in left in its folder.
    public static void ClearStored(string folder) {
      if (folder != null && Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    public List<string> OpenIds { get { return Windows().Values.Distinct().ToList(); } }

    // Closes the window of one account, or of all when id is null; false when one stays open.
    public bool Close(string id, int waitMs) {
      return ClaudeDesktopApp.End(() => Windows().Where(w => id == null || w.Value == id).Select(w => w.Key).ToList(), TimeSpan.FromMilliseconds(waitMs));
    }
  }
}
