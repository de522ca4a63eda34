using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Priredor
{
    /// <summary>Turning real addresses into the names of OUR routes.</summary>
    public static class Addresses
    {
        /// <summary>Addresses that always carry the same name in a report.</summary>
        private static readonly string[][] Fixed =
        {
            new[] { "203.0.113.1", "香港主控" },
            new[] { "203.0.113.2", "美国 2" },
            new[] { "203.0.113.3", "kl1" },
        };

        /// <summary>A complete dotted address with nothing glued to either side, and not the
        /// start of a longer dotted number.</summary>
        private static readonly Regex V4 = new Regex(
            @"(?<![0-9A-Za-z_.])([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3})(?![0-9A-Za-z_]|\.[0-9])",
            RegexOptions.CultureInvariant);

        // Anything shaped like colon-separated hex blocks; whether it really is an IPv6
        // address is decided when it is parsed.
        private static readonly Regex V6 = new Regex(
            @"(?<![0-9A-Za-z_:.])[0-9A-Fa-f]{0,4}(?::[0-9A-Fa-f]{0,4}){2,7}(?![0-9A-Za-z_:])",
            RegexOptions.CultureInvariant);

        private static bool Octets(Match m)
        {
            for (var i = 1; i <= 4; i++)
            {
                string s = m.Groups[i].Value;
                int v;
                if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v) || v > 255
                    || (s.Length > 1 && s[0] == '0'))
                    return false;
            }
            return true;
        }

        private static readonly Regex VersionBefore = new Regex(
            @"(蜂速|版本|[Vv]ersion|\b[Vv]er|\bv|[A-Za-z]/)\s*[=:]?\s*\z", RegexOptions.CultureInvariant);

        /// <summary>What one report becomes: every address replaced by what it may be shown
        /// as, except a dotted number that follows a version label.</summary>
        public static string Mask(string text, IDictionary<string, string> ours)
        {
            // A null report comes back as "", not null.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            string s = V4.Replace(text, m =>
            {
                if (!Octets(m)) return m.Value;
                // Up to 16 characters before the match are checked against VersionBefore. Near the
                // start of the text fewer are available: at index 5 the window is text[0..5).
                string pre = text.Substring(Math.Max(0, m.Index - 16), m.Index - Math.Max(0, m.Index - 16));
                return VersionBefore.IsMatch(pre) ? m.Value : Name(m.Value, ours);
            });
            // The IPv4 replacements are already in s. Since V6 needs at least two colons and
            // cannot start after a dot, a masked "1.2.*.*" is not matched again.
            return V6.Replace(s, m =>
            {
                IPAddress a;
                if (m.Value.IndexOf(':') < 0 || !IPAddress.TryParse(m.Value, out a)
                    || a.AddressFamily != AddressFamily.InterNetworkV6)
                    return m.Value; // `12:30` and Vlan11:30 are not addresses
                return Name(m.Value, ours);
            });
        }


        /// <summary>What one address may be shown as. An address we know is shown by its
        /// name; any other public IPv4 one keeps only its first two numbers; a private or
        /// carrier-NAT one stays readable. A global IPv6 address keeps only its first two
        /// blocks.</summary>
        public static string Name(string ip, IDictionary<string, string> ours)
        {
            // Null gives "" so the result can always be joined into a report.
            if (ip == null) return "";
            string mine;
            if (ours != null && ours.TryGetValue(ip, out mine)) return mine;
            IPAddress a;
            // If it does not parse, the text goes through Mask instead, so any address inside it
            // is still replaced.
            if (!IPAddress.TryParse(ip, out a)) return Mask(ip, ours);
            byte[] b = a.GetAddressBytes();
            if (b.Length == 4) return Kept(b) ? ip : b[0] + "." + b[1] + ".*.*";
            if ((b[0] & 0xe0) != 0x20) return ip; // Only a 2000::/3 address is one somebody holds
            // Two blocks are kept in hex without leading zeros, so 2001:0db8:85a3::1 shows as
            // "2001:db8::*".
            return string.Format(CultureInfo.InvariantCulture, "{0:x}:{1:x}::*",
                b[0] << 8 | b[1], b[2] << 8 | b[3]);
        }

        /// <summary>Whether an IPv4 address is private, loopback, link-local, carrier-NAT,
        /// benchmark, multicast or reserved, and so harmless to show.</summary>
        public static bool Kept(byte[] b)
        {
            // b must hold the four bytes of an IPv4 address. Any first octet of 224 or more covers
            // both multicast and reserved.
            return b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
                || (b[0] == 169 && b[1] == 254) || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                || (b[0] == 198 && (b[1] == 18 || b[1] == 19));
        }

        /// <summary>The names this build knows for our own addresses: the fixed ones, plus
        /// the signed node list and the signed entry points while they are still valid.</summary>
        public static Dictionary<string, string> Ours(DateTime now)
        {
            // An expired signed list adds no names, so its addresses are masked like any
            // stranger's. The fixed names always stay.
            return Ours(now < SignedNodes.Current.Expires ? SignedNodes.Current.Lines : Enumerable.Empty<LineSpec>(),
                now < SignedEntries.Current.Expires ? SignedEntries.Current : null);
        }

        /// <summary>The names for a given set of our own lines and given entry points.</summary>
        public static Dictionary<string, string> Ours(IEnumerable<LineSpec> nodes, SignedEntries entries)
        {
            // Ordinal comparison means keys match only an exact text form. An address written
            // differently in a report is not found and gets masked instead.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string[] p in Fixed)
                map[p[0]] = p[1];
            // The order sets priority: fixed names first, then nodes, relays and API hosts. An
            // address keeps the first name it was given.
            foreach (LineSpec l in nodes ?? Enumerable.Empty<LineSpec>())
                if (l != null && l.Host != null && !map.ContainsKey(l.Host))
                    map[l.Host] = "节点 " + (l.TLSName ?? "").Split('.')[0];
            int n;
            if (entries != null)
            {
                n = 0;
                foreach (KeyValuePair<string, string> r in entries.Relays)
                    if (!map.ContainsKey(r.Value)) map[r.Value] = "中转 " + (++n).ToString(CultureInfo.InvariantCulture);
                n = 0;
                foreach (string x in entries.Api ?? new string[0])
                    if (!map.ContainsKey(x)) map[x] = "接口 " + (++n).ToString(CultureInfo.InvariantCulture);
            }
            return map;
        }
    }
}
