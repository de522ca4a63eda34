using System;
using System.Collections.Generic;

namespace Priredor
{
    // What Connection.Status() reads off the service's status.

    /// <summary>Reading the service's status.</summary>
    public static class ClientDiagnostics
    {
        public sealed class StatusAdmission
        {
            public bool HasDirectRoute;
            public DirectPolicy DirectRoute;
        }

        // The direct-lane policy the status carries from the server, when it carries one.
        public static StatusAdmission AdmitStatus(Dictionary<string, object> status)
        {
            object v;
            var policy = status != null && status.TryGetValue("direct_policy", out v) ? v as Dictionary<string, object> : null;
            return new StatusAdmission { HasDirectRoute = policy != null, DirectRoute = policy == null ? null : DirectPolicy.Next(policy, null) };
        }

    }

    /// <summary>The status asks for a renewal when the session is up and its lease has run out.</summary>
    public static class SessionRecovery
    {
        public static bool RenewsIn(Dictionary<string, object> status)
        {
            object v;
            return status != null && status.TryGetValue("session_id", out v) && v is string && ((string)v).Length > 0
                && status.ContainsKey("lease_expires_at") && RenewalPolicy.LeaseRemaining(status, DateTime.UtcNow) <= 0;
        }
    }
}
