using System;
using System.Collections.Generic;

namespace Priredor
{
    // The plan and trial words of TierView: trial over, lapsed plans, locked lines and the offers
    // that open them. ConnectGate and the free-line parts stand in LineGate.cs.
    public static partial class TierView
    {
        /// <summary>
        /// The 1-hour VIP trial has run out: a trial account left with no tier or the free tier, or
        /// a trial tier whose time is up (AccountLook.Banner's trial-over cases).
        /// </summary>
        public static bool TrialOver(Dictionary<string, object> account, DateTimeOffset now)
        {
            if (account == null) return false;
            string tier = AccountPolicy.Tier(account);
            bool trial = AccountPolicy.Trial(account);
            return (trial && (tier == "none" || tier == "free"))
                || (tier == "trial" && AccountPolicy.State(account, now) == "expired");
        }

        // A plan that was paid for (not the trial) and has run out.
        public static bool PaidAndLapsed(Dictionary<string, object> account)
        {
            string plan = AccountPolicy.Text(account, "plan");
            return account != null && !AccountPolicy.Trial(account) && (plan == "shared" || plan == "dedicated")
                && AccountPolicy.State(account, DateTimeOffset.UtcNow) == "expired";
        }

        /// <summary>
        /// The plan the banner's button opens on ("vip"/"svip"), or null when the banner is not
        /// about buying: free tier, trial over, or a paid plan that lapsed (SVIP renews SVIP).
        /// </summary>
        public static string BannerPlan(Dictionary<string, object> account, DateTimeOffset now)
        {
            if (account == null) return null;
            if (AccountPolicy.Tier(account) == "free" || TrialOver(account, now)) return "vip";
            if (PaidAndLapsed(account)) return AccountPolicy.Text(account, "plan") == "dedicated" ? "svip" : "vip";
            return null;
        }

        // The words on a locked line's button.
        public static string LockedButton(ServerLine line, string tier, bool lapsed)
        {
            if (line != null && line.Upgrade == "vip") return lapsed ? "续费 VIP" : "开通 VIP";
            return tier == "vip" ? "升级 SVIP" : lapsed && tier == "svip" ? "续费 SVIP" : "开通 SVIP";
        }

        /// <summary>
        /// The plan a locked line asks for, for ShowPlans(allPlans, offer): a VIP line opens the
        /// plans on VIP, an SVIP line opens the upgrade on SVIP, anything else all plans.
        /// </summary>
        public static string LockedOffer(ServerLine line, out bool allPlans)
        {
            string need = line != null ? line.Upgrade : "";
            allPlans = need != "vip";
            return need == "vip" || need == "svip" ? need : null;
        }

        // The detail under "这条线路要开通才能用".
        public static string PlanRequiredText(string line, string tier, FreeTier free)
        {
            if (free != null && line != free.Line)
                return "免费版只能用「" + free.LineName + "」。开通 VIP 后可以用全部共享住宅线路。";
            if (ServerLines.IsDedicated(line) || ServerLines.IsExtra(line))
                return "这条线路要 SVIP，升级 SVIP 后就能用。";
            if (tier == null || tier == "none" || tier == "free")
                return "开通 VIP 后就能用这条线路。";
            return "这条线路要升级套餐才能用。";
        }

        // The trial-over notice; onFree = connected on the free line right now.
        public static string TrialEndedText(FreeTier free, bool onFree)
        {
            const string Over = "1 小时 VIP 体验已经用完了。";
            if (free == null) return Over + "开通 VIP 或 SVIP 后继续使用全部共享住宅线路。";
            string speed = "限速 " + AccountPolicy.ShortSpeed(free.Kbps);
            return onFree
                ? Over + "现在用的是免费版「" + free.LineName + "」，" + speed + "。开通 VIP 或 SVIP 后恢复全部线路。"
                : Over + "还可以免费用「" + free.LineName + "」（" + speed + "）；开通 VIP 或 SVIP 后继续用全部共享住宅线路。";
        }

        /// <summary>
        /// The two lines before the free line is used: what is left of the traffic, then what
        /// brings it back.
        /// </summary>
        public static string FreeUseCopy(int remainingMB, string name, bool usedUp, bool monthSpent, bool canBuyPacks)
        {
            string back = canBuyPacks ? "买个流量包马上恢复有流量的线路。" : "开通 VIP 后恢复全部线路。";
            if (usedUp) return "流量用完了，可以先用免费的「" + name + "」，它限速，还会换一个 IP。\n" + back;
            if (monthSpent) return "这个月的套餐流量用完了，流量包还剩 " + AccountPolicy.GB((long)remainingMB << 20) + "。改用「" + name + "」会换一个 IP。\n" + back;
            return "你的线路还有 " + AccountPolicy.GB((long)remainingMB << 20) + " 流量，改用免费的「" + name + "」会换一个 IP，而且限速。\n" + back;
        }
    }
}
