/*
 * Classifies IPv4 networks for the tunnel. LanNetworks turns physical, non-virtual adapters into
 * private subnets that may stay outside the tunnel, checks CIDR text, and builds route exclusion
 * lists that add the Discovery addresses. CorpNetworks checks addresses and host:port text against
 * fixed internal ranges. Both rely on the canonical parsing in LanNetworks.IPv4 and both refuse
 * the block holding 172.19.0.1. Bad input raises ArgumentException with short codes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Priredor {
  public sealed class WfpFilterSpec {
    public Guid Key;
    public string Name;
    public bool V6;
    public bool Permit;
    public ulong Weight;
    public string AppPath;
    public string LocalAddress;
    public string RemoteAddress;
    public bool Loopback;
    public bool Dhcp;
    public string LocalPrefix;
    public string RemotePrefix;
    public int UdpPort;
    public int RemotePort;
    public string RemoteRange;
  }

  public sealed class LanAdapter {
    public string Name;
    public string Description;
    public NetworkInterfaceType Type;
    public bool Up;
    public string Address;
    public string Mask;
  }

  public static class LanNetworks {
    public const int Max=8;
    /// <summary>
    /// Appended to the exclusions whenever at least one LAN subnet is present.
    /// </summary>
    public static readonly string[] Discovery={"224.0.0.251/32","239.255.255.250/32","255.255.255.255/32"};
    internal static readonly NetworkInterfaceType[] Physical={
      NetworkInterfaceType.Ethernet,NetworkInterfaceType.Wireless80211,
      NetworkInterfaceType.GigabitEthernet,NetworkInterfaceType.FastEthernetT,
      NetworkInterfaceType.FastEthernetFx,NetworkInterfaceType.Ethernet3Megabit
    };
    /// <summary>
    /// Word boundaries make "TAP adapter" match while "laptop" does not.
    /// </summary>
    internal static readonly Regex Virtual=new Regex(
      @"\b(virtual|vpn|tap|tun|tunnel|wintun|wireguard|zerotier|tailscale|hamachi|miniport|pseudo|loopback)\b",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    /// <summary>
    /// Text whose parsed form prints differently is rejected, so only the canonical dotted-quad
    /// spelling passes; the bytes are packed most significant first.
    /// </summary>
    internal static uint? IPv4(string text) {
      IPAddress address;
      if(text==null || !IPAddress.TryParse(text,out address) || address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork) return null;
      if(address.ToString()!=text) return null;
      var b=address.GetAddressBytes();
      return ((uint)b[0]<<24)|((uint)b[1]<<16)|((uint)b[2]<<8)|b[3];
    }
    internal static string Text(uint v) { return (v>>24)+"."+((v>>16)&255)+"."+((v>>8)&255)+"."+(v&255); }
    static int Bits(uint v) {
      int n=0; while(v!=0){ n++; v<<=1; } return n;
    }
    /// <summary>
    /// Covers only 10/8, 172.16/12 and 192.168/16; 100.64/10, which CorpNetworks accepts, is not
    /// here.
    /// </summary>
    static bool Private(uint subnet) {
      return (subnet&0xFF000000u)==0x0A000000u || (subnet&0xFFF00000u)==0xAC100000u ||
             (subnet&0xFFFF0000u)==0xC0A80000u;
    }
    static bool Safe(uint subnet, int prefix) {
      if(prefix<16 || prefix>30) return false;
      var mask=uint.MaxValue<<(32-prefix);
      return (subnet&mask)==subnet && Private(subnet) &&
             (IPv4("172.19.0.1/30".Split('/')[0]).Value&mask)!=subnet;
    }
    public static string Subnet(LanAdapter a) {
      // Adapters that are down, not physical, named with the priredor prefix, or whose name or
      // description looks virtual are never excluded from the tunnel.
      if(a==null || !a.Up || !Physical.Contains(a.Type) || (a.Name??"").StartsWith("priredor",StringComparison.OrdinalIgnoreCase) ||
         Virtual.IsMatch(a.Name??"") || Virtual.IsMatch(a.Description??"")) return null;
      var addr=IPv4(a.Address); var mask=IPv4(a.Mask);
      if(addr==null || mask==null) return null;
      var p=Bits(mask.Value);
      if(p<1 || (int)mask.Value!=(-1<<(32-p))) return null;
      var subnet=addr.Value&mask.Value;
      return Safe(subnet,p) ? Text(subnet)+"/"+p : null;
    }
    public static uint[] Validate(string cidr) {
      var p=(cidr??"").Split('/');
      int bits;
      var subnet=p.Length==2 ? IPv4(p[0]) : null;
      // The length test short-circuits before p[1] is read, and the digit-only parse plus round
      // trip rejects "+24" and "024"; the result holds the subnet and its mask.
      if(subnet==null || !int.TryParse(p[1],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out bits) ||
         bits.ToString(System.Globalization.CultureInfo.InvariantCulture)!=p[1] || !Safe(subnet.Value,bits)) throw new ArgumentException("invalid_lan");
      return new[]{subnet.Value,uint.MaxValue<<(32-bits)};
    }
    public static System.Collections.Generic.List<string> Allowed(System.Collections.Generic.IEnumerable<LanAdapter> adapters) {
      // Keeps adapter order, drops duplicates and caps the list at Max.
      return adapters.Select(Subnet).Where(c=>c!=null).Distinct().Take(Max).ToList();
    }
    public static string[] RouteExclusions(System.Collections.Generic.IList<string> lan) {
      // Every entry is validated before anything is returned, so one bad entry throws for the
      // whole list; an empty list adds no Discovery addresses.
      foreach(var value in lan) Validate(value);
      return lan.Count==0 ? new string[0] : lan.Distinct().Concat(Discovery).ToArray();
    }
    public static System.Collections.Generic.List<LanAdapter> Discover() {
      var result=new System.Collections.Generic.List<LanAdapter>();
      // Any failure clears partial results, so the caller gets all adapters or none.
      try {
        foreach(var nic in NetworkInterface.GetAllNetworkInterfaces()) foreach(var ip in nic.GetIPProperties().UnicastAddresses) {
          if(ip.Address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork || ip.IPv4Mask==null) continue;
          result.Add(new LanAdapter{Name=nic.Name,Description=nic.Description,Type=nic.NetworkInterfaceType,Up=nic.OperationalStatus==OperationalStatus.Up,
          Address=ip.Address.ToString(),Mask=ip.IPv4Mask.ToString()});
        }
      } catch { result.Clear(); }
      return result;
    }
  }

  public static class CorpNetworks {
    public static readonly string[] Ranges={"10.0.0.0/8","172.16.0.0/12","192.168.0.0/16","100.64.0.0/10"};
    /// <summary>
    /// Parallel to Ranges: each row holds the base and mask of the range at the same index.
    /// </summary>
    static readonly uint[][] Masks={new uint[]{0x0A000000,0xFF000000},new uint[]{0xAC100000,0xFFF00000},new uint[]{0xC0A80000,0xFFFF0000},new uint[]{0x64400000,0xFFC00000}};
    public static uint[] Validate(string range) {
      int i=Array.IndexOf(Ranges,range); if(i<0) throw new ArgumentException("invalid_direct");
      return new[]{Masks[i][0],Masks[i][1]};
    }
    public static bool Internal(string address) {
      var ip=LanNetworks.IPv4(address); if(ip==null) return false;
      var injected=LanNetworks.IPv4("172.19.0.1/30".Split('/')[0]).Value&0xFFFFFFFCu;
      return (ip.Value&0xFFFFFFFCu)!=injected && Masks.Any(m=>(ip.Value&m[1])==m[0]);
    }
    public static Tuple<string,int> Endpoint(string text) {
      var p=(text??"").Split(':'); int port;
      if(p.Length!=2 || !Internal(p[0]) || !int.TryParse(p[1],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out port) || port<1 || port>65535 || port.ToString(System.Globalization.CultureInfo.InvariantCulture)!=p[1]) throw new ArgumentException("invalid_direct");
      return Tuple.Create(p[0],port);
    }
  }
}
