/*
 * Builds the Windows Filtering Platform filter specs for the VPN kill switch, and the key sets
 * used to remove them. Build adds, per address family, weight-15 permits for the engine, carrier
 * and loopback (plus the tunnel address and DHCP on v4) and a weight-0 block-all. It then adds
 * API, browser, internal and LAN permits, and calls AddDirect when a direct plan is active. Every
 * key comes from K, and each group owns a fixed index range, so the Keys enumerators can name
 * every slot a plan might use. RemovalKeys joins those ranges with a plan's own keys.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Priredor {
    public static class WfpPlan {
        public static readonly Guid Provider = new Guid("6c1f4a52-9d2e-4b1e-9a77-1f3e5a0c2b01");
        public static readonly Guid SubLayer = new Guid("6c1f4a52-9d2e-4b1e-9a77-1f3e5a0c2b02");
        /// <summary>
        /// Matches only paths that start with a drive letter, a colon and a backslash followed by a
        /// non-backslash character, such as C:\Apps\x.exe; UNC and relative paths fail.
        /// </summary>
        private static readonly Regex DrivePath = new Regex(@"^[A-Za-z]:\\[^\\]", RegexOptions.CultureInvariant);
        /// <summary>
        /// Appends n as three hex digits to fill the GUID's last twelve-digit group, so n = 927
        /// ends in 39f; an index of 4096 or more would give four digits and the Guid string would
        /// no longer parse.
        /// </summary>
        private static Guid K(int n) { return new Guid("6c1f4a52-9d2e-4b1e-9a77-1f3e5a0c2" + n.ToString("x3")); }
        // max fixed index 927.
        private const int AppBase = 768, DnsBase = 800, Block53Base = 816, PacBase = 832, AiBase = 848, CorpBase = 896, DirectEnd = 928;
        /// <summary>
        /// API extras use keys 497 to 503, browser permits 504 to 511, LAN slots start at 512 in
        /// steps of 16, and internal permits use 928 to 943.
        /// </summary>
        private const int InternalBase = 928, InternalMax = 16, LanBase = 512, ApiBase = 497, ApiMax = 7, BrowserBase = 504, BrowserMax = 8;
        private static readonly int[] BroadcastPorts = new[] { 67, 68, 137, 138, 1900, 5353 };

        /// <summary>
        /// A null lan means no LAN rules. More than eight CIDRs, or one that LanNetworks.Validate
        /// rejects, throws before the list is returned, so the caller gets no partial plan.
        /// </summary>
        public static List<WfpFilterSpec> Build(string root, IList<string> lan = null, string browserEngine = null, DirectPlan direct = null, bool withCarrier = true) {
            var engine = Path.Combine(root, "sing-box.exe");
            var carrier = Path.Combine(root, "wstunnel.exe");
            var tun = "172.19.0.1/30";
            var bypass = tun.Split('/')[0];
            var l = new List<WfpFilterSpec>();
            // Base keys run from 256 to 265: v4 takes 256 to 261 (engine, carrier, loopback,
            // tunnel, DHCP, block all), and v6 takes 262 to 265.
            int i = 256;
            foreach (var v6 in new[] { false, true }) {
                var t = v6 ? "v6" : "v4";
                // carrier/engine are VPN-owned connections
                l.Add(new WfpFilterSpec { Key = K(i++), Name = "Priredor permit engine " + t, V6 = v6, Permit = true, Weight = 15, AppPath = engine });
                // The carrier key is drawn even when withCarrier is false, so the later base keys
                // have the same values either way.
                var carrierKey = K(i++);
                if (withCarrier) l.Add(new WfpFilterSpec { Key = carrierKey, Name = "Priredor permit carrier " + t, V6 = v6, Permit = true, Weight = 15, AppPath = carrier });
                // loopback + tunnel/DHCP exceptions
                l.Add(new WfpFilterSpec { Key = K(i++), Name = "Priredor permit loopback " + t, V6 = v6, Permit = true, Weight = 15, Loopback = true });
                if (!v6) {
                    l.Add(new WfpFilterSpec { Key = K(i++), Name = "Priredor permit tunnel v4", Permit = true, Weight = 15, LocalAddress = bypass });
                    l.Add(new WfpFilterSpec { Key = K(i++), Name = "Priredor permit DHCP v4", Permit = true, Weight = 15, Dhcp = true });
                }
                // Weight 0 is the lowest in the plan, below every weight-15 permit of the same
                // family.
                l.Add(new WfpFilterSpec { Key = K(i++), Name = "Priredor block all " + t, V6 = v6, Permit = false, Weight = 0 });
            }
            l.Add(new WfpFilterSpec { Key = K(496), Name = "Priredor permit api v4", Permit = true, Weight = 15,
                AppPath = Path.Combine(root, "priredor-client.exe"), RemoteAddress = "203.0.113.10" });
            // Extra API addresses take keys 497 to 503, and the first address keeps key 496.
            // At most ApiMax, so ApiKeys covers every key used here.
            int extra = ApiBase; foreach (var id in JapanLines.ApiAddresses(DateTime.UtcNow).Where(x => x != "203.0.113.10").Take(ApiMax)) l.Add(new WfpFilterSpec { Key = K(extra++), Name = "Priredor permit api v4 " + id, Permit = true, Weight = 15, AppPath = Path.Combine(root, "priredor-client.exe"), RemoteAddress = id });
            // Browser permits take keys 504 to 511, at most BrowserMax of them.
            if (!string.IsNullOrEmpty(browserEngine)) { int browserExtra = BrowserBase; foreach (var id in JapanLines.ApiAddresses(DateTime.UtcNow).Take(BrowserMax)) l.Add(new WfpFilterSpec { Key = K(browserExtra++), Name = "Priredor permit browser v4 " + id, Permit = true, Weight = 15, AppPath = browserEngine, RemoteAddress = id }); }
            // Only the first InternalMax entries of InternalBuild.Direct get filters, at keys 928
            // onward, which InternalKeys mirrors.
            for (int i2 = 0; i2 < InternalBuild.Direct.Length && i2 < InternalMax; i2++) l.Add(new WfpFilterSpec { Key = K(InternalBase + i2), Name = "Priredor permit internal v4 " + InternalBuild.Direct[i2], Permit = true, Weight = 15, RemoteAddress = InternalBuild.Direct[i2] });
            lan = lan ?? new string[0];
            if (lan.Count > 8) throw new ArgumentException("invalid_lan");
            // With direct mode active, LAN permits drop to weight 13, below the weight-14 DNS, PAC
            // and AI blocks that AddDirect adds.
            ulong netWeight = direct != null && direct.Active ? 13UL : 15UL;
            for (int n = 0; n < lan.Count; n++) {
                var cidr = lan[n];
                LanNetworks.Validate(cidr);
                // Each CIDR gets a 16-key slot and uses nine of its keys: LAN, mDNS, SSDP and six
                // broadcast ports. For n = 1, b = 528, so the broadcast permits take keys 531 to
                // 536.
                int b = LanBase + n * InternalMax;
                l.Add(new WfpFilterSpec { Key = K(b), Name = "Priredor permit LAN " + cidr, Permit = true, Weight = netWeight, LocalPrefix = cidr, RemotePrefix = cidr });
                l.Add(new WfpFilterSpec { Key = K(b + 1), Name = "Priredor permit mDNS " + cidr, Permit = true, Weight = netWeight, LocalPrefix = cidr, RemoteAddress = "224.0.0.251", UdpPort = 5353 });
                l.Add(new WfpFilterSpec { Key = K(b + 2), Name = "Priredor permit SSDP " + cidr, Permit = true, Weight = netWeight, LocalPrefix = cidr, RemoteAddress = "239.255.255.250", UdpPort = 1900 });
                for (int p = 0; p < BroadcastPorts.Length; p++) l.Add(new WfpFilterSpec { Key = K(b + 3 + p), Name = "Priredor permit broadcast " + BroadcastPorts[p] + " " + cidr, Permit = true, Weight = netWeight, LocalPrefix = cidr, RemoteAddress = "255.255.255.255", UdpPort = BroadcastPorts[p] });
            }
            if (direct != null && direct.Active) AddDirect(l, direct);
            return l;
        }

        /// <summary>
        /// Throws invalid_direct if any count exceeds its key range or any app path fails
        /// DrivePath. Company adapters count only when CorpLan is set; CorpMode separately controls
        /// the DNS block.
        /// </summary>
        private static void AddDirect(List<WfpFilterSpec> list, DirectPlan d) {
            var apps = d.Apps ?? new string[0];
            var block = d.PacBlock ?? new string[0];
            var aiApps = d.AiApps ?? new string[0];
            var corp = (d.CorpLan ? d.Corp : null) ?? new List<CorpAdapter>();
            if (apps.Length > InternalMax || block.Length > 4 || aiApps.Length > 8 || corp.Count > 8 ||
                apps.Concat(aiApps).Any(a => a == null || !DrivePath.IsMatch(a))) throw new ArgumentException("invalid_direct");
            // Each adapter needs an internal address and a non-null list of at most four DNS
            // servers, all of them internal.
            foreach (var adapter in corp)
                if (adapter == null || !CorpNetworks.Internal(adapter.Address) || adapter.Dns == null ||
                    adapter.Dns.Length > 4 || !adapter.Dns.All(CorpNetworks.Internal)) throw new ArgumentException("invalid_direct");
            // Each app takes two keys, v4 then v6: app 3 gets 774 and 775, and a sixteenth app
            // ends at 799.
            for (int i = 0; i < apps.Length; i++)
                foreach (var v6 in new[] { false, true })
                    list.Add(new WfpFilterSpec { Key = K(AppBase + i * 2 + (v6 ? 1 : 0)), Name = "Priredor permit direct app " + (v6 ? "v6 " : "v4 ") + apps[i], V6 = v6, Permit = true, Weight = 15, AppPath = apps[i] });
            // exact company-adapter DNS before Block53
            int kk = DnsBase;
            foreach (var adapter in corp)
                foreach (var dns in adapter.Dns) {
                    // Company DNS permits stop at sixteen, keys 800 to 815. The break ends only
                    // the inner loop, so once the limit is reached, later adapters add nothing.
                    if (kk >= Block53Base) break;
                    list.Add(new WfpFilterSpec { Key = K(kk++), Name = "Priredor permit company DNS " + adapter.Address + " " + dns, Permit = true, Weight = 15, LocalAddress = adapter.Address, RemoteAddress = dns, RemotePort = 53 });
                }
            // global DNS block only in company mode
            if (d.CorpMode)
                foreach (var v6 in new[] { false, true })
                    list.Add(new WfpFilterSpec { Key = K(Block53Base + (v6 ? 1 : 0)), Name = "Priredor block DNS " + (v6 ? "v6" : "v4"), V6 = v6, Permit = false, Weight = 14, RemotePort = 53 });
            for (int i = 0; i < block.Length; i++) {
                // Endpoint splits each entry into an address and a port; the four allowed entries
                // use keys 832 to 835.
                var ep = CorpNetworks.Endpoint(block[i]);
                list.Add(new WfpFilterSpec { Key = K(PacBase + i), Name = "Priredor block PAC proxy " + block[i], Permit = false, Weight = 14, RemoteAddress = ep.Item1, RemotePort = ep.Item2 });
            }
            // Each AI app has a four-key stride starting at 848, and each company adapter one
            // starting at 896; both give one key to each CorpNetworks range.
            for (int i = 0; i < aiApps.Length; i++)
                for (int r = 0; r < CorpNetworks.Ranges.Length; r++)
                    list.Add(new WfpFilterSpec { Key = K(AiBase + i * 4 + r), Name = "Priredor block AI app internal " + CorpNetworks.Ranges[r] + " " + aiApps[i], Permit = false, Weight = 14, AppPath = aiApps[i], RemoteRange = CorpNetworks.Ranges[r] });
            // company-adapter allow network
            for (int i = 0; i < corp.Count; i++)
                for (int r = 0; r < CorpNetworks.Ranges.Length; r++)
                    list.Add(new WfpFilterSpec { Key = K(CorpBase + i * 4 + r), Name = "Priredor permit company network " + corp[i].Address + " " + CorpNetworks.Ranges[r], Permit = true, Weight = 13, LocalAddress = corp[i].Address, RemoteRange = CorpNetworks.Ranges[r] });
        }

        // fixed block keys: 768..927
        public static IEnumerable<Guid> DirectKeys() {
            // Covers the app, DNS, DNS-block, PAC, AI and company ranges, 768 to 927, whether or
            // not the plan uses them.
            for (int i = AppBase; i < DirectEnd; i++) yield return K(i);
        }

        // removal touches every fixed key as well as the plan's own keys.
        public static IEnumerable<Guid> RemovalKeys(List<WfpFilterSpec> plan) {
            // Distinct drops keys that appear both in the plan and in a fixed range, such as a LAN
            // permit at 528. The base keys 256 to 265 and the API key 496 reach removal only
            // through the plan.
            return plan.Select(f => f.Key).Concat(LanKeys()).Concat(BrowserKeys()).Concat(ApiKeys()).Concat(DirectKeys()).Concat(InternalKeys()).Distinct();
        }

        public static IEnumerable<Guid> InternalKeys() {
            // Keys 928 to 943.
            for (int i = 0; i < InternalMax; i++) yield return K(InternalBase + i);
        }

        /// <summary>
        /// Keys 504 to 511.
        /// </summary>
        public static IEnumerable<Guid> BrowserKeys() { for (int i = 0; i < BrowserMax; i++) yield return K(BrowserBase + i); }

        public static IEnumerable<Guid> ApiKeys() {
            // Keys 497 to 503.
            for (int i = 0; i < ApiMax; i++) yield return K(ApiBase + i);
        }

        public static IEnumerable<Guid> LanKeys() {
            // Yields the nine used keys of each of the eight slots and skips the seven unused
            // ones, so the last slot ends at 632.
            for (int n = 0; n < 8; n++) for (int i = 0; i < 3 + BroadcastPorts.Length; i++) yield return K(LanBase + n * InternalMax + i);
        }
    }
}
