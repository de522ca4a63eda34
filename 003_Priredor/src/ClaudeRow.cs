/*
 * Draws one added account as a rounded card: an icon tile, a title with an optional "in use"
 * badge, a line-text row, an optional usage row, a main action button and small icon buttons on
 * the right. Callers set the public fields and then call Show, which applies colours, visibility,
 * tooltip and accessible name, then re-runs layout through OnResize. OnPaint fits its text into
 * the space left of Action, so painting relies on the bounds OnResize sets. A hover tween, fed by
 * the card and by every child button, blends the border toward blue while the row is not in use.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Priredor
{
    /// 一个已经添加过的 Claude 账户行。
    sealed class ClaudeRow : Card
    {
        public readonly string Id;
        public readonly FlatButton Action = new FlatButton("切换到这个号", FlatButton.Kind.Outline);
        public readonly FlatButton Edit = new FlatButton("\uE70F", FlatButton.Kind.Icon) { FontSize = 9 };
        public readonly FlatButton Remove = new FlatButton("\uE74D", FlatButton.Kind.Icon) { FontSize = 9 };
        public readonly FlatButton Web = new FlatButton("\uE774", FlatButton.Kind.Icon) { FontSize = 9 };
        readonly ToolTip tip = new ToolTip();
        public readonly FlatButton Sk = new FlatButton(ClaudeSKText.Link(false), FlatButton.Kind.Link);
        public readonly FlatButton Key = new FlatButton("\uE8D7", FlatButton.Kind.Icon) { FontSize = 9 };
        /// <summary>
        /// Show reads these flags for visibility and OnResize reads them to skip hidden buttons, so
        /// set them before calling Show.
        /// </summary>
        public bool WebShown, SkShown, KeyShown;
        public string Title = "", LineText = "", LineTip, Used = "";
        public Color UsedColor = Palette.Ink4;
        public char Icon;
        public bool InUse;
        /// <summary>
        /// Animates between 0 (pointer outside) and 1 (pointer inside); OnPaint reads its Value.
        /// </summary>
        readonly Tween hot;

        public ClaudeRow(string id)
        {
            Id = id; Radius = 12;
            Controls.Add(Action); Controls.Add(Sk); Controls.Add(Web); Controls.Add(Edit);
            Controls.Add(Remove); Controls.Add(Key);
            Key.AccessibleName = "查看登录凭证";
            Remove.AccessibleName = "从蜂速里删除这个号";
            Web.AccessibleName = "用这个号专用的浏览器窗口打开 Claude 网页版";
            Edit.AccessibleName = "编辑";
            tip.SetToolTip(Web, "用网页版打开这个号");
            tip.SetToolTip(Edit, "改备注或线路");
            tip.SetToolTip(Remove, "从蜂速里删掉这个号（会先问你）");
            tip.SetToolTip(Key, "查看登录凭证");
            hot = new Tween(this, 0);
            // Child buttons take the mouse events themselves, so without these handlers moving
            // from the card onto a button would raise the card's MouseLeave and drop the hover.
            foreach (Control b in Controls) { b.MouseEnter += (s, e) => Hover(); b.MouseLeave += (s, e) => Hover(); }
        }

        /// <summary>
        /// Tests the real cursor position against the whole client area, so leaving a button while
        /// still over the card keeps the target at 1.
        /// </summary>
        void Hover() { hot.To(ClientRectangle.Contains(PointToClient(Cursor.Position)) ? 1 : 0, 0.15, null); }
        protected override void OnMouseEnter(EventArgs e) { Hover(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { Hover(); base.OnMouseLeave(e); }

        public void Show()
        {
            Fill = InUse ? Palette.BlueBg : Palette.Surface;
            Border = InUse ? Palette.Blue : Palette.Line;
            BackColor = Fill;
            Action.BackColor = Sk.BackColor = Web.BackColor = Edit.BackColor = Remove.BackColor = Key.BackColor = Fill;
            Web.Visible = WebShown; Sk.Visible = SkShown; Key.Visible = KeyShown;
            Action.Style = InUse ? FlatButton.Kind.Filled : FlatButton.Kind.Outline;
            // A null LineTip is passed as an empty string.
            Action.FontSize = 9.5f; tip.SetToolTip(this, LineTip ?? "");
            AccessibleName = Title + (InUse ? "，正在用" : "") + "，" + LineText + (string.IsNullOrEmpty(Used) ? "" : "，" + Used);
            Invalidate(); Action.Invalidate(); Sk.Invalidate(); Web.Invalidate(); Edit.Invalidate(); Remove.Invalidate(); Key.Invalidate();
            // Called directly because a visibility change needs a new layout even when the size is
            // unchanged.
            OnResize(EventArgs.Empty);
        }

        protected override void OnResize(EventArgs e)
        {
            float s = Palette.Scale; int fw = (int)(112 * s), pad = (int)(14 * s), bs = (int)(26 * s);
            Action.Bounds = new Rectangle(Width - pad - fw, (int)(12*s), fw, (int)(32*s));
            int x = Width - pad;
            // Places buttons right to left from Width - pad, each bs wide with a 4*s gap, skipping
            // Web or Key when hidden so the rest close up; at scale 1 and width 400, Remove sits
            // at 360, Edit at 330, Web at 300 and Key at 270.
            foreach (FlatButton b in new[] { Remove, Edit, Web, Key }.Where(b => (b != Web || WebShown) && (b != Key || KeyShown)))
            { x -= bs; b.Bounds = new Rectangle(x, (int)(47*s), bs, bs); x -= (int)(4*s); }
            if (SkShown)
            {
                // The link goes left of the last placed button, as wide as its measured text plus
                // 4*s; with the 4*s already subtracted, the gap is 10*s.
                using (Font f = Palette.Font(9, true)) { int w = Palette.Measure(Sk.Text, f).Width + (int)(4 * s); x -= w + (int)(6 * s); Sk.Bounds = new Rectangle(x, (int)(50*s), w, (int)(20*s)); }
            }
            base.OnResize(e);
        }

        protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }

        protected override void OnPaint(PaintEventArgs e)
        {
            float h = hot.Value;
            // While in use, the blue border from Show is kept; otherwise the border is recomputed
            // on every paint from the hover value.
            if (!InUse) Border = Motion.Mix(Palette.Line, Palette.BlueLine, h);
            base.OnPaint(e);
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; float s = Palette.Scale;

            var tile = new RectangleF(14*s, (Height - 38*s)/2f, 38*s, 38*s);
            Palette.Fill(g, tile, 10*s, InUse ? Palette.Blue : Palette.Tile);
            using (Font f = Palette.Icons(12))
                Palette.Draw(g, Icon.ToString(), f, Rectangle.Round(tile), InUse ? Palette.OnAccent : Palette.Ink2,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            int x = (int)(64*s), right = Action.Left - (int)(12*s);
            using (Font tf = Palette.Font(10.5f, true), sf = Palette.Font(9, false))
            {
                bool hasUsed = !string.IsNullOrEmpty(Used);
                int th = Palette.Measure(Title, tf).Height, lh = Palette.Measure("线", sf).Height;
                // Centres the text block vertically: title height plus one or two line heights,
                // plus 2*s or 4*s of spacing.
                int y0 = (Height - th - (hasUsed ? 2 : 1) * lh - (int)((hasUsed ? 4 : 2)*s)) / 2;
                // bs here is the title width: its measured width plus 2, capped at the free space,
                // which loses another 50*s while in use to leave room for the badge.
                int tileW = Palette.Measure(Title, tf).Width + 2, bs = Math.Min(tileW, right - x - (InUse ? (int)(50*s) : 0));
                Palette.Draw(g, Palette.Middle(Title, tf, bs), tf, new Rectangle(x, y0, bs, th), Palette.Ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                if (InUse)
                {
                    using (Font bf = Palette.Font(7.5f, true))
                    {
                        var sz = Palette.Measure("正在用", bf);
                        // The badge sits 6*s right of the title, 16*s tall and centred on the
                        // title line.
                        var r = new RectangleF(x + bs + 6*s, y0 + (th - 16*s)/2f, sz.Width + 12*s, 16*s);
                        Palette.Fill(g, r, 5*s, Palette.Blue);
                        Palette.Draw(g, "正在用", bf, Rectangle.Round(r), Palette.OnAccent,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    }
                }
                Palette.Draw(g, LineText, sf, new Rectangle(x, y0 + th + (int)(2*s), right - x, lh), Palette.Ink2,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // The usage row is drawn only when Used is non-empty; y0 above already reserved
                // its height.
                if (hasUsed)
                    Palette.Draw(g, Used, sf, new Rectangle(x, y0 + th + lh + (int)(4*s), right - x, lh), UsedColor,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
