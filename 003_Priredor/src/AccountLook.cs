/*
 * Turns account data and connection state into the short strings and look objects the UI shows:
 * plan labels, remaining-time badges, the home status banner, dates, clocks, time-zone names, line
 * cards and the main status panel. The time-based views share the private Left helper, so each
 * reads remaining seconds and state the same way through AccountPolicy. Each of them checks the
 * "unsubscribed" plan before it looks at remaining time. Remaining time is always in seconds and
 * is cut down to whole days, hours or minutes, and the minute count is held at 1 or more. Status
 * ranks its cases by a fixed priority, so the first match wins.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Priredor
{
    static class AccountLook
    {
        /// <summary>
        /// Maps a raw plan value to its label. Only a null or empty plan gets the generic account
        /// label, and any plan value not tested here, known or not, is shown as VIP.
        /// </summary>
        public static string Tier(string plan)
        {
            if (plan == "dedicated") return "SVIP";
            if (string.IsNullOrEmpty(plan)) return "账号";
            return plan == "unsubscribed" ? "未开通" : "VIP";
        }

        /// <summary>
        /// Returns true only when remaining seconds are 0 or more, so a negative value from
        /// AccountPolicy.Remaining counts as unknown. When the account is null, left stays -1 and
        /// state stays null.
        /// </summary>
        static bool Left(Dictionary<string, object> a, DateTimeOffset now, out long left, out string state)
        {
            left = -1; state = null;
            if (a == null) return false;
            left = AccountPolicy.Remaining(a, now);
            state = AccountPolicy.State(a, now);
            return left >= 0;
        }

        // 首页徽章：「剩 N 天」。
        public static KeyValuePair<string, DaysLevel> Days(Dictionary<string, object> a,
            DateTimeOffset now)
        {
            if (a != null && AccountPolicy.Text(a, "plan") == "unsubscribed")
                return new KeyValuePair<string, DaysLevel>("未开通", DaysLevel.Dead);
            long left; string state;
            if (!Left(a, now, out left, out state))
                return new KeyValuePair<string, DaysLevel>("未确认", DaysLevel.Unknown);
            // Zero seconds left counts as expired even when the state string does not say so.
            if (state == "expired" || left == 0)
                return new KeyValuePair<string, DaysLevel>("已到期", DaysLevel.Dead);
            // Uses the largest whole unit: 90000 s gives 1 day and 7200 s gives 2 hours, while 30
            // s gives 30/60 = 0, which Max raises to 1 minute so the badge never reads zero.
            string span = left >= 86400 ? "剩 " + left / 86400 + " 天"
                : left >= 3600 ? "剩 " + left / 3600 + " 小时"
                : "剩 " + Math.Max(1, left / 60) + " 分钟";
            return new KeyValuePair<string, DaysLevel>(span,
                state == "expiring" ? DaysLevel.Expiring : DaysLevel.Ok);
        }

        // 账号弹窗：精确到小时分钟。
        public static string AccountDays(Dictionary<string, object> a, DateTimeOffset now)
        {
            if (a != null && AccountPolicy.Text(a, "plan") == "unsubscribed")
                return "未开通";
            long left; string state;
            if (!Left(a, now, out left, out state)) return "有效期未确认";
            if (state == "expired" || left == 0) return "已到期";
            // Shows two units. 5400 s gives "1 小时 30 分", and 90000 s gives "1 天 1 小时".
            string detail = left < 86400
                ? left / 3600 + " 小时 " + (left % 3600 / 60) + " 分"
                : left / 86400 + " 天 " + (left % 86400 / 3600) + " 小时";
            return (state == "expiring" ? "即将到期 · 剩 " : "有效 · 剩 ") + detail;
        }

        // 首页状态条：一条就够；应该写时返回当前该显示的那条，不该写时返回 null。
        public static Tuple<bool, string> Banner(Dictionary<string, object> a, DateTimeOffset now)
        {
            // Gives the same banner as the overload below and drops the neutral flag.
            bool neutral;
            return Banner(a, now, out neutral);
        }
        /// <summary>
        /// Item1 is true only for the end-of-access messages (trial over, account expired). The out
        /// flag neutral is set only for the standing free-tier line. A null return means no banner.
        /// </summary>
        public static Tuple<bool, string> Banner(Dictionary<string, object> a,
            DateTimeOffset now, out bool neutral)
        {
            neutral = false;
            // The free tier is checked before the null-account and unsubscribed checks, so a free
            // user always gets this line.
            string tier = AccountPolicy.Tier(a);
            if (tier == "free")
            {
                // 免费版是唯一常驻的中性横幅—它不是事件。
                FreeTier ftier = AccountPolicy.Free(a);
                neutral = true;
                string free = ftier != null ? ftier.LineName : "免费机房";
                return Tuple.Create(false,
                    "免费版：只能用『" + free + "』，限速。"
                    + "开通 VIP 用全部共享住宅线路。");
            }
            long left; string state;
            if (a == null || AccountPolicy.Text(a, "plan") == "unsubscribed"
                || !Left(a, now, out left, out state)) return null;
            bool trial = AccountPolicy.Trial(a);
            bool expired = state == "expired" || left == 0;
            // A trial flag with tier "none", or a "trial" tier that has run out, both give the
            // trial-ended message.
            if ((tier == "none" && trial) || (tier == "trial" && expired))
                return Tuple.Create(true,
                    "1 小时 VIP 体验结束了，开通 VIP 继续使用全部共享住宅线路。");
            if (tier == "trial")
                return Tuple.Create(false,
                    "VIP 体验还剩 " + (left >= 7200
                        ? left / 3600 + " 小时 " + left % 3600 / 60 + " 分钟"
                        : Math.Max(1, left / 60) + " 分钟") + "，开通后继续使用。");
            if (expired)
                return Tuple.Create(true, trial
                    ? "免费试用已结束，开通套餐后马上恢复。"
                    : "账号已到期，续费后马上恢复。");
            string span = left >= 86400 ? left / 86400 + " 天 " + left % 86400 / 3600 + " 小时"
                : (left >= 3600 ? left / 3600 + " 小时 " + left % 3600 / 60 + " 分钟"
                : Math.Max(1, left / 60) + " 分钟");
            // 试用横幅文案:无付费等级时说通用"开通套餐"(不编售价、不指某套餐称谓)。
            if (trial && tier == null)
                return Tuple.Create(false,
                    "免费试用还剩 " + span + "，开通套餐后继续使用。");
            if (state == "expiring")
                return Tuple.Create(false, "账号 " + span + "后到期，到期后无法连接。");
            return null;
        }

        /// <summary>
        /// Parses with the invariant culture, then moves the time to UTC+8. An input with no offset
        /// is read as local time, following DateTimeOffset.TryParse. Text that does not parse gives
        /// the unconfirmed label.
        /// </summary>
        public static string Beijing(string raw)
        {
            DateTimeOffset when;
            if (!DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out when)) return "未确认";
            return when.ToOffset(TimeSpan.FromHours(8))
                .ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                + " 北京时间";
        }
        /// <summary>
        /// Negative input is held at zero and fractions are cut off. Hours do not wrap, so 90061 s
        /// gives "25:01:01".
        /// </summary>
        public static string Clock(double seconds)
        {
            long total = Math.Max(0, (long)seconds);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:00}:{1:00}:{2:00}", total / 3600, total % 3600 / 60, total % 60);
        }

        /// <summary>
        /// Keys are compared ordinally, so the match is case-sensitive. Two zones share the
        /// mountain-time label.
        /// </summary>
        static readonly Dictionary<string, string> ZoneNames =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"Asia/Tokyo", "日本时间"}, {"America/Los_Angeles", "美国太平洋时间"},
            {"America/New_York", "美国东部时间"}, {"America/Chicago", "美国中部时间"},
            {"America/Denver", "美国山地时间"}, {"America/Phoenix", "美国山地时间"},
            {"Asia/Kuala_Lumpur", "马来西亚时间"}, {"Asia/Singapore", "新加坡时间"},
            {"Asia/Hong_Kong", "中国香港时间"}, {"Asia/Taipei", "中国台湾时间"},
            {"Asia/Seoul", "韩国时间"}, {"Europe/London", "英国时间"},
            {"Europe/Berlin", "德国时间"}, {"Europe/Paris", "法国时间"},
            {"Australia/Sydney", "澳大利亚东部时间"},
        };
        /// <summary>
        /// Tries the zone table first, then "&lt;country&gt;时间", and last the generic local-time
        /// label.
        /// </summary>
        public static string ZoneName(string iana, string country)
        {
            string named;
            return iana != null && ZoneNames.TryGetValue(iana, out named)
                ? named : (string.IsNullOrEmpty(country) ? "当地时间" : country + "时间");
        }

        public static string LatencyDesc(ServerLine l, LineLook look)
        {
            // An unavailable line keeps the description its look already has.
            if (!l.Available) return look.Desc;
            if (ServerLines.IsDedicated(l.Id)) return "出口固定不变";
            if (ServerLines.IsShared(l.Id))
            {
                var text = ServerLines.OnlineText(l);
                return text != "" ? text : "多人共用的住宅 IP";
            }
            // Reached by any line that is neither dedicated nor shared.
            return "速度快，不适合登录 Claude";
        }

        public static LineLook Look(ServerLine l)
        {
            // The datacenter test comes before the id switch, so a datacenter line gets this look
            // whatever its id.
            if (ServerLines.IsDatacenter(l))
                return new LineLook { Name = l.Name,
                    Desc = string.IsNullOrEmpty(l.Note) ? "速度快，不适合登录 Claude" : l.Note,
                    Icon = '\uE839', Short = "机房" };
            switch (l.Id)
            {
                case "dedicated": case "ded-2": case "ded-3": case "ded-4": case "ded-5":
                case "ded-6": case "ded-7": case "ded-8": case "ded-9": case "ded-10":
                    // 硬编码兜底文案（API 没返回 note 字段时用）。
                    return new LineLook { Name = l.Name,
                        Desc = l.Id != "dedicated"
                             ? (string.IsNullOrEmpty(l.Note) ? "加购的专属住宅 IP，适合给另一个 AI 账号单独用" : l.Note)
                             : (l.Available ? (string.IsNullOrEmpty(l.Note) ? "只有你在用的住宅 IP，最适合登录 AI 账号" : l.Note) : "SVIP 才有：只有你在用的住宅 IP"),
                        Icon = '\uE734', Short = "专属家宽", Tag = true };
                default:
                    var text = ServerLines.OnlineText(l);
                    // A full line always shows its online text with a retry hint. An unavailable
                    // line shows its note when it has one.
                    if (l.Full) return new LineLook { Name = l.Name,
                        Desc = text + " · 换一条或稍后再试", Icon = '\uE80F', Short = "共享住宅" };
                    return new LineLook { Name = l.Name,
                        Desc = !l.Available && !string.IsNullOrEmpty(l.Note)
                            ? l.Note
                            : (text != "" ? "多人共用的住宅 IP · " + text : "多人共用的住宅 IP，稳定"),
                        Icon = '\uE80F', Short = "共享住宅" };
            }
        }

        public static StatusLook Status(UIPhase phase, bool expired, bool fallback,
            double? connectedFor, string line, string scope, string note,
            bool waiting = false, bool reconnecting = false, int? step = null,
            string failure = "", double? exitWait = null)
        {
            // Highest priority: waiting for the exit IP covers both Fault and Connecting, so it
            // replaces both of those views.
            if (exitWait != null && (phase == UIPhase.Fault || phase == UIPhase.Connecting))
            return new StatusLook { Kind = StatusKind.Fallback,
                Pill = "专属 IP 恢复中 · 已等 " + Clock((double)exitWait),
                Big = "正在等你的专属 IP",
                Desc = "你的专属 IP 暂时连不上，蜂速在原地等它恢复。\n为保护账号不会换 IP，网络一直受保护。",
                Trail = new[] { StepState.Done, StepState.Done, StepState.Now },
                Actions = new[] { NextAction.Disconnect, NextAction.Report } };
            // Waiting for the network takes over only from Connected or Fault. In Connecting the
            // normal connecting view still shows.
            if (waiting && (phase == UIPhase.Connected || phase == UIPhase.Fault))
                return new StatusLook { Kind = StatusKind.Busy, Pill = "等待网络",
                    Big = "等待网络…",
                    Desc = string.IsNullOrEmpty(note) ? "网络恢复后自动续上，断线保护保持开启。可点断开恢复网络。" : note };
            switch (phase)
            {
                case UIPhase.Connecting:
                    return new StatusLook { Kind = StatusKind.Busy, Pill = "连接中",
                        Big = "正在连接…",
                        Desc = string.IsNullOrEmpty(note)
                            ? "正在连接 " + line + "，通常 5–10 秒。不想连了点右上角「取消」。" : note,
                        Trail = DisplayLook.Trail(step ?? 0, false) };
                case UIPhase.Connected:
                    var t = connectedFor.HasValue ? " · " + Clock(connectedFor.Value) : "";
                    // The fallback view has no trail. The non-fallback connected view marks all
                    // three steps done.
                    if (fallback) return new StatusLook { Kind = StatusKind.Fallback, Pill = "临时线路" + t,
                        Big = "已连接",
                        Desc = "你的专属 IP 还在分配中，先临时走日本共享住宅。分好后蜂速会先关掉 Claude，再自动换到你的专属 IP。" };
                    return new StatusLook { Kind = StatusKind.On, Pill = "已连接" + t,
                        Big = "已连接", Desc = "出口 IP 已核对，断线会自动重连。",
                        Trail = new[] { StepState.Done, StepState.Done, StepState.Done } };
                case UIPhase.Fault:
                    return new StatusLook { Kind = StatusKind.Bad, Pill = "故障", Big = "连接中断",
                        Desc = !string.IsNullOrEmpty(note) ? note
                            : (reconnecting ? "网络已被保护，正在自动重连；也可以点底部「修复网络」。"
                                            : "网络已被保护，流量不会回落到本地网络。点按钮断开即可恢复网络，或点底部「修复网络」。"),
                        Actions = new[] { NextAction.Disconnect, NextAction.Report } };
            }
            // The expired view is only reached in phases the switch does not return for, so an
            // active connection hides it.
            if (expired) return new StatusLook { Kind = StatusKind.Expired, Pill = "已到期",
                Big = "账号已到期", Desc = "续费后马上可以连接。",
                Actions = new[] { NextAction.Renew, NextAction.Report } };
            // 上次连接的失败不能在视图切换时消失。
            if (!string.IsNullOrEmpty(failure) && phase == UIPhase.Idle)
                return new StatusLook { Kind = StatusKind.Bad, Pill = "连接失败",
                    Big = DisplayLook.FailedTitle(step, failure), Desc = note,
                    Trail = DisplayLook.Trail(step ?? 0, true),
                    Actions = new[] { NextAction.Retry, NextAction.Report },
                    Code = DisplayLook.ShortCode(failure) };
            return new StatusLook { Kind = StatusKind.Idle, Pill = "未连接", Big = "点击连接",
                Desc = string.IsNullOrEmpty(note) ? "线路：" + line + " · 范围：" + scope : note };
        }
    }
}
