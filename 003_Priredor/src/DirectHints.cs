/*
 * Picks at most one blocked program to suggest for direct access. Candidates must have at least
 * Count blocks over at least Minutes minutes and are tried from most blocked down. A candidate is
 * skipped if its drive-letter path is already on a list, is still in its cool-down, or fails the
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Priredor {
	public sealed class BlockedApp {
		public string App;
		public string Path;
		public int Count;
		public int Minutes;
	}

	// 一次性横条的取舍：阈值和冷却期
	public static class DirectHints {
		public const int Count = 20;
		public const int Minutes = 3;
		public const int Window = 10;
		/// <summary>
		/// The value is in seconds, so now and the DirectHinted stamps are treated as seconds too.
		/// </summary>
		public const long Again = 604800;   // 7 天

		// 按被挡次数从多到少，挑第一个够格、还没放行、不在冷却期、也查得过的程序
		public static BlockedApp Pick(IEnumerable<BlockedApp> items, RoutingPrefs prefs, long now,
			Func<string, string> toDos, Func<string, string> check) {
			if (items == null) return null;
			prefs = prefs ?? new RoutingPrefs();
			var known = new HashSet<string>(
				(prefs.DirectApps ?? new List<string>()).Concat(prefs.Apps ?? new List<string>()),
				StringComparer.OrdinalIgnoreCase);
			var hinted = prefs.DirectHinted ?? new Dictionary<string, long>();
			// Example: A (25 blocks, 5 min), B (40, 2) and C (30, 4): B is dropped for too few
			// minutes, so C is tried before A.
			foreach (var it in items.Where(i => i != null && i.Count >= Count && !(i.Minutes < Minutes))
				.OrderByDescending(i => i.Count)) {
				string dos = null;
				try { dos = toDos(it.Path); } catch {}
				if (string.IsNullOrEmpty(dos) || known.Contains(dos)) continue;
				long t;
				// Suppressed only while now lies in [t, t+Again); a stamp in the future does not
				// suppress.
				if (hinted.TryGetValue(dos.ToLowerInvariant(), out t) && now - t < Again && now >= t) continue;
				string why = null;
				try { why = check(dos); } catch {}
				// A thrown check leaves why as null, which is skipped like any result other than
				// "ok" or "unsigned".
				if (why != "ok" && why != "unsigned") continue;
				// Path holds the converted drive-letter path, not the one from the input item.
				return new BlockedApp { App = it.App, Path = dos, Count = it.Count, Minutes = it.Minutes };
			}
			return null;
		}
	}

	public sealed class DirectBarLook {
		public DirectBarKind Kind;
		public string Text;
		public string Key;
		public string Name;
		public string[] Paths = new string[0];
	}
}
