using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Priredor {
    // 付款对话框上的圆章：一块实心圆，中间一个字（「支」）或图标（✓ / 等待）。
    internal sealed class Disc : Control {
        public Color Fill = Palette.Blue;
        public string Glyph = "";
        /// <summary>Glyph is an icon-font codepoint rather than a character of text.</summary>
        public bool IconFont;

        public Disc() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : Palette.Surface);
            int d = System.Math.Min(Width, Height) - 1;
            var r = new RectangleF((Width - d) / 2f, (Height - d) / 2f, d, d);
            using (var b = new SolidBrush(Fill)) g.FillEllipse(b, r);
            // The glyph takes about a third of the disc: 52 px gives an 18 pt 「支」, 72 px a 24 pt tick.
            float size = d / Palette.Scale * (IconFont ? 0.33f : 0.34f);
            using (var f = IconFont ? Palette.Icons(size) : Palette.Font(size, true))
                Palette.Draw(g, Glyph, f, Rectangle.Round(r), Palette.OnAccent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
