/*
 * Holds the text for the list of sites and addresses that always connect directly. Add normalizes
 * what the user typed through DirectList.Entry and applies a 100-entry cap; saving is left to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Priredor {
	// 直连名单的文字
	public static class DirectListCopy {
		public const string Title = "直连名单";
		public const string Summary = "这里的网站和地址不走线路。";
		public const string Explain = "这里的网站和地址一直直连，不走线路，智能分流和全局加速都一样。可以填网址（如 example.com，它下面的网址也算）或 IP 地址（如 203.0.113.5，或 203.0.113.0/24 这样的一段）。Claude、ChatGPT 等 AI 服务始终走线路，加在这里也不会直连。";
		public const string Placeholder = "网址或 IP 地址，例如 example.com";
		public const string Empty = "还没有添加。";
		public const string Refused = "没认出来：请填网址（如 example.com）或 IP 地址（如 203.0.113.5）。";
		public static readonly string Full = "最多 " + 100 + " 条，先删掉一些再加。";
		public const string Already = "已经在名单里了。";
		public const string Later = "改好了，断开后重新连接就生效。";

		// 这一行跟着名单变，不进 All
		public static string RowSummary(List<string> list) {
			// Example: 5 entries show the first three joined with "、", followed by " 等".
			return list.Count == 0
				? Summary
				: "已添加 " + list.Count + " 条：" + string.Join("、", list.Take(3)) + (list.Count > 3 ? " 等" : "") + "。这里的网站和地址不走线路。";
		}

		public static string[] All {
			get { return new string[] { Title, Summary, Explain, Placeholder, Empty, Refused, Full, Already, Later }; }
		}

		// 添加一条：返回 null 表示加上了，否则是要对客户说的话（调用方自己保存）
		public static string Add(List<string> list, string typed) {
			// Checks run in order: an invalid entry is refused first, then a duplicate (exact
			// match on the normalized text), then the cap. So a duplicate typed into a full list
			// gets Already, not Full.
			string entry = DirectList.Entry(typed);
			if (entry == null) return Refused;
			if (list.Contains(entry)) return Already;
			if (list.Count >= 100) return Full;
			list.Add(entry);
			return null;
		}
	}
}
