using System.Collections.Generic;

namespace Priredor {
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public sealed class ProxyVerdict {
        public bool Unknown;
        public List<string> Block = new List<string>();
        public List<string> Deny = new List<string>();
    }
}
