using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Linq;
using System.Web.Script.Serialization;

namespace Priredor
{
    /// <summary>One message in a support ticket's conversation.</summary>
    public sealed class SupportMessage
    {
        public bool Mine;
        public string Text;
        public DateTimeOffset? At;
    }

    public sealed class SupportTicket
    {
        public long Id;
        public DateTimeOffset? Received;
        public DateTimeOffset? LastAnswer;
        public int Shots;
        public string Kind = "";
        public string Text = "";
        /// <summary>open | done — the person's own half of it.</summary>
        public string Status = "open";
        public List<SupportMessage> Replies = new List<SupportMessage>();
        /// <summary>processing | replied | resolved, as the list hands it back; when the list
        /// has no such field it is worked out from the status.</summary>
        public string State = "";

        /// <summary>The person's own verdict on the answer, empty while none was given.</summary>
        public string Feedback = "";
    }

    public sealed class SupportList
    {
        public bool CanReply;
        public List<SupportTicket> Tickets = new List<SupportTicket>();
    }

    public static class SupportThreads
    {
        /// <summary>The longest reply that may be sent.</summary>
        public const int MaxText = 500;

        public static SupportList Parse(Dictionary<string, object> data)
        {
            var list = new SupportList();
            if (data == null) return list;
            object capable;
            // A missing or non-boolean can_reply counts as false.
            list.CanReply = data.TryGetValue("can_reply", out capable) && capable is bool && (bool)capable;
            foreach (var row in Rows(data, "tickets"))
            {
                long id;
                // Rows without a valid positive id are skipped, since seen/notified records key on
                // the id.
                if (!Id(row, out id)) continue;
                var t = new SupportTicket
                {
                    Id = id,
                    Received = Time(AccountPolicy.Text(row, "received")),
                    Kind = AccountPolicy.Text(row, "kind") ?? "",
                    Text = AccountPolicy.Text(row, "text") ?? "",
                    Status = AccountPolicy.Text(row, "status") ?? "open",
                    LastAnswer = Time(AccountPolicy.Text(row, "last_answer")),
                };
                // The state is set after LastAnswer so that a derived state can tell whether an
                // answer came.
                t.State = State(AccountPolicy.Text(row, "state"), t.Status, t.LastAnswer.HasValue);
                t.Feedback = AccountPolicy.Text(row, "feedback") ?? "";
                long total;
                // The count is capped at 100 so a huge number cannot overflow the int.
                if (Id(row, "shots", out total)) t.Shots = (int)Math.Min(total, 100L);
                // Empty replies are dropped, so the conversation never shows a blank bubble.
                foreach (var reply in Rows(row, "replies"))
                {
                    var txt = AccountPolicy.Text(reply, "text");
                    if (string.IsNullOrEmpty(txt)) continue;
                    t.Replies.Add(new SupportMessage
                    {
                        Mine = AccountPolicy.Text(reply, "dir") == "in",
                        Text = txt,
                        At = Time(AccountPolicy.Text(reply, "at")),
                    });
                }
                list.Tickets.Add(t);
            }
            return list;
        }

        private static List<Dictionary<string, object>> Rows(Dictionary<string, object> data, string key)
        {
            object node;
            return data.TryGetValue(key, out node) && node is IList
                ? ((IList)node).Cast<object>().OfType<Dictionary<string, object>>().ToList()
                : new List<Dictionary<string, object>>();
        }

        private static bool Id(Dictionary<string, object> row, out long id) { return Id(row, "id", out id); }
        private static bool Id(Dictionary<string, object> row, string key, out long id)
        {
            id = 0;
            object value;
            // JavaScriptSerializer gives int, long or decimal for numbers. Anything else, a
            // fraction, or a value of zero or less is rejected.
            if (!row.TryGetValue(key, out value) || value == null) return false;
            if (value is int) id = (int)value;
            else if (value is long) id = (long)value;
            else if (value is decimal && (decimal)value == Math.Floor((decimal)value)
                     && (decimal)value <= long.MaxValue) id = (long)(decimal)value;
            else return false;
            return id > 0;
        }

        /// <summary>Timestamps may carry more fractional digits than DateTimeOffset parses,
        /// so they are cut to seven first.</summary>
        private static readonly System.Text.RegularExpressions.Regex fraction =
            new System.Text.RegularExpressions.Regex(@"(\.\d{7})\d+");
        public static DateTimeOffset? Time(string raw)
        {
            // "AssumeUniversal" treats a stamp without an offset as UTC. A stamp that does not
            // parse becomes null, not an error.
            return string.IsNullOrEmpty(raw) ? (DateTimeOffset?)null : DateTimeOffset.TryParse(
                fraction.Replace(raw, "$1"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var v) ? v : (DateTimeOffset?)null;
        }

        /// <summary>Which of the three states a ticket is in: the given one when it is known,
        /// otherwise worked out from the status and whether an answer came.</summary>
        public static string State(string given, string status, bool answered)
        {
            if (given == "processing" || given == "replied" || given == "resolved") return given;
            // open → processing; done with an answer → replied; anything else, including an
            // unknown status, → resolved.
            return status == "open" ? "processing" : status == "done" && answered ? "replied" : "resolved";
        }

        public static string StatusText(SupportTicket t)
        {
            string s = string.IsNullOrEmpty(t.State) ? State(null, t.Status, t.LastAnswer.HasValue) : t.State;
            switch (s)
            {
                case "processing": return "处理中";
                case "replied": return "已回复";
                default: return "已解决";
            }
        }

        /// <summary>Whether this reply still wants the person's answer.</summary>
        public static bool AsksFeedback(SupportTicket t)
        {
            return t.State == "replied" && string.IsNullOrEmpty(t.Feedback);
        }

        public static string KindName(string kind)
        {
            switch (kind)
            {
                case "connect": return "连不上";
                case "slow": return "网速慢";
                case "payment": return "付款";
                case "claude": return "Claude";
                default: return "其他";
            }
        }

        /// <summary>One ticket as the person sees it: their own words, then each reply.</summary>
        public static List<SupportMessage> Messages(SupportTicket t)
        {
            var list = new List<SupportMessage>();
            if (t.Text != "") list.Add(new SupportMessage { Mine = true, Text = t.Text, At = t.Received });
            list.AddRange(t.Replies);
            return list;
        }

        public static string TimeText(DateTimeOffset? at)
        {
            if (!at.HasValue) return "";
            // Times are always shown at UTC+8, whatever the machine's zone.
            var v = at.Value.ToOffset(TimeSpan.FromHours(8));
            return v.ToString("M'月'd'日' HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>The line under a ticket's title: when it was sent and what it said.</summary>
        public static string RowSub(SupportTicket t)
        {
            // Only the first line is used, cut to 24 characters, so the row stays a single line.
            string said = (t.Text ?? "").Split(new[] { '\n' })[0].Trim();
            if (said.Length > 24) said = said.Substring(0, 24) + "…";
            return TimeText(t.Received) + (said == "" ? "" : " · " + said);
        }

        /// <summary>Why a reply cannot be sent as it stands, or null. Checked on the person's
        /// side too, before anything is sent.</summary>
        public static string Check(string text)
        {
            text = (text ?? "").Trim();
            if (text == "") return "请先写点内容。";
            // Length is counted in UTF-16 units after trimming, the same trimmed text ReplyRequest
            // sends.
            if (text.Length > MaxText) return "最多 " + MaxText + " 字，请写短一点。";
            return null;
        }

        public static object MineRequest(string token)
        {
            return new { op = "support_mine", token = token };
        }

        public static object ReplyRequest(string token, long id, string text)
        {
            // text must not be null, since Trim would throw.
            return new { op = "support_reply", token = token, id = id, text = text.Trim() };
        }

        public static object FeedbackRequest(string token, long id, bool solved)
        {
            return new { op = "support_feedback", token = token, id = id, verdict = solved ? "solved" : "unsolved" };
        }

        public static string FeedbackFailure(string code)
        {
            return code == "rate_limited" ? "发得太频繁了，请过一会儿再试。"
                : code == "ticket_not_found" ? "这张工单找不到了（可能已经过期），请重新提交工单。"
                : "没有提交成功，请检查网络后再试。";
        }

        /// <summary>A screenshot the person attaches to an open ticket.</summary>
        public static object ShotRequest(string token, long id, byte[] jpeg)
        {
            // jpeg must not be null, since Base64 conversion would throw.
            return new { op = "support_shot", token = token, id = id, data = Convert.ToBase64String(jpeg) };
        }

        /// <summary>The words behind a refused reply. not_found is its own case: the ticket
        /// is there but cannot be continued in the app.</summary>
        public static string ReplyFailure(string code)
        {
            switch (code)
            {
                case "ticket_not_found": return "这张工单找不到了（可能已经过期），请重新提交工单。";
                case "rate_limited": return "发得太频繁了，请过一会儿再试。";
                case "not_found": return "现在不能在软件里接着说。要补充情况，请再提交一次工单并写上工单号。";
                // The server rejects over-long text as invalid_request, so it gets the same words
                // as the local length check.
                case "invalid_request": return "最多 " + MaxText + " 字，请写短一点。";
                case "not_activated": case "unauthorized": return "登录已过期，请重新登录后再试。";
                default: return "没有发送成功，请检查网络后再试。";
            }
        }
    }

    /// <summary>The latest answer moment per ticket that has been recorded for an account,
    /// kept in its own file.</summary>
    public sealed class SupportSeen
    {
        public static string DefaultPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "support-seen.json");
        /// <summary>What the person has already been told about, in a record of its own.</summary>
        public static string NotifiedPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "support-notified.json");

        private readonly string path;
        private readonly string account;

        public SupportSeen(string account, string path = null)
        {
            this.account = account ?? "";
            this.path = path ?? DefaultPath;
        }

        /// <summary>Whether this account has an entry at all.</summary>
        public bool Known { get { return All().ContainsKey(account); } }

        public void Touch()
        {
            // Touch only creates an empty entry and never clears existing ones. That first entry
            // is what makes Known true.
            if (Known) return;
            var all = All();
            all[account] = new Dictionary<string, long>();
            Save(all);
        }

        private void Save(Dictionary<string, Dictionary<string, long>> all)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(all));
            }
            catch { /* Out of disk or locked: the worst is telling this person again, never the app */ }
        }

        private Dictionary<string, Dictionary<string, long>> All()
        {
            try
            {
                if (File.Exists(path))
                {
                    var o = new JavaScriptSerializer()
                        .Deserialize<Dictionary<string, Dictionary<string, long>>>(File.ReadAllText(path));
                    // A missing, corrupt or literal-null file reads as empty, so every ticket
                    // looks new and notices can repeat.
                    if (o != null) return o;
                }
            }
            catch { }
            return new Dictionary<string, Dictionary<string, long>>();
        }

        public Dictionary<long, long> Load()
        {
            var seen = new Dictionary<long, long>();
            Dictionary<string, long> mine;
            if (All().TryGetValue(account, out mine) && mine != null)
            {
                long id;
                foreach (var kv in mine)
                {
                    // JSON object keys are strings, so ids are stored as text. Keys that do not
                    // parse are dropped.
                    if (long.TryParse(kv.Key, NumberStyles.None, CultureInfo.InvariantCulture, out id))
                        seen[id] = kv.Value;
                }
            }
            return seen;
        }

        private static long Ms(DateTimeOffset at) { return at.ToUnixTimeMilliseconds(); }

        /// <summary>The tickets whose last answer is newer than what was recorded, without
        /// recording anything.</summary>
        public List<long> Fresh(IEnumerable<SupportTicket> tickets)
        {
            var seen = Load();
            var news = new List<long>();
            foreach (var t in tickets)
            {
                if (!t.LastAnswer.HasValue) continue; // Nothing has come back, so there is no news
                long prev;
                // An unrecorded ticket has prev = 0, so any answer counts as fresh.
                seen.TryGetValue(t.Id, out prev);
                if (Ms(t.LastAnswer.Value) > prev) news.Add(t.Id);
            }
            return news;
        }

        /// <summary>Records a ticket's last answer as seen, never moving backwards, and drops
        /// the entries of tickets no longer listed.</summary>
        public void Mark(SupportTicket ticket, IEnumerable<SupportTicket> listed)
        {
            if (!ticket.LastAnswer.HasValue) return; // Nothing to remember yet
            var seen = Load();
            long prev;
            seen.TryGetValue(ticket.Id, out prev);
            // Math.Max keeps the record from moving backwards if the server reports an older
            // answer time.
            seen[ticket.Id] = Math.Max(prev, Ms(ticket.LastAnswer.Value));
            // Ids of tickets no longer listed are pruned, so the file does not grow without bound.
            var keep = new HashSet<long>(listed.Select(t => t.Id));
            keep.Add(ticket.Id); // The one we just saw, even if it has since been closed
            var all = All();
            all[account] = seen.Where(kv => keep.Contains(kv.Key))
                .ToDictionary(kv => kv.Key.ToString(CultureInfo.InvariantCulture), kv => kv.Value);
            Save(all);
        }
    }

    /// <summary>Deciding whether to TELL the person about new answers.</summary>
    public static class SupportNotify
    {
        /// <summary>The tickets to announce. The FIRST sight of tickets is only recorded, so
        /// old answers do not wake the person after updating.</summary>
        public static List<SupportTicket> Due(List<SupportTicket> tickets,
                                              SupportSeen seen, SupportSeen notified)
        {
            // Known is read before Touch or Mark, which would create the entry. Reading it
            // afterwards would never find a first sight.
            bool fresh = !notified.Known;
            // Only a ticket that is both unread and not yet announced is told about.
            var speak = new HashSet<long>(seen.Fresh(tickets));
            // A ticket must be fresh in both records: not yet opened and not yet announced.
            speak.IntersectWith(notified.Fresh(tickets));
            var due = tickets.Where(t => speak.Contains(t.Id)).ToList();
            // Due tickets are marked as notified even on a first sight. That way old answers are
            // absorbed and not announced on the next check.
            foreach (var t in due) notified.Mark(t, tickets);
            notified.Touch();
            // The first sight announces nothing, though it still records what it saw.
            return fresh ? new List<SupportTicket>() : due;
        }
    }

    /// <summary>Support's findings for one machine, put together the way a person reading
    /// a ticket would.</summary>
    public sealed class SupportCheck
    {
        public bool Expired;
        public string Latest;
        public List<string> Proxies = new List<string>();
        public bool LineFull;
        public string Roomiest;
        public bool WokeDisconnected;
    }

    public sealed class SupportFinding
    {
        public string Fix; // which button: renew | update | cleanup | switch | reconnect
        public string Title, Detail, Button;
    }

    public static class SupportHelp
    {
        /// <summary>How recent a wake from sleep must be to count as a finding.</summary>
        public static readonly TimeSpan WokeWithin = TimeSpan.FromMinutes(10);
        /// <summary>How long to wait for a version answer.</summary>
        public static readonly TimeSpan VersionWait = TimeSpan.FromSeconds(3);

        /// <summary>What the checklist found, in the order a person should act on it: an
        /// account problem first, since nothing else helps until the account works.</summary>
        public static List<SupportFinding> Findings(SupportCheck c)
        {
            var f = new List<SupportFinding>();
            // The order of these checks is the order shown to the person, so the account comes
            // first.
            if (c.Expired) f.Add(new SupportFinding { Fix = "renew", Title = "套餐已经到期",
                Detail = "到期后就连不上了，续费后马上能用。", Button = "去续费" });
            if (c.Latest != null) f.Add(new SupportFinding { Fix = "update", Title = "有新版本 " + c.Latest,
                Detail = "新版本改进了连接，建议先更新再试。", Button = "去更新" });
            if (c.Proxies.Count > 0) f.Add(new SupportFinding { Fix = "cleanup", Title = "电脑上开着其他代理软件",
                Detail = string.Join("、", c.Proxies.Take(3)) + " 会和蜂速抢网络，导致连不上或时断时续。",
                Button = "清理其他代理软件" });
            if (c.LineFull) f.Add(new SupportFinding { Fix = "switch", Title = "这条线路现在人满了",
                Detail = "换到人最少的线路就能连上。",
                Button = c.Roomiest != null ? "换到「" + c.Roomiest + "」" : "换到人最少的线" });
            if (c.WokeDisconnected) f.Add(new SupportFinding { Fix = "reconnect", Title = "电脑刚睡醒，连接断开了",
                Detail = "睡眠时网络会暂停，重新连接一下就好。", Button = "重新连接" });
            return f;
        }
    }

}
