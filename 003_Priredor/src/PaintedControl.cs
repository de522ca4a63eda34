using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Priredor {
    // 自绘控件的底：双缓冲、可聚焦，悬停和按下各有一个动画值，空格/回车等于点击。
    internal abstract class PaintedControl : Control {
        private readonly Tween hover, press;
        private Color backdrop = Color.Empty;

        protected PaintedControl() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            hover = new Tween(this, 0f);
            press = new Tween(this, 0f);
        }

        /// <summary>Logical-to-device pixel factor the painters multiply their sizes by.</summary>
        public float K { get { return Palette.Scale; } }
        /// <summary>How far the hover highlight has come in, 0..1.</summary>
        public float H { get { return Math.Max(0f, Math.Min(1f, hover.Value)); } }
        /// <summary>The pointer is over the control.</summary>
        public bool Hover { get; private set; }
        /// <summary>How hard the control is pressed, 0..1 (a spring, so it may overshoot on release).</summary>
        protected Tween Pressed { get { return press; } }
        /// <summary>Paints the corners in this colour instead of the control's own BackColor.</summary>
        public Color Backdrop { get { return backdrop; } set { backdrop = value; Invalidate(); } }
        /// <summary>The colour behind the control, which the painters clear to.</summary>
        public Color ParentColor { get { return backdrop.IsEmpty ? BackColor : backdrop; } }

        /// <summary>Whether a press at p shows the pressed look; subclasses narrow it to their hot spots.</summary>
        protected virtual bool CanPress(Point p) { return Enabled; }

        public void Smooth(Graphics g) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        }
        /// <summary>Shrinks what is drawn after it about the centre while pressed, down to scale when fully held.</summary>
        public void Squeezed(Graphics g, float scale) {
            float s = Motion.Held(Pressed.Value, scale);
            if (s == 1f) return;
            g.TranslateTransform(Width / 2f, Height / 2f);
            g.ScaleTransform(s, s);
            g.TranslateTransform(-Width / 2f, -Height / 2f);
        }
        /// <summary>The keyboard focus ring, only when the user navigates with the keyboard.</summary>
        public void FocusCue(Graphics g, float radius) {
            if (!Focused || !ShowFocusCues) return;
            var t = g.Transform; g.ResetTransform();
            Palette.Stroke(g, new RectangleF(1f, 1f, Width - 3f, Height - 3f), radius, Palette.Blue, 2f);
            g.Transform = t;
        }

        protected override void OnMouseEnter(EventArgs e) { Hover = true; hover.To(1, 0.15); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) {
            Hover = false; hover.To(0, 0.25);
            if (press.Target != 0) press.To(0, 0.3, Motion.Spring);
            base.OnMouseLeave(e);
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left && CanPress(e.Location)) press.To(1, 0.08);
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            if (press.Target != 0) press.To(0, 0.3, Motion.Spring);
            base.OnMouseUp(e);
        }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override bool IsInputKey(Keys keyData) { return keyData == Keys.Return || base.IsInputKey(keyData); }
        protected override void OnKeyDown(KeyEventArgs e) {
            if (!e.Handled && Enabled && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)) {
                press.Play(1, 0, 0.3, Motion.Spring);
                OnClick(EventArgs.Empty);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }
    }
}
