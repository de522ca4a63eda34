/*
 * Paints a list of check results: when every check passes it shows a single green pill, and
 * otherwise the rows the summary selects, with a toggle line beneath them. A click, Space or Enter
 * switches to the full list and back. Set replaces the list, collapses the view and refreshes the
 * tooltip. LogicalHeight gives the unscaled height the current mode needs, and Resized fires on
 * each toggle but not from Set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Priredor {
    internal sealed class ClaudeChecksView : PaintedControl {
        /// <summary>
        /// Unscaled heights; painting multiplies them by K.
        /// </summary>
        const int PillH = 26, RowH = 20;

        public event Action Resized;

        public bool Expanded { get; private set; }

        List<ClaudeCheck> items = new List<ClaudeCheck>();
        readonly ToolTip tip = new ToolTip();

        public ClaudeChecksView() { AccessibleRole = AccessibleRole.PushButton; }
        /// <summary>
        /// No point counts as pressable; toggling comes from OnMouseClick instead.
        /// </summary>
        protected override bool CanPress(Point p) { return false; }

        protected override void Dispose(bool disposing) {
            if (disposing) tip.Dispose();
            base.Dispose(disposing);
        }

        public void Set(List<ClaudeCheck> next) {
            // An equal list is ignored, so the Expanded state and tooltip survive unchanged
            // updates; a null next throws here.
            if (next.SequenceEqual(items)) return;
            // Copied, so later edits to the caller's list don't change what is painted.
            items = next.ToList();
            Expanded = false;
            tip.SetToolTip(this, ClaudeChecks.Text(items));
            Invalidate();
        }

        /// <summary>
        /// Recomputed on every read; nothing is cached.
        /// </summary>
        private ClaudeCheckSummary Sum { get { return ClaudeLook.Summary(items); } }
        List<ClaudeCheck> Rows { get { return Expanded ? items : Sum.Shown; } }

        public int LogicalHeight {
            get {
                if (items.Count == 0) return 0;
                if (Sum.AllOK && !Expanded) return PillH;
                // One row per check plus one for the toggle line, e.g. 3 rows give 3*20+20 = 80;
                // when all pass and the view is expanded, every item counts.
                return Rows.Count * RowH + RowH;
            }
        }

        public void Toggle() { Expanded = !Expanded; Invalidate(); if (Resized != null) Resized(); }
        protected override void OnMouseClick(MouseEventArgs e) { Toggle(); base.OnMouseClick(e); }

        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { Toggle(); e.Handled = true; }
            else base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; Smooth(g); g.Clear(ParentColor);
            float k = K;
            ClaudeCheckSummary s = Sum;
            // Screen readers get the shown labels joined by a full-width comma, refreshed on each
            // paint.
            AccessibleName = s.AllOK ? "一切正常"
                : string.Join("，", s.Shown.Select(c => c.Label).ToArray());

            if (s.AllOK && !Expanded) {
                using (var f = Palette.Font(9, true)) {
                    var text = "✓  一切正常  ▾";
                    // The pill is as wide as its text plus 24 scaled units of padding.
                    int wpill = Palette.Measure(text, f).Width + (int)(24 * k);
                    var r = new RectangleF(0.5f, 0.5f, wpill, PillH * k - 1);
                    Palette.Fill(g, r, PillH * k / 2, Motion.Mix(Palette.GreenPill, Palette.GreenHalo, H));
                    Palette.Draw(g, text, f, Rectangle.Round(r), Palette.GreenText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                FocusCue(g, PillH * k / 2);
                return;
            }

            // y advances one scaled row per check, so the toggle line lands directly under the
            // last row.
            int y = 0, rh = (int)(RowH * k);
            using (Font f = Palette.Font(9, false)) {
                foreach (var c in Rows) {
                    Color tone = c.State == CheckState.Ok ? Palette.GreenText
                        : c.State == CheckState.Warn ? Palette.AmberText : Palette.RedText;
                    string mark = c.State == CheckState.Ok ? "✓"
                        : c.State == CheckState.Warn ? "!" : "✕";
                    Palette.Draw(g, mark, f, new Rectangle(0, y, (int)(16 * k), rh), tone,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    // Labels start past the 16-unit mark column; passing checks use neutral ink,
                    // and the others use their state colour.
                    Palette.Draw(g, c.Label, f, new Rectangle((int)(18 * k), y, Width - (int)(18 * k), rh),
                        c.State == CheckState.Ok ? Palette.Ink2 : tone,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    y += rh;
                }
            }
            using (Font f = Palette.Font(8.5f, true)) {
                Palette.Draw(g, ClaudeLook.ChecksToggle(Expanded, items.Count), f,
                    new Rectangle((int)(18 * k), y, Width - (int)(18 * k), rh), Palette.Blue,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
            FocusCue(g, 6 * k);
        }
    }
}
