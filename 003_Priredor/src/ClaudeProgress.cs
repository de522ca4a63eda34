using System;
using System.Linq;

namespace Priredor {
  // The model behind ClaudeProgressView: a flow of four steps, where it stands, and the buttons
  // it offers. Waiting (for Claude to finish) and failing have their own buttons and actions.
  public sealed class ClaudeProgress {
    /// <summary>
    /// Both flows share the first and last step labels and differ in the middle two.
    /// </summary>
    public enum Flows { Switch, WebRenew }
    // Busy: looking before any step; Running: a step is under way.
    public enum Phases { Busy, Waiting, Done, Failed, Running }

    public readonly Flows Flow;
    public readonly string From, To;
    public Phases Phase = Phases.Busy;
    public int Step;
    public string Now, Sub, Work, DoneTitle, DoneLine;
    public Action Cancel, GoNow, Dismiss, Retry;
    string failTitle;
    string[] labels, effects;
    Action[] acts;
    DateTime waitSince;
    readonly DateTime started = DateTime.UtcNow;

    public ClaudeProgress(Flows flow, string from, string to) { Flow = flow; From = from; To = to; }

    /// <summary>
    /// A new array is returned on each read. Finish uses its length to mark every step done.
    /// </summary>
    internal string[] Steps {
      get {
        return Flow == Flows.Switch
          ? new[] { "看看在忙没", "退出 Claude", "换号", "打开 Claude" }
          : new[] { "看看在忙没", "网页登录", "记住登录", "打开 Claude" };
      }
    }

    public string Title {
      get {
        switch (Phase) {
          case Phases.Failed: return failTitle ?? "没有完成";
          case Phases.Waiting: return "等 Claude 做完再换";
          case Phases.Done: return DoneTitle;
          default: return Flow == Flows.Switch ? "正在换号" : "正在重新登录";
        }
      }
    }

    /// <summary>
    /// Hint and Pacing are two names for Sub; setting either one changes both.
    /// </summary>
    public string Hint { get { return Sub; } set { Sub = value; } }
    public string Pacing { get { return Sub; } set { Sub = value; } }
    public string NowTitle { get { return Work ?? ""; } }
    public TimeSpan Elapsed { get { return DateTime.UtcNow - started; } }

    /// <summary>
    /// Steps before Step are done, later ones are waiting, and Step itself shows the phase.
    /// Example: Step 2 while Waiting gives Done, Done, Hold, Waiting.
    /// </summary>
    public ClaudeStepState StateOf(int i) {
      if (Phase == Phases.Done || i < Step) return ClaudeStepState.Done;
      if (i > Step) return ClaudeStepState.Waiting;
      return Phase == Phases.Failed ? ClaudeStepState.Bad : Phase == Phases.Waiting ? ClaudeStepState.Hold : ClaudeStepState.Now;
    }

    public string[] Buttons {
      get {
        if (Phase == Phases.Waiting) return new[] { "取消", "现在就换" };
        // Without labels from FailWith, a failure offers the two default buttons.
        if (Phase == Phases.Failed) return labels ?? new[] { "知道了", "再试一次" };
        return null;
      }
    }
    public string[] Effects { get { return Phase == Phases.Failed ? effects : null; } }
    /// <summary>
    /// This is null outside a failure, without custom actions, or for an index outside acts.
    /// </summary>
    public Action CustomAct(int i) {
      return Phase == Phases.Failed && acts != null && i >= 0 && i < acts.Length ? acts[i] : null;
    }

    public void At(int step, string now = null) {
      Step = step; Phase = Phases.Running; Now = now;
    }

    public void Wait(string work, DateTime since) {
      Work = work; waitSince = since; Phase = Phases.Waiting;
    }
    public string WorkLine(DateTime now) {
      return (Work == null ? "Claude 停下来了，再看一眼" : Work + "还在跑") + " · 已等 " + Short((int)(now - waitSince).TotalSeconds);
    }

    public void Fail(string why) {
      // This clears what an earlier FailWith set, so its title and buttons do not carry over.
      Phase = Phases.Failed; Now = why; failTitle = null; labels = null; effects = null; acts = null;
    }
    public void FailWith(string title, string body, string[] labels, string[] effects, Action[] acts) {
      Phase = Phases.Failed; failTitle = title; Now = body;
      this.labels = labels; this.effects = effects; this.acts = acts;
    }
    public void Finish(string title, string line) {
      // With Step equal to the step count, every index is below it, so StateOf reports all done.
      Phase = Phases.Done; DoneTitle = title; DoneLine = line; Step = Steps.Length;
    }

    // An account's name as the card shows it: the part of an email before @, at most 12 characters.
    public static string Short(string title) {
      if (string.IsNullOrEmpty(title)) return title;
      int at = title.IndexOf('@');
      string s = at > 0 ? title.Substring(0, at) : title;
      return s.Length > 12 ? s.Substring(0, 11) + "…" : s;
    }
    public static string Short(int seconds) {
      // Below a minute, negatives show as "0 秒". Larger values are cut down: 125 gives "2 分钟" and
      // 7300 gives "2 小时".
      return seconds < 60 ? Math.Max(seconds, 0) + " 秒" : seconds < 3600 ? seconds / 60 + " 分钟" : seconds / 3600 + " 小时";
    }
    public static string Before(int seconds) { return "已经写了 " + Short(seconds); }
    internal static string Badge(string name) {
      // This takes the first non-blank character, upper-cased. Null, empty or blank names give
      // "?".
      var c = (name ?? "").FirstOrDefault(ch => !char.IsWhiteSpace(ch));
      return c == default(char) ? "?" : char.ToUpperInvariant(c).ToString();
    }
  }

  // The closing words of a renewed login.
  public static class ClaudeProgressText {
    public static string Renewed(string to) { return "记住了" + (string.IsNullOrEmpty(to) ? "" : "「" + to + "」") + "的登录"; }
    /// <summary>
    /// Example: ("A", 30, null) gives "走「A」 · 30 天后要重新登录".
    /// </summary>
    public static string DoneLine(string line, int daysLeft, string[] then) {
      var parts = new System.Collections.Generic.List<string>();
      if (!string.IsNullOrEmpty(line)) parts.Add("走「" + line + "」");
      parts.Add(daysLeft + " 天后要重新登录");
      parts.AddRange(then ?? new string[0]);
      return string.Join(" · ", parts);
    }
  }
}
