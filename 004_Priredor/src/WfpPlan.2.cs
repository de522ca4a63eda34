/*
 * Builds the ordered list of firewall filter specs, each keyed by a fixed GUID slot so the same
 * rule always gets the same key. Build first adds per-family permits for the engine, the carrier
 * and loopback, plus the v4 tunnel and DHCP permits, and ends each family with a weight-0 block.
 * It then adds API, browser, internal-host and LAN permits, and finally AddDirect's rules when the
 * DirectPlan is active. RemovalKeys joins the plan's keys with every reserved slot of the optional
 * ranges, so removal also clears rules that a previous, larger plan installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Collections;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using IoPath = System.IO.Path;

namespace Priredor {
  public static class WfpPlan {
    public static readonly Guid Provider = new Guid("6c1f4a52-9d2e-4b1e-9a77-1f3e5a0c2b01");
    public static readonly Guid SubLayer = new Guid("6c1f4a52-9d2e-4b1e-9a77-1f3e5a0c2b02");

    /// <summary>
    /// Appends n as at least three lowercase hex digits to a fixed GUID prefix; for example, 0x1F0
    /// gives a key ending in "1f0". Offsets must stay below 0x1000 to keep the final group at its
    /// GUID length.
    /// </summary>
    private static Guid K(int n) { return new Guid("6c1f4a52-9d2e-4b1e-9a77-1f3e5a0c2" + n.ToString("x3")); }
    /// <summary>
    /// Slot layout: direct apps at 0x300, company DNS at 0x320, DNS block at 0x330, PAC at 0x340,
    /// AI apps at 0x350 and company networks at 0x380, up to 0x3a0 where internal hosts begin; the
    /// LAN, browser and API slots sit lower. AddDirect and the key enumerators write these offsets
    /// as literal numbers, so a change has to be made in both places.
    /// </summary>
    private const int AppBase = 0x300;
    private const int DnsBase = 0x320;
    private const int Block53Base = 0x330;
    private const int PacBase = 0x340;
    private const int AiBase = 0x350;
    private const int CorpBase = 0x380;
    private const int DirectEnd = 0x3a0;
    private const int InternalBase = 0x3a0;
    private const int InternalMax = 16;
    private const int LanBase = 0x200;
    private const int BrowserBase = 0x1F8;
    private const int BrowserMax = 5;
    private const int ApiBase = 0x1F1;
    /// <summary>
    /// Broadcast UDP ports permitted for each LAN subnet; the length of this list sets each
    /// subnet's slot count in both Build and LanKeys.
    /// </summary>
    private static readonly int[] BroadcastPorts = new int[] { 67, 68, 137, 138, 1900, 5353 };

    public static List<WfpFilterSpec> Build(string root, IList<string> lan = null, string browserEngine = null, DirectPlan direct = null) {
      string engine = IoPath.Combine(root, "sing-box.exe");
      string carrier = IoPath.Combine(root, "wstunnel.exe");
      string tunCidr = "172.19.0.1/30";
      string tunAddr = tunCidr.Split('/')[0];
      var plan = new List<WfpFilterSpec>();
      // Base keys start at 0x100: the v4 pass takes 0x100-0x105 (six rules) and the v6 pass takes
      // 0x106-0x109, because the tunnel and DHCP permits exist only for v4.
      int k = 0x100;
      foreach (bool v6 in new[] { false, true }) {
        string create = v6 ? "v6" : "v4";
        plan.Add(new WfpFilterSpec { Key = K(k++), Name = "Priredor permit engine " + create, V6 = v6, Permit = true, Weight = 15, AppPath = engine });
        plan.Add(new WfpFilterSpec { Key = K(k++), Name = "Priredor permit carrier " + create, V6 = v6, Permit = true, Weight = 15, AppPath = carrier });
        plan.Add(new WfpFilterSpec { Key = K(k++), Name = "Priredor permit loopback " + create, V6 = v6, Permit = true, Weight = 15, Loopback = true });
        if (!v6) {
          plan.Add(new WfpFilterSpec { Key = K(k++), Name = "Priredor permit tunnel v4", Permit = true, Weight = 15, LocalAddress = tunAddr });
          plan.Add(new WfpFilterSpec { Key = K(k++), Name = "Priredor permit DHCP v4", Permit = true, Weight = 15, Dhcp = true });
        }
        // Weight 0 ranks the catch-all block below every weight-15 permit of the same family.
        plan.Add(new WfpFilterSpec { Key = K(k++), Name = "Priredor block all " + create, V6 = v6, Permit = false, Weight = 0 });
      }
      plan.Add(new WfpFilterSpec {
        Key = K(0x1F0), Name = "Priredor permit api v4", Permit = true, Weight = 15,
        AppPath = IoPath.Combine(root, "priredor-client.exe"), RemoteAddress = "203.0.113.10"
      });
      int ai = ApiBase;
      // Extra API addresses skip the fixed address, which is already permitted, and are capped at
      // four to match the 0x1F1-0x1F4 slots that ApiKeys enumerates.
      foreach (string ip in JapanLines.ApiAddresses(DateTime.UtcNow).Where(delegate(string x) { return x != "203.0.113.10"; }).Take(4)) {
        plan.Add(new WfpFilterSpec { Key = K(ai++), Name = "Priredor permit api v4 " + ip,
          Permit = true, Weight = 15, AppPath = IoPath.Combine(root, "priredor-client.exe"), RemoteAddress = ip });
      }
      if (!string.IsNullOrEmpty(browserEngine)) {
        int bi = BrowserBase;
        string[] approved = new[] { "203.0.113.10" };
        // The fixed address always comes first, followed by up to four others, for at most
        // BrowserMax (5) slots starting at 0x1F8.
        foreach (string ip in approved.Concat(JapanLines.ApiAddresses(DateTime.UtcNow).Where(delegate(string x) { return x != "203.0.113.10"; })).Take(BrowserMax))
          plan.Add(new WfpFilterSpec { Key = K(bi++), Name = "Priredor permit browser v4 " + ip, Permit = true, Weight = 15, AppPath = browserEngine, RemoteAddress = ip });
      }
      int idi = 0;
      // Only the first InternalMax (16) hosts get permits, in slots 0x3A0-0x3AF.
      foreach (string host in InternalBuild.Direct) {
        if (idi >= InternalMax) break;
        plan.Add(new WfpFilterSpec { Key = K(0x3A0 + idi), Name = "Priredor permit internal v4 " + host, Permit = true, Weight = 15, RemoteAddress = host });
        idi++;
      }
      lan = lan ?? new string[0];
      // At most eight subnets fit the slots that LanKeys enumerates.
      if (lan.Count > 8) throw new ArgumentException("invalid_lan");
      // With an active direct plan, LAN permits drop to weight 13. That puts them below the
      // weight-14 DNS, PAC and AI blocks that AddDirect adds, level with its company-network
      // permits.
      ulong sw = direct != null && direct.Active ? 13UL : 15UL;
      for (int li = 0; li < lan.Count; li++) {
        string cidr = lan[li]; LanNetworks.Validate(cidr);
        // Each subnet owns 16 slots but uses nine: LAN, mDNS, SSDP and six broadcast ports. For
        // example, li = 2 gives slots 0x220 through 0x228.
        int base2 = LanBase + li * 16;
        plan.Add(new WfpFilterSpec { Key = K(base2), Name = "Priredor permit LAN " + cidr, Permit = true, Weight = sw, LocalPrefix = cidr, RemotePrefix = cidr });
        plan.Add(new WfpFilterSpec { Key = K(base2 + 1), Name = "Priredor permit mDNS " + cidr, Permit = true, Weight = sw, LocalPrefix = cidr, RemoteAddress = "224.0.0.251", UdpPort = 5353 });
        plan.Add(new WfpFilterSpec { Key = K(base2 + 2), Name = "Priredor permit SSDP " + cidr, Permit = true, Weight = sw, LocalPrefix = cidr, RemoteAddress = "239.255.255.250", UdpPort = 1900 });
        for (int bi = 0; bi < BroadcastPorts.Length; bi++)
          plan.Add(new WfpFilterSpec { Key = K(base2 + 3 + bi), Name = "Priredor permit broadcast " + BroadcastPorts[bi] + " " + cidr, Permit = true, Weight = sw, LocalPrefix = cidr, RemoteAddress = "255.255.255.255", UdpPort = BroadcastPorts[bi] });
      }
      if (direct != null && direct.Active) AddDirect(plan, direct);
      return plan;
    }
    /// <summary>
    /// Matches drive-rooted paths such as C:\x; relative paths, UNC paths and a bare drive root
    /// fail.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DrivePath = new System.Text.RegularExpressions.Regex(@"^[A-Za-z]:\\[^\\]", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static void AddDirect(List<WfpFilterSpec> list, DirectPlan d) {
      string[] apps = d.Apps ?? new string[0];
      string[] pac = d.PacBlock ?? new string[0];
      string[] ai = d.AiApps ?? new string[0];
      // Adapters count only when CorpLan is set; otherwise none of their DNS or network permits
      // are added.
      List<CorpAdapter> corp = d.CorpLan ? d.Corp ?? new List<CorpAdapter>() : new List<CorpAdapter>();
      // Limits are checked again here, apart from Validate: up to 16 apps, 4 PAC endpoints, 8 AI
      // apps and 8 adapters, and every app and AI app must be a drive-rooted path. Otherwise Build
      // throws.
      if (apps.Length > InternalMax || pac.Length > 4 || ai.Length > 8 || corp.Count > 8 || apps.Concat(ai).Any(delegate(string a) { return a == null || !DrivePath.IsMatch(a); })) throw new ArgumentException("invalid_direct");
      foreach (CorpAdapter c in corp) {
        // Each adapter needs an internal address and at most four DNS servers, all of them
        // internal; an empty DNS list passes and adds no DNS permit.
        if (c == null || !CorpNetworks.Internal(c.Address) || c.Dns == null || c.Dns.Length > 4 || !c.Dns.All(CorpNetworks.Internal)) throw new ArgumentException("invalid_direct");
      }
      for (int i = 0; i < apps.Length; i++) {
        // App i gets slot 0x300 + 2i for v4 and the next slot for v6; for example, i = 3 uses
        // 0x306 and 0x307, so 16 apps fill 0x300-0x31F.
        foreach (bool v6 in new[] { false, true })
          list.Add(new WfpFilterSpec { Key = K(0x300 + i * 2 + (v6 ? 1 : 0)), Name = "Priredor permit direct app " + (v6 ? "v6 " : "v4 ") + apps[i], V6 = v6, Permit = true, Weight = 15, AppPath = apps[i] });
      }
      int dk = 0x320;
      foreach (CorpAdapter c in corp) {
        foreach (string ep in c.Dns) {
          // The check runs again for each adapter, so no more than 16 company DNS permits are
          // added overall, in slots 0x320-0x32F.
          if (dk >= 0x330) break;
          list.Add(new WfpFilterSpec { Key = K(dk++), Name = "Priredor permit company DNS " + c.Address + " " + ep, Permit = true, Weight = 15, LocalAddress = c.Address, RemoteAddress = ep, RemotePort = 53 });
        }
      }
      // During Full/App-Direct company-network DNS must be definitively answered by the
      // company adapter. A blanket UDP/TCP 53 drop prevents a VPN/parent DNS fallback from
      // returning a local answer which would be reached on the boundary WAN path.
      if (d.CorpMode) foreach (bool v6 in new[] { false, true }) list.Add(new WfpFilterSpec { Key = K(0x330 + (v6 ? 1 : 0)), Name = "Priredor block DNS " + (v6 ? "v6" : "v4"), V6 = v6, Permit = false, Weight = 14, RemotePort = 53 });
      for (int i = 0; i < pac.Length; i++) {
        // Item1 is the remote address and Item2 the port of the PAC endpoint being blocked.
        var ep = CorpNetworks.Endpoint(pac[i]);
        list.Add(new WfpFilterSpec { Key = K(0x340 + i), Name = "Priredor block PAC proxy " + pac[i], Permit = false, Weight = 14, RemoteAddress = ep.Item1, RemotePort = ep.Item2 });
      }
      for (int i = 0; i < ai.Length; i++) {
        // Slot 0x350 + 4i + r leaves four slots per AI app, one for each entry of
        // CorpNetworks.Ranges it uses.
        for (int r = 0; r < CorpNetworks.Ranges.Length; r++)
          list.Add(new WfpFilterSpec { Key = K(0x350 + i * 4 + r), Name = "Priredor block AI app internal " + CorpNetworks.Ranges[r] + " " + ai[i], Permit = false, Weight = 14, AppPath = ai[i], RemoteRange = CorpNetworks.Ranges[r] });
      }
      for (int i = 0; i < corp.Count; i++) {
        // Permits traffic from the adapter's own address to each company range, using the same
        // four-slot stride from 0x380.
        for (int r = 0; r < CorpNetworks.Ranges.Length; r++)
          list.Add(new WfpFilterSpec { Key = K(0x380 + i * 4 + r), Name = "Priredor permit company network " + corp[i].Address + " " + CorpNetworks.Ranges[r], Permit = true, Weight = 13, LocalAddress = corp[i].Address, RemoteRange = CorpNetworks.Ranges[r] });
      }
    }
    /// <summary>
    /// Yields every direct slot from 0x300 to 0x39F, whether or not the current plan uses it.
    /// </summary>
    public static IEnumerable<Guid> DirectKeys() { for (int k = 0x300; k < 0x3a0; k++) yield return K(k); }
    public static IEnumerable<Guid> RemovalKeys(List<WfpFilterSpec> plan) {
      // Distinct drops keys that appear both in the plan and in a reserved range.
      return plan.Select(delegate(WfpFilterSpec f) { return f.Key; })
        .Concat(LanKeys()).Concat(BrowserKeys()).Concat(ApiKeys()).Concat(DirectKeys()).Concat(InternalKeys()).Distinct();
    }
    public static IEnumerable<Guid> InternalKeys() { for (int i = 0; i < InternalMax; i++) yield return K(0x3A0 + i); }
    public static IEnumerable<Guid> BrowserKeys() { for (int i = 0; i < BrowserMax; i++) yield return K(BrowserBase + i); }
    public static IEnumerable<Guid> ApiKeys() { for (int i = 0; i < 4; i++) yield return K(ApiBase + i); }
    /// <summary>
    /// Eight subnets times nine rules each, matching the per-subnet offsets that Build uses.
    /// </summary>
    public static IEnumerable<Guid> LanKeys() { for (int i = 0; i < 8; i++) for (int o = 0; o < 3 + BroadcastPorts.Length; o++) yield return K(LanBase + i * 16 + o); }
  }
}
