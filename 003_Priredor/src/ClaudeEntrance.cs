using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Priredor {
  // One opening of Claude on an account, and the other accounts' Claude windows that were open
  // beside it: two accounts in use at once are what links them.
  public sealed class ClaudeEntrance {
    public readonly string Id;
    public int OtherCount;
    public List<string> OtherNames = new List<string>();
    public ClaudeEntrance(string id) { Id = id; }

    // Another account's web window is open now.
    public bool OtherClaude() { return ClaudeWeb.StillPresent() > 0; }

    public static string Another(int count) { return count == 0 ? "这次" : count.ToString(); }
  }

  // What ClaudeWeb.Open leaves for the window to say: the account's web window was switched to,
  // and whether one already open was reloaded. Kept in a file, so it survives a restart.
  public sealed class ClaudeFlash {
    public string Kind;
    public bool Refresh;

    static string FilePath {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "claude-flash.json"); }
    }
    public static ClaudeFlash Read() {
      try { return new JavaScriptSerializer().Deserialize<ClaudeFlash>(File.ReadAllText(FilePath)); }
      catch { return null; }
    }
    public static void Write(string kind, bool refresh) {
      Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
      File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(new ClaudeFlash { Kind = kind, Refresh = refresh }));
    }
    public static void Clear() { try { File.Delete(FilePath); } catch { } }
    public static string Log(string kind, bool refresh, double touchedAt, DateTime now) {
      return "web chat " + kind + (refresh ? ", the open window reloaded" : "")
        + (touchedAt > 0 ? ", the note last shown " + (int)(now - DateTime.FromOADate(touchedAt)).TotalSeconds + " s ago" : "");
    }
  }

  // Where a web login reports that it holds a sign-in and is being kept.
  public abstract class ProgressProvider {
    public abstract void SignedIn();
  }
}
