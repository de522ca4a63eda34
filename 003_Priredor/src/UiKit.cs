/*
 * Custom-painted WinForms controls that share one look drawn through Palette. Each OnPaint first
 * clears to the parent's background colour, then fills and strokes rounded rectangles and draws
 * text with Palette helpers, sizing everything by Palette.Scale in Card and by K elsewhere.
 * Animated values live in Tween objects (the toggle knob and the segment thumb) or in the
 * inherited Pressed and H values, which each paint reads afresh; a WinForms timer keeps repainting
 * a busy button. Input handlers change state and call Invalidate, and the events (CheckedChanged,
 * Picked, LockedPick) are raised only from clicks and keys, never from property setters.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Priredor {
/* ---- 通用卡片：白底 1px 线圆角面板，圆角随缩放 ---- */
internal class Card : Panel {
    /// <summary>
    /// These are plain fields, so assigning them after the card is shown does not repaint it; call
    /// Invalidate yourself.
    /// </summary>
    public Color Fill = Palette.Surface, Border = Palette.Line;
    public float Radius = 14f;
    public Card() {
        // UserPaint plus double buffering lets OnPaint own every pixel without flicker, and
        // ResizeRedraw repaints the whole card on resize so the rounded corners stay correct.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Palette.Surface;
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's colour makes the pixels outside the rounded corners blend with
        // whatever the card sits on; with no parent it falls back to Palette.Bg.
        g.Clear(Parent != null ? Parent.BackColor : Palette.Bg);
        float s = Palette.Scale;
        // The half-pixel inset places a 1px stroke on whole pixels, and the -1.5 keeps the right
        // and bottom edges inside the client area.
        var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        Palette.Fill(g, r, Radius * s, Fill);
        // Setting Border to Color.Transparent drops the outline and leaves only the fill.
        if (Border != Color.Transparent) Palette.Stroke(g, r, Radius * s, Border, 1f);
        base.OnPaint(e);
    }
}

/* ---- 开关：38×22 自绘，滑块弹性滑动 ---- */
internal sealed class ToggleSwitch : PaintedControl {
    bool on;
    /// <summary>
    /// Tween from 0 (off) to 1 (on); the paint reads its Value to place the knob and mix the
    /// colours.
    /// </summary>
    readonly Tween slide;
    public bool Checked {
        get { return on; }
        // The animation starts only on a real change, but the control repaints on every set,
        // including a set to the same value.
        set {
            if (on != value) {
                on = value;
                slide.To(on ? 1 : 0, 0.22, Motion.Spring);
            }
            Invalidate();
        }
    }
    public event EventHandler CheckedChanged;
    public ToggleSwitch() {
        AccessibleRole = System.Windows.Forms.AccessibleRole.CheckButton;
        // The tween starts at 0 so a new switch is drawn off with no animation.
        Size = new Size(38, 22); slide = new Tween(this, 0); }
    protected override void OnEnabledChanged(EventArgs e) {
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        base.OnEnabledChanged(e);
    }
    /// <summary>
    /// CheckedChanged and the spoken on/off description are updated only here, so setting Checked
    /// in code changes neither.
    /// </summary>
    protected override void OnClick(EventArgs e) {
        Checked = !Checked;
        AccessibleDescription = Checked ? "开" : "关";
        if (CheckedChanged != null) CheckedChanged(this, e);
        base.OnClick(e);
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Smooth(g);
        g.Clear(ParentColor);
        var r = new RectangleF(0, 0, Width - 1, Height - 1);
        // t clamps the tween into 0..1 for colour mixing only; kx below uses slide.Value
        // unclamped, so the knob follows any value the spring produces outside that range.
        float t = Math.Max(0f, Math.Min(1f, slide.Value));
        Palette.Fill(g, r, Height / 2f - 0.5f,
            Enabled ? Motion.Mix(Palette.Line2, Palette.Blue, t) : Motion.Mix(Palette.Line , Palette.BlueLine, t));
        float kh = Height - 4;                                 // 现高 18
        // At rest kw equals kh and the knob is round; when Pressed.Value is 1 it widens by 4*K.
        // Negative Pressed values are ignored.
        float kw = kh + 4f * K * Math.Max(0f, Pressed.Value);  // 滑块形变
        // Worked at 38×22 with no press: kw = 18, so kx = 2 + 16*t, giving 2 when off and 18 when
        // on, leaving a 2px margin each side.
        float kx = 2f + (Width - 4 - kw) * slide.Value;
        Palette.Fill(g, new RectangleF(kx, 2f, kw, kh), kh / 2f,
            Enabled ? Motion.Mix(Palette.Ink, Palette.OnAccent, t) : Palette.Ink3);
        FocusCue(g, Height / 2f);
    }
}

/* ---- 描述标签：灰药丸 ---- */
internal sealed class Pill : Control {
    /// <summary>
    /// The text is set once here; the pill has no size logic of its own, so the caller must size it
    /// to fit.
    /// </summary>
    public Pill(string text) {
        Text = text;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent != null ? Parent.BackColor : Palette.Surface);
        // A radius of half the height gives fully round ends at any height.
        Palette.Fill(g, new RectangleF(0, 0, Width - 1, Height - 1), Height / 2f - 0.5f, Palette.GreyPill);
        using (var f = Palette.Font(9f, true))
            Palette.Draw(g, Text, f, ClientRectangle, Palette.Ink3,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
}

/* ---- 文本/图标按钮（Primary/Dark/Outline/Link/Text/Gold/Icon）---- */
internal sealed class FlatButton : PaintedControl {
    /// <summary>
    /// Aliases share values with the main members, so a switch on Style treats Filled exactly as
    /// Primary and Secondary, Flat and Ghost exactly as Outline.
    /// </summary>
    public enum Kind { Primary, Dark, Outline, Link, Text, Gold, Icon,
        // Other names the screens use for the same two looks.
        Filled = Primary, Secondary = Outline, Flat = Outline, Ghost = Outline }
    public Kind Style;
    public float FontSize;
    public bool AlignRight;
    bool busy;
    /// <summary>
    /// Created on first use and reused; Busy starts and stops it, and Dispose releases it.
    /// </summary>
    System.Windows.Forms.Timer turn;
    public bool Busy {
        get { return busy; }
        set {
            // An unchanged value returns early, so the timer is never started twice.
            if (busy == value) return;
            busy = value;
            if (busy) {
                if (turn == null) {
                    turn = new System.Windows.Forms.Timer();
                    turn.Interval = 33;
                    // Each tick (about 30 per second) only invalidates; the spinner angle comes
                    // from Motion.Now in OnPaint, not from a tick count.
                    turn.Tick += delegate { Invalidate(); };
                }
                turn.Start();
            } else if (turn != null) turn.Stop();
            Invalidate();
        }
    }
    public FlatButton(string text, Kind style) {
        Text = text; Style = style;
        // Primary gets 11, Gold 10.5, and every other style 9.
        FontSize = style == Kind.Primary ? 11f : style == Kind.Gold ? 10.5f : 9f;
        AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
        AccessibleName = text;
    }
    protected override void OnTextChanged(EventArgs e) {
        AccessibleName = Text;
        Invalidate();  // 文案/图标换字必须重绘，否则画面停在初值
        base.OnTextChanged(e);
    }
    /// <summary>
    /// Link and Text styles return false at any point; every other style returns true.
    /// </summary>
    protected override bool CanPress(Point p) { return Style != Kind.Link && Style != Kind.Text; }
    protected override void OnEnabledChanged(EventArgs e) {
        // Re-enabling the button always clears the busy state, which also stops the spinner timer.
        if (Enabled) Busy = false;
        Cursor = Enabled ? Cursors.Hand : Cursors.Default; base.OnEnabledChanged(e);
    }
    protected override void Dispose(bool disposing) {
        if (disposing && turn != null) turn.Dispose();
        base.Dispose(disposing);
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Smooth(g);
        g.Clear(ParentColor);
        /* 按下缩放：图标 0.92，宽钮 0.985，Dark 0.95，其余 0.97 */
        Squeezed(g, Style == Kind.Icon ? 0.92f : Width > 200 * K ? 0.985f : Style == Kind.Dark ? 0.95f : 0.97f);
        bool dead = !Enabled && !busy;                        // 取数中不置灰：忙态要像按下的按钮
        Color fill = Color.Transparent, ink = Palette.Ink, border = Color.Transparent;
        float radius = 8f * K, h = H;
        float p = Math.Max(0f, Pressed.Value);                // 按下力度
        bool bold = false;
        var align = TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        switch (Style) {
        case Kind.Primary: fill = dead ? Palette.Tile : Motion.Mix(Palette.Blue, Palette.BlueHover, h); ink = dead ? Palette.Ink4 : Palette.OnAccent; bold = true; radius = 10f * K; break;
        case Kind.Gold:    fill = dead ? Palette.Tile : Motion.Mix(Palette.Bee, Palette.BlueHover, h); ink = dead ? Palette.Ink4 : Palette.OnAccent; bold = true; radius = 10f * K; break;
        case Kind.Dark:    fill = dead ? Palette.Tile : Motion.Mix(Palette.Bee, Palette.BlueHover, h); ink = dead ? Palette.Ink4 : Palette.OnAccent; bold = true; break;
        case Kind.Outline: fill = Motion.Mix(Palette.Surface, Palette.BlueBg, h); border = dead ? Palette.Line : Motion.Mix(Palette.Line3, Palette.BlueLine, h); ink = dead ? Palette.Ink4 : Palette.Ink; bold = true; radius = 10f * K; break;
        case Kind.Link:    ink = dead ? Palette.Ink4 : Motion.Mix(Palette.Blue, Palette.BlueHover, h); bold = true;
            align = AlignRight ? TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                               : TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter; break;
        case Kind.Text:    ink = dead ? Palette.Ink4 : Motion.Mix(Palette.Ink3, Palette.Blue, h); align = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter; break;
        case Kind.Icon:    fill = Motion.Mix(ParentColor, Palette.RowHover, h); ink = dead ? Palette.Ink4 : Motion.Mix(Palette.Ink3, Palette.Ink, h); radius = Math.Min(Width, Height) / 2f; break;
        }
        /* 按下压暗：力度越大越暗 */
        if (fill != Color.Transparent && !dead) fill = Motion.Mix(fill, Color.Black, 0.10f * p);
        var full = new RectangleF(0, 0, Width - 1, Height - 1);
        if (fill != Color.Transparent) Palette.Fill(g, full, radius, fill);
        if (border != Color.Transparent) Palette.Stroke(g, full, radius, border, 1f);
        if (Style == Kind.Icon) {
            // For this one code point the glyph is replaced by two strokes crossing the centre,
            // each running 5*K out along the diagonals; any other Text is drawn with the icon
            // font.
            if (Text == "\uE711") {
                /* 关闭图标：1.6px 圆头笔画两条对角线，不用字形 */
                float k = 5f * K, cx = Width / 2f, cy = Height / 2f;
                using (var pen = new Pen(ink, 1.6f * K) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                    g.DrawLine(pen, cx - k, cy - k, cx + k, cy + k);
                    g.DrawLine(pen, cx - k, cy + k, cx + k, cy - k);
                }
            } else using (var f = Palette.Icons(FontSize))
                Palette.Draw(g, Text, f, ClientRectangle, ink,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            FocusCue(g, radius);   // 图标钮：焦点环半径同钮半径
        } else {
        using (var font = Palette.Font(FontSize, bold)) {
            var rect = ClientRectangle;
            if (busy) {
                int dia = (int)(14f * K), gap = (int)(8f * K);   // 转圈直径与间距
                int ww = Palette.Measure(Text, font).Width;
                // Only centred alignment centres the spinner and text together as one group; left
                // or right aligned styles put the spinner at x = 0. Worked with K = 1, Width 200
                // and text 60 wide: x0 = (200 - 14 - 8 - 60) / 2 = 59, so the text starts at 81.
                int x0 = align == (System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter)
                    ? (Width - dia - gap - ww) / 2 : 0;
                // 按时间转圈：每秒 450°
                var spin = new RectangleF(x0 + 1 * K, (Height - dia) / 2f + 1 * K, dia - 2 * K, dia - 2 * K);
                float start = (float)((Motion.Now * 450) % 360);
                using (var pen = new Pen(ink, 2f * K) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(pen, spin, start, 250f);
                // While busy, the text moves right of the spinner and switches to ellipsis, so
                // long text is clipped, not drawn over the spinner.
                rect = new Rectangle(x0 + dia + gap, 0, Width - x0 - dia - gap, Height);
                align = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            }
            Palette.Draw(g, Text, font, rect, ink, align);
            FocusCue(g, radius);
        }
        }
    }
}

/* ---- 分段控件：圆角底 + 滑动选中块，可带副标题 ----
   tabs 版底色 Segment、内边距 3，选中文字 Ink。 */
internal sealed class Segmented : PaintedControl {
    /// <summary>
    /// When Subs is set it needs an entry for every title, because the paint indexes it with the
    /// same i.
    /// </summary>
    public string[] Titles, Subs;
    /// <summary>
    /// A plain field: the next paint reads it and slides the thumb there, but assigning it alone
    /// neither repaints nor raises Picked.
    /// </summary>
    public int Selected;
    /// <summary>
    /// At -1 no index matches, so no dot is drawn.
    /// </summary>
    public int Dot = -1;          // 标题右侧小红点
    public bool Tabs;             // 标签页样式
    public bool Locked;           // 锁定：不切换，点按经 LockedPick 上抛
    public event System.Action<int> Picked;
    public event System.Action<int> LockedPick;     // 只在锁态生效，点到第几项
    readonly Tween mark;          // 选中块的位置动画
    /// <summary>
    /// Stays false until the first paint, so the thumb starts at Selected, not sliding in from 0.
    /// </summary>
    bool painted;
    public Segmented(string[] titles, string[] subs = null, bool tabs = false) {
        Titles = titles; Subs = subs; Tabs = tabs;
        AccessibleRole = System.Windows.Forms.AccessibleRole.PageTabList;
        mark = new Tween(this, 0f);
    }
    /// <summary>
    /// Splits the width, minus a 4*K pad on each side, into equal cells. Worked with K = 1, Width
    /// 300 and 3 titles: w ≈ 97.3, a click at X 150 gives (146 / 97.3) = 1. Clicks on the pads
    /// clamp to the first or last cell.
    /// </summary>
    int At(Point p) {
        float k = K; int n = Titles.Length;
        float pad = 4 * k, w = (Width - 2 * pad) / n;
        return Math.Max(0, Math.Min(n - 1, (int)((p.X - pad) / w)));
    }
    protected override void OnMouseClick(MouseEventArgs e) {
        // A disabled control ignores clicks entirely; a locked one reports the clicked index
        // through LockedPick and leaves Selected alone.
        if (Enabled && !Locked) {
            Selected = At(e.Location); Invalidate();
            if (Picked != null) Picked(Selected);
        } else if (Enabled && LockedPick != null) LockedPick(At(e.Location));
        base.OnMouseClick(e);
    }
    protected override bool IsInputKey(Keys k) {
        // Claiming Left and Right stops the form from using them to move focus, so OnKeyDown
        // receives them.
        return k == Keys.Left || k == Keys.Right || base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        if (!Locked && (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)) {
            // Adding Length - 1 steps left without going negative. Worked with 3 titles: Left from
            // 0 gives (0 + 2) % 3 = 2, Right from 2 gives 0.
            Selected = (Selected + (e.KeyCode == Keys.Right ? 1 : Titles.Length - 1)) % Titles.Length;
            Invalidate();
            if (Picked != null) Picked(Selected);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Smooth(g);
        g.Clear(ParentColor);
        float k = K;
        var frame = new RectangleF(0, 0, Width - 1, Height - 1);
        Palette.Fill(g, frame, 10f * k, Tabs ? Palette.Segment : Palette.Mode);
        float pad = (Tabs ? 3 : 4) * k;
        float w = (Width - 2 * pad) / Titles.Length;
        // A change of Selected, by click, key or direct assignment, is noticed here; after the
        // first paint it animates with a 0.32 duration, and before that it snaps.
        if (mark.Target != Selected) { if (painted) mark.To(Selected, 0.32, null); else mark.Snap(Selected); }
        painted = true;
        float mw = mark.Value;
        // nudge grows from 0 at the first cell to K from the second on, shifting the thumb right
        // and narrowing it by K to match the 1*K inset the cells use for i > 0.
        float nudge = Math.Min(Math.Max(mw, 0f), 1f) * k;
        var thumb = new RectangleF(pad + mw * w + nudge, pad, w - nudge, Height - 2 * pad);
        // Drawn first and 1*K lower in a dark colour, this copy shows only as a thin edge under
        // the thumb filled next.
        Palette.Fill(g, new RectangleF(thumb.X, thumb.Y + 1 * k, thumb.Width, thumb.Height), 8f * k, Palette.C(0x0b0c0e));
        Palette.Fill(g, thumb, 8f * k, Palette.Line2);   // 选中块
        for (int i = 0; i < Titles.Length; i++) {
            float inset = i > 0 ? 1 * k : 0f;
            var cell = new RectangleF(pad + i * w + inset, pad, w - inset, Height - 2 * pad);
            var rect = Rectangle.Round(cell);
            using (Font f = Palette.Font(Tabs ? 9.5f : 10f, true)) {
                Color c = i == Selected ? (Tabs ? Palette.Ink : Palette.Blue)
                    : Hover && Tabs ? Palette.Ink2 : Tabs ? Palette.Ink3
                    : Palette.Ink2;
                if (Subs == null) Palette.Draw(g, Titles[i], f, rect, c,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                else using (Font sf = Palette.Font(9f)) {
                    int th = Palette.Measure(Titles[i], f).Height, sh = Palette.Measure(Subs[i], sf).Height;
                    // Title and subtitle are stacked and centred together: the free height left
                    // after both is split evenly above and below.
                    int y0 = rect.Y + (rect.Height - th - sh) / 2;
                    Palette.Draw(g, Titles[i], f, new Rectangle(rect.X, y0, rect.Width, th), c,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    Palette.Draw(g, Subs[i], sf, new Rectangle(rect.X, y0 + th, rect.Width, sh), Palette.Ink3,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                if (i == Dot) {
                    var ts = Palette.Measure(Titles[i], f);
                    // The dot is placed 2*K right of the centred title text: (cell.Width +
                    // ts.Width) / 2 is where that text ends inside the cell.
                    Palette.Fill(g, new RectangleF(cell.X + (cell.Width + ts.Width) / 2f + 2 * k, cell.Y + (cell.Height - ts.Height) / 2f, 7 * k, 7 * k), 3.5f * k, Palette.Red);
                }
            }
        }
        // The accessible name follows the selection only when the control repaints.
        AccessibleName = Titles[Selected];
        FocusCue(g, 10f * k);
    }
}

/* 授权标识：等级药丸 + 剩余天数药丸 */
internal sealed class Badge : PaintedControl {
    /// <summary>
    /// The tier pill colour takes the first flag that is set, in the order Plain, Trial, SVIP; with
    /// none set it is blue.
    /// </summary>
    public bool SVIP, Trial, Plain;
    public string Tier = "", Days = "";
    public DaysLevel Level;
    public bool Frame = true;     // 带边框外框，自身是交互钮
    public Badge() {
        AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
        AccessibleName = "我的账号";
    }
    /// <summary>
    /// The 48*K allows for 16*K of padding in each pill plus the gap and the edge margins used by
    /// the framed layout.
    /// </summary>
    public int ContentWidth() {   // 药丸宽 + 到期药丸宽 + 边框留白 + 药丸间距
        using (Font f = Palette.Font(9f, true))
            return (int)(Palette.Measure(Tier, f).Width + Palette.Measure(Days, f).Width + 48 * K);
    }
    /* 到期药丸色：绿 / 橙 / 红 / 灰 */
    public static void DaysColors(DaysLevel level, out Color fore, out Color back) {
        // Any level other than Ok, Warn or Dead gets the grey pair.
        switch (level) {
        case DaysLevel.Ok:   fore = Palette.GreenText; back = Palette.GreenBg; break;
        case DaysLevel.Warn: fore = Palette.AmberText; back = Palette.AmberBg; break;
        case DaysLevel.Dead: fore = Palette.RedText;   back = Palette.RedBg;   break;
        default:             fore = Palette.Ink3;      back = Palette.GreyPill; break;
        }
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Smooth(g);
        g.Clear(ParentColor);
        float k = K;
        float ph = 20 * k;
        var bg = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        // With Frame off, the outer fill and border are skipped and so is the focus ring, leaving
        // just the two pills on the parent colour.
        if (Frame) {
            Palette.Fill(g, bg, Height / 2f, Motion.Mix(Palette.Surface, Palette.BlueBg, H));
            Palette.Stroke(g, bg, Height / 2f, Motion.Mix(Palette.Line, Palette.BlueLine, H), 1f);
        }
        using (var f = Palette.Font(9f, true)) {
            var ts = Palette.Measure(Tier, f);
            var dw = Palette.Measure(Days, f);
            float dayW = dw.Width + 16 * k, tierW = ts.Width + 16 * k;
            float y = (Height - ph) / 2f;
            /* 带框时到期药丸靠右留 5，等级药丸在其左、间距 6；
               无框时等级药丸在左、到期药丸随后 */
            float x0 = Frame ? Width - 5 * k - dw.Width - 16 * k : tierW + 6 * k;
            float x1 = Frame ? x0 - 6 * k - ts.Width - 16 * k : 0;
            var a = new RectangleF(x1, y, tierW, ph);
            Palette.Fill(g, a, ph / 2f, Plain ? Palette.GreyPill : Trial ? Palette.AmberBg : SVIP ? Palette.Bee : Palette.BlueBg);
            Palette.Draw(g, Tier, f, Rectangle.Round(a), Plain ? Palette.Ink2 : Trial ? Palette.AmberText : SVIP ? Palette.OnAccent : Palette.Blue,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            Color fore, back; DaysColors(Level, out fore, out back);
            var d = new RectangleF(x0, y, dayW, ph);
            Palette.Fill(g, d, ph / 2f, back);
            Palette.Draw(g, Days, f, Rectangle.Round(d), fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
        // Updated during paint, so screen readers see new Tier or Days text only after the badge
        // is redrawn.
        AccessibleDescription = Tier + " " + Days;
        if (Frame) FocusCue(g, Height / 2f);   // 交互钮的焦点环
    }
}
}
