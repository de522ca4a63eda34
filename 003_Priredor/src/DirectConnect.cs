/*
 * Keeps the per-program direct (bypass) list in RoutingPrefs and turns it into the data sent with
 * the connector's CONNECT request. Add and Remove edit the preference lists. Build filters the
 * wanted programs through the policy, the routed apps, the PAC deny list and a usability callback,
 * and produces a Plan. After connecting, Status reads what the connector reports, and Recheck
 * decides whether the body that was sent needs a refresh or a reconnect. Retry strips app entries
 * when the connector rejects them. CatalogOf and NameOf name paths for notes and for Diag's
 * summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Priredor {
	public static class DirectConnect {
		// 放行一个程序：加进名单、取消暂停，新加的同时打开公司内网放行。返回是否新加
		public static bool Add(RoutingPrefs prefs, string path) {
			if (prefs == null || string.IsNullOrEmpty(path)) return false;
			var had = prefs.DirectApps.Contains(path, StringComparer.OrdinalIgnoreCase);
			if (!had) prefs.DirectApps.Add(path);
			prefs.DirectOff.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
			if (!had) prefs.DirectCorp = true;
			return !had;
		}

		/// <summary>
		/// Unlike Add, prefs must be non-null. The time stamp goes into DirectHinted under the
		/// lowercased path, which is the key DirectHints.Pick looks up for its cool-down; catalog
		/// programs are also stamped in DirectDismissed by Id.
		/// </summary>
		public static void Remove(RoutingPrefs prefs, IEnumerable<string> paths, long now) {
			var gone = (paths ?? new string[0]).Where(p => !string.IsNullOrEmpty(p)).ToList();
			prefs.DirectApps.RemoveAll(p => gone.Contains(p, StringComparer.OrdinalIgnoreCase));
			prefs.DirectOff.RemoveAll(p => gone.Contains(p, StringComparer.OrdinalIgnoreCase));
			foreach (var path in gone) {
				var a = CatalogOf(path);
				if (a != null) prefs.DirectDismissed[a.Id] = now;
				prefs.DirectHinted[path.ToLowerInvariant()] = now;
			}
		}

		// 名单里一行后面的说明；null 表示不用说明
		public static string RowNote(DirectPolicy policy, IEnumerable<string> paths) {
			if (policy == null) return null;
			// RowStopped is shown when the policy is off or when any of the paths is denied by it.
			if (policy.Enabled && !(paths ?? new string[0]).Any(policy.Denies)) return null;
			return DirectCopy.RowStopped;
		}

		// 一次连接要发什么给连接器。返回的 Body 直接拼进 CONNECT 的正文
		public sealed class Plan {
			public Dictionary<string, object> Body;
			public string[] Apps = new string[0];
			public bool Corp;
			public int PacBlocked;
			public List<string> Notes = new List<string>();
		}

		// 一次连接看到的事实
		public sealed class Seen {
			public List<KeyValuePair<string, bool>> Corp = new List<KeyValuePair<string, bool>>();
			public int PacBlocked;
			public bool Held;
			public List<string> Denied = new List<string>();
		}

		// 连接器启动后回报的放行事实
		public static Seen Status(Dictionary<string, object> local) {
			var s = new Seen();
			object v;
			var direct = local != null && local.TryGetValue("direct", out v) ? v as Dictionary<string, object> : null;
			if (direct == null) return s;
			if (direct.TryGetValue("corp", out v) && v is IEnumerable) {
				foreach (var c in ((IEnumerable)v).OfType<Dictionary<string, object>>()) {
					object nm, full;
					var name = c.TryGetValue("name", out nm) ? nm as string : null;
					if (string.IsNullOrEmpty(name)) continue;
					s.Corp.Add(new KeyValuePair<string, bool>(name,
						c.TryGetValue("full", out full) && full is bool && (bool)full));
				}
			}
			if (direct.TryGetValue("pac_blocked", out v) && v is int) s.PacBlocked = (int)v;
			s.Held = direct.TryGetValue("corp_held", out v) && v is bool && (bool)v;
			if (direct.TryGetValue("denied", out v) && v is IEnumerable && !(v is string)) {
				s.Denied = ((IEnumerable)v).OfType<string>().ToList();
			}
			return s;
		}
		// 从字典里取出一组字符串
		private static List<string> Strings(Dictionary<string, object> d, string key) {
			object v;
			// Excludes a plain string, which is itself IEnumerable; never returns null.
			return d != null && d.TryGetValue(key, out v) && v is IEnumerable && !(v is string)
				? ((IEnumerable)v).OfType<string>().ToList() : new List<string>();
		}

		// 连接成功后看真实情况，判断是不用动、只刷新放行数据，还是要重连一次。
		public enum RecheckStep { None, Refresh, Reconnect }

		/// <summary>
		/// sent is the body that was sent (Plan.Body). Reconnect cases are tested first. If sent is
		/// null, either held is true and Reconnect returns, or wantCorp and sentCorp are both false
		/// and None returns, so the copy below never sees null. Example: sent {apps:[a]} with corp
		/// true and held false gives wantCorp true against sentCorp false, so Refresh returns with
		/// the copy's "corp" set to true.
		/// </summary>
		public static RecheckStep Recheck(
			Dictionary<string, object> sent, ProxyVerdict pac, bool corp, bool held,
			out Dictionary<string, object> refresh) {
			refresh = null;
			pac = pac ?? new ProxyVerdict { Unknown = true };
			var apps = Strings(sent, "apps");
			var blocks = Strings(sent, "pac_block");
			bool sentCorp = sent != null && sent.TryGetValue("corp", out var cv)
				&& cv is bool && (bool)cv;
			// PAC 里要拦的地址这次没发过去
			if (pac.Block.Take(4).Any(b => !blocks.Contains(b))) return RecheckStep.Reconnect;
			// 放行的程序里有会替别的程序上网的
			if (apps.Any(a => pac.Deny.Contains(a, StringComparer.OrdinalIgnoreCase))) return RecheckStep.Reconnect;
			// 连接器那边还留着公司内网放行，这边却没有发过放行数据
			if (held && sent == null) return RecheckStep.Reconnect;
			var wantCorp = corp && apps.Count > 0;
			// When the connector reports held, Refresh is returned even if the corp flag already
			// matches.
			if (wantCorp == sentCorp && !held) return RecheckStep.None;
			refresh = new Dictionary<string, object>(sent);
			if (wantCorp) refresh["corp"] = true; else refresh.Remove("corp");
			return RecheckStep.Refresh;
		}

		// 按进程路径在目录里找是哪一个已知程序，找不到返回 null。
		public static DirectApp CatalogOf(string path) {
			string file;
			try { file = System.IO.Path.GetFileName(path ?? ""); } catch { return null; }
			foreach (var a in DirectApps.Catalog) {
				// 文件名和它的服务或界面程序同名
				if ((a.Services.Concat(a.UI)).Any(x => string.Equals(x, file, StringComparison.OrdinalIgnoreCase)))
					return a;
				// 路径里含有它的某个目录
				if (a.Dirs.Any(d => (path ?? "").IndexOf("\\" + d + "\\", StringComparison.OrdinalIgnoreCase) >= 0))
					return a;
			}
			return null;
		}

		/// <summary>
		/// Prefers the catalog display name, then the file name without extension, then a generic
		/// fallback phrase.
		/// </summary>
		public static string NameOf(string path) {
			var hit = CatalogOf(path);
			if (hit != null) return hit.Name;
			try { return System.IO.Path.GetFileNameWithoutExtension(path ?? ""); }
			catch { return "这个程序"; }
		}

		// 本次真正要发给连接器的数据。
		// usable：这台机器上这个程序现在能不能放行；不能的不带，改成横条说明。
		public static Plan Build(RoutingPrefs prefs, DirectPolicy policy, ProxyVerdict pac,
			IEnumerable<string> routed, Func<string, bool> usable) {
			// Each wanted path is handled in order. A routed path is skipped without a note, a
			// PAC-denied one gets a relay note, one the policy denies or usable rejects (or throws
			// on) gets a stopped note, and the rest are kept. When the policy is off the loop has
			// nothing to do and only the PolicyOff note is added.
			policy = policy ?? new DirectPolicy();
			pac = pac ?? new ProxyVerdict();
			var plan = new Plan();
			var apps = new List<string>();
			var desired = prefs.DirectOn();
			if (desired.Count > 0 && !policy.Enabled) plan.Notes.Add(DirectCopy.PolicyOff);
			var blocked = new HashSet<string>(routed ?? new string[0], StringComparer.OrdinalIgnoreCase);
			foreach (var p in policy.Enabled ? desired : new List<string>()) {
				if (blocked.Contains(p)) continue;
				if (pac.Deny.Contains(p, StringComparer.OrdinalIgnoreCase)) { plan.Notes.Add(DirectCopy.Relay(NameOf(p))); continue; }
				var ok = false;
				try { ok = !policy.Denies(p) && usable(p); } catch {}
				if (!ok) { plan.Notes.Add(DirectCopy.Stopped(NameOf(p))); continue; }
				// Paths past the 16th are dropped without a note.
				if (apps.Count < 16) apps.Add(p);   // 连接器固定只收 16 条，不能多发
			}
			plan.Apps = apps.ToArray();
			// Corp needs a known PAC verdict; when the verdict is unknown the next line adds a
			// note instead.
			plan.Corp = policy.Enabled && prefs.DirectCorp && apps.Count > 0 && !pac.Unknown;
			if (policy.Enabled && prefs.DirectCorp && apps.Count > 0 && pac.Unknown) plan.Notes.Add(DirectCopy.PacUnknown);
			var all = pac.Block.Take(4).ToArray();
			plan.PacBlocked = all.Length;
			var pacDeny = pac.Deny.Take(16).ToArray();
			// 办公局域网只在关掉时才发
			bool office = !policy.OfficeLan;
			// Body stays null when there is nothing to send. Example: policy on, 2 apps,
			// DirectCorp on, a known PAC with 1 block and 3 deny entries, OfficeLan on: the body
			// is {apps, corp, pac_block, pac_deny}, with no office_lan key.
			if (apps.Count == 0 && !plan.Corp && all.Length == 0 && !office) return plan;
			var body = new Dictionary<string, object>();
			if (apps.Count > 0) body["apps"] = plan.Apps;
			if (plan.Corp) body["corp"] = true;
			if (all.Length > 0) body["pac_block"] = all;
			if (office) body["office_lan"] = false;
			// 只有名单里真有程序时才带
			if (pacDeny.Length > 0 && apps.Count > 0) body["pac_deny"] = pacDeny;
			plan.Body = body;
			return plan;
		}

		// 连接器拒收放行数据时，按拒绝码决定怎么改后再连一次。
		// 只认精确的拒绝码，别的错误不碰放行数据。
		public static bool Retry(string error, ref Dictionary<string, object> direct,
			out string note, Func<string, bool> usable) {
			// true means reconnect with the changed direct, which may now be null; false leaves it
			// untouched. The two whole-body codes drop everything. For the app code, every app
			// goes, and so do corp and pac_deny.
			note = null;
			if (direct == null) return false;
			switch (error) {
				case "rejected_malformed_request":
					direct = null; note = DirectCopy.Reinstall; return true;
				case "rejected_invalid_direct":
					direct = null; note = DirectCopy.NotNow; return true;
				case "rejected_invalid_direct_app":
					break;
				default:
					return false;
			}
			var apps = direct.TryGetValue("apps", out var av) && av is IEnumerable<string>
				? ((IEnumerable<string>)av).ToList() : new List<string>();
			// A usable that throws, or a null usable, counts as unusable. Distinct keeps two paths
			// of the same catalog program down to one note.
			var gone = apps.Where(a => { try { return usable == null || !usable(a); } catch { return true; } })
				.Select(a => NameOf(a)).Distinct().ToList();
			note = gone.Count > 0 ? string.Join("", gone.Select(n => DirectCopy.Stopped(n)))  // 自带句号
				: DirectCopy.NotNow;
			// 程序都不带了，只留下和程序无关的放行项
			var rest = new Dictionary<string, object>();
			if (direct.TryGetValue("pac_block", out var pb)) rest["pac_block"] = pb;
			if (direct.TryGetValue("office_lan", out var ol)) rest["office_lan"] = ol;
			direct = rest.Count > 0 ? rest : null;
			return true;
		}

		// 国家或地区代码（小写），ChatGPT 和 Claude 都不服务那里的 IP
		static readonly string[] Unserved = { "cn", "hk", "mo", "ru", "by", "ir", "kp", "sy", "cu" };

		// 环境检查：像这台电脑上的应用一样（走系统代理）打开一个 trace 页，看对方眼里的出口：
		// ip、loc（小写）、ipv6（出口是 IPv6 时）、chatgpt_access。没打开返回 null。
		public static Dictionary<string, string> Probe(string url) {
			var t = EnvCheck.Trace(Traced(url), true);
			if (t == null) return null;
			string loc;
			// The out variable is reused: a missing loc becomes "", which is not in Unserved, so
			// it is reported as served.
			loc = (t.TryGetValue("loc", out loc) ? loc : "").ToLowerInvariant();
			return new Dictionary<string, string> {
				{ "ip", t["ip"] }, { "loc", loc }, { "ipv6", t["ip"].Contains(":") ? t["ip"] : "" },
				{ "chatgpt_access", Unserved.Contains(loc) ? "false" : "true" } };
		}

		// PRIREDOR_TRACE_BASE 设了时，探测改问 <它>/<主机><路径>，例如本机的替身。
		internal static string Traced(string url) {
			var over = Environment.GetEnvironmentVariable("PRIREDOR_TRACE_BASE");
			if (string.IsNullOrEmpty(over)) return url;
			var u = new Uri(url); return over.TrimEnd('/') + "/" + u.Host + u.AbsolutePath;
		}

		public static string Diag(RoutingPrefs prefs, DirectPolicy policy, int pacBlocked) {
			var on = prefs.DirectOn();
			var names = new List<string>();
			int customN = 0;
			// Catalog programs are grouped by display name; paths outside the catalog fall into
			// the null-key group and are only counted.
			foreach (var g in on.GroupBy(p => { var a = CatalogOf(p); return a == null ? null : a.Name; })) {
				if (g.Key == null) customN = g.Count();
				else names.Add(g.Key + "（" + g.Count() + " 个程序）");
			}
			// 自定义程序的路径不进诊断
			if (customN > 0) names.Add("自定义程序 ×" + customN);
			// Like Build, corp shows as on only when DirectCorp is set and at least one program is
			// on the list.
			var f = "直连放行：" + (names.Count == 0 ? "无" : string.Join("、", names))
				+ " · 公司内网：" + (prefs.DirectCorp && on.Count > 0 ? "开" : "关")
				+ " · 自动代理拦截：" + pacBlocked + " 处";
			if (policy != null && !policy.Enabled) f += " · 已暂停";
			return f;
		}
	}
}
