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
}
