/*
 * Turns backend reply dictionaries into priced options, change-IP offers and the Chinese wording
 * shown around them, and keeps the device's sign-in identity. Each parser walks a "plans" or
 * "countries" list and checks every field, skipping a malformed entry rather than guessing at it.
 * The choosing and wording helpers then work only on those parsed options, so they never read raw
 * replies again. Redemption replies and error codes are mapped to text the same way. Two static
 * helpers build the saved identity: one picks which identity the login page loads, the other
 * merges a login reply into it and passes the result to a caller-supplied save action.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Priredor
{
    // 选哪份套餐：按后台下发的 plans 清单。
    public static class PlanPicker
    {
        // 换 IP 后的提示：只提一句，不拦换 IP。
        public const string ChangeIPNotice = "换 IP 后 Claude 会看到新地址，建议在 Claude 里重新登录一次。";

        /// <summary>
        /// Takes the subscription and upgrade entries from reply["plans"]. An entry needs an id, a
        /// group_plan and amount_cents. Any group_plan other than "dedicated" is stored as
        /// "shared".
        /// </summary>
        public static List<PlanOption> Parse(Dictionary<string, object> reply)
        {
            var result = new List<PlanOption>();
            object raw;
            if (reply == null || !reply.TryGetValue("plans", out raw) || !(raw is System.Collections.IList)) return result;
            foreach (var item in ((System.Collections.IList)raw).OfType<Dictionary<string, object>>())
            {
                var id = AccountPolicy.Text(item, "id");
                var plan = AccountPolicy.Text(item, "group_plan");
                object amount; object days;
                // Counts only as an upgrade when the value is a real boolean true; a string "true"
                // leaves it false.
                bool upgrade = item.TryGetValue("upgrade", out object uv) && uv is bool && (bool)uv;
                if (string.IsNullOrEmpty(id) || plan == null || !item.TryGetValue("amount_cents", out amount)) continue;
                // d stays 0 when duration_days is missing. Only upgrade entries may keep 0;
                // ordinary plans with no positive duration are dropped.
                int c, d = 0;
                try
                {
                    // Convert.ToInt32 throws on text that is not a number or on overflow, and the
                    // catch then skips just this entry. A double such as 1990.6 is rounded to
                    // 1991.
                    c = Convert.ToInt32(amount);
                    if (item.TryGetValue("duration_days", out days)) d = Convert.ToInt32(days);
                    if (c <= 0 || (d <= 0 && !upgrade)) continue;
                }
                catch { continue; }
                var o = new PlanOption { Id = id, Plan = plan == "dedicated" ? "dedicated" : "shared", Cents = c, Days = d, Upgrade = upgrade };
                // 续费加装台数；缺这两个字段 = 纯续费。
                if (o.SVIP && !upgrade) RenewExtrasOf(item, o);
                result.Add(o);
            }
            return result;
        }

        // renew_extras 是字典列表；两个字段要配对才算数，不符 = 当作没装，绝不瞎猜金额。
        static void RenewExtrasOf(Dictionary<string, object> item, PlanOption o)
        {
            object rv, av;
            var ext = item.TryGetValue("renew_extras", out rv) ? rv as System.Collections.IList : null;
            var amts = item.TryGetValue("amount_by_extras", out av) ? av as System.Collections.IList : null;
            // Needs 1 to 9 extras and exactly one more price than extras. amounts[k] is the price
            // when k extras are renewed. For example, 2 extras need 3 prices, such as [3000, 3500,
            // 4000].
            if (ext == null || amts == null || ext.Count == 0 || ext.Count > 9 || amts.Count != ext.Count + 1) return;
            var list = new List<RenewExtra>();
            var cents = new int[amts.Count];
            try
            {
                foreach (var e in ext)
                {
                    var d = e as Dictionary<string, object>;
                    // A single bad extra drops the whole extras set, not just that one item, so a
                    // partial list is never kept.
                    if (d == null) return;
                    var n = AccountPolicy.Text(d, "name");
                    // The slot must be a boxed int from 2 to 10 and must not repeat. A long or
                    // double slot fails the `is int` test and drops the set.
                    if (!d.TryGetValue("slot", out object s) || !(s is int) || (int)s < 2 || (int)s > 10
                        || n == null || !ExtraLineName.IsMatch(n)
                        || list.Any(r => r.Slot == (int)s)) return;
                    list.Add(new RenewExtra { Slot = (int)s, Name = n });
                }
                for (int i = 0; i < amts.Count; i++)
                {
                    if (!(amts[i] is int)) return;
                    cents[i] = (int)amts[i];
                    // Prices must be positive and never go down. [3000, 3500, 3500] passes, while
                    // [3000, 2900] drops the set.
                    if (cents[i] <= 0 || (i > 0 && cents[i] < cents[i - 1])) return;
                }
            }
            catch { return; }
            // The price with every extra renewed must equal the plan's headline Cents. If it does
            // not, RenewExtras and CentsByExtras stay unset and the plan is sold as a plain
            // renewal.
            if (cents[cents.Length - 1] != o.Cents) return;
            o.RenewExtras = list; o.CentsByExtras = cents;
        }

        // 客户已选的续费台数换算金额。老后台没下发 = 一律按 Cents。
        public static int CentsWith(PlanOption p, int renewed)
        {
            // With CentsByExtras [3000, 3500, 4000], renewing 1 extra gives 3500. Renewing 3, or a
            // negative count, falls back to Cents.
            return p.CentsByExtras != null && renewed >= 0 && renewed < p.CentsByExtras.Length ? p.CentsByExtras[renewed] : p.Cents;
        }

        // 共享住宅线路档位（extra-XX）。
        public static List<PlanOption> Extras(Dictionary<string, object> reply)
        {
            // Keeps only group_plan "extra" entries whose id is "extra-" plus two lowercase
            // letters and whose name is 1 to 40 characters long.
            var result = new List<PlanOption>();
            object raw;
            if (reply == null || !reply.TryGetValue("plans", out raw) || !(raw is System.Collections.IList)) return result;
            foreach (var item in ((System.Collections.IList)raw).OfType<Dictionary<string, object>>())
            {
                var id = AccountPolicy.Text(item, "id");
                var plan = AccountPolicy.Text(item, "group_plan");
                var name = AccountPolicy.Text(item, "name");
                object amount;
                if (plan != "extra" || id == null || !ExtraID.IsMatch(id) || string.IsNullOrEmpty(name) || name.Length > 40
                    || !item.TryGetValue("amount_cents", out amount)) continue;
                int c;
                try { c = Convert.ToInt32(amount); } catch { continue; }
                // When the same id appears twice, the first entry wins.
                if (c <= 0 || result.Any(p => p.Id == id)) continue;
                result.Add(new PlanOption { Id = id, Plan = "extra", Name = name, Cents = c });
            }
            return result;
        }

        // 流量包档位，按gb从小到大排。
        public static List<PlanOption> Packs(Dictionary<string, object> reply)
        {
            var result = new List<PlanOption>();
            object raw;
            if (reply == null || !reply.TryGetValue("plans", out raw) || !(raw is System.Collections.IList)) return result;
            foreach (var item in ((System.Collections.IList)raw).OfType<Dictionary<string, object>>())
            {
                var id = AccountPolicy.Text(item, "id");
                var plan = AccountPolicy.Text(item, "group_plan");
                object amount;
                // The id must be "pack-" followed by 1 to 9999 with no leading zero.
                if (plan != "pack" || id == null || !PackID.IsMatch(id) || !item.TryGetValue("amount_cents", out amount)) continue;
                int c;
                try { c = Convert.ToInt32(amount); } catch { continue; }
                if (c <= 0 || result.Any(p => p.Id == id)) continue;
                // Substring(5) strips "pack-", so "pack-50" is shown as "50 GB".
                result.Add(new PlanOption { Id = id, Plan = "pack", Name = id.Substring(5) + " GB", Cents = c });
            }
            // Sorts by the number, so pack-100 comes after pack-20 instead of in text order.
            // int.Parse cannot fail here because PackID has already checked the digits.
            return result.OrderBy(p => int.Parse(p.Id.Substring(5), CultureInfo.InvariantCulture)).ToList();
        }

        // 换 IP 报价。没有 countries = 不能换国家。
        public static ChangeIPOffer ChangeIP(Dictionary<string, object> reply)
        {
            object raw;
            int c;
            string current = AccountPolicy.Text(reply, "current");
            // Returns null when the reply has no current region or no amount_cents.
            if (reply == null || current == null || !reply.TryGetValue("amount_cents", out object amount)) return null;
            // Also returns null when the amount cannot be converted or is not positive, so callers
            // treat a null offer as "no quote".
            try { c = Convert.ToInt32(amount); } catch { return null; }
            if (c <= 0) return null;
            var offer = new ChangeIPOffer { Cents = c, Current = current };
            // Without a countries list, the offer is returned with no countries added.
            if (!reply.TryGetValue("countries", out raw) || !(raw is System.Collections.IList)) return offer;
            foreach (var item in ((System.Collections.IList)raw).OfType<Dictionary<string, object>>())
            {
                var code = AccountPolicy.Text(item, "code");
                var name = AccountPolicy.Text(item, "name");
                // A country needs a two-letter lowercase code and a name of 1 to 20 characters.
                // Repeated codes are skipped.
                if (code == null || !CountryCode.IsMatch(code) || string.IsNullOrEmpty(name) || name.Length > 20 || offer.Countries.Any(x => x.Code == code)) continue;
                offer.Countries.Add(new ChangeIPCountry
                {
                    Code = code, Name = name, Free = item.TryGetValue("free", out object f) && f is bool && (bool)f
                });
            }
            return offer;
        }

        // 按钮带价钱：客户一眼看出换 IP 不是白送的。
        public static string ChangeIPButton(ChangeIPCountry c, ChangeIPOffer offer)
        {
            // The price appears only for countries marked free; others show an out-of-stock label
            // instead. Choosing the current region is worded as a new IP in the same region.
            return (c.Code == offer.Current ? c.Name + " · 同地区换新 IP" : "换到" + c.Name) + " · " + (c.Free ? Yuan(offer.Cents) : "暂时没货");
        }

        // 换 IP 复用通用的付款选项。
        public static PlanOption ChangeIPOption(ChangeIPCountry c, ChangeIPOffer offer)
        {
            // The id joins the country code onto "change-ip-", for example "change-ip-jp", so the
            // common payment path can carry a change-IP order.
            return new PlanOption
            {
                Id = "change-ip-" + c.Code, Plan = "change-ip", Cents = offer.Cents,
                Name = c.Code == offer.Current ? "专属 IP 换新（" + c.Name + "）" : "专属 IP 换到" + c.Name
            };
        }

        // 换 IP 的错误文案。
        public static string ChangeIPError(string name)
        {
            // Any code not listed here, including null, gets the generic "try again later" text.
            switch (name)
            {
                case "plan_required": return "SVIP 才能换 IP，先升级 SVIP。";
                case "invalid_request": return "专属 IP 分配好后才能换。";
                case "not_found": return "这个功能马上开放，请稍后再试。";
                case "payment_unavailable": return "支付尚未开放，请点「提交工单」。";
                case "sold_out": return "这个国家暂时没货了，请换一个或稍后再试。";
                default: return "暂时读取不到，请稍后再试。";
            }
        }

        // 读不到报价时的文案。
        public static string LoadError(string name) { return name == "payment_unavailable" ? "支付尚未开放，请点「提交工单」。" : "暂时读取不到，请稍后再试。"; }
        // 下单失败的文案。
        public static string PayStartError(string name)
        {
            switch (name)
            {
                // These four codes reuse the change-IP wording. Every other code says the payment
                // did not start.
                case "plan_required": case "invalid_request": case "payment_unavailable": case "sold_out":
                    return ChangeIPError(name);
                default: return "付款没有开始，请稍后再试。";
            }
        }

        // 换 IP 入口的副标题。
        public static string ChangeIPRowSub(bool svip, bool bound)
        {
            // The SVIP check comes before the bound check. The price shown here is fixed text and
            // is not read from an offer.
            return !svip ? "SVIP 才能换，先升级 SVIP"
                : !bound ? "专属 IP 分配好后才能换"
                : "换一个新 IP，或换到别的国家 · ¥18/次";
        }

        // 新用户：试用中、从没开通过、或已退订（plan == "unsubscribed"）。
        public static bool NewCustomer(string current, bool trial, string tier = null)
        {
            // A trial always counts as a new customer. So does a null or empty plan, or
            // "unsubscribed".
            return trial || string.IsNullOrEmpty(current) || current == "unsubscribed";
        }

        public static List<int> Durations(List<PlanOption> all)
        {
            // Non-upgrade Days values, with duplicates removed and sorted ascending. For example,
            // 30, 365, 30 and 90 give [30, 90, 365].
            return all.Where(p => !p.Upgrade).Select(p => p.Days).Distinct().OrderBy(x => x).ToList();
        }

        public static string DurationName(int days)
        {
            // 365 gives "1 年", 90 gives "3 个月", 360 gives "12 个月" and 45 gives "45 天".
            return days == 365 ? "1 年" : days % 30 == 0 ? (days / 30) + " 个月" : days + " 天";
        }

        // 续费客户显示 VIP 和升级补差价；新用户显示 VIP 和 SVIP。
        public static List<PlanOption> Offered(List<PlanOption> all, int days, string current, bool trial, string tier = null)
        {
            // Takes the first SVIP and the first non-SVIP among the non-upgrade options with this
            // duration.
            var sel = all.Where(p => !p.Upgrade && p.Days == days).ToList();
            var svip = sel.FirstOrDefault(p => p.SVIP);
            var vip = sel.FirstOrDefault(p => !p.SVIP);
            if (current == "dedicated" && !trial) return svip != null ? new List<PlanOption> { svip } : new List<PlanOption>();   // 已是 SVIP：只给 SVIP，不回退到 VIP
            // 升级档：先找同天数的，再找不限天数的，最后任一升级档。
            var up = all.FirstOrDefault(p => p.Upgrade && p.Days == days)
                ?? all.FirstOrDefault(p => p.Upgrade && p.Days == 0) ?? all.FirstOrDefault(p => p.Upgrade);
            // New customers, or anyone with no upgrade on offer, see VIP and SVIP. Other renewing
            // customers see VIP and the upgrade. Missing options are dropped, so the list holds 0
            // to 2 items.
            return (NewCustomer(current, trial, tier) || up == null) ? new[] { vip, svip }.Where(p => p != null).ToList() : new[] { vip, up }.Where(p => p != null).ToList();
        }

        // 默认落点：
        //   "svip" = 有 SVIP 档就落 SVIP；
        //   "vip"  = 有 VIP 档就落 VIP；
        //   其余   = 升级、新用户或已是 SVIP 时优先 SVIP，续费优先 VIP。
        public static PlanOption Default(List<PlanOption> offered, string current, bool trial, bool upgrade, string tier = null, string prefer = null)
        {
            // A preference applies only when a matching option exists; otherwise the rules below
            // decide.
            var svip = offered.FirstOrDefault(p => p.SVIP);
            if (prefer == "svip" && svip != null) return svip;
            var vip = offered.FirstOrDefault(p => !p.SVIP && !p.Upgrade);
            if (prefer == "vip" && vip != null) return vip;
            // Falls back to the first offered option when there is no SVIP, and returns null when
            // nothing is offered.
            if (upgrade || NewCustomer(current, trial, tier) || current == "dedicated") return svip ?? offered.FirstOrDefault();
            // Renewing customers land on the first non-SVIP option.
            return offered.FirstOrDefault(p => !p.SVIP) ?? offered.FirstOrDefault();
        }

        /// <summary>
        /// 365 counts as exactly 12 months. Other durations are days / 30, so 90 gives 3.0.
        /// </summary>
        public static double Months(int days) { return days == 365 ? 12.0 : days / 30.0; }

        public static string MonthlyLine(PlanOption o, List<PlanOption> all)
        {
            // Empty for upgrades, extras and options of 30 days or less, since a monthly breakdown
            // only helps longer terms.
            if (o == null || o.Upgrade || o.Extra || o.Days <= 30) return "";
            // The monthly price is rounded to whole yuan. 29900 cents over 365 days is 29900 / 12
            // / 100 = 24.9, which rounds to 25 and shows "¥25".
            var line = "约 " + Yuan((int)Math.Round(o.Cents / Months(o.Days) / 100.0) * 100) + " / 月";
            var month = all.FirstOrDefault(p => !p.Upgrade && p.Plan == o.Plan && p.Days == 30);
            if (month != null)
            {
                // Compares against the 30-day plan of the same kind. At 3000 per month, 3000 × 12
                // − 29900 = 6100, shown as "¥61". The saving is cut down to whole yuan and hidden
                // below ¥1.
                int saved = (int)Math.Round(month.Cents * Months(o.Days)) - o.Cents;
                if (saved >= 100) line += " · 比月付省 " + Yuan(saved / 100 * 100);
            }
            return line;
        }

        // 专属 IP 余量（dedicated_free）：读不到返回 -1，绝不显示陈余量
        public static int DedicatedFree(Dictionary<string, object> reply)
        {
            // Returns -1 when the value is missing, null or unreadable, so callers can tell
            // "unknown" from 0. Negative values are clamped to 0.
            if (reply == null || !reply.TryGetValue("dedicated_free", out object dv) || dv == null) return -1;
            try { return Math.Max(0, Convert.ToInt32(dv)); } catch { return -1; }
        }

        // 专属 IP 补货提示：只给 SVIP 且 free==0 的档，其余为空串
        public static string StockNote(PlanOption o, int free)
        {
            // Only an exact 0 shows the note; -1 (unknown) shows nothing.
            return o != null && o.SVIP && free == 0 ? "专属 IP 补货中：付款后马上开通，先用共享住宅，到货自动换上。" : "";
        }

        public static string Yuan(int cents)
        {
            // 2500 gives "¥25" and 2550 gives "¥25.50". The invariant culture keeps the decimal
            // point a dot.
            return cents % 100 == 0 ? "¥" + (cents / 100) : "¥" + (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static DateTimeOffset Until(PlanOption p, DateTimeOffset? expiry, DateTimeOffset now)
        {
            // Time is added from the current expiry if that is still in the future, otherwise from
            // now. Upgrades return this starting point unchanged, so their end date does not move.
            var basis = expiry.HasValue && expiry.Value > now ? expiry.Value : now;
            return p.Upgrade ? basis : basis.AddDays(p.Days);
        }

        public static string UpgradeText(PlanOption p)
        {
            return p.Days > 0 ? "补差价 · " + DurationName(p.Days) : "补差价";
        }

        // 升级说明：到期日不变
        public static string UpgradeNote(PlanOption p, long left, DateTimeOffset now)
        {
            // left is in seconds and is shown as at least 1 day. For example, 3600 seconds shows
            // as 1 day.
            if (p.Days <= 0) return "补齐剩下 " + Math.Max(1, left / 86400) + " 天的差价，到期日不变。";
            return "前 " + DurationName(p.Days) + "是 SVIP（到 " + AccountPolicy.BeijingDay(now.AddDays(p.Days)) + "），之后自动回到 VIP，到期日不变。";
        }

        // 付款按钮文案
        public static string PayTitle(PlanOption p, string current, bool trial)
        {
            // Uses the headline Cents. The overload below takes an amount explicitly, such as one
            // from CentsWith.
            return PayTitle(p, current, trial, p.Cents);
        }

        public static string PayTitle(PlanOption p, string current, bool trial, int cents)
        {
            string zh = "支付宝付款 " + Yuan(cents);
            // Upgrades name the SVIP term. Other options add the renewal suffix only for customers
            // who are not new.
            return p.Upgrade ? zh + " · 升级 SVIP" + (p.Days > 0 ? " " + DurationName(p.Days) : "")
                : (NewCustomer(current, trial) ? zh : zh + " · 续费");
        }

        // 线路名：1–40 字、不能多行。
        static readonly Regex ExtraLineName = new Regex(@"^[^\r\n]{1,40}\z");
        // 共享住宅档位 id（extra-XX）。
        static readonly Regex ExtraID = new Regex(@"^extra-[a-z]{2}\z");
        /// <summary>
        /// \z, unlike $, rejects a trailing newline. Allows 1 to 9999 with no leading zero.
        /// </summary>
        static readonly Regex PackID = new Regex(@"^pack-[1-9][0-9]{0,3}\z");
        static readonly Regex CountryCode = new Regex(@"^[a-z]{2}\z");
    }

    // 流量包说明（买与不买都看得见）
    public static class PackCopy
    {
        public const string Intro = "用完了买一个，马上恢复 · 30 天有效";
        public const string Lead = "买了马上到账，30 天内有效，可以叠加。先用套餐每月的流量，用完再用流量包。";

        /// <summary>
        /// A tier field, when present, decides on its own. Otherwise the account must not be a
        /// trial and must have a real, non-unsubscribed plan that has not expired.
        /// </summary>
        public static bool Eligible(Dictionary<string, object> account, DateTimeOffset now)
        {
            if (account == null) return false;
            var tier = AccountPolicy.Tier(account);   // 有 tier 就按 tier 判断；没有再看套餐
            if (tier != null) return tier == "vip" || tier == "svip";
            return !AccountPolicy.Trial(account) && !string.IsNullOrEmpty(AccountPolicy.Text(account, "plan"))
                && AccountPolicy.Text(account, "plan") != "unsubscribed" && AccountPolicy.State(account, now) != "expired";
        }

        public static string RowSub(Dictionary<string, object> account, DateTimeOffset now)
        {
            if (!Eligible(account, now)) return "开通 VIP 后可以买";
            var quota = AccountPolicy.Quota(account);
            // Shows the remaining pack balance only when it is above zero; otherwise shows the
            // general intro.
            return quota != null && quota.PackLeft > 0
                ? "流量包还剩 " + AccountPolicy.GB(quota.PackLeft) + " · 30 天有效"
                : Intro;
        }
    }

    // 兑换卡密的文案
    public static class CardFlow
    {
        public const string Intro = "输入从代理那里买的卡密，兑换后套餐马上生效。和现在套餐一样的直接加天数；不一样的，卡上的套餐先用，原来剩下的天数接在后面。";

        // 兑换错误码对应的文案
        public static string ErrorText(string code)
        {
            switch (code)
            {
                case "card_invalid": return "没有这张卡。请核对卡密后再输一次（字母不分大小写，横线可以不输）。";
                case "card_used": return "这张卡已经兑换过了，一张卡只能用一次。不是你兑换的，请找卖卡给你的人。";
                case "card_void": return "这张卡已作废，不能用了。请找卖卡给你的人换一张。";
                case "rate_limited": return "输错的次数太多了，请 15 分钟后再试。";
                case "group_full": return "这张卡暂时没能开通，卡没有用掉，请点「提交工单」找我们。";
                case "unauthorized": return "登录已失效，请重新登录后再兑换。";
                case "not_found": return "服务器暂时还不能兑换卡密，请过一会儿再试。";
                case "customer_disabled": return "这个账号已停用，请点「提交工单」联系我们。";
                case "service_unavailable":
                case "invalid_server_response": return "连不上星桥服务器。请检查网络后重试；开着别的代理或加速软件时，先关掉它再试。";
                default: return "兑换没完成，稍后再试；还不行点「提交工单」。";
            }
        }

        public static string PlanName(string plan)
        {
            return plan == "dedicated" ? "SVIP 专属" : "VIP 共享";
        }

        /// <summary>
        /// Returns 0 for a missing, null or unreadable value, so the success text never throws.
        /// </summary>
        static double Number(Dictionary<string, object> r, string key)
        {
            object v;
            if (r == null || !r.TryGetValue(key, out v) || v == null) return 0;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        // RFC3339 → 「北京时间」yyyy年M月d日；解析失败返回空串
        public static string Day(string raw)
        {
            DateTimeOffset t;
            // AssumeUniversal reads a timestamp with no offset as UTC. Converting to UTC+8 can
            // move the date forward: 20:00 UTC is 04:00 the next day.
            if (!DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out t)) return "";
            var bj = t.ToOffset(TimeSpan.FromHours(8));
            return bj.Year + "年" + bj.Month + "月" + bj.Day + "日";
        }

        // 兑换成功的文案。
        public static string Success(Dictionary<string, object> r)
        {
            var plan = AccountPolicy.Text(r, "plan") ?? "";
            var until = Day(AccountPolicy.Text(r, "until"));
            int days = (int)Number(r, "days");
            // Seconds are rounded to whole days; 190000 seconds is 2.2 days and shows as 2.
            int after = (int)Math.Round(Number(r, "after_seconds") / 86400.0);
            string text;
            // For a shared card with days queued after it, until is worded as the end of the
            // current SVIP, and the card's VIP days follow it.
            if (plan == "shared" && after > 0)
                text = "已兑换 " + PlanName(plan) + " " + days + " 天。你现在是 SVIP，SVIP 到 " + until
                    + " 结束，之后接着用 VIP " + after + " 天。";
            else
            {
                text = "已兑换 " + PlanName(plan) + " " + days + " 天，现在就生效，到 " + until + "。";
                if (after > 0) text += "原来剩下的 VIP " + after + " 天接在后面，SVIP 到期后自动换回 VIP。";
            }
            // The dedicated-IP note is added only when dedicated_waiting is a real boolean true.
            if (r != null && r.TryGetValue("dedicated_waiting", out object dw) && dw is bool && (bool)dw)
                text += "SVIP 已开通，专属 IP 正在为你分配，分配好会自动用上。";
            return text;
        }
    }

    /// <summary>
    /// The saved sign-in state for this device: key pair, server token and IDs, email and the
    /// rotating key.
    /// </summary>
    public class DeviceState
    {
        public string Token { get; set; }
        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
        public string CustomerID { get; set; }
        public string DeviceID { get; set; }
        public string LocalSessionID { get; set; }
        // The account's email, from its last answer; the rotating key the router serves this device.
        public string Email { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// ScriptIgnore keeps the computed HasKey out of JavaScriptSerializer output.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public bool HasKey { get { return !string.IsNullOrEmpty(Key); } }

        // Writes this state to the saved sign-in (StateStore.Path).
        public void Save() { new SecureState(StateStore.Path, false).Save(this); }

        // 只留密钥；Token/ID/LocalSessionID 是登录后才有的，这里一律丢掉。
        public static Dictionary<string, string> KeysOnly(DeviceState state)
        {
            // Only the key pair is copied, so a stored copy carries no login token.
            return new Dictionary<string, string>
            {
                { "PrivateKey", state.PrivateKey },
                { "PublicKey", state.PublicKey }
            };
        }

        // 选出登录页应该加载的身份：这个邮箱缓存过就切回去；
        // 否则当前身份未登录或是同一邮箱就沿用，不然新生成。
        public static DeviceState SelectEmailKeys(string email, DeviceState current, string currentEmail,
                                                  Func<string, DeviceState> cached, Func<DeviceState> generate)
        {
            // The cache is looked up by the normalized email. The current identity is kept if it
            // has no token or belongs to the same normalized email; otherwise a new one is
            // generated.
            var stored = cached(AccountPolicy.NormalizeEmail(email));
            if (stored != null) return stored;
            if (current != null && (string.IsNullOrEmpty(current.Token) || AccountPolicy.NormalizeEmail(currentEmail) == AccountPolicy.NormalizeEmail(email)))
                return current;
            return generate();
        }

        // 把服务器返回的登录凭证并进身份：密钥和 LocalSessionID 沿用，
        // 其余字段用回包值，再交给 save 写回。
        public static DeviceState SaveCredentials(DeviceState current, Dictionary<string, object> reply, Action<DeviceState> save)
        {
            // Email and Key are not copied, so they are null in the new state until something sets
            // them.
            var updated = new DeviceState
            {
                PrivateKey = current.PrivateKey,
                PublicKey = current.PublicKey,
                Token = AccountPolicy.Text(reply, "token"),
                CustomerID = AccountPolicy.Text(reply, "customer_id"),
                DeviceID = AccountPolicy.Text(reply, "device_id"),
                LocalSessionID = current.LocalSessionID
            };
            // The same instance that was saved is the one returned, so callers hold exactly what
            // was written.
            save(updated);
            return updated;
        }
    }

    // 「检查连通性」单行。
    public sealed class ClaudeCheck
    {
        /// <summary>
        /// One row of the connectivity check: a label and its state, stored as public fields.
        /// </summary>
        public string Label; public CheckState State;
        public ClaudeCheck(string l, CheckState s) { Label = l; State = s; }
    }
}
