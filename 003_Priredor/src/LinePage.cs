using System;
using System.Collections.Generic;
using System.Linq;

namespace Priredor {

    // One COUNTRY tab of the line picker: its code, name, flag and number of lines.
    public sealed class CountryTab {
        public string Code;
        public string Name;
        public string Flag;
        public int Count;

        // By value: rebuilding the country bar must be able to tell when nothing changed.
        public override bool Equals(object o) {
            var t = o as CountryTab;
            // Every shown field takes part, so a changed count or flag counts as a change even
            // when the code is the same.
            return t != null && t.Code == Code && t.Name == Name && t.Flag == Flag && t.Count == Count;
        }
        /// <summary>
        /// Only Code and Count feed the hash, which stays consistent with Equals because equal tabs
        /// always share both.
        /// </summary>
        public override int GetHashCode() { return (Code ?? "").GetHashCode() ^ Count; }
    }

    // How the line page is laid out right now.
    public sealed class LinePageLayout {
        // The lines not shown: always derived, never a separate count that can drift.
        public int More { get { return Total - Shown.Count; } }

        public string Country;      // the country the page is showing
        public int Total;           // how many lines it holds
        public List<CountryTab> Tabs = new List<CountryTab>();
        public CountryBarMode Mode = CountryBarMode.Buttons;

        public List<string> Mine = new List<string>();
        public List<string> Pinned = new List<string>();
        public List<string> Shown = new List<string>();
    }

    // One line's place in the picker.
    public sealed class ClaudeLineSlot {
        public string Id;
        public string Country = "jp";
        public string Speed;              // fast/medium/slow; null = untested
        public bool Blocked;              // refusing THIS account (down, full, or too many accounts)
        public bool Mine;
        public bool Full, Down;
        public int Accounts, Capacity;
        public int? Online;               // live people right now; null before it says
    }

    // BOTH rows of the picker for one tab — the first lines and the rest under them.
    public sealed class ClaudeTabLines {
        public List<string> Top = new List<string>();    // the first lines
        public List<string> Rest = new List<string>();   // under them; empty for 专属
        public override bool Equals(object o) {
            var t = o as ClaudeTabLines;
            return t != null && t.Top.SequenceEqual(Top) && t.Rest.SequenceEqual(Rest);
        }
        /// <summary>
        /// Hash by list sizes only: equal line lists have equal sizes, so it never conflicts with
        /// Equals.
        /// </summary>
        public override int GetHashCode() { return Top.Count ^ Rest.Count; }
    }

    // The line page's layout: the personal lines first, then one country at a time, its fastest
    // lines before 「显示全部」, with the chosen line always on the page.
    public static class LinePage {
        // Lines of a country shown before the page is expanded.
        public const int TopLines = 4;
        // Up to this many countries sit in a row of buttons, up to ScrollTabs in a scrolling bar,
        // and more go to a menu.
        public const int ButtonTabs = 4, ScrollTabs = 8;

        public static string Country(ServerLine line) {
            return line == null || string.IsNullOrEmpty(line.Region) ? "jp" : line.Region.ToLowerInvariant();
        }

        public static LinePageLayout Layout(List<string> rows, List<ServerLine> lines, string selected, string country,
            bool expanded, List<string> recent, Func<ServerLine, int?> latency) {
            var page = new LinePageLayout();
            Func<string, ServerLine> find = id => lines.FirstOrDefault(l => l.Id == id);
            var countryOf = new Dictionary<string, string>();
            foreach (string key in rows) {
                if (ServerLines.IsDedicated(key)) { page.Mine.Add(key); continue; }
                string code = Country(find(key));
                countryOf[key] = code;
                CountryTab tab = page.Tabs.FirstOrDefault(t => t.Code == code);
                if (tab == null) page.Tabs.Add(tab = new CountryTab { Code = code, Name = Countries.Name(code), Flag = Countries.Flag(code) });
                tab.Count++;
            }
            Func<string, bool> listed = c => c != null && page.Tabs.Any(t => t.Code == c);
            string chosen = countryOf.ContainsKey(selected ?? "") ? countryOf[selected] : null;
            page.Country = listed(country) ? country
                : listed(chosen) ? chosen
                : (recent ?? new List<string>()).FirstOrDefault(listed) ?? page.Tabs.Select(t => t.Code).FirstOrDefault();
            page.Mode = page.Tabs.Count <= ButtonTabs ? CountryBarMode.Buttons
                : page.Tabs.Count <= ScrollTabs ? CountryBarMode.Scroll : CountryBarMode.Menu;

            List<string> here = rows.Where(k => countryOf.ContainsKey(k) && countryOf[k] == page.Country).ToList();
            page.Total = here.Count;
            if (expanded) { page.Shown = here; return page; }
            // The fastest measured lines first, unmeasured ones in list order after them.
            var top = here.Select((k, i) => new { k, i, ms = find(k) == null ? null : latency(find(k)) })
                .OrderBy(x => x.ms ?? int.MaxValue).ThenBy(x => x.i).Take(TopLines).Select(x => x.k).ToList();
            if (selected != null && here.Contains(selected) && !top.Contains(selected)) { page.Pinned.Add(selected); top.Add(selected); }
            page.Shown = here.Where(top.Contains).ToList();
            return page;
        }

        // The rows of the page in order, each with its group: "mine" or the country's code.
        public static List<string> Rows(LinePageLayout page, out Dictionary<string, string> groups) {
            groups = new Dictionary<string, string>();
            var rows = new List<string>();
            foreach (string key in page.Mine.Concat(page.Shown)) {
                if (groups.ContainsKey(key)) continue;
                groups[key] = page.Mine.Contains(key) ? "mine" : page.Country;
                rows.Add(key);
            }
            return rows;
        }

        public static string GroupTitle(string group, LinePageLayout page, List<ServerLine> lines, bool expanded) {
            if (group == "mine") return "专属线路";
            return Countries.Name(group) + " · " + page.Total + " 条线路" + (expanded || page.More == 0 ? "" : "（最快的 " + page.Shown.Count + " 条）");
        }

        public static string TabTitle(CountryTab tab) {
            return tab.Flag + " " + tab.Name + " " + tab.Count;
        }

        public static string MenuTitle(LinePageLayout page) {
            CountryTab tab = page.Tabs.FirstOrDefault(t => t.Code == page.Country);
            return (tab == null ? "选择国家" : TabTitle(tab)) + " ▾";
        }

        // The button under the list; null when every line is on the page anyway.
        public static string ShowAllTitle(LinePageLayout page, bool expanded) {
            if (expanded) return page.Total > TopLines ? "收起" : null;
            return page.More > 0 ? "显示全部 " + page.Total + " 条线路" : null;
        }

        // The menu's 常用: the chosen line's country, then the recent ones, at most three.
        public static List<string> Common(List<CountryTab> tabs, string current, List<string> recent) {
            return new[] { current }.Concat(recent ?? new List<string>())
                .Where(c => c != null && tabs.Any(t => t.Code == c)).Distinct().Take(3).ToList();
        }
    }
}
