using System;
using System.IO;

namespace Priredor {
  // An account's login credential (the claude.ai session key) and when it runs out.
  public sealed class ClaudeSKEntry {
    public DateTime Expires;
    public int DaysLeft(DateTime now) { return Math.Max(0, (int)Math.Floor((Expires - now).TotalDays)); }
  }

  // The session key a profile holds, read from its cookie database (the expiry only; the value
  // stays in the database).
  public sealed class ClaudeSKFound {
    public DateTime Expires;

    public static ClaudeSKFound Read(string profile) {
      foreach (var db in new[] { @"Network\Cookies", "Cookies" }) {
        var file = Path.Combine(profile, db);
        if (!File.Exists(file)) continue;
        var at = Sqlite.Scalar(file, "select max(expires_utc) from cookies where host_key in ('.claude.ai','claude.ai') and name='sessionKey'");
        if (at != null && at > 0) return new ClaudeSKFound { Expires = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks(at.Value * 10) };
      }
      return null;
    }

    public ClaudeSKEntry Entry(string id, DateTime now) {
      if (!ClaudeAccount.ValidId(id) || Expires <= now) return null;
      return new ClaudeSKEntry { Expires = Expires };
    }
  }
}
