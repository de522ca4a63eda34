/*
 * Assembles the JSON configuration for a tunneling router engine from a ConnectPlan and a Host,
 * and builds the command line for the carrier helper. The private Build fills an ordered
 * route-rule list and a DNS-rule list, then picks the main outbound through TransportOutbound.
 * When that returns null, a WireGuard endpoint reaches the server through the carrier's local UDP
 * forward on CarrierLocalPort instead. It can also add local SOCKS inbounds paired with backup
 * outbounds, then serializes everything. Rule order matters, so several steps insert at fixed
 * indexes rather than append.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace Priredor
{
    public static class EngineConfig
    {
        public const string TunName = "priredor";
        /// <summary>
        /// A /30 gives the tun interface a four-address subnet; it is the tun inbound's only
        /// address.
        /// </summary>
        public const string TunAddress = "172.19.0.1/30";
        public const string ProbeTarget = "1.0.0.1";
        public const string LocalDNS = "223.5.5.5";
        public const string UpdateDownloadDomain = "updates-dl.example";
        /// <summary>
        /// The carrier listens on this local UDP port (see CarrierArguments), and the WireGuard
        /// peer dials it, which ties the two together.
        /// </summary>
        public const int CarrierLocalPort = 51898;
        /// <summary>
        /// Passed verbatim to the carrier as its websocket ping frequency.
        /// </summary>
        public const string CarrierPing = "2s";
        public const string GeositeURL = "https://rules.example/rules/geosite-cn.srs";
        public const string GeoipURL = "https://rules.example/rules/geoip-cn.srs";
        public const bool OfficeLanLocal = true;
        public const int Hy2DownMbps = 60;         // 设置页「线路速率」未设时的默认值
        public const int Hy2DownMin = 10;
        public const int Hy2DownMax = 1000;
        public const int AltProbePort = 51897;     // 备用线路探活：SOCKS 入站 @127.0.0.1

        /// <summary>
        /// Used as domain_suffix values, so subdomains of these entries match too.
        /// </summary>
        public static readonly string[] ProtectedClaudeDomains = new[] { "anthropic.com", "claude.ai", "claude.com" };
        public static readonly string[] ProtectedClaudeProcesses = new[] { "claude.exe" };
        public static readonly string[] BrowserProcesses = new[] { "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "opera.exe", "vivaldi.exe", "iexplore.exe", "360se.exe", "360chrome.exe", "QQBrowser.exe", "SogouExplorer.exe", "2345Explorer.exe", "liebao.exe", "Arc.exe" };
        /// <summary>
        /// Case-insensitive path-prefix regexes for any drive letter, matched against process
        /// paths; each ends in an escaped backslash, so only files inside the directory match.
        /// </summary>
        public static readonly string[] ProtectedClaudeApps = new[] {
            @"(?i)^[A-Z]:\\Users\\[^\\]+\\AppData\\Local\\AnthropicClaude\\",
            @"(?i)^[A-Z]:\\Program Files\\WindowsApps\\Claude_[^\\]+__pzs8sxrjxfjjc\\",
        };
        public static readonly string[] ProtectedOpenAIDomains = new[] { "openai.com", "chatgpt.com", "oaistatic.com", "oaiusercontent.com" };
        public static readonly string[] ProtectedOpenAIProcesses = new[] { "codex.exe", "codex-x86_64-pc-windows-msvc.exe", "codex-aarch64-pc-windows-msvc.exe" };
        public static readonly string[] ProtectedOpenAIApps = new[] {
            @"(?i)^[A-Z]:\\Program Files\\WindowsApps\\OpenAI\.[^\\]+\\",
            @"(?i)^[A-Z]:\\Users\\[^\\]+\\AppData\\Local\\Programs\\(ChatGPT|Codex)\\",
        };
        public static string CarrierArguments(LineSpec line) =>
            "client --websocket-ping-frequency " + CarrierPing
            + " --tls-sni-override " + line.TLSName
            + " --tls-verify-certificate --http-headers \"Host: " + line.TLSName + "\""
            + " --http-upgrade-path-prefix " + line.CarrierPath
            + " -L \"udp://127.0.0.1:" + CarrierLocalPort + ":127.0.0.1:" + line.Port + "?timeout_sec=0\""
            + " wss://" + line.DialHost + ":443";

        /// <summary>
        /// A program in a shared location gets an exact-file regex, and any other program gets a
        /// whole-directory regex. For C:\Tools\x.exe the result is (?i)^C:\\Tools\\, covering
        /// everything under C:\Tools, while C:\x.exe at the drive root gives (?i)^C:\\x\.exe$.
        /// h.WindowsDir is dereferenced when the earlier checks fail, so callers must set it.
        /// </summary>
        public static string AppPattern(string app, Host h)
        {
            // GetDirectoryName returns null for a root path such as C:\, and the first check turns
            // that into an exact match.
            var dir = Path.GetDirectoryName(app);
            // 共享根目录（盘符根、共享根、Windows 目录）不收整个目录，只精确匹配该程序
            if (dir == null || Same(dir, Path.GetPathRoot(app)) || h.SharedRoots.Any(r => Same(dir, r))
                || Same(dir, h.WindowsDir) || dir.StartsWith(h.WindowsDir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                return "(?i)^" + Escape(app) + "$";
            return DirectoryPattern(dir);                               // 安装目录
        }
        /// <summary>
        /// Trailing backslashes are trimmed first, so C:\App\ and C:\App give the same pattern. The
        /// appended escaped backslash stops C:\App from also matching C:\Apple.
        /// </summary>
        public static string DirectoryPattern(string dir) => "(?i)^" + Escape(dir.TrimEnd('\\')) + "\\\\";

        /// <summary>
        /// Ignores case and trailing backslashes. A null b never counts as the same, so an unset
        /// shared root or Windows directory matches nothing.
        /// </summary>
        static bool Same(string a, string b) => b != null && string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Puts a backslash before each regex metacharacter in the list, so C:\a.b becomes
        /// C:\\a\.b; all other characters pass through unchanged.
        /// </summary>
        static string Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (var c in s)
            {
                if ("\\.+*?()|[]{}^$".IndexOf(c) >= 0) sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>从 trace 响应体里取出口 IP：合法 = IPv4、且规范化后与原文一致；其余一律 null。纯函数。</summary>
        public static string TraceExit(string body)
        {
            if (body == null) return null;
            // Only the first line starting with ip= counts; any later ones are ignored.
            var ip = body.Split('\n').FirstOrDefault(l => l.StartsWith("ip=", StringComparison.Ordinal));
            if (ip == null) return null;
            // Trim also strips a trailing carriage return when the body uses CRLF line ends.
            var v = ip.Substring(3).Trim();
            IPAddress a;
            return IPAddress.TryParse(v, out a) && a.AddressFamily == AddressFamily.InterNetwork && a.ToString() == v ? v : null;
        }

        /// <summary>受保护域名（claude + openai 并集）</summary>
        public static string[] ProtectedDomains => ProtectedClaudeDomains.Concat(ProtectedOpenAIDomains).ToArray();
        /// <summary>
        /// Each access allocates a new concatenated array.
        /// </summary>
        public static string[] ProtectedProcesses => ProtectedClaudeProcesses.Concat(ProtectedOpenAIProcesses).ToArray();
        public static string[] ProtectedApps => ProtectedClaudeApps.Concat(ProtectedOpenAIApps).ToArray();

        /// <summary>
        /// These rule keys need the engine to resolve the owning process; ByProcess looks for them,
        /// including inside nested rules.
        /// </summary>
        static readonly string[] ProcessKeys = new[] { "process_name", "process_path", "process_path_regex" };

        /// <summary>
        /// Delegates to the transport overload with Transport.Carrier.
        /// </summary>
        public static string Build(ConnectPlan p, bool carrier, Host h) => Build(p, Transport.Carrier, h);

        /// <summary>传输 → 主出口（其余传输返回 null）。cdnws 的 server 用传入的 IP，须在配置的 IP 列表内。</summary>
        public static Dictionary<string, object> TransportOutbound(Transport t, TunnelSettings s, LineSpec line,
            string tag = "japan", int downMbps = Hy2DownMbps, string cdnIP = null)
        {
            // Each branch validates its settings block with TransportSpecs.Valid and throws
            // ArgumentException("invalid_tunnel_settings") on failure. Carrier and any other
            // transport return null, which Build reads as "use the WireGuard endpoint". The tag
            // lets one builder produce the main (japan) and backup (alt, altN) outbounds.
            if (t == Transport.CdnWs)
            {
                var k = s.cdnws;
                if (!TransportSpecs.Valid(k, line)) throw new ArgumentException("invalid_tunnel_settings");
                // cdnIP must be one of the configured ips, so a null cdnIP always fails for cdnws.
                if (cdnIP == null || !k.ips.Contains(cdnIP)) throw new ArgumentException("invalid_tunnel_settings");
                var o = D("type", "vless", "tag", tag, "server", cdnIP, "server_port", k.port, "uuid", k.uuid,
                    "transport", D("type", "ws", "path", k.path, "headers", D("Host", k.host)));
                // TLS is omitted only when k.tls equals false; otherwise it uses the ws host as
                // server name with http/1.1 ALPN.
                if (k.tls != false)
                    o["tls"] = D("enabled", true, "server_name", k.host, "alpn", new[] { "http/1.1" },
                        "utls", D("enabled", true, "fingerprint", "chrome"));
                return o;
            }
            if (t == Transport.Hy2)
            {
                var k = s.hy2;
                if (!TransportSpecs.Valid(k, line)) throw new ArgumentException("invalid_tunnel_settings");
                // Dials line.DialHost with the caller's down_mbps and pins the server certificate
                // by its SHA-256 public-key hash.
                return D("type", "hysteria2", "tag", tag, "server", line.DialHost, "server_port", k.port,
                    "password", k.password,
                    "obfs", D("type", "salamander", "password", k.obfs_password),
                    "down_mbps", downMbps,
                    "tls", D("enabled", true, "server_name", k.sni, "alpn", new[] { "h3" },
                        "certificate_public_key_sha256", new[] { k.cert_sha256 }));
            }
            if (t == Transport.Reality)
            {
                var k = s.reality;
                if (!TransportSpecs.Valid(k, line)) throw new ArgumentException("invalid_tunnel_settings");
                return D("type", "vless", "tag", tag, "server", line.DialHost, "server_port", k.port, "uuid", k.uuid,
                    "flow", "xtls-rprx-vision",
                    "tls", D("enabled", true, "server_name", k.sni,
                        "utls", D("enabled", true, "fingerprint", "chrome"),
                        "reality", D("enabled", true, "public_key", k.public_key, "short_id", k.short_id)));
            }
            return null;
        }

        public static string Build(ConnectPlan p, Transport transport, Host h)
            => Build(p, transport, h, null, null);
        public static string Build(ConnectPlan p, Transport transport, Host h, Transport? alt)
            => Build(p, transport, h, alt, null);
        public static string Build(ConnectPlan p, Transport transport, Host h, Alternate[] alternates)
            => Build(p, transport, h, null, alternates);
        // alt：本地备用线路（SOCKS 探活入站 + "alt" 出口）；alternates：下发的备用线路（仅 cdnws 主线路，至多 5 条）
        static string Build(ConnectPlan p, Transport transport, Host h, Transport? alt, Alternate[] alternates)
        {
            // This flag only controls whether the WireGuard endpoint gets bind_interface.
            var carrier = transport == Transport.Carrier;
            // Mode ai is built exactly like global. Only global and full are tested below, so any
            // other mode gets neither mainland-direct rules nor a tunnel final route.
            var lineMode = p.Routing.mode == "ai" ? "global" : p.Routing.mode;
            // Processes under the install directory are routed to japan and resolved with
            // japan-dns.
            var carrierPath = DirectoryPattern(h.InstallDir);
            var protectedApps = p.Routing.apps.Select(a => AppPattern(a, h)).ToArray();

            // Starting order is sniff, DNS hijack, p.Line.Bypass to local, update domain to local,
            // then japan rules for the line DNS, the probe target, the install directory and the
            // protected lists. Later steps insert at indexes relative to this order.
            var rules = new List<object>
            {
                D("action", "sniff"),
                D("protocol", "dns", "action", "hijack-dns"),
                D("ip_cidr", p.Line.Bypass, "outbound", "local"),
                D("domain", new[] { UpdateDownloadDomain }, "outbound", "local"),
                D("ip_cidr", new[] { p.Line.Dns + "/32" }, "outbound", "japan"),
                D("ip_cidr", new[] { ProbeTarget + "/32" }, "outbound", "japan"),
                D("process_path_regex", new[] { carrierPath }, "outbound", "japan"),
                D("domain_suffix", ProtectedDomains, "outbound", "japan"),
                D("process_path_regex", ProtectedApps, "outbound", "japan"),
                D("process_name", ProtectedProcesses, "outbound", "japan"),
            };
            rules.Insert(2, D("network", new[] { "udp" }, "port", new[] { 123 }, "outbound", "local"));   // NTP 走本地
            // The CDN addresses go right after the first ip_cidr rule, which is the Bypass rule at
            // index 3 after the NTP insert. That way they leave via local ahead of every japan
            // rule.
            var cdnAddrs = TransportPlan.CdnWsAddresses(p.Settings, p.Line);
            if (cdnAddrs.Length > 0)
                rules.Insert(rules.FindIndex(r => ((Dictionary<string, object>)r).ContainsKey("ip_cidr")) + 1,
                    D("ip_cidr", cdnAddrs.Select(a => a + "/32").ToArray(), "outbound", "local"));
            // Index 2 places this before the NTP rule, so only sniff and DNS hijack precede the
            // browser engine's local route.
            if (!String.IsNullOrEmpty(h.BrowserEngine))
                rules.Insert(2, D("process_path", new[] { h.BrowserEngine }, "outbound", "local"));

            var dns = new List<object>
            {
                D("domain", new[] { UpdateDownloadDomain }, "server", "local-dns"),
                D("domain_suffix", ProtectedDomains, "server", "japan-dns"),
                D("process_path_regex", ProtectedApps, "server", "japan-dns"),
                D("process_name", ProtectedProcesses, "server", "japan-dns"),
                D("process_path_regex", new[] { carrierPath }, "server", "japan-dns"),
            };
            // domainRules is the same list object as dns. Additions through either name land in
            // the DNS rules and in the ByProcess scan.
            var domainRules = dns;
            // AI domains go both to the tunnel and to japan-dns, so their lookups follow the same
            // path as their traffic.
            if (p.Routing.ai_domains.Length > 0)
            {
                rules.Add(D("domain_suffix", p.Routing.ai_domains, "outbound", "japan"));
                domainRules.Add(D("domain_suffix", p.Routing.ai_domains, "server", "japan-dns"));
            }

            // Each blocked endpoint becomes a reject rule for that host as a /32 on that port; a
            // null PacBlock adds none.
            foreach (var ep in h.PacBlock ?? new string[0])
            {
                var hp = CorpNetworks.Endpoint(ep);
                rules.Add(D("ip_cidr", new[] { hp.Item1 + "/32" }, "port", new[] { hp.Item2 }, "action", "reject"));
            }
            if (h.DirectApps != null && h.DirectApps.Length > 0)
                rules.Add(D("process_path", h.DirectApps, "outbound", "local"));
            if (!h.OfficeLanOff)
                rules.Add(D("ip_cidr", CorpNetworks.Ranges, "outbound", "local"));

            // STUN 封堵：浏览器的 STUN 报文全拒
            rules.Add(D("protocol", new[] { "stun" }, "process_name", BrowserProcesses, "action", "reject"));
            // 用户直连
            var direct = p.Routing.direct_list ?? new string[0];
            // DirectList.IsAddress splits the entries: domains become suffix rules resolved by
            // local-dns, and addresses are normalized by DirectList.Cidr into ip_cidr rules.
            var directDomains = direct.Where(e => !DirectList.IsAddress(e)).ToArray();
            var directIps = direct.Where(DirectList.IsAddress).Select(DirectList.Cidr).ToArray();
            if (directDomains.Length > 0)
            {
                rules.Add(D("domain_suffix", directDomains, "outbound", "local"));
                domainRules.Add(D("domain_suffix", directDomains, "server", "local-dns"));
            }
            if (directIps.Length > 0)
                rules.Add(D("ip_cidr", directIps, "outbound", "local"));
            // Mainland-direct applies in global mode (and in ai, mapped to it), and in full mode
            // only when the line enables MainlandDirect.
            var mainlandDirect = lineMode == "global" || (lineMode == "full" && p.Line.MainlandDirect);
            if (mainlandDirect)
                domainRules.Add(D("rule_set", new[] { "geosite-cn" }, "server", "local-dns"));
            if (mainlandDirect)
            {
                rules.Add(D("rule_set", new[] { "geosite-cn" }, "outbound", "local"));
                rules.Add(D("rule_set", new[] { "geoip-cn" }, "outbound", "local"));
            }
            // 走隧道的规则对应的 UDP 443（QUIC）一律拒绝，插在第一条隧道规则之前
            Func<object, bool> toLine = r => { object o; return ((Dictionary<string, object>)r).TryGetValue("outbound", out o) && (string)o == "japan"; };
            // Each japan rule is copied without its outbound, narrowed to UDP 443, and the copies
            // are OR-ed into one reject rule. This scan runs before the protected-apps rule is
            // appended, which is why that rule gets its own UDP 443 reject below.
            var quicRules = rules.Where(toLine)
                .Select(r => { var q = new Dictionary<string, object>((Dictionary<string, object>)r, StringComparer.Ordinal); q.Remove("outbound"); q["network"] = new[] { "udp" }; q["port"] = new[] { 443 }; return (object)q; })
                .ToArray();
            // The line DNS and probe rules always carry japan, so FindIndex cannot return -1 here.
            rules.Insert(rules.FindIndex(r => toLine(r)), D(
                "type", "logical", "mode", "or", "rules", quicRules, "action", "reject", "no_drop", true));
            // Protected apps get a UDP 443 reject ahead of their japan rule, and their lookups
            // also go to japan-dns.
            if (protectedApps.Length > 0)
            {
                rules.Add(D("process_path_regex", protectedApps, "network", new[] { "udp" }, "port", new[] { 443 },
                    "action", "reject", "no_drop", true));
                rules.Add(D("process_path_regex", protectedApps, "outbound", "japan"));
                dns.Add(D("process_path_regex", protectedApps, "server", "japan-dns"));
            }
            // In full mode the final route is japan, so this trailing reject also catches QUIC
            // from traffic no earlier rule matched.
            if (lineMode == "full")
                rules.Add(D("network", new[] { "udp" }, "port", new[] { 443 }, "action", "reject", "no_drop", true));

            // The peer address is the carrier's local UDP forward set up by CarrierArguments;
            // allowed_ips covers all of IPv4.
            var peer = D("address", "127.0.0.1", "port", CarrierLocalPort,
                "public_key", p.Settings.server_public_key,
                "allowed_ips", new[] { "0.0.0.0/0" },
                "persistent_keepalive_interval", 25);
            var wgEndpoint = D("type", "wireguard", "tag", "japan",
                "address", new[] { p.Settings.address },
                "private_key", p.PrivateKey, "mtu", 1280, "peers", new object[] { peer });
            if (carrier && h.CarrierBindInterface != null) wgEndpoint["bind_interface"] = h.CarrierBindInterface;
            int downMbps = p.DownMbps == 0 ? Hy2DownMbps : p.DownMbps;    // 0 = 未设 → 默认值
            // Null here (the carrier transport) means the WireGuard endpoint becomes the japan
            // outbound instead.
            var mainOutbound = TransportOutbound(transport, p.Settings, p.Line, "japan", downMbps, p.CdnIP);
            Dictionary<string, object> altOutbound = null;
            if (alt != null)
            {
                // alt may not equal the main transport, may not be Carrier or CdnWs, and may not
                // accompany a main transport that has no outbound.
                if (alt == transport || alt == Transport.Carrier || alt == Transport.CdnWs || mainOutbound == null) throw new ArgumentException("invalid_tunnel_settings");
                altOutbound = TransportOutbound(alt.Value, p.Settings, p.Line, "alt", downMbps);
                // Index 1 puts this rule right after sniff, so traffic arriving on the probe SOCKS
                // inbound leaves via alt before any other rule can claim it.
                rules.Insert(1, D("inbound", new[] { "alt-in" }, "outbound", "alt"));
            }
            // 下发备用线路：每条一个 SOCKS 入站（127.0.0.1:端口）+ 对应出口 + 规则
            var altSocks = new List<object>();
            var altOutbounds = new List<Dictionary<string, object>>();
            if (alternates != null && alternates.Length > 0)
            {
                // Issued alternates exclude a local alt and need a cdnws main line with an
                // outbound; at most five are allowed.
                if (alt != null || transport != Transport.CdnWs
                    || mainOutbound == null || alternates.Length > 5) throw new ArgumentException("invalid_tunnel_settings");
                for (int i = 0; i < alternates.Length; i++)
                {
                    var a = alternates[i];
                    // Ports must lie in 1024-65535 and differ from every earlier entry. Only cdnws
                    // on an IP other than the main line's, or reality, is accepted.
                    if (a.Port < 1024 || a.Port > 65535 || Array.Exists(alternates.Take(i).ToArray(), b => b.Port == a.Port)
                        || !((a.Transport == Transport.CdnWs && a.CdnIP != p.CdnIP) || a.Transport == Transport.Reality))
                        throw new ArgumentException("invalid_tunnel_settings");      // 端口互异，cdnws 备用不得复用主线路 IP
                    // Tags follow the index: entry 0 gets outbound alt0 and inbound alt-in0.
                    var outboundTag = "alt" + i.ToString(CultureInfo.InvariantCulture);
                    var outbound = TransportOutbound(a.Transport, p.Settings, p.Line, outboundTag, downMbps, a.Transport == Transport.CdnWs ? a.CdnIP : null);
                    if (outbound == null) throw new ArgumentException("invalid_tunnel_settings");
                    altOutbounds.Add(outbound);
                    altSocks.Add(D("type", "socks", "tag", "alt-in" + i.ToString(CultureInfo.InvariantCulture), "listen", "127.0.0.1", "listen_port", a.Port));
                    // Inserting at 1 + i keeps these rules in entry order right after sniff. With
                    // two entries, rules[1] maps alt-in0 to alt0 and rules[2] maps alt-in1 to
                    // alt1.
                    rules.Insert(1 + i, D("inbound", new[] { "alt-in" + i.ToString(CultureInfo.InvariantCulture) }, "outbound", "alt" + i.ToString(CultureInfo.InvariantCulture)));
                }
            }
            // The two /1 routes together cover all of IPv4; strict routing is switched off in corp
            // mode.
            var tun = D("type", "tun", "tag", "tun-in",
                "interface_name", h.TunName ?? TunName, "address", new[] { TunAddress }, "auto_route", true,
                "route_address", new[] { "0.0.0.0/1", "128.0.0.0/1" },
                "strict_route", !h.CorpMode,
                "stack", "system");
            // Host exclusions, plus each InternalBuild.Direct address as a /32, are kept off the
            // tun. The key is set only when the list is non-empty.
            var lanEx = (h.LanExclusions ?? new string[0]).Concat(InternalBuild.Direct.Select(a => a + "/32")).ToArray();
            if (lanEx.Length > 0) tun["route_exclude_address"] = lanEx;
            // Order: tun, then the alt probe SOCKS inbound when alt is active, then one SOCKS
            // inbound per alternate.
            var inbounds = (altOutbound != null
                    ? new object[] { tun, D("type", "socks", "tag", "alt-in", "listen", "127.0.0.1", "listen_port", AltProbePort) }
                    : new object[] { tun })
                .Concat(altSocks).ToArray();
            // The direct local outbound always comes first, followed by the main and alt outbounds
            // when present, then the alternate outbounds.
            var outbounds = (mainOutbound == null
                    ? new object[] { D("type", "direct", "tag", "local") }
                    : altOutbound != null
                        ? new object[] { D("type", "direct", "tag", "local"), mainOutbound, altOutbound }
                        : new object[] { D("type", "direct", "tag", "local"), mainOutbound })
                .Concat(altOutbounds).ToArray();
            // Unmatched traffic goes to the tunnel only in full mode.
            string routeFinal = lineMode == "full" ? "japan" : "local";
            // find_process is enabled only when some route or DNS rule, nested logical ones
            // included, keys on the process. geoip falls back to geoip-cn.srs in the install
            // directory.
            var route = D("auto_detect_interface", true,
                "find_process", ByProcess(rules.Concat(dns)),
                "default_domain_resolver", "local-dns",
                "rules", rules.ToArray(), "final", routeFinal,
                "rule_set", new object[] {
                    D("type", "local", "tag", "geosite-cn", "format", "binary", "path", h.GeositePath),
                    D("type", "local", "tag", "geoip-cn", "format", "binary", "path", h.GeoipPath ?? Path.Combine(h.InstallDir ?? "", "geoip-cn.srs"))
                });
            var cfg = D("log", D("level", "warn", "output", h.LogPath, "timestamp", true),
                "dns", D("servers", new object[] {
                    D("type", "udp", "tag", "local-dns", "server", LocalDNS),
                    D("type", "https", "tag", "japan-dns", "server", "1.1.1.1", "detour", "japan")
                }, "rules", domainRules.ToArray(), "final", "japan-dns", "strategy", "ipv4_only", "reverse_mapping", true, "optimistic", true),
                "experimental", D("cache_file", D("enabled", true, "path", h.CachePath ?? Path.Combine(Path.GetDirectoryName(h.LogPath) ?? "", "engine-cache.db"), "store_dns", true)),
                "inbounds", inbounds, "outbounds", outbounds, "route", route);
            // The WireGuard endpoint is emitted only when no transport outbound carries the japan
            // tag.
            if (mainOutbound == null) cfg["endpoints"] = new[] { wgEndpoint };
            // Serialize throws if the JSON would exceed 1,048,576 characters or nest deeper than
            // 16 levels.
            var js = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 16 };
            return js.Serialize(cfg);
        }

        /// <summary>配置里是否出现「按进程」规则（含嵌套的逻辑规则）</summary>
        public static bool ByProcess(IEnumerable<object> rules) =>
            rules.OfType<Dictionary<string, object>>().Any(r =>
                ProcessKeys.Any(r.ContainsKey) ||
                (r.ContainsKey("rules") && ByProcess(((IEnumerable)r["rules"]).Cast<object>())));

        /// <summary>
        /// Builds an ordinal-keyed dictionary from alternating keys and values, so D("a", 1, "b",
        /// 2) gives {a:1, b:2}. A repeated key keeps its last value, and every key position must
        /// hold a string.
        /// </summary>
        static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            for (var i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>
        /// Machine-specific inputs to Build: paths, interface names and corporate-network options.
        /// </summary>
        public sealed class Host
        {
            public string TunName;
            public string InstallDir, WindowsDir;
            public string GeositePath, GeoipPath, LogPath, CachePath;
            public string CarrierBindInterface;
            public string[] SharedRoots;
            public string BrowserEngine;
            public string[] LanExclusions, DirectApps, PacBlock;
            public bool Corp, OfficeLanOff;
            /// <summary>
            /// Corp mode is on when the host is flagged Corp or has any direct apps, and it turns
            /// off strict_route on the tun.
            /// </summary>
            public bool CorpMode => (DirectApps != null && DirectApps.Length > 0) || Corp;
        }
    }
}
