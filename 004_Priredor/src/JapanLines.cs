using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Priredor {
    /// <summary>One server line: where the tunnel goes in (Host, or Via when relayed), on which
    /// ports, and what it looks like from inside (Dns, Prefix, Exit).</summary>
    public sealed class LineSpec {
        public readonly string Name, Host, CarrierPath, Dns, Exit, Prefix, TLSName, Country, Via;
        public readonly int Port, UdpPort;
        public LineSpec(string name, string host, int port, int udpPort, string carrierPath, string dns, string exit, string prefix, string tlsName, string country, string via) {
            Name = name; Host = host; Port = port; UdpPort = udpPort; CarrierPath = carrierPath; Dns = dns;
            Exit = exit; Prefix = prefix; TLSName = tlsName; Country = country; Via = via;
        }
        /// <summary>The key the app names a line by in settings.endpoint.</summary>
        public string Endpoint { get { return Host + ":" + Port.ToString(CultureInfo.InvariantCulture); } }
        public string DialHost { get { return Via ?? Host; } }
        /// <summary>Addresses kept outside the tunnel: the hosts the engine dials.</summary>
        public string[] Bypass { get { return (Via == null ? new[] { Host } : new[] { Via, Host }).Select(a => a + "/32").ToArray(); } }
        /// <summary>Full mode keeps mainland sites direct on the shared lines, not on a dedicated one.</summary>
        public bool MainlandDirect { get { return Name != "dedicated"; } }
        public LineSpec WithVia(string via) { return new LineSpec(Name, Host, Port, UdpPort, CarrierPath, Dns, Exit, Prefix, TLSName, Country, via); }
    }

    /// <summary>The lines a tunnel may go to: the built-in ones and those of the signed node list.</summary>
    public static class JapanLines {
        /// <summary>The API server that is reached outside the tunnel (WfpPlan permits it).</summary>
        public const string FixedApi = "203.0.113.10";
        /// <summary>The built-in lines. The setting PRIREDOR_LINES (comma-separated host:port)
        /// replaces their hosts, e.g. to point a run at this machine.</summary>
        public static IEnumerable<LineSpec> Builtin {
            get {
                var hosts = (Environment.GetEnvironmentVariable("PRIREDOR_LINES") ?? "203.0.113.20:443")
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var entry in hosts) {
                    var parts = entry.Trim().Split(':');
                    int port;
                    if (parts.Length != 2 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out port)) continue;
                    yield return new LineSpec("datacenter", parts[0], port, 0, "/carrier", "10.8.0.1", "", "10.8.", "jp.nodes.example", "JP", null);
                }
            }
        }
        public static IEnumerable<LineSpec> Approved() { return Builtin.Concat(SignedNodes.Current.Lines); }

        /// <summary>The approved line the settings name; the settings must agree with it.</summary>
        public static LineSpec Match(TunnelSettings s) {
            if (s == null || s.endpoint == null) throw new ArgumentException("invalid_tunnel_settings");
            var line = Approved().FirstOrDefault(l => l.Endpoint == s.endpoint);
            if (line == null) throw new ArgumentException("invalid_line");
            if ((s.tls_name != null && s.tls_name != line.TLSName) || (s.carrier_path != null && s.carrier_path != line.CarrierPath)
                || (s.dns != null && s.dns != line.Dns) || !TunnelKey.Valid(s.server_public_key) || !Address(s.address, line.Prefix)) throw new ArgumentException("invalid_tunnel_settings");
            return line;
        }

        // The tunnel address: a /32 inside the line's prefix, e.g. 10.8.3.7/32.
        static bool Address(string address, string prefix) {
            if (address == null || !address.EndsWith("/32", StringComparison.Ordinal)) return false;
            var ip = address.Substring(0, address.Length - 3);
            return Canonical(ip) != null && ip.StartsWith(prefix ?? "", StringComparison.Ordinal);
        }

        /// <summary>The API addresses reached outside the tunnel: the fixed one, then those of
        /// the signed entries while they last, in a stable order.</summary>
        public static string[] ApiAddresses(DateTime now) {
            var entries = SignedEntries.Current;
            var extra = now < entries.Expires ? entries.Api : new string[0];
            return new[] { FixedApi }.Concat(extra).Distinct(StringComparer.Ordinal).ToArray();
        }

        static IPAddress Canonical(string text) {
            IPAddress ip;
            return text != null && IPAddress.TryParse(text, out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && ip.ToString() == text ? ip : null;
        }

        /// <summary>A dotted IPv4 in canonical form outside the private, loopback, link-local,
        /// shared, multicast and reserved ranges.</summary>
        public static bool PublicIPv4(string text) {
            var ip = Canonical(text);
            if (ip == null) return false;
            var b = ip.GetAddressBytes();
            return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224 || (b[0] == 169 && b[1] == 254)
                || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168) || (b[0] == 100 && (b[1] & 0xC0) == 64));
        }
    }

    /// <summary>A WireGuard key: base64 of 32 bytes.</summary>
    public static class TunnelKey {
        public static bool Valid(string key) {
            if (key == null || key.Length != 44 || !key.EndsWith("=", StringComparison.Ordinal)) return false;
            try { return Convert.FromBase64String(key).Length == 32; } catch { return false; }
        }
    }

    /// <summary>Field checks of the transport blocks of the settings, against the line they are for.</summary>
    public static class TransportSpecs {
        static readonly Regex HostName = new Regex(@"^([a-z0-9-]{1,63}\.)+[a-z]{2,63}\z", RegexOptions.CultureInvariant);
        static readonly Regex Hex64 = new Regex(@"^[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
        static readonly Regex Uuid = new Regex(@"^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}\z", RegexOptions.CultureInvariant);
        static readonly Regex RealityKey = new Regex(@"^[A-Za-z0-9_-]{43}\z", RegexOptions.CultureInvariant);
        static readonly Regex ShortId = new Regex(@"^([0-9a-f]{2}){0,8}\z", RegexOptions.CultureInvariant);
        static readonly Regex UrlPath = new Regex(@"^/[A-Za-z0-9/_.~-]{0,127}\z", RegexOptions.CultureInvariant);
        static bool Port(int port) { return port >= 1 && port <= 65535; }
        static bool Text(string s) { return !string.IsNullOrEmpty(s) && s.Length <= 128; }
        public static bool Valid(Hy2Settings x, LineSpec line) {
            return x != null && line != null && x.server == line.Host && Port(x.port) && Text(x.password) && Text(x.obfs_password)
                && x.cert_sha256 != null && Hex64.IsMatch(x.cert_sha256) && x.sni != null && HostName.IsMatch(x.sni);
        }
        public static bool Valid(RealitySettings x, LineSpec line) {
            return x != null && line != null && x.server == line.Host && Port(x.port) && x.uuid != null && Uuid.IsMatch(x.uuid)
                && x.flow == "xtls-rprx-vision" && x.public_key != null && RealityKey.IsMatch(x.public_key)
                && x.short_id != null && ShortId.IsMatch(x.short_id) && x.sni != null && HostName.IsMatch(x.sni);
        }
        public static bool Valid(CdnWsSettings x, LineSpec line) {
            return x != null && line != null && x.uuid != null && Uuid.IsMatch(x.uuid) && x.host != null && HostName.IsMatch(x.host)
                && x.path != null && UrlPath.IsMatch(x.path) && Port(x.port) && x.ips != null && x.ips.Length >= 1 && x.ips.Length <= 4
                && x.ips.All(JapanLines.PublicIPv4) && x.ips.Distinct().Count() == x.ips.Length;
        }
    }

    /// <summary>The user's direct list: domain suffixes and IPv4 addresses or networks that skip the tunnel.</summary>
    public static class DirectList {
        static readonly Regex Suffix = new Regex(@"^([a-z0-9-]{1,63}\.)+[a-z]{2,63}\z", RegexOptions.CultureInvariant);
        public static bool Valid(string entry) { return entry != null && entry.Length <= 253 && (Suffix.IsMatch(entry) || IsAddress(entry)); }
        public static bool IsAddress(string entry) {
            if (entry == null) return false;
            var parts = entry.Split('/');
            int bits;
            if (parts.Length > 2 || (parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out bits) || bits < 1 || bits > 32 || bits.ToString(CultureInfo.InvariantCulture) != parts[1]))) return false;
            IPAddress ip;
            return IPAddress.TryParse(parts[0], out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && ip.ToString() == parts[0];
        }
        public static string Cidr(string entry) { return entry.Contains("/") ? entry : entry + "/32"; }
        /// <summary>What the user typed, as the list keeps it: lower case, without a scheme, path, port,
        /// "*." or trailing dot; null when that is no valid entry.</summary>
        public static string Entry(string typed) {
            var e = (typed ?? "").Trim().ToLowerInvariant();
            int scheme = e.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) e = e.Substring(scheme + 3);
            // A "/" before digits only is a network's prefix length, kept for Valid to judge.
            int end = e.IndexOfAny(new[] { '/', '?', '#' });
            if (end >= 0 && !(e[end] == '/' && end + 1 < e.Length && e.Substring(end + 1).All(char.IsDigit))) e = e.Substring(0, end);
            int port = e.LastIndexOf(':');
            if (port >= 0) e = e.Substring(0, port);
            e = e.TrimStart('*').TrimStart('.').TrimEnd('.');
            return Valid(e) ? e : null;
        }
    }

    /// <summary>Builds for the maker's own network: hosts reached outside the protection. A
    /// release build has none and is off.</summary>
    public static class InternalBuild {
        public const bool On = false;
        public static readonly string[] Direct = new string[0];
    }
}
