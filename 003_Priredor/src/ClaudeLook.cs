using System;
using System.Collections.Generic;
using System.Linq;

namespace Priredor {
  // The Claude tab's words: a row's line and last use, the checks card, the line-block failure.
  public static class ClaudeLook {
    // The steps that explain the tab stay until there are two accounts to switch between.
    public static bool IntroShown(int accounts) { return accounts < 2; }

    public static string RowLine(string prefix, string name, bool available, bool full) {
      return prefix + "走「" + name + "」" + (!available ? " · 现在不可用" : full ? " · 已满" : "");
    }

    public static string Used(DateTime? lastUsed, bool current, DateTime now) {
      if (current) return "正在用";
      if (lastUsed == null) return "还没用过";
      var days = (int)(now.Date - lastUsed.Value.ToUniversalTime().Date).TotalDays;
      return days <= 0 ? "今天用过" : days == 1 ? "昨天用过" : days + " 天前用过";
    }

    public static ClaudeCheckSummary Summary(List<ClaudeCheck> checks) {
      var bad = checks.Where(c => c.State != CheckState.Ok).ToList();
      return new ClaudeCheckSummary { AllOK = bad.Count == 0, Shown = bad };
    }
    public static string ChecksToggle(bool expanded, int count) { return expanded ? "收起 ▴" : "全部 " + count + " 项 ▾"; }

    public static string LineBlockWhy(string name) { return "这个号要走「" + name + "」"; }
    public static string LineBlockHint(string name) {
      return "Claude 会看出口地区：这个号一直从「" + name + "」出去，换一个地方打开，两个号就可能被连在一起。先连上它，再打开 Claude。";
    }
    public static string LineBlockUse(string name) { return "连上「" + name + "」"; }
  }

  public static class ClaudeChecks {
    // The checks as one text, for the card's tooltip.
    public static string Text(List<ClaudeCheck> checks) {
      return string.Join("\n", checks.Select(c => (c.State == CheckState.Ok ? "✓ " : c.State == CheckState.Warn ? "! " : "✕ ") + c.Label));
    }
  }

  public static class ClaudeSwitchCopy {
    // A profile move that failed, as the person reads it.
    public static string Storage(string failure) {
      return "Claude 的登录数据没能挪动，什么都没改。"
        + (failure == ClaudeProfiles.NotSameVolume ? "这个号的数据和 Claude 不在同一个磁盘上，挪不过去。"
          : failure != null ? "（" + failure + "）" : "")
        + "退出 Claude 后再试一次。";
    }
  }
}
