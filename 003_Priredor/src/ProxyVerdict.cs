using System.Collections.Generic;

namespace Priredor {
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public sealed class ProxyVerdict {
        public bool Unknown;
        public List<string> Block = new List<string>();
        public List<string> Deny = new List<string>();

        /// <summary>The "verdict" a service check answers, with its "error"; null when it has none.</summary>
        public static string Read(Dictionary<string, object> reply, out string error) {
            object v;
            error = reply != null && reply.TryGetValue("error", out v) ? v as string : null;
            return reply != null && reply.TryGetValue("verdict", out v) ? v as string : null;
        }
    }
}
