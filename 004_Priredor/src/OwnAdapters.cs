/*
 * Chooses names for the program's network adapters and removes stale ones. Pick prefers the fixed
 * names and otherwise makes a random "priredor-" name of eight hex digits. Leftover recognizes
 * only that random form. Clean finds registry-listed adapters with such a connection name that no
 * live interface reports, removes each device through SetupAPI, then deletes matching network-list
 * profiles and the signatures that point at those profiles. CleanLater runs Clean on a background
 * thread after a delay. A lock taken with TryEnter makes an overlapping Clean return "busy"
 * instead of waiting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Priredor {
public static class OwnAdapters {
    /// <summary>
    /// Order matters: Pick tries these front to back.
    /// </summary>
    public static readonly string[] Names = { "priredor", "priredor-1", "priredor-2" };
    const string NetClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
    const string Network = @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}";
    const string Profiles = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Profiles";
    const string Signatures = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Signatures";
    /// <summary>
    /// Install function code passed to SetupDiCallClassInstaller to remove the opened device.
    /// </summary>
    const uint DifRemove = 0x5;
    /// <summary>
    /// Matches exactly the random names Pick produces, ignoring case, and nothing longer or
    /// shorter.
    /// </summary>
    static readonly Regex Old = new Regex("^priredor-[0-9a-f]{8}$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly object cleaning = new object();

    [DllImport("setupapi.dll", SetLastError = true)]
    static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr classGuid, IntPtr parent);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SetupDiOpenDeviceInfoW(IntPtr set, string instanceId, IntPtr parent, uint flags,
        ref DevInfo data);
    [DllImport("setupapi.dll", SetLastError = true)]
    static extern bool SetupDiCallClassInstaller(uint function, IntPtr set, ref DevInfo data);
    [DllImport("setupapi.dll")]
    static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [DllImport("cfgmgr32.dll")]
    static extern int CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);
    [StructLayout(LayoutKind.Sequential)]
    struct DevInfo { public uint Size; public Guid ClassGuid; public uint DevInst; public IntPtr Reserved; }

    /// <summary>
    /// Null is treated as an empty string, so it never matches.
    /// </summary>
    public static bool Leftover(string name) { return Old.IsMatch(name ?? ""); }

    /// <summary>
    /// Prefers a fixed name that is free and differs from the last one used, then any free fixed
    /// name, then a random "priredor-" name with eight hex digits.
    /// </summary>
    public static string Pick(ICollection<string> present, string last = null) {
        // Example: present {priredor}, last "priredor-1" gives "priredor-2"; present {priredor,
        // priredor-2} with the same last skips this loop and the next one returns "priredor-1".
        foreach (var n in Names)
            if (!present.Contains(n) && !string.Equals(n, last, StringComparison.OrdinalIgnoreCase)) return n;
        foreach (var n in Names) if (!present.Contains(n)) return n;
        // The "N" format is 32 hex digits with no dashes, so the first eight always match Old, and
        // Clean can later remove this name.
        return "priredor-" + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    public static string Pick(string last = null) {
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // If enumeration throws, nothing counts as present, and the first fixed name that differs
        // from last is returned.
        try { foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) present.Add(nic.Name); }
        catch { }
        return Pick(present, last);
    }

    public static string Clean() {
        // TryEnter without a timeout returns at once, so a second caller reports "busy" rather
        // than blocking.
        if (!Monitor.TryEnter(cleaning)) return "busy";
        try {
            int removed = 0, kept = 0, profiles = 0;
            var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names reported right now are protected: neither an adapter nor a profile with one of
            // these names is removed. Failure here ends in the outer catch as "failed_" plus the
            // exception type.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) active.Add(nic.Name);
            var adapters = new List<string>();
            using (var devices = Registry.LocalMachine.OpenSubKey(NetClass)) {
                if (devices != null) foreach (var key in devices.GetSubKeyNames()) {
                    try {
                        using (var dev = devices.OpenSubKey(key)) {
                            var nic = dev == null ? null : dev.GetValue("NetCfgInstanceId") as string;
                            var devId = dev == null ? null : dev.GetValue("DeviceInstanceID") as string;
                            string conn = null;
                            // Entries that lack either ID are skipped; the using block still
                            // disposes the key on continue.
                            if (string.IsNullOrEmpty(nic) || string.IsNullOrEmpty(devId)) continue;
                            // The connection name is stored under the network key, indexed by the
                            // adapter's NetCfgInstanceId.
                            using (var connKey = Registry.LocalMachine.OpenSubKey(Network + "\\" + nic + "\\Connection"))
                                conn = connKey == null ? null : connKey.GetValue("Name") as string;
                            // Only names of the form "priredor-" plus eight hex digits qualify, so
                            // the fixed names in Names are never removed here.
                            if (Leftover(conn) && !active.Contains(conn)) adapters.Add(devId);
                        }
                    } catch { }
                }
            }
            // Each adapter counts once, as removed or kept, according to what Remove returns.
            foreach (var id in adapters) if (Remove(id)) removed++; else kept++;
            try {
                using (var rootKey = Registry.LocalMachine.OpenSubKey(Profiles, true)) {
                    if (rootKey != null) {
                        var removedProfiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var key in rootKey.GetSubKeyNames()) {
                            try {
                                string name;
                                using (var p = rootKey.OpenSubKey(key))
                                    name = p == null ? null : p.GetValue("ProfileName") as string;
                                // Profiles follow the same rule as adapters: random-form names
                                // only, and only when no live interface uses the name.
                                if (!Leftover(name) || active.Contains(name)) continue;
                                rootKey.DeleteSubKeyTree(key, false);
                                // The deleted profile's key name is stored so that signatures
                                // whose ProfileGuid equals it can be removed below.
                                removedProfiles.Add(key);
                                profiles++;
                            } catch { }
                        }
                        // Both signature groups are scanned; a missing group is skipped and a
                        // failing one does not stop the other.
                        foreach (var root in new[] { "Managed", "Unmanaged" }) {
                            try {
                                using (var sig = Registry.LocalMachine.OpenSubKey(Signatures + "\\" + root, true)) {
                                    if (sig == null) continue;
                                    foreach (var key in sig.GetSubKeyNames()) {
                                        try {
                                            string guid;
                                            using (var s = sig.OpenSubKey(key))
                                                guid = s == null ? null : s.GetValue("ProfileGuid") as string;
                                            if (guid != null && removedProfiles.Contains(guid))
                                                sig.DeleteSubKeyTree(key, false);
                                        } catch { }
                                    }
                                }
                            } catch { }
                        }
                    }
                }
            } catch { }
            // Example result: "removed=1 profiles=2 kept=0", formatted with invariant digits.
            return "removed=" + removed.ToString(CultureInfo.InvariantCulture)
                + " profiles=" + profiles.ToString(CultureInfo.InvariantCulture)
                + " kept=" + kept.ToString(CultureInfo.InvariantCulture);
        } catch (Exception ex) { return "failed_" + ex.GetType().Name; }
        finally { Monitor.Exit(cleaning); }
    }

    /// <summary>
    /// Returns false without removing when the list cannot be created, the instance ID cannot be
    /// opened, or the devnode status query succeeds. A node that answers its status query is left
    /// in place and counted as kept. Only one whose query fails reaches the class installer.
    /// </summary>
    static bool Remove(string instanceId) {
        IntPtr set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        // Besides null, -1 is the invalid handle value this call can return.
        if (set == IntPtr.Zero || set == new IntPtr(-1)) return false;
        try {
            DevInfo info = new DevInfo { Size = (uint)Marshal.SizeOf(typeof(DevInfo)) };
            if (!SetupDiOpenDeviceInfoW(set, instanceId, IntPtr.Zero, 0, ref info)) return false;
            uint status, problem;
            if (CM_Get_DevNode_Status(out status, out problem, info.DevInst, 0) == 0) return false;
            return SetupDiCallClassInstaller(DifRemove, set, ref info);
        } finally { SetupDiDestroyDeviceInfoList(set); }
    }

    /// <summary>
    /// Failures are swallowed, and the background thread does not keep the process alive. Only
    /// results other than the all-zero summary or "busy" are written to the service log.
    /// </summary>
    public static void CleanLater(int delayMilliseconds) {
        new Thread(() => {
            try { Thread.Sleep(delayMilliseconds); string status = Clean(); if (status != "removed=0 profiles=0 kept=0" && status != "busy") ServiceLog.Append("own_adapters " + status); }
            catch { }
        }) { IsBackground = true, Name = "priredor-adapter-clean" }.Start();
    }
}
}
