using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Web.Script.Serialization;

namespace Priredor {
  public sealed class SessionActivity {
    public enum Liveness { Unknown, Idle, Running }
  }

  public sealed class TerminalCloseResult {
    public static readonly TerminalCloseResult Gone = new TerminalCloseResult(), AlreadyClosed = new TerminalCloseResult(), Open = new TerminalCloseResult();
  }

  // The command-line Claude (Claude Code) following the account: its login file is kept per
  // account beside the account's profile and swapped with it.
  public sealed class ClaudeTerminal {
    public readonly string Home;
    public ClaudeTerminal(string home) { Home = home; }
    public static ClaudeTerminal Standard() {
      return new ClaudeTerminal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude"));
    }
    // Present while the command line follows the account.
    public static string FollowFile {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "claude-terminal-follows"); }
    }
    string Login { get { return Path.Combine(Home, ".credentials.json"); } }

    public List<int> Processes() {
      var all = new List<Tuple<int, int, string, string>>();
      using (var q = new ManagementObjectSearcher("SELECT ProcessId,ParentProcessId,ExecutablePath,CommandLine FROM Win32_Process"))
        foreach (ManagementObject o in q.Get()) using (o)
          all.Add(Tuple.Create(Convert.ToInt32(o["ProcessId"]), Convert.ToInt32(o["ParentProcessId"]), o["ExecutablePath"] as string, o["CommandLine"] as string));
      return ClaudeWork.Parse(all).Select(p => p.Pid).ToList();
    }

    // Parks the login of `from` in its folder and puts in the one kept for `to` (none: signed out).
    public void Swap(string fromFolder, string toFolder) {
      if (fromFolder != null && File.Exists(Login)) {
        Directory.CreateDirectory(fromFolder);
        File.Copy(Login, Path.Combine(fromFolder, "cli-credentials.json"), true);
      }
      var kept = toFolder == null ? null : Path.Combine(toFolder, "cli-credentials.json");
      if (kept != null && File.Exists(kept)) { Directory.CreateDirectory(Home); File.Copy(kept, Login, true); }
      else if (File.Exists(Login)) File.Delete(Login);
    }
  }

  // The Claude tab's accounts as the window holds them: the saved list, the profile folders,
  // the desktop app, the web windows and the command line, joined.
  public sealed class ClaudeAccounts {
    public ClaudeAccountList List;
    public ClaudeProfiles Profiles;
    public ClaudeDesktopApp Desktop;
    public ClaudeWeb Web;
    public ClaudeTerminal Terminal; // set while the command line follows the account
    public Action<string> Log = delegate { };
    public string ListPath; // null: ClaudeAccountList.DefaultPath
    public string SK; // the file of kept login credentials: account id to when it runs out
    public bool TakeoverOpenWeb;
    public ClaudeLoginLine LoginLine; // the login under way, while one is
    string loginFrom;
    bool quitForSwitch, terminalSeen;

    public ClaudeAccounts(ClaudeAccountList list, ClaudeProfiles profiles, ClaudeDesktopApp desktop) {
      List = list; Profiles = profiles; Desktop = desktop;
    }

    public static ClaudeAccounts Standard() {
      var install = ClaudeInstall.Standard();
      return new ClaudeAccounts(ClaudeAccountList.Load(), ClaudeProfiles.Standard(install), new ClaudeDesktopApp(install)) {
        Web = ClaudeWeb.Standard(),
        Terminal = File.Exists(ClaudeTerminal.FollowFile) ? ClaudeTerminal.Standard() : null,
        SK = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "claude-sk.json")
      };
    }

    // A change that may be refused runs on a copy; the window keeps it only when it succeeds.
    public ClaudeAccounts Copy() {
      return new ClaudeAccounts(List.Copy(), Profiles, Desktop) { Web = Web, Terminal = Terminal, Log = Log, ListPath = ListPath, SK = SK };
    }

    // The profile folder that holds the account now: Live for the current one, else its stored copy.
    public string Profile(string id) {
      if (id == List.Current) return Profiles.LiveExists ? Profiles.Live : null;
      return Profiles.Stored(id) ? Profiles.Folder(id) : null;
    }

    // Claude is signed in to a folder no saved account owns.
    public bool StrayAccount { get { return List.Current == null && List.Accounts.Count > 0 && Profiles.LiveExists; } }
    public bool RestartPending { get { return quitForSwitch && !Desktop.Running; } }

    // Who Claude is signed in as, against the list; a new account takes the email it signed in with.
    public ClaudeSignIn NoteEmail() {
      if (!Profiles.LiveExists || !Profiles.LiveSignedIn) return new ClaudeSignIn { Kind = "signed_out" };
      string email = Profiles.LiveEmail;
      if (email == null) return new ClaudeSignIn { Kind = "signed_in" };
      var current = List.Current == null ? null : List.Find(List.Current);
      var owner = Owner(email);
      if (owner != null && owner == current) return new ClaudeSignIn { Kind = "signed_in" };
      if (owner != null) return new ClaudeSignIn { Kind = "duplicate", Other = owner.Id };
      if (current != null && current.Email == null) {
        current.Email = email;
        return new ClaudeSignIn { Kind = "signed_in" };
      }
      return new ClaudeSignIn { Kind = "other", Other = email };
    }

    // The saved account with this email, however it was typed.
    ClaudeAccount Owner(string email) {
      return List.Accounts.FirstOrDefault(a => a.Email != null && ClaudeProfiles.CleanEmail(a.Email) == ClaudeProfiles.CleanEmail(email));
    }

    // A new account, on its own line. Adopting takes the profile Claude is signed in to now;
    // otherwise it signs in the first time it is switched to.
    public ClaudeAccount Add(string label, string line, bool adopt) {
      var a = new ClaudeAccount { Id = ClaudeAccount.NewId(), Label = label, Line = line };
      if (adopt) {
        if (List.Current != null) throw new ClaudeProfileException("duplicate");
        a.Email = Profiles.LiveSignedIn ? Profiles.LiveEmail : null;
        if (a.Email != null && Owner(a.Email) != null)
          throw new ClaudeProfileException("duplicate");
        List.Current = a.Id; a.LastUsed = DateTime.UtcNow;
      }
      List.Accounts.Add(a);
      List.Save(ListPath);
      return a;
    }

    // Before the live profile moves: Claude holds the account it should, nothing else has it
    // open, and Claude itself has quit.
    void Ready(Func<bool> refused = null) {
      var signIn = NoteEmail();
      if (signIn.Kind == "duplicate") throw new ClaudeProfileException("twin", signIn.Other);
      if (signIn.Kind == "other") throw new ClaudeProfileException("unlisted", signIn.Other);
      if (refused != null && refused()) throw new ClaudeProfileException("no_profile");
      if (Terminal != null && Terminal.Processes().Count > 0) throw new ClaudeProfileException("terminal");
      if (Web != null && Web.OpenIds.Contains(List.Current) && !Web.Close(List.Current, 8000)) throw new ClaudeProfileException("browser");
      bool was = Desktop.Running;
      if (was && !Desktop.Quit(TimeSpan.FromSeconds(10))) throw new ClaudeProfileException("running");
      quitForSwitch |= was;
    }

    // Makes `id` the account Claude Desktop starts with; the desktop app is left closed.
    public bool Open(string id, out Exception error) {
      error = null;
      try {
        var to = List.Find(id);
        if (to == null) throw new ClaudeProfileException("no_profile");
        if (id == List.Current && Profiles.LiveExists) return true;
        // A signed-in account whose folder is gone cannot be switched to.
        Ready(() => to.Email != null && id != List.Current && !Profiles.Stored(id));
        string from = List.Current;
        ClaudeDesktopApp.HasLocked = true;
        try {
          Profiles.EndInside();
          Profiles.Use(from, id);
          if (Terminal != null) Terminal.Swap(from == null ? null : Profiles.Folder(from), Profiles.Live);
        } finally { ClaudeDesktopApp.HasLocked = false; }
        List.Current = id; to.LastUsed = DateTime.UtcNow;
        List.Save(ListPath);
        Log("switched to " + id + " from " + (from ?? "nobody"));
        return true;
      } catch (Exception e) { error = e; return false; }
    }
    public void Switch(string id, out Exception error) { Open(id, out error); }

    // The web window of an account: its own browser folder, no profile move.
    public void OpenWeb(string id, out Exception error) {
      error = null;
      try { (Web ?? ClaudeWeb.Standard()).Open(id); List.Find(id).LastUsed = DateTime.UtcNow; }
      catch (Exception e) { error = e; }
    }

    // Claude is signed in as the saved account `id`: the live profile becomes its, and an older
    // stored copy of it goes to the bin.
    public bool TakeOver(string id, string through, out Exception error) {
      error = null;
      try {
        var signIn = NoteEmail();
        if (signIn.Kind != "duplicate" || signIn.Other != id) throw new ClaudeProfileException("unknown_current");
        if (Profiles.Stored(id)) Profiles.Discard(id);
        TakeoverOpenWeb = Web != null && Web.OpenIds.Contains(id);
        List.Current = id; List.Find(id).LastUsed = DateTime.UtcNow;
        List.Save(ListPath);
        Log("took over " + id + ": " + through);
        return true;
      } catch (Exception e) { error = e; return false; }
    }

    // Before signing in as `id`: it becomes current (remembering the one before) and Claude starts.
    public void PrepareLogin(string id, out Exception error, bool resume) {
      string before = List.Current;
      if (!Open(id, out error)) return;
      if (before != id) loginFrom = before;
      if (!resume && !Desktop.Running) Desktop.Start(out error);
    }
    // The login is no longer carried from the line it started on.
    public void ResetLoginCarry() { LoginLine = null; }

    // A web sign-in of `id` that holds one (null: cancelled) becomes the account's web folder; the
    // email it signed in with is the account's, unless another saved account has it.
    public void PrepareWebLogin(string id, string folder, out Exception error, bool resume, bool carried) {
      error = null;
      try {
        if (folder == null) throw new ClaudeCancelled();
        var account = List.Find(id);
        if (account == null) throw new ClaudeProfileException("no_profile");
        string email = ClaudeProfiles.Email(Path.Combine(folder, "Default"));
        var owner = email == null ? null : Owner(email);
        if (owner != null && owner != account) throw new ClaudeProfileException("duplicate");
        var web = Web ?? ClaudeWeb.Standard();
        // The login window and the account's old one close before the folder moves; a resumed
        // login reopens the account's window on it.
        if (!web.Close("login", 8000) || !web.Close(id, 8000)) throw new ClaudeProfileException("browser");
        ClaudeWeb.ClearStored(web.Folder(id));
        Directory.Move(folder, web.Folder(id));
        if (email != null) account.Email = email;
        account.LastUsed = DateTime.UtcNow;
        List.Save(ListPath);
        if (resume) web.Open(id);
        Log("web login of " + id + (carried ? ", carried from another line" : ""));
      } catch (Exception e) { error = e; }
    }
    // Drops a web sign-in that was never kept.
    public void ClearWebCopy() { ClaudeWeb.ClearStored((Web ?? ClaudeWeb.Standard()).LoginFolder); }

    // The folder prefix by which the web windows Priredor opened are found, and closed; null
    // with no browser to open them.
    public string WsPrefix { get { return Web == null || Web.Browser == null ? null : Web.Root; } }
    // The login window can close itself once signed in: it is a web window Priredor watches.
    public bool CanInstallConnector { get { return WsPrefix != null; } }

    public void RevertLoginAccount() {
      var back = loginFrom;
      loginFrom = null;
      Exception e;
      if (back != null && List.Current != back && !Open(back, out e)) Log("revert to " + back + " failed: " + e.Message);
    }

    // Removes the account and its folder (to the bin where Windows can undo it, else set aside).
    public void Remove(string id) {
      if (List.Find(id) == null) return;
      if (id == List.Current) {
        Ready();
        Profiles.EndInside();
        Profiles.Park(id);
        if (Terminal != null) Terminal.Swap(null, null);
        List.Current = null;
      }
      if (Web != null && !Web.Close(id, 8000)) throw new ClaudeProfileException("browser");
      Profiles.Discard(id);
      List.Accounts.RemoveAll(a => a.Id == id);
      if (SK != null) ForgetSessionKey(id);
      Log("removed " + id + (Profiles.Kept ? " (set aside)" : ""));
    }

    public Dictionary<string, ClaudeSKEntry> KeptKeys() {
      var kept = new Dictionary<string, ClaudeSKEntry>();
      try {
        foreach (var e in new JavaScriptSerializer().Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(SK)))
          if (List.Find(e.Key) != null) kept[e.Key] = new ClaudeSKEntry { Expires = e.Value.ToUniversalTime() };
      } catch { }
      return kept;
    }
    void WriteKeys(Dictionary<string, ClaudeSKEntry> kept) {
      Directory.CreateDirectory(Path.GetDirectoryName(SK));
      File.WriteAllText(SK, new JavaScriptSerializer().Serialize(kept.ToDictionary(e => e.Key, e => e.Value.Expires)));
    }

    // Keeps the account's login credential, once its profile is seen to be signed in as that
    // account. True when the profile holds it, so switching there lands signed in.
    public bool KeepSessionKey(ClaudeAccount account, ClaudeSKEntry entry) {
      if (entry == null) throw new ClaudeProfileException("no_profile");
      string profile = Profile(account.Id);
      string email = profile == null ? null : ClaudeProfiles.Email(profile);
      if (email != null && account.Email != null && ClaudeProfiles.CleanEmail(email) != ClaudeProfiles.CleanEmail(account.Email)) {
        var twin = Owner(email);
        if (twin != null) throw new ClaudeProfileException("twin", twin.Id);
        throw new ClaudeProfileException("unlisted", email);
      }
      var kept = KeptKeys();
      kept[account.Id] = entry;
      WriteKeys(kept);
      var there = profile == null ? null : ClaudeSKFound.Read(profile);
      return there != null && there.Expires >= entry.Expires;
    }
    public void ForgetSessionKey(string id) {
      var kept = KeptKeys();
      if (kept.Remove(id)) WriteKeys(kept);
    }

    public string LiveFile() {
      foreach (var db in new[] { @"Network\Cookies", "Cookies" })
        if (File.Exists(Path.Combine(Profiles.Live, db))) return db;
      return null;
    }
    public List<string> ShownNames() { return ClaudeCodeSession.All(Profile(List.Current)).Select(s => s.Title).ToList(); }
    public List<string> WorkInProgress() { return ClaudeWork.Now(Profiles.Live); }
    public SessionActivity.Liveness Liveness() {
      if (!Desktop.Running) return SessionActivity.Liveness.Idle;
      return WorkInProgress().Count > 0 ? SessionActivity.Liveness.Running : SessionActivity.Liveness.Idle;
    }

    // Gone once a command-line Claude that was open has quit; AlreadyClosed when none was open.
    public TerminalCloseResult TerminalClose(out Exception error) {
      error = null;
      if (Terminal == null) return TerminalCloseResult.AlreadyClosed;
      try {
        if (Terminal.Processes().Count > 0) { terminalSeen = true; return TerminalCloseResult.Open; }
      } catch (Exception e) { error = e; return TerminalCloseResult.Open; }
      return terminalSeen ? TerminalCloseResult.Gone : TerminalCloseResult.AlreadyClosed;
    }

    public void WriteBackToLog(TimeSpan took, string from = null, List<string> shown = null) {
      Log("switch took " + (int)took.TotalMilliseconds + " ms" + (from != null ? " from " + from : "") + (shown != null ? ", " + shown.Count + " Code sessions were shown" : ""));
    }
    public void LogMainTiming(string what) { Log(what); }
    public string FailureWhere() {
      return Profiles.Step == null ? null : "step " + Profiles.Step + (Profiles.LastFailure != null ? ": " + Profiles.LastFailure : "");
    }
  }
}
