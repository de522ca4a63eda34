/*
 * Holds the process-wide signed relay table and builds it from either of two signed JSON formats.
 * Parse and Parse2 decode the base64 payload and signature and verify them with
 * SignedNodes.VerifySignature. Read or Read2 then checks the schema, the validity window and the
 * addresses. Each of these returns null on any failure and never throws. ParsePair picks between a
 * v1 and a v2 result, Adopt installs a table under a lock, and Relayed, RelayedAll and Tag read
 * whatever Current holds, checking Expires again at lookup time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Priredor
{
    // signed routing table. A stale document simply stops being usable.
    public sealed class SignedEntries
    {
        /// <summary>
        /// MinValue makes the initial empty table and any Reset table yield no relays, since every
        /// now is at least MinValue.
        /// </summary>
        public DateTime Expires = DateTime.MinValue;
        public int Version;
        // relay host -> via, filled only from a verified signed body
        public Dictionary<string, string> Relays
            = new Dictionary<string, string>(StringComparer.Ordinal);
        public string[] Api = new string[0];
        // relay host -> vias, preferred first
        public Dictionary<string, string[]> Vias
            = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // node or via IP -> name
        public Dictionary<string, string> Names
            = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Set only by Read2.
        /// </summary>
        public bool FromV2;
        public const int MaxEntries = 8;
        public const int MaxApi = 4;
        // upper bound on relay rows in a v2 document
        public const int MaxRelays2 = 32;
        public const int MaxVias = 3;
        /// <summary>
        /// The lock guards only the swap of the reference; readers get the adopted instance itself,
        /// whose dictionaries are not copied.
        /// </summary>
        static readonly object gate = new object();
        static SignedEntries current = new SignedEntries();
        public static SignedEntries Current {
            get { lock (gate) { return current; } }
        }
        public static bool Adopt(SignedEntries s)
        {
            lock (gate) {
                // An equal version replaces the current table and only a lower one is refused, so
                // after Reset (version 0) any parsed table, at version 1 or higher, is accepted.
                if (s.Version < current.Version) return false;
                current = s; return true;
            }
        }
        public static void Reset()
        {
            lock (gate) { current = new SignedEntries(); }
        }

        static readonly string[] DocKeys
            = new[] { "v", "issued", "expires", "entries", "api" };
        static readonly string[] RowKeys = new[] { "host", "via" };

        public static SignedEntries Parse(string payload, string signature,
            DateTime now,
            string key = "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==")
        {
            try {
                byte[] body = Convert.FromBase64String(payload);
                byte[] sig = Convert.FromBase64String(signature);
                // The 32768-byte cap is applied before signature verification; a bad base64 string
                // throws inside the try and becomes null.
                if (body.Length > 32768 || !SignedNodes.VerifySignature(body, sig, key))
                    return null;   // unsigned / stale / forged -> fall back to baked-in
                return Read(body, now);
            } catch { return null; }
        }
        // a signed document must HOLD the schema it promises
        public static SignedEntries Read(byte[] body, DateTime now)
        {
            try {
                if (body == null || body.Length > 32768) return null;
                // The serializer limits bound the JSON text length and the nesting depth; a body
                // that is not a JSON object fails the cast or the key check and yields null.
                var jss = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 6 };
                var d = jss.Deserialize<Dictionary<string, object>>(
                    Encoding.UTF8.GetString(body));
                if (!SignedNodes.Keys(d, DocKeys)) return null;
                int? v = SignedNodes.N(d, "v");
                DateTime? issued = SignedNodes.When(SignedNodes.T(d, "issued"));
                DateTime? exp = SignedNodes.When(SignedNodes.T(d, "expires"));
                // Requires v at least 1, expires strictly after issued, a span of at most 800 days
                // and now before expires. A document that expires 801 days after it was issued is
                // refused outright.
                if (v == null || v.Value < 1 || issued == null || exp == null
                    || !(exp.Value > issued.Value)
                    || (exp.Value - issued.Value).TotalDays > 800
                    || now >= exp.Value) return null;
                var list = d["entries"] as System.Collections.IList;
                // Up to eight rows are allowed, and zero rows are accepted, which gives an empty
                // relay map.
                if (list == null || list.Count > MaxEntries) return null;
                var relays = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (object o in list) {
                    var row = o as Dictionary<string, object>;
                    if (!SignedNodes.Keys(row, RowKeys)) return null;
                    string host = SignedNodes.T(row, "host");
                    string via = SignedNodes.T(row, "via");
                    // Host and via must both pass JapanLines.PublicIPv4 and must differ from each
                    // other; a repeated host rejects the whole document instead of letting the
                    // last row win.
                    if (!JapanLines.PublicIPv4(host) || !JapanLines.PublicIPv4(via)
                        || via == host || relays.ContainsKey(host)) return null;
                    relays[host] = via;
                }
                // exactly 1..4 distinct literals
                var apiList = d["api"] as System.Collections.IList;
                // The api list must hold between one and four distinct addresses, each passing the
                // same public-address check.
                if (apiList == null || apiList.Count < 1 || apiList.Count > MaxApi) return null;
                var ips = new List<string>();
                foreach (object o in apiList) {
                    var ip = o as string;
                    if (!JapanLines.PublicIPv4(ip) || ips.Contains(ip)) return null;
                    ips.Add(ip);
                }
                // Each v1 via is wrapped in a one-element array so RelayedAll can read v1 and v2
                // tables the same way; Names stays empty, so Tag falls back to the hash.
                return new SignedEntries {
                    Version = v.Value, Expires = exp.Value, Relays = relays,
                    Api = ips.ToArray(),
                    Vias = relays.ToDictionary(k => k.Key, k => new[] { k.Value },
                        StringComparer.Ordinal)
                };
            } catch { return null; }
        }

        static readonly string[] Doc2Keys
            = new[] { "v", "issued", "expires", "relays", "api" };
        static readonly string[] Row2Keys = new[] { "host", "name", "via" };
        static readonly string[] ViaKeys = new[] { "ip", "name" };
        // display-name shape for nodes and vias
        static readonly Regex NameShape = new Regex(
            "^[a-z][a-z0-9-]{0,15}\\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// Only checks that every listed key is present, so extra keys pass; a null dictionary
        /// fails.
        /// </summary>
        static bool Has(Dictionary<string, object> d, string[] keys)
        {
            return d != null && keys.All(d.ContainsKey);
        }

        public static bool EntryName(string s)
        {
            return s != null && NameShape.IsMatch(s);
        }

        public static SignedEntries Parse2(string payload, string signature,
            DateTime now,
            string key = "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==")
        {
            try {
                byte[] body = Convert.FromBase64String(payload);
                byte[] sig = Convert.FromBase64String(signature);
                if (body.Length > 32768 || !SignedNodes.VerifySignature(body, sig, key))
                    return null;
                return Read2(body, now);
            } catch { return null; }
        }

        // v2: strict keys, public and distinct addresses, consistent names,
        // 1..4 API targets
        public static SignedEntries Read2(byte[] body, DateTime now)
        {
            try {
                if (body == null || body.Length > 32768) return null;
                // The depth limit is two higher than in Read because v2 nests a list of via
                // objects inside each relay row.
                var jss = new JavaScriptSerializer {
                    MaxJsonLength = 65536, RecursionLimit = 8 };
                var d = jss.Deserialize<Dictionary<string, object>>(
                    Encoding.UTF8.GetString(body));
                if (!Has(d, Doc2Keys)) return null;
                int? v = SignedNodes.N(d, "v");
                DateTime? issued = SignedNodes.When(SignedNodes.T(d, "issued"));
                DateTime? exp = SignedNodes.When(SignedNodes.T(d, "expires"));
                if (v == null || v.Value < 1 || issued == null || exp == null
                    || !(exp.Value > issued.Value)
                    || (exp.Value - issued.Value).TotalDays > 800
                    || now >= exp.Value) return null;
                var list = d["relays"] as System.Collections.IList;
                // Up to 32 relay rows are allowed.
                if (list == null || list.Count > MaxRelays2) return null;
                var relays = new Dictionary<string, string>(StringComparer.Ordinal);
                var vias = new Dictionary<string, string[]>(StringComparer.Ordinal);
                var nodeNames = new Dictionary<string, string>(StringComparer.Ordinal);
                var viaNames = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (object o in list) {
                    var row = o as Dictionary<string, object>;
                    if (!Has(row, Row2Keys)) return null;
                    string host = SignedNodes.T(row, "host");
                    string name = SignedNodes.T(row, "name");
                    var via = row["via"] as System.Collections.IList;
                    // Each row needs a public host that is not repeated, a name matching NameShape
                    // that no earlier row used, and between one and three vias.
                    if (!JapanLines.PublicIPv4(host) || !EntryName(name)
                        || vias.ContainsKey(host) || nodeNames.ContainsValue(name)
                        || via == null || via.Count < 1 || via.Count > MaxVias)
                        return null;
                    var seen = new List<string>();
                    foreach (object item in via) {
                        var vrow = item as Dictionary<string, object>;
                        if (!Has(vrow, ViaKeys)) return null;
                        string vip = SignedNodes.T(vrow, "ip");
                        string vn = SignedNodes.T(vrow, "name");
                        // A via must be public, must differ from its own host and must not repeat
                        // within the row. The same via IP may appear under several hosts only if
                        // it carries the same name each time.
                        if (!JapanLines.PublicIPv4(vip) || vip == host
                            || seen.Contains(vip) || !EntryName(vn)) return null;
                        string prior;
                        // one ingress IP cannot bear two names, in either direction
                        if (viaNames.TryGetValue(vip, out prior) && prior != vn)
                            return null;
                        viaNames[vip] = vn;
                        seen.Add(vip);
                    }
                    // Via order is kept, and the first via becomes the Relays value: vias [A, B]
                    // give Vias[host] = [A, B] and Relays[host] = A.
                    vias[host] = seen.ToArray();
                    relays[host] = seen[0];
                    nodeNames[host] = name;
                }
                // the two views must tell the same story, both ways at once
                if (viaNames.Values.Distinct(StringComparer.Ordinal).Count()
                        != viaNames.Count
                    || viaNames.Values.Any(nodeNames.ContainsValue)) return null;
                var list2 = d["api"] as System.Collections.IList;
                if (list2 == null || list2.Count < 1 || list2.Count > MaxApi)
                    return null;
                var ips = new List<string>();
                foreach (object o in list2) {
                    var ip = o as string;
                    if (!JapanLines.PublicIPv4(ip) || ips.Contains(ip)) return null;
                    ips.Add(ip);
                }
                // Node and via names are merged under their IP keys; when a via IP is also some
                // row's host, the via name overwrites the node name.
                var names = new Dictionary<string, string>(nodeNames,
                    StringComparer.Ordinal);
                foreach (var k in viaNames) names[k.Key] = k.Value;
                return new SignedEntries {
                    Version = v.Value, Expires = exp.Value, Relays = relays,
                    Vias = vias, Names = names,
                    Api = ips.ToArray(), FromV2 = true
                };
            } catch { return null; }
        }

        // v2 where it validates and is not older than v1, v1 otherwise.
        public static SignedEntries ParsePair(string payload, string signature,
            string payload2, string signature2, DateTime now,
            string key = "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==")
        {
            // A pair with a null payload or null signature is skipped, and a pair that fails
            // verification or validation becomes null as well.
            SignedEntries a = payload != null && signature != null
                ? Parse(payload, signature, now, key) : null;
            SignedEntries b = payload2 != null && signature2 != null
                ? Parse2(payload2, signature2, now, key) : null;
            // The v2 result wins a tie: with both at 5 it returns v2, with v1 at 6 and v2 at 5 it
            // returns v1. A valid v2 alone always wins, since its version is at least 1, and null
            // comes back only when both are null. Nothing is adopted here.
            return (b != null && b.Version >= (a == null ? 0 : a.Version)) ? b : a;
        }

        // the fetched relay for a line's host, only until Expires
        public static LineSpec Relayed(LineSpec line, DateTime now)
        {
            // Returns null when the host has no via or the table has expired.
            return RelayedAll(line, now).FirstOrDefault();
        }
        // every fetched via for a line's host, preferred first
        public static LineSpec[] RelayedAll(LineSpec line, DateTime now)
        {
            // Reads Current once, so a concurrent Adopt cannot mix two tables inside one lookup.
            SignedEntries cur = Current;
            if (now >= cur.Expires) return new LineSpec[0];
            string[] vs;
            // The lookup matches line.Host exactly and without regard to culture; each via becomes
            // a LineSpec through line.WithVia, in the order the table keeps them.
            return cur.Vias.TryGetValue(line.Host, out vs)
                ? vs.Select(line.WithVia).ToArray() : new LineSpec[0];
        }
        // diagnostic node name only; never a reason to use a line
        public static string Tag(string ip)
        {
            string n;
            // A known IP returns its signed name; otherwise the tag is "n-" followed by the first
            // three bytes of the SHA-256 of the UTF-8 text as six hex digits. That tag is the same
            // on every run, and a null IP gets the same tag as an empty string.
            if (ip != null && Current.Names.TryGetValue(ip, out n)) return n;
            using (SHA256 s = SHA256.Create()) {
                byte[] h = s.ComputeHash(Encoding.UTF8.GetBytes(ip ?? ""));
                return "n-" + h[0].ToString("x2") + h[1].ToString("x2")
                    + h[2].ToString("x2");
            }
        }
    }
}
