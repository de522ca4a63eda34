/*
 * Holds the user-facing text for the per-program direct feature. DirectConnect takes PacUnknown,
 * PolicyOff, Reinstall, NotNow, RowStopped, Relay and Stopped from here for notes and list rows.
 * The formatters wrap a program name in corner quotes or prepend AllowNow. Refused turns a
 * rejection code into a message.
 */
using System.Collections.Generic;
namespace Priredor {
	// 直连放行相关的菜单、确认、横条和弹窗文字
	public static class DirectCopy {
		// 横条（只读说明，没有按钮）
		public const string PacUnknown = "读不到公司的网络设置，这次先不放行公司内网。";
		public const string PolicyOff = "直连放行暂时停用了，这次所有程序都走蜂速。";
		public const string Reinstall = "直连放行这次没生效，请重新安装最新版蜂速。";
		public const string NotNow = "直连放行这次没生效，先按平常的方式连接。";

		// 连接后横条（有按钮）
		public const string PacTitle = "公司网络会把上网转到公司的服务器";
		public const string PacOn = "蜂速已挡住它去 Claude 的路；用蜂速里的「打开 Claude」最稳。";
		public const string PacOff = "连接蜂速后会挡住它去 Claude 的路；用蜂速里的「打开 Claude」最稳。";
		public const string CorpOkDetail = "它和公司内网用你自己的网络，不经过蜂速；Claude 仍然走蜂速线路。";
		public const string FullTitle = "公司 VPN 正在接管全部网络";
		public const string FullDetail = "这时 Claude 打不开（蜂速挡住了它，不会从公司网络出去）。二选一：用 Claude 时先断开公司 VPN；要用公司 VPN 时先断开蜂速。";

		public const string ListTitle = "直连放行的应用";
		public const string ListSummary = "公司 VPN（飞连等）连不上时，在这里放行它。";
		public const string Explain1 = "放行后，这些程序用你自己的网络，不经过蜂速。公司 VPN（飞连等）连不上时在这里放行。";
		public const string Explain2 = "不要用放行的程序打开 Claude。浏览器、Claude、终端和其他加速软件不能放行。";
		public const string ListEmpty = "还没有放行任何程序。";
		public const string CorpRowTitle = "公司内网也放行";
		public const string CorpRowText = "放行的程序连上公司 VPN 后，公司内网的地址也用你自己的网络。Claude 仍然走蜂速。";

		public const string Unsigned = "认不出这个程序是哪家公司做的，确定它可靠再放行。要放行它吗？";
		public const string Routed = "这个程序在「管理应用」里，一定走蜂速，不能同时放行。请先在「管理应用」里去掉它。";
		public const string NotGuarded = "这个程序所在的文件夹不只管理员能改，不能放行。请装到默认位置后再试。";
		public const string GoSettings = "去设置";
		public const string ListPaused = "直连放行暂时停用了：下面的程序这段时间也走蜂速，恢复后自动生效。";
		public const string RowStopped = "（暂时不能放行，这段时间走蜂速）";
		public const string OtherAdapterDetail = "如果它是公司 VPN（飞连等），可以在「设置 → 直连放行的应用」里放行它；不是的话请退出它。";
		public const string Later = "以后再说";
		public const string AllowNow = "放行";
		public const string FullBar = "公司 VPN 正在接管全部网络，Claude 会打不开。二选一：用 Claude 时先断开公司 VPN；要用公司 VPN 时先断开蜂速。";
		public const string ApplyLater = "下次连接时生效";
		public const string ApplyNow = "现在生效";
		public const string ChangedTitle = "直连放行改好了";
		public const string Changed = "改动要重新连接一次才生效（约 3 秒），会先帮你关掉 Claude。";

		/// <summary>
		/// Relay and Stopped end with their own full stop, so Retry joins several Stopped notes
		/// with no separator.
		/// </summary>
		public static string Relay(string name) { return "「" + name + "」会替别的程序上网，不能放行。"; }
		public static string Stopped(string name) { return "「" + name + "」暂时不能放行，这次走蜂速。"; }
		public static string CorpOk(string names) { return names + "已放行，公司内网可用"; }
		public static string Guide(string name) { return "检测到" + name + "在运行。开着蜂速时它可能连不上公司内网，可以在「设置 → 直连放行的应用」里添加它的程序来放行。"; }

		// 添加时程序没能放行的原因码
		public static string Refused(string code) {
			// denied_browser and denied_kernel share one message. Any unknown or null code gets
			// the generic refusal. The limit of 16 in too_many matches the cap in Build.
			switch (code) {
			case "denied_browser": case "denied_kernel":
				return "这个程序不能放行：它能打开网页或 Claude，放行后 Claude 可能不走蜂速。";
			case "denied_ai": return "这个程序不能放行：它是 Claude 或其他 AI 工具，必须走蜂速。";
			case "denied_shell": return "这个程序不能放行：它能运行别的程序（包括 Claude），放行后 Claude 可能不走蜂速。";
			case "denied_system": return "这个程序不能放行：它是 Windows 自带的程序，会替很多别的程序上网。";
			case "denied_proxy": return "这个程序不能放行：它是加速或代理软件，会替别的程序上网。";
			case "denied_location": return "这个程序装在你的个人文件夹里，不能放行。请装到默认位置后再试。";
			case "too_many": return "最多放行 " + 16 + " 个程序，请先删掉不用的。";
			default: return "这个程序不能放行。";
			}
		}

		// 一次性提示横条
		public static string Offer(string name) { return "检测到" + name + "在运行。开着蜂速时它可能连不上公司内网，要放行它吗？"; }
		public static string Hint(string name) { return name + "联网一直被蜂速挡住，它如果是公司 VPN 或办公软件，可以放行。"; }
		public static string ApplyTitle(string name) { return AllowNow + name; }
		// 环境检查里的一张网卡（「名称（描述）」）是不是连接器报告的公司 VPN 网卡
		public static bool IsCorpAdapter(string adapter, HashSet<string> corp) {
			// Example: "Ethernet 2（VPN adapter）" is cut at the full-width parenthesis to "Ethernet
			// 2" before the lookup. A null set gives false, and case handling follows the set's
			// own comparer.
			var name = (adapter ?? "").Split('（')[0];
			return corp != null && corp.Contains(name);
		}
		public static string Apply(string name) { return AllowNow + name + "后：" + name + "和公司内网用你自己的网络，不经过蜂速；Claude 仍然走蜂速线路。需要重新连接一次（约 3 秒），会先帮你关掉 Claude。"; }
	}
}
