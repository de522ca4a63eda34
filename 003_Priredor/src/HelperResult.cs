using System.Collections.Generic;

namespace Priredor {
    /// <summary>One answer of the core program (GoBridge) or of the service (ServiceBridge):
    /// OK, or the Error code and Detail of a refusal; Data holds the whole answer either way.</summary>
    public sealed class HelperResult {
        public bool OK;
        public string Error;
        public string Detail;
        public Dictionary<string, object> Data;
    }
}
