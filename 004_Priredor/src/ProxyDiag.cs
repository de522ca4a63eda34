/*
 * Builds a one-line summary of a proxy-software cleanup from three result lists: items found,
 * removal records and items left behind. Line turns each list into a comma-joined segment, writing
 * 无 when it is empty, and uses Short to trim record times. Both methods are static and keep no
 * state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace Priredor {
    /// <summary>代理软件诊断清理的纯逻辑部件——时间缩写 + 摘要行格式化。</summary>
    public static class ProxyDiag {
        /// <summary>把带时区的 ISO 时间缩到"MM-dd HH:mm"，解析失败原样返回。</summary>
        public static string Short(string at) {
            // Parsing uses the invariant culture, and a string without an offset takes the local
            // one. The time prints in the parsed offset, not converted; null gives "".
            DateTimeOffset d;
            return DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture,
                                           DateTimeStyles.None, out d)
                ? d.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)
                : (at ?? "");
        }

        /// <summary>把一条修复结果组装成一行可读摘要；空列表写"无"。</summary>
        public static string Line(IList<ProxyFoundItem> found,
                                  IList<ProxyRecordInfo> records,
                                  IList<ProxyLeft> left) {
            // Null lists count as empty, so their segments still print 无.
            found = found ?? new List<ProxyFoundItem>();
            records = records ?? new List<ProxyRecordInfo>();
            left = left ?? new List<ProxyLeft>();
            Func<IEnumerable<string>, string> joinOrNone = (IEnumerable<string> l) => {
                var list = l.ToList();
                return list.Count == 0 ? "无" : string.Join(",", list);
            };

            var fStr = joinOrNone(found.Where(f => f.present).Select(f => {
                var caps = new List<string>();
                // A missing key or a value that is not a boxed int counts as 0, so a long value is
                // ignored; pb likewise needs a real bool true.
                Func<string, int> pi = k => {
                    object v;
                    return f.parts != null && f.parts.TryGetValue(k, out v) && v is int ? (int)v : 0;
                };
                Func<string, bool> pb = k => {
                    object v;
                    return f.parts != null && f.parts.TryGetValue(k, out v) && v is bool && (bool)v;
                };
                if (f.running) caps.Add("运行");
                if (pi("services") + pi("daemons") > 0) caps.Add("服务");
                if (pi("autostart") + pi("agents") > 0) caps.Add("自启");
                if (pb("proxy")) caps.Add("代理");
                if (pb("vpn")) caps.Add("VPN");
                // A present item with no flags prints as id(装着); a running item with 2 agents
                // prints id(运行,自启).
                return f.id + "(" + (caps.Count == 0 ? "装着" : string.Join(",", caps)) + ")";
            }));

            // Restored records are dropped, then each id keeps only the record whose at text sorts
            // last in ordinal order.
            var recStr = joinOrNone(records
                .Where(r => r.why != "restored")
                .GroupBy(r => r.id)
                .Select(g => g.OrderByDescending(r => r.at, StringComparer.Ordinal).First())
                .Select(r => r.id + " " + Short(r.at)));

            var leftStr = joinOrNone(left.Select(l => l.id + ":" + l.reason));

            var idxStr = joinOrNone(found.SelectMany(f => (f.unverified ?? new string[0])
                                .Select(u => f.id + ":windows." + u)));

            // Paused items are listed whether or not they are present.
            return "其他代理软件 "
                + "发现 " + fStr + " "
                + "暂停中 " + joinOrNone(found.Where(f => f.paused).Select(f => f.id)) + " "
                + "已清除 " + recStr + " "
                + "没清掉 " + leftStr + " "
                + "未核实命中 " + idxStr;
        }
    }
}
