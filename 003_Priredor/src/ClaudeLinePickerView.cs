/*
 * Draws a dropdown-style picker for choosing a server line. It has a header showing the chosen
 * line and an optional note below it. When open, it adds a wrapping row of country tabs above a
 * scrollable list of the current tab's lines. Mouse clicks and moves go through Hit, which maps a
 * point to a token such as "head", "tab:code", "row:id" or "more". Toggle, ChooseTab,
 * ShowRestLines, Pick and Select each update state and end in Relayout, which resets Height,
 * repaints and raises Resized; only Pick also raises Picked. Sizes are kept in logical units and
 * multiplied by K (k locally) for painting and hit-testing, so OnPaint and Hit must agree on the
 * same geometry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Priredor
{
    internal sealed class ClaudeLinePickerView : PaintedControl
    {
        /// <summary>
        /// Logical layout sizes. The list stride is RowH + RowGap = 32, which OnPaint and
        /// OnMouseWheel also write out directly as 32.
        /// </summary>
        private const int RowH = 30, RowGap = 2, TabH = 26, HeadH = 44, NoteH = 22, Gap = 8;
        /// <summary>
        /// Fractional cap on visible rows: a longer list shows half of a sixth row, giving ListH =
        /// 5.5*30 + 4*2 = 173.
        /// </summary>
        private const float MaxRows = 5.5f;

        private readonly List<ServerLine> lines;
        private readonly List<ClaudeLineSlot> slots;
        private readonly int limit;
        private readonly ToolTip tip = new ToolTip();

        private Action<string> picked;
        private Action resized;
        private string tipText;
        /// <summary>
        /// focus is the keyboard-highlighted index into Listed, with -1 meaning none. scroll is a
        /// pixel offset into the list, clamped in OnMouseWheel.
        /// </summary>
        private int focus = -1, scroll;

        public string Chosen { get; private set; }
        public string Tab { get; private set; }
        public bool IsOpen { get; private set; }
        public bool ShowRest { get; private set; }
        public string Note { get; private set; }
        public List<CountryTab> Tabs = new List<CountryTab>();

        public event Action<string> Picked
        {
            // Lock-free subscribe: combine with the current delegate and retry whenever
            // CompareExchange finds picked changed in between, so concurrent add and remove calls
            // don't drop each other.
            add { var a = picked; Action<string> b; do { b = a; var c = (Action<string>)Delegate.Combine(b, value); a = Interlocked.CompareExchange(ref picked, c, b); } while (a != b); }
            remove { var a = picked; Action<string> b; do { b = a; var c = (Action<string>)Delegate.Remove(b, value); a = Interlocked.CompareExchange(ref picked, c, b); } while (a != b); }
        }
        public event Action Resized
        {
            // Same compare-and-retry pattern as Picked, applied to the resized field.
            add { var a = resized; Action b; do { b = a; var c = (Action)Delegate.Combine(b, value); a = Interlocked.CompareExchange(ref resized, c, b); } while (a != b); }
            remove { var a = resized; Action b; do { b = a; var c = (Action)Delegate.Remove(b, value); a = Interlocked.CompareExchange(ref resized, c, b); } while (a != b); }
        }

        /// <summary>
        /// Starts closed, so the initial height is only the header plus the note if one is given;
        /// the width is fixed at 392 logical units.
        /// </summary>
        public ClaudeLinePickerView(List<ServerLine> lines, List<ClaudeLineSlot> slots, string chosen, int limit, string note)
        {
            this.lines = lines; this.slots = slots;
            Chosen = chosen; this.limit = limit; Note = note;
            AccessibleRole = AccessibleRole.ComboBox;
            Tabs = ClaudeLinePicker.Tabs(slots, chosen);
            Size = new Size(392, LogicalHeight());
        }

        protected override bool CanPress(Point p) { return false; }
        protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }

        private ServerLine Line(string id) { return lines.FirstOrDefault(l => l.Id == id); }
        private ClaudeLineSlot SlotOf(string id) { return slots.FirstOrDefault(s => s.Id == id); }
        /// <summary>
        /// Rows shown for the current tab: the top group, plus the remaining group once ShowRest is
        /// set.
        /// </summary>
        public List<string> Listed { get { var r = ClaudeLinePicker.TabLines(slots, Tab, Chosen); return ShowRest ? r.Top.Concat(r.Rest).ToList() : r.Top; } }
        /// <summary>
        /// Zero once the rest is shown, which also removes the extra "more" row from Items.
        /// </summary>
        public int MoreCount { get { return ShowRest ? 0 : ClaudeLinePicker.TabLines(slots, Tab, Chosen).Rest.Count; } }
        public string TitleText
        {
            get
            {
                var l = Line(Chosen);
                // When Chosen has no matching line, it shows the raw id, or a fixed message when
                // Chosen is null.
                return l == null ? (Chosen ?? "现在没有能放这个号的线路") : ClaudeLinePicker.ChoiceTitle("", AccountLook.Look(l).Name, SlotOf(l.Id));
            }
        }

        /// <summary>
        /// Counts the "more" row as an item whenever hidden lines remain.
        /// </summary>
        private int Items { get { return Listed.Count + (MoreCount > 0 ? 1 : 0); } }
        /// <summary>
        /// At least one row is kept even for an empty tab, and at most MaxRows.
        /// </summary>
        private float ListRows { get { var n = Items; return n > MaxRows ? MaxRows : Math.Max(n, 1); } }
        private int ListH { get { return (int)Math.Round(ListRows * RowH + (Math.Floor(ListRows) - 1) * RowGap); } }

        private List<Rectangle> TabRects(float k)
        {
            var r = new List<Rectangle>();
            // Wraps against the control width, or against 392 scaled by k while Width is still
            // zero.
            int x = 0, y = 0, cap = Width > 0 ? Width : (int)(392 * k);
            using (var f = Palette.Font(9f, true))
                foreach (var t in Tabs)
                {
                    int w = Palette.Measure(ClaudeLinePicker.TabTitle(t), f).Width + (int)(20 * k);
                    // A tab starts a new row 32*k lower only when it is not first on its row, so a
                    // tab wider than cap still gets placed.
                    if (x > 0 && x + w > cap) { x = 0; y += (int)(32 * k); }
                    r.Add(new Rectangle(x, y, w, (int)(TabH * k))); x += w + (int)(6 * k);
                }
            return r;
        }

        /// <summary>
        /// Converts the last tab's bottom back to logical units. For example, two rows at k=1 end
        /// at 32+26, giving 58.
        /// </summary>
        private int TabsH(float k) { var r = TabRects(k); return r.Count == 0 ? 0 : (int)Math.Round((double)(r.Last().Bottom / k)); }

        // 逻辑高：航向 + [线路一句] + [8+切换器+8+列表]。闭合没有切换器。
        private int LogicalHeight()
        {
            // Example: a closed picker with a note is 44+22 = 66. Open, with one tab row and three
            // lines, it is 66+8+26+8+94 = 202.
            int h = HeadH + (Note != null ? NoteH : 0);
            if (IsOpen) h += Gap + TabsH(Palette.Scale) + Gap + ListH;
            return h;
        }
        private int Top0(float k) { return (int)((HeadH + (Note != null ? NoteH : 0) + Gap) * k); }
        /// <summary>
        /// The list begins one Gap below the tab block, with both values scaled here.
        /// </summary>
        private int ListTop(float k) { return Top0(k) + (int)((TabsH(k) + Gap) * k); }

        private void Relayout()
        {
            var d = FindForm() as Dialog;
            bool loaded = d != null && d.Loaded;
            int h = LogicalHeight();
            // Until the owning Dialog reports Loaded, the unscaled logical height is set; after
            // that, the height is multiplied by K.
            Height = loaded ? (int)Math.Round(h * K) : h;
            Invalidate();
            if (resized != null) resized();
        }

        /// <summary>
        /// Opening resets the tab to the default for Chosen and clears the rest view, scroll and
        /// focus. Closing keeps Tab as it was.
        /// </summary>
        public void Toggle() { IsOpen = !IsOpen; if (IsOpen) { Tab = ClaudeLinePicker.DefaultTab(Tabs, slots, Chosen); ShowRest = false; scroll = 0; focus = -1; } Relayout(); }
        public void ChooseTab(string code) { Tab = code; ShowRest = false; scroll = 0; focus = -1; Relayout(); }
        public void ShowRestLines() { ShowRest = true; Relayout(); }

        public void Pick(string id)
        {
            var s = SlotOf(id);
            // Ignores unknown ids and blocked slots. The blocked check is skipped when the id is
            // already chosen, so reselecting the current line still closes the list and fires
            // Picked.
            if (s == null || (s.Blocked && id != Chosen)) return;
            Chosen = id; Note = null; IsOpen = false; Relayout();
            if (picked != null) picked(id);
        }
        /// <summary>
        /// Unlike Pick, it performs no slot check and raises no Picked event.
        /// </summary>
        public void Select(string id) { Chosen = id; Note = null; IsOpen = false; Relayout(); }

        private string Hit(Point p)
        {
            float k = K;
            // The header is tested first and works whether the picker is open or closed; tabs and
            // rows are only hit while it is open.
            if (p.Y < HeadH * k) return "head";
            if (!IsOpen) return null;
            int t = Top0(k);
            var tabs = TabRects(k);
            for (int i = 0; i < tabs.Count; i++) { var r = tabs[i]; r.Offset(0, t); if (r.Contains(p)) return "tab:" + Tabs[i].Code; }
            int lt = ListTop(k);
            if (p.Y < lt || p.Y >= lt + ListH * k) return null;
            // Row index from the scrolled offset. For example, at k=1, a point 70 px below the
            // list top with scroll 30 gives (70+30)/32 = 3, the fourth listed id.
            int o = (int)((p.Y - lt + scroll) / (RowH * k + RowGap * k));
            var all = Listed;
            if (o >= 0 && o < all.Count) return "row:" + all[o];
            // The "more" row sits directly after the last listed id.
            if (o == all.Count && MoreCount > 0) return "more";
            return null;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            var h = Hit(e.Location);
            if (h == "head") Toggle();
            else if (h == "more") ShowRestLines();
            else if (h != null && h.StartsWith("tab:")) ChooseTab(h.Substring(4));
            else if (h != null && h.StartsWith("row:")) Pick(h.Substring(4));
            base.OnMouseClick(e);
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The scroll limit is the full item height minus the visible band. For example, 8
            // items at k=1 give 256-173 = 83. One notch of Delta 120 moves 30 px, and a negative
            // delta scrolls down.
            if (IsOpen) { float k = K; int m = Math.Max(0, (int)(Items * 32 * k - ListH * k)); scroll = Math.Max(0, Math.Min(m, scroll - e.Delta / 4)); Invalidate(); }
            base.OnMouseWheel(e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            var h = Hit(e.Location);
            string txt = null;
            if (h == "head") { var l = Line(Chosen); if (l != null && !string.IsNullOrEmpty(l.Exit)) txt = l.Exit; }
            else if (h != null && h.StartsWith("row:")) { var l = Line(h.Substring(4)); if (l != null && !string.IsNullOrEmpty(l.Exit)) txt = l.Exit; }
            // SetToolTip is called only when the text changes. The tip shows the Exit of the
            // chosen line over the header, or of the hovered row.
            if (txt != tipText) { tipText = txt; tip.SetToolTip(this, txt ?? ""); }
            // Shows the hand cursor over anything clickable; only a blocked row that is not the
            // chosen one gets the default cursor.
            Cursor = h != null && (!h.StartsWith("row:") || SlotOf(h.Substring(4)) == null || !SlotOf(h.Substring(4)).Blocked || h.Substring(4) == Chosen) ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Claims Up and Down so they reach OnKeyDown instead of being used for focus navigation.
        /// </summary>
        protected override bool IsInputKey(Keys k) { return k == Keys.Up || k == Keys.Down || base.IsInputKey(k); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            var all = Listed;
            // Arrows clamp focus into the list, so the first Up or Down from -1 lands on row 0.
            // Space or Return picks the focused row when open; otherwise it toggles the picker.
            if (IsOpen && (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up) && all.Count > 0)
            { focus = Math.Max(0, Math.Min(all.Count - 1, focus + (e.KeyCode == Keys.Down ? 1 : -1))); Invalidate(); e.Handled = true; }
            else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            { if (IsOpen && focus >= 0 && focus < all.Count) Pick(all[focus]); else Toggle(); e.Handled = true; }
            else base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Smooth(g); g.Clear(ParentColor);
            float k = K;
            // The half-pixel inset keeps the 1 px rounded stroke inside the control bounds.
            var head = new RectangleF(0.5f, 0.5f, Width - 1.5f, HeadH * k - 1.5f);
            var fill = Motion.Mix(Palette.Field, Palette.RowHover, H);
            Palette.Fill(g, head, 10 * k, fill);
            Palette.Stroke(g, head, 10 * k, IsOpen ? Palette.BlueLine : Palette.Line, 1f);
            var t1 = IsOpen ? "收起 ▴" : "换一条 ▾";
            int rx = Width - (int)(12 * k);
            // The toggle hint is drawn only when there are tabs, and rx shrinks by its width so
            // the title ellipsis stops before it.
            if (Tabs.Count > 0)
                using (var f = Palette.Font(9f, true))
                {
                    int w = Palette.Measure(t1, f).Width + 2;
                    Palette.Draw(g, t1, f, new Rectangle(rx - w, 0, w, (int)(HeadH * k)), Palette.Blue, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    rx -= w + (int)(10 * k);
                }
            using (var f = Palette.Font(10f, true))
                Palette.Draw(g, TitleText, f, new Rectangle((int)(12 * k), 0, rx - (int)(12 * k), (int)(HeadH * k)), Chosen == null ? Palette.Ink3 : Palette.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if (Note != null)
                using (var f = Palette.Font(8.5f, false))
                    Palette.Draw(g, Note, f, new Rectangle(0, (int)(HeadH * k), Width, (int)(NoteH * k)), Palette.AmberText, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // Accessible name and description are refreshed on every paint from the current title
            // and open state.
            AccessibleName = TitleText; AccessibleDescription = IsOpen ? "收起 ▴" : "换一条 ▾";

            if (IsOpen)
            {
                int t = Top0(k);
                var tabs = TabRects(k);
                using (var f = Palette.Font(9f, true))
                    for (int i = 0; i < tabs.Count; i++)
                    {
                        var r = tabs[i]; r.Offset(0, t);
                        bool on = Tabs[i].Code == Tab;
                        var rr = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
                        if (on) Palette.Fill(g, rr, 8 * k, Palette.Bee); else Palette.Stroke(g, rr, 8 * k, Palette.Line3, 1f);
                        Palette.Draw(g, ClaudeLinePicker.TabTitle(Tabs[i]), f, r, on ? Palette.OnAccent : Palette.Ink2, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    }

                int ly = ListTop(k), lh = (int)(ListH * k);
                // Clips to the list band so partially scrolled rows are cut off at its edges; the
                // old clip is restored after the list.
                var clipRect = new Rectangle(0, ly, Width, lh); var old = g.Clip; g.SetClip(clipRect);
                var all = Listed; int stride = (int)(32 * k), pw = (int)(30 * k);
                for (int i = 0; i < all.Count; i++)
                {
                    int y = ly + i * stride - scroll;
                    // Skips rows entirely outside the visible band, and ids that lack either a
                    // line or a slot.
                    if (y + pw < ly || y > ly + lh) continue;
                    var l = Line(all[i]); var s = SlotOf(all[i]); if (l == null || s == null) continue;
                    bool sel = all[i] == Chosen, off = s.Blocked && !sel;
                    // Blocked rows that are not selected are faded 55% toward the surface colour.
                    Func<Color, Color> mute = c => off ? Motion.Mix(c, Palette.Surface, 0.55f) : c;
                    // Leaves 8*k on the right for the scrollbar thumb whenever the list overflows
                    // MaxRows.
                    var rr = new RectangleF(0, y, Width - (Items > MaxRows ? 8 * k : 0f), pw);
                    if (sel) Palette.Fill(g, rr, 8 * k, Palette.BlueBg);
                    else if (i == focus && Focused) Palette.Fill(g, rr, 8 * k, Palette.RowHover);
                    float d = 13 * k; var dot = new RectangleF(8 * k, y + (pw - d) / 2, d, d);
                    if (sel) { using (var b = new SolidBrush(Palette.Blue)) g.FillEllipse(b, dot); using (var b = new SolidBrush(Palette.OnAccent)) g.FillEllipse(b, dot.X + d / 2 - 2.5f * k, dot.Y + d / 2 - 2.5f * k, 5 * k, 5 * k); }
                    else using (var p = new Pen(mute(Palette.Line2), 1.6f * k)) g.DrawEllipse(p, RectangleF.Inflate(dot, -0.8f * k, -0.8f * k));
                    // 右侧：速度文本(点+文)与账户数
                    int rx2 = (int)(rr.Right - 10 * k);
                    string word = null; Color wc = Palette.Ink3; bool dot2 = false;
                    // A down or full slot shows the busy word in amber instead of a speed. A speed
                    // word gets a coloured dot, green for fast, amber for medium and red
                    // otherwise.
                    if (s.Down || s.Full) { word = ClaudeLinePicker.BusyWord(s); wc = Palette.AmberText; }
                    else { word = ClaudeLinePicker.SpeedWord(s.Speed); wc = s.Speed == "fast" ? Palette.GreenText : s.Speed == "medium" ? Palette.AmberText : Palette.RedText; dot2 = word != null; }
                    if (word != null)
                        using (var f = Palette.Font(8.5f, false))
                        {
                            int w = Palette.Measure(word, f).Width + 2;
                            Palette.Draw(g, word, f, new Rectangle(rx2 - w, y, w, pw), mute(wc), TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                            rx2 -= w + (int)(4 * k);
                            if (dot2) { float m = 6 * k; using (var b = new SolidBrush(mute(wc))) g.FillEllipse(b, rx2 - m, y + (pw - m) / 2, m, m); rx2 -= (int)(m + 10 * k); }
                            else rx2 -= (int)(6 * k);
                        }
                    using (var f = Palette.Mono(8.5f, false))
                    {
                        // The account count turns amber once it reaches limit.
                        string ds = ClaudeLinePicker.AccountsText(s.Accounts, limit);
                        int w = Palette.Measure(ds, f).Width + 2;
                        Palette.Draw(g, ds, f, new Rectangle(rx2 - w, y, w, pw), mute(s.Accounts >= limit ? Palette.AmberText : Palette.Ink3), TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                        rx2 -= w + (int)(10 * k);
                    }
                    // Laid out right to left, so the line name takes whatever width the status
                    // word and count leave, and is ellipsized.
                    using (var f = Palette.Font(9.5f, sel))
                        Palette.Draw(g, AccountLook.Look(l).Name, f, new Rectangle((int)(28 * k), y, rx2 - (int)(28 * k), pw), mute(Palette.Ink), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                if (MoreCount > 0)
                {
                    // Placed one stride after the last listed row, scrolling with the list.
                    int y = ly + all.Count * stride - scroll;
                    using (var f = Palette.Font(9f, true))
                        Palette.Draw(g, ClaudeLinePicker.MoreTitle(MoreCount), f, new Rectangle((int)(28 * k), y, Width - (int)(28 * k), pw), Palette.Blue, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                // Thumb height is the ratio of visible to total height, with a minimum of 20*k.
                // For example, lh 173 over total 256 gives about 117, and it travels lh-th as
                // scroll goes from 0 to total-lh.
                if (Items > MaxRows) { int total = Items * stride; float th = Math.Max(20 * k, (float)lh * lh / total), ty = ly + (lh - th) * scroll / Math.Max(1, total - lh); Palette.Fill(g, new RectangleF(Width - 5 * k, ty, 4 * k, th), 2 * k, Palette.Line3); }
                g.Clip = old;
            }
            FocusCue(g, 10 * k);
        }
    }
}
