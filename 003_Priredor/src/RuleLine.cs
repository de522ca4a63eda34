using System.Drawing;
using System.Windows.Forms;

namespace Priredor {
    // 设密码时的一条规则（「至少 8 位」）：没满足时灰色圆点，满足了变成绿色 ✓。
    internal sealed class RuleLine : Control {
        public bool Met;

        public RuleLine(string text) {
            Text = text;
            // ResizeRedraw matters because the text rectangle depends on Width. Double buffering
            // avoids flicker on every redraw.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            BackColor = Palette.Surface;
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(BackColor);
            float p = Palette.Scale;
            Color tone = Met ? Palette.GreenText : Palette.Ink3;
            var flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            // The text turns bold once the rule is met.
            using (var f = Palette.Font(9f, Met)) {
                Palette.Draw(g, Met ? "✓" : "•", f, new Rectangle(0, 0, (int)(16 * p), Height), tone, flags | TextFormatFlags.HorizontalCenter);
                Palette.Draw(g, Text, f, new Rectangle((int)(20 * p), 0, Width - (int)(20 * p), Height), tone, flags);
            }
            // Met is a plain field, so changing it redraws nothing. The colour and this name
            // change only after the next paint.
            AccessibleName = Text + (Met ? "，已满足" : "，未满足");
        }
    }
}
