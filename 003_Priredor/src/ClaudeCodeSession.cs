using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Priredor {
  // One Claude Code conversation as Claude Desktop lists it: a small JSON file per session in the
  // profile's claude-code-sessions folder (its id, the id the command line resumes, its title,
  // working folder and last activity in Unix milliseconds).
  public sealed class ClaudeCodeSession {
    public string Id, Cli, Title, Folder, Name, File;
    public DateTime LastActive;

    // The folder, or null when Claude Code was never opened in this profile.
    public static string Home(string profile) {
      if (profile == null) return null;
      string dir = Path.Combine(profile, "claude-code-sessions");
      return Directory.Exists(dir) ? dir : null;
    }

    public static List<ClaudeCodeSession> All(string profile) {
      string dir = Home(profile);
      if (dir == null) return new List<ClaudeCodeSession>();
      try {
        return Directory.GetFiles(dir, "*.json").Select(Read).Where(s => s != null)
          .OrderByDescending(s => s.LastActive).ToList();
      } catch { return new List<ClaudeCodeSession>(); }
    }

    // Null when the file is missing or is not a session.
    public static ClaudeCodeSession Read(string path) {
      try {
        var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(path));
        object id, cli, title, cwd, at;
        if (d == null || !d.TryGetValue("sessionId", out id) || !(id is string)) return null;
        d.TryGetValue("cliSessionId", out cli); d.TryGetValue("title", out title);
        d.TryGetValue("cwd", out cwd); d.TryGetValue("lastActivityAt", out at);
        return new ClaudeCodeSession {
          Id = (string)id, Cli = (cli as string ?? (string)id).ToLowerInvariant(),
          Title = title as string ?? "一段对话", Folder = cwd as string,
          Name = Path.GetFileName(path), File = path,
          LastActive = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(at ?? 0)).UtcDateTime
        };
      } catch { return null; }
    }
  }

  // Whether every account shares one set of Claude Code conversations, and from when.
  public sealed class ClaudeSessionSettings {
    public bool Unified;
    public DateTime? Since;

    public static string DefaultPath {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "claude-session-settings.json"); }
    }
    public static ClaudeSessionSettings Load(string path = null) {
      try { return new JavaScriptSerializer().Deserialize<ClaudeSessionSettings>(System.IO.File.ReadAllText(path ?? DefaultPath)) ?? new ClaudeSessionSettings(); }
      catch { return new ClaudeSessionSettings(); }
    }
    public void Save(string path = null) {
      path = path ?? DefaultPath;
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      System.IO.File.WriteAllText(path, new JavaScriptSerializer().Serialize(this));
    }
  }
}
