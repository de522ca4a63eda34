using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Priredor {
    /// <summary>The Claude-account survival ranking (存活榜), as Survival.Parse reads it: best first.</summary>
    public sealed class SurvivalBoard {
        /// <summary>
        /// One ranked account; Rank is 1-based as drawn, and Days is the figure shown beside the
        /// pill.
        /// </summary>
        public sealed class Row {
            public int Rank, Days;
            /// <summary>The account as the board shows it (masked by the server).</summary>
            public string Name = "";
            /// <summary>One line under the name, e.g. the line it used or when it was lost.</summary>
            public string Note = "";
            /// <summary>The account was lost; its Days stop at that day.</summary>
            public bool Dead;
        }
        /// <summary>
        /// Drawn in list order; nothing here sorts the rows.
        /// </summary>
        public List<Row> Rows = new List<Row>();
    }

    // 存活榜的一行（54 高）：名次、账号和注脚、右边天数和 存活/阵亡。前三名的名次是金色。
    internal sealed class SurvivalLine : Control {
        private readonly SurvivalBoard.Row row;

        public SurvivalLine(SurvivalBoard.Row row) {
            this.row = row;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Palette.Surface;
            AccessibleRole = AccessibleRole.ListItem;
            // Rank 2, "a***", alive, 40 days reads "第 2 名，a***，存活 40 天"; a lost account reads
            // "阵亡，" before the days.
            AccessibleName = "第 " + row.Rank + " 名，" + row.Name + "，" + (row.Dead ? "阵亡，" : "存活 ") + row.Days + " 天";
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            float p = Palette.Scale;
            var center = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
            var left = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            // A 28 px disc at scale 1, 8 px from the left, centred vertically; at scale 1.5 it is
            // 42 px wide at x 12.
            var disc = new RectangleF(8 * p, (Height - 28 * p) / 2, 28 * p, 28 * p);
            // Only ranks 1 to 3 are gold; 0 or a negative rank gets the plain tile.
            bool top = row.Rank >= 1 && row.Rank <= 3;
            using (var b = new SolidBrush(top ? Palette.Bee : Palette.Tile)) g.FillEllipse(b, disc);
            using (var f = Palette.Font(9f, true))
                Palette.Draw(g, row.Rank.ToString(), f, Rectangle.Round(disc), top ? Palette.BeeText : Palette.Ink2, center);

            // Layout runs from the right edge leftward: pill, then days, and the name column gets
            // whatever width is left in x.
            int x = Width - (int)(8 * p);
            string state = row.Dead ? "阵亡" : "存活";
            using (var f = Palette.Font(8f, true)) {
                var s = Palette.Measure(state, f);
                // Text width plus 12 px at scale 1 (6 px each side); the 10 px radius is half the
                // 20 px height, so both ends are round.
                var pill = new RectangleF(x - s.Width - 12 * p, (Height - 20 * p) / 2, s.Width + 12 * p, 20 * p);
                Palette.Fill(g, pill, 10 * p, row.Dead ? Palette.RedPill : Palette.GreenPill);
                Palette.Draw(g, state, f, Rectangle.Round(pill), row.Dead ? Palette.RedText : Palette.GreenText, center);
                x = (int)(pill.X - 10 * p);
            }
            using (var f = Palette.Font(12f, true)) {
                string days = row.Days + " 天";
                // Two pixels past the measured width, since the flags include EndEllipsis and an
                // exact fit could be cut.
                int w = Palette.Measure(days, f).Width + 2;
                Palette.Draw(g, days, f, new Rectangle(x - w, 0, w, Height), row.Dead ? Palette.Ink3 : Palette.Ink, left | TextFormatFlags.Right);
                x -= w + (int)(12 * p);
            }

            // The text column starts past the disc (8 + 28) plus a 12 px gap.
            int tx = (int)(48 * p);
            using (Font nf = Palette.Font(10f, true), sf = Palette.Font(8.5f)) {
                // An empty note takes no height, so the name alone is centred.
                int nh = Palette.Measure(row.Name, nf).Height, sh = row.Note != "" ? Palette.Measure(row.Note, sf).Height : 0;
                int y = (Height - nh - sh) / 2;
                Palette.Draw(g, row.Name, nf, new Rectangle(tx, y, x - tx, nh), row.Dead ? Palette.Ink3 : Palette.Ink, left);
                if (sh > 0) Palette.Draw(g, row.Note, sf, new Rectangle(tx, y + nh, x - tx, sh), Palette.Ink4, left);
            }
            // The rule starts at the text column, so it does not run under the rank disc.
            using (var rule = new Pen(Palette.Line)) g.DrawLine(rule, tx, Height - 1, Width, Height - 1);
        }
    }
}
