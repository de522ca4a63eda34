using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Priredor {
    // 账号页「登录的电脑」：一行一台，这台电脑标出来，其他的点一下让它下线。内容是一张 ListCard 的 ListRow。
    internal sealed class DevicesCard : Panel {
        private const int RowH = 56;
        private ListCard card;
        private string title;
        private List<Tuple<string, string, string, bool>> shown = new List<Tuple<string, string, string, bool>>();

        /// <summary>The id of the device to sign out; raised by a click on any row but this machine's.</summary>
        public event Action<string> SignOut;

        public DevicesCard() { BackColor = Palette.Bg; }

        /// <summary>
        /// Rows are (device id, name, details, this machine). Returns true when the list or the
        /// title changed, so the page lays out again.
        /// </summary>
        public bool Set(string title, List<Tuple<string, string, string, bool>> rows) {
            rows = rows ?? new List<Tuple<string, string, string, bool>>();
            if (card != null && title == this.title && rows.SequenceEqual(shown)) return false;
            this.title = title; shown = rows.ToList();
            var next = new ListCard(title, rows.Select(Row).ToArray());
            if (card != null) { Controls.Remove(card); card.Dispose(); }
            card = next;
            Controls.Add(card);
            card.Arrange(Math.Max(Width, 1), RowH);
            return true;
        }

        private Control Row(Tuple<string, string, string, bool> d) {
            string id = d.Item1;
            bool mine = d.Item4, offer = !mine && !string.IsNullOrEmpty(id);
            var row = new ListRow(d.Item2, d.Item3, '\uE7F8', mine ? "这台电脑" : offer ? "下线" : null) {
                Chevron = false, BackColor = Palette.Surface, Cursor = offer ? Cursors.Hand : Cursors.Default, TabStop = offer };
            if (offer) {
                row.AccessibleName = d.Item2 + "，下线";
                row.Click += (s, e) => { if (SignOut != null) SignOut(id); };
            }
            return row;
        }

        /// <summary>Pixels the card needs; 0 when there is no device to list, which hides it.</summary>
        public int HeightFor() { return card == null || shown.Count == 0 ? 0 : card.Arrange(Math.Max(Width, 1), RowH); }

        protected override void OnResize(EventArgs e) {
            if (card != null) { card.Location = System.Drawing.Point.Empty; card.Arrange(Width, RowH); }
            base.OnResize(e);
        }
    }
}
