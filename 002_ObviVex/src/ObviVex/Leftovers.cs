/*
 * Undoes a fail-closed network lockdown and reports what is left of it. ClearFirewall deletes
 * Windows Firewall rules recognised by OwnRule and then restores per-profile defaults from a saved
 * baseline file, while Clear deletes a fixed set of Windows Filtering Platform objects whose keys
 * come from Key in one transaction. Rules and Wfp count whatever is still present, returning -1
 * when the store cannot be opened. StartFirewallServices, FlushDns and Online are independent
 * helpers for bringing the machine back and checking that it can reach the network.
 */
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ObviVex {
	internal static class Leftovers {
		/// <summary>
		/// Holds every digit of a key except the last three; Key appends those, so Key(0x100) ends
		/// in "...c2100".
		/// </summary>
		internal const string KeyPrefix = "6c1f4a52-9d2e-4b1e-9a77-1f3e5a0c2";
		internal static readonly Guid Provider = Key(0xb01);
		internal static readonly Guid SubLayer = Key(0xb02);
		internal static readonly string[] FirewallServices = new string[] { "BFE", "MpsSvc" };
		/// <summary>
		/// Inclusive key range for filters: 0x3ff - 0x100 + 1 = 768 filter keys, all probed by Wfp
		/// and deleted by Clear.
		/// </summary>
		internal const int FirstFilter = 0x100, LastFilter = 0x3ff;
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern IntPtr OpenSCManager(string machine, string database, uint access);
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern IntPtr OpenService(IntPtr manager, string name, uint access);
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern bool ChangeServiceConfig(IntPtr service, uint type, uint start,
			uint error, string binary, string group, IntPtr tag, string dependencies,
			string account, string password, string display);
		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool CloseServiceHandle(IntPtr handle);
		[DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
		static extern int FwpmEngineOpen0(string server, uint authn, IntPtr identity, IntPtr session, out IntPtr engine);
		[DllImport("fwpuclnt.dll")]
		static extern int FwpmEngineClose0(IntPtr engine);
		[DllImport("fwpuclnt.dll")]
		static extern int FwpmTransactionBegin0(IntPtr engine, uint flags);
		[DllImport("fwpuclnt.dll")]
		static extern int FwpmTransactionCommit0(IntPtr engine);
		[DllImport("fwpuclnt.dll")]
		static extern int FwpmTransactionAbort0(IntPtr engine);
		[DllImport("fwpuclnt.dll")]
		static extern int FwpmFilterGetByKey0(IntPtr engine, ref Guid key, out IntPtr filter);
		[DllImport("fwpuclnt.dll")]
		static extern int FwpmFilterDeleteByKey0(IntPtr engine, ref Guid key);
		[DllImport("fwpuclnt.dll")]
		static extern int FwpmSubLayerGetByKey0(IntPtr engine, ref Guid key, out IntPtr sublayer);
		[DllImport("fwpuclnt.dll")]
		static extern int FwpmSubLayerDeleteByKey0(IntPtr engine, ref Guid key);
		[DllImport("fwpuclnt.dll")]
		static extern int FwpmProviderGetByKey0(IntPtr engine, ref Guid key, out IntPtr provider);
		[DllImport("fwpuclnt.dll")]
		static extern int FwpmProviderDeleteByKey0(IntPtr engine, ref Guid key);
		[DllImport("fwpuclnt.dll")]
		static extern void FwpmFreeMemory0(ref IntPtr p);
		[DllImport("dnsapi.dll")]
		static extern bool DnsFlushResolverCache();
		sealed class Baseline {
			public int profile, outbound, inbound;
			public bool enabled;
		}

		/// <summary>
		/// Throws if any owned rule survives removal or if a baseline row is out of range; a
		/// missing baseline file means only the rule removal is done.
		/// </summary>
		internal static void ClearFirewall(string root) {
			dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
			// Names are gathered first so that removal happens outside the enumeration of the
			// rules collection.
			var names = new List<string>();
			foreach (dynamic rule in policy.Rules)
				if (OwnRule((string)rule.Grouping, (string)rule.Name)) names.Add((string)rule.Name);
			foreach (var name in names) policy.Rules.Remove(name);
			// A second pass confirms the removal actually took effect before the profile defaults
			// are touched.
			foreach (dynamic rule in policy.Rules)
				if (OwnRule((string)rule.Grouping, (string)rule.Name))
					throw new InvalidOperationException("firewall_cleanup_incomplete");
			var log = Path.Combine(root, "Runtime", "firewall-baseline.json");
			if (!File.Exists(log)) return;
			// A file containing JSON null yields null, which the loop below treats as an empty
			// list.
			var values = new JavaScriptSerializer().Deserialize<Baseline[]>(File.ReadAllText(log));
			foreach (var row in values ?? new Baseline[0]) {
				// Rows are validated one at a time, so rows before an invalid one have already
				// been applied when the exception is thrown.
				if ((row.profile != 1 && row.profile != 2 && row.profile != 4) ||
					(row.outbound != 0 && row.outbound != 1) ||
					(row.inbound != 0 && row.inbound != 1))
					throw new InvalidDataException("invalid_baseline");
				object p = policy;
				SetProfile(p, "FirewallEnabled", row.profile, row.enabled);
				SetProfile(p, "DefaultOutboundAction", row.profile, row.outbound);
				SetProfile(p, "DefaultInboundAction", row.profile, row.inbound);
			}
		}

		/// <summary>
		/// Any property name other than the first two falls through to DefaultInboundAction, and
		/// value must box the matching type or the cast throws.
		/// </summary>
		static void SetProfile(object policy, string property, int profile, object value) {
			dynamic p = policy;
			switch (property) {
				case "FirewallEnabled":
					p.FirewallEnabled[profile] = (bool)value;
					break;
				case "DefaultOutboundAction":
					p.DefaultOutboundAction[profile] = (int)value;
					break;
				default:
					p.DefaultInboundAction[profile] = (int)value;
					break;
			}
		}

		/// <summary>
		/// A rule is owned only when its group equals one of the two prefixes exactly and its name
		/// starts with that same prefix plus a dot; a null name never matches.
		/// </summary>
		internal static bool OwnRule(string group, string name) {
			foreach (var prefix in new[] { "Priredor.FailClosed.v1", "Priredor.FailClosed.v2" })
				if (group == prefix && name != null && name.StartsWith(prefix + ".", StringComparison.Ordinal))
					return true;
			return false;
		}

		/// <summary>
		/// Failures are logged per service and never thrown, so one service failing does not stop
		/// the other from being tried.
		/// </summary>
		internal static void StartFirewallServices(Action<string> log) {
			foreach (var name in FirewallServices) {
				try {
					using (var service = new ServiceController(name)) {
						service.Refresh();
						// Status comes from the Refresh above and is not re-read after Enable; a
						// service that is already running is skipped without a log line.
						if (service.Status == ServiceControllerStatus.Running) continue;
						if (Disabled(name)) { Enable(name); log(name + " was disabled; set to automatic"); }
						if (service.Status == ServiceControllerStatus.Stopped) service.Start();
						// Waits at most 20 seconds; a timeout surfaces as an exception and is
						// logged as "not started".
						service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
						log(name + " started");
					}
				} catch (Exception e) { log(name + " not started: " + e.GetType().Name + " " + e.Message); }
			}
		}

		static bool Disabled(string name) {
			// A missing service key or a missing Start value (read as -1) counts as not disabled.
			using (var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + name))
				return key != null && Convert.ToInt32(key.GetValue("Start", -1)) == 0x4;
		}

		/// <summary>
		/// Sets only the start type to automatic; every other setting is passed as keep or null so
		/// it stays as it is, and both handles are closed even when a call fails.
		/// </summary>
		static void Enable(string name) {
			const uint query = 0x1, change = 0x2, auto = 0x2, keep = 0xFFFFFFFF;
			IntPtr manager = OpenSCManager(null, null, query), service = IntPtr.Zero;
			try {
				if (manager == IntPtr.Zero) throw new Win32Exception();
				service = OpenService(manager, name, change);
				if (service == IntPtr.Zero) throw new Win32Exception();
				if (!ChangeServiceConfig(service, keep, auto, keep, null, null,
					IntPtr.Zero, null, null, null, null)) throw new Win32Exception();
			} finally {
				if (service != IntPtr.Zero) CloseServiceHandle(service);
				if (manager != IntPtr.Zero) CloseServiceHandle(manager);
			}
		}

		/// <summary>
		/// n is formatted as three lowercase hex digits, so only values 0 to 0xfff give a valid
		/// key; Provider and SubLayer use 0xb01 and 0xb02, outside the filter range.
		/// </summary>
		internal static Guid Key(int n) {
			return new Guid(KeyPrefix + n.ToString("x3"));
		}
		internal static IEnumerable<Guid> FilterKeys() {
			for (var i = FirstFilter; i <= LastFilter; i++) yield return Key(i);
		}
		// Filter, sublayer or object not found: already absent.
		const int AlreadyAbsentA = unchecked((int)0x80320003), AlreadyAbsentB = unchecked((int)0x80320007),
			AlreadyAbsentC = unchecked((int)0x80320008);

		/// <summary>
		/// Returns -1 when the engine cannot be opened, otherwise a count from 0 up to 770 (768
		/// filters plus the sublayer and the provider).
		/// </summary>
		internal static int Wfp() {
			IntPtr engine;
			if (FwpmEngineOpen0(null, 10, IntPtr.Zero, IntPtr.Zero, out engine) != 0)
				return -1;
			try {
				int n = 0;
				IntPtr found;
				foreach (var key in FilterKeys()) {
					var k = key;
					if (FwpmFilterGetByKey0(engine, ref k, out found) == 0) {
						FwpmFreeMemory0(ref found);
						n++;
					}
				}
				var sl = SubLayer;
				if (FwpmSubLayerGetByKey0(engine, ref sl, out found) == 0) {
					FwpmFreeMemory0(ref found);
					n++;
				}
				var pr = Provider;
				if (FwpmProviderGetByKey0(engine, ref pr, out found) == 0) {
					FwpmFreeMemory0(ref found);
					n++;
				}
				return n;
			} finally {
				FwpmEngineClose0(engine);
			}
		}

		/// <summary>
		/// Filters are deleted before the sublayer and the provider, and each "not found" result is
		/// tolerated so that a partly cleaned state can be cleared again.
		/// </summary>
		internal static void Clear() {
			IntPtr engine;
			int hr = FwpmEngineOpen0(null, 10, IntPtr.Zero, IntPtr.Zero, out engine);
			if (hr != 0) throw new Win32Exception(hr);
			try {
				hr = FwpmTransactionBegin0(engine, 0);
				if (hr != 0) throw new Win32Exception(hr);
				// done becomes true only after a successful commit; any earlier throw makes the
				// finally abort the transaction, so nothing is half deleted.
				bool done = false;
				try {
					foreach (var key in FilterKeys()) {
						var k = key;
						hr = FwpmFilterDeleteByKey0(engine, ref k);
						if (hr != 0 && hr != AlreadyAbsentA &&
							hr != AlreadyAbsentC) throw new Win32Exception(hr);
					}
					var sl = SubLayer;
					hr = FwpmSubLayerDeleteByKey0(engine, ref sl);
					if (hr != 0 && hr != AlreadyAbsentB &&
						hr != AlreadyAbsentC) throw new Win32Exception(hr);
					var pr = Provider;
					hr = FwpmProviderDeleteByKey0(engine, ref pr);
					if (hr != 0 && hr != AlreadyAbsentD &&
						hr != AlreadyAbsentC) throw new Win32Exception(hr);
					hr = FwpmTransactionCommit0(engine);
					if (hr != 0) throw new Win32Exception(hr);
					done = true;
				} finally {
					if (!done) FwpmTransactionAbort0(engine);
				}
			} finally {
				FwpmEngineClose0(engine);
			}
		}
		// Provider not found.
		const int AlreadyAbsentD = unchecked((int)0x80320005);

		/// <summary>
		/// Any failure, including the COM object not being created, is reported as -1 instead of a
		/// count.
		/// </summary>
		internal static int Rules() {
			try {
				var policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
				int n = 0;
				dynamic rules = policy;
				foreach (dynamic rule in rules.Rules)
					if (OwnRule((string)rule.Grouping, (string)rule.Name)) n++;
				return n;
			} catch { return -1; }
		}

		internal static void FlushDns() {
			try { DnsFlushResolverCache(); } catch { }
		}

		internal static bool Online() {
			return Online(Reach, 3);
		}

		/// <summary>
		/// A round tries the first host and then each Direct host, stopping at the first success;
		/// rounds after the first wait 2 seconds, so three failing rounds wait 4 seconds in total.
		/// </summary>
		internal static bool Online(Func<string, int, bool> reach, int rounds) {
			for (var round = 0; round < rounds; round++) {
				if (round > 0) System.Threading.Thread.Sleep(2000);
				if (reach("probe.example", 3000)) return true;
				foreach (var host in Priredor.StepReport.Direct)
					if (reach(host, 1500)) return true;
			}
			return false;
		}

		/// <summary>
		/// Treats a TCP connection to port 443 within ms milliseconds as reachable; a timeout or
		/// any exception gives false.
		/// </summary>
		static bool Reach(string host, int ms) {
			try {
				using (var tcp = new TcpClient()) {
					var task = tcp.BeginConnect(host, 443, null, null);
					if (!task.AsyncWaitHandle.WaitOne(ms)) return false;
					tcp.EndConnect(task);
					return tcp.Connected;
				}
			} catch { return false; }
		}
	}
}
