/*
 * Builds the JSON configuration for a local tunnelling engine and the command line for a separate
 * carrier client. The public Build overloads funnel into one private Build, which collects route
 * and DNS rules as dictionaries made by D, then adds the outbound(s) from TransportOutbound, probe
 * inbounds and a TUN inbound, and serializes the result. Rule order is meaningful: later steps
 * insert rules at fixed indexes or before the first rule whose outbound is "japan", so every
 * insert depends on the list built before it. When the chosen transport yields no outbound
 * (Carrier), a wireguard endpoint tagged "japan" is emitted instead; it reaches the server through
 * the UDP port that CarrierArguments asks the carrier client to forward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace Priredor {
  /// <summary>
  /// Stateless helper; every value it uses is a constant or comes from the ConnectPlan and Host
  /// passed in.
  /// </summary>
  public static class EngineConfig {
    public const string TunName = "priredor";
    public const string TunAddress = "172.19.0.1/30";
    public const string ProbeTarget = "1.0.0.1";
    public const string SpeedHost = "speed.cloudflare.com";
    public const string LocalDNS = "223.5.5.5";
    public const string UpdateDownloadDomain = "dl.vendor.example";
    public const int CarrierLocalPort = 51898;
    public const string CarrierPing = "2s";
    public const string GeositeURL = "https://rules.vendor.example/rules/geosite-cn.srs";
    public const string GeoipURL = "https://rules.vendor.example/rules/geoip-cn.srs";
    /// <summary>
    /// Base port for multi-entry probe inbounds: entry i listens on EntryProbePort + i, so with
    /// EntryMax 6 the range is 51900 to 51905.
    /// </summary>
    public const int EntryProbePort = 51900;
    public const int EntryMax = 6;
    /// <summary>
    /// Milliseconds passed as the urltest tolerance when several entries race.
    /// </summary>
    public const int EntryToleranceMs = 100;
    public const bool OfficeLanLocal = true;
    /// <summary>
    /// Used for down_mbps whenever ConnectPlan.DownMbps is 0.
    /// </summary>
    public const int Hy2DownMbps = 60;
    public const int Hy2DownMin = 10;
    public const int Hy2DownMax = 1000;
    public const int AltProbePort = 51897;
    public const int ApiTunnelPort = 51890;
    /// <summary>
    /// Matched as domain suffixes; traffic goes to the "japan" outbound and lookups to japan-dns.
    /// </summary>
    public static readonly string[] ProtectedClaudeDomains = { "anthropic.com", "claude.ai", "claude.com", "claudeusercontent.com" };
    public static readonly string[] ProtectedClaudeProcesses = { "claude.exe" };
    /// <summary>
    /// Routed to "local" by a rule appended after the protected-domain and protected-process rules.
    /// </summary>
    public static readonly string[] LocalOnlyRanges = {
      "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16", "224.0.0.0/4", "255.255.255.255/32",
      "fe80::/10", "fc00::/7", "ff00::/8"
    };
    /// <summary>
    /// Only used to reject STUN traffic from these processes.
    /// </summary>
    public static readonly string[] BrowserProcesses = {
      "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "opera.exe", "vivaldi.exe", "iexplore.exe",
      "360se.exe", "360chrome.exe", "QQBrowser.exe", "SogouExplorer.exe", "2345Explorer.exe", "liebao.exe", "Arc.exe"
    };
    /// <summary>
    /// Case-insensitive regexes over full executable paths, used as process_path_regex values.
    /// </summary>
    public static readonly string[] ProtectedClaudeApps = {
      @"(?i)^[A-Z]:\\Users\\[^\\]+\\AppData\\Local\\AnthropicClaude\\",
      @"(?i)^[A-Z]:\\Program Files\\WindowsApps\\Claude_[^\\]+__pzs8sxrjxfjjc\\"
    };
    public static readonly string[] ProtectedOpenAIDomains = {
      "openai.com", "chatgpt.com", "oaistatic.com", "oaiusercontent.com"
    };
    public static readonly string[] ProtectedOpenAIProcesses = {
      "codex.exe", "codex-x86_64-pc-windows-msvc.exe", "codex-aarch64-pc-windows-msvc.exe"
    };
    public static readonly string[] ProtectedOpenAIApps = {
      @"(?i)^[A-Z]:\\Program Files\\WindowsApps\\OpenAI\.[^\\]+\\",
      @"(?i)^[A-Z]:\\Users\\[^\\]+\\AppData\\Local\\Programs\\(ChatGPT|Codex)\\"
    };
    /// <summary>
    /// Rule keys that require the engine to look up the owning process; ByProcess scans for them to
    /// set find_process.
    /// </summary>
    private static readonly string[] ProcessKeys = { "process_name", "process_path", "process_path_regex" };

    /// <summary>
    /// Per-machine settings supplied by the caller; Build reads paths, exclusions and entry lines
    /// from it.
    /// </summary>
    public sealed class Host {
      public string TunName;
      public string InstallDir;
      public string WindowsDir;
      public string GeositePath;
      public string GeoipPath;
      public string LogPath;
      public string CachePath;
      public string CarrierBindInterface;
      public string[] SharedRoots;
      public string BrowserEngine;
      public string[] LanExclusions;
      public string[] DirectApps;
      public string[] PacBlock;
      public bool Corp;
      public bool OfficeLanOff;
      public LineSpec[] Entries;
      /// <summary>
      /// True when any direct app is configured or Corp is set; Build then turns off strict_route
      /// on the TUN inbound.
      /// </summary>
      public bool CorpMode { get { return (DirectApps != null && DirectApps.Length > 0) || Corp; } }
    }

    public static string CarrierArguments(LineSpec line) {
      return "client --websocket-ping-frequency " + CarrierPing + " --tls-sni-override " + Arg(line.TLSName)
        + " --tls-verify-certificate --http-headers \"Host: " + Arg(line.TLSName) + "\" --http-upgrade-path-prefix " + Arg(line.CarrierPath) + " -L \"udp://127.0.0.1:"
        + CarrierLocalPort + ":127.0.0.1:" + line.Port + "?timeout_sec=0\" wss://" + Arg(line.DialHost) + ":443";
    }

    /// <summary>
    /// Drops every double quote and whitespace character, e.g. "a b\"c" becomes "abc"; null stays
    /// null.
    /// </summary>
    private static string Arg(string s) {
      return s == null ? null : new string(s.Where(ch => ch != '"' && !char.IsWhiteSpace(ch)).ToArray());
    }

    /// <summary>
    /// Union of the line's Bypass CIDRs and each entry's, in first-seen order with exact-string
    /// duplicates dropped; line.Bypass must be non-null because the List constructor rejects null.
    /// </summary>
    public static string[] EntryBypass(LineSpec line, LineSpec[] entries) {
      var result = new List<string>(line.Bypass);
      if (entries != null)
        foreach (var e in entries)
          foreach (var b in e.Bypass)
            if (!result.Contains(b)) result.Add(b);
      return result.ToArray();
    }

    /// <summary>
    /// Turns a configured app path into a regex. Example: "C:\Tools\foo\bar.exe" gives a pattern
    /// for everything under C:\Tools\foo, while "C:\bar.exe" (parent is the drive root) gives an
    /// exact match anchored with $. h.SharedRoots and h.WindowsDir must be non-null.
    /// </summary>
    public static string AppPattern(string app, Host h) {
      var dir = Path.GetDirectoryName(app);
      // 根目录、共享顶级目录或系统目录下只锁到可执行文件本身，不覆盖整个目录树
      if (dir == null || Same(dir, Path.GetPathRoot(app)) || h.SharedRoots.Any(r => Same(dir, r)) || Same(dir, h.WindowsDir)
          || dir.StartsWith(h.WindowsDir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
        return "(?i)^" + Escape(app) + "$";
      return DirectoryPattern(dir);
    }

    /// <summary>
    /// Trims trailing backslashes then appends exactly one escaped separator, so "C:\App" and
    /// "C:\App\" give the same pattern and it does not match a sibling such as "C:\AppX".
    /// </summary>
    public static string DirectoryPattern(string dir) {
      return "(?i)^" + Escape(dir.TrimEnd('\\')) + @"\\";
    }

    /// <summary>
    /// Case-insensitive and ignores trailing backslashes; a null b is never equal, a null a would
    /// throw.
    /// </summary>
    private static bool Same(string a, string b) {
      return b != null && string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefixes each regex metacharacter with a backslash; backslash is in the set, so every path
    /// separator becomes "\\".
    /// </summary>
    private static string Escape(string s) {
      var sb = new StringBuilder();
      foreach (var c in s) {
        if ("\\.+*?()|[]{}^$".IndexOf(c) >= 0) sb.Append('\\');
        sb.Append(c);
      }
      return sb.ToString();
    }

    public static string TraceExit(string body) {
      if (body == null) return null;
      var lines = body.Split('\n');
      var item = lines.FirstOrDefault(l => l.StartsWith("ip=", StringComparison.Ordinal));
      if (item == null) return null;
      var value = item.Substring(3).Trim();
      IPAddress ip; return IPAddress.TryParse(value, out ip) && ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString() == value ? value : null;
    }

    /// <summary>
    /// Each of these three getters allocates a fresh array, the first list followed by the second.
    /// </summary>
    public static string[] ProtectedDomains { get { return ProtectedClaudeDomains.Concat(ProtectedOpenAIDomains).ToArray(); } }
    public static string[] ProtectedProcesses { get { return ProtectedClaudeProcesses.Concat(ProtectedOpenAIProcesses).ToArray(); } }
    public static string[] ProtectedApps { get { return ProtectedClaudeApps.Concat(ProtectedOpenAIApps).ToArray(); } }

    /// <summary>
    /// Builds with Transport.Carrier; TransportOutbound returns null for it, so the output carries
    /// the wireguard endpoint.
    /// </summary>
    public static string Build(ConnectPlan p, bool carrier, Host h) {
      return Build(p, Transport.Carrier, h);
    }

    /// <summary>
    /// Returns the outbound for one transport, or null for Carrier; throws
    /// ArgumentException("invalid_tunnel_settings") when TransportSpecs.Valid rejects the settings.
    /// For CdnWs, cdnIP must also be one of w.ips; it becomes the server while w.host is the Host
    /// header and SNI.
    /// </summary>
    public static Dictionary<string, object> TransportOutbound(Transport t, TunnelSettings s, LineSpec line, string tag = "japan", int downMbps = Hy2DownMbps, string cdnIP = null) {
      if (t == Transport.CdnWs) {
        var w = s.cdnws;
        if (!TransportSpecs.Valid(w, line) || cdnIP == null || Array.IndexOf(w.ips, cdnIP) < 0) throw new ArgumentException("invalid_tunnel_settings");
        var transport = D("type", "ws", "path", w.path, "headers", D("Host", w.host));
        var vless = D("type", "vless", "tag", tag, "server", cdnIP, "server_port", w.port, "uuid", w.uuid, "transport", transport);
        // TLS is added unless w.tls is explicitly false; null counts as enabled.
        if (w.tls == null || w.tls == true)
          vless["tls"] = D("enabled", true, "server_name", w.host, "alpn", new[] { "http/1.1" }, "utls", D("enabled", true, "fingerprint", "chrome"));
        return vless;
      }
      if (t == Transport.Hy2) {
        var x = s.hy2;
        if (!TransportSpecs.Valid(x, line)) throw new ArgumentException("invalid_tunnel_settings");
        return D(
          "type", "hysteria2", "tag", tag, "server", line.DialHost, "server_port", x.port, "password", x.password,
          "obfs", D("type", "salamander", "password", x.obfs_password), "down_mbps", downMbps,
          "tls", D("enabled", true, "server_name", x.sni, "alpn", new[] { "h3" }, "certificate_public_key_sha256", new[] { x.cert_sha256 }));
      }
      if (t == Transport.Reality) {
        var x = s.reality;
        if (!TransportSpecs.Valid(x, line)) throw new ArgumentException("invalid_tunnel_settings");
        return D(
          "type", "vless", "tag", tag, "server", line.DialHost, "server_port", DrillPort(line, x.port), "uuid", x.uuid, "flow", "xtls-rprx-vision",
          "tls", D("enabled", true, "server_name", x.sni, "utls", D("enabled", true, "fingerprint", "chrome"), "reality", D("enabled", true, "public_key", x.public_key, "short_id", x.short_id)));
      }
      return null; // Carrier 内层固定走 wireguard 端点，不走这里
    }

    private static int DrillPort(LineSpec line, int port) {
      return port;
    }

    /// <summary>
    /// alt and alternates cannot be combined; the private Build throws if both are given.
    /// </summary>
    public static string Build(ConnectPlan p, Transport transport, Host h) { return Build(p, transport, h, (Transport?)null); }
    public static string Build(ConnectPlan p, Transport transport, Host h, Transport? alt) { return Build(p, transport, h, alt, null); }
    public static string Build(ConnectPlan p, Transport transport, Host h, Alternate[] alternates) { return Build(p, transport, h, null, alternates); }

    /// <summary>
    /// Builds the rule lists, then outbounds and inbounds, then the final config. Any invalid
    /// combination of transport, alt, alternates and entries throws
    /// ArgumentException("invalid_tunnel_settings").
    /// </summary>
    private static string Build(ConnectPlan p, Transport transport, Host h, Transport? alt, Alternate[] alternates) {
      var carrier = transport == Transport.Carrier;
      // "ai" is treated as "global"; only "full" makes the route final "japan", every other mode
      // falls back to "local".
      var mode = p.Routing.mode == "ai" ? "global" : p.Routing.mode;
      var ownDir = new[] { DirectoryPattern(h.InstallDir) };
      // p.Routing.apps are sent through the tunnel, not direct: see the rules added where
      // bypassApps is non-empty.
      var bypassApps = p.Routing.apps.Select(a => AppPattern(a, h)).ToArray();
      var line = p.Line;
      var address = p.Settings.address;
      // Sniffing comes first so later domain rules can see sniffed names. Entries are only merged
      // into the bypass list when more than one is configured.
      var routeRules = new List<object> {
        D("action", "sniff"),
        D("protocol", "dns", "action", "hijack-dns"),
        D("ip_cidr", EntryBypass(line, h.Entries != null && h.Entries.Length > 1 ? h.Entries : null), "outbound", "local"),
        D("domain", new[] { UpdateDownloadDomain }, "outbound", "local"),
        D("ip_cidr", new[] { line.Dns + "/32" }, "outbound", "japan"),
        D("ip_cidr", new[] { ProbeTarget + "/32" }, "domain", new[] { SpeedHost }, "outbound", "japan"),
        D("process_path_regex", ownDir, "outbound", "japan"),
        D("domain_suffix", ProtectedDomains, "outbound", "japan"),
        D("process_path_regex", ProtectedApps, "outbound", "japan"),
        D("process_name", ProtectedProcesses, "outbound", "japan"),
      };
      // NTP 对时始终直连
      routeRules.Insert(2, D("network", new[] { "udp" }, "port", new[] { 123 }, "outbound", "local"));
      // Inserted right after the first ip_cidr rule; with [sniff, hijack-dns, NTP, bypass, ...]
      // that is index 4, just after the bypass rule.
      var cdnAddresses = TransportPlan.CdnWsAddresses(p.Settings, line);
      if (cdnAddresses.Length > 0)
        routeRules.Insert(routeRules.FindIndex(r => ((Dictionary<string, object>)r).ContainsKey("ip_cidr")) + 1,
          D("ip_cidr", cdnAddresses.Select(a => a + "/32").ToArray(), "outbound", "local"));
      // Index 2 puts the browser engine rule ahead of both the NTP and bypass rules.
      if (!string.IsNullOrEmpty(h.BrowserEngine))
        routeRules.Insert(2, D("process_path", new[] { h.BrowserEngine }, "outbound", "local"));
      // The update domain resolves locally; protected domains, apps and the engine's own directory
      // resolve through japan-dns.
      var dnsRules = new List<object> {
        D("domain", new[] { UpdateDownloadDomain }, "server", "local-dns"),
        D("domain_suffix", ProtectedDomains, "server", "japan-dns"),
        D("process_path_regex", ProtectedApps, "server", "japan-dns"),
        D("process_name", ProtectedProcesses, "server", "japan-dns"),
        D("process_path_regex", ownDir, "server", "japan-dns"),
      };
      // 局域网、链路本地与组播地址直连
      routeRules.Add(D("ip_cidr", LocalOnlyRanges, "outbound", "local"));
      // ai_domains must be non-null, as Length is read directly.
      if (p.Routing.ai_domains.Length > 0) {
        routeRules.Add(D("domain_suffix", p.Routing.ai_domains, "outbound", "japan"));
        dnsRules.Add(D("domain_suffix", p.Routing.ai_domains, "server", "japan-dns"));
      }
      // Each expression is parsed by CorpNetworks.Endpoint into an address and port, and that
      // exact pair is rejected.
      foreach (var expr in h.PacBlock ?? new string[0]) {
        var ep = CorpNetworks.Endpoint(expr);
        routeRules.Add(D("ip_cidr", new[] { ep.Item1 + "/32" }, "port", new[] { ep.Item2 }, "action", "reject"));
      }
      // 指定进程强制直连
      if (h.DirectApps != null && h.DirectApps.Length > 0)
        routeRules.Add(D("process_path", h.DirectApps, "outbound", "local"));
      // 未关闭办公网段开关时，办公网段直连
      if (!h.OfficeLanOff)
        routeRules.Add(D("ip_cidr", CorpNetworks.Ranges, "outbound", "local"));
      routeRules.Add(D("protocol", new[] { "stun" }, "process_name", BrowserProcesses, "action", "reject"));
      // Entries that DirectList.IsAddress accepts become CIDRs; everything else is treated as a
      // domain suffix resolved by local-dns.
      var directRaw = p.Routing.direct_list ?? new string[0];
      var dkeys = directRaw.Where(e => !DirectList.IsAddress(e)).ToArray();
      var dcidrs = directRaw.Where(DirectList.IsAddress).Select(DirectList.Cidr).ToArray();
      if (dkeys.Length > 0) {
        routeRules.Add(D("domain_suffix", dkeys, "outbound", "local"));
        dnsRules.Add(D("domain_suffix", dkeys, "server", "local-dns"));
      }
      if (dcidrs.Length > 0)
        routeRules.Add(D("ip_cidr", dcidrs, "outbound", "local"));
      // Mainland rule sets apply in global mode always, and in full mode only when the line has
      // MainlandDirect.
      var mainlandGeo = mode == "global" || (mode == "full" && line.MainlandDirect);
      if (mainlandGeo) dnsRules.Add(D("rule_set", new[] { "geosite-cn" }, "server", "local-dns"));
      if (mainlandGeo) {
        routeRules.Add(D("rule_set", new[] { "geosite-cn" }, "outbound", "local"));
        routeRules.Add(D("rule_set", new[] { "geoip-cn" }, "outbound", "local"));
      }
      // Selects rules whose outbound is "japan".
      Func<object, bool> toLine = (object r) => { object o; return ((Dictionary<string, object>)r).TryGetValue("outbound", out o) && (string)o == "japan"; };
      // Snapshot of every tunnelled rule so far, each copied without its outbound and narrowed to
      // UDP/443; rules added later (such as bypassApps) are not included.
      var stunRules = routeRules.Where(toLine).Select(r => {
        var copy = new Dictionary<string, object>((Dictionary<string, object>)r, StringComparer.Ordinal);
        copy.Remove("outbound");
        copy["network"] = new[] { "udp" };
        copy["port"] = new[] { 443 };
        return copy;
      }).ToArray();
      // The OR rule rejects UDP/443 to tunnelled destinations and goes just before the first
      // "japan" rule, which always exists because the base list contains several.
      routeRules.Insert(routeRules.FindIndex(r => toLine(r)), D("type", "logical", "mode", "or", "rules", stunRules, "action", "reject", "no_drop", true));
      // UDP/443 is rejected before the same apps are sent to "japan", so only their other traffic
      // uses the tunnel.
      if (bypassApps.Length > 0) {
        routeRules.Add(D("process_path_regex", bypassApps, "network", new[] { "udp" }, "port", new[] { 443 }, "action", "reject", "no_drop", true));
        routeRules.Add(D("process_path_regex", bypassApps, "outbound", "japan"));
        dnsRules.Add(D("process_path_regex", bypassApps, "server", "japan-dns"));
      }
      // 全局模式下拒绝其余 UDP/443
      if (mode == "full") {
        routeRules.Add(D("network", new[] { "udp" }, "port", new[] { 443 }, "action", "reject", "no_drop", true));
      }
      // The wireguard peer is the local carrier port, so wireguard packets travel inside the
      // carrier's websocket.
      var peer = D(
        "address", "127.0.0.1", "port", CarrierLocalPort, "public_key", p.Settings.server_public_key,
        "allowed_ips", new[] { "0.0.0.0/0" }, "persistent_keepalive_interval", 25);
      var endpoint = D(
        "type", "wireguard",
        "tag", "japan",
        "address", new[] { address },
        "private_key", p.PrivateKey,
        "mtu", 1280,
        "peers", new[] { peer });
      // Binding to an interface applies only to Carrier.
      if (carrier && h.CarrierBindInterface != null)
        endpoint["bind_interface"] = h.CarrierBindInterface;
      var outbound = TransportOutbound(transport, p.Settings, line, "japan", p.DownMbps == 0 ? Hy2DownMbps : p.DownMbps, p.CdnIP);
      var extra = (Dictionary<string, object>)null;
      // alt must differ from the main transport, cannot be Carrier or CdnWs, and needs a real main
      // outbound. Its three rules at indexes 1 to 3 let alt-in reach only ProbeTarget or SpeedHost
      // on TCP/443 via "alt" and reject everything else from alt-in.
      if (alt != null) {
        if (alt == transport || alt == Transport.Carrier || alt == Transport.CdnWs || outbound == null)
          throw new ArgumentException("invalid_tunnel_settings");
        extra = TransportOutbound(alt.Value, p.Settings, line, "alt", p.DownMbps == 0 ? Hy2DownMbps : p.DownMbps);
        routeRules.Insert(1, D("inbound", new[] { "alt-in" }, "ip_cidr", new[] { ProbeTarget + "/32" }, "port", new[] { 443 },
          "network", new[] { "tcp" }, "outbound", "alt"));
        routeRules.Insert(2, D("inbound", new[] { "alt-in" }, "domain", new[] { SpeedHost }, "port", new[] { 443 },
          "network", new[] { "tcp" }, "outbound", "alt"));
        routeRules.Insert(3, D("inbound", new[] { "alt-in" }, "action", "reject"));
      }
      // 备用线路：每条各用一个本地探测端口和独立出站，最多 5 条
      var altInbounds = new List<object>();
      var altOutbounds = new List<object>();
      // Alternates need a CdnWs main outbound, no alt and at most 5 items. Each port must lie in
      // 1024 to 65535 and be unique, and each item must be Reality or CdnWs on a different IP from
      // the main one.
      if (alternates != null && alternates.Length > 0) {
        if (alt != null || transport != Transport.CdnWs || outbound == null || alternates.Length > 5)
          throw new ArgumentException("invalid_tunnel_settings");
        for (var i = 0; i < alternates.Length; i++) {
          var a = alternates[i];
          if (a.Port < 1024 || a.Port > 65535 || alternates.Take(i).Any(b => b.Port == a.Port)
              || !(a.Transport == Transport.CdnWs && a.CdnIP != p.CdnIP || a.Transport == Transport.Reality))
            throw new ArgumentException("invalid_tunnel_settings");
          var tag = "alt-in" + i.ToString(CultureInfo.InvariantCulture);
          var atag = "alt" + i.ToString(CultureInfo.InvariantCulture);
          var cdnIp = a.Transport == Transport.CdnWs ? a.CdnIP : null;
          var aoutbound = TransportOutbound(a.Transport, p.Settings, line, atag, p.DownMbps == 0 ? Hy2DownMbps : p.DownMbps, cdnIp);
          if (aoutbound == null) throw new ArgumentException("invalid_tunnel_settings");
          altOutbounds.Add(aoutbound);
          altInbounds.Add(D("type", "socks", "tag", tag, "listen", "127.0.0.1", "listen_port", a.Port));
          // Pairs go to 1+2i and 2+2i so they stay ordered: i=0 uses 1 and 2, i=1 uses 3 and 4.
          routeRules.Insert(1 + i * 2, D("inbound", new[] { tag }, "ip_cidr", new[] { ProbeTarget + "/32" }, "port", new[] { 443 },
            "network", new[] { "tcp" }, "outbound", atag));
          routeRules.Insert(2 + i * 2, D("inbound", new[] { tag }, "action", "reject"));
        }
      }
      // Only Reality without alt or alternates, and at most EntryMax entries. Every entry must
      // share Host and Exit with the line, and DialHost values must be distinct.
      if (h.Entries != null && h.Entries.Length > 1) {
        // 多入口 Reality：每个入口各一个本地探测端口和独立出站
        if (transport != Transport.Reality || alt != null || altOutbounds.Count > 0 || outbound == null
            || h.Entries.Length > EntryMax) throw new ArgumentException("invalid_tunnel_settings");
        // Entries are grouped by whether Via is set, matching entry 0; entry 0 is always eligible,
        // so eligible[0] is 0.
        var viaCount = h.Entries[0].Via != null ? 1 : 0;
        var eligible = new List<int>();
        for (var i = 0; i < h.Entries.Length; i++) {
          var e = h.Entries[i];
          // 入口必须与主线路同主机、同出口，且拨号地址互不重复
          if (e == null || e.Host != line.Host || e.Exit != line.Exit
              || h.Entries.Take(i).Any(x => x.DialHost == e.DialHost)) throw new ArgumentException("invalid_tunnel_settings");
          if ((e.Via != null ? 1 : 0) == viaCount) eligible.Add(i);
        }
        // 与首个入口同类的入口达 2 条时组成 urltest 竞速，否则首个同类入口直接作为主出站
        var premium = eligible.Count >= 2;
        var tags = new List<string>();
        for (var i = 0; i < h.Entries.Length; i++) {
          var e = h.Entries[i];
          var tag = "entry-in" + i.ToString(CultureInfo.InvariantCulture);
          // Example: Via null, set, null gives eligible [0, 2], so premium is true and entry0 and
          // entry2 race while entry1 keeps only its probe port 51901. Via null, set gives eligible
          // [0], so entry 0 becomes "japan" directly.
          var etag = !premium && i == eligible[0] ? "japan" : "entry" + i.ToString(CultureInfo.InvariantCulture);
          if (etag == "japan") outbound = TransportOutbound(Transport.Reality, p.Settings, e, "japan", p.DownMbps == 0 ? Hy2DownMbps : p.DownMbps);
          else altOutbounds.Add(TransportOutbound(Transport.Reality, p.Settings, e, etag, p.DownMbps == 0 ? Hy2DownMbps : p.DownMbps));
          if (premium && (e.Via != null ? 1 : 0) == viaCount) tags.Add(etag);
          altInbounds.Add(D("type", "socks", "tag", tag, "listen", "127.0.0.1", "listen_port", EntryProbePort + i));
          routeRules.Insert(1 + i * 2, D("inbound", new[] { tag }, "ip_cidr", new[] { ProbeTarget + "/32" }, "port", new[] { 443 },
            "network", new[] { "tcp" }, "outbound", etag));
          routeRules.Insert(2 + i * 2, D("inbound", new[] { tag }, "action", "reject"));
        }
        // Replaces the main outbound with a urltest named "japan" over the matching entries, with
        // a 8760h interval and a slightly longer idle timeout.
        if (premium) {
          outbound = D("type", "urltest", "tag", "japan", "outbounds", tags.ToArray(),
            "url", "https://" + ProbeTarget + "/cdn-cgi/trace", "interval", "8760h", "tolerance", EntryToleranceMs,
            "idle_timeout", "8761h", "interrupt_exist_connections", false);
        }
      }
      // api-in 入站只放行 API 地址的 TCP/443，经隧道出站
      routeRules.Insert(1, D("inbound", new[] { "api-in" }, "ip_cidr", JapanLines.ApiAddresses(DateTime.UtcNow).Select(a => a + "/32").ToArray(), "port", new[] { 443 },
        "network", new[] { "tcp" }, "outbound", "japan"));
      // Inserted last at indexes 1 and 2, so the api-in rules sit ahead of every probe rule; the
      // allowed addresses come from JapanLines.ApiAddresses for the current UTC time.
      routeRules.Insert(2, D("inbound", new[] { "api-in" }, "action", "reject"));
      // The two /1 routes together cover all IPv4 addresses.
      var tun = D(
        "type", "tun",
        "tag", "tun-in",
        "interface_name", h.TunName ?? TunName,
        "address", new[] { TunAddress },
        "auto_route", true,
        "route_address", new[] { "0.0.0.0/1", "128.0.0.0/1" },
        // 公司网络模式下关闭严格路由
        "strict_route", !h.CorpMode,
        "stack", "system");
      // LAN exclusions plus InternalBuild.Direct addresses as /32; the key is left out when both
      // are empty.
      var lan = (h.LanExclusions ?? new string[0]).Concat(InternalBuild.Direct.Select(a => a + "/32")).ToArray();
      if (lan.Length > 0) tun["route_exclude_address"] = lan;
      var config = D(
        "log", D("level", "warn", "output", h.LogPath, "timestamp", true),
        "dns", D(
          "servers", new object[] {
            D("type", "udp", "tag", "local-dns", "server", LocalDNS),
            D("type", "https", "tag", "japan-dns", "server", "1.1.1.1", "detour", "japan")
          },
          "rules", dnsRules.ToArray(),
          "final", "japan-dns",
          "strategy", "ipv4_only",
          "reverse_mapping", true,
          "optimistic", true),
        "experimental", D("cache_file", D("enabled", true, "path", h.CachePath ?? Path.Combine(Path.GetDirectoryName(h.LogPath) ?? "", "engine-cache.db"), "store_dns", true)),
        "inbounds", (extra != null ? new object[] { tun, D("type", "socks", "tag", "alt-in", "listen", "127.0.0.1", "listen_port", AltProbePort) } as IEnumerable<object> : new object[] { tun }).Concat(altInbounds).Concat(new object[] { D("type", "socks", "tag", "api-in", "listen", "127.0.0.1", "listen_port", ApiTunnelPort) }).ToArray(),
        "outbounds", (outbound != null ? (extra != null ? new object[] { D("type", "direct", "tag", "local"), outbound, extra } as IEnumerable<object> : new object[] { D("type", "direct", "tag", "local"), outbound }) : new object[] { D("type", "direct", "tag", "local") }).Concat(altOutbounds).ToArray(),
        "route", D(
          "auto_detect_interface", true,
          "find_process", ByProcess(routeRules.Concat(dnsRules)),
          "default_domain_resolver", "local-dns",
          "rules", routeRules.ToArray(),
          "final", mode == "full" ? "japan" : "local",
          "rule_set", new object[] {
            D("type", "local", "tag", "geosite-cn", "format", "binary", "path", h.GeositePath),
            D("type", "local", "tag", "geoip-cn", "format", "binary", "path", h.GeoipPath ?? Path.Combine(h.InstallDir ?? "", "geoip-cn.srs"))
          }
            ));
      // With no main outbound (Carrier), the wireguard endpoint supplies the "japan" tag that the
      // rules target.
      if (outbound == null) config["endpoints"] = new object[] { endpoint };
      // Serialization throws if nesting passes 16 levels or the output exceeds 1 MiB characters.
      return new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 16 }.Serialize(config);
    }

    /// <summary>
    /// Recurses into "rules" of logical rules; the UDP/443 reject copies keep their process keys,
    /// so they count too. The object[] cast works on the Dictionary array through array covariance.
    /// </summary>
    public static bool ByProcess(IEnumerable<object> rules) {
      return rules.OfType<Dictionary<string, object>>().Any(r => ProcessKeys.Any(r.ContainsKey) ||
        (r.ContainsKey("rules") && ByProcess(((object[])r["rules"]))));
    }

    /// <summary>
    /// Takes alternating keys and values; an odd count throws, and a repeated key keeps the later
    /// value.
    /// </summary>
    private static Dictionary<string, object> D(params object[] kv) {
      var d = new Dictionary<string, object>(StringComparer.Ordinal);
      for (var i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
      return d;
    }
  }
}
