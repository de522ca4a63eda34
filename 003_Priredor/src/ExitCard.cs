using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Priredor {
    // 连接页状态卡下面的那张卡：「这次连接 / 正在连接 / 没连上 / 套餐 / 正在等专属 IP」，
    // 每行 名称—值，值按语气上色。内容是一张 ListCard 的 KvRow。
    internal sealed class ExitCard : Panel {
        public enum Tone { Plain, Good, Warn, Bad }
        private const int RowH = 34;
        private ListCard card;
        private string title;
        private List<string> labels = new List<string>();
        private KvRow[] rows = new KvRow[0];

        // Whether the card is up, as Set left it; Visible is false too while the page is hidden.
        public bool Shown;

        public ExitCard() { Visible = false; BackColor = Palette.Bg; }

        /// <summary>The value colour of a tone, as the status card colours its own states.</summary>
        public static Color ToneColor(Tone t) {
            return t == Tone.Good ? Palette.GreenText : t == Tone.Warn ? Palette.AmberText : t == Tone.Bad ? Palette.RedText : Palette.Ink;
        }

        /// <summary>
        /// Shows these rows under title; null or no rows hides the card. Returns true when the card
        /// appeared, went or took other rows, that is when its height may have changed; new values
        /// in the same rows are only repainted.
        /// </summary>
        public bool Set(string title, List<Tuple<string, string, Tone>> facts) {
            if (facts == null || facts.Count == 0) {
                bool was = Shown;
                Visible = Shown = false;
                return was;
            }
            var names = facts.Select(f => f.Item1).ToList();
            bool rebuild = card == null || title != this.title || !names.SequenceEqual(labels);
            if (rebuild) {
                rows = names.Select(n => new KvRow(n)).ToArray();
                var next = new ListCard(title, rows);
                if (card != null) { Controls.Remove(card); card.Dispose(); }
                card = next;
                Controls.Add(card);
                this.title = title; labels = names;
                card.Arrange(Math.Max(Width, 1), RowH);
            }
            for (int i = 0; i < rows.Length; i++) {
                rows[i].Value = facts[i].Item2;
                rows[i].Tone = ToneColor(facts[i].Item3);
                rows[i].Invalidate();
            }
            bool shown = Shown;
            Visible = Shown = true;
            return rebuild || !shown;
        }

        /// <summary>The height in pixels the card needs; the rows' height doesn't depend on the width.</summary>
        public int HeightFor() { return card == null ? 0 : card.Arrange(Math.Max(Width, 1), RowH); }

        protected override void OnResize(EventArgs e) {
            if (card != null) { card.Location = Point.Empty; card.Arrange(Width, RowH); }
            base.OnResize(e);
        }
    }
}
