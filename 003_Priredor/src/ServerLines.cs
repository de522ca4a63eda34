using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Priredor
{
    /// <summary>Thrown when an update stops; carries the cause.</summary>
    public sealed class UpdateStopped : InvalidOperationException
    {
        public readonly string Cause;

        public UpdateStopped(string cause, string message)
            : base(message)
        {
            Cause = cause;
        }

        public static string CauseOf(Exception x)
        {
            UpdateStopped s = x as UpdateStopped;
            // Any other exception reports the generic cause "failed".
            return s != null ? s.Cause : "failed";
        }
    }

    public static class ServerLines
    {
        public const string DatacenterNote = "速度快，不适合登录 Claude";

        static readonly HashSet<string> Known = new HashSet<string>(new[] { "residential", "datacenter", "us", "dedicated" }, StringComparer.Ordinal);

        /// <summary>Line ids beyond the fixed ones: regional datacenter lines `dc-xx`, extra dedicated
        /// exits `ded-N`, and shared lines `sh-...`.</summary>
        static readonly Regex RegionLine = new Regex(@"\Adc-[a-z]{2}\z");
        /// <summary>
        /// Accepts ded-2 through ded-10 only; ded-1 and ded-11 are rejected.
        /// </summary>
        static readonly Regex ExtraLine = new Regex(@"\Aded-([2-9]|10)\z");
        /// <summary>
        /// At most 40 characters after "sh-" counting the first, and the id cannot start with a
        /// hyphen.
        /// </summary>
        static readonly Regex SharedLine = new Regex(@"\Ash-[a-z0-9][a-z0-9-]{0,38}\z");

        /// <summary>A shared line's direct copy, hidden when a datacenter line has the same exit.</summary>
        static readonly Regex DirectCopy = new Regex(@"\Ash-[a-z0-9]+-direct\z");

        public static bool IsKnown(string id)
        {
            return id != null && (Known.Contains(id) || RegionLine.IsMatch(id) || ExtraLine.IsMatch(id) || SharedLine.IsMatch(id));
        }

        /// <summary>A shared line: `residential` or any `sh-` line.</summary>
        public static bool IsShared(string id)
        {
            return id == "residential" || (id != null && SharedLine.IsMatch(id));
        }

        public static bool IsExtra(string id)
        {
            return id != null && ExtraLine.IsMatch(id);
        }

        /// <summary>Any dedicated line, the first one (`dedicated`) or one of its helpers (`ded-N`).</summary>
        public static bool IsDedicated(string id)
        {
            return id == "dedicated" || IsExtra(id);
        }

        /// <summary>A datacenter line: neither dedicated nor shared, and marked as datacenter by its kind or id.</summary>
        public static bool IsDatacenter(string id, string kind)
        {
            // Dedicated and shared ids are never datacenter, even when the server's kind says so.
            if (id == null || IsDedicated(id) || IsShared(id)) return false;
            return kind == "datacenter" || id == "datacenter" || id == "us" || RegionLine.IsMatch(id);
        }

        /// <summary>Convenience for callers holding a <see cref="ServerLine"/>: kind comes from the line itself.</summary>
        public static bool IsDatacenter(ServerLine l)
        {
            return l != null && IsDatacenter(l.Id, l.Kind);
        }

        /// <summary>True when <paramref name="l"/> is the direct copy of a datacenter line, which the picker hides.</summary>
        public static bool DatacenterCopy(ServerLine l, IEnumerable<ServerLine> lines)
        {
            return l != null && l.Id != null && DirectCopy.IsMatch(l.Id) && !string.IsNullOrEmpty(l.Exit)
                && lines.Any(d => IsDatacenter(d) && d.Exit == l.Exit);
        }

        /// <summary>The key for each row of the line picker, in order.</summary>
        public static List<string> RowKeys(IEnumerable<ServerLine> lines)
        {
            // Rows always start with "dedicated" and include "residential", whether or not the
            // list offers them, so those rows keep fixed places.
            List<string> rows = new List<string> { "dedicated" };
            foreach (string id in lines.Select(l => l.Id))
                if (IsExtra(id) && !rows.Contains(id)) rows.Add(id);
            rows.Add("residential");
            // Materialised once because DatacenterCopy scans the whole list for every shared line.
            List<ServerLine> all = lines.ToList();
            foreach (ServerLine l in all)
                if (l.Id != null && l.Id != "residential" && IsShared(l.Id) && !DatacenterCopy(l, all) && !rows.Contains(l.Id)) rows.Add(l.Id);
            foreach (ServerLine l in lines.Where(IsDatacenter))
                if (!rows.Contains(l.Id)) rows.Add(l.Id);
            return rows;
        }

        /// <summary>The built-in line list: the shared residential line.</summary>
        public static List<ServerLine> Builtin()
        {
            return new List<ServerLine> { new ServerLine { Id = "residential", Name = "日本共享住宅", Kind = "shared", Region = "jp", Exit = "", Note = "", Available = true } };
        }

        /// <summary>The title and text shown on the home page when the saved line is no longer offered.</summary>
        public static string[] GoneText(string saved)
        {
            // Checked before IsDatacenter because these ids also match it, and they get the
            // retired wording, not the temporary one.
            if (saved != null && OldDatacenter.Contains(saved))
                return new[] { "机房线路已停用，请选一条线路", "在「线路」里选好再连接。为保护账号，蜂速不会替你换线路。" };
            if (IsDatacenter(saved, null))
                return new[] { "机房线路暂时没有开放", "恢复后它会回到「线路」里；想现在用就在「线路」里先选一条。为保护账号，蜂速不会替你换线路。" };
            return new[] { "原来的线路已下线", "请在「线路」里重新选一条再连接。为保护账号，蜂速不会替你换线路。" };
        }

        /// <summary>The idle card for a saved line that is no longer offered.</summary>
        public static StatusLook GoneLook(string saved)
        {
            string[] text = GoneText(saved);
            return new StatusLook { Kind = StatusKind.Idle, Pill = "未选线路", Big = text[0], Desc = text[1] };
        }

        /// <summary>
        /// Ids with the retired wording in GoneText.
        /// </summary>
        static readonly HashSet<string> OldDatacenter = new HashSet<string>(new[] { "datacenter", "us", "dc-my", "dc-us", "dc-sg" }, StringComparer.Ordinal);
        static readonly Regex RegionCode = new Regex(@"\A[a-z]{2}\z");

        /// <summary>An IANA time zone name such as Asia/Tokyo.</summary>
        public static readonly Regex Zone = new Regex(@"\A[A-Z][A-Za-z]+(/[A-Z][A-Za-z0-9_+-]+){1,2}\z");

        static string T(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) ? v as string : null;
        }

        static bool B(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v is bool && (bool)v;
        }

        static int? N(Dictionary<string, object> d, string k)
        {
            object v;
            // Counts outside 0–10000, or non-integer, read as absent.
            return d.TryGetValue(k, out v) && v is int && (int)v >= 0 && (int)v <= 10000 ? (int?)(int)v : null;
        }

        // The listed line with this id, or null.
        public static ServerLine Find(IList<ServerLine> lines, string id)
        {
            return lines == null ? null : lines.FirstOrDefault(l => l.Id == id);
        }

        // The lines of a reply, or null when it lists none, so the lines on hand stay.
        public static List<ServerLine> FromReply(Dictionary<string, object> reply)
        {
            List<ServerLine> lines = Parse(reply);
            return lines.Count == 0 ? null : lines;
        }

        /// <summary>Reads the <c>lines</c> array from a server reply; tolerant of missing or extra fields.</summary>
        public static List<ServerLine> Parse(Dictionary<string, object> reply)
        {
            List<ServerLine> result = new List<ServerLine>();
            object lines;
            if (reply == null || !reply.TryGetValue("lines", out lines) || !(lines is System.Collections.IEnumerable) || lines is string)
                return result;
            HashSet<string> seen = new HashSet<string>();
            // Only the first 24 entries are read; malformed or duplicate entries are skipped
            // without consuming a place among them.
            foreach (object item in ((System.Collections.IEnumerable)lines).Cast<object>().Take(24))
            {
                Dictionary<string, object> d = item as Dictionary<string, object>;
                if (d == null) continue;
                string id = T(d, "id");
                string name = T(d, "name");
                string note = T(d, "note") ?? "";
                string region = T(d, "region") ?? "jp";
                string exit = T(d, "expected_exit_ipv4") ?? "";
                // An empty exit is allowed; a non-empty one must be a public IPv4 address, or the
                // whole line is dropped.
                if (id == null || !IsKnown(id) || seen.Contains(id) || string.IsNullOrEmpty(name) || name.Length > 40 || note.Length > 80
                    || !RegionCode.IsMatch(region) || (exit != "" && !JapanLines.PublicIPv4(exit))) continue;
                string tz = T(d, "timezone") ?? "";
                seen.Add(id);
                result.Add(new ServerLine
                {
                    Id = id,
                    Name = name,
                    Kind = T(d, "kind") ?? "",
                    Region = region,
                    Exit = exit,
                    Note = note,
                    Available = B(d, "available"),
                    FallbackShared = B(d, "fallback_shared"),
                    Timezone = tz.Length <= 64 && Zone.IsMatch(tz) ? tz : "",
                    Online = IsShared(id) ? N(d, "online") : null,
                    Capacity = IsShared(id) ? (N(d, "capacity") ?? 0) : 0,
                    Full = (IsShared(id) || T(d, "kind") == "datacenter") && B(d, "full"),
                    Locked = B(d, "locked"),
                    Upgrade = T(d, "upgrade") == "vip" || T(d, "upgrade") == "svip" ? T(d, "upgrade") : "",
                    OnlineComputers = IsShared(id) ? N(d, "online_computers") : null,
                    OnlinePhones = IsShared(id) ? N(d, "online_phones") : null,
                    Speed = LineSpeed.Parse(d.ContainsKey("speed") ? d["speed"] : null),
                });
            }
            return result;
        }

        /// <summary>
        /// The list version a reply carries: 16 lowercase hex characters exactly, nothing else.
        /// </summary>
        static readonly Regex LinesVersionPattern = new Regex(@"\A[0-9a-f]{16}\z");

        public static string LinesVersion(Dictionary<string, object> reply)
        {
            string v = reply != null ? T(reply, "lines_v") : null;
            // Anything but exactly 16 lowercase hex characters yields null, which RenewalStep
            // treats as no version.
            return v != null && LinesVersionPattern.IsMatch(v) ? v : null;
        }

        /// <summary>
        /// Applies a renewal reply's live metrics onto the list already held: only the
        /// shared lines <c>online</c> names are touched, and occupancy flips with them.
        /// Null when the reply carries no usable metrics.
        /// </summary>
        public static List<ServerLine> ApplyRenewOnline(Dictionary<string, object> reply, List<ServerLine> lines)
        {
            object v;
            if (reply == null || lines == null || !reply.TryGetValue("online", out v)) return null;
            Dictionary<string, object> online = v as Dictionary<string, object>;
            if (online == null) return null;
            object cv;
            Dictionary<string, object> cp = reply.TryGetValue("online_phones", out cv) ? cv as Dictionary<string, object> : null;
            HashSet<string> full = new HashSet<string>(StringComparer.Ordinal);
            object f;
            if (reply.TryGetValue("full", out f) && f is System.Collections.IEnumerable && !(f is string))
                foreach (object x in ((System.Collections.IEnumerable)f).Cast<object>()) if (x is string) full.Add((string)x);
            List<ServerLine> result = new List<ServerLine>();
            foreach (ServerLine l in lines)
            {
                // Non-shared lines are passed through as the same objects; shared lines are
                // copied, so the held list is never mutated.
                if (l == null || !IsShared(l.Id)) { result.Add(l); continue; }
                ServerLine c = l.Copy();
                object ov, pv;
                // Without a valid count the line keeps its old numbers, but can still be marked
                // full.
                if (online.TryGetValue(l.Id, out ov) && ov is int && (int)ov >= 0 && (int)ov <= 100000)
                {
                    c.Online = (int)ov;
                    c.Full = full.Contains(l.Id);
                    // Phones are capped at the total, so computers never go negative; online 12
                    // with 15 phones gives 12 phones, 0 computers.
                    int ph = cp != null && cp.TryGetValue(l.Id, out pv) && pv is int && (int)pv >= 0 ? Math.Min((int)pv, (int)ov) : 0;
                    c.OnlinePhones = ph;
                    c.OnlineComputers = (int)ov - ph;
                }
                else if (full.Contains(l.Id)) c.Full = true;
                result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// True when two lists of the same length differ, line by line, in any online count or occupancy.
        /// </summary>
        public static bool CountsChanged(List<ServerLine> held, List<ServerLine> updated)
        {
            // Lists of different length count as unchanged; a structural change is left to the
            // version check.
            return updated != null && held != null && updated.Count == held.Count && updated.Where((l, i) => l != null && held[i] != null
                && (l.Online != held[i].Online || l.Full != held[i].Full
                || l.OnlinePhones != held[i].OnlinePhones || l.OnlineComputers != held[i].OnlineComputers))
                .Any();
        }

        /// <summary>
        /// What a renewal attempt does next with a reply, given the cached list's version
        /// (null = no cache) and its fetch time in seconds.
        /// </summary>
        public static LinesStep RenewalStep(string version, string held, bool listed, double sinceFetched)
        {
            // Without a version a fetch happens at most once a minute.
            if (version == null) return sinceFetched >= 60 ? LinesStep.Fetch : LinesStep.None;
            if (version == held) return LinesStep.None;
            // Patching is chosen only with no held version, a list already shown, and a fetch
            // under two minutes old; otherwise the full list is refreshed.
            return held == null && listed && sinceFetched < 120 ? LinesStep.Patch : LinesStep.Refresh;
        }

        /// <summary>
        /// What the picker commits to: connect when the saved line is in the list.
        /// </summary>
        public static LinePick Pick(string saved, List<ServerLine> lines, bool listed)
        {
            // Without the saved line, a list that has arrived gives None, while a list still
            // pending holds the choice.
            if (lines.Any(l => l.Id == saved)) return LinePick.Connect;
            return listed ? LinePick.None : LinePick.Hold;
        }

        /// <summary>"同时在线 12/18" or "同时在线 18 人", with the phone count when there is one.</summary>
        public static string OnlineText(ServerLine l)
        {
            if (l == null || !l.Online.HasValue) return "";
            string phone = l.OnlinePhones.HasValue && l.OnlinePhones.Value > 0 ? " · 手机 " + l.OnlinePhones.Value : "";
            // Full shows "online/capacity" even when capacity is 0; otherwise capacity 0 falls
            // back to the head count.
            return (l.Full ? "同时在线已满 " + l.Online + "/" + l.Capacity : l.Capacity > 0 ? "同时在线 " + l.Online + "/" + l.Capacity : "同时在线 " + l.Online + " 人") + phone;
        }

        /// <summary>
        /// The country the new address will present: for the dedicated endpoint the chosen line's,
        /// otherwise the approved line's. Null when the settings match no approved line or carry
        /// no public exit address.
        /// </summary>
        public static string ExitCountry(Dictionary<string, object> settings, List<ServerLine> lines, string chosen = null)
        {
            string endpoint = settings != null ? T(settings, "endpoint") : null;
            string exit = settings != null ? T(settings, "expected_exit_ipv4") : null;
            LineSpec spec = JapanLines.Approved().FirstOrDefault(l => l.Endpoint == endpoint);
            if (spec == null || !JapanLines.PublicIPv4(exit)) return null;
            if (spec.Name == "dedicated")
            {
                // A dedicated or non-residential shared choice names the line to look up; anything
                // else reads the "dedicated" line.
                ServerLine line = lines.FirstOrDefault(l => l.Id == (IsDedicated(chosen) || (chosen != null && chosen != "residential" && IsShared(chosen)) ? chosen : "dedicated"));
                // Falls back to JP when that line is not in the list.
                return line != null ? line.Country : "JP";
            }
            return spec.Country;
        }
    }
}
