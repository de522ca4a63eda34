using System;
using System.Collections.Generic;
using System.Globalization;

namespace Priredor
{
    /// <summary>
    /// When a failed renewal or connect is tried again, waited out or given up; pure functions
    /// of their arguments, with the clock passed in (Stable holds the rules beside these).
    /// </summary>
    public static class RenewalPolicy
    {
        // Server answers after which the session can't go on as it is.
        public static readonly string[] FinalErrors =
        {
            "unauthorized", "subscription_expired", "plan_required", "inactive_device",
            "account_unavailable", "update_required", "needs_update",
        };
        // Renewals that may fail in a row while the lease still carries the tunnel.
        public const int QuietFailures = 3;
        // How long Windows must report offline before it is believed.
        public static readonly TimeSpan OfflineBelief = TimeSpan.FromSeconds(Stable.WakeNetworkWait);
        // How long a connect retry waits for the network before it tries anyway.
        public static readonly TimeSpan OfflineWait = TimeSpan.FromMinutes(2);

        // Seconds until the service's lease runs out; 0 when it has none or it has passed.
        public static double LeaseRemaining(Dictionary<string, object> state, DateTime utcNow)
        {
            object v;
            DateTimeOffset until;
            if (state == null || !state.TryGetValue("lease_expires_at", out v) || !(v is string)
                || !DateTimeOffset.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out until)) return 0;
            return Math.Max(0, (until.UtcDateTime - utcNow).TotalSeconds);
        }

        // Renew again without reconnecting: a few failures while the lease still has time, and
        // never for a tunnel that stopped carrying or an answer that ends the session.
        public static bool ShouldRetry(int failures, double leaseRemaining, string step, string status)
        {
            if (status == "not_connected" || (status != null && Array.IndexOf(FinalErrors, status) >= 0)) return false;
            return failures < QuietFailures && leaseRemaining > Stable.TunnelKeepFloor;
        }

        public static bool BelieveOffline(DateTime offlineSince, DateTime utcNow)
        {
            return utcNow - offlineSince >= OfflineBelief;
        }

        // True while offline and still inside the wait; since is set at the first offline look
        // and cleared when the network is back, so a false with since set means the wait ran out.
        public static bool StillOffline(bool online, ref DateTime? since, DateTime utcNow)
        {
            if (online) { since = null; return false; }
            if (since == null) since = utcNow;
            return utcNow - since.Value < OfflineWait;
        }

        // A connect that failed on its own keeps trying only for answers that pass.
        public static bool ConnectKeepsTrying(string code)
        {
            return code != null && (Array.IndexOf(Stable.ApiUnreachable, code) >= 0
                || code == "gateway_unavailable" || code == "line_full" || code == "line_unavailable");
        }

        // Seconds before try number attempt (from 1): 5, 10, 20, 40, then 60; a full or missing
        // gateway waits at least 30.
        public static int RetryDelay(int attempt, string code)
        {
            int delay = Math.Min(60, 5 << Math.Min(Math.Max(attempt, 1) - 1, 4));
            return code == "line_full" || code == "gateway_unavailable" ? Math.Max(30, delay) : delay;
        }

        // Final answers that the session waits out instead of ending.
        public static bool SessionWaits(string code)
        {
            return code == "account_unavailable";
        }

        // The server ended the session: protection stays until the customer disconnects.
        public static bool SessionEnded(string code)
        {
            return code != null && Array.IndexOf(FinalErrors, code) >= 0 && !SessionWaits(code);
        }

        public static string ProtectionHold(string code)
        {
            string why = code == "subscription_expired" ? "账号已到期。"
                : code == "plan_required" ? "这条线路要开通才能用。"
                : code == "unauthorized" || code == "inactive_device" ? "这台电脑的登录已失效。"
                : code == "update_required" || code == "needs_update" ? "需要先更新蜂速。"
                : "服务器结束了这次连接。";
            return why + "断网保护还开着，AI 应用不会走本机网络；点「断开」恢复本机网络。";
        }

        public static string ReconnectDetail(int attempt)
        {
            return (attempt > 1 ? "第 " + attempt + " 次重新连接，" : "正在重新连接，") + "断线保护保持开启。";
        }
    }
}
