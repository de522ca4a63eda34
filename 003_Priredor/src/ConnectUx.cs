using System;
using System.Collections.Generic;
using System.IO;

namespace Priredor
{
    // The words and small rules the connect, cancel and retry steps of Connection.cs use
    // (Status, FollowPhase, CancelConnect, RunConnectRetry).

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

    /// <summary>The codes the client itself gives a failure.</summary>
    public static class ClientFailure
    {
        public const string CancelIncomplete = "cancel_incomplete";
        public const string Offline = "offline";
    }

    /// <summary>What a failed start of the service's tunnel was.</summary>
    public static class StartFailure
    {
        public const string UserStopped = "user_stopped";
        public const string NeedsRepair = "needs_repair";

        public static string Classify(string error)
        {
            if (string.IsNullOrEmpty(error)) return null;
            if (error == "cancelled" || error == "interrupted" || error == UserStopped) return UserStopped;
            if (error == "protection_not_ready" || error == "network_guard_unconfirmed" || error == NeedsRepair) return NeedsRepair;
            return error;
        }
    }

    /// <summary>What the service's status says is left after a stop or a failed start.</summary>
    public static class ApplyResult
    {
        public static bool RemnantsPresent(Dictionary<string, object> status)
        {
            object v;
            return status != null && ((status.TryGetValue("protection_active", out v) && v is bool && (bool)v)
                || (status.TryGetValue("session_id", out v) && v is string && ((string)v).Length > 0));
        }

        public static bool StillNeedsRepair(Dictionary<string, object> status)
        {
            object v;
            return status != null && status.TryGetValue("error", out v) && StartFailure.Classify(v as string) == StartFailure.NeedsRepair;
        }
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

        // The status with the tunnel adapters other programs put on this PC.
        public static Dictionary<string, object> WithAdapter(Dictionary<string, object> status)
        {
            var d = status == null ? new Dictionary<string, object>() : new Dictionary<string, object>(status);
            try { d["adapters"] = TunnelAdapters.Diag(TunnelAdapters.Find()); } catch { }
            return d;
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

    public static class LocalNames
    {
        // An app as the person knows it: its file name without the extension.
        public static string ForApp(string path) { return Path.GetFileNameWithoutExtension(path ?? ""); }
    }

    public static class NetErrors
    {
        public static string Render(string code)
        {
            switch (code)
            {
                case ClientFailure.CancelIncomplete: return "没能完全取消。点底部「修复网络」恢复本机网络，再重新连接。";
                case ClientFailure.Offline: return "没有网络，联网后会自动再试。";
                default: return ErrorCopy.Text(code) ?? "操作没完成，稍后再试；还不行点「提交工单」，会自动附上诊断。";
            }
        }
    }

    public static class NetworkProbe
    {
        // Null while nothing answers; otherwise the network is there.
        public static string Run() { return Connection.Reachable(0) ? "reachable" : null; }
    }

    public static class Connectivity
    {
        public static string Reconnecting(int attempt, int seconds, bool otherExits, bool shortPace, string code)
        {
            return "第 " + attempt + " 次没连上（" + NetErrors.Render(code).TrimEnd('。') + "），"
                + (shortPace ? "很快" : seconds + " 秒后") + "再试"
                + (otherExits ? "；也可以换一条线路。" : "。");
        }
    }

    public static class UserStopListener
    {
        // A retry pace at or under this is a fast one.
        public const double ShortPace = 0.5;
    }

    public static class ClientPresentation
    {
        public const string ConnectedStatus = "网络恢复了，线路已连上。";
    }
}
