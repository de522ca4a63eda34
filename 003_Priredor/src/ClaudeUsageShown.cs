using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Priredor {
  // The command-line Claude's limits as the usage card draws them: one row per limit, with how
  // much is used (0..1) and when it resets in the user's time zone. The data is the core's
  // answer to claude_usage: email, and limits [{name, used (percent), resets_at (Unix seconds)}].
  public sealed class ClaudeUsageShown {
    public sealed class Row { public string Text; public double Used; }

    public string Email;
    public List<Row> Rows = new List<Row>();
    public string Key; // changes when what the card shows changes

    public static ClaudeUsageShown Parse(Dictionary<string, object> data, DateTime nowUtc, TimeZoneInfo tz) {
      object email, limits;
      if (data == null || !data.TryGetValue("limits", out limits) || !(limits is System.Collections.IEnumerable)) return null;
      data.TryGetValue("email", out email);
      var shown = new ClaudeUsageShown { Email = email as string ?? "" };
      foreach (var o in (System.Collections.IEnumerable)limits) {
        var l = o as Dictionary<string, object>;
        object name, used, resets;
        if (l == null || !l.TryGetValue("name", out name) || !l.TryGetValue("used", out used)) continue;
        double u = Convert.ToDouble(used, CultureInfo.InvariantCulture) / 100;
        string text = name + " 已用 " + Math.Round(u * 100) + "%";
        if (l.TryGetValue("resets_at", out resets) && resets != null) {
          var at = DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(resets)).UtcDateTime;
          var local = TimeZoneInfo.ConvertTimeFromUtc(at, tz);
          var today = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, tz).Date;
          text += " · " + (local.Date == today ? "今天 " : local.Date == today.AddDays(1) ? "明天 " : local.ToString("M月d日 ")) + local.ToString("HH:mm") + " 重置";
        }
        shown.Rows.Add(new Row { Text = text, Used = u });
      }
      shown.Key = shown.Email + "|" + string.Join("|", shown.Rows.Select(r => r.Text));
      return shown;
    }
  }
}
