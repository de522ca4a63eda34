/*
 * Holds the rules for choosing among tunnel transports and judging whether a tunnel still works.
 * TransportPlan orders the offered transports using settings and a remembered choice, settles
 * two-way races, orders relay hosts by measured TCP connect time, and measures throughput,
 * directly or through a local proxy, to decide speed-based switches. Hy2Watch keeps a per-line
 * record of trouble events and timed demotions that round-trips through a pipe-separated string,
 * and IdleWatch spots quiet periods from byte counters. Liveness caches probe outcomes and counts
 * failures, CdnWsSwitch lists fallback endpoints, and Hop names the failing hop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;

namespace Priredor {
public static class TransportPlan {
    public const int AdapterSeconds = 45;
    public const int UdpProbeSeconds = 8;
    public const int CarrierProbeSeconds = 20;
    public const int Hy2ProbeSeconds = 8;
    public const int RealityProbeSeconds = 10;
    public const int RaceGraceSeconds = 3;
    public const int RelayRetryMinutes = 30;
    public const int EntryProbeSliceSeconds = 4;
    public static bool[] Order(string remembered, DateTime rememberedAt, DateTime now) {
        return new bool[] {true};
    }
    /// <summary>
    /// Produces the text that the four-argument Order reads back, e.g. "Reality
    /// offered=Carrier,Reality".
    /// </summary>
    public static string Memory(Transport t, ICollection<Transport> available) {
        return t + " offered=" + Offer(available);
    }
    /// <summary>
    /// Sorted ordinally so the same set yields the same text whatever order the collection holds it
    /// in.
    /// </summary>
    static string Offer(ICollection<Transport> available) {
        return string.Join(",", available.Select(x => x.ToString()).OrderBy(x => x, StringComparer.Ordinal));
    }
    /// <summary>
    /// The default preference is Hy2, Reality, Carrier, filtered to what is offered. A remembered
    /// choice moves to the front only if it was saved with the same offered set, parses back to
    /// exactly its own name, is still offered, and is under 30 minutes old and not in the future.
    /// For example, "Reality offered=Carrier,Hy2,Reality" saved 10 minutes ago, with all three
    /// offered, gives Reality, Hy2, Carrier.
    /// </summary>
    public static Transport[] Order(string remembered, DateTime rememberedAt, DateTime now, ICollection<Transport> available) {
        var order = new[] { Transport.Hy2, Transport.Reality, Transport.Carrier }.Where(available.Contains).ToList();
        var age = now - rememberedAt;
        var fields = remembered == null ? new string[0] : remembered.Split(' ');
        if(fields.Length != 2 || fields[1] != "offered=" + Offer(available)) return order.ToArray();
        remembered = fields[0];
        Transport parsed;
        // The name round-trip check rejects numeric text such as "1", which TryParse accepts.
        if(!Enum.TryParse(remembered, false, out parsed) || remembered != parsed.ToString() || !available.Contains(parsed)
           || age < TimeSpan.Zero || age >= TimeSpan.FromMinutes(30)) return order.ToArray();
        order.Remove(parsed); order.Insert(0, parsed);
        return order.ToArray();
    }
    /// <summary>
    /// A race runs only when both fast transports are offered and Carrier isn't first choice.
    /// </summary>
    public static bool Races(ICollection<Transport> available, Transport[] order) {
        return available.Contains(Transport.Hy2) && available.Contains(Transport.Reality) && order.Length > 0 && order[0] != Transport.Carrier;
    }

    public enum RaceStep { Wait, Hy2, Reality, Neither }

    /// <summary>
    /// Hy2 wins as soon as it succeeds, while a Reality success waits until Hy2 has finished or the
    /// grace period has passed. With Hy2 still pending, Reality succeeding at 1.2 s gives Wait, and
    /// at 3.0 s gives Reality. Both finished without success gives Neither.
    /// </summary>
    public static RaceStep Decide(bool hy2Done, bool hy2OK, bool realityDone, bool realityOK, double elapsedSeconds) {
        if(hy2Done && hy2OK) return RaceStep.Hy2;
        if(realityDone && realityOK && (hy2Done || elapsedSeconds >= RaceGraceSeconds)) return RaceStep.Reality;
        if(hy2Done && realityDone) return RaceStep.Neither;
        return RaceStep.Wait;
    }

    public static bool EntryRaces(int attempts, ICollection<Transport> available, bool hy2Demoted) {
        return attempts >= 2 && available.Contains(Transport.Reality) && (hy2Demoted || !available.Contains(Transport.Hy2));
    }

    /// <summary>
    /// True for a primary entry, or for one that completed and failed.
    /// </summary>
    public static bool EntrySkipped(bool primary, bool completed, bool passed) {
        return primary || (completed && !passed);
    }

    /// <summary>
    /// Only a primary entry that completed and passed is skipped without being missed.
    /// </summary>
    public static bool EntryMissed(bool primary, bool completed, bool passed) {
        return EntrySkipped(primary, completed, passed) && (!completed || !passed);
    }

    /// <summary>
    /// Carrier is dropped when other choices exist; a single-entry order is kept as it is, even if
    /// Carrier.
    /// </summary>
    public static Transport[] RelayOrder(Transport[] order) {
        return order.Length > 1 ? order.Where(t => t != Transport.Carrier).ToArray() : order;
    }

    /// <summary>
    /// A failure stamped in the future, after a clock step back, does not count.
    /// </summary>
    public static bool RelayFailedLately(DateTime failedAt, DateTime now) {
        var age = now - failedAt;
        return age >= TimeSpan.Zero && age < TimeSpan.FromMinutes(RelayRetryMinutes);
    }

    public const int SpeedFloorKbps = 2000;
    public const int SpeedFirstAfterSeconds = 60;
    public const int SpeedCheckMinutes = 120;
    public const int SpeedSeconds = 4;
    public const string SpeedUrl = "https://speed.cloudflare.com/__down?bytes=2500000";
    public const int SpeedFloorMax = 4000;
    /// <summary>
    /// A setting from 0 to 1,000,000 is used, capped at 4000; a missing or out-of-range setting
    /// gives 2000. So 5000 gives 4000, -1 gives 2000, and 0 gives 0, which makes SpeedSwitchDue
    /// always false.
    /// </summary>
    public static int SpeedFloor(TunnelSettings s) {
        var setting = s == null ? (int?)null : s.speed_floor_kbps;
        return setting.HasValue && setting.Value >= 0 && setting.Value <= 1000000 ? Math.Min(setting.Value, SpeedFloorMax) : SpeedFloorKbps;
    }
    /// <summary>
    /// A switch needs the side path at or above the floor, the main path below it (a missing
    /// reading counts as 0), and the side path at least twice the main one, with main taken as at
    /// least 1. With floor 2000, main 800 and side 2100 give true since 2100 &gt;= 1600; main 1500
    /// and side 2500 give false since 3000 is needed.
    /// </summary>
    public static bool SpeedSwitchDue(double? main, double? side, int floorKbps) {
        if(floorKbps <= 0 || !side.HasValue || side.Value < floorKbps) return false;
        var cur = main.HasValue ? main.GetValueOrDefault() : 0.0;
        return cur < floorKbps && side.Value >= 2.0 * Math.Max(cur, 1.0);
    }
    /// <summary>
    /// Connects directly to port 443, or through the local proxy port when given, then makes a TLS
    /// 1.2 GET and counts bytes until the deadline or the end of the stream. Any error ends the
    /// read, but bytes already counted still count. For example, 2,500,000 bytes in 4 s gives 5000
    /// kbps; under 64 KiB gives null.
    /// </summary>
    public static double? MeasureSpeedKbps(int? port, int seconds) {
        long total = 0;
        var sw = Stopwatch.StartNew();
        var deadline = TimeSpan.FromSeconds(seconds);
        try {
            var uri = new Uri(SpeedUrl);
            using (var tcp = new TcpClient()) {
                tcp.ReceiveTimeout = seconds * 1000;
                tcp.SendTimeout = seconds * 1000;
                Stream stream;
                if(port.HasValue) {
                    tcp.Connect("127.0.0.1", port.Value);
                    stream = tcp.GetStream();
                    // SOCKS5 greeting offering only the no-authentication method; the reply must
                    // echo version 5 and method 0.
                    stream.Write(new byte[] { 5, 1, 0 }, 0, 3);
                    var rep = new byte[2];
                    ReadAll(stream, rep);
                    if(rep[0] != 5 || rep[1] != 0) return null;
                    var h = Encoding.ASCII.GetBytes(uri.Host);
                    // SOCKS5 CONNECT by host name, with the port sent big-endian as 1, 0xBB, i.e.
                    // 443.
                    var req = new List<byte> { 5, 1, 0, 3, (byte)h.Length };
                    req.AddRange(h);
                    req.Add(1); req.Add(0xBB);
                    stream.Write(req.ToArray(), 0, req.Count);
                    // Only the status byte of the fixed 10-byte reply is checked.
                    var repH = new byte[10];
                    ReadAll(stream, repH);
                    if(repH[1] != 0) return null;
                } else {
                    tcp.Connect(uri.Host, 443);
                    stream = tcp.GetStream();
                }
                using (var ssl = new SslStream(stream, false)) {
                    ssl.AuthenticateAsClient(uri.Host, null, SslProtocols.Tls12, false);
                    var req = Encoding.ASCII.GetBytes("GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Host + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(req, 0, req.Length);
                    var buf = new byte[65536];
                    // The deadline counts from before the connect, so setup time shortens the
                    // download window, and a blocked Read can run up to ReceiveTimeout past it.
                    while(sw.Elapsed < deadline) {
                        int n = ssl.Read(buf, 0, buf.Length);
                        if(n <= 0) break;
                        total += n;
                    }
                }
            }
        } catch {}
        var elapsed = sw.Elapsed.TotalSeconds;
        return total >= 65536 && elapsed > 0 ? (double?)(total * 8.0 / 1000.0 / elapsed) : null;
    }
    /// <summary>
    /// Fills the whole buffer or throws; the throw ends the measurement through the caller's catch.
    /// </summary>
    static void ReadAll(Stream s, byte[] b) {
        int at = 0;
        while(at < b.Length) {
            int n = s.Read(b, at, b.Length - at);
            if(n <= 0) throw new IOException("eof");
            at += n;
        }
    }

    public const double ViaTieMs = 30;
    public const int ViaTimeoutMs = 1500;
    public const double DirectMarginMs = 50.0;
    /// <summary>
    /// Direct goes first when no relay was measured, or when it is under half the best relay and at
    /// least 50 ms faster. Direct 40 against relay 100 qualifies (80 &lt; 100, gap 60); 20 against
    /// 50 does not, since the gap is only 30.
    /// </summary>
    public static bool DirectFirst(double? bestRelayMs, double? directMs) {
        if(!directMs.HasValue) return false;
        if(!bestRelayMs.HasValue) return true;
        return directMs.Value * 2.0 < bestRelayMs.Value && bestRelayMs.Value - directMs.Value >= DirectMarginMs;
    }
    /// <summary>
    /// Measured hosts come before unmeasured ones, and the original index breaks ties. Two measured
    /// hosts within tieMs keep their given order: A=100 and B=115 stay A, B, while A=150 and B=100
    /// become B, A.
    /// </summary>
    public static string[] OrderVias(string[] vias, IDictionary<string, double> ms, double tieMs = ViaTieMs) {
        var pairs = vias.Select((v, i) => new { v, i }).ToList();
        pairs.Sort((a, b) => {
            double ta, tb;
            bool ka = ms.TryGetValue(a.v, out ta), kb = ms.TryGetValue(b.v, out tb);
            if(ka && kb) return Math.Abs(ta - tb) < tieMs ? a.i.CompareTo(b.i) : ta.CompareTo(tb);
            if(ka != kb) return ka ? -1 : 1;
            return a.i.CompareTo(b.i);
        });
        return pairs.Select(e => e.v).ToArray();
    }
    /// <summary>
    /// Connects to all hosts in parallel and records only those that connected within the timeout.
    /// Hosts must be IP literals; one that fails to parse is simply left out.
    /// </summary>
    public static Dictionary<string, double> TcpConnectTimes(string[] hosts, int port, int timeoutMs) {
        var outp = new ConcurrentDictionary<string, double>(StringComparer.Ordinal);
        var tasks = hosts.Select(h => Task.Run(() => {
            try {
                using (var c = new TcpClient()) {
                    var sw = Stopwatch.StartNew();
                    if(c.ConnectAsync(IPAddress.Parse(h), port).Wait(timeoutMs) && c.Connected)
                        outp[h] = sw.Elapsed.TotalMilliseconds;
                }
            } catch {}
        })).ToArray();
        // The overall wait is bounded, so timings that land after it are not in the copy.
        try { Task.WaitAll(tasks, timeoutMs + 500); } catch {}
        return new Dictionary<string, double>(outp, StringComparer.Ordinal);
    }
    public const int CdnWsProbeSeconds = 12;
    public const int CdnWsRetryMinutes = 5;
    public static string[] CdnWsAddresses(TunnelSettings s, LineSpec line) {
        return s != null && TransportSpecs.Valid(s.cdnws, line) ? s.cdnws.ips.ToArray() : new string[0];
    }
    public static bool CdnWsFailedLately(DateTime failedAt, DateTime now) {
        var age = now - failedAt;
        return age >= TimeSpan.Zero && age < TimeSpan.FromMinutes(CdnWsRetryMinutes);
    }
    /// <summary>
    /// Carrier is always offered and always last; Hy2 also needs Hy2Used.
    /// </summary>
    public static Transport[] Available(TunnelSettings s, LineSpec line) {
        var list = new List<Transport>();
        if(Hy2Used && s != null && TransportSpecs.Valid(s.hy2, line)) list.Add(Transport.Hy2);
        if(s != null && TransportSpecs.Valid(s.reality, line)) list.Add(Transport.Reality);
        list.Add(Transport.Carrier);
        return list.ToArray();
    }
    public static bool Hy2Used = false;
    public static class Hy2Patches {
        public static bool Enabled = false;
    }
    /// <summary>
    /// Per-line Hy2 trouble record: a third event within 15 minutes demotes Hy2 for 30 minutes,
    /// doubling per level up to 240 minutes. While Hy2Patches.Enabled is false, Demoted, Pending
    /// and Note return false.
    /// </summary>
    public sealed class Hy2Watch {
        public const int WindowMinutes = 15;
        public const int TroubleCount = 3;
        public const int DemoteMinutes = 30;
        public const int MaxLevel = 3;
        public const int WaitHours = 4;
        public string Line = "";
        public readonly List<DateTime> Events = new List<DateTime>();
        public DateTime Until = DateTime.MinValue;
        public int Level;
        public void For(string line) {
            line = line ?? "";
            // A different line, or the patches being off, wipes all state.
            if(line != Line || !Hy2Patches.Enabled) { Line = line; Events.Clear(); Until = DateTime.MinValue; Level = 0; }
        }
        public bool Demoted(DateTime now) { return Hy2Patches.Enabled && Until > now; }
        /// <summary>
        /// True when a demotion has run out but not yet been cleared, so a Hy2 retry is due.
        /// </summary>
        public bool Pending(DateTime now) { return Hy2Patches.Enabled && Until != DateTime.MinValue && now >= Until; }
        public bool RetryDue(DateTime now, bool onReality) { return onReality && Pending(now); }
        public bool WaitedOut(DateTime now) { return Pending(now) && (now - Until).TotalHours >= WaitHours; }
        /// <summary>
        /// Predicts whether one more Note would demote, counting in-window events plus the coming
        /// one.
        /// </summary>
        public bool NextDemotes(DateTime now) {
            return Hy2Patches.Enabled && !Demoted(now) && Events.Count(e => e <= now && (now - e).TotalMinutes < WindowMinutes) + 1 >= TroubleCount;
        }
        /// <summary>
        /// Drops events outside the window or in the future, then adds this one; reaching three
        /// demotes and returns true, unless already demoted.
        /// </summary>
        public bool Note(DateTime now) {
            if(!Hy2Patches.Enabled) return false;
            Events.RemoveAll(e => e > now || (now - e).TotalMinutes >= WindowMinutes);
            Events.Add(now);
            if(Demoted(now) || Events.Count < TroubleCount) return false;
            Demote(now);
            return true;
        }
        /// <summary>
        /// Level is clamped to 0..3, giving 30, 60, 120 or 240 minutes.
        /// </summary>
        public static int Minutes(int level) {
            return DemoteMinutes << Math.Max(0, Math.Min(MaxLevel, level));
        }
        public void Demote(DateTime now) { Until = now.AddMinutes(Minutes(Level)); Events.Clear(); }
        /// <summary>
        /// The level rises before the demotion, so a failed retry at level 1 demotes for 120
        /// minutes.
        /// </summary>
        public void RetryFailed(DateTime now) { Level = Math.Min(MaxLevel, Level + 1); Demote(now); }
        public void Recovered() { Until = DateTime.MinValue; Events.Clear(); Level = 0; }
        /// <summary>
        /// Ignored while demoted; unlike Recovered, it keeps the event list.
        /// </summary>
        public void Won(DateTime now) { if(Demoted(now)) return; Until = DateTime.MinValue; Level = 0; }
        /// <summary>
        /// Keeps Level, so the next demotion lasts as long as the last one.
        /// </summary>
        public void PutOff() { Until = DateTime.MinValue; Events.Clear(); }
        public static Transport[] Order(Transport[] order) {
            if(!order.Contains(Transport.Reality)) return order;
            var l = order.Where(t => t != Transport.Reality).ToList();
            l.Insert(0, Transport.Reality);
            return l.ToArray();
        }
        /// <summary>
        /// Returns null unless JapanLines.PublicIPv4 accepts the stored line, which is then
        /// replaced with the SignedEntries.Tag result before saving again.
        /// </summary>
        public static string Scrub(string text) {
            var w = Load(text);
            if(!JapanLines.PublicIPv4(w.Line)) return null;
            w.Line = SignedEntries.Tag(w.Line);
            return w.Save();
        }
        public string Save() {
            // Layout is line|untilTicks|ticks,ticks|level; pipes are stripped from the line so
            // Load splits it into the same fields.
            return Line.Replace("|", "") + "|" + Until.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   "|" + string.Join(",", Events.Select(e => e.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture))) +
                   "|" + Level.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Three fields load with level 0. A parse error or a level outside 0..3 gives a fresh
        /// watch, and only the first 16 events are kept. Until ticks equal to MinValue stay
        /// MinValue, so "not set" round-trips.
        /// </summary>
        public static Hy2Watch Load(string text) {
            var w = new Hy2Watch();
            if(string.IsNullOrEmpty(text)) return w;
            try {
                var f = text.Trim().Split('|');
                if(f.Length != 3 && f.Length != 4) return w;
                long until = long.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture);
                var e = f[2].Length == 0 ? new List<DateTime>() :
                    f[2].Split(',').Select(x => new DateTime(long.Parse(x, System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc)).ToList();
                int level = f.Length == 4 ? int.Parse(f[3], System.Globalization.CultureInfo.InvariantCulture) : 0;
                if(level < 0 || level > MaxLevel) return new Hy2Watch();
                w.Line = f[0];
                w.Until = until == DateTime.MinValue.Ticks ? DateTime.MinValue : new DateTime(until, DateTimeKind.Utc);
                w.Events.AddRange(e.Take(16));
                w.Level = level;
            } catch { return new Hy2Watch(); }
            return w;
        }
    }

    /// <summary>
    /// Call Before then After with each cumulative byte count. Quiet time restarts when the count
    /// jumps by more than 1024 bytes per second of gap (the gap counted as at least 1 s), when the
    /// counter goes back, or when the clock steps back. A negative count forgets the baseline, so
    /// Idle is false until the next valid sample.
    /// </summary>
    public sealed class IdleWatch {
        public const int IdleSeconds = 300;
        public const int BytesPerSecond = 1024;
        long last = -1;
        DateTime lastAt;
        DateTime quietSince;
        public void Reset() { last = -1; }
        public void Before(DateTime now, long total) {
            if(total < 0) { last = -1; return; }
            // With a 10 s gap the limit is 10,240 bytes, so 12,000 new bytes count as activity.
            if(last < 0 || total < last || now < lastAt) quietSince = now;
            else if(total - last > Math.Max(1.0, (now - lastAt).TotalSeconds) * BytesPerSecond) quietSince = now;
        }
        public void After(DateTime now, long total) {
            if(total < 0) { last = -1; return; }
            last = total; lastAt = now;
        }
        public bool Idle(DateTime now) { return last >= 0 && (now - quietSince).TotalSeconds >= IdleSeconds; }
    }
}
public static class Liveness {
    public const int CacheSeconds = 45;
    public const int ProbeSeconds = 10;
    public const int GraceSeconds = 180;
    public const int BusyGraceSeconds = 600;
    public const int FailedProbes = 3;
    public const long CarryingBytes = 16 * 1024;
    public const int RepairSpacingSeconds = 120;
    public const int RepairAdapterSeconds = 15;
    public const int RepairProbeSeconds = 7;
    public const int MissSpacingSeconds = 20;
    public const int QuietFailedProbes = 2;
    public const long QuietBytes = 2 * 1024;
    public static bool RepairDue(DateTime lastTry, DateTime now) {
        // The clock stepping back also makes a repair due, so it can't be postponed indefinitely.
        return (now - lastTry).TotalSeconds >= RepairSpacingSeconds || now < lastTry;
    }
    /// <summary>
    /// Maps true to Verified and false to Failed, with a throwaway failure count, so failures don't
    /// accumulate across calls.
    /// </summary>
    public static bool Check(DateTime now, ref DateTime lastVerified, Func<int, bool> probe) {
        int failed = 0;
        return Check(now, ref lastVerified, ref failed, s => probe(s) ? ProbeResult.Verified : ProbeResult.Failed);
    }
    public static bool Check(DateTime now, ref DateTime lastVerified, ref int failed, Func<int, ProbeResult> probe) {
        long received;
        // A counter returning -1 leaves received at -1, so quiet failures are never counted.
        return Check(now, ref lastVerified, ref failed, () => -1L, probe, out received);
    }
    public static bool Check(DateTime now, ref DateTime lastVerified, ref int failed, Func<long> rx, Func<int, ProbeResult> probe, out long received) {
        int quiet = 0;
        return Check(now, ref lastVerified, ref failed, ref quiet, rx, probe, out received);
    }
    /// <summary>
    /// Within 45 s of the last verification it returns true without probing. Verified resets both
    /// counts. Failed adds to failed, and to quiet when under 2 KiB arrived during the probe. Any
    /// other result resets both counts, and a Slow result can claim the longer grace.
    /// </summary>
    public static bool Check(DateTime now, ref DateTime lastVerified, ref int failed, ref int quiet, Func<long> rx, Func<int, ProbeResult> probe, out long received) {
        received = -1;
        if((now - lastVerified).TotalSeconds < CacheSeconds) return true;
        var at = rx();
        var result = probe(ProbeSeconds);
        if(result == ProbeResult.Verified) { lastVerified = now; failed = 0; quiet = 0; return true; }
        var after = rx();
        // Valid only when both readings exist and the counter didn't go backwards.
        received = (at >= 0 && after >= at) ? after - at : -1;
        if(result == ProbeResult.Failed) {
            ++failed;
            if(received >= 0 && received < QuietBytes) ++quiet; else quiet = 0;
        } else { failed = 0; quiet = 0; }
        return Holds((now - lastVerified).TotalSeconds, failed, result == ProbeResult.Slow && received >= CarryingBytes, quiet);
    }
    /// <summary>
    /// Three failures, or two quiet ones, mean down; otherwise the grace is 180 s, or 600 s when
    /// carrying. Verified 200 s ago, a Slow probe with 20 KiB holds; with 1 KiB it fails.
    /// </summary>
    public static bool Holds(double sinceVerified, int failed, bool carrying, int quiet = 0) {
        if(failed >= FailedProbes || quiet >= QuietFailedProbes) return false;
        return sinceVerified < (carrying ? BusyGraceSeconds : GraceSeconds);
    }
}

public sealed class Alternate {
    public Transport Transport;
    public string CdnIP;
    public int Port;
    public string Name { get { return Transport == Transport.CdnWs ? "cdnws_" + CdnIP : Transport.ToString().ToLowerInvariant(); } }
}

public static class CdnWsSwitch {
    public const int SwitchSpacingSeconds = 120;
    /// <summary>
    /// Lists each CDN address except the current one, then Reality when valid and the line has no
    /// Via, numbering ports from firstPort. IPs a, b, c with current b and first port 20000 give
    /// a:20000, c:20001, reality:20002.
    /// </summary>
    public static Alternate[] Alternates(TunnelSettings s, LineSpec line, string current, int firstPort) {
        var list = new List<Alternate>();
        int p = firstPort;
        var ips = TransportPlan.CdnWsAddresses(s, line);
        for(int i = 0; i < ips.Length; ++i) {
            var ip = ips[i];
            if(ip != current) list.Add(new Alternate { Transport = Transport.CdnWs, CdnIP = ip, Port = p++ });
        }
        if(s != null && TransportSpecs.Valid(s.reality, line) && string.IsNullOrEmpty(line.Via)) list.Add(new Alternate { Transport = Transport.Reality, Port = p++ });
        return list.ToArray();
    }
    public static bool Due(DateTime lastTry, DateTime now) {
        var age = now - lastTry;
        return age < TimeSpan.Zero || age >= TimeSpan.FromSeconds(SwitchSpacingSeconds);
    }
    /// <summary>
    /// Picks the first verified entry in list order, so CDN addresses beat Reality; verified must
    /// be at least as long as alternates.
    /// </summary>
    public static Alternate Pick(Alternate[] alternates, bool[] verified) {
        for(int i = 0; i < alternates.Length; ++i) if(verified[i]) return alternates[i];
        return null;
    }
}

public static class Hop {
    /// <summary>
    /// An entry failure wins. Without a CDN, any other failure is the exit. Behind a CDN, a missing
    /// status blames the gateway, as do 502 to 504 and 520 to 530: 522 gives "gateway", 404 gives
    /// "exit".
    /// </summary>
    public static string Classify(bool entryOK, int? gatewayStatus, bool behindCdn) {
        if(!entryOK) return "entry";
        if(!behindCdn) return "exit";
        if(gatewayStatus == null) return "gateway";
        var status = gatewayStatus.Value;
        bool gateway = status == 502 || status == 503 || status == 504 || (status >= 520 && status <= 530);
        return gateway ? "gateway" : "exit";
    }
}

}
