using System;
using System.Collections.Generic;
using System.Linq;

namespace Priredor {
    // What the picker says when a line is full
    public static class LineFull {
        // The whole story, said ONCE — the capacity number lives here and appears in each surface.
        public static string Text(ServerLine line, bool that = false) {
            string what = that ? "那条线路" : "这条线路";
            // A missing line or a capacity of zero or less drops the number rather than printing
            // "最多 0 人".
            return line == null || line.Capacity <= 0 ? what + "现在满了。" : what + "现在满了（每条最多 " + line.Capacity + " 人同时在线）。";
        }

        // The line a user should MOVE to, when the line is full.
        public static ServerLine Roomiest(ServerLine line, IList<ServerLine> among, string except = "") {
            // Only lines in the same region, open, not full or locked, and not personal seats are
            // candidates; the line itself and except are excluded.
            if (line == null || among == null) return null;
            return among
                .Where(l => l.Id != line.Id && l.Id != except && l.Region == line.Region
                         && l.Available && !l.Full && !l.Locked && !ServerLines.IsDedicated(l.Id))
                .OrderBy(l => l.Online ?? int.MaxValue)   // the learned count; never-measured lines sort last, never first
                .ThenBy(l => l.Id, StringComparer.Ordinal)   // a TOTAL order: two lines at the same load never trade places between refreshes
                .FirstOrDefault();
        }
        /// <summary>
        /// Expects a non-null line; Roomiest may return null, so callers check first.
        /// </summary>
        public static string Title(ServerLine line) { return "换到人最少的线：" + line.Name; }
        public static string Advice(ServerLine line, IList<ServerLine> among, bool that = false) {
            var alt = Roomiest(line, among);
            return Text(line, that) + (alt != null ? "人最少的是「" + alt.Name + "」，点一下就换过去。" : "过一会儿再试，或选别的国家的线路。");
        }
    }

    public static class ClaudeLinePicker {
        // The personal seats get their own TAB
        public const string MineTab = "mine";

        public const string OpenTitle = "换一条 ▾";
        public const string CloseTitle = "收起 ▴";

        // A REASON, not a blank, when no line can take this account
        public const string NoLine = "现在没有能放这个号的线路";

        // The first lines of a country tab; the rest go under them.
        public const int TopLines = 3;

        // ONE line's place in the list, from what the registry knows about it
        public static ClaudeLineSlot Slot(ServerLine l, int accounts, int limit) {
            var unavailable = !l.Available || l.Locked;
            return new ClaudeLineSlot {
                Id = l.Id, Country = LinePage.Country(l),
                Blocked = unavailable || l.Full || accounts >= limit,   // down, full, or this account's limit reached
                Accounts = accounts, Capacity = l.Capacity, Online = l.Online,
                Mine = ServerLines.IsDedicated(l.Id),
                Full = l.Full, Down = unavailable,
                Speed = l.Speed == null ? null : l.Speed.Level
            };
        }

        // The list's ORDER:
        //   1. lines that can take this account first
        //   2. fewer accounts of this user on it
        //   3. lower load right now (an unknown load counts as half full)
        //   4. the server's own order as the tie-break
        public static List<ClaudeLineSlot> Ranked(IList<ClaudeLineSlot> slots) {
            // For example 30 online out of 40 ranks at 0.75, behind an unmeasured line's 0.5 and
            // ahead of a full one at 1.0.
            Func<ClaudeLineSlot, double> occupancy = s => s.Capacity <= 0 || !s.Online.HasValue ? 0.5 : (double)s.Online.Value / s.Capacity;
            // LINQ ordering is stable and the index is a last key, so equal slots keep their input
            // order.
            return slots
                .Select((s, i) => new { s, i })
                .OrderBy(x => x.s.Blocked ? 1 : 0)
                .ThenBy(x => x.s.Accounts)
                .ThenBy(x => occupancy(x.s))
                .ThenBy(x => x.i)                    // the list's order is the tie-break
                .Select(x => x.s)
                .ToList();
        }

        // The starting choice: the selection, else the own seat, else the country in use, else the best line.
        public static string DefaultLine(IList<ClaudeLineSlot> slots, string selected, string inUseCountry) {
            if (selected != null) return selected;                       // an existing selection stays
            // Blocked lines are never a default; with no open line at all the result is null.
            var open = Ranked(slots).Where(s => !s.Blocked).ToList();
            var mine = open.FirstOrDefault(s => s.Mine);
            if (mine != null) return mine.Id;
            // Lower-cased because slot countries are compared as lower-case codes.
            var c = inUseCountry == null ? null : inUseCountry.ToLowerInvariant();
            if (c != null) {
                var sameCountry = open.FirstOrDefault(s => !s.Mine && s.Country == c);
                if (sameCountry != null) return sameCountry.Id;
            }
            var first = open.FirstOrDefault();
            return first == null ? null : first.Id;
        }

        // The note for when every own seat is full and a shared line was chosen instead.
        // Null = nothing to say.
        public static string DedicatedFullNote(IList<ClaudeLineSlot> slots, string selected, string chosen, int limit) {
            var card = slots.FirstOrDefault(s => s.Id == chosen);
            // Only for a fresh choice: the user has personal seats, every one is blocked, and the
            // chosen line is shared.
            var yours = selected == null
                && slots.Any(s => s.Mine) && !slots.Any(s => s.Mine && !s.Blocked)
                && card != null && !card.Mine;
            return !yours ? null
                : "你的专属线路已经放满 " + limit + " 个号，先给你选了一条共享线路";
        }

        // Whether a line is offered: own seats always, blocked ones only while THIS account sits on it
        public static bool Listed(ClaudeLineSlot s, string chosen) {
            // A blocked shared line still shows while it is the chosen one, so the current choice
            // never disappears from the list.
            return s.Mine || !s.Blocked || s.Id == chosen;
        }

        // The TABS: 专属 first, then the countries in the order their lines come.
        public static List<CountryTab> Tabs(IList<ClaudeLineSlot> slots, string chosen) {
            var s = slots.Where(x => ClaudeLinePicker.Listed(x, chosen)).ToList();
            int mine = s.Count(x => x.Mine);
            var codes = new List<string>();
            var count = new Dictionary<string, int>();
            foreach (var l in s) {
                if (l.Mine) continue;
                // A country's tab takes the position of its first listed line, and each tab counts
                // only listed, non-personal lines.
                if (!count.ContainsKey(l.Country)) { codes.Add(l.Country); count[l.Country] = 0; }
                count[l.Country]++;
            }
            var tabs = new List<CountryTab>();
            // The personal tab appears only when at least one personal seat is listed, and always
            // comes first.
            if (mine > 0) tabs.Add(new CountryTab { Code = MineTab, Name = "专属", Flag = "", Count = mine });
            tabs.AddRange(codes.Select(c => new CountryTab { Code = c, Name = Countries.Name(c), Flag = Countries.Flag(c), Count = count[c] }));
            return tabs;
        }

        public static string TabTitle(CountryTab t) {
            return t.Code == MineTab ? t.Name : LinePage.TabTitle(t);
        }

        // The tab shown first: 专属 if there is one, else the chosen line's country, else the first tab.
        public static string DefaultTab(IList<CountryTab> tabs, IList<ClaudeLineSlot> slots, string chosen) {
            if (tabs.Any(t => t.Code == MineTab)) return MineTab;
            var s = slots.FirstOrDefault(x => x.Id == chosen);
            // The chosen line's country is used only if it has a tab, which a personal or unlisted
            // line may not.
            if (s != null && tabs.Any(t => t.Code == s.Country)) return s.Country;
            var first = tabs.FirstOrDefault();
            return first == null ? null : first.Code;
        }

        // Both rows for one tab — the chosen line first, then the rest in rank order.
        public static ClaudeTabLines TabLines(IList<ClaudeLineSlot> slots, string tab, string chosen) {
            var ranked = Ranked(slots.Where(s => Listed(s, chosen) && (tab == MineTab ? s.Mine : !s.Mine && s.Country == tab)).ToList());
            // The chosen line moves to the front even if it ranks lower, for example when it is
            // blocked.
            var ids = ranked.Where(s => s.Id == chosen).Concat(ranked.Where(s => s.Id != chosen)).Select(s => s.Id).ToList();
            // The personal tab has no second row; all its lines go in Top.
            if (tab == MineTab) return new ClaudeTabLines { Top = ids };
            // For example six lines give three in Top and three in Rest; three or fewer leave Rest
            // empty.
            return new ClaudeTabLines { Top = ids.Take(TopLines).ToList(), Rest = ids.Skip(TopLines).ToList() };
        }

        public static string MoreTitle(int n) { return "这个国家其余 " + n + " 条 ›"; }

        // How full one line looks, as ONE word.
        public static string BusyWord(ClaudeLineSlot s) {
            if (s.Down) return "暂时不可用";
            if (s.Full) return "已满";
            // Without a capacity or a live count there is no honest word, so nothing is shown.
            if (s.Capacity <= 0 || !s.Online.HasValue) return null;
            var r = (double)s.Online.Value / s.Capacity;
            // Thresholds: below half is 人少, below 80% is 人较多, anything higher is 快满了.
            return r < 0.5 ? "人少" : r < 0.8 ? "人较多" : "快满了";
        }

        // How fast one line has been measured.
        public static string SpeedWord(string level) { return level == "fast" ? "快" : level == "medium" ? "中" : level == "slow" ? "慢" : null; }

        public static string AccountsText(int n, int limit) { return n + "/" + limit + " 个号"; }

        // Everything the picker says about one line, in ONE place.
        public static string ChoiceTitle(string flag, string name, ClaudeLineSlot slot) {
            var parts = new List<string> { (string.IsNullOrEmpty(flag) ? "" : flag + " ") + name };
            if (slot != null) {
                var busy = BusyWord(slot);
                if (busy != null) parts.Add(busy);              // the room, and ONLY the room
                var speed = SpeedWord(slot.Speed);
                if (speed != null) parts.Add(speed);
            }
            return string.Join(" · ", parts);
        }
    }
}
