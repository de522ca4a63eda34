using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;

using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Priredor {
/// <summary>
/// Direct lane: decides which recommendation bar to show, if any. Works only
/// on state that is passed in and changes nothing.
/// </summary>
public static class DirectBar {

  /// <summary>How long a dismissal holds: one week, in seconds.</summary>
  public const long PutOff = 604800L;

  public static long Now() {
    return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
  }

  static string Bare(string file) {
    return file != null && file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? file.Substring(0, file.Length - 4) : file;
  }

  /// <summary>True when one of the app's service or UI processes is running.</summary>
  public static bool Running(DirectApp app, ICollection<string> processes) {
    // Names are compared without ".exe" and without case, so "App.exe" and "app" match.
    HashSet<string> names = new HashSet<string>((processes ?? new string[0]).Select(Bare), StringComparer.OrdinalIgnoreCase);
    return app.Services.Concat(app.UI).Any(x => names.Contains(Bare(x)));
  }

  public static bool Listed(RoutingPrefs prefs, DirectApp app) {
    // Listed entries are resolved through the catalog, so a path or name of any spelling that maps
    // to the same Id counts.
    return (prefs.DirectApps ?? new List<string>()).Any(p => { DirectApp a = DirectConnect.CatalogOf(p); return a != null && a.Id == app.Id; });
  }

  public static bool PutOffNow(RoutingPrefs prefs, string key, long now) {
    long at;
    // A timestamp in the future (now < at) does not count as put off, so a clock moved back cannot
    // hide the bar for more than the week. With PutOff = 604800, a dismissal at 1000 holds until
    // now = 605799.
    return prefs.DirectDismissed != null && prefs.DirectDismissed.TryGetValue(key, out at) && now >= at && now - at < PutOff;
  }

  /// <summary>Running, known, and not already listed or put off.</summary>
  public static List<DirectApp> Candidates(ICollection<string> processes, RoutingPrefs prefs, DirectPolicy policy, long now) {
    // A null policy means enabled. Only an explicit Enabled = false suppresses.
    if (policy != null && !policy.Enabled) return new List<DirectApp>();
    return DirectApps.Catalog
        .Where(a => Running(a, processes) && !Listed(prefs, a) && !PutOffNow(prefs, a.Id, now))
        .ToList();
  }

  /// <summary>
  /// Known app: offer the first candidate that was found installed and has
  /// verified executables. Candidate order decides, because first match wins.
  /// </summary>
  public static DirectBarLook Offer(IEnumerable<DirectApp> candidates, IEnumerable<DirectApps.Found> found, Func<DirectApps.Found, string[]> verified) {
    foreach (DirectApp app in candidates ?? new DirectApp[0]) {
      DirectApps.Found f = (found ?? new DirectApps.Found[0]).FirstOrDefault(x => x.App.Id == app.Id);
      if (f == null) continue;
      string[] exes;
      // A throwing verifier counts as no verified executables, and the next candidate is tried.
      try { exes = verified(f) ?? new string[0]; } catch { exes = new string[0]; }
      if (exes.Length > 0) return new DirectBarLook {
        Kind = DirectBarKind.Offer, Key = app.Id, Name = app.Name,
        Text = DirectCopy.Offer(app.Name), Paths = exes
      };
    }
    return null;
  }

  /// <summary>
  /// Unknown app: an unsigned install whose folder holds a running process and
  /// that is not already listed, put off, or recently hinted. Nothing here
  /// runs and nothing changes.
  /// </summary>
  public static DirectBarLook Guide(IEnumerable<DirectApps.Found> found, ICollection<string> processPaths, RoutingPrefs prefs, DirectPolicy policy, long now) {
    if (policy != null && !policy.Enabled) return null;
    prefs = prefs ?? new RoutingPrefs();
    List<string> remote = (processPaths ?? new string[0]).Where(p => !string.IsNullOrEmpty(p)).ToList();
    foreach (DirectApps.Found f in found ?? new DirectApps.Found[0]) {
      // Only unsigned catalog entries qualify. Signed apps go through Offer instead.
      if (f == null || f.App == null || f.App.Signers.Length > 0 || string.IsNullOrEmpty(f.Dir)) continue;
      if (Listed(prefs, f.App) || PutOffNow(prefs, f.App.Id, now)) continue;
      // A trailing backslash is forced so that "C:\App" does not match "C:\AppData\...".
      string dir = f.Dir.TrimEnd('\\') + "\\";
      Func<string, bool> inside = p => p.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
      if ((prefs.DirectApps ?? new List<string>()).Any(inside)) continue;
      // Hints are keyed by path, so any hinted path inside the install folder within the last week
      // suppresses the guide.
      if ((prefs.DirectHinted ?? new Dictionary<string, long>()).Any(h => inside(h.Key) && now >= h.Value && now - h.Value < PutOff)) continue;
      if (!remote.Any(inside)) continue;
      return new DirectBarLook {
        Kind = DirectBarKind.Guide, Key = f.App.Id, Name = f.App.Name,
        Text = DirectCopy.Guide(f.App.Name)
      };
    }
    return null;
  }

  /// <summary>A blocked-app mention of one of our own processes: guidance only.</summary>
  public static DirectBarLook HintLook(BlockedApp hint) {
    if (hint == null || string.IsNullOrEmpty(hint.Path)) return null;
    string name = DirectConnect.NameOf(hint.Path);
    return new DirectBarLook {
      Kind = DirectBarKind.Hint, Key = hint.Path.ToLowerInvariant(), Name = name,
      Text = DirectCopy.Hint(name), Paths = new[] { hint.Path }
    };
  }

  /// <summary>
  /// Precedence: corp-VPN conflict, then offer, then the user's own app, then hint.
  /// `seen` is a cached snapshot: nothing here runs ipconfig.
  /// </summary>
  public static DirectBarLook Pick(DirectConnect.Seen seen, bool connected, DirectBarLook offer, DirectBarLook hint, RoutingPrefs prefs, DirectPolicy policy, long now, DirectBarLook guide = null) {
    // The corp-VPN warning is checked before the policy switch, so it shows even when the direct
    // lane is disabled, but only while connected.
    if (connected && seen != null && seen.Corp.Any(c => c.Value))
      return new DirectBarLook { Kind = DirectBarKind.Full, Text = "公司 VPN 正在接管全部网络，Claude 会打不开。二选一：用 Claude 时先断开公司 VPN；要用公司 VPN 时先断开蜂速。" };
    if (policy != null && !policy.Enabled) return null;
    if (offer != null) {
      DirectApp a = DirectApps.Catalog.FirstOrDefault(x => x.Id == offer.Key);
      // The offer is checked again against current prefs, since it may have been built before the
      // user listed or dismissed the app.
      if (a != null && !Listed(prefs, a) && !PutOffNow(prefs, a.Id, now)) return offer;
    }
    if (guide != null && !PutOffNow(prefs, guide.Key, now)) return guide;
    // Only the first path is compared, and that is the single path HintLook sets.
    if (hint != null && hint.Paths.Length > 0 && !(prefs.DirectApps ?? new List<string>()).Contains(hint.Paths[0], StringComparer.OrdinalIgnoreCase))
      return hint;
    return null;
  }
}

/// <summary>
/// Keeps the AI service domains in the user's proxy bypass list, and in
/// NO_PROXY when a proxy variable is set, recording what was added so that
/// Restore removes exactly that.
/// </summary>
public static class ClaudeBypass {

  const string Internet = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";

  public static readonly string[] Domains = { "anthropic.com", "claude.ai", "claude.com", "openai.com", "chatgpt.com", "oaistatic.com", "oaiusercontent.com" };

  /// <summary>Each domain plus its wildcard subdomain spelling.</summary>
  static string[] OverrideEntries() {
    // For example, "claude.ai" gives "claude.ai" and "*.claude.ai", 14 entries in all.
    return Domains.SelectMany(d => new[] { d, "*." + d }).ToArray();
  }

  public static string DefaultPath {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "bypass.json"); }
  }

  /// <summary>True exactly while something of ours is applied awaiting removal.</summary>
  public static bool Pending() { return File.Exists(DefaultPath); }

  // The file is a record of plain domain strings and one flag: no secrets, not policy.
  public sealed class Saved {
    public List<string> Override = new List<string>();
    public List<string> NoProxy = new List<string>();
    // NO_PROXY was created by us (the user had none at first write), so removal
    // knows the variable is ours to delete rather than relics to keep.
    public bool NoProxyCreated;
  }

  static Saved Load() {
    // An unreadable or corrupt record yields an empty Saved, so Restore removes nothing and only
    // deletes the file.
    try { return new JavaScriptSerializer().Deserialize<Saved>(File.ReadAllText(DefaultPath)) ?? new Saved(); }
    catch { return new Saved(); }
  }

  static void Save(Saved s) {
    Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath));
    File.WriteAllText(DefaultPath, new JavaScriptSerializer().Serialize(s));
  }

  static List<string> Split(string v, char sep) {
    // Empty and whitespace-only parts are dropped, so ";;" or a missing value gives an empty list.
    string[] parts = (v ?? "").Split(sep);
    return parts.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
  }

  /// <summary>Idempotent: adds only what this registry is missing. True when something was written.</summary>
  public static bool Apply() {
    Saved saved = Load();
    bool wrote = false;

    using (RegistryKey I = Registry.CurrentUser.CreateSubKey(Internet)) {
      List<string> list = Split(I.GetValue("ProxyOverride", "") as string, ';');
      List<string> missing = OverrideEntries().Where(e => !list.Any(x => string.Equals(x, e, StringComparison.OrdinalIgnoreCase))).ToList();
      if (missing.Count > 0) {
        // New entries go before "<local>", so that entry stays last in the list as before.
        int at = list.FindIndex(x => x == "<local>");
        if (at < 0) list.AddRange(missing); else list.InsertRange(at, missing);
        I.SetValue("ProxyOverride", string.Join(";", list), RegistryValueKind.String);
        // The record grows across calls and never shrinks here, so Restore removes every entry
        // ever added, even after several Apply runs.
        foreach (string m in missing) if (!saved.Override.Contains(m)) saved.Override.Add(m);
        wrote = true;
      }
    }

    // NO_PROXY is only touched when a proxy variable is set for the user or machine.
    using (RegistryKey E = Registry.CurrentUser.CreateSubKey("Environment")) {
      // Either a user value, read unexpanded from the registry, or a machine value of any of the
      // six names counts. With none set, NO_PROXY is left untouched.
      if (ProxyVariables.Any(v => !string.IsNullOrWhiteSpace(E.GetValue(v, "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string)
          || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(v, EnvironmentVariableTarget.Machine)))) {
        object raw = E.GetValue("NO_PROXY", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        List<string> list = Split(raw as string, ',');
        // Leading dots and asterisks are stripped before comparing, so ".openai.com" or
        // "*.openai.com" already covers openai.com and nothing is added for it.
        List<string> missing = Domains.Where(d => !list.Any(x => string.Equals(x.TrimStart('.', '*'), d, StringComparison.OrdinalIgnoreCase))).ToList();
        if (missing.Count > 0) {
          // NoProxyCreated is set only on the first write, while nothing of ours is recorded yet.
          // A later Apply after the user deleted the variable must not claim a value the user may
          // have recreated.
          if (raw == null && saved.NoProxy.Count == 0) saved.NoProxyCreated = true;
          list.AddRange(missing);
          // An existing value keeps its kind, so a REG_EXPAND_SZ value that holds %VARIABLES%
          // stays expandable. A new value is a plain string.
          E.SetValue("NO_PROXY", string.Join(",", list), raw == null ? RegistryValueKind.String : E.GetValueKind("NO_PROXY"));
          foreach (string m in missing) if (!saved.NoProxy.Contains(m)) saved.NoProxy.Add(m);
          wrote = true;
        }
      }
    }

    // The record is saved only after a write, so the file's existence (Pending) means something
    // was applied.
    if (wrote) { Save(saved); Notify(saved.NoProxy.Count > 0); }
    return wrote;
  }

  /// <summary>Remove exactly what Apply recorded, nothing else; idempotent.</summary>
  public static void Restore() {
    if (!Pending()) return;
    Saved saved = Load();
    using (RegistryKey I = Registry.CurrentUser.OpenSubKey(Internet, true)) {
      if (I != null && saved.Override.Count > 0) {
        List<string> list = Split(I.GetValue("ProxyOverride", "") as string, ';');
        // The match ignores case and takes only exact entries. An entry the user typed that equals
        // one of ours is removed as well.
        list = list.Where(x => !saved.Override.Any(o => string.Equals(o, x, StringComparison.OrdinalIgnoreCase))).ToList();
        // An empty list deletes the value rather than leaving an empty string.
        if (list.Count == 0) I.DeleteValue("ProxyOverride", false); else I.SetValue("ProxyOverride", string.Join(";", list), RegistryValueKind.String);
      }
    }
    using (RegistryKey E = Registry.CurrentUser.OpenSubKey("Environment", true)) {
      if (E != null && saved.NoProxy.Count > 0) {
        object raw = E.GetValue("NO_PROXY", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (raw != null) {
          List<string> list = Split(raw as string, ',');
          list = list.Where(x => !saved.NoProxy.Any(o => string.Equals(o, x, StringComparison.OrdinalIgnoreCase))).ToList();
          // The variable is deleted only when it is empty and we created it. If the user had
          // NO_PROXY at first write, an empty value is written back instead of removing theirs.
          if (list.Count == 0 && saved.NoProxyCreated) E.DeleteValue("NO_PROXY", false); else E.SetValue("NO_PROXY", string.Join(",", list), E.GetValueKind("NO_PROXY"));
        }
      }
    }
    // The record goes only after both keys are handled. A missing key or an absent NO_PROXY still
    // ends the pending state.
    File.Delete(DefaultPath);
    Notify(saved.NoProxy.Count > 0);
  }

  static readonly string[] ProxyVariables = { "HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY", "http_proxy", "https_proxy", "all_proxy" };

  [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", CharSet = CharSet.Unicode)]
  static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);

  static void Notify(bool environment) {
    try { EnvCheck.RefreshInternetSettings(); } catch { }
    if (environment) {
      // Only NO_PROXY changes need the global environment-block notification.
      try { IntPtr r; SendMessageTimeout((IntPtr)0xffff, 0x1A, IntPtr.Zero, "Environment", 0x0002, 3000, out r); } catch { }
    }
  }
}
}
