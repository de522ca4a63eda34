using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Priredor {
    // 手机页（非 SVIP）的开通 SVIP 卡：Gold.Card 的深色渐变底，SVIP 标、标题、三条好处、价格和金色按钮。
    internal sealed class GoldHero : Control {
        public readonly FlatButton Buy = new FlatButton("开通 SVIP", FlatButton.Kind.Gold);
        public string Price = "", PriceNote = "";
        private static readonly string[] Points = { "专属住宅 IP", "手机也能用", "2 台电脑 + 2 部手机" };
        /// <summary>
        /// Sizes are in logical pixels and are multiplied by Palette.Scale when laid out and
        /// painted.
        /// </summary>
        private const int Pad = 20, TopH = 84, PointH = 22, PriceH = 40, ButtonH = 40;

        public GoldHero() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Palette.Bg;
            Buy.BackColor = Gold.Top;
            Controls.Add(Buy);
        }

        /// <summary>Logical height: heading block, one line per point, price, button, paddings.</summary>
        public int Needed() { return Pad + TopH + Points.Length * PointH + 8 + PriceH + 12 + ButtonH + Pad; }

        protected override void OnResize(EventArgs e) {
            float p = Palette.Scale;
            int h = (int)(ButtonH * p);
            // The button sits at the bottom, one padding from the edges. Example at scale 1.5: it
            // is 60 high, 30 in from the sides, with its top at Height − 90.
            Buy.Bounds = new Rectangle((int)(Pad * p), Height - (int)(Pad * p) - h, Width - 2 * (int)(Pad * p), h);
            base.OnResize(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing with the parent's colour first keeps the area outside the rounded card
            // matching what is behind it.
            g.Clear(Parent != null ? Parent.BackColor : Palette.Bg);
            float p = Palette.Scale;
            // The half-pixel offset and the smaller size keep the card's edge inside the control.
            Gold.Card(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 16 * p);
            int x = (int)(Pad * p), w = Width - 2 * x, y = (int)(Pad * p);
            var flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            using (var f = Palette.Font(8.5f, true)) {
                var s = Palette.Measure("SVIP", f);
                var pill = new RectangleF(x, y, s.Width + 12 * p, 20 * p);
                Palette.Fill(g, pill, 10 * p, Palette.Bee);
                Palette.Draw(g, "SVIP", f, Rectangle.Round(pill), Palette.BeeText, flags | TextFormatFlags.HorizontalCenter);
            }
            using (var f = Palette.Font(14f, true))
                Palette.Draw(g, "手机也能用你的专属 IP", f, new Rectangle(x, y + (int)(28 * p), w, (int)(28 * p)), Gold.Text, flags);
            using (var f = Palette.Font(9f))
                Palette.Draw(g, "升级 SVIP，电脑和手机走同一个只属于你的住宅 IP", f, new Rectangle(x, y + (int)(58 * p), w, (int)(20 * p)), Gold.Muted, flags);
            // The 84 of the heading block covers the pill at 0, the title at 28 and the subtitle
            // from 58 to 78.
            y += (int)(TopH * p);
            using (var f = Palette.Font(9.5f))
                foreach (var point in Points) {
                    Palette.Draw(g, "✓", f, new Rectangle(x, y, (int)(18 * p), (int)(PointH * p)), Palette.Bee, flags);
                    Palette.Draw(g, point, f, new Rectangle(x + (int)(22 * p), y, w - (int)(22 * p), (int)(PointH * p)), Gold.Soft, flags);
                    y += (int)(PointH * p);
                }
            y += (int)(8 * p);
            using (var big = Palette.Font(19f, true)) using (var small = Palette.Font(9f)) {
                // An empty price takes no width, so the note starts 4 scaled pixels from the left.
                int pw = Price == "" ? 0 : Palette.Measure(Price, big).Width;
                Palette.Draw(g, Price, big, new Rectangle(x, y, pw, (int)(PriceH * p)), Palette.Bee, flags);
                Palette.Draw(g, PriceNote, small, new Rectangle(x + pw + (int)(4 * p), y + (int)(4 * p), w - pw - (int)(4 * p), (int)(PriceH * p)), Gold.Muted, flags);
            }
            // This is set on every paint, so screen readers get the current price.
            AccessibleName = "SVIP，" + Price + " " + PriceNote;
        }
    }
}
