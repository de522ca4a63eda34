/*
 * Gathers every proxy setting that could apply to requests for the URLs in Urls, and sorts the
 * proxy hosts it finds into what the caller should act on. Answers collects raw answers from
 * WinHTTP auto-proxy scripts and auto-detection, the user Internet Settings, user and machine
 * environment variables, and Chromium/Edge policy keys, plus SOCKS entries found in downloaded
 * scripts. Classify splits each answer with Proxies and Target into lowercase host and port pairs,
 * resolves them, and fills a ProxyVerdict. Loopback proxies are traced to the listening process
 * through Listener and ProcessPath. Live wires the real sources together, while Classify takes the
 * resolver and listener as delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.CSharp;
using System.Management;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text;
using System.Web.Script.Serialization;
using System.Drawing;
using Microsoft.Win32;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Windows.Forms;
using System.Media;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Timers;
namespace Priredor {
  public static class ProxyCheck {
    /// <summary>
    /// Compared after clearing the two low bits of an address, so a block of four consecutive
    /// addresses starting here is excluded from IsInternal.
    /// </summary>
    private const uint Tun = 0xAC130000u;
    public static readonly string[] Urls = { "https://claude.ai/", "https://api.anthropic.com/" };
    /// <summary>
    /// Each pair is a network value followed by its mask; an address matches when the address ANDed
    /// with the mask equals the value.
    /// </summary>
    private static readonly uint[][] Internal = {
      new uint[] { 0x0A000000u, 0xFF000000u },
      new uint[] { 0xAC100000u, 0xFFF00000u },
      new uint[] { 0xC0A80000u, 0xFFFF0000u },
      new uint[] { 0x64400000u, 0xFFC00000u }
    };
    /// <summary>
    /// Tokens that name a proxy type and are followed by the host token; a type beginning with
    /// SOCKS switches the default port from 80 to 1080.
    /// </summary>
    private static readonly HashSet<string> Keywords = new HashSet<string>(new[] { "PROXY", "HTTP", "HTTPS", "SOCKS", "SOCKS4", "SOCKS5" }, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Passed by reference to WinHttpGetProxyForUrl in ForUrlLegacy; ForUrlEx builds the same
    /// layout by hand in unmanaged memory instead.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct AutoProxyOptions {
      public uint dwFlags; public uint dwAutoDetectFlags; [MarshalAs(UnmanagedType.LPWStr)] public string lpszAutoConfigUrl;
      public IntPtr lpvReserved; public uint dwReserved; public bool fAutoLogonIfChallenged;
    }
    private struct IEConfig { public bool fAutoDetect; public IntPtr lpszAutoConfigUrl, lpszProxy, lpszProxyBypass; }
    private struct ProxyInfo { public uint dwAccessType; public IntPtr lpszProxy, lpszProxyBypass; }
    private delegate void StatusCallback(IntPtr handle, IntPtr context, int status, IntPtr info, int length);
    private struct ProxyResult { public int cEntries; public IntPtr pEntries; }
    /// <summary>
    /// Holds callbacks whose asynchronous request may still complete; entries are added and never
    /// removed, so they stay reachable for the life of the process.
    /// </summary>
    private static readonly List<StatusCallback> pending = new List<StatusCallback>();

    [DllImport("winhttp.dll", SetLastError = true)] private static extern bool WinHttpDetectAutoProxyConfigUrl(int flags, out IntPtr url);
    [DllImport("winhttp.dll", SetLastError = true)] private static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref IEConfig config);
    [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr WinHttpOpen(string agent, uint access, string proxy, string bypass, uint flags);
    [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool WinHttpGetProxyForUrl(IntPtr session, string url, ref AutoProxyOptions options, out ProxyInfo info);
    [DllImport("winhttp.dll")] private static extern bool WinHttpSetTimeouts(IntPtr handle, int resolve, int connect, int send, int receive);
    [DllImport("winhttp.dll")] private static extern bool WinHttpCloseHandle(IntPtr handle);
    [DllImport("winhttp.dll")] private static extern int WinHttpCreateProxyResolver(IntPtr session, out IntPtr resolver);
    [DllImport("winhttp.dll")] private static extern IntPtr WinHttpSetStatusCallback(IntPtr handle, StatusCallback callback, int flags, IntPtr reserved);
    [DllImport("winhttp.dll")] private static extern int WinHttpGetProxyForUrlEx(IntPtr resolver, IntPtr url, IntPtr options, IntPtr context);
    [DllImport("winhttp.dll")] private static extern int WinHttpGetProxyResult(IntPtr resolver, ref ProxyResult result);
    [DllImport("winhttp.dll")] private static extern void WinHttpFreeProxyResult(ref ProxyResult result);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr p);
    [DllImport("iphlpapi.dll")] private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process, int flags, System.Text.StringBuilder name, ref int size);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Packs the four IPv4 bytes big-endian, so bytes 1, 2, 3, 4 become 0x01020304. IPv6 and null
    /// addresses are never internal.
    /// </summary>
    public static bool IsInternal(IPAddress ip) {
      if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
      var b = ip.GetAddressBytes();
      uint v = (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | (uint)b[3];
      return (v & 0xFFFFFFFCu) != Tun && Internal.Any(m => (v & m[1]) == m[0]);
    }

    /// <summary>
    /// Each semicolon-separated entry may hold a type keyword then a host, or a bare host; for
    /// "PROXY a:8080; DIRECT; SOCKS5 b" the result is (a, 8080) and (b, 1080). Tuple equality is
    /// structural, so repeated targets are kept once.
    /// </summary>
    public static List<Tuple<string, int>> Proxies(string answer) {
      var result = new List<Tuple<string, int>>();
      foreach (string entry in (answer ?? "").Split(';')) {
        string[] tokens = entry.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < tokens.Length; i++) {
          if (string.Equals(tokens[i], "DIRECT", StringComparison.OrdinalIgnoreCase)) continue;
          bool socks = false;
          string text = tokens[i];
          if (Keywords.Contains(tokens[i])) {
            socks = tokens[i].StartsWith("SOCKS", StringComparison.OrdinalIgnoreCase);
            // A keyword with no following token ends the entry; the index is advanced so the host
            // token is not read again as its own entry.
            if (++i >= tokens.Length) break;
            text = tokens[i];
          }
          var target = Target(text, socks);
          if (target != null && !result.Contains(target)) result.Add(target);
        }
      }
      return result;
    }

    /// <summary>
    /// Strips an optional "type=" prefix, a scheme, any path and any user info, then splits host
    /// and port. For "socks=user@[::1]:9050/x" the prefix sets socks, the path and "user@" are cut,
    /// and the bracketed form yields ("::1", 9050).
    /// </summary>
    private static Tuple<string, int> Target(string text, bool socks) {
      string rest = text.Trim();
      int equal = rest.IndexOf('=');
      int scheme = rest.IndexOf("://", StringComparison.Ordinal);
      // The equals sign counts as a prefix only when it comes before any "://", so an "=" inside a
      // URL query is left alone.
      if (equal > 0 && (scheme < 0 || equal < scheme)) {
        socks |= rest.Substring(0, equal).StartsWith("socks", StringComparison.OrdinalIgnoreCase);
        rest = rest.Substring(equal + 1);
        scheme = rest.IndexOf("://", StringComparison.Ordinal);
      }
      if (scheme > 0) {
        socks |= rest.Substring(0, scheme).StartsWith("socks", StringComparison.OrdinalIgnoreCase);
        rest = rest.Substring(scheme + 3);
      }
      int slash = rest.IndexOf('/');
      if (slash >= 0) rest = rest.Substring(0, slash);
      int at = rest.LastIndexOf('@');
      if (at >= 0) rest = rest.Substring(at + 1);
      string host = rest;
      int port = socks ? 1080 : 80;
      if (rest.StartsWith("[")) {
        int close = rest.IndexOf(']');
        if (close < 0) return null;
        host = rest.Substring(1, close - 1);
        string tail = rest.Substring(close + 1);
        // A port that is present but not a plain unsigned number rejects the whole target rather
        // than falling back to the default.
        if (tail.StartsWith(":") && !int.TryParse(tail.Substring(1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out port)) return null;
      } else {
        // LastIndexOf is used so that only the text after the final colon is read as the port.
        int colon = rest.LastIndexOf(':');
        if (colon >= 0) {
          host = rest.Substring(0, colon);
          if (!int.TryParse(rest.Substring(colon + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out port)) return null;
        }
      }
      // Also rejects port 0, which is what a failed TryParse leaves behind.
      if (host.Length == 0 || port < 1 || port > 65535) return null;
      return Tuple.Create(host.ToLowerInvariant(), port);
    }

    /// <summary>
    /// Captures the host:port after a SOCKS, SOCKS4 or SOCKS5 keyword, either bracketed or made of
    /// letters, digits, dots and hyphens.
    /// </summary>
    private static readonly Regex SocksInScript = new Regex(@"\bSOCKS[45]?\s+(\[[0-9A-Fa-f:.]+\]:\d{1,5}|[A-Za-z0-9.\-]+:\d{1,5})", RegexOptions.IgnoreCase);

    /// <summary>
    /// A null answer, or a host that cannot be resolved, sets Unknown. Loopback proxies record the
    /// listening process path in Deny only when that path is in allowed, compared
    /// case-insensitively. Internal addresses go into Block as "address:port".
    /// </summary>
    public static ProxyVerdict Classify(IEnumerable<string> answers, Func<string, IPAddress[]> resolve, Func<int, string> listener, ICollection<string> allowed) {
      var verdict = new ProxyVerdict();
      foreach (string answer in answers ?? new string[0]) {
        if (answer == null) { verdict.Unknown = true; continue; }
        foreach (var proxy in Proxies(answer)) {
          IPAddress[] addresses;
          IPAddress ip;
          // Exact match works because Target has already lowercased the host.
          if (proxy.Item1 == "localhost") addresses = new[] {
            IPAddress.Loopback
          };
          else if (IPAddress.TryParse(proxy.Item1, out ip)) addresses = new[] {
            ip
          };
          else {
            // A missing resolver or one that throws is treated like a failed lookup and ends up as
            // Unknown.
            try { addresses = resolve != null ? resolve(proxy.Item1) : null; } catch { addresses = null; }
          }
          if (addresses == null || addresses.Length == 0) { verdict.Unknown = true; continue; }
          foreach (var address in addresses) {
            if (IPAddress.IsLoopback(address)) {
              string owner = null;
              // listener receives the proxy port; any exception leaves owner null, so nothing is
              // added to Deny.
              try { if (listener != null) owner = listener(proxy.Item2); } catch { }
              if (owner != null && allowed != null && allowed.Any(x => string.Equals(x, owner, StringComparison.OrdinalIgnoreCase)) && !verdict.Deny.Contains(owner, StringComparer.OrdinalIgnoreCase)) verdict.Deny.Add(owner);
            } else if (IsInternal(address)) {
              string key = address + ":" + proxy.Item2.ToString(System.Globalization.CultureInfo.InvariantCulture);
              if (verdict.Block.Contains(key)) continue;
              // Block holds at most four distinct entries; a fifth new one sets Unknown instead of
              // growing the list.
              if (verdict.Block.Count >= 4) verdict.Unknown = true; else verdict.Block.Add(key);
            }
            // A public address gives no network-level evidence of interception.
          }
        }
      }
      return verdict;
    }

    /// <summary>
    /// Runs Classify against the current machine, reading proxy settings through Answers, Resolve
    /// and Listener.
    /// </summary>
    public static ProxyVerdict Live(ICollection<string> allowed) {
      return Classify(Answers(), Resolve, Listener, allowed);
    }

    private static IPAddress[] Resolve(string host) {
      // Keeps IPv4 results plus loopback, so ::1 survives while other IPv6 addresses are dropped;
      // a lookup that throws returns null, which Classify counts as Unknown.
      try { return Dns.GetHostAddresses(host).Where(a => a.AddressFamily == AddressFamily.InterNetwork || IPAddress.IsLoopback(a)).ToArray(); }
      catch { return null; }
    }

    /// <summary>
    /// Entries may be null, from a failed script query, an unreadable script or a non-string
    /// registry value, and Classify reads each null as Unknown.
    /// </summary>
    private static List<string> Answers() {
      var sources = new List<string>();
      var ie = new IEConfig();
      bool detect = false;
      string configured = null;
      try {
        if (WinHttpGetIEProxyConfigForCurrentUser(ref ie)) {
          detect = ie.fAutoDetect;
          // Take also frees each WinHTTP string, so the proxy and bypass strings are passed to it
          // even though their values are discarded.
          configured = Take(ie.lpszAutoConfigUrl);
          Take(ie.lpszProxy);
          Take(ie.lpszProxyBypass);
        }
      } catch { }
      // The configured script can differ from the proxy used for a particular URL.
      if (!string.IsNullOrWhiteSpace(configured)) {
        // Both the per-URL WinHTTP answer and the SOCKS entries found in the script text itself
        // are recorded.
        foreach (var url in Urls) sources.Add(ForUrl(url, configured, false));
        sources.Add(ScriptAnswer(configured));
      }
      if (detect) {
        foreach (var url in Urls) sources.Add(ForUrl(url, null, true));
        // Asks WinHTTP directly for the auto-detected script URL so that script can also be
        // downloaded and scanned.
        string found = Detected();
        if (found != null) sources.Add(ScriptAnswer(found));
      }
      // Per-user Internet Settings.
      try {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings")) {
          // ProxyServer is added only while ProxyEnable is nonzero; its text may carry
          // "scheme=host:port" pairs, which Target handles.
          if (key != null && Convert.ToInt32(key.GetValue("ProxyEnable", 0)) != 0) sources.Add(key.GetValue("ProxyServer", "") as string);
        }
      } catch { }
      // Process-only environment settings are invisible to the process running this check.
      foreach (var name in new[] { "HTTPS_PROXY", "HTTP_PROXY", "ALL_PROXY" }) foreach (var target in new[] { EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine }) {
          string value = null; try { value = Environment.GetEnvironmentVariable(name, target); } catch { }
          if (!string.IsNullOrWhiteSpace(value)) sources.Add(value);
        }
      // Browser proxy policy overrides the user Internet Settings for Chromium/Edge.
      foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser }) foreach (var path in new[] { @"SOFTWARE\Policies\Google\Chrome", @"SOFTWARE\Policies\Microsoft\Edge" }) {
          try {
            using (var key = root.OpenSubKey(path)) {
              if (key == null) continue;
              string mode = (key.GetValue("ProxyMode", "") as string) ?? "";
              // Modes "direct" and "system" are skipped here; system settings are already read
              // above.
              if (string.Equals(mode, "direct", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "system", StringComparison.OrdinalIgnoreCase)) continue;
              string manual = key.GetValue("ProxyServer", "") as string;
              string script = key.GetValue("ProxyPacUrl", "") as string;
              if (!string.IsNullOrWhiteSpace(manual)) sources.Add(manual);
              if (!string.IsNullOrWhiteSpace(script)) {
                foreach (var url in Urls) sources.Add(ForUrl(url, script, false));
                sources.Add(ScriptAnswer(script));
              }
            }
          } catch { }
        }
      return sources;
    }

    /// <summary>
    /// Falls back to the synchronous WinHttpGetProxyForUrl when the asynchronous resolver entry
    /// points are not exported by winhttp.dll.
    /// </summary>
    private static string ForUrl(string url, string pac, bool detect) {
      try { return ForUrlEx(url, pac, detect); }
      catch (EntryPointNotFoundException) { return ForUrlLegacy(url, pac, detect); }
    }

    /// <summary>
    /// Returns the resolved proxies in the same "PROXY host:port; SOCKS host:port" form that
    /// Proxies parses, "DIRECT" when none are listed, or null on failure or after 8 seconds without
    /// completion.
    /// </summary>
    private static string ForUrlEx(string url, string pac, bool detect) {
      IntPtr session = IntPtr.Zero, resolver = IntPtr.Zero, options = IntPtr.Zero, location = IntPtr.Zero, address = IntPtr.Zero;
      var done = new ManualResetEvent(false);
      int statusError = 0;
      bool resolverOpened = false;
      StatusCallback callback = delegate(IntPtr handle, IntPtr context, int status, IntPtr info, int length) {
        // For status 0x00200000 the error code is read at offset IntPtr.Size within the info
        // block; any other status only signals completion.
        if (status == 0x00200000) try { statusError = Marshal.ReadInt32(info, IntPtr.Size); } catch { statusError = -1; }
        done.Set();
      };
      try {
        session = WinHttpOpen("Priredor", 1 /*pre-config*/, null, null, 0x10000000 /*async*/);
        if (session == IntPtr.Zero) return null;
        WinHttpSetTimeouts(session, 3000, 3000, 3000, 3000);
        if (WinHttpCreateProxyResolver(session, out resolver) != 0) return null;
        WinHttpSetStatusCallback(resolver, callback, 0x01200000 /*resolve complete or error*/, IntPtr.Zero);
        address = Marshal.StringToHGlobalUni(url);
        if (!detect) location = Marshal.StringToHGlobalUni(pac);
        // Allocate and pass the whole options structure.
        int size = IntPtr.Size == 8 ? 32 : 24;
        options = Marshal.AllocHGlobal(size);
        for (int i = 0; i < size; i += 4) Marshal.WriteInt32(options, i, 0);
        Marshal.WriteInt32(options, 0, detect ? 1 : 2);
        Marshal.WriteInt32(options, 4, detect ? 3 : 0);
        Marshal.WriteIntPtr(options, 8, location);
        Marshal.WriteInt32(options, size - 4, 1); // logon if challenged
        int result = WinHttpGetProxyForUrlEx(resolver, address, options, IntPtr.Zero);
        // A synchronous return means no callback is outstanding; a nonzero code is a failure.
        if (result != 997 /*ERROR_IO_PENDING*/) {
          resolverOpened = true;
          // With auto-detection, code 12180 means detection found nothing and is reported as
          // DIRECT rather than as an unknown.
          if (result != 0) return detect && result == 12180 ? "DIRECT" : null;
        }
        else if (!done.WaitOne(8000)) return null;
        resolverOpened = true;
        if (statusError != 0) return detect && statusError == 12180 ? "DIRECT" : null;
        var results = new ProxyResult();
        if (WinHttpGetProxyResult(resolver, ref results) != 0) return null;
        try {
          var found = new List<string>();
          // Stride of one result entry: 32 bytes on 64-bit and 20 on 32-bit. The proxy flag is
          // read at 0, the scheme at 8, the host pointer and the 16-bit port after them.
          int entry = IntPtr.Size == 8 ? 32 : 20;
          for (int i = 0; i < results.cEntries; i++) {
            IntPtr p = results.pEntries + i * entry;
            if (Marshal.ReadInt32(p, 0) == 0) { found.Add("DIRECT"); continue; }
            int protocol = Marshal.ReadInt32(p, 8);
            string host = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p, IntPtr.Size == 8 ? 16 : 12));
            int port = Marshal.ReadInt16(p, IntPtr.Size == 8 ? 24 : 16) & 0xFFFF;
            if (string.IsNullOrEmpty(host)) continue;
            // A scheme value of 4 is written as SOCKS and anything else as PROXY. A bare IPv6 host
            // is bracketed, so protocol 4, host "::1", port 1080 gives "SOCKS [::1]:1080".
            found.Add((protocol == 4 ? "SOCKS " : "PROXY ") + (host.Contains(":") && !host.StartsWith("[") ? "[" + host + "]" : host) + ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture));
          }
          return found.Count == 0 ? "DIRECT" : string.Join("; ", found);
        } finally { WinHttpFreeProxyResult(ref results); }
      }
      finally {
        // WinHTTP can invoke this callback after an asynchronous return has already
        // timed out.  Keep the delegate rooted; otherwise the unmanaged trampoline
        // can target a collected managed delegate.
        if (!resolverOpened) lock (pending) pending.Add(callback);
        // Handles are closed on every path, but the unmanaged options and string buffers are freed
        // only once the request is known to have finished; after a timeout or an early failure
        // they are left allocated.
        if (resolver != IntPtr.Zero) WinHttpCloseHandle(resolver);
        if (session != IntPtr.Zero) WinHttpCloseHandle(session);
        if (resolverOpened) {
          if (options != IntPtr.Zero) Marshal.FreeHGlobal(options);
          if (address != IntPtr.Zero) Marshal.FreeHGlobal(address);
          if (location != IntPtr.Zero) Marshal.FreeHGlobal(location);
        }
        GC.KeepAlive(callback);
      }
    }

    /// <summary>
    /// Synchronous path: access type 1 or an empty proxy string means no proxy, reported as
    /// "DIRECT".
    /// </summary>
    private static string ForUrlLegacy(string url, string pac, bool detect) {
      IntPtr session = IntPtr.Zero;
      try {
        session = WinHttpOpen("Priredor", 1 /*pre-config*/, null, null, 0);
        if (session == IntPtr.Zero) return null;
        WinHttpSetTimeouts(session, 3000, 3000, 3000, 3000);
        AutoProxyOptions options = new AutoProxyOptions {
          dwFlags = (uint)(detect ? 0x1 /*AUTO_DETECT*/ : 0x2 /*AUTO_CONFIG_URL*/),
          dwAutoDetectFlags = (uint)(detect ? 0x3 /*DHCP+DNS_A*/ : 0),
          lpszAutoConfigUrl = detect ? null : pac,
          fAutoLogonIfChallenged = true
        };
        ProxyInfo info;
        if (!WinHttpGetProxyForUrl(session, url, ref options, out info)) {
          int e = Marshal.GetLastWin32Error();
          return detect && e == 12180 /*ERROR_WINHTTP_AUTODETECTION_FAILED*/ ? "DIRECT" : null;
        }
        string proxy = Take(info.lpszProxy);
        Take(info.lpszProxyBypass);
        return info.dwAccessType == 1 || string.IsNullOrWhiteSpace(proxy) ? "DIRECT" : proxy;
      }
      catch { return null; }
      finally { if (session != IntPtr.Zero) WinHttpCloseHandle(session); }
    }

    /// <summary>
    /// Only SOCKS targets are extracted from script text; for a script containing "SOCKS5 h:1080"
    /// the answer is "SOCKS h:1080", and a script without any gives "DIRECT".
    /// </summary>
    public static string ScriptSocks(string script) {
      var found = SocksInScript.Matches(script ?? "").Cast<Match>().Select(m => "SOCKS " + m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      return found.Count == 0 ? "DIRECT" : string.Join("; ", found);
    }

    /// <summary>
    /// Downloads the script with 5-second timeouts and, for HTTP, with no proxy, then scans it
    /// through ScriptSocks. Bodies over 1,000,000 bytes and any failure give null.
    /// </summary>
    private static string ScriptAnswer(string url) {
      try {
        WebRequest request = WebRequest.Create(url);
        request.Timeout = 5000;
        if (request is HttpWebRequest) {
          ((HttpWebRequest)request).ReadWriteTimeout = 5000;
          request.Proxy = null;
        }
        using (WebResponse response = request.GetResponse())
        using (Stream stream = response.GetResponseStream())
        using (var memory = new MemoryStream()) {
          byte[] buffer = new byte[16384];
          int n;
          while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) {
            memory.Write(buffer, 0, n);
            if (memory.Length > 1000000) return null;
          }
          return ScriptSocks(Encoding.UTF8.GetString(memory.ToArray()));
        }
      }
      catch { return null; }
    }

    private static string Detected() {
      // Uses the same flag value 3 that ForUrlLegacy comments as DHCP plus DNS.
      try { IntPtr p; return WinHttpDetectAutoProxyConfigUrl(3, out p) ? Take(p) : null; } catch { return null; }
    }

    /// <summary>
    /// Copies the string and then releases it with GlobalFree, so a pointer must not be passed here
    /// twice.
    /// </summary>
    private static string Take(IntPtr p) {
      if (p == IntPtr.Zero) return null;
      try { return Marshal.PtrToStringUni(p); } finally { GlobalFree(p); }
    }

    /// <summary>
    /// Scans the IPv4 table first and then the IPv6 one, returning the image path of the first
    /// process listening on this port at a loopback or unspecified address.
    /// </summary>
    private static string Listener(int port) {
      foreach (int family in new[] { 2, 23 }) {
        int size = 0;
        // The first call with a null buffer only reports the needed size.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, 3 /*process table*/, 0);
        if (size <= 0) continue;
        IntPtr table = Marshal.AllocHGlobal(size);
        try {
          // continue still runs the finally block, so the table buffer is freed.
          if (GetExtendedTcpTable(table, ref size, false, family, 3, 0) != 0) continue;
          int count = Marshal.ReadInt32(table);
          int entry = family == 2 ? 24 : 56;
          for (int i = 0; i < count; i++) {
            IntPtr row = table + 4 + i * entry;
            int local = Marshal.ReadInt32(row, family == 2 ? 8 : 20);
            int pid = Marshal.ReadInt32(row, family == 2 ? 20 : 52);
            // The port sits in network byte order in the low 16 bits; memory bytes 1F 90 read as
            // 0x901F, and swapping gives 0x1F90, port 8080.
            int lport = ((local & 0xFF) << 8) | ((local >> 8) & 0xFF);
            // Process IDs 4 and below are skipped.
            if (lport != port || pid <= 4) continue;
            bool loopback;
            if (family == 2) {
              uint addr = (uint)Marshal.ReadInt32(row, 4);
              // The address is read in memory order, so its low byte is the first octet; zero is
              // the unspecified address.
              loopback = addr == 0 || (addr & 0xFF) == 127;
            } else {
              byte[] bytes = new byte[16]; Marshal.Copy(row, bytes, 0, 16);
              var ip = new IPAddress(bytes);
              loopback = IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.IPv6Any);
            }
            if (loopback) return ProcessPath(pid);
          }
        }
        finally { Marshal.FreeHGlobal(table); }
      }
      return null;
    }

    /// <summary>
    /// Opens the process with query-limited access; size comes back as the number of characters
    /// written, which trims the returned path. Null when the process cannot be opened or queried.
    /// </summary>
    internal static string ProcessPath(int pid) {
      IntPtr handle = OpenProcess(0x1000 /*QUERY_LIMITED_INFORMATION*/, false, pid);
      if (handle == IntPtr.Zero) return null;
      try {
        var name = new System.Text.StringBuilder(1024);
        int size = name.Capacity;
        return QueryFullProcessImageName(handle, 0, name, ref size) ? name.ToString(0, size) : null;
      }
      finally { CloseHandle(handle); }
    }
  }
}
