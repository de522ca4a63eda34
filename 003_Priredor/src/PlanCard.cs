using System;
using System.Drawing;
using System.Windows.Forms;

namespace Priredor {
    // 选套餐对话框里的一张套餐卡：名称（SVIP 带金色标，在用的带「当前」），选中时显示价格和折月价，下面是好处清单。
    internal sealed class PlanCard : PaintedControl {
        public readonly PlanOption Option;
        public bool Current, Selected;
        /// <summary>The price shown; 0 hides it (only the chosen card shows one).</summary>
        public int Cents;
        /// <summary>"约 ¥33 / 月 · 比月付省 ¥12" under the price; empty for none.</summary>
        public string Line = "";
        public string[] Features = new string[0];
        private const int Pad = 16, TitleH = 24, PriceH = 34, LineH = 18, FeatureH = 22;

        public PlanCard(PlanOption option) {
            Option = option;
            AccessibleRole = AccessibleRole.RadioButton;
            BackColor = Palette.Surface;
        }

        private string Title {
            // The order is the offered name, then the upgrade label, then the plan's own name.
            get { return !string.IsNullOrEmpty(Option.Name) ? Option.Name : Option.Upgrade ? "升级 SVIP" : CardFlow.PlanName(Option.Plan); }
        }

        /// <summary>Logical height: title, price, the monthly line when there is one, the features.</summary>
        public int Needed() {
            // Logical units, scaled in OnPaint. For example, a line and three features give
            // 16+24+6+34+18+10+3×22+16 = 190.
            return Pad + TitleH + 6 + PriceH + (string.IsNullOrEmpty(Line) ? 0 : LineH) + 10 + Features.Length * FeatureH + Pad;
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; Smooth(g); g.Clear(ParentColor);
            // h is the hover amount. sel is 0 or 1, so the blend below goes all the way to the
            // selected colours.
            float k = K, h = H, sel = Selected ? 1 : 0;
            Squeezed(g, .985f);
            var card = new RectangleF(1, 1, Width - 3, Height - 3);
            Palette.Fill(g, card, 14 * k, Motion.Mix(Motion.Mix(Palette.Surface, Palette.RowHover, h), Palette.BlueBg, sel));
            Palette.Stroke(g, card, 14 * k, Selected ? Palette.Blue : Motion.Mix(Palette.Line2, Palette.BlueLine, h), (Selected ? 2 : 1) * k);
            int x = (int)(Pad * k), w = Width - 2 * x, y = (int)(Pad * k);
            var flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            using (var tf = Palette.Font(11.5f, true)) using (var pf = Palette.Font(7.5f, true)) {
                // The measured title width is capped at the inner width, so tags start right after
                // the title and a long title ends in an ellipsis.
                int tw = Math.Min(Palette.Measure(Title, tf).Width + 2, w);
                Palette.Draw(g, Title, tf, new Rectangle(x, y, tw, (int)(TitleH * k)), Palette.Ink, flags);
                float px = x + tw + 6 * k;
                foreach (var tag in new[] { Option.SVIP ? "SVIP" : null, Current ? "当前" : null }) {
                    if (tag == null) continue;
                    var s = Palette.Measure(tag, pf);
                    // Each tag is 16 high, centred in the title row and 12 wider than its text.
                    var r = new RectangleF(px, y + (TitleH * k - 16 * k) / 2, s.Width + 12 * k, 16 * k);
                    Palette.Fill(g, r, 5 * k, tag == "SVIP" ? Palette.Bee : Palette.GreyPill);
                    Palette.Draw(g, tag, pf, Rectangle.Round(r), tag == "SVIP" ? Palette.BeeText : Palette.Ink2, flags | TextFormatFlags.HorizontalCenter);
                    px = r.Right + 6 * k;
                }
            }
            y += (int)((TitleH + 6) * k);
            using (var f = Palette.Font(17f, true))
                Palette.Draw(g, Cents > 0 ? PlanPicker.Yuan(Cents) : PlanPicker.DurationName(Option.Days), f,
                    new Rectangle(x, y, w, (int)(PriceH * k)), Cents > 0 ? Palette.Ink : Palette.Ink3, flags);
            y += (int)(PriceH * k);
            if (!string.IsNullOrEmpty(Line)) {
                using (var f = Palette.Font(8.5f)) Palette.Draw(g, Line, f, new Rectangle(x, y, w, (int)(LineH * k)), Palette.Ink3, flags);
                y += (int)(LineH * k);
            }
            y += (int)(10 * k);
            using (var f = Palette.Font(9.5f))
                foreach (var feature in Features) {
                    Palette.Draw(g, "✓", f, new Rectangle(x, y, (int)(18 * k), (int)(FeatureH * k)), Option.SVIP ? Palette.Bee : Palette.Blue, flags);
                    Palette.Draw(g, feature, f, new Rectangle(x + (int)(22 * k), y, w - (int)(22 * k), (int)(FeatureH * k)), Palette.Ink2, flags);
                    y += (int)(FeatureH * k);
                }
            // Set during painting, so it follows Cents and Features only once the card has been
            // redrawn.
            AccessibleName = Title + (Cents > 0 ? "，" + PlanPicker.Yuan(Cents) : "") + "，" + string.Join("，", Features);
            AccessibleDescription = Selected ? "已选择" : "未选择";
            FocusCue(g, 14 * k);
        }
    }
}
