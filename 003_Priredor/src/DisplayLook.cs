using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Priredor
{
    /// <summary>
    /// How lines, latencies, failed connects and builds read on screen: the small lookups the
    /// line page, the status card, the support texts and the latency probe share.
    /// </summary>
    public static class DisplayLook
    {
        // The three connect steps the status card draws (StatusCard's names).
        static readonly string[] Steps = { "找服务器", "建立通道", "核对出口" };

        /// <summary>
        /// The badge of a shared line's row: full, or the roomiest one to move to from a full
        /// line of its region. Other lines get none (the window marks a full free line itself).
        /// </summary>
        public static LineBadge Badge(ServerLine line, IList<ServerLine> lines)
        {
            if (line == null || !ServerLines.IsShared(line.Id)) return LineBadge.None;
            if (line.Full) return LineBadge.Full;
            foreach (ServerLine full in (lines ?? new List<ServerLine>()).Where(l => l.Full && l.Region == line.Region))
            {
                ServerLine room = LineFull.Roomiest(full, lines);
                if (room != null && room.Id == line.Id) return LineBadge.Roomiest;
            }
            return LineBadge.None;
        }

        /// <summary>
        /// The measured latency of a line: its own, or that of a line the paths say goes to the
        /// same node; null when neither was measured.
        /// </summary>
        public static int? LineLatency(ServerLine line, Dictionary<string, int> timedBy, LinePaths paths)
        {
            if (line == null || timedBy == null) return null;
            int ms;
            if (timedBy.TryGetValue(line.Id, out ms)) return ms;
            string host;
            if (paths == null || !paths.Lines.TryGetValue(line.Id, out host)) return null;
            foreach (KeyValuePair<string, string> other in paths.Lines)
                if (other.Value == host && timedBy.TryGetValue(other.Key, out ms)) return ms;
            return null;
        }

        /// <summary>
        /// The address to time for each line, by line name: the relay's via where the node is
        /// reached through one, with the learnt Reality port of the node, else the node's own port.
        /// </summary>
        public static Dictionary<string, string> LatencyTargets(LineSpec[] lines, Dictionary<string, string> relays, Dictionary<string, int> reality)
        {
            var targets = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (LineSpec l in lines ?? new LineSpec[0])
            {
                if (l == null || string.IsNullOrEmpty(l.Host) || targets.ContainsKey(l.Name)) continue;
                string via, dial = relays != null && relays.TryGetValue(l.Host, out via) && !string.IsNullOrEmpty(via) ? via : l.Host;
                int port;
                if (reality == null || !reality.TryGetValue(l.Host, out port)) port = l.Port;
                targets[l.Name] = dial + ":" + port.ToString(CultureInfo.InvariantCulture);
            }
            return targets;
        }

        /// <summary>The latency of each line whose target answered, by line name.</summary>
        public static Dictionary<string, int> NodeLatency(LineSpec[] lines, Dictionary<string, string> targets, Dictionary<string, int> found)
        {
            var each = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (LineSpec l in lines ?? new LineSpec[0])
            {
                string target;
                int ms;
                if (l != null && targets.TryGetValue(l.Name, out target) && found.TryGetValue(target, out ms)) each[l.Name] = ms;
            }
            return each;
        }

        /// <summary>Under 150 ms is good, under 300 ms fair, else slow.</summary>
        public static LatencyTone Tone(int ms)
        {
            return ms < 150 ? LatencyTone.Good : ms < 300 ? LatencyTone.Fair : LatencyTone.Slow;
        }

        /// <summary>The step trail of a connect: steps before it done, it running or failed, the rest waiting.</summary>
        public static StepState[] Trail(int step, bool failed)
        {
            var trail = new StepState[Steps.Length];
            for (int i = 0; i < trail.Length; i++)
                trail[i] = i < step ? StepState.Done : i > step ? StepState.Wait : failed ? StepState.Failed : StepState.Now;
            return trail;
        }

        /// <summary>The title of a failed connect, naming the step it stopped at.</summary>
        public static string FailedTitle(int? step, string failure)
        {
            if (step == null || step < 0 || step >= Steps.Length) return "没连上";
            return "没连上：卡在「" + Steps[step.Value] + "」";
        }

        /// <summary>A short code that names a failure to support: six hex digits of its text's hash.</summary>
        public static string ShortCode(string failure)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(failure ?? ""));
                return BitConverter.ToString(hash, 0, 3).Replace("-", "");
            }
        }

        /// <summary>The release notes of an update answer: its "notes" list or lines, six at most.</summary>
        public static List<string> ReleaseNotes(Dictionary<string, object> update)
        {
            object raw;
            if (update == null || !update.TryGetValue("notes", out raw) || raw == null) return new List<string>();
            IEnumerable items = raw is string ? ((string)raw).Split('\n') : raw as IEnumerable;
            return (items ?? new object[0]).OfType<string>().Select(n => n.Trim()).Where(n => n.Length > 0).Take(6).ToList();
        }

        /// <summary>The build stamp of an executable's PE header (its TimeDateStamp, in hex), or null.</summary>
        public static string BuildStamp(byte[] head)
        {
            if (head == null || head.Length < 0x40 || head[0] != 'M' || head[1] != 'Z') return null;
            int pe = BitConverter.ToInt32(head, 0x3C);
            if (pe < 0 || pe + 12 > head.Length || head[pe] != 'P' || head[pe + 1] != 'E' || head[pe + 2] != 0 || head[pe + 3] != 0) return null;
            return BitConverter.ToUInt32(head, pe + 8).ToString("x8", CultureInfo.InvariantCulture);
        }
    }
}
