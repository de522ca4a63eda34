using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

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

  // What the tab says about kept login credentials.
  public static class ClaudeSKText {
    public static string Link(bool kept) { return kept ? "登录凭证" : "记住登录"; }
    public static string Row(int daysLeft) { return daysLeft <= 0 ? "登录已到期" : daysLeft + " 天后要重新登录"; }
    // Those running out within three days first; else the days left of every kept login.
    public static string Reminder(List<KeyValuePair<string, int>> left) {
      var soon = left.Where(l => l.Value <= 3).OrderBy(l => l.Value).ToList();
      if (soon.Count == 0) return "记住的登录" + string.Join("、", left.OrderBy(l => l.Value).Select(l => "「" + l.Key + "」还能用 " + l.Value + " 天")) + "，到期前切过去登录一次就好。";
      return string.Join("、", soon.Select(l => "「" + l.Key + "」")) + "的登录" + (soon[0].Value <= 0 ? "已经到期" : soon[0].Value + " 天内到期") + "，到期前切过去登录一次就好。";
    }
    public static string Twin(string title) { return "Claude 里登录的是「" + title + "」，不是这个号，所以没有记住。"; }
    public static string Other(string email, string title) { return "Claude 里登录的是 " + email + "，不是「" + title + "」，所以没有记住。"; }
  }
}
