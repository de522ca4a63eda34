/*
 * Validates a mobile setup reply dictionary and copies it into typed fields. Parse rejects the
 * whole reply unless the uri, the subscription address and the main QR image all pass their
 * checks. The second QR, the node names, the count, the expiry and the plan are optional and fall
 * back to null or empty. Png decodes a base64 field and keeps it only when its length and leading
 * bytes fit. LineCount prefers the stated count over the names collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Priredor
{
    /// <summary>A mobile setup reply: the QR to scan and the subscription behind it.</summary>
    public sealed class MobileSetup
    {
        /// <summary>
        /// The subscription address must start with this and continue with a non-empty token of
        /// letters, digits, '-' or '_'.
        /// </summary>
        const string Prefix = "https://jp.service.example/api/v1/mobile/sub/";

        /// <summary>The <c>sub://</c> address to add.</summary>
        public string Uri;
        public string SubscriptionURL;
        public string ExpiresAt;
        public byte[] QrPng;

        /// <summary>QR of the subscription address, when the reply carries one.</summary>
        public byte[] AndroidQr;

        /// <summary>Names of the nodes the reply lists, or empty.</summary>
        public List<string> Nodes;

        /// <summary>The plan the setup belongs to ({tier: ...}), or empty.</summary>
        public Dictionary<string, object> Plan;

        /// <summary>The node count, when the server states it.</summary>
        public int? NodeCount;

        /// <summary>
        /// Names are capped at 24 entries, so the stated count can exceed them.
        /// </summary>
        public int LineCount { get { return NodeCount ?? Nodes.Count; } }

        static byte[] Png(Dictionary<string, object> r, string key)
        {
            object v;
            // A value that is not a string is treated as absent.
            string s = r.TryGetValue(key, out v) ? v as string : null;
            if (s == null) return null;
            byte[] b;
            // Invalid base64 yields null instead of an exception.
            try { b = Convert.FromBase64String(s); } catch { return null; }
            // Requires at least 4 and fewer than 60000 bytes, with four fixed leading bytes;
            // anything else is null.
            return b.Length >= 4 && b.Length < 60000 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71 ? b : null;
        }

        /// <summary>Null unless the reply is a consistent success.</summary>
        public static MobileSetup Parse(Dictionary<string, object> r)
        {
            if (r == null) return null;
            object v;
            string uri = r.TryGetValue("uri", out v) ? v as string : null;
            string sub = r.TryGetValue("subscription_url", out v) ? v as string : null;
            // Limits are 600 characters for the uri and 200 for the subscription address.
            if (uri == null || !uri.StartsWith("sub://", StringComparison.Ordinal) || uri.Length > 600
                || sub == null || !sub.StartsWith(Prefix, StringComparison.Ordinal) || sub.Length > 200 || sub.Length == Prefix.Length
                || !sub.Substring(Prefix.Length).All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')) return null;
            byte[] qr = Png(r, "qr_png");
            // Only the main QR is required; the second one may be null.
            if (qr == null) return null;
            List<string> names = new List<string>();
            // A string is excluded because it is itself enumerable, as characters.
            if (r.TryGetValue("nodes", out v) && v is System.Collections.IEnumerable && !(v is string))
                foreach (object item in ((System.Collections.IEnumerable)v).Cast<object>().Take(24))
                {
                    Dictionary<string, object> node = item as Dictionary<string, object>;
                    object n;
                    // Entries that are not objects, or whose name is missing, not a string or over
                    // 40 characters, are skipped.
                    if (node != null && node.TryGetValue("name", out n) && n is string && ((string)n).Length <= 40) names.Add((string)n);
                }
            // ExpiresAt stays as raw text, a NodeCount outside 0..200 becomes null, and a missing
            // plan becomes an empty dictionary.
            return new MobileSetup
            {
                Uri = uri,
                SubscriptionURL = sub,
                ExpiresAt = r.TryGetValue("expires_at", out v) ? v as string : null,
                QrPng = qr,
                AndroidQr = Png(r, "subscription_qr_png"),
                Nodes = names,
                NodeCount = r.TryGetValue("node_count", out v) && v is int && (int)v >= 0 && (int)v <= 200 ? (int?)(int)v : null,
                Plan = (r.TryGetValue("plan", out v) ? v as Dictionary<string, object> : null) ?? new Dictionary<string, object>(),
            };
        }
    }
}
