/*
 * Reads the loosely typed account dictionary sent by the server and turns it into checked values
 * and display text: device limit, expiry state, traffic quota, free-tier settings, order labels
 * and input checks. Expiry follows the server's clock when server_time is present. Capture stamps
 * the local receipt time, and Remaining adds the local time passed since then to server_time;
 * without _received_at the server time is used unadjusted. Missing, mistyped or out-of-range
 * account fields give null, -1, false or a fallback label. TrafficQuota and FreeTier hold parsed
 * results, and the plan and change-IP classes hold catalogue entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace Priredor {
public static class AccountPolicy {
    /// <summary>
    /// Accepts only a boxed int from 1 to 20, so a long, a double or a numeric string gives null,
    /// as does a missing key.
    /// </summary>
    public static int? MaxComputers(Dictionary<string,object> account) {
        object raw;
        if (account == null || !account.TryGetValue("max_computers", out raw) || !(raw is int)) return null;
        int n = (int)raw; return n >= 1 && n <= 20 ? (int?)n : null;
    }
    /// <summary>
    /// Gives null when the dictionary is null, the key is absent or the value is not a string.
    /// </summary>
    public static string Text(Dictionary<string,object> data, string key) {
        object raw; return data != null && data.TryGetValue(key, out raw) ? raw as string : null;
    }
    /// <summary>
    /// Parses with the invariant culture, and DateTimeStyles.None reads text without an offset in
    /// the local zone. Null or bad text gives false.
    /// </summary>
    public static bool Date(string raw, out DateTimeOffset value) {
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }
    /// <summary>
    /// Makes a shallow copy of the account and adds the receipt time as a round-trip ("o") string,
    /// leaving the input dictionary unchanged.
    /// </summary>
    public static Dictionary<string,object> Capture(Dictionary<string,object> account, DateTimeOffset receivedAt) {
        var r = new Dictionary<string,object>(account);
        r["_received_at"] = receivedAt.ToString("o");
        return r;
    }
    /// <summary>
    /// Returns whole seconds until expires_at, 0 once that time has passed, or -1 when expires_at
    /// is missing or does not parse.
    /// </summary>
    public static long Remaining(Dictionary<string,object> account, DateTimeOffset now) {
        DateTimeOffset expires;
        if (!Date(Text(account,"expires_at"), out expires)) return -1;
        DateTimeOffset server;
        // Replaces now with the server clock plus the local age of the data, so a wrong local
        // clock does not shift expiry. Example: server_time 10:00:00, captured 90 s ago,
        // expires_at 10:05:00 gives 300 - 90 = 210.
        if (Date(Text(account,"server_time"), out server)) {
            DateTimeOffset received;
            // Age is clamped at 0, so a receipt stamp that lies ahead of the local clock does not
            // move the server time back.
            double localAge = Date(Text(account,"_received_at"), out received)
                ? Math.Max(0, (now - received).TotalSeconds) : 0;
            now = server.AddSeconds(localAge);
        }
        // Floor drops partial seconds, so 209.7 s reports 209. Negative spans clamp to 0, which
        // State reads as expired.
        return Math.Max(0, (long)Math.Floor((expires - now).TotalSeconds));
    }
    /// <summary>
    /// Order matters. Zero seconds wins over the server's subscription_state, and unknown expiry
    /// (-1) is reported before that state is read. Only after that can the server mark an unexpired
    /// account expired. A remaining time of 259200 s (72 h) is expiring, and 259201 s is active.
    /// </summary>
    public static string State(Dictionary<string,object> account, DateTimeOffset now) {
        long remaining = Remaining(account, now);
        if (remaining == 0) return "expired";
        if (remaining < 0) return "unknown";
        string sub = Text(account,"subscription_state");
        if (sub == "expired") return sub;
        return remaining <= 72 * 3600 ? "expiring" : "active";
    }
    public static string Title(Dictionary<string,object> account) {
        return Title(account, DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Maps each State result to a fixed label, and anything else gets the unconfirmed label.
    /// </summary>
    public static string Title(Dictionary<string,object> account, DateTimeOffset now) {
        switch (State(account, now)) {
            case "expired": return "账号已到期";
            case "expiring": return "账号即将到期";
            case "active": return "账号有效";
            default: return "账号有效期未确认";
        }
    }
    /// <summary>
    /// Shows the instant in the machine's local zone with its offset appended, and a placeholder
    /// when the text does not parse.
    /// </summary>
    public static string DisplayDate(string raw) {
        DateTimeOffset parsed;
        return Date(raw, out parsed)
            ? parsed.ToLocalTime().ToString("yyyy年MM月dd日 HH:mm:ss 'UTC'zzz", CultureInfo.InvariantCulture)
            : "未确认";
    }
    /// <summary>
    /// Negative means unknown and 0 means expired, matching Remaining. Otherwise the value is split
    /// into days, hours, minutes and seconds, so 90061 gives 1, 1, 1 and 1.
    /// </summary>
    public static string Duration(long seconds) {
        return seconds < 0 ? "未确认" : seconds == 0 ? "已到期" :
            (seconds / 86400) + "天 " + ((seconds % 86400) / 3600) + "小时 " +
            ((seconds % 3600) / 60) + "分钟 " + (seconds % 60) + "秒";
    }
    /// <summary>
    /// Null becomes an empty string, so the result is never null.
    /// </summary>
    public static string NormalizeEmail(string email) { return (email ?? "").Trim().ToLowerInvariant(); }
    /// <summary>
    /// The minimum of 8 is counted in text elements, so a surrogate pair or combining sequence
    /// counts once. The maximum of 128 is counted in UTF-8 bytes. Eight 4-byte emoji pass both
    /// checks (8 elements, 32 bytes).
    /// </summary>
    public static bool ValidPassword(string password) {
        return password != null && new StringInfo(password).LengthInTextElements >= 8 &&
            Encoding.UTF8.GetByteCount(password) <= 128;
    }
    /// <summary>
    /// Expects a non-null string. It limits length to 254 and characters to printable ASCII without
    /// space. The pattern then requires exactly one @ with a dot somewhere after it.
    /// </summary>
    public static bool ValidEmail(string email) {
        return email.Length <= 254 && email.All(c => c > 32 && c < 127) &&
            Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    }
    /// <summary>
    /// Plan ids are matched by prefix. NumberStyles.None rejects signs, spaces and decimals, so
    /// pack-1.5 falls through to the day count.
    /// </summary>
    public static string OrderProduct(string planId, int days) {
        string id = planId ?? "";
        int gb;
        if (id.StartsWith("pack-", StringComparison.Ordinal) &&
            int.TryParse(id.Substring(5), NumberStyles.None, CultureInfo.InvariantCulture, out gb))
            return "流量包 " + gb + " GB";
        if (id.StartsWith("change-ip-", StringComparison.Ordinal)) return "换专属 IP";
        if (id.StartsWith("extra-", StringComparison.Ordinal)) return "加购专属 IP";
        return days + " 天";
    }
    /// <summary>
    /// Pending and created share one label. Null or unknown statuses get the unconfirmed label.
    /// </summary>
    public static string OrderStatus(string status) {
        switch (status) {
            case "paid": return "已支付";
            case "paid_pending": return "已支付，等待开通";
            case "refund_due": return "已支付，没换成，钱会原路退回";
            case "refunded": return "已退款";
            case "expired": return "订单已过期";
            case "closed": return "订单已关闭";
            case "pending": case "created": return "等待支付";
            default: return "状态未确认";
        }
    }
    /// <summary>
    /// Accepts only an absolute https URL with no user-info part whose host equals one of four
    /// payment hosts. The comparison is exact, so subdomains fail.
    /// </summary>
    public static bool CheckoutURL(string raw) {
        Uri u;
        return Uri.TryCreate(raw, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps &&
            string.IsNullOrEmpty(u.UserInfo) &&
            (u.Host == "openapi.alipay.com" || u.Host == "openapi.alipaydev.com" ||
             u.Host == "mapi.alipay.com" || u.Host == "www.alipay.com");
    }
    /// <summary>
    /// True only for a boxed bool true, so the string "true" or the number 1 is refused.
    /// </summary>
    public static bool Trial(Dictionary<string,object> account) {
        object raw; return account != null && account.TryGetValue("trial", out raw) && raw is bool && (bool)raw;
    }
    /// <summary>
    /// Returns plan_until only when then_plan is exactly shared and the date parses.
    /// </summary>
    public static DateTimeOffset? PlanUntil(Dictionary<string,object> account) {
        DateTimeOffset value;
        return Text(account,"then_plan") == "shared" && Date(Text(account,"plan_until"), out value) ? (DateTimeOffset?)value : null;
    }
    /// <summary>
    /// Reads the date at UTC+8, so an instant at 20:00 UTC shows the following day.
    /// </summary>
    public static string BeijingDay(DateTimeOffset d) {
        var b = d.ToOffset(TimeSpan.FromHours(8));
        return b.Month + "月" + b.Day + "日";
    }
    /// <summary>
    /// The level is 2 when throttled, 1 at 80% used or more, and otherwise 0. It also stays 0 when
    /// no valid quota exists and null is returned.
    /// </summary>
    public static string Traffic(Dictionary<string,object> account, out int level) {
        level = 0;
        var q = Quota(account);
        if (q == null) return null;
        level = q.Slowed ? 2 : q.NearlyUsed ? 1 : 0;
        return q.Text;
    }
    /// <summary>
    /// Returns false with both outputs 0 when Quota rejects the data.
    /// </summary>
    public static bool TrafficBytes(Dictionary<string,object> account, out long used, out long limit) {
        used = 0; limit = 0;
        var q = Quota(account);
        if (q == null) return false;
        used = q.Used; limit = q.Limit;
        return true;
    }
    /// <summary>
    /// Requires a traffic sub-dictionary with used_bytes of at least 0 and limit_bytes above 0. The
    /// other fields default as follows: slow_kbps to 0, a missing or negative pack_left_bytes to 0,
    /// slowed to false unless it is a boxed bool, and cycle_end to null.
    /// </summary>
    public static TrafficQuota Quota(Dictionary<string,object> account) {
        object raw;
        var q = account != null && account.TryGetValue("traffic", out raw) ? raw as Dictionary<string,object> : null;
        long used, limit;
        if (q == null || !Number(q,"used_bytes",out used) || !Number(q,"limit_bytes",out limit) || used < 0 || limit <= 0) return null;
        long slow;
        Number(q,"slow_kbps",out slow);
        long pack;
        if (!Number(q,"pack_left_bytes",out pack) || pack < 0) pack = 0;
        object sr; var slowed = q.TryGetValue("slowed", out sr) && sr is bool && (bool)sr;
        DateTimeOffset ce;
        bool hasEnd = Date(Text(q,"cycle_end"), out ce);
        return new TrafficQuota { Used = used, Limit = limit, PackLeft = pack, SlowKbps = slow, Slowed = slowed, CycleEnd = hasEnd ? (DateTimeOffset?)ce : null };
    }
    public static string ResetDay(DateTimeOffset d) { return d.ToOffset(TimeSpan.FromHours(8)).Day + " 号重置"; }
    public static string ShortSpeed(long kbps) {
        return (kbps % 1000 == 0 ? (kbps / 1000).ToString(CultureInfo.InvariantCulture) : (kbps / 1000.0).ToString("0.0", CultureInfo.InvariantCulture)) + "M";
    }
    /// <summary>
    /// Reads any boxed number Convert.ToInt64 accepts, rounding fractions to the nearest even value
    /// (2.5 gives 2). Overflow or a non-convertible object gives false. Strings and bools are
    /// refused before conversion.
    /// </summary>
    private static bool Number(Dictionary<string,object> d, string key, out long value) {
        value = 0;
        object raw;
        if (!d.TryGetValue(key,out raw) || raw == null || raw is string || raw is bool) return false;
        try { value = Convert.ToInt64(raw, CultureInfo.InvariantCulture); return true; }
        catch { return false; }
    }
    /// <summary>
    /// Matching is exact, so a differently cased tier gives null.
    /// </summary>
    static readonly string[] Tiers = new string[] { "svip", "vip", "trial", "free", "none" };
    public static string Tier(Dictionary<string,object> account) {
        string tier = Text(account,"tier");
        return tier != null && Tiers.Contains(tier) ? tier : null;
    }
    /// <summary>
    /// Rejects the whole block when line is not a known id, kbps is outside 1..1000000, or
    /// online_cap is outside 0..10000. Only the display name falls back to a default, when it is
    /// blank or longer than 40 characters.
    /// </summary>
    public static FreeTier Free(Dictionary<string,object> account) {
        object raw;
        var free = account != null && account.TryGetValue("free", out raw) ? raw as Dictionary<string,object> : null;
        if (free == null) return null;
        string line = Text(free,"line");
        string name = (Text(free,"line_name") ?? "").Trim();
        long kbps, cap;
        if (line == null || !FreeTier.KnownLine(line) || !Whole(free,"kbps",out kbps) ||
            kbps < 1 || kbps > 1000000 || !Whole(free,"online_cap",out cap) ||
            cap < 0 || cap > 10000) return null;
        return new FreeTier { Line = line, LineName = name.Length == 0 || name.Length > 40 ? "免费机房" : name,
            Kbps = (int)kbps, OnlineCap = (int)cap };
    }
    /// <summary>
    /// Stricter than Number: only int, long, decimal or double are read, and the value must be
    /// whole, so 2.0 passes and 2.5 fails. A NaN or infinite double makes ToDecimal throw, and the
    /// catch turns that into false.
    /// </summary>
    static bool Whole(Dictionary<string,object> d, string key, out long value) {
        value = 0;
        object raw;
        if (!d.TryGetValue(key,out raw) || !(raw is int || raw is long || raw is decimal || raw is double)) return false;
        try {
            var d2 = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
            if (d2 != decimal.Truncate(d2) || d2 < long.MinValue || d2 > long.MaxValue) return false;
            value = (long)d2; return true;
        } catch { return false; }
    }
    /// <summary>
    /// Uses binary gigabytes (2^30 bytes). Whole values and values of 100 or more drop the decimal,
    /// so 1.5 GiB shows 1.5 and 150.4 GiB shows 150.
    /// </summary>
    public static string GB(long bytes) {
        double g = bytes / (1024.0 * 1024 * 1024);
        return (g >= 100 || g == Math.Round(g) ? g.ToString("0", CultureInfo.InvariantCulture) : g.ToString("0.0", CultureInfo.InvariantCulture)) + " GB";
    }
    // The server's own words under an order, if it sent any.
    public static string OrderNote(Dictionary<string,object> order) {
        string note = (Text(order,"note") ?? "").Trim();
        return note.Length == 0 ? null : note;
    }
    // Buys back an extra IP the account had before, rather than a new one.
    public static bool IsRestore(string planId) {
        return planId != null && planId.StartsWith("extra-restore", StringComparison.Ordinal);
    }
    // Only SVIP has an exit IP of its own to change.
    public static bool CanChangeIP(Dictionary<string,object> account) { return Tier(account) == "svip"; }
    /// <summary>
    /// An unparsable date is never expired. An instant equal to now counts as expired.
    /// </summary>
    public static bool Expired(string raw, DateTimeOffset now) {
        DateTimeOffset until;
        return Date(raw, out until) && until <= now;
    }
    /// <summary>
    /// Returns default(DateTimeOffset) when raw does not parse.
    /// </summary>
    public static DateTimeOffset Parse(string raw) {
        DateTimeOffset value;
        Date(raw, out value);
        return value;
    }
    // The device key the server confirmed with a signed-in account; null otherwise.
    public static string ConfirmedKey(Dictionary<string,object> account) {
        object signedIn;
        return account != null && account.TryGetValue("signed_in", out signedIn) && signedIn is bool && (bool)signedIn ? Text(account,"key") : null;
    }
    /// <summary>
    /// A null or empty key is never current, whatever the account holds.
    /// </summary>
    public static bool IsCurrent(Dictionary<string,object> account, string key) {
        return !string.IsNullOrEmpty(key) && ConfirmedKey(account) == key;
    }
}
/// <summary>
/// Byte counters parsed by Quota plus text built from them. Slowed switches each text from
/// used/limit to the throttled speed.
/// </summary>
public sealed class TrafficQuota {
    public long Used, Limit, PackLeft, SlowKbps;
    public bool Slowed;
    public DateTimeOffset? CycleEnd;
    /// <summary>
    /// Appends the reset day, read at UTC+8, only when CycleEnd is known.
    /// </summary>
    public string Text {
        get {
            string back = CycleEnd.HasValue ? "，" + AccountPolicy.ResetDay(CycleEnd.Value) : "";
            return Slowed
                ? "流量用完了 · 限速 " + AccountPolicy.ShortSpeed(SlowKbps) + back
                : "已用 " + AccountPolicy.GB(Used) + " / 共 " + AccountPolicy.GB(Limit) + back;
        }
    }
    public string RingMain { get { return Slowed ? "流量用完了" : "已用 " + AccountPolicy.GB(Used) + " / 共 " + AccountPolicy.GB(Limit); } }
    public string RingNote {
        get {
            // When not throttled, shows the pack balance if it is above 0, and otherwise says
            // exhaustion only slows the connection.
            string left = Slowed ? "限速 " + AccountPolicy.ShortSpeed(SlowKbps)
                : (PackLeft > 0 ? "流量包还剩 " + AccountPolicy.GB(PackLeft) : "用完后限速，不断网");
            return (CycleEnd.HasValue ? AccountPolicy.ResetDay(CycleEnd.Value) + " · " : "") + left;
        }
    }
    /// <summary>
    /// Same as SlowNoticeFor(true), and null when not throttled.
    /// </summary>
    public string SlowNotice { get { return SlowNoticeFor(true); } }
    // Free users can't buy packs, so their exhaustion notice must not promise
    // "buy a traffic pack" — callers pass the capability they just checked.
    public string SlowNoticeFor(bool canBuyPacks) {
        return Slowed ? "流量用完了，现在限速 " + AccountPolicy.ShortSpeed(SlowKbps) +
            (canBuyPacks ? "，买个流量包马上恢复" : "，开通 VIP 后可买流量包") : null;
    }
    /// <summary>
    /// Integer form of 80% or more: Used 8 and Limit 10 give 80 &gt;= 80.
    /// </summary>
    public bool NearlyUsed { get { return Used * 10 >= Limit * 8; } }
    // The same counters in whole MiB: the month's traffic, what is spent of it, and what is left
    // with the packs (never below 0).
    public int IncludedMB { get { return (int)(Limit >> 20); } }
    public int SpentMB { get { return (int)(Used >> 20); } }
    /// <summary>
    /// Computes Limit - Used + PackLeft, floors it at 0 and shifts by 20. Limit 10 GiB, used 12 GiB
    /// and pack 5 GiB leave 3 GiB, which is 3072.
    /// </summary>
    public int RemainingMB { get { return (int)(Math.Max(0, Limit - Used + PackLeft) >> 20); } }
}
// Backend-confirmed quota of a signed-in free user.
public sealed class FreeTier {
    public string Line, LineName;
    public int Kbps, OnlineCap;
    /// <summary>
    /// Accepts fixed ids plus dc- with two lowercase letters, ded-2 to ded-10, and sh- with 1 to 39
    /// lowercase letters, digits or hyphens not starting with a hyphen. \z anchors at the true end,
    /// so a trailing newline fails.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Known = new System.Text.RegularExpressions.Regex(
        "^(residential|datacenter|us|dedicated|dc-[a-z]{2}|ded-([2-9]|10)|sh-[a-z0-9][a-z0-9-]{0,38})\\z");
    public static bool KnownLine(string id) {
        return id != null && Known.IsMatch(id);
    }
}
// One SVIP extra-IP the customer can include in the renewal order.
public sealed class RenewExtra {
    public int Slot;
    public string Name;
}
/// <summary>
/// Each flag property compares Plan with a different fixed value, so at most one of them is true.
/// </summary>
public sealed class PlanOption {
    public string Id, Plan, Name;
    public int Cents, Days;
    public bool Upgrade;
    public bool SVIP { get { return Plan == "dedicated"; } }
    public bool Extra { get { return Plan == "extra"; } }
    public bool Pack { get { return Plan == "pack"; } }
    public bool ChangeIP { get { return Plan == "change-ip"; } }
    // Extras already on the account that the customer can rebuy at a new price.
    public List<RenewExtra> RenewExtras = new List<RenewExtra>();
    // Price under exactly k of those extras kept.
    public int[] CentsByExtras;
}
// One country the customer may choose.
public sealed class ChangeIPCountry {
    public string Code;
    public string Name;
    // Inside the base price, so picking it adds nothing to pay.
    public bool Free;
}
// The change-ip catalogue: a base price, the current country and the countries on offer.
public sealed class ChangeIPOffer {
    public int Cents;
    public string Current;
    public List<ChangeIPCountry> Countries = new List<ChangeIPCountry>();
}
}
