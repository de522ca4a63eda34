using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Priredor {
  // One account: where its sign-in is kept and which line it uses.
  public sealed class ClaudeAccount {
    public string Id;
    public string Label;
    public string Line;
    public string LastExit;
    public DateTime? LastUsed;
    // Filled in after signing in.
    public string Email;

    // What lists show: who the account is, rather than the name the person gave it.
    public string Title {
      get { return Email ?? (String.IsNullOrEmpty(Label) ? "Claude 号" : Label); }
    }

    // The id becomes a folder name, so take it from one place rather than trusting a settings
    // file, which the person can edit by hand.
    static readonly Regex IdShape = new Regex("^[a-f0-9]{32}$");
    /// <summary>
    /// Only 32 lowercase hex digits pass, the shape NewId gives, so no separator or ".." can reach
    /// a folder name.
    /// </summary>
    public static bool ValidId(string id) { return id != null && IdShape.IsMatch(id); }
    public static string NewId() { return Guid.NewGuid().ToString("N"); }
  }

  public sealed class ClaudeAccountList {
    // How many accounts one line carries.
    public const int PerLine = 3;

    public List<ClaudeAccount> Accounts = new List<ClaudeAccount>();
    public string Current;

    public static string DefaultPath {
      get {
        return Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "Priredor", "claude-accounts.json");
      }
    }

    public static ClaudeAccountList Load(string path = null) {
      path = path ?? DefaultPath;
      try {
        if (File.Exists(path)) {
          var list = new JavaScriptSerializer().Deserialize<ClaudeAccountList>(
            File.ReadAllText(path, Encoding.UTF8));
          if (list != null && list.Accounts != null) {
            // Entries with a missing or malformed id are dropped on load rather than failing the
            // whole list.
            list.Accounts.RemoveAll(a => a == null || !ClaudeAccount.ValidId(a.Id));
            return list;
          }
        }
      } catch { }
      return new ClaudeAccountList();
    }

    public void Save(string path = null) {
      path = path ?? DefaultPath;
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
    }

    public ClaudeAccount Find(string id) {
      return Accounts.FirstOrDefault(a => a.Id == id);
    }

    // A change the caller then walks away from after a refusal has to be made on a copy.
    public ClaudeAccountList Copy() {
      var ser = new JavaScriptSerializer();
      // A round trip through JSON gives new account objects, so changes to the copy leave this
      // list untouched.
      return ser.Deserialize<ClaudeAccountList>(ser.Serialize(this));
    }

    public void Update(ClaudeAccount account) {
      int i = Accounts.FindIndex(a => a.Id == account.Id);
      // Replaces by id, so a caller's edited object takes the slot; an unknown id is appended.
      if (i >= 0) Accounts[i] = account;
      else Accounts.Add(account);
    }

    // The other accounts already on this line. Dedicated accounts are not asked.
    public List<ClaudeAccount> SharingLine(string line, string except, bool dedicated) {
      return dedicated
        ? new List<ClaudeAccount>()
        : Accounts.Where(a => a.Line == line && a.Id != except).ToList();
    }

    // An account never signed in here: Claude keeps it only once it is logged in.
    public bool WantsLock(string id) {
      var a = Find(id);
      return a != null && a.Email == null;
    }

    // How many other accounts already sit on a line.
    public int OnLine(string line, string except) {
      // A null line is never counted as shared, so accounts without a line are never full.
      return line == null ? 0 : Accounts.Count(a => a.Line == line && a.Id != except);
    }

    // Whether one more would exceed what the line carries.
    public bool LineFull(string line, string except) {
      // The account itself is excluded, so with PerLine 3 and two others on the line, it still
      // fits.
      return OnLine(line, except) >= PerLine;
    }
  }
}
