/*
 * Maps IANA time zone names to Windows zone IDs through a fixed table, and checks, parses and
 * publishes a signed node list. Parse decodes the base64 payload and signature, rejects bodies
 * over MaxPayload, verifies the ECDSA P-256 signature against a raw public key, then hands the
 * bytes to Read. Read accepts only JSON with exactly the expected keys and value shapes, rejects
 * the whole document on any bad field, and leaves out nodes whose endpoint matches one in
 * JapanLines.Builtin. Adopt and Current share one process-wide instance behind a lock, and Adopt
 * never lets a lower version replace the current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Collections;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Priredor {
    // IANA 时区名 → Windows 时区 ID；格式不对或不在表里的返回 null。
    public static class Zones {
        /// <summary>
        /// Needs both the regex shape and an exact, case-sensitive table key: Asia/Tokyo gives
        /// Tokyo Standard Time, while asia/tokyo and UTC give null.
        /// </summary>
        public static string WindowsId(string iana) {
            string id;
            return iana != null && Iana.IsMatch(iana) && Windows.TryGetValue(iana, out id) ? id : null;
        }

        /// <summary>
        /// An area and one or two further segments, each starting with an uppercase letter; \z
        /// rather than $ so a trailing newline is not accepted.
        /// </summary>
        private static readonly Regex Iana = new Regex("^[A-Z][A-Za-z]+(/[A-Z][A-Za-z0-9_+-]+){1,2}\\z");

        /// <summary>
        /// Several IANA names share one Windows ID, for example Asia/Manila and Asia/Kuala_Lumpur
        /// both map to Singapore Standard Time.
        /// </summary>
        private static readonly Dictionary<string, string> Windows = new Dictionary<string, string> {
            { "Asia/Tokyo", "Tokyo Standard Time" },
            { "America/Los_Angeles", "Pacific Standard Time" },
            { "America/New_York", "Eastern Standard Time" },
            { "America/Detroit", "Eastern Standard Time" },
            { "America/Chicago", "Central Standard Time" },
            { "America/Denver", "Mountain Standard Time" },
            { "America/Phoenix", "US Mountain Standard Time" },
            { "America/Anchorage", "Alaskan Standard Time" },
            { "Pacific/Honolulu", "Hawaiian Standard Time" },
            { "Asia/Seoul", "Korea Standard Time" },
            { "Asia/Singapore", "Singapore Standard Time" },
            { "Asia/Hong_Kong", "China Standard Time" },
            { "Asia/Taipei", "Taipei Standard Time" },
            { "Europe/London", "GMT Standard Time" },
            { "Asia/Kuala_Lumpur", "Singapore Standard Time" },
            { "Asia/Kuching", "Singapore Standard Time" },
            { "Asia/Manila", "Singapore Standard Time" },
            { "Asia/Bangkok", "SE Asia Standard Time" },
            { "Asia/Jakarta", "SE Asia Standard Time" },
            { "Asia/Ho_Chi_Minh", "SE Asia Standard Time" },
            { "Asia/Kolkata", "India Standard Time" },
            { "Asia/Dhaka", "Bangladesh Standard Time" },
            { "Europe/Istanbul", "Turkey Standard Time" },
            { "Europe/Berlin", "W. Europe Standard Time" },
            { "Europe/Amsterdam", "W. Europe Standard Time" },
            { "Europe/Paris", "Romance Standard Time" },
            { "Europe/Dublin", "GMT Standard Time" },
            { "America/Toronto", "Eastern Standard Time" },
            { "America/Vancouver", "Pacific Standard Time" },
            { "Australia/Sydney", "AUS Eastern Standard Time" },
            { "Australia/Melbourne", "AUS Eastern Standard Time" },
            { "Pacific/Auckland", "New Zealand Standard Time" }
        };
    }

    // 签名节点表：服务器用 ECDSA P-256 签名的节点名单，签名与格式都验过才采纳。
    public sealed class SignedNodes {
        // 公钥在这里，私钥在服务器。
        public const string ReleaseKey = "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==";
        /// <summary>
        /// Cap on decoded payload bytes, checked in both Parse and Read before any parsing.
        /// </summary>
        public const int MaxPayload = 32768;
        /// <summary>
        /// Whole seconds with a literal T and Z; When uses it both to parse and to format back for
        /// the round-trip check.
        /// </summary>
        private const string DateLayout = "yyyy-MM-dd'T'HH:mm:ss'Z'";
        private static readonly object gate = new object();
        /// <summary>
        /// Starts as an empty instance with Version 0, so any document from Read, whose version is
        /// at least 1, replaces it.
        /// </summary>
        private static SignedNodes current = new SignedNodes();
        /// <summary>
        /// Keys requires the same count and every name, so one extra or missing field rejects the
        /// document or node.
        /// </summary>
        private static readonly string[] DocKeys = new string[] { "v", "issued", "expires", "nodes" };
        private static readonly string[] RowKeys = new string[] { "id", "name", "host", "port", "udp_port", "carrier_path", "dns", "prefix", "tls_name", "country" };
        /// <summary>
        /// Lowercase letters, digits and hyphens, 2 to 32 characters.
        /// </summary>
        private static readonly Regex Id = new Regex("^[a-z0-9-]{2,32}\\z", RegexOptions.CultureInvariant);
        private static readonly Regex PathShape = new Regex("^[a-z0-9]{2,16}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// A single label of up to 32 characters under nodes.example, such as jp1.nodes.example.
        /// </summary>
        private static readonly Regex Tls = new Regex("^[a-z0-9-]{1,32}\\.nodes\\.example\\z", RegexOptions.CultureInvariant);
        private static readonly Regex CountryShape = new Regex("^[A-Z]{2}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Captures the two middle octets of a 10.X.Y. prefix, trailing dot included, such as
        /// 10.8.3.
        /// </summary>
        private static readonly Regex Classic = new Regex("^10\\.([0-9]{1,3})\\.([0-9]{1,3})\\.\\z", RegexOptions.CultureInvariant);
        private static readonly Regex DateShape = new Regex("^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}Z\\z", RegexOptions.CultureInvariant);

        public int Version;
        /// <summary>
        /// MinValue together with the empty Lines marks the initial instance that holds no nodes.
        /// </summary>
        public DateTime Expires = DateTime.MinValue;
        public LineSpec[] Lines = new LineSpec[0];

        public static SignedNodes Current {
            get { lock (gate) { return current; } }
        }

        // 版本更旧的名单不采纳；同版本或更新的替换当前名单。
        public static bool Adopt(SignedNodes s) {
            // An equal version also replaces, so resending the same v refreshes Expires and Lines;
            // the lock makes compare and swap one step against concurrent Adopt and Current calls.
            lock (gate) {
                if (s.Version < current.Version) return false;
                current = s;
                return true;
            }
        }

        /// <summary>
        /// Key must decode to 64 bytes, X and Y back to back, and the signature must be 64 bytes, r
        /// followed by s; anything else, or any exception, yields false rather than throwing.
        /// </summary>
        public static bool VerifySignature(byte[] payload, byte[] signature, string key) {
            byte[] pub;
            try { pub = Convert.FromBase64String(key); } catch { return false; }
            if (pub.Length != 64 || signature == null || signature.Length != 64) return false;
            // Lays out the EccPublicBlob form CngKey.Import reads: two 4-byte header fields
            // written with BitConverter, the second being 32, the byte length of each coordinate,
            // then X and Y.
            byte[] blob = new byte[72];
            BitConverter.GetBytes(827540293).CopyTo(blob, 0);
            BitConverter.GetBytes(32).CopyTo(blob, 4);
            Array.Copy(pub, 0, blob, 8, 64);
            try {
                using (CngKey k = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ec = new ECDsaCng(k)) {
                    // VerifyData hashes the payload with SHA-256 itself, so raw bytes are passed,
                    // not a digest.
                    ec.HashAlgorithm = CngAlgorithm.Sha256;
                    return ec.VerifyData(payload, signature);
                }
            } catch { return false; }
        }

        internal static string T(Dictionary<string, object> d, string k) {
            // Gives the value only when it is a string; a missing key or a number gives null.
            object v; return d.TryGetValue(k, out v) ? v as string : null;
        }

        internal static int? N(Dictionary<string, object> d, string k) {
            // Only a value the serializer produced as int counts, so "443" as text or 443.5 gives
            // null.
            object v; return d.TryGetValue(k, out v) && v is int ? (int)v : (int?)null;
        }

        internal static bool Keys(Dictionary<string, object> d, string[] keys) {
            return d != null && d.Count == keys.Length && keys.All(delegate(string k) { return d.ContainsKey(k); });
        }

        internal static DateTime? When(string v) {
            DateTime d;
            // The regex fixes the shape, TryParseExact rejects impossible values such as month 13,
            // and formatting the result back must reproduce the exact text; the result is a UTC
            // DateTime.
            return v == null || !DateShape.IsMatch(v) || !DateTime.TryParseExact(v, DateLayout, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d) ? (DateTime?)null : d.ToString(DateLayout, CultureInfo.InvariantCulture) == v ? (DateTime?)d : (DateTime?)null;
        }

        private static bool Octet(string v) {
            // NumberStyles.None rules out signs and spaces, and the round trip rejects leading
            // zeros: 8 passes, while 08 and 256 fail.
            int n; return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n <= 255 && n.ToString(CultureInfo.InvariantCulture) == v;
        }

        public static SignedNodes Parse(string payload, string signature, DateTime now, string key = ReleaseKey) {
            // Bad base64 throws and is caught into null; the size cap comes before the signature
            // check, so Read only sees verified bytes.
            try {
                byte[] body = Convert.FromBase64String(payload);
                byte[] sig = Convert.FromBase64String(signature);
                if (body.Length > MaxPayload || !VerifySignature(body, sig, key)) return null;
                return Read(body, now);
            } catch { return null; }
        }

        // 解析并校验节点表：任何一项不合规就整份作废、返回 null；与内置线路端点相同的节点不收。
        public static SignedNodes Read(byte[] body, DateTime now) {
            try {
                if (body == null || body.Length > MaxPayload) return null;
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // Character cap is twice the byte cap, and RecursionLimit 6 bounds nesting depth.
                ser.MaxJsonLength = MaxPayload * 2;
                ser.RecursionLimit = 6;
                Dictionary<string, object> doc = ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
                if (!Keys(doc, DocKeys)) return null;
                int? version = N(doc, "v");
                DateTime? issued = When(T(doc, "issued")), expires = When(T(doc, "expires"));
                // Window rules: v at least 1, expires strictly after issued, no more than 800 days
                // apart, and now before expires; now is compared by ticks with a UTC expiry, so it
                // should be a UTC time.
                if (version == null || version < 1 || issued == null || expires == null || expires <= issued
                    || (expires - issued.Value).Value.TotalDays > 800 || now >= expires) return null;
                IList nodes = doc["nodes"] as IList;
                // At most 32 nodes; an empty list passes and gives no Lines.
                if (nodes == null || nodes.Count > 32) return null;
                List<LineSpec> lines = new List<LineSpec>();
                HashSet<string> seen = new HashSet<string>();
                foreach (object raw in nodes) {
                    Dictionary<string, object> n = raw as Dictionary<string, object>;
                    if (!Keys(n, RowKeys)) return null;
                    string id = T(n, "id"), name = T(n, "name"), host = T(n, "host");
                    string path = T(n, "carrier_path"), dns = T(n, "dns"), prefix = T(n, "prefix");
                    string tls = T(n, "tls_name"), country = T(n, "country");
                    int? port = N(n, "port"), udp = N(n, "udp_port");
                    // Each node needs all ten keys with valid shapes: name one of three line
                    // types, host passing JapanLines.PublicIPv4, port 1 to 65535, udp_port 0 to
                    // 65535; dns and prefix are checked next by type.
                    if (id == null || !Id.IsMatch(id) || (name != "datacenter" && name != "residential" && name != "dedicated")
                        || !JapanLines.PublicIPv4(host) || port == null || port < 1 || port > 65535
                        || udp == null || udp < 0 || udp > 65535
                        || path == null || !PathShape.IsMatch(path) || tls == null || !Tls.IsMatch(tls)
                        || country == null || !CountryShape.IsMatch(country) || dns == null || prefix == null) return null;
                    if (name == "dedicated") {
                        if (prefix != "10.83." || dns != "10.83.0.1" || udp != 0) return null;
                    } else {
                        Match m = Classic.Match(prefix);
                        if (!m.Success || !Octet(m.Groups[1].Value) || !Octet(m.Groups[2].Value) || dns != prefix + "1") return null;
                    }
                    LineSpec line = new LineSpec(name, host, port.Value, udp.Value, path, dns, "", prefix, tls, country, null);
                    // A repeated Endpoint within the document rejects all of it, while a match
                    // with a builtin line only drops that one node.
                    if (!seen.Add(line.Endpoint)) return null;
                    if (!JapanLines.Builtin.Any(delegate(LineSpec l) { return l.Endpoint == line.Endpoint; })) lines.Add(line);
                }
                // Expires keeps the UTC expiry; issued serves only the validation above.
                return new SignedNodes { Version = version.Value, Expires = expires.Value, Lines = lines.ToArray() };
            } catch { return null; }
        }
    }
}
