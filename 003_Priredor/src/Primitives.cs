/*
 * Draws the painted cards and rows of a list-style screen: selectable line cards with a locked
 * upgrade state, a current-line summary card with an action link, settings rows with an icon tile,
 * and label/value rows. Each painted control lays itself out from the right edge inward. A running
 * x starts at the right margin, and each right-side piece is placed ending at x, after which x
 * moves past it plus a gap. The text column then gets whatever is left between a fixed left offset
 * and x. All sizes are multiplied by the scale factor K, or by Palette.Scale in KvRow. LineRow
 * chooses between its three events from Locked and the change-IP hit area. It starts its selection
 * animation from paint by comparing the tween's target with the current Selected state.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Priredor {
    /// <summary>A line card. Three states (idle / selected / SVIP-locked), a coloured tag and badge,
    /// and a spring "tick" that scales the selection dot.</summary>
    internal sealed class LineRow : PaintedControl {
        public readonly string Key;
        public string Title = "", Desc = "", IP = "", UpgradeText = "升级 SVIP";
        public bool ShowTag;
        public bool Selected;
        public bool Locked;
        /// <summary>
        /// When set, the colours of an unselected, unlocked card are mixed 40% toward
        /// Palette.Surface through the dc helper in OnPaint.
        /// </summary>
        public bool Dimmed;
        /// <summary>The card still reads but won't take a click.</summary>
        public bool Inert;
        /// <summary>
        /// Upgrade is raised only while Locked. Pick is raised only while not Locked and Enabled.
        /// </summary>
        public event EventHandler Upgrade, Pick;
        public bool ChangeIP;
        /// <summary>The small "换 IP" button on the card. Its own event, so choosing the line itself
        /// (<see cref="Pick"/>) and re-rolling its address are never one click.</summary>
        public event EventHandler ChangeIPClick;
        /// <summary>
        /// Shared by the click hit test and by paint, so the drawn button and the clickable area
        /// stay identical. It sits left of the selection ring: a 12 right margin, then the 20 ring,
        /// then a 12 gap, then 58 of width. At K=1, Width=400 and Height=64, that gives x=298,
        /// y=18, 58×28.
        /// </summary>
        internal Rectangle ChangeIPRect {
            get {
                float s = K;
                int w = (int)(58 * s), h = (int)(28 * s);
                return new Rectangle(Width - (int)(12 * s) - (int)(20 * s) - (int)(12 * s) - w,
                                     (Height - h) / 2, w, h);
            }
        }
        public char Icon = '\uE80F'; // Wifi
        /// <summary>Whether this line was reported by the API at all.</summary>
        public bool Listed = true;
        public LineBadge Badge;
        /// <summary>
        /// Null hides the latency readout and leaves it out of the accessible name.
        /// </summary>
        public int? LatencyMs;
        public LineSpeed Speed;
        /// <summary>
        /// sel holds selection progress from 0 to 1 and drives the fill, stroke and tile colours.
        /// pop drives the radius of the inner dot.
        /// </summary>
        private readonly Tween sel, pop;
        /// <summary>
        /// Stays false until the first paint finishes, so the state the card is created with
        /// appears without animation.
        /// </summary>
        private bool painted;

        public LineRow(string key) {
            Key = key;
            AccessibleRole = AccessibleRole.RadioButton;
            sel = new Tween(this, 0);
            pop = new Tween(this, 1);
        }

        /// <summary>
        /// Refuses a press at any point of a locked or inert card. The point itself is not
        /// examined.
        /// </summary>
        protected override bool CanPress(Point p) { return !Locked && !Inert; }

        /// <summary>
        /// A locked card draws no ring, change-IP button or IP, so this 86-wide button takes the
        /// right edge directly, with a 12 margin, centred vertically.
        /// </summary>
        private Rectangle UpgradeRect {
            get {
                float s = K;
                int w = (int)(86 * s), h = (int)(28 * s);
                return new Rectangle(Width - (int)(12 * s) - w, (Height - h) / 2, w, h);
            }
        }
        /// <summary>
        /// Locked is tested first, so the change-IP area is ignored on a locked card. On such a
        /// card, a click outside the upgrade button does nothing. The change-IP test comes before
        /// Pick, so a click on that button never also picks the line.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e) {
            if (Locked) {
                if (UpgradeRect.Contains(e.Location) && Upgrade != null) Upgrade(this, e);
            } else if (ChangeIP && ChangeIPRect.Contains(e.Location)) {
                if (ChangeIPClick != null) ChangeIPClick(this, e);
            }
            else if (Enabled && Pick != null) Pick(this, e);
            base.OnMouseClick(e);
        }
        /// <summary>
        /// Space or Enter on a locked card raises Upgrade without any position test. The keyboard
        /// has no path to ChangeIPClick. Handled is set so the base handler does not also see the
        /// key.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) {
                if (Locked) { if (Upgrade != null) Upgrade(this, e); }
                else if (Enabled && Pick != null) Pick(this, e);
                e.Handled = true;
            } else base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; Smooth(g); g.Clear(ParentColor);
            float k = K;
            bool on = Selected && !Locked;
            RectangleF card = new RectangleF(.75f, .75f, Width - 2, Height - 2);

            // The animation starts only when the desired state differs from the tween's target, so
            // repeated paints do not restart it. Selecting also replays pop; deselecting only
            // moves sel back.
            if (sel.Target != (on ? 1 : 0)) {
                // Before the first paint the selection snaps instead of animating.
                if (painted) { sel.To(on ? 1 : 0); if (on) pop.Play(.2f, 1, .50, Motion.Spring); }
                else sel.Snap(on ? 1 : 0);
            }
            painted = true;
            // Hover is forced to 0 on locked or inert cards, so they never light up under the
            // mouse.
            float p = sel.Value, hov = Locked || Inert ? 0 : H;

            Squeezed(g, .985f);
            // Mixes toward Palette.Surface. It is 0 for a selected or locked card, so dc then
            // returns colours unchanged.
            float dim = Dimmed && !on && !Locked ? .4f : 0;
            Func<Color, Color> dc = c => Motion.Mix(c, Palette.Surface, dim);
            // The colour is built in layers: surface, then hover tint by hov, then the blue
            // background by p. A locked card uses the flat Palette.Locked colour instead.
            Palette.Fill(g, card, 14 * k, Locked ? Palette.Locked
                : Motion.Mix(Motion.Mix(Palette.Surface, Palette.RowHover, hov), Palette.BlueBg, p));
            // The border width grows from 1k to 2k as p goes from 0 to 1. The rectangle is inset
            // by half a pixel times p, so the thicker line stays inside the card.
            Palette.Stroke(g, RectangleF.Inflate(card, -.5f * k * p, -.5f * k * p), 14 * k,
                Motion.Mix(Motion.Mix(Palette.Line, Palette.BlueLine, hov), Palette.Blue, p), (1 + p) * k);

            RectangleF tile = new RectangleF(12 * k, (Height - 36 * k) / 2, 36 * k, 36 * k);
            Palette.Fill(g, tile, 10 * k, Motion.Mix(dc(Palette.Tile), Palette.Blue, p));
            using (Font f = Palette.Icons(12)) Palette.Draw(g, Locked ? "\uE72E" : Icon.ToString(), f,
                Rectangle.Round(tile), Locked ? Palette.Ink4 : Motion.Mix(dc(Palette.Ink2), Palette.OnAccent, p),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

            // tx is the fixed left edge of the text column. x walks leftward from the right margin
            // as each right-side element is placed.
            int tx = (int)(60 * k), x = Width - (int)(12 * k);
            if (!Locked) {
                // A 20k circle flush with the right margin, matching the offsets assumed by
                // ChangeIPRect.
                float rr = 20 * k; RectangleF ring = new RectangleF(x - rr, (Height - rr) / 2, rr, rr);
                if (on) {
                    using (SolidBrush b = new SolidBrush(Palette.Blue)) g.FillEllipse(b, ring);
                    // The dot's radius follows pop. At pop=1 and K=1 the dot is 8 across inside
                    // the 20 ring.
                    float d = 4 * k * pop.Value;
                    using (SolidBrush b = new SolidBrush(Palette.OnAccent)) g.FillEllipse(b, ring.X + ring.Width / 2 - d, ring.Y + ring.Height / 2 - d, 2 * d, 2 * d);
                } else using (Pen pen = new Pen(dc(Palette.Line2), 2 * k)) g.DrawEllipse(pen, RectangleF.Inflate(ring, -k, -k));
                // At K=1 and Width=400, ring.X is 368, so x becomes 356. That equals
                // ChangeIPRect's right edge, 298+58.
                x = (int)(ring.X - 12 * k);

                if (ChangeIP) {
                    Rectangle r = ChangeIPRect;
                    Palette.Fill(g, r, 8 * k, Palette.Surface);
                    Palette.Stroke(g, r, 8 * k, Palette.Line2, 1 * k);
                    using (Font f = Palette.Font(9, true))
                        Palette.Draw(g, "换 IP", f, r, Palette.Ink,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                    x = r.X - (int)(12 * k);
                }

                using (Font f = Palette.Mono(8.5f)) {
                    // The measured width plus 2 is used, and the text is right-aligned, so the IP
                    // ends exactly at x.
                    int w = Palette.Measure(IP, f).Width + 2;
                    Palette.Draw(g, IP, f, new Rectangle(x - w, 0, w, Height), dc(Palette.Ink3),
                        TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                    x -= w + (int)(12 * k);
                }
            } else {
                // The upgrade button takes the place of the ring, the change-IP button and the IP.
                Rectangle cta = UpgradeRect;
                Palette.Fill(g, cta, 8 * k, Palette.Bee);
                using (Font f = Palette.Font(9, true))
                    Palette.Draw(g, UpgradeText, f, cta, Palette.OnAccent,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                x = cta.X - (int)(12 * k);
            }

            using (Font tf = Palette.Font(10.5f, true), df = Palette.Font(9f))
            {
                // The title and description stack with a 1k gap, and the pair is centred
                // vertically.
                int th = Palette.Measure(Title, tf).Height, dh = Palette.Measure(Desc, df).Height;
                int ty = (Height - th - dh - (int)(1 * k)) / 2;
                // The title's width is capped at the free space x - tx, so a long title ends in an
                // ellipsis. The tag and badge then start just after it.
                int tw = Math.Min(Palette.Measure(Title, tf).Width + 2, x - tx);
                int right = tx;
                Palette.Draw(g, Title, tf, new Rectangle(right, ty, tw, th),
                    Locked ? Palette.Ink4 : dc(Palette.Ink), TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                // bx is where the badge starts. When the tag is shown, the tag is drawn at
                // tx+tw+6k with width s.Width+12k. Adding s.Width+18k therefore leaves a 6k gap
                // after the tag.
                float bx = right + tw + 6 * k;
                if (ShowTag && !Locked) {
                    using (Font f = Palette.Font(7.5f, true)) {
                        Size s = Palette.Measure("专属", f);
                        bx += s.Width + 18 * k;
                    }
                }
                if (Badge != LineBadge.None && !Locked) using (Font f = Palette.Font(7.5f, true)) {
                    // Recommended and Full have their own texts and colours. Any other badge value
                    // except None takes the third pair.
                    string t = Badge == LineBadge.Recommended ? "推荐" : Badge == LineBadge.Full ? "已满" : "最空";
                    Size s = Palette.Measure(t, f);
                    RectangleF r = new RectangleF(bx, ty + (th - 16 * k) / 2f, s.Width + 12 * k, 16 * k);
                    Palette.Fill(g, r, 5 * k, Badge == LineBadge.Recommended ? Palette.GreenText : Badge == LineBadge.Full ? Palette.RedPill : Palette.GreenPill);
                    Palette.Draw(g, t, f, Rectangle.Round(r), Badge == LineBadge.Recommended ? Palette.BeeText : Badge == LineBadge.Full ? Palette.RedText : Palette.GreenText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                }
                if (ShowTag && !Locked) using (Font f = Palette.Font(7.5f, true)) {
                    Size s = Palette.Measure("专属", f);
                    RectangleF r = new RectangleF(tx + tw + 6 * k, ty + (th - 16 * k) / 2f, s.Width + 12 * k, 16 * k);
                    Palette.Fill(g, r, 5 * k, Palette.Bee);
                    Palette.Draw(g, "专属", f, Rectangle.Round(r), Palette.BeeText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                }
                int dx = tx;
                // The latency readout opens the second line, coloured by DisplayLook.Tone. dx
                // advances by its width, so the speed readout and the description follow it. For
                // 42 the text is "● 42 ms  ·  ".
                if (LatencyMs.HasValue && !Locked) using (Font f = Palette.Mono(8.5f)) {
                    Color c = DisplayLook.Tone(LatencyMs.Value) == LatencyTone.Good ? Palette.GreenText
                            : DisplayLook.Tone(LatencyMs.Value) == LatencyTone.Fair ? Palette.AmberText : Palette.RedText;
                    string t = "● " + LatencyMs.Value + " ms  ·  ";
                    int w = Palette.Measure(t, f).Width;
                    Palette.Draw(g, t, f, new Rectangle(dx, ty + th + (int)(1 * k), w + 2, dh),
                        dc(c), TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                    dx += w;
                }
                // Colour carries the reading a bandwidth figure alone cannot.
                if (Speed != null && !Locked) using (Font f = Palette.Mono(8.5f)) {
                    Color c = Speed.Tone == LatencyTone.Good ? Palette.GreenText
                            : Speed.Tone == LatencyTone.Fair ? Palette.AmberText : Palette.RedText;
                    string t = Speed.Text + "  ·  ";
                    int w = Palette.Measure(t, f).Width;
                    Palette.Draw(g, t, f, new Rectangle(dx, ty + th + (int)(1 * k), w + 2, dh),
                        dc(c), TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                    dx += w;
                }
                // The description gets whatever width remains between dx and x, and is cut with an
                // ellipsis.
                Palette.Draw(g, Desc, df, new Rectangle(dx, ty + th + (int)(1 * k), x - dx, dh),
                    Locked ? Palette.Ink4 : dc(Palette.Ink3), TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
            // Rebuilt on every paint, so the accessible name follows field changes only once the
            // card has been repainted.
            AccessibleName = Title + "，" + (LatencyMs.HasValue ? LatencyMs.Value + " 毫秒，" : "")
                           + (Speed != null ? Speed.Text + "，" : "") + Desc;
            AccessibleDescription = on ? "已选择" : (Locked ? UpgradeText : "未选择");
            FocusCue(g, 14 * k);
        }
    }

    /// <summary>Current-line card: circuit glyph tile, right-side action link.</summary>
    internal sealed class CurrentLine : PaintedControl {
        public string Title = "", Desc = "", Action = "更换";
        public char Icon = '\uE80F'; // Wifi
        public bool ShowTag;

        /// <summary>
        /// Unlike LineRow, this card has no click routing of its own in this code.
        /// </summary>
        public CurrentLine() { AccessibleRole = AccessibleRole.PushButton; }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; Smooth(g); g.Clear(ParentColor);
            // h is the hover amount. It tints the fill and border and nudges the chevron.
            float k = K, h = H;
            RectangleF card = new RectangleF(.75f, .75f, Width - 2, Height - 2);
            Squeezed(g, .985f);
            Palette.Fill(g, card, 14 * k, Motion.Mix(Palette.Surface, Palette.RowHover, h));
            Palette.Stroke(g, card, 14 * k, Motion.Mix(Palette.Line, Palette.BlueLine, h), 1 * k);

            RectangleF tile = new RectangleF(16 * k, (Height - 40 * k) / 2, 40 * k, 40 * k);
            Palette.Fill(g, tile, 11 * k, Palette.BlueBg);
            Palette.Stroke(g, tile, 11 * k, Color.FromArgb(150, Palette.BlueLine), 1);
            using (Font f = Palette.Icons(13)) Palette.Draw(g, Icon.ToString(), f, Rectangle.Round(tile), Palette.Blue,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

            // tx is the text column's left edge, and x walks leftward from the right margin.
            int tx = (int)(70 * k), x = Width - (int)(16 * k);
            using (Font ff = Palette.Font(10, true)) {
                using (Font ic = Palette.Icons(8)) {
                    int cw = Palette.Measure("\uE76C", ic).Width;
                    // The chevron shifts right by up to 2k as the hover amount rises. The action
                    // text stays fixed, 4k to the chevron's left.
                    Palette.Draw(g, "\uE76C", ic, new Rectangle(x - cw + (int)(2 * k * h), 0, cw, Height), Palette.Blue,
                        TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                    x -= cw + (int)(4 * k);
                }
                int ew = Palette.Measure(Action, ff).Width + 2;
                Palette.Draw(g, Action, ff, new Rectangle(x - ew, 0, ew, Height), Palette.Blue,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                x -= ew + (int)(12 * k);
            }
            using (Font head = Palette.Font(8.5f), tf = Palette.Font(11, true), df = Palette.Font(9f)) {
                int hh = Palette.Measure("当前线路", head).Height, th = Palette.Measure(Title, tf).Height, dh = Palette.Measure(Desc, df).Height;
                // Three lines are stacked with no gap and centred as a block: a fixed heading, the
                // title, and the description.
                int ty = (Height - hh - th - dh) / 2;
                Palette.Draw(g, "当前线路", head, new Rectangle(tx, ty, x - tx, hh), Palette.Ink4, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                // The title's width is capped at the free space so the tag can follow it directly.
                int w = Math.Min(Palette.Measure(Title, tf).Width + 2, x - tx);
                Palette.Draw(g, Title, tf, new Rectangle(tx, ty + hh, w, th), Palette.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                if (ShowTag) using (Font f = Palette.Font(7.5f, true)) {
                    Size s = Palette.Measure("专属", f); RectangleF r = new RectangleF(tx + w + 6 * k, ty + hh + (th - 16 * k) / 2f, s.Width + 12 * k, 16 * k);
                    Palette.Fill(g, r, 5 * k, Palette.Bee);
                    Palette.Draw(g, "专属", f, Rectangle.Round(r), Palette.BeeText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                }
                Palette.Draw(g, Desc, df, new Rectangle(tx, ty + hh + th, x - tx, dh), Palette.Ink3, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
            // Rebuilt on every paint, so it reflects the fields as of the last repaint.
            AccessibleName = "当前线路：" + Title + "，" + Desc + "。" + Action;
            FocusCue(g, 14 * k);
        }
    }

    /// <summary>Section spanning the content width: icon tile, title, subtitle, chevron.</summary>
    internal sealed class ListRow : PaintedControl {
        public string Title, Sub, TagText;
        public char Icon;
        public bool Danger, Chevron = true;

        public ListRow(string title, string sub, char icon, string tag = null, bool danger = false) {
            // A null subtitle becomes empty, so the measuring and the Length test in OnPaint do
            // not need a null check.
            Title = title; Sub = sub ?? ""; Icon = icon; TagText = tag; Danger = danger;
            AccessibleRole = AccessibleRole.PushButton;
            AccessibleName = title;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; Smooth(g);
            // The hover tint and squeeze are applied only while the cursor is a hand. A row with
            // any other cursor paints flat.
            float k = K, h = Cursor == Cursors.Hand ? H : 0;
            g.Clear(Motion.Mix(Palette.Surface, Palette.RowHover, h));
            if (Cursor == Cursors.Hand) Squeezed(g, .99f);

            RectangleF tile = new RectangleF(16 * k, (Height - 30 * k) / 2, 30 * k, 30 * k);
            Palette.Fill(g, tile, 8 * k, Danger ? Palette.RedBg : Palette.BlueBg);
            Palette.Stroke(g, tile, 8 * k, Color.FromArgb(150, Danger ? Palette.RedLine : Palette.BlueLine), 1);
            using (Font f = Palette.Icons(11)) Palette.Draw(g, Icon.ToString(), f, Rectangle.Round(tile),
                !Enabled ? Palette.Ink4 : (Danger ? Palette.Red : Palette.Blue),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

            int tx = (int)(58 * k), x = Width - (int)(16 * k);
            // The chevron takes a 14k slot and reserves 24k, leaving a 10k gap before the tag or
            // the text.
            if (Chevron) {
                using (Font f = Palette.Icons(8)) Palette.Draw(g, "\uE76C", f,
                    new Rectangle(x - (int)(14 * k) + (int)(2 * k * h), 0, (int)(14 * k), Height),
                    Palette.Ink4, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                x -= (int)(24 * k);
            }
            if (TagText != null) {
                using (Font f = Palette.Font(9f, true)) {
                    Size s = Palette.Measure(TagText, f);
                    // The tag pill ends at x and is 14k wider than its text. The text column then
                    // ends 8k before the pill.
                    RectangleF r = new RectangleF(x - s.Width - 14 * k, (Height - 20 * k) / 2, s.Width + 14 * k, 20 * k);
                    Palette.Fill(g, r, 6 * k, Palette.BlueBg);
                    Palette.Draw(g, TagText, f, Rectangle.Round(r), Palette.Blue, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                    x = (int)(r.X - 8 * k);
                }
            }
            using (Font tf = Palette.Font(10.5f, true), sf = Palette.Font(9f)) {
                // With an empty subtitle its height counts as 0, so the title is centred alone.
                int th = Palette.Measure(Title, tf).Height, sh = Sub.Length > 0 ? Palette.Measure(Sub, sf).Height : 0;
                int ty = (Height - th - sh) / 2;
                Palette.Draw(g, Title, tf, new Rectangle(tx, ty, x - tx, th), !Enabled ? Palette.Ink4 : (Danger ? Palette.Red : Palette.Ink), TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                if (sh > 0) Palette.Draw(g, Sub, sf, new Rectangle(tx, ty + th, x - tx, sh), Palette.Ink3, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
            FocusCue(g, 6 * k);
        }
    }

    /// <summary>Key – value row used in diagnostics cards.</summary>
    internal sealed class KvRow : Control {
        public string Label, Value = "";
        public Color Tone = Palette.Ink;
        public bool Mono;

        public KvRow(string label, bool mono = false) {
            Label = label; Mono = mono;
            // This row derives from Control rather than PaintedControl, so it sets double-buffered
            // user painting itself and scales by Palette.Scale.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Palette.Surface;
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.Clear(Palette.Surface);
            float k = Palette.Scale;
            // Both texts share this inset rectangle, which has a 16k margin on each side.
            Rectangle r = new Rectangle((int)(16 * k), 0, Width - (int)(32 * k), Height);
            using (Font f = Palette.Font(10f)) Palette.Draw(g, Label, f, r, Palette.Ink3, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            // The monospaced font is chosen only when every character of the value is below 128. A
            // null value counts as empty for this test. The value column starts 90k to the right
            // of the label and is right-aligned with an ellipsis.
            using (Font f = Mono && (Value ?? "").All(c => c < 128) ? Palette.Mono(9.5f, true) : Palette.Font(10f, true)) Palette.Draw(g, Value, f, new Rectangle(r.X + (int)(90 * k), 0, r.Width - (int)(90 * k), Height), Tone, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
        }
    }
}
