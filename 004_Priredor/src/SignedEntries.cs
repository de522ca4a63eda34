/*
 * Holds one process-wide relay table that arrives as a signed document. Parse decodes the payload
 * and verifies it against the key, Read validates the JSON strictly and builds a new instance,
 * Adopt installs it unless its version is lower, and Relayed looks up a line's host in whatever
 * table is current. One lock guards the current reference; readers take the reference and then use
 * it without the lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Priredor
{
    public sealed class SignedEntries
    {
        public const int MaxEntries = 8, MaxApi = 4;
        public int Version;
        /// <summary>
        /// MinValue makes a fresh or reset instance already expired, so Relayed returns null.
        /// </summary>
        public DateTime Expires = DateTime.MinValue;
        public Dictionary<string, string> Relays = new Dictionary<string, string>(StringComparer.Ordinal);
        public string[] Api = new string[0];
        private static readonly object gate = new object();
        private static SignedEntries current = new SignedEntries();
        public static SignedEntries Current { get { lock (gate) return current; } }
        /// <summary>
        /// An equal version replaces the current table; only a strictly lower version is refused.
        /// </summary>
        public static bool Adopt(SignedEntries s) { lock (gate) { if (s.Version < current.Version) return false; current = s; return true; } }
        public static void Reset() { lock (gate) current = new SignedEntries(); }
        public static SignedEntries Parse(string payload, string signature, DateTime now,
            string key = "X3nl1Zuzsvg5zehGjzWe4EG3xIAoTj970c1faRSA3+YI9mbe8ZmwgOdT3yikpy51COWrPv27UA/HdQPkOhPrDQ==")
        {
            try {
                var bytes = Convert.FromBase64String(payload);
                var sig = Convert.FromBase64String(signature);
                // The decoded size is capped before the signature is checked; any decode or verify
                // failure gives null.
                if (bytes.Length > 32768 || !SignedNodes.VerifySignature(bytes, sig, key)) return null;
                return Read(bytes, now);
            } catch { return null; }
        }
        private static readonly string[] DocKeys = { "v", "issued", "expires", "entries", "api" };
        private static readonly string[] RowKeys = { "host", "via" };
        public static SignedEntries Read(byte[] body, DateTime now)
        {
            try {
                if (body == null || body.Length > 32768) return null;
                var ser = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 6 };
                var doc = ser.Deserialize<Dictionary<string, object>>(
                    System.Text.Encoding.UTF8.GetString(body));
                // The document's keys are checked against DocKeys before any value is read.
                if (!SignedNodes.Keys(doc, DocKeys)) return null;
                int? version = SignedNodes.N(doc, "v");
                DateTime? issued = SignedNodes.When(SignedNodes.T(doc, "issued"));
                DateTime? expires = SignedNodes.When(SignedNodes.T(doc, "expires"));
                // Example: a document issued on day 0 that expires on day 801 spans more than 800
                // days and is rejected, as is any document already past its expiry.
                if (version == null || version < 1 || issued == null || expires == null
                    || expires <= issued || (expires.Value - issued.Value).TotalDays > 800
                    || now >= expires) return null;
                var rows = doc["entries"] as IList; if (rows == null || rows.Count > MaxEntries) return null;
                var relays = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (object o in rows) {
                    var e = o as Dictionary<string, object>;
                    if (!SignedNodes.Keys(e, RowKeys)) return null;
                    string ing = SignedNodes.T(e, "host"), via = SignedNodes.T(e, "via");
                    // A row whose via equals its host, or that repeats an earlier host, rejects
                    // the whole document, not just that row.
                    if (!JapanLines.PublicIPv4(ing) || !JapanLines.PublicIPv4(via)
                        || via == ing || relays.ContainsKey(ing)) return null;
                    relays[ing] = via;
                }
                var api = doc["api"] as IList;
                // Between one and MaxApi distinct hosts are required.
                if (api == null || api.Count < 1 || api.Count > MaxApi) return null;
                var hosts = new List<string>();
                foreach (object o in api) {
                    string h = o as string;
                    if (!JapanLines.PublicIPv4(h) || hosts.Contains(h)) return null;
                    hosts.Add(h);
                }
                return new SignedEntries { Version = version.Value, Expires = expires.Value,
                    Relays = relays, Api = hosts.ToArray() };
            } catch { return null; }
        }
        public static LineSpec Relayed(LineSpec line, DateTime now)
        {
            // Current is read once, so the expiry check and the lookup use the same instance.
            var e = Current; string via;
            // Returns null when the table has expired or the host is not listed; hosts are
            // compared ordinally.
            return now < e.Expires && e.Relays.TryGetValue(line.Host, out via)
                ? line.WithVia(via) : null;
        }
    }
}
