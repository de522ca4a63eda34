using System;
using System.Collections.Generic;

namespace Priredor
{
    /// <summary>
    /// Whether a line, the scope or the app list may be changed right now, and the words for why
    /// not. Pure rules over the state the window hands in; null means go ahead.
    /// </summary>
    public static class LineGate
    {
        // A pick from the list; a full line names the roomiest one to move to instead.
        public static string Refusal(bool session, bool busy, bool connecting, bool reconnecting, bool connected,
            bool keyPending, ServerLine line, string current, IList<ServerLine> lines)
        {
            if (line != null && line.Id != current && line.Full && line.Available && !line.Locked
                && !busy && !connecting && !reconnecting && !keyPending)
                return LineFull.Advice(line, lines);
            return SwitchRefusal(session, busy, connecting, reconnecting, connected, keyPending, line, current);
        }

        // Moving to another line; the line already in use is never refused.
        public static string SwitchRefusal(bool session, bool busy, bool connecting, bool reconnecting, bool connected,
            bool keyPending, ServerLine line, string current)
        {
            if (line == null) return "这条线路已经不在列表里了，刷新后再选。";
            if (line.Id == current) return null;
            if (connecting || reconnecting) return "正在连接，等连好或取消后再换线路。";
            if (busy || keyPending) return "正在处理上一步，稍等几秒再换线路。";
            if (line.Locked) return "这条线路要先升级套餐。";
            if (!line.Available) return "这条线路暂时不可用，选别的线路。";
            if (line.Full) return LineFull.Text(line);
            if (session && !connected) return "连接还没恢复，等连好后再换线路。";
            return null;
        }

        // After a switch that reported success: null when the session is on the new line.
        public static string SwitchOutcome(string line, string now, string detail, string lineTitle, string nowTitle)
        {
            if (line == now) return null;
            return "没能换到「" + lineTitle + "」，还在「" + nowTitle + "」，IP 没变。"
                + (string.IsNullOrEmpty(detail) ? "" : "\r\n\r\n" + detail);
        }

        // The scope stays as it is while anything runs or a session is up.
        public static string ScopeRefusal(bool busy, bool connecting, bool session)
        {
            if (connecting) return "正在连接，等连好或取消后再改加速范围。";
            if (busy) return "正在处理上一步，稍等几秒再改加速范围。";
            if (session) return "连接中不能改加速范围，先断开再改。";
            return null;
        }

        // The app list may be changed while connected; only running work holds it.
        public static string AppsRefusal(bool busy, bool connecting, bool session)
        {
            if (connecting) return "正在连接，等连好或取消后再管理应用。";
            if (busy) return "正在处理上一步，稍等几秒再管理应用。";
            return null;
        }

        // "换 IP" sits on the personal line of an SVIP account only.
        public static bool ChangeIPShown(string line, bool svip, bool locked)
        {
            return svip && !locked && ServerLines.IsDedicated(line);
        }

        // A row that does nothing when clicked; a locked row still leads to the upgrade.
        public static bool RowInert(bool locked, bool switchable, bool available, bool full, bool selected)
        {
            if (locked) return false;
            return !switchable || selected || !available || full;
        }
    }

    public static partial class TierView
    {
        /// <summary>
        /// Before a connect (not a disconnect): a free account connects only on its free line —
        /// "plan_required" on any other line, and "ask" when the person pressed connect on it, so
        /// the free line's limits are confirmed first. Null lets the connect go ahead.
        /// </summary>
        public static string ConnectGate(Dictionary<string, object> account, string line, bool stopping, bool byKey)
        {
            if (stopping) return null;
            FreeTier free = AccountPolicy.Free(account);
            if (free == null) return null;
            if (line != free.Line) return "plan_required";
            return byKey ? "ask" : null;
        }

        // Starting up, a connect goes ahead on its own only where the key would let it: a free
        // account on its free line, any other while it has not run out.
        public static bool AutoConnect(Dictionary<string, object> account, string line, DateTimeOffset now)
        {
            FreeTier free = AccountPolicy.Free(account);
            if (free != null) return line == free.Line;
            return AccountPolicy.State(account, now) != "expired";
        }

        // A paid account still set to the free line it used before: the words that send it back.
        public static string PaidOnFreeLine(Dictionary<string, object> account, DateTimeOffset now, bool session,
            string line, string freeLine)
        {
            if (string.IsNullOrEmpty(freeLine) || line != freeLine || AccountPolicy.Free(account) != null) return null;
            string tier = AccountPolicy.Tier(account);
            if ((tier != "vip" && tier != "svip") || AccountPolicy.State(account, now) == "expired") return null;
            return "已经开通了，你还在用免费线路，速度受限。"
                + (session ? "断开后换一条线路就能用全部速度。" : "换一条线路就能用全部速度。");
        }

        // The free line's limits: the speed first, then how many may be on it at once.
        public static string FreeLimitText(FreeTier free)
        {
            return "限速 " + AccountPolicy.ShortSpeed(free.Kbps) + " · "
                + (free.OnlineCap > 0 ? "最多 " + free.OnlineCap + " 人同时在线" : free.LineName);
        }

        // The badge's word for the account's tier.
        public static string Label(Dictionary<string, object> account, DateTimeOffset now)
        {
            switch (AccountPolicy.Tier(account))
            {
                case "svip": return "SVIP";
                case "vip": return "VIP";
                case "trial": return "VIP体验";
                case "free": return "免费版";
                default: return "账号分组";
            }
        }

        // Only SVIP, by tier or by the plan the server replied, gets the gold badge.
        public static bool Plain(string label, string plan)
        {
            return label != "SVIP" && plan != "dedicated";
        }
    }
}
