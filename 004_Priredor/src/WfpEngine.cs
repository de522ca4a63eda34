/*
 * Wraps a Windows Filtering Platform session that installs and removes persistent filters, with
 * their own provider and sublayer, at the outbound connect layers for IPv4 and IPv6. The
 * constructor opens the engine handle that every instance call uses, and Dispose closes it.
 * Install turns each WfpFilterSpec into a native condition array inside one transaction, first
 * deleting objects left by an earlier install, so the whole plan is committed or nothing changes.
 * LayoutCheck, VerifyIdentifiers and Trial are checks for struct sizes, for the condition fields
 * on both layers, and for whether provider and sublayer adds succeed, with Trial's changes always
 * rolled back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace Priredor
{
    public sealed class WfpEngine : IDisposable
    {
        /// <summary>
        /// Layer keys pick the IPv4 or IPv6 layer for each filter. The Cond keys name the fields
        /// that conditions match on, and VerifyIdentifiers checks each of them against the fields
        /// the engine reports for both layers.
        /// </summary>
        public static readonly Guid LayerConnectV4 = new Guid("c38d57d1-05a7-4c33-904f-7fbceee60e82");
        public static readonly Guid LayerConnectV6 = new Guid("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
        public static readonly Guid CondAppId = new Guid("d78e1e87-8644-4ea5-9437-d809ecefc971");
        public static readonly Guid CondLocalAddress = 
            new Guid("d9ee00de-c1ef-4617-bfe3-ffd8f5a08957");
        public static readonly Guid CondFlags = new Guid("632ce23b-5167-435c-86d7-e903684aa80c");
        public static readonly Guid CondProtocol = new Guid("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
        public static readonly Guid CondLocalPort = new Guid("0c1ba1af-5765-453f-af22-a8f791ac775b");
        public static readonly Guid CondRemotePort = new Guid("c35a604d-d22b-4e1a-91b4-68f674ee674b");
        public static readonly Guid CondRemoteAddress = 
            new Guid("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
        /// <summary>
        /// These values are passed straight to the native API as action, data-type and match-type
        /// codes, so they must keep matching the WFP enumerations.
        /// </summary>
        const uint ActionBlock = 0x1001, ActionPermit = 0x1002, TypeUint8 = 1, TypeUint16 = 2, TypeUint32 = 3;
        const uint TypeBlob = 12, TypeV4AddrMask = 0x100, MatchEqual = 0, MatchFlagsAllSet = 6, FlagLoopback = 1;
        const uint PersistentFlag = 1;
        /// <summary>
        /// Engine session from FwpmEngineOpen0; it is set to zero after Dispose, and every call
        /// made after that passes a zero handle.
        /// </summary>
        IntPtr handle;
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct FWPM_DISPLAY_DATA0 { public IntPtr name, description; }
        [StructLayout(LayoutKind.Sequential)] struct FWP_BYTE_BLOB { public uint size; public IntPtr data; }
        /// <summary>
        /// The ulong stands in for the native union: small values are stored inline, while blob and
        /// address-mask values store a pointer cast to ulong.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct FWP_VALUE0 { public uint type; public ulong value; }
        [StructLayout(LayoutKind.Sequential)] struct FWP_CONDITION_VALUE0 { public uint type; public ulong value; }
        [StructLayout(LayoutKind.Sequential)] struct FWPM_ACTION0 { public uint type; public Guid filterType; }
        /// <summary>
        /// Field order and padding must match the native layout exactly, because the struct is
        /// passed by ref to FwpmFilterAdd0; LayoutCheck compares its size with an expected value
        /// before any install.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct FWPM_FILTER0
        {
            public Guid filterKey; public FWPM_DISPLAY_DATA0 displayData; public uint flags;
            public IntPtr providerKey; public FWP_BYTE_BLOB providerData; public Guid layerKey, subLayerKey;
            public FWP_VALUE0 weight; public uint numFilterConditions; public IntPtr filterCondition;
            public FWPM_ACTION0 action; public uint actionPadding; public Guid providerContextKey; public IntPtr reserved; public ulong filterId; public FWP_VALUE0 effectiveWeight;
        }
        [StructLayout(LayoutKind.Sequential)] struct FWPM_FILTER_CONDITION0
        { public Guid fieldKey; public uint matchType; public FWP_CONDITION_VALUE0 conditionValue; }
        [StructLayout(LayoutKind.Sequential)] struct FWPM_PROVIDER0
        {
            public Guid providerKey; public FWPM_DISPLAY_DATA0 displayData; public uint flags;
            public FWP_BYTE_BLOB providerData; public IntPtr serviceName;
        }
        [StructLayout(LayoutKind.Sequential)] struct FWPM_SUBLAYER0
        {
            public Guid subLayerKey; public FWPM_DISPLAY_DATA0 displayData; public uint flags;
            public IntPtr providerKey; public FWP_BYTE_BLOB providerData; public ushort weight;
        }
        [StructLayout(LayoutKind.Sequential)] struct FWPM_FIELD0 { public IntPtr fieldKey; public uint type; public uint dataType; }
        [StructLayout(LayoutKind.Sequential)] struct FWPM_LAYER0
        {
            public Guid layerKey; public FWPM_DISPLAY_DATA0 displayData; public uint flags;
            public uint numFields; public IntPtr field; public Guid defaultSubLayerKey; public ushort layerId;
        }
        [DllImport("fwpuclnt.dll", CharSet=CharSet.Unicode)]
        static extern int FwpmEngineOpen0(string server, uint authn, IntPtr identity, IntPtr session, out IntPtr engine);
        [DllImport("fwpuclnt.dll")] static extern int FwpmEngineClose0(IntPtr engine);
        [DllImport("fwpuclnt.dll")] static extern int FwpmTransactionBegin0(IntPtr engine, uint flags);
        [DllImport("fwpuclnt.dll")] static extern int FwpmTransactionCommit0(IntPtr engine);
        [DllImport("fwpuclnt.dll")] static extern int FwpmTransactionAbort0(IntPtr engine);
        [DllImport("fwpuclnt.dll")] static extern int FwpmProviderAdd0(IntPtr engine, ref FWPM_PROVIDER0 provider, IntPtr sd);
        [DllImport("fwpuclnt.dll")] static extern int FwpmProviderDeleteByKey0(IntPtr engine, ref Guid key);
        [DllImport("fwpuclnt.dll")] static extern int FwpmSubLayerAdd0(IntPtr engine, ref FWPM_SUBLAYER0 sublayer, IntPtr sd);
        [DllImport("fwpuclnt.dll")] static extern int FwpmSubLayerDeleteByKey0(IntPtr engine, ref Guid key);
        [DllImport("fwpuclnt.dll")] static extern int FwpmFilterAdd0(IntPtr engine, ref FWPM_FILTER0 filter, IntPtr sd, out ulong id);
        [DllImport("fwpuclnt.dll")] static extern int FwpmFilterDeleteByKey0(IntPtr engine, ref Guid key);
        [DllImport("fwpuclnt.dll")] static extern int FwpmFilterGetByKey0(IntPtr engine, ref Guid key, out IntPtr filter);
        [DllImport("fwpuclnt.dll")] static extern int FwpmLayerGetByKey0(IntPtr engine, ref Guid key, out IntPtr layer);
        [DllImport("fwpuclnt.dll", CharSet=CharSet.Unicode)]
        static extern int FwpmGetAppIdFromFileName0(string fileName, out IntPtr appId);
        [DllImport("fwpuclnt.dll")] static extern void FwpmFreeMemory0(ref IntPtr p);
        /// <summary>
        /// Opens a local session (null server); a nonzero result throws with the code as eight hex
        /// digits, so a constructed instance always holds a live handle.
        /// </summary>
        public WfpEngine() { int r = FwpmEngineOpen0(null, 10, IntPtr.Zero, IntPtr.Zero, out handle); if (r != 0) throw new InvalidOperationException("wfp_open_" + r.ToString("X8")); }
        /// <summary>
        /// Zeroing the handle makes a second Dispose do nothing instead of closing the session
        /// twice.
        /// </summary>
        public void Dispose() { if (handle != IntPtr.Zero) { FwpmEngineClose0(handle); handle = IntPtr.Zero; } }
        /// <summary>
        /// Every nonzero status becomes an exception whose message joins the step name and the code
        /// as unsigned hex, for example wfp_commit_ followed by eight digits.
        /// </summary>
        static void Check(int r, string what) { if (r != 0) throw new InvalidOperationException("wfp_" + what + "_" + ((uint)r).ToString("X8")); }
        /// <summary>
        /// Returns one entry per layer with its display name and field count, joined by "; ", or
        /// throws if a layer or any of the seven condition fields is missing.
        /// </summary>
        public string VerifyIdentifiers()
        {
            var seen = new List<string>();
            foreach (var layer in new[] { LayerConnectV4, LayerConnectV6 })
            {
                Guid key = layer;
                IntPtr p;
                Check(FwpmLayerGetByKey0(handle, ref key, out p), "layer");
                try
                {
                    // The native layer struct holds a count and a pointer to a contiguous array of
                    // FWPM_FIELD0, so element i is read at field plus i times the struct size.
                    var l = (FWPM_LAYER0)Marshal.PtrToStructure(p, typeof(FWPM_LAYER0));
                    var fields = new HashSet<Guid>();
                    for (int i = 0; i < l.numFields; i++)
                    {
                        var f = (FWPM_FIELD0)Marshal.PtrToStructure(l.field + i * Marshal.SizeOf(typeof(FWPM_FIELD0)), typeof(FWPM_FIELD0));
                        // Each field entry holds a pointer to its key, so the Guid is read through
                        // a second dereference.
                        fields.Add((Guid)Marshal.PtrToStructure(f.fieldKey, typeof(Guid)));
                    }
                    foreach (var g in new[] {CondAppId, CondLocalAddress, CondFlags, CondProtocol, CondLocalPort, CondRemotePort, CondRemoteAddress})
                        if (!fields.Contains(g)) throw new InvalidOperationException("wfp_field_missing_" + g);
                    seen.Add(Marshal.PtrToStringUni(l.displayData.name) + " fields=" + l.numFields);
                }
                finally { FwpmFreeMemory0(ref p); }
            }
            return string.Join("; ", seen);
        }
        /// <summary>
        /// Static, so it needs no session. Each tuple holds a struct name, its marshalled size and
        /// the expected size; every mismatch is listed in one exception, for example
        /// FWPM_LAYER0=64!=72.
        /// </summary>
        public static string LayoutCheck()
        {
            var sizes = new[] {
                Tuple.Create("FWPM_FILTER0", Marshal.SizeOf(typeof(FWPM_FILTER0)), 200),
                Tuple.Create("FWPM_FILTER_CONDITION0", Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0)), 40),
                Tuple.Create("FWPM_SUBLAYER0", Marshal.SizeOf(typeof(FWPM_SUBLAYER0)), 72),
                Tuple.Create("FWPM_PROVIDER0", Marshal.SizeOf(typeof(FWPM_PROVIDER0)), 64),
                Tuple.Create("FWPM_LAYER0", Marshal.SizeOf(typeof(FWPM_LAYER0)), 72) };
            var bad = sizes.Where(t => t.Item2 != t.Item3).Select(t => t.Item1 + "=" + t.Item2 + "!=" + t.Item3).ToArray();
            if (bad.Length > 0) throw new InvalidOperationException("wfp_layout_" + string.Join(",", bad));
            return "layout ok";
        }
        /// <summary>
        /// Any failure status, not only not-found, counts as absent; on success the returned filter
        /// is freed at once, since only existence matters.
        /// </summary>
        public bool Exists(Guid filterKey)
        {
            var key = filterKey; IntPtr p; int r = FwpmFilterGetByKey0(handle, ref key, out p);
            if (r == 0) { FwpmFreeMemory0(ref p); return true; }
            return false;
        }
        /// <summary>
        /// Gathers every filter key this program can create, from a plan built with only the root
        /// plus the LAN, browser, API and internal key sets. Distinct drops repeated keys, and Any
        /// stops at the first key the engine still holds.
        /// </summary>
        public bool AnyPriredorFilter(string root)
        {
            return WfpPlan.Build(root, null, null, null).Select(f => f.Key).Concat(WfpPlan.LanKeys()).Concat(WfpPlan.BrowserKeys()).Concat(WfpPlan.ApiKeys()).Concat(WfpPlan.InternalKeys()).Distinct().Any(Exists);
        }
        /// <summary>
        /// Dry run: it tries to add the provider and sublayer inside a transaction that is always
        /// aborted in finally, and reports any failure as a string instead of throwing.
        /// </summary>
        public string Trial()
        {
            int r = FwpmTransactionBegin0(handle, 0);
            if (r != 0) return "wfp_begin_" + ((uint)r).ToString("X8");
            var name = Marshal.StringToHGlobalUni("Priredor"); var desc = Marshal.StringToHGlobalUni("Priredor fail-closed protection");
            // The sublayer refers to its provider through a pointer to a Guid, so the 16-byte key
            // is copied into unmanaged memory that stays valid until the call returns.
            var provider = Marshal.AllocHGlobal(16);
            try
            {
                Marshal.StructureToPtr(WfpPlan.Provider, provider, false);
                var p = new FWPM_PROVIDER0 { providerKey = WfpPlan.Provider, displayData = new FWPM_DISPLAY_DATA0 { name = name, description = desc }, flags = PersistentFlag };
                // Besides success, one extra status code is accepted for both the provider and
                // sublayer adds.
                r = FwpmProviderAdd0(handle, ref p, IntPtr.Zero); if (r != 0 && r != unchecked((int)0x80320009)) return "wfp_provider_" + ((uint)r).ToString("X8");
                var s = new FWPM_SUBLAYER0 { subLayerKey = WfpPlan.SubLayer, displayData = new FWPM_DISPLAY_DATA0 { name = name, description = desc }, flags = PersistentFlag, providerKey = provider, weight = 0xffff };
                r = FwpmSubLayerAdd0(handle, ref s, IntPtr.Zero); if (r != 0 && r != unchecked((int)0x80320009)) return "wfp_sublayer_" + ((uint)r).ToString("X8");
                return "ok";
            }
            finally { FwpmTransactionAbort0(handle); Marshal.FreeHGlobal(name); Marshal.FreeHGlobal(desc); Marshal.FreeHGlobal(provider); }
        }
        /// <summary>
        /// Throws on any failure; the finally block then aborts the transaction, so no part of the
        /// plan stays installed.
        /// </summary>
        public void Install(List<WfpFilterSpec> plan)
        {
            LayoutCheck();
            Check(FwpmTransactionBegin0(handle, 0), "begin"); bool ok = false;
            // Pinned arrays, HGlobal buffers and engine-allocated app IDs must outlive every
            // FwpmFilterAdd0 call, so they are collected here and freed only in finally.
            var pins = new List<GCHandle>(); var hglobals = new List<IntPtr>(); var appIds = new List<IntPtr>();
            Func<string, IntPtr> wide = s => { IntPtr p = Marshal.StringToHGlobalUni(s); hglobals.Add(p); return p; };
            // The two values from LanNetworks.Validate are written at offsets 0 and 4 of an 8-byte
            // buffer, and the condition carries that buffer's address with the address-and-mask
            // type.
            Func<string, FWP_CONDITION_VALUE0> addr = c => {
                uint[] r = LanNetworks.Validate(c); IntPtr p = Marshal.AllocHGlobal(8); hglobals.Add(p); Marshal.WriteInt32(p, 0, (int)r[0]); Marshal.WriteInt32(p, 4, (int)r[1]);
                return new FWP_CONDITION_VALUE0 { type = TypeV4AddrMask, value = (ulong)p.ToInt64() };
            };
            try
            {
                // Deleting the old filters, sublayer and provider inside the same transaction lets
                // Install run again over an earlier install without duplicate-key failures.
                RemoveObjects(plan);
                var provider = Marshal.AllocHGlobal(16); hglobals.Add(provider); Marshal.StructureToPtr(WfpPlan.Provider, provider, false);
                var provObj = new FWPM_PROVIDER0 { providerKey = WfpPlan.Provider, displayData = new FWPM_DISPLAY_DATA0 { name = wide("Priredor"), description = wide("Priredor fail-closed protection") }, flags = PersistentFlag };
                Check(FwpmProviderAdd0(handle, ref provObj, IntPtr.Zero), "provider");
                var sub = new FWPM_SUBLAYER0 { subLayerKey = WfpPlan.SubLayer, displayData = new FWPM_DISPLAY_DATA0 { name = wide("Priredor"), description = wide("Priredor fail-closed protection") }, flags = PersistentFlag, providerKey = provider, weight = 0xffff };
                Check(FwpmSubLayerAdd0(handle, ref sub, IntPtr.Zero), "sublayer");
                foreach (var s in plan)
                {
                    // WFP ANDs conditions on different fields and ORs conditions on the same
                    // field, so each property set on the spec narrows the match.
                    var conds = new System.Collections.Generic.List<FWPM_FILTER_CONDITION0>();
                    // The app ID comes back as an engine-allocated blob; its pointer goes into the
                    // condition and is freed with FwpmFreeMemory0 after commit or abort.
                    if (s.AppPath != null) { IntPtr appId; Check(FwpmGetAppIdFromFileName0(s.AppPath, out appId), "appid"); appIds.Add(appId); conds.Add(new FWPM_FILTER_CONDITION0 { fieldKey = CondAppId, matchType = MatchEqual, conditionValue = new FWP_CONDITION_VALUE0 { type = TypeBlob, value = (ulong)appId.ToInt64() } }); }
                    if (s.LocalAddress != null) { var o = IPAddress.Parse(s.LocalAddress).GetAddressBytes(); uint local = ((uint)o[0] << 24) | ((uint)o[1] << 16) | ((uint)o[2] << 8) | o[3]; conds.Add(new FWPM_FILTER_CONDITION0 { fieldKey = CondLocalAddress, matchType = MatchEqual, conditionValue = new FWP_CONDITION_VALUE0 { type = TypeUint32, value = local } }); }
                    if (s.RemoteAddress != null) { var o = IPAddress.Parse(s.RemoteAddress).GetAddressBytes(); uint remote = ((uint)o[0] << 24) | ((uint)o[1] << 16) | ((uint)o[2] << 8) | o[3]; conds.Add(new FWPM_FILTER_CONDITION0 { fieldKey = CondRemoteAddress, matchType = MatchEqual, conditionValue = new FWP_CONDITION_VALUE0 { type = TypeUint32, value = remote } }); }
                    if (s.LocalPrefix != null) conds.Add(new FWPM_FILTER_CONDITION0 { fieldKey = CondLocalAddress, matchType = MatchEqual, conditionValue = addr(s.LocalPrefix) });
                    if (s.RemotePrefix != null) conds.Add(new FWPM_FILTER_CONDITION0 { fieldKey = CondRemoteAddress, matchType = MatchEqual, conditionValue = addr(s.RemotePrefix) });
                    // Same layout as the addr helper, but the address and mask come from
                    // CorpNetworks.Validate.
                    if (s.RemoteRange != null) { var result = CorpNetworks.Validate(s.RemoteRange); var mask = Marshal.AllocHGlobal(8); hglobals.Add(mask); Marshal.WriteInt32(mask, 0, unchecked((int)result[0])); Marshal.WriteInt32(mask, 4, unchecked((int)result[1])); conds.Add(new FWPM_FILTER_CONDITION0 { fieldKey = CondRemoteAddress, matchType = MatchEqual, conditionValue = new FWP_CONDITION_VALUE0 { type = TypeV4AddrMask, value = (ulong)mask.ToInt64() } }); }
                    if (s.RemotePort > 0) conds.Add(new FWPM_FILTER_CONDITION0 { fieldKey = CondRemotePort, matchType = MatchEqual, conditionValue = new FWP_CONDITION_VALUE0 { type = TypeUint16, value = (ulong)s.RemotePort } });
                    // 17 is the UDP protocol number; this adds a UDP condition and a remote port
                    // condition.
                    if (s.UdpPort > 0) { conds.Add(new FWPM_FILTER_CONDITION0 { fieldKey = CondProtocol, matchType = MatchEqual, conditionValue = new FWP_CONDITION_VALUE0 { type = TypeUint8, value = 17 } }); conds.Add(new FWPM_FILTER_CONDITION0 { fieldKey = CondRemotePort, matchType = MatchEqual, conditionValue = new FWP_CONDITION_VALUE0 { type = TypeUint16, value = (ulong)s.UdpPort } }); }
                    // Loopback uses a flags match that requires every bit in FlagLoopback to be
                    // set in the connection flags.
                    if (s.Loopback) conds.Add(new FWPM_FILTER_CONDITION0 { fieldKey = CondFlags, matchType = MatchFlagsAllSet, conditionValue = new FWP_CONDITION_VALUE0 { type = TypeUint32, value = FlagLoopback } });
                    // UDP from local port 68 to remote port 67 is the DHCP client-to-server
                    // exchange.
                    if (s.Dhcp) { conds.Add(new FWPM_FILTER_CONDITION0 { fieldKey = CondProtocol, matchType = MatchEqual, conditionValue = new FWP_CONDITION_VALUE0 { type = TypeUint8, value = 17 } }); conds.Add(new FWPM_FILTER_CONDITION0 { fieldKey = CondLocalPort, matchType = MatchEqual, conditionValue = new FWP_CONDITION_VALUE0 { type = TypeUint16, value = 68 } }); conds.Add(new FWPM_FILTER_CONDITION0 { fieldKey = CondRemotePort, matchType = MatchEqual, conditionValue = new FWP_CONDITION_VALUE0 { type = TypeUint16, value = 67 } }); }
                    // Pinning keeps the GC from moving the array while the native filter holds its
                    // address.
                    var condArray = conds.ToArray(); var pin = GCHandle.Alloc(condArray, GCHandleType.Pinned); pins.Add(pin);
                    // With no conditions the pointer is zero and the filter matches all traffic at
                    // its layer. The action comes from the spec's Permit flag, and the filter
                    // weight comes from the spec's weight as a uint8.
                    var filter = new FWPM_FILTER0 { filterKey = s.Key, displayData = new FWPM_DISPLAY_DATA0 { name = wide(s.Name), description = wide("Priredor fail-closed protection") }, flags = PersistentFlag, providerKey = provider, layerKey = s.V6 ? LayerConnectV6 : LayerConnectV4, subLayerKey = WfpPlan.SubLayer, weight = new FWP_VALUE0 { type = TypeUint8, value = s.Weight }, numFilterConditions = (uint)condArray.Length, filterCondition = condArray.Length == 0 ? IntPtr.Zero : pin.AddrOfPinnedObject(), action = new FWPM_ACTION0 { type = s.Permit ? ActionPermit : ActionBlock } };
                    // The step name includes the spec name with spaces turned into underscores, so
                    // the exception shows which filter failed.
                    ulong id; Check(FwpmFilterAdd0(handle, ref filter, IntPtr.Zero, out id), "filter_" + s.Name.Replace(' ', '_'));
                }
                Check(FwpmTransactionCommit0(handle), "commit"); ok = true;
            }
            finally { if (!ok) FwpmTransactionAbort0(handle); foreach (var pin in pins) pin.Free(); foreach (var p in hglobals) Marshal.FreeHGlobal(p); for (int i = 0; i < appIds.Count; i++) { IntPtr p = appIds[i]; FwpmFreeMemory0(ref p); } }
        }
        /// <summary>
        /// Runs RemoveObjects in its own transaction and aborts if any delete or the commit throws.
        /// </summary>
        public void Remove(List<WfpFilterSpec> plan) { Check(FwpmTransactionBegin0(handle,0), "begin"); bool ok=false; try { RemoveObjects(plan); Check(FwpmTransactionCommit0(handle), "commit"); ok=true; } finally { if(!ok) FwpmTransactionAbort0(handle); } }
        /// <summary>
        /// Filters are deleted before the sublayer and provider, because filters still referencing
        /// them block their deletion. For each delete, success and two specific codes are accepted,
        /// so objects that are already gone do not fail the removal.
        /// </summary>
        void RemoveObjects(List<WfpFilterSpec> plan)
        {
            foreach (var key in WfpPlan.RemovalKeys(plan)) { Guid g = key; int r = FwpmFilterDeleteByKey0(handle, ref g); if (r != 0 && r != unchecked((int)0x80320003) && r != unchecked((int)0x80320008)) Check(r, "delete_filter"); }
            Guid sub = WfpPlan.SubLayer; int s = FwpmSubLayerDeleteByKey0(handle, ref sub); if (s != 0 && s != unchecked((int)0x80320007) && s != unchecked((int)0x80320008)) Check(s, "delete_sublayer");
            Guid prov = WfpPlan.Provider; int p = FwpmProviderDeleteByKey0(handle, ref prov); if (p != 0 && p != unchecked((int)0x80320005) && p != unchecked((int)0x80320008)) Check(p, "delete_provider");
        }
    }
}
