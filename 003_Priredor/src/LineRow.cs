/*
 * Custom-painted row controls for a line picker: LineRow is a selectable line card, CurrentLine
 * shows the current line with an action on its right, ListRow is a menu-style entry, and KvRow
 * shows a label and a value. Each control reads its public fields only inside OnPaint, so a change
 * shows up on the next repaint. Each paint lays out the right side first (dot, buttons, IP,
 * chevron or tag) and gives the text whatever width is left. LineRow turns clicks and Space/Enter
 * into Upgrade, Pick or ChangeIPClick, depending on Locked and ChangeIP. Its selection look blends
 * through two Tween objects that keep running across repaints.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Priredor
{
    /// <summary>
    /// GUI.md 线路项：图标瓦 36 + 名称 + 简介 + IP 等宽字右对齐；
    /// 选中态 = 蓝线框 + 蓝底 + 右侧填充蓝点（GUI.md §3.1,11）。
    /// 带锁：无选择点击、右侧「升级 SVIP」按钮。
    /// </summary>
    sealed class LineRow : PaintedControl
    {
        /// <summary>
        /// Fixed value passed to the constructor; nothing in this class reads it, so it only lets
        /// owners tell rows apart.
        /// </summary>
        public readonly string Key;
        /// <summary>
        /// Read on every paint; Title and Desc also feed AccessibleName, and IP goes on the title
        /// row or the description row depending on free width.
        /// </summary>
        public string Title = "", Desc = "", IP = "";
        public string UpgradeText = "升级 SVIP";
        /// <summary>
        /// The tag pill is drawn after the title and only while the row is not Locked.
        /// </summary>
        public bool ShowTag;          // 「专属」标签（GUI.md §3：会员看到专属线路）
        public char Icon = '\uE80F'; // 图标瓦图标，可按线路区分
        /// <summary>
        /// Combined with !Locked into the paint's target state, so a locked row never looks
        /// selected even when this is true.
        /// </summary>
        public bool Selected;
        /// <summary>
        /// Locked swaps the dot for the upgrade button, blocks pressing through CanPress, routes
        /// clicks and keys to Upgrade, and hides tag, badge, latency and speed.
        /// </summary>
        public bool Locked;
        public bool Listed = true;
        public bool Dimmed;          // 已退役：未选中时压暗到 40%（GUI.md §3『退役线路』）
        /// <summary>面板指名不可用：不可按下、无悬浮态。</summary>
        public bool Inert;
        /// <summary>
        /// Raised only for a Locked row, either by a click inside UpgradeRect or by Space/Enter
        /// anywhere.
        /// </summary>
        public event EventHandler Upgrade;
        /// <summary>
        /// Raised for an unlocked, Enabled row by a click outside the change-IP button or by
        /// Space/Enter.
        /// </summary>
        public event EventHandler Pick;
        public event EventHandler ChangeIPClick;
        /// <summary>
        /// On an unlocked row this paints the change-IP button and sends clicks inside ChangeIPRect
        /// to ChangeIPClick instead of Pick.
        /// </summary>
        public bool ChangeIP;
        /// <summary>「换 IP」按钮矩形（未选中线路卡内；GUI.md §3 进卡入口）。</summary>
        internal Rectangle ChangeIPRect
        {
            get
            {
                float k = K; int w = (int)(58 * k), h = (int)(28 * k);
                // X steps left from the right edge past a 12-unit margin, the 20-unit dot and a
                // 12-unit gap, matching where OnPaint places the dot; at K=1 and Width 400 that is
                // 400-12-20-12-58 = 298, so the button spans 298..356 and is centered vertically.
                int pointX = Width - (int)(12 * k) - (int)(20 * k) - (int)(12 * k) - w;
                return new Rectangle(pointX, (Height - h) / 2, w, h);
            }
        }
        /// <summary>
        /// None shows no badge; other values pick their text through BadgeText and their colors in
        /// OnPaint.
        /// </summary>
        public LineBadge Badge;
        /// <summary>实测延迟：有值才显示。</summary>
        public int? LatencyMs;
        /// <summary>实测速度（GUI.md §3 速度阶梯）：文本为档名。</summary>
        public LineSpeed Speed;
        /// <summary>
        /// sel's Value is read as f to blend colors toward the selected look; pop's Value scales
        /// the radius of the white inner dot.
        /// </summary>
        readonly Tween sel, pop;

        /// <summary>
        /// Reports itself as a radio button; AccessibleName and AccessibleDescription are filled in
        /// later by OnPaint.
        /// </summary>
        public LineRow(string key)
        {
            Key = key;
            AccessibleRole = AccessibleRole.RadioButton;
            sel = new Tween(this, 0); pop = new Tween(this, 1);
        }
        /// <summary>
        /// Stays false until the first OnPaint, so the initial selection state snaps into place
        /// instead of animating.
        /// </summary>
        bool painted;

        /// <summary>
        /// Any value other than the four named ones maps to the last label; OnPaint only asks for
        /// it when Badge isn't None.
        /// </summary>
        string BadgeText { get { return Badge == LineBadge.Recommended ? "推荐" : Badge == LineBadge.Full ? "已满" : Badge == LineBadge.Stopped ? "已停用" : Badge == LineBadge.Unavailable ? "暂不可用" : "最空"; } }

        protected override bool CanPress(Point p) { return !Locked && !Inert; }

        Rectangle UpgradeRect
        {
            get
            {
                // The upgrade button sits 12 units from the right edge, is 86 wide and is centered
                // vertically; at K=1 and Width 400 it spans 302..388.
                float k = K; int w = (int)(86 * k), h = (int)(28 * k);
                return new Rectangle(Width - (int)(12 * k) - w, (Height - h) / 2, w, h);
            }
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Checks run in order: a Locked row reacts only inside the upgrade button, otherwise
            // the change-IP button wins over Pick; base runs afterwards in every case.
            if (Locked) { if (UpgradeRect.Contains(e.Location) && Upgrade != null) Upgrade(this, e); }
            else if (ChangeIP && ChangeIPRect.Contains(e.Location))
            { if (ChangeIPClick != null) ChangeIPClick(this, e); }
            else if (Enabled && Pick != null) Pick(this, e);
            base.OnMouseClick(e);
        }

        /// <summary>键盘也能选线路或升级——与鼠标等价。</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // A key press has no position, so a Locked row raises Upgrade with no rectangle test
            // and an unlocked row raises Pick; ChangeIPClick has no key path.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter)
            {
                if (Locked) { if (Upgrade != null) Upgrade(this, e); }
                else if (Enabled && Pick != null) Pick(this, e);
                // Marked handled so Space/Enter go no further; all other keys fall through to the
                // base handler.
                e.Handled = true;
            }
            else base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clears to the parent color first so the area outside the rounded card blends with
            // the container.
            Graphics g = e.Graphics; Smooth(g); g.Clear(ParentColor);
            float k = K;
            // target drives the selection animation, the right-side dot and AccessibleDescription.
            bool target = Selected && !Locked;
            /* 选中/未选和悬浮动画都保留原值继续（GUI.md §7 防闪断） */
            RectangleF r = new RectangleF(.75f, .75f, Width - 2, Height - 2);
            // The animation only restarts when target differs from the tween's current target, so
            // repaints during an animation let it go on from its current value.
            if (sel.Target != (target ? 1 : 0))
            {
                // After the first paint, selecting animates over .30 and also plays pop on the
                // white dot with a spring; before it, Snap jumps straight to the value and pop is
                // not played.
                if (painted) { sel.To(target ? 1 : 0, .30); if (target) pop.Play(.2f, 1, .5, Motion.Spring); }
                else sel.Snap(target ? 1 : 0);
            }
            painted = true;
            // hv is forced to 0 for Locked or Inert rows, so they show no hover fill or hover
            // border.
            float f = sel.Value, hv = (Locked || Inert) ? 0 : H;
            Squeezed(g, .985f);
            float dim = (Dimmed && !target && !Locked) ? 0.4f : 0;    /* 退役：整卡压暗到 40%（GUI.md §3『退役线路』） */
            // dimC mixes a color 40% toward Surface when dim is 0.4 and leaves it unchanged at 0;
            // only colors wrapped in it fade, so the card fill, border, badge and tag keep full
            // strength.
            Func<Color, Color> dimC = c => Motion.Mix(c, Palette.Surface, dim);
            // Locked rows use a fixed fill; other rows blend Surface toward RowHover by hv, then
            // toward BlueBg by f, so hover and selection mix smoothly.
            Palette.Fill(g, r, 14 * k, Locked ? Palette.Locked
                : Motion.Mix(Motion.Mix(Palette.Surface, Palette.RowHover, hv), Palette.BlueBg, f));
            // As f goes from 0 to 1, the pen grows from 1 to 2 units and the rectangle shrinks by
            // half a unit per side, so the thicker line stays inside the card.
            Palette.Stroke(g, RectangleF.Inflate(r, -.5f * k * f, -.5f * k * f), 14 * k,
                Motion.Mix(Motion.Mix(Palette.Line, Palette.BlueLine, hv), Palette.Blue, f), (1 + f) * k);

            float iconSize = 36 * k;
            // A 36-unit tile, 12 units in from the left and centered vertically; text starts at
            // 60, which leaves a 12-unit gap after it.
            RectangleF tile = new RectangleF(12 * k, (Height - iconSize) / 2f, iconSize, iconSize);
            // The tile blends toward Blue and the glyph toward OnAccent as selection grows; a
            // Locked row shows a different glyph in Ink4.
            Palette.Fill(g, tile, 10 * k, Motion.Mix(dimC(Palette.Tile), Palette.Blue, f));
            using (Font glyph = Palette.Icons(12))
                Palette.Draw(g, Locked ? "\uE72E" : Icon.ToString(), glyph,
                    Rectangle.Round(tile), Locked ? Palette.Ink4 : Motion.Mix(dimC(Palette.Ink2), Palette.OnAccent, f),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            /* 右端：未选中卡=空心 18px 描边圈，选中卡=实心蓝点内白点
               （GUI.md §11,5）。 */
            int textLeft = (int)(60 * k), textRight = Width - (int)(12 * k);
            // Stays 0 for Locked rows and for an empty IP, which turns off all of the IP layout
            // below.
            int ipWidth = 0;
            if (!Locked)
            {
                float dot = 20 * k;
                // The dot fills the last 20 units before the 12-unit right margin; a selected row
                // fills it blue with a white center, any other row draws an inset ring.
                RectangleF d = new RectangleF(textRight - dot, (Height - dot) / 2f, dot, dot);
                if (target)
                {
                    using (Brush b = new SolidBrush(Palette.Blue)) g.FillEllipse(b, d);
                    // The white center's radius is 4 units times pop.Value, so it grows while pop
                    // plays.
                    float white = 4 * k * pop.Value;
                    using (Brush b = new SolidBrush(Palette.OnAccent))
                        g.FillEllipse(b, d.X + d.Width / 2 - white, d.Y + d.Height / 2 - white, 2 * white, 2 * white);
                }
                else using (Pen p = new Pen(dimC(Palette.Line2), 2 * k)) g.DrawEllipse(p, RectangleF.Inflate(d, -k, -k));
                // Text must end 12 units left of the dot; a visible change-IP button pushes that
                // limit further left.
                textRight = (int)(d.X - 12 * k);
                if (ChangeIP)
                {
                    // This is the same rectangle OnMouseClick tests, so the drawn button and its
                    // click area agree.
                    Rectangle cr = ChangeIPRect;
                    Palette.Fill(g, cr, 8 * k, Palette.Surface);
                    Palette.Stroke(g, cr, 8 * k, Palette.Line2, 1 * k);
                    using (Font cf = Palette.Font(9, true))
                        Palette.Draw(g, "换 IP", cf, cr, Palette.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    textRight = cr.X - (int)(12 * k);
                }
                // IP is measured in the same monospace font used to draw it, plus 2 pixels.
                using (Font im = Palette.Mono(8.5f, false)) ipWidth = string.IsNullOrEmpty(IP) ? 0 : Palette.Measure(IP, im).Width + 2;
            }
            else
            {
                // Locked rows draw the upgrade button in place of the dot and the change-IP
                // button, and text ends 12 units to its left.
                Rectangle u = UpgradeRect;
                Palette.Fill(g, u, 8 * k, Palette.Bee);
                using (Font uf = Palette.Font(9, true))
                    Palette.Draw(g, UpgradeText, uf, u, Palette.OnAccent,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                textRight = u.X - (int)(12 * k);
            }

            /* 文字区统一水平分配，避免长名压掉标签或时间。
               IP 仅在剩余宽度充足时才独占右侧一行；否则让出它的宽度。 */
            using (Font t = Palette.Font(10.5f, true), d = Palette.Font(9, false))
            {
                int h1 = Palette.Measure(Title, t).Height, h2 = Palette.Measure(Desc, d).Height;
                // Title and description are centered as one block with a 1-unit gap; e.g. Height
                // 64, h1 20, h2 17 and K 1 give y = (64-20-17-1)/2 = 13.
                int y = (Height - h1 - h2 - (int)(1 * k)) / 2;
                int tagWidth = 0;          /* 标签/徽章占的像素，文案要让开 */
                if (!Locked)
                {
                    using (Font ts = Palette.Font(7.5f, true))
                    {
                        // Each pill reserves its text width plus 18 units: 12 for pill padding and
                        // 6 for the space before it.
                        if (ShowTag) tagWidth += (int)(Palette.Measure("专属", ts).Width + 18 * k);
                        if (Badge != LineBadge.None) tagWidth += (int)(Palette.Measure(BadgeText, ts).Width + 18 * k);
                    }
                }
                int titleWidth = Palette.Measure(Title, t).Width + 2;
                int gap = (int)(12 * k);
                // IP moves to the description row when title plus tags would run into it; e.g.
                // K=1, textLeft 60, textRight 356, ipWidth 100, titleWidth 200, tagWidth 0:
                // 60+200+6 = 266 > 356-100-12 = 244, so it is true.
                bool ipOnOwnRow = ipWidth > 0 && textLeft + titleWidth + (int)(6 * k) + tagWidth > textRight - ipWidth - gap;
                // frameRight limits the description row, while textRight limits the title row; the
                // two differ only when IP has its own row.
                var frameRight = textRight;
                if (ipWidth > 0)
                {
                    using (Font im = Palette.Mono(8.5f, false))
                    {
                        if (ipOnOwnRow)
                        {
                            Palette.Draw(g, IP, im, new Rectangle(textRight - ipWidth, y + h1 + (int)(1 * k), ipWidth, h2),
                                dimC(Palette.Ink3), TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                            // IP sits right-aligned on the description row, so only that row gives
                            // up the IP width plus the gap and the title keeps the full textRight.
                            frameRight = textRight - ipWidth - gap;
                        }
                        else
                        {
                            Palette.Draw(g, IP, im, new Rectangle(textRight - ipWidth, 0, ipWidth, Height),
                                dimC(Palette.Ink3), TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                            // IP is centered over the full height at the right, so both rows give
                            // up its width plus the gap.
                            textRight -= ipWidth + gap; frameRight = textRight;
                        }
                    }
                }

                // The title shrinks, with an ellipsis, to leave room for the pills and never goes
                // below zero width.
                int titleW = Math.Max(0, Math.Min(titleWidth, textRight - textLeft - tagWidth));
                int x = textLeft;
                Palette.Draw(g, Title, t, new Rectangle(x, y, titleW, h1),
                    Locked ? Palette.Ink4 : dimC(Palette.Ink), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // tx is the next pill position, 6 units past the title; when the tag is shown tx
                // skips past it, so the badge follows the tag.
                float tx = x + titleW + 6 * k;
                if (ShowTag && !Locked)
                {
                    using (Font ts = Palette.Font(7.5f, true))
                    {
                        Size tsz = Palette.Measure("专属", ts); tx += tsz.Width + 18 * k;
                    }
                }
                /* 徽章：推荐、最空=绿；已满=红药丸；已停用/暂不可用=灰（GUI.md §3.1） */
                if (Badge != LineBadge.None && !Locked)
                {
                    using (Font bf = Palette.Font(7.5f, true))
                    {
                        string bt = BadgeText; Size bsz = Palette.Measure(bt, bf);
                        // The badge is 16 units tall, centered on the title line, with 12 units of
                        // padding around its text.
                        RectangleF br = new RectangleF(tx, y + (h1 - 16 * k) / 2, bsz.Width + 12 * k, 16 * k);
                        Palette.Fill(g, br, 5 * k, Badge == LineBadge.Recommended ? Palette.GreenText
                            : Badge == LineBadge.Full ? Palette.RedPill
                            : (Badge == LineBadge.Stopped || Badge == LineBadge.Unavailable) ? Palette.Line2 : Palette.GreenPill);
                        Palette.Draw(g, bt, bf, Rectangle.Round(br), Badge == LineBadge.Recommended ? Palette.BeeText
                            : Badge == LineBadge.Full ? Palette.RedText
                            : (Badge == LineBadge.Stopped || Badge == LineBadge.Unavailable ? Palette.Ink3 : Palette.GreenText),
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    }
                }
                // The tag starts at the same spot tx held before it moved, filling the slot
                // reserved above.
                if (ShowTag && !Locked)
                {
                    using (Font ts = Palette.Font(7.5f, true))
                    {
                        Size tsz = Palette.Measure("专属", ts);
                        RectangleF tr = new RectangleF(x + titleW + 6 * k, y + (h1 - 16 * k) / 2, tsz.Width + 12 * k, 16 * k);
                        Palette.Fill(g, tr, 5 * k, Palette.Bee);
                        Palette.Draw(g, "专属", ts, Rectangle.Round(tr), Palette.BeeText,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    }
                }
                // descLeft moves right as the latency and speed prefixes are drawn; Desc gets
                // whatever is left up to frameRight.
                int descLeft = x;
                if (LatencyMs.HasValue && !Locked && descLeft < frameRight)
                {
                    using (Font bf = Palette.Mono(8.5f, false))
                    {
                        string lt = LatencyMs.Value + " ms  ·  ";
                        int needed = Palette.Measure(lt, bf).Width;
                        // Capped so the prefix never crosses frameRight; e.g. descLeft 60,
                        // frameRight 244 and needed 70 give a 72-wide rectangle.
                        int available = Math.Min(needed + 2, frameRight - descLeft);
                        if (available > 0) Palette.Draw(g, lt, bf, new Rectangle(descLeft, y + h1 + (int)(1 * k), available, h2),
                            dimC(Palette.Ink2), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                        // Moves by the unpadded width, capped at the space left, so descLeft never
                        // passes frameRight.
                        descLeft += Math.Min(needed, frameRight - descLeft);
                    }
                }
                /* 速度阶梯：档名接在延迟之后、简介之前。 */
                if (Speed != null && !Locked && descLeft < frameRight)
                {
                    using (Font sf = Palette.Font(8.5f, true))
                    {
                        // Speed.Text is used as is, with the same separator as latency but in a
                        // bold font.
                        string label = Speed.Text + "  ·  ";
                        int needed = Palette.Measure(label, sf).Width;
                        int width = Math.Min(needed + 2, frameRight - descLeft);
                        if (width > 0) Palette.Draw(g, label, sf, new Rectangle(descLeft, y + h1 + (int)(1 * k), width, h2),
                            dimC(Palette.Ink2), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                        descLeft += Math.Min(needed, frameRight - descLeft);
                    }
                }
                // Desc is drawn only while space remains; a Locked row uses Ink4.
                if (frameRight - descLeft > 0) Palette.Draw(g, Desc, d, new Rectangle(descLeft, y + h1 + (int)(1 * k), frameRight - descLeft, h2),
                    Locked ? Palette.Ink4 : dimC(Palette.Ink3), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }

            // Rebuilt on every paint, so latency and speed are spoken only while they are set.
            AccessibleName = Title + "，" + (LatencyMs.HasValue ? LatencyMs.Value + " 毫秒，" : "")
                + (Speed != null ? Speed.Text + "，" : "") + Desc;
            // Three states: selected, locked with the upgrade text, or not selected.
            AccessibleDescription = target ? "已选择" : Locked ? UpgradeText : "未选择";
            // Drawn last so the focus cue lies over the content.
            FocusCue(g, 14 * k);
        }
    }

    /// <summary>当前线路卡：左图标瓦 + 三行文字，右侧「更换 ›」（GUI.md §3.1）。</summary>
    sealed class CurrentLine : PaintedControl
    {
        public string Title = "", Desc = "";
        public string Action = "更换";
        public char Icon = '\uE80F';
        public bool ShowTag;
        /// <summary>
        /// Reports itself as a push button; AccessibleName is rebuilt on each paint.
        /// </summary>
        public CurrentLine() { AccessibleRole = AccessibleRole.PushButton; }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Smooth(g); g.Clear(ParentColor);
            float k = K;
            // h blends the fill and border toward the hover colors and nudges the chevron right by
            // up to 2 units.
            float h = H;
            RectangleF r = new RectangleF(.75f, .75f, Width - 2, Height - 2);
            Squeezed(g, .985f);
            Palette.Fill(g, r, 14 * k, Motion.Mix(Palette.Surface, Palette.RowHover, h));
            Palette.Stroke(g, r, 14 * k, Motion.Mix(Palette.Line, Palette.BlueLine, h), 1 * k);
            // A 40-unit tile 16 units from the left; the text column starts at 70.
            RectangleF tile = new RectangleF(16 * k, (Height - 40 * k) / 2, 40 * k, 40 * k);
            Palette.Fill(g, tile, 11 * k, Palette.BlueBg);
            Palette.Stroke(g, tile, 11 * k, Color.FromArgb(150, Palette.BlueLine), 1);
            using (Font icon = Palette.Icons(13))
                Palette.Draw(g, Icon.ToString(), icon, Rectangle.Round(tile), Palette.Blue,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            /* 右侧「更换 ›」按钮（蓝），与左侧名称/简介占同一水平区间 */
            int l1 = (int)(70 * k); int right = Width - (int)(16 * k);
            using (Font tb = Palette.Font(10, true))
            {
                int w = Palette.Measure(Action + "  \uE76C", tb).Width;
                /* 「›」用图标字体单独绘制、右端对齐，与文字间隔 4px */
                using (Font cf = Palette.Icons(8))
                {
                    // The right side is built right to left: chevron, a 4-unit gap, the action
                    // text, then a 12-unit gap; e.g. K=1, Width 360, cw 10, tw 40 gives right 344
                    // → 330 → 278.
                    int cw = Palette.Measure("\uE76C", cf).Width;
                    Palette.Draw(g, "\uE76C", cf, new Rectangle(right - cw + (int)(2 * k * h), 0, cw, Height),
                        Palette.Blue, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    right -= cw + (int)(4 * k);
                }
                int tw = Palette.Measure(Action, tb).Width + 2;
                Palette.Draw(g, Action, tb, new Rectangle(right - tw, 0, tw, Height),
                    Palette.Blue, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                right -= tw + (int)(12 * k);
            }
            /* 左侧信息（GUI.md §3 当前线路卡）：「当前线路」小字 + 名称（可带「专属」）+ 简介。 */
            using (Font small = Palette.Font(8.5f, false), t = Palette.Font(11, true), d = Palette.Font(9, false))
            {
                int h1 = Palette.Measure("当前线路", small).Height, h2 = Palette.Measure(Title, t).Height, h3 = Palette.Measure(Desc, d).Height;
                // The three lines are stacked with no gaps and centered as one block.
                int y = (Height - h1 - h2 - h3) / 2;
                Palette.Draw(g, "当前线路", small, new Rectangle(l1, y, right - l1, h1),
                    Palette.Ink4, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // Title width is clamped to the column, so the tag placed right after it starts
                // inside the card.
                int titleWidth = Math.Min(Palette.Measure(Title, t).Width + 2, right - l1);
                Palette.Draw(g, Title, t, new Rectangle(l1, y + h1, titleWidth, h2),
                    Palette.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                if (ShowTag)
                {
                    using (Font ts = Palette.Font(7.5f, true))
                    {
                        Size tsz = Palette.Measure("专属", ts);
                        // The tag starts 6 units after the title and is centered on the title
                        // line.
                        RectangleF tr = new RectangleF(l1 + titleWidth + 6 * k, y + h1 + (h2 - 16 * k) / 2, tsz.Width + 12 * k, 16 * k);
                        Palette.Fill(g, tr, 5 * k, Palette.Bee);
                        Palette.Draw(g, "专属", ts, Rectangle.Round(tr), Palette.BeeText,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    }
                }
                Palette.Draw(g, Desc, d, new Rectangle(l1, y + h1 + h2, right - l1, h3),
                    Palette.Ink3, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
            AccessibleName = "当前线路：" + Title + "，" + Desc + "。" + Action;
            FocusCue(g, 14 * k);
        }
    }

    /// <summary>列表行：图标 + 标题 + 副标题 + 可选标签 + ›（更多菜单 GUI.md §3.4；版本卡 GUI.md §3.7）。</summary>
    sealed class ListRow : PaintedControl
    {
        public string Title, Sub, TagText;
        public char Icon;
        public bool Danger;
        public bool Chevron = true;
        public ListRow(string title, string sub, char icon, string tag = null, bool danger = false)
        {
            // A null sub becomes empty, which later collapses the second line; a null tag means no
            // tag pill.
            Title = title; Sub = sub ?? ""; Icon = icon; TagText = tag; Danger = danger;
            AccessibleRole = AccessibleRole.PushButton; AccessibleName = title;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Smooth(g);
            float k = K;
            // Hover tint, the squeeze and the chevron shift apply only when Cursor is Hand; any
            // other cursor keeps the row flat.
            float h = Cursor == Cursors.Hand ? H : 0;
            g.Clear(Motion.Mix(Palette.Surface, Palette.RowHover, h));
            if (Cursor == Cursors.Hand) Squeezed(g, .99f);
            RectangleF tile = new RectangleF(16 * k, (Height - 30 * k) / 2, 30 * k, 30 * k);
            // Danger switches the tile, border and glyph to red; a disabled row's glyph and title
            // use Ink4.
            Palette.Fill(g, tile, 8 * k, Danger ? Palette.RedBg : Palette.BlueBg);
            Palette.Stroke(g, tile, 8 * k, Color.FromArgb(150, Danger ? Palette.RedLine : Palette.BlueLine), 1);
            using (Font ic = Palette.Icons(11))
                Palette.Draw(g, Icon.ToString(), ic, Rectangle.Round(tile),
                    !Enabled ? Palette.Ink4 : Danger ? Palette.Red : Palette.Blue,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            int l1 = (int)(58 * k), r = Width - (int)(16 * k);
            // The chevron takes 14 units at the right edge, shifted by up to 2 with h, and 24
            // units are reserved for it.
            if (Chevron)
            {
                using (Font ch = Palette.Icons(8))
                    Palette.Draw(g, "\uE76C", ch, new Rectangle(r - (int)(14 * k) + (int)(2 * k * h), 0, (int)(14 * k), Height),
                        Palette.Ink4, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                r -= (int)(24 * k);
            }
            if (TagText != null)
                using (Font tf = Palette.Font(9, true))
                {
                    Size tsz = Palette.Measure(TagText, tf);
                    // The pill is right-aligned to r, 20 units tall and 14 wider than its text; r
                    // then moves 8 units left of it.
                    RectangleF tr = new RectangleF(r - tsz.Width - 14 * k, (Height - 20 * k) / 2, tsz.Width + 14 * k, 20 * k);
                    Palette.Fill(g, tr, 6 * k, Palette.BlueBg);
                    Palette.Draw(g, TagText, tf, Rectangle.Round(tr), Palette.Blue,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    r = (int)(tr.X - 8 * k);
                }
            using (Font t = Palette.Font(10.5f, true), d = Palette.Font(9, false))
            {
                // An empty Sub gives h2 = 0, so the title alone is centered vertically.
                int h1 = Palette.Measure(Title, t).Height, h2 = Sub.Length > 0 ? Palette.Measure(Sub, d).Height : 0;
                int y = (Height - h1 - h2) / 2;
                Palette.Draw(g, Title, t, new Rectangle(l1, y, r - l1, h1),
                    !Enabled ? Palette.Ink4 : Danger ? Palette.Red : Palette.Ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                if (h2 > 0) Palette.Draw(g, Sub, d, new Rectangle(l1, y + h1, r - l1, h2),
                    Palette.Ink3, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
            // Uses a smaller corner radius than the line cards.
            FocusCue(g, 6 * k);
        }
    }

    /// <summary>连接详情的键值行（GUI.md §3.3）：左标签 + 右值。等宽字体用于 IP/端口/域名与时间。</summary>
    sealed class KvRow : Control
    {
        public string Label, Value = "";
        public Color Tone = Palette.Ink;
        public bool Mono;
        public KvRow(string label, bool mono = false)
        {
            Label = label; Mono = mono;
            /* 双缓冲绘制 */
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Palette.Surface;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Palette.Surface);
            // Uses Palette.Scale, because K is not available on this base class.
            float k = Palette.Scale;
            // 16-unit margins on each side.
            Rectangle r = new Rectangle((int)(16 * k), 0, Width - (int)(32 * k), Height);
            // The label spans the whole row with an ellipsis, while the value is right-aligned
            // from 90 units in; the monospace font is used only when Mono is set and every
            // character of Value is below 128, with a null Value counting as empty.
            using (Font l = Palette.Font(10, false))
                Palette.Draw(g, Label, l, r, Palette.Ink3, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            /* 纯 ASCII 才用等宽字体；含中文时换回普通字体 */
            using (Font f = Mono && (Value ?? "").All(c => c < 128) ? Palette.Mono(9.5f, true) : Palette.Font(10, true))
                Palette.Draw(g, Value, f, new Rectangle(r.X + (int)(90 * k), 0, r.Width - (int)(90 * k), Height),
                    Tone, TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
}
