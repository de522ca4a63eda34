using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Priredor
{
    /// <summary>
    /// Static rules for keeping, dropping and explaining the connection; every method is a pure
    /// function of its arguments, with the clock passed in as utcNow.
    /// </summary>
    public static class Stable
    {
        /// <summary>
        /// A lapsed lease gets this many quiet tries on the same line; attempt four and later fall
        /// back to the ordinary reconnect detail.
        /// </summary>
        public const int QuietReconnectTries = 3;
        /// <summary>
        /// Seconds of lease that must remain for the tunnel to be kept while the API is
        /// unreachable; TunnelKeepDelay also never schedules a try inside this margin.
        /// </summary>
        public const double TunnelKeepFloor = 30;
        /// <summary>
        /// Seconds after a wake during which the machine counts as having just woken.
        /// </summary>
        public const double WakeNetworkWait = 30;
        // How far back a break may be dated to the last verified moment.
        public static readonly TimeSpan BreakBackdate = TimeSpan.FromMinutes(10);
        // Failure codes that mean the API could not be reached at all.
        public static readonly string[] ApiUnreachable = new string[]
        {
            "service_unavailable", "request_failed", "timeout", "tls",
        };

        // A probe note reduced to lower-case words, '=', '.' and '_', single-spaced and at
        // most 120 characters.
        public static string ProbeNoteWord(string note)
        {
            if (string.IsNullOrEmpty(note)) return "";
            // The pattern is applied before any lower-casing, so upper-case letters are deleted
            // rather than converted: "Hop=Exit" becomes "op=xit".
            string word = Regex.Replace(note.Trim(), "[^a-z0-9_=. ]", "");
            word = Regex.Replace(word, " +", " ");
            return word.Length > 120 ? word.Substring(0, 120).TrimEnd() : word;
        }

        // Which hop a probe note names — entry, gateway or exit — or empty.
        public static string ProbeHop(string note)
        {
            // The leading space means a hop= at the very start of the note is not matched; the
            // value must end at a space or the end of the note.
            Match m = Regex.Match(note ?? "", " hop=(entry|gateway|exit)(?: |$)");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Tells a slow probe from a refused one by the note's opening "refused=" field; an empty
        /// or null note gives empty.
        /// </summary>
        public static string ProbeFail(string note)
        {
            if (string.IsNullOrEmpty(note)) return "";
            // Only "refused=0 " or "refused=1 " with a trailing space counts as slow; any other
            // opening, including a note that is just "refused=1", is reported as probe_refused.
            return note.StartsWith("refused=0 ", StringComparison.Ordinal) || note.StartsWith("refused=1 ", StringComparison.Ordinal)
                ? "probe_slow" : "probe_refused";
        }

        // When a break found by a failed renewal began: the last verified moment, if it is
        // recent enough to stand, otherwise now.
        public static DateTime BreakStart(string reason, Dictionary<string, object> latest, Dictionary<string, object> healthy, DateTime utcNow)
        {
            // Only a failed status renewal may be backdated; every other reason starts the break
            // now.
            if (reason != "renew_status") return utcNow;
            object at = null;
            // The latest status is tried first and the healthy one only when the latest has no
            // string verified_at, so a stale healthy stamp never overrides a newer one.
            if ((latest == null || !latest.TryGetValue("verified_at", out at) || !(at is string))
                && (healthy == null || !healthy.TryGetValue("verified_at", out at) || !(at is string))) return utcNow;
            DateTimeOffset parsed;
            if (!DateTimeOffset.TryParse((string)at, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return utcNow;
            DateTime verified = parsed.UtcDateTime;
            // A stamp in the future or older than BreakBackdate is not trusted. With now 12:00, a
            // stamp at 11:55 stands, one at 11:49 gives 12:00.
            return verified <= utcNow && utcNow - verified <= BreakBackdate ? verified : utcNow;
        }

        /// <summary>
        /// True only for a final renewal error that neither gets the quiet reconnect
        /// (inactive_device) nor is one the session waits out.
        /// </summary>
        public static bool RenewalEndsSession(string code)
        {
            return code != null && Array.IndexOf(RenewalPolicy.FinalErrors, code) >= 0
                && code != "inactive_device" && !RenewalPolicy.SessionWaits(code);
        }

        // A lapsed lease reconnects quietly on the same line; the reason says whether the
        // machine had just woken.
        public static string QuietReconnectReason(string code, bool wokeUp)
        {
            // Null for every other code is what RenewalFailureIsQuiet tests.
            return code == "inactive_device" ? (wokeUp ? "wake" : "lease_lapsed") : null;
        }

        public static bool RenewalFailureIsQuiet(string code)
        {
            return QuietReconnectReason(code, false) != null;
        }

        /// <summary>
        /// Attempts are counted from one; attempt 3 still holds, attempt 4 does not.
        /// </summary>
        public static bool QuietReconnectHolds(int attempt)
        {
            return attempt <= QuietReconnectTries;
        }

        /// <summary>
        /// The status shown during a quiet reconnect; an empty note falls back to the stock
        /// wording.
        /// </summary>
        public static StatusLook QuietReconnectLook(string note)
        {
            return new StatusLook
            {
                Kind = StatusKind.Busy,
                Pill = "重新连接中",
                Big = "正在重新连接 · 原线路",
                Desc = string.IsNullOrEmpty(note) ? "正在按原线路连回来，断线保护保持开启。" : note,
                Actions = new NextAction[] { NextAction.Disconnect, NextAction.Report },
            };
        }

        /// <summary>
        /// The quiet look shows only in the Fault phase and gives way to either kind of waiting
        /// state.
        /// </summary>
        public static bool ShowsQuietReconnect(bool quiet, bool reconnecting, UIPhase phase, bool waiting, bool exitWait)
        {
            return quiet && reconnecting && phase == UIPhase.Fault && !waiting && !exitWait;
        }

        public static string QuietReconnectDetail(bool wokeUp, int attempt)
        {
            if (!QuietReconnectHolds(attempt)) return RenewalPolicy.ReconnectDetail(attempt);
            return wokeUp ? "电脑刚醒，正在按原线路连回来…" : "正在按原线路连回来，断线保护保持开启。";
        }

        // Whether the tunnel can be kept while the API is unreachable: the exit was verified,
        // protection is on, the handshake was verified and the lease still has time left.
        public static bool TunnelStillCarries(Dictionary<string, object> health, bool exitVerified, string failure, DateTime utcNow)
        {
            // Only the failure codes in ApiUnreachable qualify; any other failure, or an
            // unverified exit, drops the tunnel.
            if (health == null || failure == null || Array.IndexOf(ApiUnreachable, failure) < 0 || !exitVerified) return false;
            object v;
            // Values are type-checked, so a missing key, a non-string state or a non-bool flag
            // reads as false rather than throwing.
            if (!health.TryGetValue("state", out v) || v as string != "connecting") return false;
            if (!health.TryGetValue("protection_active", out v) || !(v is bool) || !(bool)v) return false;
            if (!health.TryGetValue("handshake_verified", out v) || !(v is bool) || !(bool)v) return false;
            return RenewalPolicy.LeaseRemaining(health, utcNow) > TunnelKeepFloor;
        }

        // Seconds a local lease hold pushes the lease ahead, and the longest all holds together
        // may keep a tunnel the server no longer renews.
        public const double LeaseHoldSeconds = 90;
        public static readonly TimeSpan LeaseHoldMax = TimeSpan.FromMinutes(10);

        // The server can't be reached, the tunnel still carries a verified exit, its lease is
        // about to run out, and the holds so far stay under LeaseHoldMax.
        public static bool LeaseHoldDue(Dictionary<string, object> health, bool exitVerified, string failure, DateTime? heldSince, DateTime utcNow)
        {
            if (heldSince.HasValue && utcNow - heldSince.Value >= LeaseHoldMax) return false;
            if (health == null || failure == null || Array.IndexOf(ApiUnreachable, failure) < 0 || !exitVerified) return false;
            object v;
            if (!health.TryGetValue("state", out v) || v as string != "connecting") return false;
            if (!health.TryGetValue("protection_active", out v) || !(v is bool) || !(bool)v) return false;
            if (!health.TryGetValue("handshake_verified", out v) || !(v is bool) || !(bool)v) return false;
            return RenewalPolicy.LeaseRemaining(health, utcNow) <= LeaseHoldSeconds;
        }

        public static string LeaseHoldExpiry(DateTime utcNow)
        {
            return utcNow.AddSeconds(LeaseHoldSeconds).ToString("o", CultureInfo.InvariantCulture);
        }

        // Seconds until the next try: doubling from five, capped at thirty, and never past
        // the point where the lease would run out.
        public static double TunnelKeepDelay(int failures, double leaseRemaining)
        {
            // Zero and one failures both give 5; then 10, 20, and 30 from the fourth on.
            double backoff = Math.Min(30, 5 * Math.Pow(2, Math.Max(1, failures) - 1));
            // With 40 seconds of lease and a backoff of 20, the delay is 10; with 32 seconds it
            // would be 2, and it is floored at 1 even when the lease is already inside the margin.
            return Math.Max(1, Math.Min(backoff, leaseRemaining - TunnelKeepFloor));
        }

        /// <summary>
        /// The order matters: a server error keeps its own name even on an API call, and a timeout
        /// is named before the API catch-all.
        /// </summary>
        public static string FailureCode(Exception e, bool api)
        {
            ServerError server = e as ServerError;
            if (server != null) return server.Name;
            if (e is TimeoutException) return "timeout";
            if (api) return "request_failed";
            if (e is VerificationError) return "verification";
            // Outside the API, any other exception is named by its type in lower case, e.g.
            // "ioexception"; null gives empty.
            return e == null ? "" : e.GetType().Name.ToLowerInvariant();
        }

        public static bool JustWoke(DateTime? wokeAt, DateTime utcNow)
        {
            // A wake stamped later than now gives a negative gap and still counts as just woken.
            return wokeAt.HasValue && (utcNow - wokeAt.Value).TotalSeconds < WakeNetworkWait;
        }

        // Title and body of the confirmation before switching lines.
        public static string[] LineSwitchNote(string fromName, bool fromDedicated, string toName, bool connected = true)
        {
            // The wording differs by whether a connection is up: connected means the switch
            // happens now, otherwise on the next connect.
            string body = connected
                ? "换线路会换出口 IP。正在登录的 Claude 可能要求重新验证，频繁换容易被风控。"
                : "下次连接会走「" + toName + "」，出口 IP 会从现在的换成下面这个。登录着的 Claude 可能要求重新验证，频繁换容易被风控。";
            if (fromDedicated) body += "\r\n\r\n「" + fromName + "」是你的专属 IP，换回这条线路才是你的专属 IP。";
            if (connected) body += "\r\n\r\n换之前蜂速会先关掉 Claude（还有 ChatGPT、Codex），断线保护一直开着，几秒后就走「" + toName + "」，换好后再打开。";
            return new string[] { "换到「" + toName + "」？", body };
        }

        // What to say when a switch failed and the connection went back to the line it was
        // on, worded from the code the server gave back.
        public static string LineSwitchBack(string failed, string back, string code, ServerLine line = null)
        {
            // The line is used only for the line_full wording; every code other than the two named
            // gets the generic "cannot connect" text.
            string why = code == "line_full" ? LineFull.Text(line, true)
                : code == "line_unavailable" ? "那条线路暂时不可用。"
                : "那条线路这会儿连不上。";
            return "没能换到「" + failed + "」：" + why + "已经回到「" + back + "」，IP 没变。";
        }

        // Whether the region seen matches the line's country. Null when either is not a
        // two-letter code, or the region seen is XX or T1.
        public static bool? RegionVerdict(string seenLoc, string lineCountry)
        {
            // Case is ignored on both sides, so "jp" and "JP" agree.
            string seen = (seenLoc ?? "").ToUpperInvariant();
            string line = (lineCountry ?? "").ToUpperInvariant();
            // XX and T1 are placeholder regions rather than countries, so they give no verdict
            // instead of a mismatch.
            if (!Regex.IsMatch(seen, "^[A-Z]{2}$") || !Regex.IsMatch(line, "^[A-Z]{2}$") || seen == "XX" || seen == "T1") return null;
            return seen == line;
        }

        // Reads Akamai's whoami answer: the quoted strings are taken in order, and the values
        // after "ns" and "ecs" are picked out by name. Null when no "ns" value is present.
        public static string[] AkamaiWhoami(string text)
        {
            List<string> strings = new List<string>();
            foreach (Match m in Regex.Matches(text ?? "", "\"([^\"]*)\""))
                strings.Add(m.Groups[1].Value);
            string ns = null, ecs = "";
            // Each name takes the next quoted string as its value and skips it, so a value that
            // itself reads "ns" is not taken for a name. The first ns is kept; a later ecs
            // replaces an earlier one.
            for (int i = 0; i + 1 < strings.Count; i++)
            {
                if (strings[i] == "ns" && ns == null) { ns = strings[i + 1]; i++; }
                else if (strings[i] == "ecs") { ecs = strings[i + 1]; i++; }
            }
            // An "ns" with an empty value also gives null.
            return string.IsNullOrEmpty(ns) ? null : new string[] { ns, ecs };
        }

        // Cloudflare's published anycast ranges, bundled rather than fetched.
        public static readonly string[] CloudflareRanges = new string[]
        {
            "173.245.48.0/20", "103.21.244.0/22", "103.22.200.0/22", "103.31.4.0/22",
            "141.101.64.0/18", "108.162.192.0/18", "190.93.240.0/20", "188.114.96.0/20",
            "197.234.240.0/22", "198.41.128.0/17", "162.158.0.0/15", "104.16.0.0/13",
            "104.24.0.0/14", "172.64.0.0/13", "131.0.72.0/22",
            "2400:cb00::/32", "2606:4700::/32", "2803:f800::/32", "2405:b500::/32",
            "2405:8100::/32", "2a06:98c0::/29", "2c0f:f248::/32",
        };

        // Whether an address sits inside any of those ranges. Numeric, not textual: an IPv6
        // address has more than one way to be written. Malformed or empty is false.
        public static bool InCloudflare(string ip)
        {
            IPAddress parsed;
            if (!IPAddress.TryParse(ip ?? "", out parsed)) return false;
            // IPv4 gives 4 bytes and IPv6 16, so the length check below keeps each address to
            // ranges of its own family.
            byte[] bytes = parsed.GetAddressBytes();
            foreach (string range in CloudflareRanges)
            {
                string[] parts = range.Split('/');
                IPAddress net;
                int bits;
                if (!IPAddress.TryParse(parts[0], out net) || !int.TryParse(parts[1], out bits)) continue;
                byte[] nb = net.GetAddressBytes();
                if (nb.Length != bytes.Length) continue;
                bool match = true;
                // Whole bytes are compared until the prefix is used up; the last byte is partly
                // masked. For /20, bytes 0 and 1 use 0xFF and byte 2 uses 0xF0.
                for (int i = 0; i < bytes.Length && i * 8 < bits; i++)
                {
                    int b = bits - i * 8;
                    byte mask = b >= 8 ? (byte)0xFF : (byte)(0xFF << (8 - b));
                    if ((bytes[i] & mask) != (nb[i] & mask)) { match = false; break; }
                }
                if (match) return true;
            }
            return false;
        }

        // Browsers whose STUN traffic the server has a rule for.
        public static readonly string[] StunRefused = new string[]
        {
            "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "opera.exe", "vivaldi.exe",
            "iexplore.exe", "360se.exe", "360chrome.exe", "QQBrowser.exe", "SogouExplorer.exe",
            "2345Explorer.exe", "liebao.exe", "Arc.exe",
        };

        // The programs given that are not in that list, by name without extension, each once.
        public static List<string> BrowsersWithoutStunRule(IEnumerable<string> programs)
        {
            List<string> missing = new List<string>();
            foreach (string raw in programs)
            {
                // Quotes and surrounding space are stripped first, so a quoted full path reduces
                // to the bare file name.
                string name = Path.GetFileName((raw ?? "").Trim().Trim('"'));
                if (name.Length == 0) continue;
                bool known = false;
                foreach (string b in StunRefused)
                    if (string.Equals(b, name, StringComparison.OrdinalIgnoreCase)) { known = true; break; }
                string plain = Path.GetFileNameWithoutExtension(name);
                // The duplicate check runs on the name without extension and is case-sensitive, so
                // "Foo.exe" and "foo.exe" are both listed.
                if (!known && !missing.Contains(plain)) missing.Add(plain);
            }
            return missing;
        }

        // The note card for a detection site showing a Chinese IP: level, title and body.
        // The level is "0" when lookups and pages were both confirmed to go through the line,
        // "3" otherwise. Null means show nothing: Claude does not see the line, or there is
        // no exit to name.
        public static string[] MainlandNote(string lineName, string place, string exit,
            bool claudeSeesLine, bool? lookupsThroughLine, bool pagesSeeLine)
        {
            if (!claudeSeesLine || string.IsNullOrEmpty(exit)) return null;
            string body = "访问国内网站用的是你自己的宽带，这是正常的，所以有些检测网站会显示一个「中国 IP」。" +
                "Claude 看到的是「" + lineName + "」的 IP：" + place + " " + exit + "，你的国内 IP 不会被 Claude 看到。";
            // A null lookup check counts as not confirmed, the same as false.
            bool retested = lookupsThroughLine == true && pagesSeeLine;
            body += retested ? "另外两项也确认过：你上了哪些网站不会被国内看到，网页也拿不到你的真实 IP。"
                : "不过上面还有提醒没处理完，处理好再检测一次更放心。";
            return new string[]
            {
                retested ? "0" : "3",
                "检测网站显示「中国 IP」？这是正常的",
                body
            };
        }

        // Whether the UI language is the language of the line's country.
        public static bool LanguageMatches(string uiCulture, string lineCountry)
        {
            // Only the language part is compared: a UI culture of "zh-TW" matches whatever
            // locale's language begins with "zh".
            string want = RegionFollow.LocaleFor(lineCountry).Split('-')[0].ToLowerInvariant();
            return (uiCulture ?? "").Split('-')[0].ToLowerInvariant() == want;
        }
    }

    // One break of the connection, as it is recorded and reported.
    public sealed class Interruption
    {
        /// <summary>
        /// Field names are lower case because they are the JSON keys both on disk and on the wire.
        /// </summary>
        public string reason = "";
        /// <summary>
        /// Seconds since the Unix epoch, UTC.
        /// </summary>
        public long at;
        public string transport = "";
        public string line = "";
        public string outcome = "";
        public int seconds;
        public int attempts;
        public string fail = "";
        public string step = "";
        // What a failed probe saw, and which hop of the path it names — entry, gateway or
        // exit.
        public string probe_note = "";
        public string hop = "";
        // Seconds of the break the machine spent asleep.
        public int slept;
        public bool relayed;
        /// <summary>
        /// Wire levels; the bool overload maps true to the legacy level and false to the wake
        /// level, never to probe.
        /// </summary>
        public const int WireLegacy = 0;
        public const int WireWake = 1;
        public const int WireProbe = 2;
        // The record as sent; each level above the legacy one adds fields.
        public Dictionary<string, object> Wire(bool legacy) { return Wire(legacy ? WireLegacy : WireWake); }
        public Dictionary<string, object> Wire(int level)
        {
            var d = new Dictionary<string, object>
            {
                { "at", at }, { "reason", reason ?? "" }, { "seconds", seconds },
                { "transport", transport ?? "" }, { "relayed", relayed },
                { "line", line ?? "" }, { "outcome", outcome ?? "" }, { "attempts", attempts },
            };
            // The legacy shape is the eight base fields only; empty or zero extras are left out,
            // not sent empty.
            if (level <= 0) return d;
            if (!string.IsNullOrEmpty(fail)) d["fail"] = fail;
            if (!string.IsNullOrEmpty(step)) d["step"] = step;
            if (slept > 0) d["slept"] = slept;
            // probe_note and hop are sent only from WireProbe up.
            if (level < WireProbe) return d;
            if (!string.IsNullOrEmpty(probe_note)) d["probe_note"] = probe_note;
            if (!string.IsNullOrEmpty(hop)) d["hop"] = hop;
            return d;
        }
        // The records as rows of JSON text, each with the device and, when given, the log
        // line that went with the batch.
        public static string[] Rows(IEnumerable<Interruption> list, string logged, string device)
        {
            var json = new JavaScriptSerializer();
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(list, (Interruption i) =>
            {
                var d = i.Wire(WireProbe);
                d["device"] = device ?? "";
                if (logged != null) d["log"] = logged;
                return json.Serialize(d);
            }));
        }
        // Whether any of the records carries what a probe saw.
        public static bool HasProbe(IEnumerable<Interruption> list)
        {
            return System.Linq.Enumerable.Any(list, (Interruption i) =>
                !string.IsNullOrEmpty(i.probe_note) || !string.IsNullOrEmpty(i.hop));
        }
        // Whether a rejection with this code calls for sending the records again in the
        // legacy shape.
        public static bool ResendLegacy(string code) { return code == "invalid_request"; }
    }

    // One break, from the moment the line was found down to the moment it came back.
    // Held in memory only.
    public sealed class BreakTracker
    {
        /// <summary>
        /// Only one break is open at a time; null means the line is not known to be down.
        /// </summary>
        private Interruption open;
        private DateTime started;
        private DateTime? asleepSince;
        private double sleptSoFar;
        public bool Asleep { get { return asleepSince != null; } }
        public Interruption Open { get { return open; } }
        public void Begin(string reason, Dictionary<string, object> local, string line, DateTime utcNow)
        {
            // A second Begin while a break is open is ignored, so the first reason and start time
            // stand.
            if (open != null) return;
            object t;
            string transport = local != null && local.TryGetValue("transport", out t) ? t as string : null;
            open = new Interruption
            {
                at = (long)(utcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds,
                // Bounded before it is recorded; anything else becomes "unknown".
                reason = Regex.IsMatch(reason ?? "", "^[a-z0-9_]{1,32}$") ? reason : "unknown",
                transport = transport == "hy2" || transport == "reality" || transport == "carrier" || transport == "cdnws" ? transport : "",
                relayed = local != null && local.TryGetValue("relayed", out t) && t is bool && (bool)t,
                line = line ?? "",
            };
            started = utcNow;
            sleptSoFar = 0;
        }
        /// <summary>
        /// Tries made while asleep are not counted.
        /// </summary>
        public void Attempt() { if (open != null && asleepSince == null) open.attempts++; }
        // The code the server answered with and which step it named, kept only when they
        // are short lower-case words.
        public void Fail(string code, string step)
        {
            if (open == null) return;
            // Each call replaces both values; a code that fails the word check clears the earlier
            // one rather than keeping it.
            open.fail = Word(code) ?? "";
            open.step = Word(step) ?? "";
        }
        // What a probe that failed actually saw, and the hop it names.
        public void Probe(string note)
        {
            if (open == null) return;
            open.probe_note = Stable.ProbeNoteWord(note);
            // The hop is read from the cleaned note, so the hop=... text has to survive
            // ProbeNoteWord.
            open.hop = Stable.ProbeHop(open.probe_note);
        }
        // Time asleep is counted apart, so it is not taken for the line being down.
        public void Sleep(DateTime utcNow) { if (asleepSince == null) asleepSince = utcNow; }
        /// <summary>
        /// Adds the part of the sleep that fell within the open break; with no break open nothing
        /// is added but the sleep still ends.
        /// </summary>
        public void Wake(DateTime utcNow)
        {
            sleptSoFar += AsleepInBreak(utcNow);
            asleepSince = null;
        }
        public Interruption End(string outcome, DateTime utcNow)
        {
            Interruption b = open;
            // Nothing open and nothing returned, not a zero-second break that never was.
            if (b == null) return null;
            // Adds a sleep still running at the end, as if the machine woke now.
            double slept = sleptSoFar + AsleepInBreak(utcNow);
            open = null;
            sleptSoFar = 0;
            b.outcome = outcome;
            b.seconds = Math.Max(0, (int)Math.Round((utcNow - started).TotalSeconds));
            // Slept time is capped at the break's length, so slept never exceeds seconds.
            b.slept = Math.Min(b.seconds, Math.Max(0, (int)Math.Round(slept)));
            return b;
        }
        // Only the part of a sleep that overlapped this break counts.
        private double AsleepInBreak(DateTime utcNow)
        {
            if (open == null || asleepSince == null) return 0;
            // A sleep that began before the break counts only from the break's start.
            DateTime from = asleepSince.Value > started ? asleepSince.Value : started;
            return Math.Max(0, (utcNow - from).TotalSeconds);
        }
        // Lower-case snake only, at most 32 characters; anything else is dropped.
        private static string Word(string s) { return s != null && Regex.IsMatch(s, "^[a-z0-9_]{1,32}$") ? s : null; }
    }

    // Tells from the gap between two heartbeats that the machine was asleep.
    public sealed class WakeClock
    {
        // A gap longer than this counts as the machine having been asleep rather than the
        // line being down.
        public static readonly TimeSpan Jump = TimeSpan.FromSeconds(90);
        /// <summary>
        /// The previous beat; null until the first Tick.
        /// </summary>
        private DateTime? last;
        // When the gap began, taken from the beat before it.
        public DateTime? JumpedFrom;

        // Whether this beat came more than Jump after the previous one, which means the
        // thread was not running for that stretch.
        public bool Tick(DateTime utcNow)
        {
            DateTime? prev = last;
            last = utcNow;
            // The first beat never counts as a jump; a gap of exactly Jump does not either.
            if (prev == null || utcNow - prev.Value <= Jump) return false;
            // Stays set after a jump until the next jump replaces it.
            JumpedFrom = prev;
            return true;
        }
        // Still asleep after twice the window.
        public static bool StuckAsleep(bool asleep, DateTime? sleptAt, DateTime utcNow)
        {
            // Asleep for more than 180 seconds.
            return asleep && sleptAt != null && utcNow - sleptAt.Value > Jump + Jump;
        }
        /// <summary>
        /// True while asleep, with no wake on record, or once Jump (90 s) has passed since the
        /// wake.
        /// </summary>
        public static bool IsNew(bool asleep, DateTime? wokeAt, DateTime utcNow)
        {
            return asleep || wokeAt == null || utcNow - wokeAt.Value >= Jump;
        }
    }

    // Whether a monitor failure is allowed to begin recovery now. Only one recovery runs at
    // a time, and one settled by a network event holds off further network triggers for a
    // while.
    public sealed class RecoveryGate
    {
        // How long a network event that restored the connection holds off another.
        public static readonly TimeSpan Quiet = TimeSpan.FromSeconds(10);
        private RecoveryTrigger? running;
        private DateTime quietUntil = DateTime.MinValue;
        public int Nudges;
        public RecoveryTrigger? Running { get { return running; } }
        public bool Request(RecoveryTrigger trigger, DateTime utcNow)
        {
            // Only network triggers are held off by the quiet window; other triggers are refused
            // only while a recovery runs.
            if (running != null || (trigger == RecoveryTrigger.Network && utcNow < quietUntil))
            {
                // A request refused is only counted.
                Nudges++;
                return false;
            }
            running = trigger;
            return true;
        }
        public void Finish(DateTime utcNow, bool settled)
        {
            running = null;
            Nudges = 0;
            // A recovery that does not settle clears the window, so the next network trigger may
            // run at once.
            quietUntil = settled ? utcNow + Quiet : DateTime.MinValue;
        }
    }

    // Breaks kept on disk until a report carries them.
    public sealed class InterruptionQueue
    {
        /// <summary>
        /// A public field, so a different file can be given before use.
        /// </summary>
        public string Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Priredor", "interruptions.json");
        // A machine that cannot report for weeks should not fill the disk finding out.
        public int Keep = 200;
        public List<Interruption> Load()
        {
            try
            {
                string raw = File.ReadAllText(Path);
                // A missing, unreadable or malformed file reads as an empty queue, so a damaged
                // file is dropped at the next save.
                return new JavaScriptSerializer().Deserialize<List<Interruption>>(raw) ?? new List<Interruption>();
            }
            catch { return new List<Interruption>(); }
        }
        public void Save(List<Interruption> list)
        {
            try
            {
                // An empty list removes the file rather than writing an empty array.
                if (list.Count == 0) { File.Delete(Path); return; }
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                // Over the limit, the oldest are dropped and the newest Keep are written.
                List<Interruption> keep = list.Count > Keep ? list.GetRange(list.Count - Keep, Keep) : list;
                File.WriteAllText(Path, new JavaScriptSerializer().Serialize(keep));
            }
            catch { }
        }
        public void Append(Interruption i)
        {
            // Reads and writes the whole file each time, with no lock, so concurrent appends can
            // lose one another.
            List<Interruption> list = Load();
            list.Add(i);
            Save(list);
            // Kept among the recent breaks on this machine too.
            RecentBreaks.Add(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), "recent-breaks.json"), i);
        }
        public List<Interruption> Batch()
        {
            List<Interruption> list = Load();
            // At most the oldest 50, in the order they were recorded.
            return list.GetRange(0, Math.Min(50, list.Count));
        }
        public void Drop(List<Interruption> sent)
        {
            // Only the ones that were actually sent go, and from the front — an
            // interruption recorded while the report was in flight stays.
            List<Interruption> list = Load();
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Records are matched in order by their serialized form; if the front of the file no
            // longer matches what was sent, nothing is removed.
            if (list.Count < sent.Count) return;
            for (int i = 0; i < sent.Count; i++)
                if (js.Serialize(list[i]) != js.Serialize(sent[i])) return;
            list.RemoveRange(0, sent.Count);
            Save(list);
        }
    }
}
