/*
 * Finds the adapters whose IPv4 address lies in an internal range, along with their internal DNS
 * servers and whether their routes cover every IPv4 destination. Discover reads the interfaces
 * and, through Routes, the native forward table, then passes both to From, which filters them with
 * LanNetworks and CorpNetworks and caps the result. Same compares two such lists in order, so a
 * caller can tell whether anything changed. A failure anywhere in discovery gives an empty list
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Priredor {
  public sealed class CorpAdapter {
    public string Name;
    public string Address;
    public string[] Dns=new string[0];
    public bool Full;
  }
  public sealed class CorpNic {
    public string Name;
    public string Description;
    public NetworkInterfaceType Type;
    public bool Up;
    public int Index;
    public string Address;
  }
  public sealed class CorpRoute {
    public int Index;
    public string Prefix;
  }
  public static class CorpAdapters {
    public const int Max=8; public const int MaxDns=4;
    /// <summary>
    /// Byte stride between rows of the native table; Routes steps through the rows by this fixed
    /// size.
    /// </summary>
    const int RowSize=104;
    [DllImport("iphlpapi.dll")] static extern int GetIpForwardTable2(ushort family,out IntPtr table);
    [DllImport("iphlpapi.dll")] static extern void FreeMibTable(IntPtr memory);
    /// <summary>
    /// Nics are taken in input order, and accepting stops at Max. A later nic whose address was
    /// already accepted is skipped even on another interface. Null arguments act as empty. DNS
    /// servers are matched by interface index, then filtered to internal addresses, de-duplicated
    /// and cut to MaxDns.
    /// </summary>
    public static List<CorpAdapter> From(IEnumerable<CorpNic> nics,IDictionary<int,string[]> dns,IEnumerable<CorpRoute> routes) {
      var result=new List<CorpAdapter>(); var seen=new HashSet<string>(); var all=(routes??new CorpRoute[0]).ToList();
      foreach(var n in nics??new CorpNic[0]) {
        if(result.Count>=Max) break;
        // Keeps only adapters that are up, not loopback, not named with the priredor prefix, and
        // either look virtual or are not a physical type. The address must be internal and not yet
        // seen.
        if(n==null || !n.Up || (n.Name??"").StartsWith("priredor",StringComparison.OrdinalIgnoreCase) || n.Type==NetworkInterfaceType.Loopback ||
           (!LanNetworks.Virtual.IsMatch(n.Name??"") && !LanNetworks.Virtual.IsMatch(n.Description??"") && Array.IndexOf(LanNetworks.Physical,n.Type)>=0) ||
           !CorpNetworks.Internal(n.Address) || !seen.Add(n.Address)) continue;
        string[] servers; if(dns==null || !dns.TryGetValue(n.Index,out servers)) servers=new string[0];
        var prefixes=all.Where(x=>x!=null && x.Index==n.Index).Select(x=>x.Prefix).ToList();
        bool full=prefixes.Contains("0.0.0.0/0") || (prefixes.Contains("0.0.0.0/1") && prefixes.Contains("128.0.0.0/1"));
        result.Add(new CorpAdapter{Name=n.Name,Address=n.Address,Dns=(servers??new string[0]).Where(CorpNetworks.Internal).Distinct().Take(MaxDns).ToArray(),Full=full});
      }
      return result;
    }
    /// <summary>
    /// Order matters, so the same adapters in a different order are not Same. Null lists equal
    /// empty ones, a null entry matches only a null entry, and Dns lists are compared in sequence.
    /// </summary>
    public static bool Same(IList<CorpAdapter> a,IList<CorpAdapter> b) {
      a=a??new CorpAdapter[0]; b=b??new CorpAdapter[0]; if(a.Count!=b.Count) return false;
      for(int i=0;i<a.Count;i++) {
        var x=a[i]; var y=b[i]; if(x==null || y==null) { if(!ReferenceEquals(x,y)) return false; continue; }
        if(x.Name!=y.Name || x.Address!=y.Address || x.Full!=y.Full || !(x.Dns??new string[0]).SequenceEqual(y.Dns??new string[0])) return false;
      }
      return true;
    }
    public static List<CorpAdapter> Discover() {
      var nics=new List<CorpNic>(); var dns=new Dictionary<int,string[]>();
      try {
        foreach(var nic in NetworkInterface.GetAllNetworkInterfaces()) {
          var p=nic.GetIPProperties(); int index;
          // Interfaces with no IPv4 properties throw here and are skipped.
          try { index=p.GetIPv4Properties().Index; } catch { continue; }
          // Keyed by index, so a later interface with the same index replaces the earlier entry;
          // each IPv4 unicast address below becomes its own CorpNic sharing that index.
          dns[index]=p.DnsAddresses.Where(a=>a.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork).Select(a=>a.ToString()).ToArray();
          foreach(var a in p.UnicastAddresses) if(a.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork) nics.Add(new CorpNic{Name=nic.Name,Description=nic.Description,Type=nic.NetworkInterfaceType,Up=nic.OperationalStatus==OperationalStatus.Up,Index=index,Address=a.Address.ToString()});
        }
        return From(nics,dns,Routes());
      } catch { return new List<CorpAdapter>(); }
    }
    public static List<CorpRoute> Routes() {
      var result=new List<CorpRoute>(); IntPtr table;
      // A nonzero result throws, which Discover turns into an empty list.
      if(GetIpForwardTable2(2,out table)!=0) throw new InvalidOperationException("route_table");
      try {
        // The table starts with the row count, and the rows follow from offset 8.
        int count=Marshal.ReadInt32(table);
        for(int i=0;i<count;i++) {
          var p=IntPtr.Add(table,8+i*RowSize);
          if(Marshal.ReadInt16(p,12)!=2) continue;
          uint d=((uint)Marshal.ReadByte(p,16)<<24)|((uint)Marshal.ReadByte(p,17)<<16)|((uint)Marshal.ReadByte(p,18)<<8)|Marshal.ReadByte(p,19);
          result.Add(new CorpRoute{Index=Marshal.ReadInt32(p,8),Prefix=LanNetworks.Text(d)+"/"+Marshal.ReadByte(p,40)});
        }
        return result;
      } finally { FreeMibTable(table); }
    }
  }
}
