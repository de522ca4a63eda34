using System;
using System.Collections.Generic;

namespace Priredor
{
    // The words and small rules the connect steps of Connection.cs use
    // (Status, FollowPhase).

    /// <summary>What the status line says while a connect runs, from the phase file.</summary>
    public static class ConnectUx
    {
        // A verifying phase is this word followed by what is being checked.
        public const string VerifyingPrefix = "verifying";

        // The phase file is read twice a second for the first ten seconds, then every two.
        public static int FollowMs(DateTime began, TimeSpan elapsed)
        {
            return elapsed < TimeSpan.FromSeconds(10) ? 500 : 2000;
        }

        public static string ConnectingSummary(string line) { return "正在连接「" + line + "」"; }

        public static string FollowDetail(string summary, TimeSpan elapsed)
        {
            return summary + " · 已用 " + (int)elapsed.TotalSeconds + " 秒";
        }

        public static string VerifyingDetail(string what) { return "正在核对出口：" + what.Trim(); }
    }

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
