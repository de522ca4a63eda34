/*
 * Stacks row controls vertically in a card, with an optional header line above them. The owner
 * calls Arrange to place the rows, resize the card and clip it to its rounded shape. OnPaint draws
 * the header and the separator lines from the rows' current positions, so it depends on Arrange
 * having run.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Priredor {
    // 内容就是行列表的卡片:头部行 + 一组按行高摆放的控件

    internal sealed class ListCard : Card {
        private readonly List<Control> rows;
        private readonly string header;
        public ListCard(string header, params Control[] rows) {
            this.header = header;
            this.rows = rows.ToList();
            foreach (var row in rows) Controls.Add(row);
        }
        /// <summary>
        /// Rows after the first header or row start 1 px lower, leaving room for a separator, and
        /// rowHeight is scaled. At Scale 1, with a header, two 48-high rows and width 300: the rows
        /// cover y 37–85 and 86–134, the size is 300×136, and 136 is returned.
        /// </summary>
        public int Arrange(int width, int rowHeight) {
            float p = Palette.Scale;
            int top = header != null ? (int)(36 * p) : (int)(1 * p), pad = (int)(1 * p);
            foreach (var row in rows) {
                row.Bounds = new Rectangle(pad, top + (top > pad ? 1 : 0), width - 2 * pad, (int)(rowHeight * p));
                top = row.Bottom;
            }
            Size = new Size(width, top + (int)(2 * p));
            // Clips the card and its children to a rounded rectangle of the scaled Radius.
            using (var path = Palette.Round(new RectangleF(0, 0, Width, Height), Radius * p)) Region = new Region(path);
            Invalidate();
            return Height;
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var g = e.Graphics;
            float p = Palette.Scale;
            if (header != null) using (var font = Palette.Font(9.5f, true))
                Palette.Draw(g, header, font, new Rectangle((int)(16 * p), 0, Width, (int)(36 * p)), Palette.Ink3,
                             TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            using (var rule = new Pen(Palette.Line))
            foreach (var row in rows) if (row.Top > (int)(3 * p)) g.DrawLine(rule, 0, row.Top - 1, Width, row.Top - 1);
        }
    }
}
