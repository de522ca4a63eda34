using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Priredor
{
    /// <summary>Fields of the service's diagnose reply as text for the support line; a missing
    /// reply or field reads "?".</summary>
    public static class CleanupDiagnostics
    {
        public static string S(Dictionary<string, object> reply, string key)
        {
            object value;
            return reply != null && reply.TryGetValue(key, out value) && value != null ? value.ToString() : "?";
        }

        /// <summary>A list field joined with commas.</summary>
        public static string ListText(Dictionary<string, object> reply, string key)
        {
            object value;
            if (reply == null || !reply.TryGetValue(key, out value) || value == null) return "?";
            var list = value as IEnumerable;
            return list == null || value is string ? value.ToString() : string.Join(",", list.Cast<object>());
        }
    }
}
