/*
 * Pure decisions for choosing a transport and judging whether a tunnel is alive; callers pass the
 * clock and keep any state. Available lists the transports valid for the line and always ends with
 * Carrier. Order ranks them and puts first a transport saved through Memory, if it was saved for
 * the same offer less than RelayRetryMinutes ago. Decide settles a race between Hy2 and Reality.
 * Liveness turns probe results and byte counts into a verdict, CdnWsSwitch lists and picks
 * fallbacks, and Hop names the failing hop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Priredor {
  public static class TransportPlan {
    public const int AdapterSeconds = 45;
    public const int UdpProbeSeconds = 8;
    public const int CarrierProbeSeconds = 20;
    public const int Hy2ProbeSeconds = 8;
    public const int RealityProbeSeconds = 10;
    public const int RaceGraceSeconds = 3;
    public const int RelayRetryMinutes = 30;
    public const int CdnWsProbeSeconds = 12;
    public const int CdnWsRetryMinutes = 5;

    public static bool[] Order(string remembered, DateTime rememberedAt, DateTime now) { return new[]{true}; }
    /// <summary>
    /// With Reality chosen and all three available this gives "Reality
    /// offered=Carrier,Hy2,Reality"; the offer is sorted ordinally, so the same set always yields
    /// the same text.
    /// </summary>
    public static string Memory(Transport t, ICollection<Transport> available) { return t+" offered="+Offer(available); }
    static string Offer(ICollection<Transport> available) { return string.Join(",", available.Select(x=>x.ToString()).OrderBy(x=>x, StringComparer.Ordinal)); }

    public static Transport[] Order(string remembered, DateTime rememberedAt, DateTime now, ICollection<Transport> available) {
      var order=new[]{Transport.Hy2,Transport.Reality,Transport.Carrier}.Where(available.Contains).ToList();
      var age=now-rememberedAt;
      var parts=(remembered??"").Split(' ');
      if(parts.Length!=2 || parts[1]!="offered="+Offer(available)) return order.ToArray();
      remembered=parts[0]; Transport t;
      // The exact-case parse plus the ToString round trip rejects numeric text such as "1", and a
      // negative age discards the memory. With the example above saved 10 minutes ago and all
      // three available, the result is Reality, Hy2, Carrier.
      if(!Enum.TryParse(remembered,false,out t) || remembered!=t.ToString() || !available.Contains(t) || age<TimeSpan.Zero || age>=TimeSpan.FromMinutes(RelayRetryMinutes)) return order.ToArray();
      order.Remove(t); order.Insert(0,t); return order.ToArray();
    }
    public static bool Races(ICollection<Transport> available, Transport[] order) { return available.Contains(Transport.Hy2) && available.Contains(Transport.Reality) && order.Length>0 && order[0]!=Transport.Carrier; }
    public enum RaceStep { Wait, Hy2, Reality, Neither }
    /// <summary>
    /// A Hy2 success wins at once, while a Reality success is held until Hy2 finishes or
    /// RaceGraceSeconds pass. For example, Reality succeeding at 1.5 s with Hy2 pending gives Wait;
    /// at 3 s it gives Reality.
    /// </summary>
    public static RaceStep Decide(bool hy2Done, bool hy2OK, bool realityDone, bool realityOK, double elapsedSeconds) {
      if(hy2Done && hy2OK) return RaceStep.Hy2;
      if(realityDone && realityOK && (hy2Done || elapsedSeconds>=RaceGraceSeconds)) return RaceStep.Reality;
      if(hy2Done && realityDone) return RaceStep.Neither;
      return RaceStep.Wait;
    }
    /// <summary>
    /// Carrier is dropped unless it is the only entry.
    /// </summary>
    public static Transport[] RelayOrder(Transport[] order) { return order.Length>1 ? order.Where(t=>t!=Transport.Carrier).ToArray() : order; }
    public static bool RelayFailedLately(DateTime failedAt, DateTime now) {
      // A negative age counts as not recent, so the relay is tried again after the clock moves
      // back.
      var age=now-failedAt; return age>=TimeSpan.Zero && age<TimeSpan.FromMinutes(RelayRetryMinutes);
    }
    public static string[] CdnWsAddresses(TunnelSettings s, LineSpec line) { return s!=null && TransportSpecs.Valid(s.cdnws,line) ? s.cdnws.ips.ToArray() : new string[0]; }
    public static bool CdnWsFailedLately(DateTime failedAt, DateTime now) {
      var age=now-failedAt; return age>=TimeSpan.Zero && age<TimeSpan.FromMinutes(CdnWsRetryMinutes);
    }
    public static Transport[] Available(TunnelSettings s, LineSpec line) {
      var a=new List<Transport>();
      if(s!=null && TransportSpecs.Valid(s.hy2,line)) a.Add(Transport.Hy2);
      if(s!=null && TransportSpecs.Valid(s.reality,line)) a.Add(Transport.Reality);
      a.Add(Transport.Carrier);
      return a.ToArray();
    }
  }

  public static class Liveness {
    public const int CacheSeconds = 45;
    public const int ProbeSeconds = 10;
    public const int GraceSeconds = 120;
    public const int BusyGraceSeconds = 300;
    public const int FailedSeconds = 60;
    public const int FailedProbes = 2;
    public const long CarryingBytes = 2048;
    /// <summary>
    /// The failed counter is local, so failures never build up across calls, and a bool probe can
    /// never report Slow.
    /// </summary>
    public static bool Check(DateTime now, ref DateTime lastVerified, Func<int,bool> probe) {
      int failed=0;
      return Check(now,ref lastVerified,ref failed,s=>probe(s) ? ProbeResult.Verified : ProbeResult.Failed);
    }
    /// <summary>
    /// An rx of -1 keeps received at -1, so the carrying branch never applies.
    /// </summary>
    public static bool Check(DateTime now, ref DateTime lastVerified, ref int failed, Func<int,ProbeResult> probe) { long ignored; return Check(now,ref lastVerified,ref failed,()=>-1L,probe,out ignored); }
    public static bool Check(DateTime now, ref DateTime lastVerified, ref int failed, Func<long> rx, Func<int,ProbeResult> probe, out long received) {
      received=-1;
      // Within CacheSeconds of the last verification no probe runs.
      if((now-lastVerified).TotalSeconds<CacheSeconds) return true;
      var before=rx();
      var r=probe(ProbeSeconds);
      if(r==ProbeResult.Verified) { lastVerified=now; failed=0; return true; }
      // For example, 10000 before and 13000 after gives 3000, which reaches CarryingBytes; a
      // missing or decreasing counter gives -1.
      var after=rx(); received=before>=0 && after>=before ? after-before : -1;
      if(r==ProbeResult.Failed) failed++;
      return Holds((now-lastVerified).TotalSeconds,failed,r==ProbeResult.Slow && received>=CarryingBytes);
    }
    /// <summary>
    /// Two or more failures with at least FailedSeconds since verification end the tunnel whatever
    /// the traffic. Otherwise it holds under GraceSeconds, or under BusyGraceSeconds when carrying.
    /// So 90 s with failed 2 gives false, 90 s with failed 1 gives true, and 200 s carrying with
    /// failed 1 gives true.
    /// </summary>
    public static bool Holds(double sinceVerified, int failed, bool carrying) {
      if(failed>=FailedProbes && sinceVerified>=FailedSeconds) return false;
      return sinceVerified<GraceSeconds || (carrying && sinceVerified<BusyGraceSeconds);
    }
  }

  public sealed class Alternate {
    public Transport Transport;
    public string CdnIP;
    public int Port;
    public string Name { get { return Transport==Transport.CdnWs ? "cdnws_"+CdnIP : Transport.ToString().ToLowerInvariant(); } }
  }
  public static class CdnWsSwitch {
    public const int SwitchSpacingSeconds = 120;
    /// <summary>
    /// For example, IPs A, B and C with current B and firstPort 5000 give A:5000 and C:5001, plus
    /// Reality:5002 when Reality is valid and Via is empty.
    /// </summary>
    public static Alternate[] Alternates(TunnelSettings s, LineSpec line, string current, int firstPort) {
      var a=new List<Alternate>(); int port=firstPort;
      foreach(var ip in TransportPlan.CdnWsAddresses(s,line))
        if(ip!=current) a.Add(new Alternate{Transport=Transport.CdnWs,CdnIP=ip,Port=port++});
      if(s!=null && TransportSpecs.Valid(s.reality,line) && string.IsNullOrEmpty(line.Via)) a.Add(new Alternate{Transport=Transport.Reality,Port=port++});
      return a.ToArray();
    }
    public static bool Due(DateTime lastTry, DateTime now) {
      // Unlike the failed-lately checks, a clock that moved back makes a switch due at once.
      var age=now-lastTry; return age<TimeSpan.Zero || age>=TimeSpan.FromSeconds(SwitchSpacingSeconds);
    }
    /// <summary>
    /// verified is read by index beside alternates, so the first verified entry in Alternates order
    /// wins.
    /// </summary>
    public static Alternate Pick(Alternate[] alternates, bool[] verified) {
      for(int i=0;i<alternates.Length;i++) if(verified[i]) return alternates[i];
      return null;
    }
  }

  public static class Hop {
    public static string Classify(bool entryOK, int? gatewayStatus, bool behindCdn) {
      if(!entryOK) return "entry";
      if(!behindCdn) return "exit";
      if(!gatewayStatus.HasValue) return "gateway";
      var s=gatewayStatus.Value;
      // Without a CDN, any fault past a reachable entry is "exit". Behind one, a missing status or
      // 502–504 or 520–530 blames the gateway, so 522 gives "gateway" and 404 gives "exit".
      return (s==502 || s==503 || s==504 || (s>=520 && s<=530)) ? "gateway" : "exit";
    }
  }
}
