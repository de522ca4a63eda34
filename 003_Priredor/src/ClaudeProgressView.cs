/*
 * Draws a card that shows the progress object's state: the source and target names, a row of step
 * circles with connector lines, a segmented bar, one button per label, and a phase-specific body.
 * Set receives each new progress object. It rebuilds the buttons, updates the accessible name and
 * starts or stops the repaint timer. OnResize pins the buttons to the bottom of the panel, and
 * OnPaint walks downward with a running y. Needed adds up the same vertical steps so that a parent
 * can size the panel to fit. Button clicks call Act, which runs the action that the progress
 * object supplies for that label index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace Priredor {
    /// <summary>
    /// 切换 / 充值的过程视图：步骤、进度条、按钮和结果。
    /// 当前状态同时写进 AccessibleName，读屏器能念出来。
    /// </summary>
    internal sealed class ClaudeProgressView : Panel {
        /// <summary>
        /// Button size and vertical spacing in unscaled units, shared by Needed and OnResize so the
        /// reserved height and the placed buttons agree.
        /// </summary>
        private const int ChoiceW = 168, ChoiceH = 34, ChoiceGap = 8;

        /// <summary>
        /// The progress object currently shown; null means the panel paints only its background and
        /// Needed returns 0.
        /// </summary>
        private ClaudeProgress p;
        /// <summary>
        /// Buttons in display order, top first, which is the reverse of the label order in the
        /// progress object.
        /// </summary>
        private readonly List<FlatButton> rows = new List<FlatButton>();
        /// <summary>
        /// Hint text for each button, kept in the same display order as rows so OnPaint can pair
        /// them by index.
        /// </summary>
        private string[] effects = new string[0];
        /// <summary>
        /// Fires every 40 ms while the phase is Busy or Waiting, so the step arc and the waiting
        /// line are repainted.
        /// </summary>
        private readonly Timer tick = new Timer { Interval = 40 };

        public ClaudeProgressView() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Palette.Surface;
            Visible = false;
            AccessibleRole = AccessibleRole.ProgressBar;

            // 等待那一拍：图标转一下，告诉人这活着，不是死屏。
            tick.Tick += delegate {
                // Busy and Waiting are the only phases that animate; any other phase lets the
                // timer stop itself even if Set was never called again.
                if (p != null && (p.Phase == ClaudeProgress.Phases.Busy || p.Phase == ClaudeProgress.Phases.Waiting)) {
                    Invalidate();
                } else {
                    tick.Stop();
                }
            };
        }

        protected override void Dispose(bool disposing) {
            // The timer is created by this control, so it is released with it.
            if (disposing) tick.Dispose();
            base.Dispose(disposing);
        }

        public ClaudeProgress Progress { get { return p; } }

        /// <summary>界面上现在摆着哪些按钮。</summary>
        public string[] Shown { get { return rows.Select(delegate(FlatButton r) { return r.Text; }).ToArray(); } }

        public void Set(ClaudeProgress next) {
            // The old buttons are removed and disposed before new ones are built, so repeated
            // calls never stack controls.
            p = next;
            var labels = p == null ? null : p.Buttons;

            foreach (var r in rows) { Controls.Remove(r); r.Dispose(); }
            rows.Clear();
            // Reset so that, when there are no labels, OnPaint's hint loop draws nothing.
            effects = new string[0];

            if (labels != null) {
                int n = labels.Length;
                // When no effects are given, a blank array of the same length makes every hint
                // null, which OnPaint draws as empty text.
                var fx = p.Effects ?? new string[n];
                effects = new string[n];
                // 倒着摆：最后一个标签在最上面；不止一个按钮时它是主按钮。
                for (int i = 0; i < n; i++) {
                    // Maps display row i to label index at. With 3 labels, row 0 gets label 2, row
                    // 1 gets label 1 and row 2 gets label 0. Act receives the label index, not the
                    // row.
                    int at = n - 1 - i;
                    // Only the top row, which holds the last label, is primary, and only when
                    // there are at least two buttons; a single button stays secondary.
                    var b = new FlatButton(labels[at], i == 0 && n > 1 ? FlatButton.Kind.Primary
                                                                      : FlatButton.Kind.Secondary);
                    b.BackColor = Palette.Surface;
                    b.FontSize = 9.5f;
                    b.Click += delegate { Act(at); };
                    rows.Add(b);
                    Controls.Add(b);
                    // Stored by row so the hint lines up with its button on screen.
                    effects[i] = fx[at];
                }
            }

            // The accessible name is the title plus a comma and a status line. The status line is
            // DoneLine when Done, WorkLine at the current UTC time when Waiting, and Now
            // otherwise.
            AccessibleName = p == null ? "" :
                p.Title + "，" + (p.Phase == ClaudeProgress.Phases.Done ? p.DoneLine
                      : p.Phase == ClaudeProgress.Phases.Waiting ? p.WorkLine(DateTime.UtcNow) : p.Now);

            if (p != null && (p.Phase == ClaudeProgress.Phases.Busy || p.Phase == ClaudeProgress.Phases.Waiting)) tick.Start();
            else tick.Stop();

            // Lays out the new buttons right away instead of waiting for the next size change.
            OnResize(EventArgs.Empty);
            Invalidate();
        }

        /// <summary>
        /// i is a label index. A custom action from the progress object wins; otherwise defaults
        /// apply by phase.
        /// </summary>
        private void Act(int i) {
            if (p == null) return;
            var a = p;
            Action act = a.CustomAct(i);
            // Default mapping when Waiting: label 0 cancels and any other label goes now. When
            // Failed, label 0 dismisses and any other retries. In other phases, without a custom
            // action, a click does nothing.
            if (act == null && a.Phase == ClaudeProgress.Phases.Waiting) act = i == 0 ? a.Cancel : a.GoNow;
            else if (act == null && a.Phase == ClaudeProgress.Phases.Failed) act = i == 0 ? a.Dismiss : a.Retry;
            if (act != null) act();
        }

        // ---------- 尺寸 ----------

        private static int Px(float v) { return (int)Math.Round(v * Palette.Scale); }

        /// <summary>一段文字按当前宽度折行后的高度。</summary>
        private int TextH(string t, Font f, int w) {
            // An empty or null string measures 0. The width is fixed and the height is 0 so the
            // text wraps to w. NoPrefix keeps '&' literal. The same flags are used when drawing,
            // so the measured and drawn heights agree.
            return string.IsNullOrEmpty(t) ? 0
                 : TextRenderer.MeasureText(t, f, new Size(w, 0),
                       TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
        }

        /// <summary>照内容量出这张卡要占的高度。</summary>
        public int Needed(int width) {
            // Each term mirrors a y advance in OnPaint, so changing one side without the other
            // misplaces the body or the buttons.
            if (p == null) return 0;
            // The text width excludes the 20-unit margins on both sides, as in OnPaint.
            int w = width - 2 * Px(20f);
            // Header 18 + 26. Then 14 when Done, or 12 + 28 + 14 for the title otherwise. Then 61
            // + 14 for the steps and 6 + 14 for the bar. At scale 1 that is 149 for Busy and 109
            // for Done.
            int h = Px(18f) + Px(26f) + (p.Phase == ClaudeProgress.Phases.Done ? Px(14f)
                       : Px(12f) + Px(28f) + Px(14f))       // 标题
                  + Px(61f) + Px(14f) + Px(6f) + Px(14f);   // 步骤行 + 进度条
            if (p.Phase == ClaudeProgress.Phases.Done) h += Px(52f);
            else if (p.Phase == ClaudeProgress.Phases.Waiting) h += Px(66f);
            else {
                // Busy and Failed bodies wrap, so their height is measured with the same font
                // sizes OnPaint uses.
                using (var f1 = Palette.Font(11f)) using (var f2 = Palette.Font(10.5f)) {
                    h += TextH(p.Now, f1, w) + Px(6f) + TextH(p.Sub, f2, w);
                }
            }
            int n = p.Buttons == null ? 0 : p.Buttons.Length;
            // The button block is 16 + n·34 + (n−1)·8 + 16. For 2 buttons at scale 1 that is 16 +
            // 68 + 8 + 16 = 108. With no buttons a plain 18-unit bottom margin is kept.
            h += n > 0 ? Px(16f) + n * Px(ChoiceH) + (n - 1) * Px(ChoiceGap) + Px(16f) : Px(18f);
            return h;
        }

        protected override void OnResize(EventArgs e) {
            int bh = Px(ChoiceH), gap = Px(ChoiceGap), left = Px(20f);
            // Buttons stack upward from a 16-unit bottom margin. Math.Max keeps the gap term at
            // zero when there are no rows.
            int y = Height - Px(16f) - rows.Count * bh - Math.Max(0, rows.Count - 1) * gap;
            foreach (var r in rows) { r.Bounds = new Rectangle(left, y, Px(ChoiceW), bh); y += bh + gap; }
            base.OnResize(e);
            Invalidate();
        }

        // ---------- 画 ----------

        private static void Circle(Graphics g, PointF c, float r, Color fill, Color border, float width) {
            // Bounding square of the circle; r is the radius.
            var box = new RectangleF(c.X - r, c.Y - r, 2 * r, 2 * r);
            using (var b = new SolidBrush(fill)) g.FillEllipse(b, box);
            // A width of 0 skips the outline, which callers use for flat filled discs.
            if (width > 0) using (var pen = new Pen(border, width)) g.DrawEllipse(pen, box);
        }

        /// <summary>
        /// Chooses the icon for a step that has not started yet, by flow and by step index.
        /// </summary>
        private static string Glyph(ClaudeProgress.Flows flow, int i) {
            return flow == ClaudeProgress.Flows.Switch
                ? new[] { "\uE7E8", "\uE8AB", "\uE774", "\uE768" }[i]
                : new[] { "\uE8A7", "\uE77B", "\uE74E", "\uE768" }[i];
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            // Cleared to the parent's colour so the area outside the rounded card corners blends
            // with the parent.
            e.Graphics.Clear(Parent != null ? Parent.BackColor : Palette.Bg);
            if (p == null) return;

            float dp = Palette.Scale;

            // 卡片
            var card = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // The card is inset by half a pixel so the 1-pixel stroke falls on pixel centres.
            Palette.Fill(e.Graphics, card, 12f * dp, Palette.Surface);
            Palette.Stroke(e.Graphics, card, 12f * dp, Palette.Line2, 1f);

            int x = Px(20f);
            int w = Width - 2 * x;
            int y = Px(18f);

            // ---------- 头：原账号 ➜ 新账号 ----------
            var now = DateTime.UtcNow;
            using (var fBadge = Palette.Font(7.5f, true))
            using (var fName = Palette.Font(9.5f))
            using (var fNameOn = Palette.Font(9.5f, true)) {
                // hx is the running x for the header. d is the badge diameter.
                int hx = x, d = Px(26f);
                Action<string, bool> one = delegate(string name, bool bold) {
                    Circle(e.Graphics, new PointF(hx + d / 2f, y + d / 2f), d / 2f, Palette.Tile, Palette.Tile, 0);
                    Palette.Draw(e.Graphics, ClaudeProgress.Badge(name), fBadge, new Rectangle(hx, y, d, d),
                        Palette.Ink2, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    hx += d + Px(8f);
                    var f = bold ? fNameOn : fName;
                    // The name width is its measured width, capped at max(40, (w − 100) / 2) so
                    // two names and the arrow fit. With w = 360 the cap is 130, and longer names
                    // are ellipsized.
                    int nw = Math.Min(Palette.Measure(name, f).Width + Px(2f), Math.Max(Px(40f), (w - Px(100f)) / 2));
                    Palette.Draw(e.Graphics, name, f, new Rectangle(hx, y, nw, d),
                        bold ? Palette.Ink : Palette.Ink3, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    hx += nw + Px(10f);
                };
                // Without a source name, only the target is drawn, with no arrow.
                if (!string.IsNullOrEmpty(p.From)) {
                    one(p.From, false);
                    using (var f = Palette.Font(10f, true))
                        Palette.Draw(e.Graphics, "➜", f, new Rectangle(hx, y, Px(18f), d), Palette.Bee,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    hx += Px(28f);
                }
                // The target is always drawn bold, with a fixed fallback caption when it has no
                // name.
                one(string.IsNullOrEmpty(p.To) ? "新号" : p.To, true);
                y += d;
            }

            // ---------- 标题 ----------
            if (p.Phase != ClaudeProgress.Phases.Done) {
                // The title row appears only before Done; these advances match the title terms in
                // Needed.
                y += Px(12f);
                using (var f = Palette.Font(15f, true))
                    Palette.Draw(e.Graphics, p.Title, f, new Rectangle(x, y, w, Px(28f)), Palette.Ink,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                y += Px(28f) + Px(14f);
            } else {
                y += Px(14f);
            }

            // ---------- 步骤 ----------
            var st = p.Steps;
            int n = st.Length;
            // Each step gets an equal column, and its circle is centred in it. With w = 360 and n
            // = 4, col is 90 and the centres sit at x + 45, 135, 225 and 315.
            float col = (float)w / n, r = 17f * dp;
            float cy = y + r;

            // 连线
            for (int i = 0; i < n - 1; i++) {
                // A segment is skipped when the step to its right is still Waiting. It is drawn
                // dark when the step to its left is Done.
                if (p.StateOf(i + 1) == ClaudeStepState.Waiting) continue;   // 还没走到的一段不接线
                // The line runs between the two circles, leaving a 2dp gap at each rim. With x =
                // 20, col = 90 and r = 17 at scale 1, it runs from 84 to 136.
                float x1 = x + col * (i + 0.5f) + r + 2 * dp, x2 = x + col * (i + 1.5f) - r - 2 * dp;
                using (var pen = new Pen(p.StateOf(i) == ClaudeStepState.Done ? Palette.Ink3 : Palette.Line2, 2f * dp))
                    e.Graphics.DrawLine(pen, x1, cy, x2, cy);
            }

            using (var fLabel = Palette.Font(9.5f))
            using (var fLabelOn = Palette.Font(9.5f, true))
            using (var fIcon = Palette.Icons(10.5f))
            using (var fMark = Palette.Font(11f, true)) {
                for (int i = 0; i < n; i++) {
                    var s = p.StateOf(i);
                    // Steps still Waiting are not drawn at all, so only reached steps appear.
                    if (s == ClaudeStepState.Waiting) continue;

                    var c = new PointF(x + col * (i + 0.5f), cy);
                    var lab = Palette.Ink3;
                    bool on = false;

                    switch (s) {
                    case ClaudeStepState.Done:
                        Circle(e.Graphics, c, r, Palette.Tile, Palette.Ink4, 2f * dp);
                        Palette.Draw(e.Graphics, "\uE73E", fIcon, Rectangle.Round(new RectangleF(c.X - r, c.Y - r, 2 * r, 2 * r)),
                            Palette.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                        break;
                    case ClaudeStepState.Now: {
                        // A translucent halo with alpha 38, four units wider than the circle,
                        // marks the current step.
                        Circle(e.Graphics, c, r + 4 * dp, Color.FromArgb(38, Palette.Bee), Palette.Bee, 0);
                        Circle(e.Graphics, c, r, Palette.BlueBg, Palette.Bee, 2f * dp);
                        var br = new RectangleF(c.X - 7 * dp, c.Y - 7 * dp, 14 * dp, 14 * dp);
                        using (var pen = new Pen(Palette.BlueLine, 2f * dp)) e.Graphics.DrawEllipse(pen, br);
                        // 圈圈在转 —— 告诉人「活着」。减弱动效时弧停在原处。
                        float a = Motion.Reduced ? 0 : (float)(Motion.Now * 360 % 360);
                        using (var pen = new Pen(Palette.Bee, 2f * dp) {
                            StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                            e.Graphics.DrawArc(pen, br, a, 100f);
                        }
                        lab = Palette.Ink; on = true;
                        break; }
                    case ClaudeStepState.Hold:
                        Circle(e.Graphics, c, r, Palette.Tile, Palette.Ink4, 2f * dp);
                        Palette.Draw(e.Graphics, "\uE769", fIcon, Rectangle.Round(new RectangleF(c.X - r, c.Y - r, 2 * r, 2 * r)),
                            Palette.Ink2, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                        // Held, current and failed steps use the bold label. Done and
                        // not-yet-started steps use the regular one.
                        lab = Palette.Ink; on = true;
                        break;
                    case ClaudeStepState.Bad:
                        Circle(e.Graphics, c, r, Palette.RedBg, Palette.Red, 2f * dp);
                        Palette.Draw(e.Graphics, "!", fMark, Rectangle.Round(new RectangleF(c.X - r, c.Y - r, 2 * r, 2 * r)),
                            Palette.RedText, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                        lab = Palette.RedText; on = true;
                        break;
                    default:
                        Circle(e.Graphics, c, r, Palette.Field, Palette.Line2, 2f * dp);
                        Palette.Draw(e.Graphics, Glyph(p.Flow, i), fIcon, Rectangle.Round(new RectangleF(c.X - r, c.Y - r, 2 * r, 2 * r)),
                            Palette.Ink3, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                        break;
                    }

                    // The label spans its whole column, just below the circle.
                    Palette.Draw(e.Graphics, st[i], on ? fLabelOn : fLabel,
                        new Rectangle((int)(x + col * i), (int)(cy + r + 7 * dp), (int)col, Px(20f)), lab,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            }

            // Same 61 + 14 advance that Needed reserves for the step row.
            y += Px(61f) + Px(14f);

            // ---------- 进度条 ----------
            var fill = p.Phase == ClaudeProgress.Phases.Failed ? Palette.Red : p.Phase == ClaudeProgress.Phases.Busy ? Palette.Bee : Palette.Ink3;
            float gap = 4f * dp;
            float segW = (w - 3f * gap) / n;
            for (int i = 0; i < n; i++) {
                var s = p.StateOf(i);
                // Done segments are neutral and Waiting segments are blank. All other segments
                // take the phase colour.
                var c = s == ClaudeStepState.Done ? Palette.Ink3 : s == ClaudeStepState.Waiting ? Palette.Field : fill;
                Palette.Fill(e.Graphics, new RectangleF(x + i * (segW + gap), y, segW, 6 * dp), 3 * dp, c);
            }
            y += Px(6f) + Px(14f);

            // ---------- 按钮的说明 ----------
            using (var f = Palette.Font(9f))
                for (int i = 0; i < rows.Count && i < effects.Length; i++) {
                    var b = rows[i].Bounds;
                    Palette.Draw(e.Graphics, effects[i] ?? "", f,
                        new Rectangle(b.Right + Px(12f), b.Y, Width - x - b.Right - Px(12f), b.Height),
                        Palette.Ink3, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                }

            // ---------- 正文 ----------
            if (p.Phase == ClaudeProgress.Phases.Done) {
                // Done body: a 44dp check circle on the left, with the title and line set 56 units
                // in.
                var c = new PointF(x + 22f * dp, y + 22f * dp);
                Circle(e.Graphics, c, 22f * dp, Palette.Tile, Palette.Ink4, 2f * dp);
                using (var f = Palette.Icons(15f))
                    Palette.Draw(e.Graphics, "\uE73E", f, Rectangle.Round(new RectangleF(c.X - 22 * dp, c.Y - 22 * dp, 44 * dp, 44 * dp)),
                        Palette.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                using (var f = Palette.Font(13.5f, true))
                    Palette.Draw(e.Graphics, p.DoneTitle, f, new Rectangle(x + Px(56f), y, w - Px(56f), Px(24f)), Palette.Ink,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                using (var f = Palette.Font(10.5f))
                    Palette.Draw(e.Graphics, p.DoneLine, f, new Rectangle(x + Px(56f), y + Px(26f), w - Px(56f), Px(22f)), Palette.Ink2,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            } else if (p.Phase == ClaudeProgress.Phases.Waiting) {
                var box = new RectangleF(x, y, w, 36 * dp);
                Palette.Fill(e.Graphics, box, 8 * dp, Palette.Tile);
                Palette.Stroke(e.Graphics, box, 8 * dp, Palette.Line2, 1f);
                // WorkLine is evaluated at paint time, so each timer repaint refreshes the text.
                using (var f = Palette.Font(9.5f))
                    Palette.Draw(e.Graphics, "●  " + p.WorkLine(now), f, new Rectangle(x + Px(12f), y, w - Px(24f), Px(36f)), Palette.Ink2,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                using (var f = Palette.Font(10.5f))
                    Palette.Draw(e.Graphics, "它一停下就自动切。", f, new Rectangle(x, (int)(y + 40 * dp), w, Px(24f)), Palette.Ink2,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            } else {
                using (var f = Palette.Font(11f)) {
                    // Heights come from TextH so that this wrapped text takes exactly what Needed
                    // reserved. A null line is drawn as empty.
                    int th = TextH(p.Now, f, w);
                    TextRenderer.DrawText(e.Graphics, p.Now ?? "", f, new Rectangle(x, y, w, th), Palette.Ink,
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                    y += th + Px(6f);
                }
                using (var f = Palette.Font(10.5f)) {
                    int th = TextH(p.Sub, f, w);
                    TextRenderer.DrawText(e.Graphics, p.Sub ?? "", f, new Rectangle(x, y, w, th), Palette.Ink2,
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                }
            }
        }
    }
}
