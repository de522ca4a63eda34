using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Priredor {
    // 账号页的流量卡（110 高）：左边用量环，右边 已用/共、重置说明、一行到期和专属 IP。
    // 免费版没有额度，环换成流量图标。
    internal sealed class TrafficCard : Card {
        /// <summary>Used over limit; may be NaN or infinite when the limit is 0.</summary>
        public double Fraction;
        /// <summary>
        /// An empty Reset or Facts takes no line and no gap in the layout.
        /// </summary>
        public string Main = "", Reset = "", Facts = "";
        public bool NoRing;

        public TrafficCard() { BackColor = Palette.Bg; }

        /// <summary>The share of the ring drawn: 0..1; a used-up or limitless quota (∞) is a full ring, 0/0 an empty one.</summary>
        public static float Filled(double fraction) {
            // Needed before clamping: Math.Min and Math.Max return NaN when given NaN, so 0/0
            // would pass through.
            if (double.IsNaN(fraction)) return 0f;
            // +∞ clamps to 1 (full ring), a negative fraction to 0.
            return (float)Math.Max(0, Math.Min(1, fraction));
        }
        /// <summary>Blue while there is room, amber from 80% (the quota's "nearly used"), red once used up.</summary>
        public static Color RingColor(double fraction) {
            float f = Filled(fraction);
            // From the clamped share: 0.85 is amber, 1.2 and ∞ are red, NaN is blue.
            return f >= 1 ? Palette.Red : f >= 0.8f ? Palette.Amber : Palette.Blue;
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float p = Palette.Scale, d = 72 * p;
            // A 72 px ring at scale 1, 18 px from the left, centred vertically.
            var ring = new RectangleF(18 * p, (Height - d) / 2, d, d);
            if (NoRing) {
                // Inset 14 px on each side, leaving a 44 px tile at scale 1.
                var tile = RectangleF.Inflate(ring, -14 * p, -14 * p);
                Palette.Fill(g, tile, 12 * p, Palette.BlueBg);
                using (var f = Palette.Icons(17)) Palette.Draw(g, "\uEC4A", f, Rectangle.Round(tile), Palette.Blue,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            } else {
                float w = 7 * p, used = Filled(Fraction);
                // Inset by half the pen width so the stroke stays inside the 72 px box.
                var track = RectangleF.Inflate(ring, -w / 2, -w / 2);
                using (var pen = new Pen(Palette.Tile, w)) g.DrawEllipse(pen, track);
                // Starts at the top (-90°), clockwise; a tiny share still draws at least 1°, so
                // the round caps show a dot.
                if (used > 0) using (var pen = new Pen(RingColor(Fraction), w) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(pen, track, -90, Math.Max(1f, 360 * used));
                // From the clamped share: 1.5 shows 100%, 0.004 shows 0%, NaN shows 0%.
                using (var f = Palette.Font(11, true))
                    Palette.Draw(g, (int)Math.Round(used * 100) + "%", f, Rectangle.Round(ring), Palette.Ink,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }
            int x = (int)(ring.Right + 18 * p), right = Width - (int)(16 * p);
            using (Font mf = Palette.Font(12.5f, true), rf = Palette.Font(9f), ff = Palette.Font(8.5f)) {
                int mh = Palette.Measure(Main, mf).Height, rh = Reset != "" ? Palette.Measure(Reset, rf).Height : 0,
                    fh = Facts != "" ? Palette.Measure(Facts, ff).Height : 0, gap = (int)(4 * p);
                // Gaps count only between lines present: Height 110, mh 22, rh 16, no Facts, gap 4
                // gives y = (110 − 22 − 16 − 4) / 2 = 34.
                int y = (Height - mh - rh - fh - (rh > 0 ? gap : 0) - (fh > 0 ? gap : 0)) / 2;
                var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                // Red only for a used-up quota with a ring; the free plan's line stays in ink.
                Palette.Draw(g, Main, mf, new Rectangle(x, y, right - x, mh), Filled(Fraction) >= 1 && !NoRing ? Palette.RedText : Palette.Ink, flags);
                y += mh + gap;
                if (rh > 0) { Palette.Draw(g, Reset, rf, new Rectangle(x, y, right - x, rh), Palette.Ink3, flags); y += rh + gap; }
                if (fh > 0) Palette.Draw(g, Facts, ff, new Rectangle(x, y, right - x, fh), Palette.Ink4, flags);
            }
            AccessibleName = Main + "，" + Reset + "，" + Facts;
        }
    }
}
