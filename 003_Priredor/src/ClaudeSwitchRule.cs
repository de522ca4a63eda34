using System;

namespace Priredor {
  // The rules of signing an account in on a line: when a login may run, when it is carried
  // over from the line connected now to the account's own, and the log lines that say why.
  public static class ClaudeSwitchRule {
    // Where the account stands when its login starts: selected in Claude but signed out, or
    // already signed in.
    public enum Phase { LoggedOutSelected, SignedIn }

    public static string LineGateRefusesLine(Phase phase, string line, string title) {
      return "login refused for " + title + " (" + phase + "): line " + (line ?? "none") + " not ready, Claude's sign-in is not the expected one";
    }

    // A login started on another line may be carried to the account's own line only when it
    // goes through the web (no desktop app to hold it) or the account is known by its email.
    public static bool MayLoginCarry(bool noDesktop, string accountId) {
      return noDesktop || accountId != null;
    }

    public static string CountRefusesLogin(bool webCounted, bool windowOpen) {
      return "carried login: web windows " + (webCounted ? "counted" : "not countable") + ", Claude window " + (windowOpen ? "open" : "closed");
    }
    public static string LoginCarryBad(string title) {
      return "carried login for " + title + ": Claude is open but no web window holds the sign-in";
    }
  }

  // The login under way: the line it started on and where the account stood then.
  public sealed class ClaudeLoginLine {
    public string Line;
    public ClaudeSwitchRule.Phase Phase;
  }

  public static class LineFeatures {
    // The account as lines know it: its email, cleaned; null while it has none.
    public static string AccountId(string email) {
      return string.IsNullOrEmpty(email) ? null : ClaudeProfiles.CleanEmail(email);
    }
  }
}
