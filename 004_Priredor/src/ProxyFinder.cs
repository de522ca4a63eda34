using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Priredor {
  // One definition of cloud-proxy software. The catalog holds identifiers only.
  public static class ProxyFinder {
    public static ProxyProduct Product(string id) {
      return id == null ? null : ProxySoftwareCatalog.Products.FirstOrDefault(p => p.Id == id);
    }

    static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Comparison ignores case. A null list matches nothing, and a null name never matches.
    /// </summary>
    static bool Listed(IEnumerable<string> list, string name) { return name != null && (list ?? new string[0]).Any(n => Same(n, name)); }
    // A name matches a prefix only when it is longer than the prefix.
    static bool Prefixed(IEnumerable<string> prefixes, string name) {
      // A bare prefix never matches, so a prefix like "Foo" only catches names such as "FooSvc".
      return name != null && (prefixes ?? new string[0]).Any(p => name.Length > p.Length && name.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    // A "%VAR%\rest\of\path" template belongs to a user profile when it starts at LocalAppData or AppData.
    public static bool UserFolder(string catalogPath) {
      // The comparison is ordinal and case-sensitive, so "%localappdata%\" is not treated as
      // per-user.
      return catalogPath.StartsWith("%LocalAppData%\\", StringComparison.Ordinal) ||
             catalogPath.StartsWith("%AppData%\\", StringComparison.Ordinal);
    }

    // Expand a "%VAR%\rest" template. Every segment is checked, so "%LocalAppData%\..\..\Public" cannot
    // come back looking like a path inside AppData.
    public static string Expand(IProxyHost host, string catalogPath, string sid) {
      if (catalogPath == null || !catalogPath.StartsWith("%", StringComparison.Ordinal)) return null;
      var end = catalogPath.IndexOf('%', 1);
      // end < 2 rejects "%%rest" (end == 1) and a template with no closing percent sign (end ==
      // -1), so the variable name is never empty.
      if (end < 2) return null;
      var root = host.Folder(catalogPath.Substring(1, end - 1), sid);
      if (string.IsNullOrEmpty(root)) return null;
      var parts = catalogPath.Substring(end + 1).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
      // A bare "%VAR%" with nothing after it yields null, so a template can never name an install
      // root itself.
      if (parts.Length == 0) return null;
      foreach (var p in parts) {
        // A segment that is "." or "..", has leading or trailing spaces, holds an invalid
        // file-name character or a forward slash rejects the whole template. This stops
        // "%AppData%\..\x" from climbing out of the expanded root.
        if (p == "." || p == ".." || p.Trim() != p || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || p.IndexOf('/') >= 0) return null;
        root = Path.Combine(root, p);
      }
      return root;
    }

    public static string Full(string path) {
      // An unresolvable path yields null, which every caller treats as not matching.
      try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); } catch { return null; }
    }
    public static bool Inside(string path, string folder) {
      var p = Full(path);
      var f = Full(folder);
      if (p == null || f == null || f.Length == 0) return false;
      // The appended separator keeps "C:\App" from matching "C:\AppData". Both sides are
      // normalised by Full, so a trailing slash on either side makes no difference.
      return Same(p, f) || p.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    // Priredor owns these paths; it never uninstalls them and never touches them.
    public static bool Own(IProxyHost host, string path) {
      // A null path counts as owned, so callers that guard with Own skip it rather than act on it.
      if (path == null) return true;
      return Inside(path, host.PriredorRoot) ||
             path.IndexOf("priredor", StringComparison.OrdinalIgnoreCase) >= 0 ||
             path.IndexOf("lanrera", StringComparison.Ordinal) >= 0;
    }
    // Nothing under the system directory is vendor cloud-proxy software.
    static bool InWindows(IProxyHost host, string path) { return Inside(path, host.SystemRoot); }

    public static bool ReparseChain(IProxyHost host, string path) {
      try {
        // This walks from the full path up to the drive root and checks every ancestor. One
        // reparse point anywhere in the chain makes the whole path unverifiable.
        for (var d = Path.GetFullPath(path); !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
          if (host.Reparse(d)) return true;
        return false;
      } catch {
        // A path that cannot be resolved is treated as unverifiable, which is the safe side to be on.
        return true;
      }
    }

    // A product directory counts only if it exists, is reached without reparse points, is not Priredor's or
    // the system's, and holds at least one of the product's own executables.
    public static bool FolderValid(IProxyHost host, ProxyProduct p, string folder) {
      try {
        // Any exception, including access denied, counts as invalid.
        if (folder == null || !Directory.Exists(folder) || ReparseChain(host, folder) || Own(host, folder) || InWindows(host, folder)) return false;
        return p.Processes.Any(exe => {
          var f = Path.Combine(folder, exe);
          // A product executable that is itself a reparse point does not validate the folder.
          return File.Exists(f) && !host.Reparse(f);
        });
      } catch {
        return false;
      }
    }

    // Whether the running folder of a portable client may be treated as that client's own folder: not a
    // drive root, not Priredor's or the system's, not a known install root or shared per-user area, not a
    // user shelf, and reached without reparse points.
    public static bool PortableFolderOk(IProxyHost host, string folder, string sid) {
      var dir = Full(folder);
      try {
        // Anything at the filesystem root must never be removed.
        if (string.IsNullOrEmpty(dir) || Directory.GetParent(dir) == null ||
            Path.GetPathRoot(dir) == dir + Path.DirectorySeparatorChar || Path.GetPathRoot(dir) == dir) return false;
      } catch {
        return false;
      }
      if (Own(host, dir) || InWindows(host, dir)) return false;

      // Not an install root and not a shared per-user area.
      foreach (var v in new[] { "ProgramFiles", "ProgramFiles(x86)", "ProgramData", "LocalAppData", "AppData" }) {
        var t = host.Folder(v, sid);
        // The roots themselves are refused for every variable. Only the machine-wide roots also
        // refuse everything beneath them (next loop), because per-user folders legitimately hold
        // portable clients.
        if (t != null && Same(Full(t), dir)) return false;
      }
      foreach (var v in new[] { "ProgramFiles", "ProgramFiles(x86)", "ProgramData" }) {
        var t = host.Folder(v, sid);
        if (t != null && Inside(dir, t)) return false;
      }
      var temp = host.Folder("LocalAppData", sid);
      // LocalAppData\Temp is refused only as an exact match, so a subfolder under Temp can still
      // pass.
      if (temp != null && Same(Full(Path.Combine(temp, "Temp")), dir)) return false;
      foreach (var s in host.Shelves(sid) ?? new List<string>())
        if (s != null && Same(Full(s), dir)) return false;
      if (ReparseChain(host, dir)) return false;
      return true;
    }

    // Where a folder sits, named after the user shelf that is the folder itself or its parent
    // (Desktop, Downloads, Documents); otherwise the folder's own name.
    public static string Where(IProxyHost host, string folder, string sid) {
      var shelves = host.Shelves(sid) ?? new List<string>();
      // The trailing ?? "" covers a folder at a drive root, where GetDirectoryName returns null.
      var parent = Full(Path.GetDirectoryName(Full(folder) ?? "") ?? "");
      foreach (var pair in new[] {
        new[] { "Desktop", "桌面" }, new[] { "Downloads", "下载" }, new[] { "Documents", "文档" }
      }) {
        // A shelf matches by its last path segment, so a shelf must be named exactly Desktop,
        // Downloads or Documents. It is accepted when it is the folder itself or the folder's
        // direct parent only.
        if (shelves.Any(s => s != null && Same(Path.GetFileName(Full(s)), pair[0]) &&
                            (Same(Full(s), Full(folder)) || Same(Full(s), parent))))
          return pair[1];
      }
      return Path.GetFileName(Full(folder) ?? "");
    }

    // Ports named in a proxy setting. Only 127.0.0.1, localhost and [::1] are recognised.
    public static List<int> LoopbackPorts(string setting) {
      var ports = new List<int>();
      if (string.IsNullOrWhiteSpace(setting)) return ports;
      foreach (Match m in Regex.Matches(setting,
        @"(?:127\.0\.0\.1|localhost|\[::1\]):(\d{1,5})(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) {
        int p;
        // Ports outside 1 to 65535 are dropped, so ":0" and ":99999" add nothing.
        if (int.TryParse(m.Groups[1].Value, out p) && p > 0 && p < 65536) ports.Add(p);
      }
      return ports;
    }

    // Whether the settings still point the OS proxy at anything: an enabled server or a PAC script.
    public static bool InetOn(ProxyInet i) {
      // A PAC script counts even while enable is 0, because the flag gates only the server.
      return i != null && ((i.enable != 0 && !string.IsNullOrWhiteSpace(i.server)) || !string.IsNullOrWhiteSpace(i.pac));
    }
    static List<int> InetPorts(ProxyInet i) {
      var ports = new List<int>();
      if (i == null) return ports;
      // The server string counts only while enable is set. The PAC URL is scanned regardless of
      // the flag.
      if (i.enable != 0) ports.AddRange(LoopbackPorts(i.server));
      ports.AddRange(LoopbackPorts(i.pac));
      return ports;
    }

    // Hives whose Run values are read: both machine views, plus the user's when a SID is given.
    public static IEnumerable<string> Hives(string sid) {
      var hives = new List<string> { "HKLM", "HKLM32" };
      if (sid != null) hives.Add(sid);
      return hives;
    }

    public static ProxyFound Find(IProxyHost host, ProxyProduct p, string sid, Snapshot s) {
      var f = new ProxyFound { Product = p, Sid = sid };

      // 1. Directories that really exist.
      foreach (var d in p.Dirs) {
        var folder = Expand(host, d, sid);
        // The duplicate check compares the raw path, but the stored value is the normalised one.
        if (FolderValid(host, p, folder) && !f.Folders.Any(x => Same(x, folder))) f.Folders.Add(Full(folder));
      }
      // An uninstaller counts only inside one of those directories.
      foreach (var raw in p.Uninstallers) {
        var file = Expand(host, raw, sid);
        // An uninstaller must sit directly in a validated folder, not in a subfolder of it.
        if (file == null || !f.Folders.Any(x => Same(Full(Path.GetDirectoryName(file)), x))) continue;
        try { if (File.Exists(file) && !host.Reparse(file)) f.Uninstallers.Add(file); } catch { /* unreadable: ignore */ }
      }

      // 2. Processes, joined to those directories by a full path under the directory. A name alone is never
      //    evidence.
      var selfPid = Process.GetCurrentProcess().Id;
      foreach (var proc in s.Processes) {
        if (proc == null || proc.Pid == selfPid || proc.Path == null) continue;
        // The image file name must equal the reported process name. A listed name running from a
        // differently named file is ignored.
        if (!Listed(p.Processes, proc.Name) || !Same(Path.GetFileName(proc.Path), proc.Name)) continue;
        if (Own(host, proc.Path) || InWindows(host, proc.Path)) continue;
        if (f.Folders.Any(x => Inside(proc.Path, x))) {
          f.Fronts.Add(proc);
        } else if (p.Portable) {
          // A portable client has no install directory; the folder it runs from is learned instead.
          f.Fronts.Add(proc);
          var dir = Full(Path.GetDirectoryName(proc.Path));
          if (dir != null && !f.Learned.Any(x => Same(x, dir))) f.Learned.Add(dir);
        }
      }
      // 3. Cores count only when they sit inside a known or learned folder, on top of the same
      //    path/name/ownership guards.
      foreach (var proc in s.Processes) {
        if (proc == null || proc.Pid == selfPid || proc.Path == null) continue;
        if (!Listed(p.Cores, proc.Name) || !Same(Path.GetFileName(proc.Path), proc.Name)) continue;
        if (Own(host, proc.Path) || InWindows(host, proc.Path)) continue;
        // Cores never teach a folder. They need a front process or a real install directory first,
        // so step 3 must run after step 2.
        if (!f.Folders.Concat(f.Learned).Any(x => Inside(proc.Path, x))) continue;
        f.Cores.Add(proc);
      }

      // 4. Services: the catalog's own names are certain. A prefix additionally needs the service program
      //    to live inside one of this product's directories.
      foreach (var svc in s.Services) {
        if (svc == null || svc.Name == null) continue;
        // An exact service name needs no path check. A prefix match below requires the service
        // program to live inside a validated folder and records "servicePrefixes" in Hits.
        if (Listed(p.Services, svc.Name)) { f.Services.Add(svc); continue; }
        if (!Prefixed(p.ServicePrefixes, svc.Name) || svc.Program == null) continue;
        if (!f.Folders.Any(x => Inside(svc.Program, x))) continue;
        f.Services.Add(svc);
        if (!f.Hits.Contains("servicePrefixes")) f.Hits.Add("servicePrefixes");
      }

      // 5. Launch entries, matched on the value name.
      foreach (var kv in s.Runs) {
        var hive = kv.Key;
        // Entries are keyed by hive and value name only. The command line stored in the value is
        // not inspected.
        foreach (var r in kv.Value) if (Listed(p.RunValues, r.Key) || Prefixed(p.RunValuePrefixes, r.Key)) f.Runs.Add(new KeyValuePair<string, string>(hive, r.Key));
      }

      // 6. Scheduled tasks by exact name or prefix.
      foreach (var t in s.Tasks) if (Listed(p.Tasks, t) || Prefixed(p.TaskPrefixes, t)) f.Tasks.Add(t);

      // 7. Network adapters by description or name.
      foreach (var n in s.Nics) if (n != null && (Listed(p.Adapters, n.Description) || Listed(p.Adapters, n.Name))) f.Nics.Add(n);

      // 8. Uninstall entries: publisher and display name together.
      foreach (var e in s.Entries) if (e != null && p.UninstallKeys.Any(k => string.Equals(k.DisplayName, e.DisplayName, StringComparison.Ordinal) &&
                                     string.Equals(k.Publisher, e.Publisher, StringComparison.Ordinal))) f.Keys.Add(e);

      // 9. A proxy only counts if one of the product's own processes is LISTENING on a loopback port the
      //    system proxy is configured for.
      var cores = new HashSet<int>(f.Fronts.Concat(f.Cores).Select(x => x.Pid));
      if (cores.Count > 0) {
        foreach (var port in InetPorts(s.Inet)) {
          int pid = 0;
          // A failed lookup leaves pid at 0, which never matches.
          try { pid = host.ListenerPid(port); } catch { }
          // The first matching port is enough, so the loop stops there.
          if (pid != 0 && cores.Contains(pid)) { f.Proxy = true; break; }
        }
      }

      // Hits keep only the kinds of evidence the product lists as unverified that were actually found.
      var has = new Dictionary<string, bool> {
        { "processes", f.Fronts.Count > 0 },
        { "cores", f.Cores.Count > 0 },
        { "dirs", f.Folders.Count > 0 },
        { "services", f.Services.Any(x => Listed(p.Services, x.Name)) },
        { "servicePrefixes", f.Hits.Contains("servicePrefixes") },
        { "uninstallers", f.Uninstallers.Count > 0 },
        { "uninstallKeys", f.Keys.Count > 0 },
        { "adapters", f.Nics.Count > 0 },
        { "runValues", f.Runs.Any(r => Listed(p.RunValues, r.Value)) },
        { "runValuePrefixes", f.Runs.Any(r => Prefixed(p.RunValuePrefixes, r.Value)) },
        { "tasks", f.Tasks.Any(t => Listed(p.Tasks, t)) },
        { "taskPrefixes", f.Tasks.Any(t => Prefixed(p.TaskPrefixes, t)) }
      };
      // The table is built before this clear because its "servicePrefixes" entry reads the marker
      // that step 4 put into Hits; clearing first would lose that evidence.
      f.Hits.Clear();
      // Only keys that the product lists as unverified and that were actually found survive.
      // Unknown keys are ignored, and a null Unverified list gives no hits.
      foreach (var k in (p.Unverified ?? new string[0])) {
        bool hit2;
        if (has.TryGetValue(k, out hit2) && hit2) f.Hits.Add(k);
      }
      return f;
    }

    // Every catalog product found on the machine, from one shared snapshot.
    public static List<ProxyFound> Scan(IProxyHost host, string sid) {
      var s = Snapshot.Take(host, sid);
      // All products share one snapshot, so the OS tables are read once per scan. Products with no
      // evidence are dropped.
      return ProxySoftwareCatalog.Products.Select(p => Find(host, p, sid, s)).Where(f => f.Any).ToList();
    }

    // Whether a process name (with or without ".exe") is one of the product's programs or cores.
    public static bool Owns(string id, string name) {
      var p = Product(id);
      if (p == null || string.IsNullOrEmpty(name)) return false;
      // ".exe" is appended only when it is missing, so "foo" and "foo.exe" match the same entry.
      var exe = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
      return Listed(p.Processes, exe) || Listed(p.Cores, exe);
    }

    // Whether a path may be launched as the product: one of its programs, a real file, not Priredor's or the
    // system's, and, unless the product is portable, inside one of its valid directories.
    public static bool LaunchOk(IProxyHost host, string id, string path, string sid) {
      var p = Product(id);
      if (p == null || path == null) return false;
      try {
        if (!Listed(p.Processes, Path.GetFileName(path)) || !File.Exists(path) || host.Reparse(path) || Own(host, path) || InWindows(host, path)) return false;
        // A portable product may be launched from anywhere that passes the guards above.
        if (p.Portable) return true;
        // Directories are re-expanded and revalidated at launch time, so a folder that disappeared
        // or became a reparse point since the scan is refused.
        return p.Dirs.Select(d => Expand(host, d, sid)).Any(d => d != null && FolderValid(host, p, d) && Inside(path, d));
      } catch {
        return false;
      }
    }

    /// <summary>
    /// The numbers are the Windows service start-type values 0 to 4. Unknown text maps to -1, the
    /// inverse of StartName, which returns null for unknown numbers.
    /// </summary>
    public static int StartType(string was) {
      switch (was) {
        case "Boot": return 0;
        case "System": return 1;
        case "Automatic": return 2;
        case "Manual": return 3;
        case "Disabled": return 4;
      }
      return -1;
    }

    public static string StartName(int start) {
      switch (start) {
        case 0: return "Boot";
        case 1: return "System";
        case 2: return "Automatic";
        case 3: return "Manual";
        case 4: return "Disabled";
        default: return null;
      }
    }

    public static bool ServiceName(ProxyProduct p, string name) {
      return Listed(p.Services, name) || Prefixed(p.ServicePrefixes, name);
    }
    public static bool RunName(ProxyProduct p, string name) {
      return Listed(p.RunValues, name) || Prefixed(p.RunValuePrefixes, name);
    }
    public static bool TaskName(ProxyProduct p, string name) {
      return Listed(p.Tasks, name) || Prefixed(p.TaskPrefixes, name);
    }

    public sealed class Snapshot {
      public List<ProxyProc> Processes;
      public List<ProxySvc> Services;
      public List<ProxyNic> Nics;
      public ProxyInet Inet;
      public List<ProxyUninstallEntry> Entries;
      // A read that fails yields an empty list, so one failed table does not void the whole snapshot.
      static List<T> Try<T>(Func<List<T>> f) { try { return f() ?? new List<T>(); } catch { return new List<T>(); } }
      public List<string> Tasks;
      public Dictionary<string, Dictionary<string, string>> Runs = new Dictionary<string, Dictionary<string, string>>();

      // One read of every OS table, shared by every product.
      public static Snapshot Take(IProxyHost host, string sid) {
        var s = new Snapshot();
        s.Processes = Try(() => host.Processes());
        s.Services = Try(() => host.Services());
        s.Nics = Try(() => host.Adapters());
        s.Entries = Try(() => host.UninstallEntries());
        s.Tasks = Try(() => host.Tasks());
        // Proxy settings are per user, so Inet stays null without a SID, and steps 9 and InetPorts
        // then find nothing.
        try { s.Inet = sid == null ? null : host.Internet(sid); } catch { }
        foreach (var hive in Hives(sid)) {
          Dictionary<string, string> r = null;
          try { r = host.RunValues(hive); } catch { }
          // Every hive from Hives gets an entry, empty when the read fails, so later lookups by
          // hive never miss.
          s.Runs[hive] = r ?? new Dictionary<string, string>();
        }
        return s;
      }
    }
  }
  public sealed class ProxyFoundItem {
    public string id;
    public bool running;
    public bool present;
    public bool paused;
    public Dictionary<string, object> parts;
    public string cleared;
    public string[] unverified;
    // The product's name, for the client's lists; null for an id the catalog lacks.
    public string App { get { var p = ProxyFinder.Product(id); return p == null ? null : p.Name; } }
  }
  public sealed class ProxyLeft {
    public string id;
    public string reason;
    public string step;
  }
  public sealed class ProxyCleaned {
    public string id;
    public string record;
  }

  public sealed class ProxyAsk {
    public string id;
    public string what;
    public string where;
  }

  public sealed class ProxyRecordInfo {
    public string record;
    public string id;
    public string at;
    public string why;
    public bool restorable;
  }

  public sealed class ProxyResult {
    public bool ok = true;
    public string error;
    public string token;
    public ProxyFoundItem[] found;
    public string[] paused;
    public string[] resumed;
    public string[] relaunch;
    public string[] restored;
    public ProxyLeft[] left;
    public ProxyCleaned[] cleaned;
    public ProxyAsk[] ask;
    public ProxyRecordInfo[] records;
  }

  // One reversible step of a clean.
  public sealed class ProxyStep {
    public string kind;
    public string name;
    public string from;
    public string to;
    public string hive;
    public string data;
    public string xml;
    public string by;
    public string was;
    public bool running;
    public ProxyInet proxy;
  }

  public sealed class ProxyRecord {
    public string record;
    public string id;
    public string op;
    public string at;
    public string user;
    public string restored;
    public List<ProxyStep> steps = new List<ProxyStep>();
  }
  public sealed class ProxyRecordFile
  {
    public int version = 1;
    public List<ProxyRecord> records = new List<ProxyRecord>();
  }
}
