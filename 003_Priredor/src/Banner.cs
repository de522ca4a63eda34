/*
 * Renders four custom-drawn widgets. Banner and DirectStrip are rounded cards that show a glyph, a
 * message and buttons on the right. Steps draws three numbered circles on a connecting line.
 * InputBox puts a borderless TextBox inside a painted frame with a caption, cue text, an optional
 * show/hide toggle, and a focus or error glow. Every length is multiplied by Palette.Scale. Child
 * bounds are worked out again in OnResize. Each Show method saves its state first and then calls
 * OnResize and Invalidate, so OnPaint only reads fields that are already set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Priredor {
    // 顶部横幅:图标 文案 [续费]。已到期是另一种色调。

    internal sealed class Banner : Card {
        /// <summary>
        /// Neutral takes precedence over Expired in both Show and OnPaint. When neither is set, the
        /// banner uses the amber tones.
        /// </summary>
        public bool Expired, Shown, Neutral;
        public string Message = "";
        /// <summary>
        /// The length of this button's text decides its width in OnResize. That width in turn sets
        /// where the message area ends in OnPaint.
        /// </summary>
        public readonly FlatButton Renew = new FlatButton("续费", FlatButton.Kind.Dark);
        public Banner() {
            Radius = 12;
            Controls.Add(Renew);
        }
        /// <summary>
        /// Picks the fill and border from the flags. For example, Show(true, msg) gives RedBg with
        /// RedLine, and Show(false, msg) gives AmberBg with AmberLine. Renew's BackColor is set to
        /// match Fill so the area around the button blends into the card.
        /// </summary>
        public void Show(bool expired, string message, bool neutral = false) {
            Expired = expired;
            Neutral = neutral;
            Message = message;
            Fill = neutral ? Palette.Surface : expired ? Palette.RedBg : Palette.AmberBg;
            Border = neutral ? Palette.Line2 : expired ? Palette.RedLine : Palette.AmberLine;
            BackColor = Fill;
            Renew.BackColor = Fill;
            Invalidate();
            Renew.Invalidate();
        }
        /// <summary>
        /// Returns early when the text is unchanged, which avoids a relayout. OnResize is called
        /// directly because a new label can change the button's width without any change to the
        /// banner's size.
        /// </summary>
        public void SetAction(string text) {
            if (Renew.Text == text) return;
            Renew.Text = text;
            OnResize(EventArgs.Empty);
            Invalidate();
        }
        protected override void OnResize(EventArgs e) {
            float p = Palette.Scale;
            // Labels longer than two characters get 78 logical px, others get 60. At Scale 1.5 a
            // four-character label is 117 px wide and 42 px tall, placed 15 px from the right edge
            // and centred vertically.
            int w = (int)((Renew.Text.Length > 2 ? 78 : 60) * p);
            Renew.Bounds = new Rectangle(Width - (int)(10 * p) - w, (Height - (int)(28 * p)) / 2, w, (int)(28 * p));
            base.OnResize(e);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var g = e.Graphics;
            float p = Palette.Scale;
            var tone = Neutral ? Palette.Ink2 : Expired ? Palette.RedBanner : Palette.AmberBanner;
            using (var mark = Palette.Icons(10))
                Palette.Draw(g, Neutral ? "\uE946" : Expired ? "\uE783" : "\uE823", mark,
                             new Rectangle((int)(12 * p), 0, (int)(18 * p), Height), tone,
                             TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // The message runs from 38p to 8p left of Renew, because the width Renew.Left - 46p
            // starts at 38p. Moving Renew therefore moves the message's right edge too.
            var text = new Rectangle((int)(38 * p), 0, Renew.Left - (int)(46 * p), Height);
            using (var font = Palette.Font(9)) {
                // Text that fits on one 9pt line is drawn as is. Otherwise it is drawn at 8.5pt
                // with word wrapping and an end ellipsis inside the same rectangle.
                if (Palette.Measure(Message, font).Width <= text.Width)
                    Palette.Draw(g, Message, font, text, tone,
                                 TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                else using (var smaller = Palette.Font(8.5f))   // 自定义开关文案可能极长
                        Palette.Draw(g, Message, smaller, text, tone,
                                     TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            }
        }
    }

    /// <summary>
    /// A neutral strip with two buttons. DirectBarKind.Full hides both buttons and switches the
    /// text and icon to amber tones.
    /// </summary>
    internal sealed class DirectStrip : Card {
        public DirectBarKind Kind;
        public bool Shown;
        public string Message = "";
        public readonly FlatButton Yes = new FlatButton("放行", FlatButton.Kind.Outline);
        public readonly FlatButton No = new FlatButton("以后再说", FlatButton.Kind.Text);
        public DirectStrip() {
            Radius = 12;
            Fill = Palette.Surface;
            Border = Palette.Line2;
            Controls.Add(Yes);
            Controls.Add(No);
        }
        /// <summary>
        /// A null Text becomes an empty message. Guide changes the Yes label, and Full hides both
        /// buttons. Layout runs again after these changes because the visibility of the buttons
        /// affects where the text ends.
        /// </summary>
        public void Show(DirectBarLook look) {
            Kind = look.Kind;
            Message = look.Text ?? "";
            var decided = Kind == DirectBarKind.Full;
            Yes.Visible = No.Visible = !decided;
            Yes.Text = Kind == DirectBarKind.Guide ? "去设置" : "放行";
            Yes.BackColor = No.BackColor = Fill;
            OnResize(EventArgs.Empty);
            Invalidate();
        }
        protected override void OnResize(EventArgs e) {
            float p = Palette.Scale;
            int h = (int)(28 * p), top = (Height - h) / 2;
            // Yes is 58p wide and sits 10p from the right edge, and No is 70p wide and sits 4p to
            // its left. At Scale 1 and Width 400, Yes covers x 332–390 and No covers x 258–328.
            Yes.Bounds = new Rectangle(Width - (int)(10 * p) - (int)(58 * p), top, (int)(58 * p), h);
            No.Bounds = new Rectangle(Yes.Left - (int)(4 * p) - (int)(70 * p), top, (int)(70 * p), h);
            base.OnResize(e);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var g = e.Graphics;
            float p = Palette.Scale;
            var tone = Kind == DirectBarKind.Full ? Palette.AmberBanner : Palette.Ink3;
            using (var mark = Palette.Icons(10))
                Palette.Draw(g, "\uE946", mark, new Rectangle((int)(12 * p), 0, (int)(18 * p), Height), tone,
                             TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // The text stops 8p before No while the buttons are visible. Otherwise, as in the Full
            // case, it runs to 12p from the right edge.
            int textRight = Yes.Visible ? No.Left - (int)(8 * p) : Width - (int)(12 * p);
            using (var font = Palette.Font(9))
                TextRenderer.DrawText(g, Message, font,
                                      new Rectangle((int)(38 * p), 0, textRight - (int)(38 * p), Height),
                                      Kind == DirectBarKind.Full ? Palette.AmberText : Palette.Ink2,
                                      TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }

    // ======================================= 控件:步骤条/输入框 =======================================

    internal sealed class Steps : Control {
        /// <summary>
        /// Each row holds a circle label, a title and a caption. OnPaint reads exactly three rows
        /// of three strings each, so any table assigned to Items needs at least that much.
        /// </summary>
        public static readonly string[][] Phone = {
            new[] { "1", "安装小火箭", "外区 App Store 搜 Shadowrocket" },
            new[] { "2", "扫这个码", "小火箭右上角扫码" },
            new[] { "3", "打开开关", "选「我的专属家宽」" },
        };
        public static readonly string[][] Android = {
            new[] { "1", "安装 v2rayNG", "官方开源发布页下载" },
            new[] { "2", "扫这个码", "右上角「+」→ 扫描二维码" },
            new[] { "3", "点连接", "右下角圆形按钮" },
        };
        public static readonly string[][] Claude = {
            new[] { "1", "添加 Claude 账号", "每个号走自己的线路" },
            new[] { "2", "切换到这个号", "换进它的登录和线路" },
            new[] { "3", "打开 Claude", "在 Claude 里登录这个号" },
        };
        public string[][] Items;
        /// <summary>
        /// Switches the circle label to the icon font, so the first entry of each row can be a
        /// glyph instead of a digit.
        /// </summary>
        public bool IconSteps;
        public Steps(string[][] items = null) {
            Items = items ?? Phone;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Palette.Surface;
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Palette.Surface);
            float p = Palette.Scale;
            // Each step is centred in one third of the width. The line runs from the first centre
            // to the third at half the circle height. With Width 300 at Scale 1, the centres are
            // 50, 150 and 250, and the line is drawn at y 12.
            float slot = Width / 3f, top = 24 * p;
            using (var line = new Pen(Palette.BlueLine, 2 * p))
                g.DrawLine(line, slot / 2, top / 2, slot * 2.5f, top / 2);
            for (int i = 0; i < 3; i++) {
                float cx = slot * i + slot / 2;
                // A surface-coloured disc 4p larger than the circle is drawn first. It erases the
                // line around each circle, which leaves a small gap ring before the blue circle is
                // painted on top.
                using (var knock = new SolidBrush(Palette.Surface))
                    g.FillEllipse(knock, cx - top / 2 - 4 * p, -4 * p, top + 8 * p, top + 8 * p);
                using (var circle = new SolidBrush(Palette.Blue))
                    g.FillEllipse(circle, cx - top / 2, 0, top, top);
                using (var font = IconSteps ? Palette.Icons(9) : Palette.Font(9, true))
                    Palette.Draw(g, Items[i][0], font, new Rectangle((int)(cx - top / 2), 0, (int)top, (int)top),
                                 Palette.OnAccent,
                                 TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                using (var bold = Palette.Font(10, true))
                    Palette.Draw(g, Items[i][1], bold, new Rectangle((int)(slot * i), (int)(top + 6 * p), (int)slot, (int)(20 * p)),
                                 Palette.Ink,
                                 TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // The caption is inset 4p on each side and is 36p high. It word-wraps, and
                // NoPrefix makes an ampersand show literally.
                using (var small = Palette.Font(9))
                    TextRenderer.DrawText(g, Items[i][2], small,
                        new Rectangle((int)(slot * i) + (int)(4 * p), (int)(top + 26 * p), (int)slot - (int)(8 * p), (int)(36 * p)),
                        Palette.Ink3, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }
        }
    }

    internal sealed class InputBox : Panel {
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, string lParam);

        public readonly TextBox Box;
        private readonly Label caption;
        private readonly FlatButton reveal;
        private readonly Panel frame;
        /// <summary>
        /// The colour of whatever lies behind the control. The panel, the caption, and the frame's
        /// cleared corners all use it, so the rounded field blends into its parent.
        /// </summary>
        private readonly Color surface;
        private bool error;
        public InputBox(string title, string placeholder, bool secure = false, Color? surface = null) {
            Box = new TextBox { BorderStyle = BorderStyle.None, Font = Palette.Font(11) };
            frame = new Panel();
            // 放在卡片上时由调用方传入卡面色,默认用 Bg
            this.surface = surface ?? Palette.Bg;
            frame.BackColor = this.surface;
            BackColor = this.surface;
            caption = new Label { Text = title, Font = Palette.Font(9, true), ForeColor = Palette.Ink2,
                                  AutoSize = true, BackColor = this.surface };
            Box.UseSystemPasswordChar = secure;
            Box.AccessibleName = title;   // cue-as-label:有值时占位字那一行没有了
            Box.BackColor = Palette.Field;
            Box.ForeColor = Palette.Ink;
            // Sent on HandleCreated because the message needs a window handle, and it is sent
            // again whenever the handle is recreated. wParam 1 keeps the cue visible while the box
            // has focus.
            Box.HandleCreated += (s, e) => SendMessage(Box.Handle, 0x1501, (IntPtr)1, placeholder);   // EM_SETCUEBANNER
            if (secure) {
                reveal = new FlatButton("显示", FlatButton.Kind.Link) {
                    BackColor = Palette.Field, Backdrop = Palette.Field, TabStop = false };
                // Toggles the mask, flips the label to match, and returns focus to the box so
                // typing continues there.
                reveal.Click += (s, e) => { Box.UseSystemPasswordChar = !Box.UseSystemPasswordChar;
                                            reveal.Text = Box.UseSystemPasswordChar ? "显示" : "隐藏"; Box.Focus(); };
                frame.Controls.Add(reveal);
            }
            frame.Controls.Add(Box);
            Controls.Add(caption);
            Controls.Add(frame);
            // focus.Value is read in the frame's Paint as the glow level. The GotFocus and
            // LostFocus handlers below drive it toward 1 or 0 over 0.25.
            var focus = new Tween(frame, 0f);
            frame.Paint += (s, e) => {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(this.surface);
                // While an error is set, the glow is full whatever the focus state.
                float p = Palette.Scale, glow = error ? 1f : focus.Value;
                // The field shape is inset by 1 and is 3 smaller than the frame, so the 1.5p
                // border stroke stays inside the panel.
                var shape = new RectangleF(1, 1, frame.Width - 3, frame.Height - 3);
                Palette.Fill(g, shape, 10 * p, Palette.Field);
                var tone = error ? Palette.Red : Palette.Blue;
                // The inner halo's alpha scales with the glow. At glow 0.5 it is 23, and at glow 0
                // it is skipped entirely.
                if (glow > 0) Palette.Stroke(g, RectangleF.Inflate(shape, -2.5f * p, -2.5f * p),
                                             8 * p, Color.FromArgb((int)(46 * glow), tone), 3 * p);
                // The border colour moves from Line2 toward blue (or red on error) as the glow
                // rises.
                Palette.Stroke(g, shape, 10 * p, Motion.Mix(Palette.Line2, tone, glow), 1.5f * p);
            };
            Box.GotFocus += (s, e) => focus.To(1, 0.25);
            Box.LostFocus += (s, e) => focus.To(0, 0.25);
            frame.Click += (s, e) => Box.Focus();
            // Any edit clears the error highlight.
            Box.TextChanged += (s, e) => Error = false;
        }
        public string Caption { get { return caption.Text; } set { caption.Text = value; } }
        public string Value { get { return Box.Text; } set { Box.Text = value; } }
        public bool Error {
            get { return error; }
            // The setter does nothing when the value is unchanged, so the frame is only repainted
            // on a real change.
            set { if (error == value) return; error = value; frame.Invalidate(); }
        }
        protected override bool ScaleChildren { get { return false; } }   // 子件定位走逻辑像素
        /// <summary>
        /// For secure inputs, this also masks the text again and resets the toggle label.
        /// </summary>
        public void Clear() { Box.Clear(); if (reveal != null) { Box.UseSystemPasswordChar = true; reveal.Text = "显示"; } }
        protected override void OnResize(EventArgs e) {
            float p = Palette.Scale;
            caption.Location = new Point(0, 0);
            int gap = (int)(20 * p);
            // The frame starts 20p down, which leaves room for the caption at the top left.
            frame.Bounds = new Rectangle(0, gap, Width, Height - gap);
            int rw = reveal != null ? (int)(40 * p) : 0;
            if (reveal != null) reveal.Bounds = new Rectangle(frame.Width - (int)(12 * p) - rw, (frame.Height - (int)(22 * p)) / 2, rw, (int)(22 * p));
            // The box is centred vertically and inset 12p on each side. It loses the reveal width
            // plus a 6p gap, with a floor of 10. At Scale 1 and Width 300, reveal sits at x 248
            // and the box is 230 wide.
            Box.Bounds = new Rectangle((int)(12 * p), (frame.Height - Box.PreferredHeight) / 2,
                                       Math.Max(10, frame.Width - (int)(24 * p) - rw - (rw > 0 ? (int)(6 * p) : 0)), Box.PreferredHeight);
            base.OnResize(e);
        }
    }
}
