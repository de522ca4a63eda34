/*
 * Holds what a scan records about other proxy software, grouped per product in ProxyFound. The
 * small record classes each carry one kind of trace: a process, a service, a network adapter, an
 * uninstall entry and one with lowercase fields. ProxyFound gathers them in lists and reduces them
 * to two flags: Any for whether anything was found, and Running for whether it is active now.
 */
using System.Collections.Generic;
using System.Linq;

namespace Priredor
{
	// 发现其他代理软件时记下的东西。
	public sealed class ProxyProc { public int Pid; public string Name, Path; }
	public sealed class ProxySvc { public string Name, Program; public int Start; public bool Running; }
	public sealed class ProxyNic { public string Name, Description; public bool Up, DefaultRoute; }
	public sealed class ProxyInet { public int enable; public string server, pac; }
	public sealed class ProxyUninstallEntry { public string Key, DisplayName, Publisher; }

	public sealed class ProxyFound
	{
		public ProxyProduct Product;
		public string Sid;
		public bool Proxy;
		public List<string> Folders = new List<string>();
		public List<string> Learned = new List<string>();
		public List<string> Uninstallers = new List<string>();
		public List<string> Hits = new List<string>();
		public List<ProxyProc> Fronts = new List<ProxyProc>();
		public List<ProxyProc> Cores = new List<ProxyProc>();
		public List<ProxySvc> Services = new List<ProxySvc>();
		public List<KeyValuePair<string, string>> Runs = new List<KeyValuePair<string, string>>();
		public List<string> Tasks = new List<string>();
		public List<ProxyNic> Nics = new List<ProxyNic>();
		public List<ProxyUninstallEntry> Keys = new List<ProxyUninstallEntry>();

		/// <summary>
		/// Uninstallers and Hits never count here, and adapters count only while Up, so an empty
		/// product with just a down adapter gives false.
		/// </summary>
		public bool Any { get { return Folders.Count + Learned.Count + Fronts.Count + Cores.Count
			+ Services.Count + Runs.Count + Tasks.Count + Keys.Count > 0 || Nics.Any(n => n.Up); } }
		/// <summary>
		/// True if any front or core process was recorded or any recorded service is marked
		/// running.
		/// </summary>
		public bool Running { get { return Fronts.Count + Cores.Count > 0 || Services.Any(s => s.Running); } }
	}

}
