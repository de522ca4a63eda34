using System;
using System.Linq;

namespace Priredor {
    /// <summary>The install and health report shared by the installer, the client and the
    /// service; each program links this one file.</summary>
    public static class StepReport {
        /// <summary>Hosts that answer on port 443 without the tunnel, probed to tell whether
        /// the PC is online: the product's own reachability hosts. The setting
        /// PRIREDOR_DIRECT_HOSTS (comma-separated) replaces them.</summary>
        public static string[] Direct =>
            (Environment.GetEnvironmentVariable("PRIREDOR_DIRECT_HOSTS") ?? "control.example,jp.node.example")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(h => h.Trim()).ToArray();

        // --- used by the installer (002) ---
        /// <summary>Unix seconds (UTC) of a time.</summary>
        public static long Unix(DateTime at) => new DateTimeOffset(at.ToUniversalTime()).ToUnixTimeSeconds();

        /// <summary>A JSON string literal, quotes included.</summary>
        public static string Quote(string text) => new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(text ?? "");
    }
}
