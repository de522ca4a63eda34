/*
 * Builds the Chinese text the user sees around other proxy software: the first prompt, the clean
 * confirmation, the result after cleaning, the restore outcome and the settings row. Sentences are
 * constant templates with {key} placeholders filled by Fill. Product names come from
 * ProxyFinder.Product through Name and fall back to the raw id. Names are joined by List. Result
 * and RestoreText read a ProxyResult, while RowText and State read ProxyFoundItem flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Priredor
{
	public static class ProxyCleanupCopy
	{
		// ── 说明音：问了再动手 ──
		public const string Title = "发现其他代理软件";
		public const string Found = "电脑上装着 {list}。它会接管电脑的网络，蜂速就连不上，或者 Claude 时好时坏。";
		public const string AboutClean = "「彻底清除」：关掉它，不让它再自己开起来，并把软件移走。需要时可以在「设置 → 清理其他代理软件」里恢复。";
		public const string AboutPause = "「只暂停接管」：连着蜂速时让它先停下，断开蜂速后照原样恢复。";
		public const string Clean = "彻底清除";
		public const string Pause = "只暂停接管";
		public const string Later = "以后再说";
		public const string WorkNetwork = "{name} 常用于公司或家庭网络，建议只暂停接管。";
		public const string Confirm = "确定彻底清除 {list} 吗？";
		public const string ConfirmNote = "会关掉它并把软件移走，它的设置不会删，可以恢复。";
		public const string ConfirmUninstall = "{list} 会用它自己的卸载程序卸掉，卸掉后没法恢复，以后要用得重新安装。";
		public const string ConfirmRest = "其余的会关掉并把软件移走，它们的设置不会删，可以恢复。";
		public const string ConfirmYes = "确定清除";
		public const string ConfirmNo = "取消";
		// ── 说明音：清了之后 / 没清净 ──
		public const string Cleared = "已清除 {list}。现在可以连接蜂速了。";
		public const string Partly = "{done} 已清除。{left} 没能全部清掉，请重启电脑后再试，还不行点「提交工单」。";
		public const string NotMoved = "{name} 已经停下，但软件没能移走。请在「设置 → 应用」里卸载它。";
		public const string PortableLeft = "{name} 放在{位置}里，蜂速不会动这个文件夹，请自己删掉它。";
		public const string Paused = "已暂停 {list}。断开蜂速后会照原样恢复。";
		// ── 说明音：恢复的结局 ──
		public const string Restored = "已恢复 {name}。重新打开它就能用。";
		public const string Gone = "{name} 的备份已经不在了，没法恢复。需要的话请重新安装。";
		public const string Taken = "原来的位置已经有同名的东西，先把它挪开再恢复。";
		public const string Uninstalled = "{name} 是用它自己的卸载程序卸掉的，没法恢复。需要的话请重新安装。";
		// ── 说明音：设置里的一行 ──
		public const string Row = "清理其他代理软件";
		public const string RowNone = "没有发现";
		public const string RowFound = "发现 {n} 个：{list}";
		public const string RowPaused = "已暂停 {n} 个";
		public const string StateRunning = "正在运行";
		public const string StateIdle = "装着，没在运行";
		public const string StatePaused = "已暂停";
		public const string StateCleared = "已清除 {MM-dd HH:mm}";
		public const string Restore = "恢复";
		public const string Unpause = "不再暂停";

		// 占位符填进一句音。
		public static string Fill(string template, params string[] pairs)
		{
			var s = new StringBuilder(template);
			// Pairs are read as key, value, key, value. A trailing key with no value is skipped
			// because i + 1 must stay inside the array, and a null value becomes empty.
			// Placeholders with no matching pair stay in the text as written.
			for (int i = 0; i + 1 < pairs.Length; i += 2) s.Replace("{" + pairs[i] + "}", pairs[i + 1] ?? "");
			return s.ToString();
		}

		// 一串名字接进句子：顿号相连，超过三个留一个数（"A、B、C 等 4 个"）。
		public static string List(IEnumerable<string> names)
		{
			// Null and empty names are dropped and duplicates removed, keeping first order. With
			// five names A to E this gives "A、B、C 等 5 个".
			var all = (names ?? new string[0]).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
			if (all.Count <= 3) return string.Join("、", all);
			return string.Join("、", all.Take(3)) + " 等 " + all.Count.ToString(CultureInfo.InvariantCulture) + " 个";
		}

		// 说软件的名字：认识就用它的名字，不认识就用 id。
		public static string Name(string id) { var p = ProxyFinder.Product(id); return p != null ? p.Name : id; }

		// 发现之后那次问话：发现了什么、两个按钮会怎样。
		public static string Detect(IList<string> ids)
		{
			var s = new StringBuilder(Fill(Found, "list", List(ids.Select(Name))));
			s.Append("\n\n" + AboutClean + "\n" + AboutPause);
			// 建议只暂停的产品旁边点名一句
			foreach (var id in ids) { var p = ProxyFinder.Product(id); if (p != null && p.Choice == "pause") s.Append("\n\n").Append(Fill(WorkNetwork, "name", p.Name)); }
			return s.ToString();
		}

		// 发现的全都是建议只暂停的产品时，默认只暂停。
		public static bool PauseFirst(IList<string> ids)
		{
			// An empty list, or any unknown or non-pause product, gives false.
			return ids.Count > 0 && ids.All(id => { var p = ProxyFinder.Product(id); return p != null && p.Choice == "pause"; });
		}

		// 是不是用它自己的卸载程序清退，看产品数据，不看它今天装了没有。
		public static bool Uninstalls(string id)
		{
			var p = ProxyFinder.Product(id);
			// Only the product's data decides this. Any listed uninstaller or uninstall key makes
			// it true.
			return p != null && ((p.Uninstallers != null && p.Uninstallers.Length > 0)
				|| (p.UninstallKeys != null && p.UninstallKeys.Length > 0));
		}

		// 清除问话的定稿：要清哪些；用自己的卸载程序的那几个，卸掉了就没法恢复，说在这里。
		public static string ConfirmText(IList<string> ids)
		{
			var all = ids.Distinct().ToList();
			var official = all.Where(Uninstalls).ToList();
			// Three outcomes. With no official uninstallers you get ConfirmNote alone. If all are
			// official you get ConfirmUninstall alone. With a mix, ConfirmRest is added on a new
			// line for the others. For example, ids A (official) and B produce the question, then
			// the uninstall line for A, then the rest line.
			string extra = official.Count == 0 ? ConfirmNote
				: Fill(ConfirmUninstall, "list", List(official.Select(Name)))
				  + (official.Count < all.Count ? "\n" + ConfirmRest : "");
			return Fill(Confirm, "list", List(all.Select(Name))) + "\n" + extra;
		}

		// 恢复一条之后说什么：位置被占了、已恢复、卸载过的、备份已经不在了。
		public static string RestoreText(string id, ProxyRecordInfo rec, ProxyResult r)
		{
			string name = Name(id);
			var left = r == null ? new ProxyLeft[0] : (r.left ?? new ProxyLeft[0]);
			// Checked first, so an occupied original location wins even when r.ok is true.
			if (r != null && left.Any(l => l.step == "move" && l.reason == "in_use")) return Taken;
			// Counts as restored when the result is ok and either "move" was restored or no move
			// leftover exists. Otherwise the record's why or the result's error chooses
			// Uninstalled over Gone, and a null r also ends there.
			if (r != null && r.ok && ((r.restored != null && r.restored.Contains("move")) || !left.Any(l => l.step == "move"))) return Fill(Restored, "name", name);
			return Fill((rec != null && rec.why == "uninstalled") || (r != null && r.error == "uninstalled") ? Uninstalled : Gone, "name", name);
		}

		// 清了之后那一句：清了几个、哪几个没清掉、剩下的要怎么办。
		public static string Result(IList<string> asked, ProxyResult r)
		{
			var lines = new List<string>();
			// An id in both cleaned and left counts only as left.
			var done = (r.cleaned ?? new ProxyCleaned[0]).Select(c => c.id).Where(id => !(r.left ?? new ProxyLeft[0]).Any(l => l.id == id)).Distinct().ToList();
			var left = (r.left ?? new ProxyLeft[0]).Select(l => l.id).Distinct().ToList();
			// An asked id absent from every list is treated as not cleaned. An id that only has an
			// ask entry is not.
			foreach (var id in asked) if (!done.Contains(id) && !left.Contains(id) && !(r.ask ?? new ProxyAsk[0]).Any(a => a.id == id)) left.Add(id);
			if (left.Count == 0) lines.Add(Fill(Cleared, "list", List(asked.Select(Name))));
			else
			{
				var partly = Fill(Partly, "done", List(done.Select(Name)), "left", List(left.Select(Name)));
				// With nothing done the template begins " 已清除。", so the text is cut after that
				// first "已清除。" and starts with the left names.
				lines.Add(done.Count > 0 ? partly : partly.Substring(partly.IndexOf("已清除。", StringComparison.Ordinal) + "已清除。".Length));
			}
			foreach (var a in r.ask ?? new ProxyAsk[0])
			{
				// Other ask kinds add no line. For delete_folder, a.where fills the 位置
				// placeholder.
				if (a.what == "drag_app") lines.Add(Fill(NotMoved, "name", Name(a.id)));
				else if (a.what == "delete_folder") lines.Add(Fill(PortableLeft, "name", Name(a.id), "位置", a.where));
			}
			return string.Join("\n\n", lines);
		}

		// 设置页那一行：一眼看得出电脑上是不是干净。
		public static string RowText(IList<ProxyFoundItem> found)
		{
			// Only present items count. The paused count shows only when every present item is
			// paused; otherwise all present names are listed.
			var found_ = (found ?? new List<ProxyFoundItem>()).Where(f => f.present).ToList();
			if (found_.Count == 0) return RowNone;
			int paused = found_.Count(f => f.paused);
			return paused == found_.Count
				? Fill(RowPaused, "n", paused.ToString(CultureInfo.InvariantCulture))
				: Fill(RowFound, "n", found_.Count.ToString(CultureInfo.InvariantCulture), "list", List(found_.Select(f => Name(f.id))));
		}

		// 一个产品的状态字：已暂停、清除过、正在运行、装着没运行。
		public static string State(ProxyFoundItem f)
		{
			// Paused wins over everything else. The clear time shows only once the product is no
			// longer present.
			if (f.paused) return StatePaused;
			if (!f.present && f.cleared != null) return Fill(StateCleared, "MM-dd HH:mm", ProxyDiag.Short(f.cleared));
			return f.running ? StateRunning : StateIdle;
		}
	}
}
