/*
 * Builds one borderless, scrollable dialog style: a heading row with a close button and divider,
 * then a top-down flow panel (Body) that the helper methods fill with labels, inputs, settings,
 * rows and answer buttons. All sizes are written in logical pixels, and OnLoad scales the whole
 * form once by Palette.Scale. After that, Fit sets the client height to where Body's rows really
 * end. It switches to scrolling when that height would pass the screen's working area, and Keep
 * clamps the window back on screen. Once loaded, any later Body layout posts another Fit, so rows
 * shown, hidden or expanded resize the dialog.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Priredor {
    // 统一对话框：无边框、标题条、流式结构，高度随内容自适应。
    // 所有尺寸按逻辑像素写，构造完成后按 Palette.Scale 整体放大。
    internal sealed class Dialog : Form {
        /// <summary>
        /// Content column that every helper appends to; it grows and shrinks with its rows, and Fit
        /// reads its Bottom to decide the form's height.
        /// </summary>
        public readonly FlowLayoutPanel Body;
        /// <summary>
        /// Logical dialog width; content is sized at width - 48, leaving the 24-pixel side margins
        /// used by the heading, divider and Body.
        /// </summary>
        private readonly int width;
        /// <summary>
        /// Set in OnLoad only after scaling; before that Fit returns at once and Body layouts do
        /// not post refits.
        /// </summary>
        private bool loaded;
        public readonly Label Heading;

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        public Dialog(string title, int width = 440) {
            Body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Palette.Surface };
            this.width = width;
            Text = title;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Palette.Surface;
            // The form has no border, so a one-pixel frame is painted; subtracting 1 keeps the
            // right and bottom lines inside the client area.
            Paint += (_, e) => { using (Pen p = new Pen(Palette.Line2)) e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1); };
            AutoScaleMode = AutoScaleMode.None;

            KeyPreview = true;
            // KeyPreview lets Escape reach the form first, so it closes the dialog whichever child
            // control has focus.
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            Label head = new Label { Text = title, Font = Palette.Font(11.5f, true), ForeColor = Palette.Ink, AutoSize = true, Location = new Point(D(24), D(18)) };
            Heading = head;
            // Shared by the form surface and the heading; non-left presses are ignored, and a left
            // press releases mouse capture and then sends one message to the form's own handle.
            MouseEventHandler drag = (_, e) => {
                if (e.Button != MouseButtons.Left) return;
                ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            };
            MouseDown += drag; head.MouseDown += drag;

            // The close button sits 24 logical pixels in from the right edge, mirroring the left
            // margin; with the default width 440 its x is 440 - 24 - 28 = 388.
            FlatButton close = new FlatButton("\uE711", FlatButton.Kind.Icon) { FontSize = 8.5f, Size = new Size(D(28), D(28)), Location = new Point(D(width - 24 - 28), D(14)), BackColor = Palette.Surface };
            close.AccessibleName = "关闭";
            close.Click += delegate { Close(); };
            Panel line = new Panel { BackColor = Palette.Line, Location = new Point(D(24), D(52)), Size = new Size(D(width - 48), 1) };

            Body.Location = new Point(D(24), D(66));
            // A zero height in MaximumSize leaves the height unbounded, so the auto-sized flow
            // panel can only grow downward while its width is capped.
            Body.MaximumSize = new Size(D(width - 48), 0);

            Controls.AddRange(new Control[] { head, close, line, Body });
            // Provisional size only; Fit replaces the height once the form has loaded and been
            // scaled.
            ClientSize = new Size(D(width), D(120));
            // 超出屏幕时收成滚动区；长文本仍可读
            Shown += (_, e) => Fit();
            // Rows shown, hidden or grown after Load (pages, answers) refit once the body is laid out.
            Body.Layout += (_, e) => { if (loaded && IsHandleCreated) BeginInvoke((Action)(() => { if (!IsDisposed) Fit(); })); };
        }

        /// <summary>
        /// Returns its input unchanged: Form.Scale in OnLoad multiplies everything once, so values
        /// set before load stay logical. Code running after load, such as Hint's click handler,
        /// multiplies by Palette.Scale itself.
        /// </summary>
        public int D(int logical) { return logical; }
        public bool Loaded { get { return loaded; } }

        /// <summary>
        /// The order matters: scaling first, then loaded = true, then layout and Fit. Fit measures
        /// device pixels only after Scale, and it ignores calls until loaded is set.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            Palette.Darken(this);
            float factor = Palette.Scale;
            // Scale is skipped at factor 1, where it would change nothing.
            if (factor != 1f) Scale(new SizeF(factor, factor));
            loaded = true; // 之后高度变化即重算
            PerformLayout();
            Fit();
            // CenterParent 在模态对话框上不可靠；有所属窗口时手动居中
            if (Owner != null && StartPosition == FormStartPosition.CenterParent) {
                Rectangle o = Owner.Bounds;
                StartPosition = FormStartPosition.Manual;
                // Centres on the owner's bounds. For example, an owner at x 100, width 800, and a
                // dialog width 440 gives x = 100 + (800 - 440) / 2 = 280; Keep then pulls the
                // result back into the working area.
                Location = new Point(o.Left + (o.Width - Width) / 2, o.Top + (o.Height - Height) / 2);
                Keep();
            }
            // The fade-in starts at opacity 0 so the first frame is never drawn fully opaque.
            if (!Motion.Reduced) {
                Opacity = 0;
                double t0 = 0; Timer fade = new Timer { Interval = 15 };
                bool over = false;
                // The over flag makes stopping and disposing the timer happen once, whether the
                // fade finishes, the form closes or it is disposed mid-fade.
                Action end = delegate { if (over) return; over = true; fade.Stop(); fade.Dispose(); };
                fade.Tick += delegate(object s, EventArgs ev) {
                    if (IsDisposed || Disposing || !Visible) { end(); return; }
                    // Progress runs from 0 to 1 over 0.14 units of Motion.Now, is eased, and is
                    // pinned to exactly 1 at the end.
                    double p = Math.Min(1, (Motion.Now - t0) / 0.14);
                    Opacity = p >= 1 ? 1 : Motion.Ease(p);
                    if (p >= 1) end();
                };
                // t0 is taken at Shown rather than at Load, so layout time before the form appears
                // does not eat into the fade.
                Shown += delegate(object s, EventArgs ev) { if (!over) { t0 = Motion.Now; fade.Start(); } };
                FormClosed += delegate(object s, FormClosedEventArgs ev) { end(); };
            }
            base.OnLoad(e);
        }
        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
                return cp;
            }
        }

        /// <summary>
        /// Sizes the client area to Body's content plus a bottom margin, capped at the screen's
        /// working area; the width stays fixed.
        /// </summary>
        public void Fit() {
            if (!loaded) return;
            // 宽度恒定，记首选宽度
            if (fitWidth == 0) fitWidth = ClientSize.Width;
            // Mono sizes a flow panel from its labels' one-line heights even where MaximumSize wraps
            // them, which clips the last rows; the body takes the bottom its rows really reach.
            Body.MinimumSize = new Size(0, Body.Controls.Cast<Control>().Where(c => c.Visible || !Body.Visible).Select(c => c.Bottom + c.Margin.Bottom).DefaultIfEmpty(0).Max());
            // AutoScrollPosition.Y is zero or negative, so subtracting it restores the unscrolled
            // bottom. For example, Bottom 300 scrolled by 40 at scale 1 gives 300 + 40 + 22 = 362.
            int required = Body.Bottom - AutoScrollPosition.Y + (int)Math.Round(22f * Palette.Scale);
            Rectangle wa = Screen.FromControl((Control)Owner ?? this).WorkingArea;
            int max = wa.Height - (int)Math.Round(16f * Palette.Scale);
            // In the scrolling case the scroll bar's width is added, so the content area keeps its
            // first-measured width instead of losing room to the bar.
            if (required > max) { AutoScroll = true; ClientSize = new Size(fitWidth + SystemInformation.VerticalScrollBarWidth, max); }
            else { AutoScroll = false; ClientSize = new Size(fitWidth, required); }
            Invalidate();
            Keep();
        }
        // 把窗口钳回所属屏幕工作区，任何改形（内容/缩放/脚注）后都保证完整可见
        void Keep() {
            // Clamps each axis into the working area. For example, Top 1000 and Height 200 on an
            // area ending at 1080 give min(1000, 880) = 880. A window taller than the area is
            // pinned to its top.
            Rectangle wa = Screen.FromControl((Control)Owner ?? this).WorkingArea;
            Point p = new Point(Math.Max(wa.Left, Math.Min(Left, wa.Right - Width)),
                                 Math.Max(wa.Top, Math.Min(Top, wa.Bottom - Height)));
            if (p != Location) Location = p;
        }
        /// <summary>
        /// Captured on the first Fit, which runs after scaling, and reused so the width never
        /// drifts as the scroll bar appears or disappears.
        /// </summary>
        int fitWidth = 0;

        public Label Text_(string text, float size, Color color, bool bold = false, int after = 8) {
            // Wraps at the content width because MaximumSize fixes the width and leaves the height
            // free; after sets the gap below it.
            Label l = new Label { Text = text, Font = Palette.Font(size, bold), ForeColor = color, AutoSize = true, MaximumSize = new Size(D(width - 48), 0), Margin = new Padding(0, 0, 0, D(after)) };
            Body.Controls.Add(l); return l;
        }
        // 标题一行 + 输入框，返回输入框
        public TextBox Text_(string label, string value) {
            Text_(label, 9, Palette.Ink, false, 8);
            // Width is logical here; Add passes it through D like every other size.
            TextBox box = new TextBox { Text = value, Width = width - 48, MaxLength = 128, AccessibleName = label };
            Add(box, 8); return box;
        }
        // 整行主按钮
        public FlatButton Button(string text) {
            FlatButton b = new FlatButton(text, FlatButton.Kind.Primary) { Size = new Size(width - 48, 44), BackColor = Palette.Surface };
            Add(b, 8); return b;
        }
        // 上一项之后多空 h；Trim 把上一项之后的空隙定为 after
        public void Gap(int h) { Control last = Body.Controls[Body.Controls.Count - 1]; last.Margin = new Padding(last.Margin.Left, last.Margin.Top, last.Margin.Right, last.Margin.Bottom + D(h)); }
        public void Trim(int after) { Control last = Body.Controls[Body.Controls.Count - 1]; last.Margin = new Padding(last.Margin.Left, last.Margin.Top, last.Margin.Right, D(after)); }
        // 一行可点的提示；点开在下面展开说明，再点收起
        public void Hint(string title, string text, int after = 8) {
            // The size is logical and Add applies D; the link row is added before its hidden
            // explanation, so the explanation always sits right below it.
            FlatButton head = new FlatButton(title + "  \u203A", FlatButton.Kind.Link) { FontSize = 9f, Size = new Size(width - 48, 24), BackColor = Palette.Surface };
            Add(head, after);
            Label more = Text_(text, 9f, Palette.Ink3, false, after);
            more.Visible = false;
            // 收起时空隙在标题下，展开时在说明下
            head.Click += delegate { more.Visible = !more.Visible; head.Margin = new Padding(0, 0, 0, (int)((more.Visible ? 2 : after) * Palette.Scale)); Relayout(); };
        }
        // 内容改了尺寸（展开、换行）后重排并重算高度
        public void Relayout() { Body.PerformLayout(); Fit(); }
        // 以 OK 关闭；Dismiss 以给定结果关闭
        public void Accept() { Dismiss(DialogResult.OK); }
        /// <summary>
        /// Sets DialogResult before closing, so ShowDialog callers receive the given result.
        /// </summary>
        public void Dismiss(DialogResult result) { DialogResult = result; Close(); }
        public void Row(string name, string value) {
            // Two columns: the name column takes its text width, and the value column takes the
            // rest at 100 percent.
            TableLayoutPanel t = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Width = D(width - 48), Margin = new Padding(0, 0, 0, D(6)) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.Controls.Add(new Label { Text = name, Font = Palette.Font(9f), ForeColor = Palette.Ink3, AutoSize = true, Margin = new Padding(0, 4, 12, 4) }, 0, 0);
            // The label is as wide as its text and the anchor puts it right; Mono drew right-aligned bold text past the edge.
            t.Controls.Add(new Label { Text = value, Font = Palette.Font(9.5f, true), ForeColor = Palette.Ink, AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(0, 4, 0, 4) }, 1, 0);
            Body.Controls.Add(t);
        }
        // 标题一行，说明在下一行；标题旁可选一个问号图标，点开即对应说明，避免在复选框旁塞一堆括号时括号反而不读
        public void Setting(string title, string text, Control trailing, int after = 16, string tip = null) {
            Panel p = new Panel { Width = D(width - 48), BackColor = Palette.Surface, Margin = new Padding(0, 0, 0, D(after)) };
            Label t = new Label { Text = title, Font = Palette.Font(10f, true), ForeColor = Palette.Ink, AutoSize = true, Location = new Point(0, 0) };
            // The description wraps 120 logical pixels short of the content width, leaving that
            // strip for the trailing control on the right.
            Label sub = new Label { Text = text, Font = Palette.Font(9f), ForeColor = Palette.Ink3, AutoSize = true, MaximumSize = new Size(D(width - 48 - 120), 0), Location = new Point(0, D(24)) };
            // Mono grows a label on one line only; the description wraps at its width.
            sub.AutoSize = false; sub.Size = TextRenderer.MeasureText(text, sub.Font, new Size(sub.MaximumSize.Width, int.MaxValue), TextFormatFlags.WordBreak);
            // The trailing control arrives with logical size; here it is scaled and right-aligned
            // in the panel, 1 pixel down.
            trailing.Size = new Size(D(trailing.Width), D(trailing.Height));
            trailing.Location = new Point(p.Width - trailing.Width, D(1));
            p.Controls.AddRange(new Control[] { t, sub, trailing });
            if (tip != null) {
                FlatButton why = new FlatButton("\uE9CE", FlatButton.Kind.Icon) { FontSize = 8f, Size = new Size(D(20), D(20)), BackColor = Palette.Surface };
                why.AccessibleName = title + "：说明";
                new ToolTip().SetToolTip(why, tip);
                why.Click += delegate { MessageBox.Show(this, tip, title); };
                // Keeps the help icon 4 scaled pixels right of the title whenever the panel lays
                // out. The move happens only when the position differs, so the layout it triggers
                // does not repeat it.
                p.Layout += delegate { if (why.Left != t.Right + (int)(4f * Palette.Scale)) why.Left = t.Right + (int)(4f * Palette.Scale); };
                p.Controls.Add(why);
            }
            // 统一成流式布局：挂入 Body 前清零子控件边距，避免重复叠加形成双倍空隙
            foreach (Control c in p.Controls) c.Margin = Padding.Empty;
            // The height is set to the description's bottom before AutoSize is turned on, so the
            // panel starts out tall enough for the wrapped text.
            p.Height = sub.Bottom;
            p.AutoSize = true; p.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Body.Controls.Add(p);
        }
        /// <summary>
        /// Scales the control's logical size and replaces its margins with only a bottom gap, then
        /// appends it to Body.
        /// </summary>
        public void Add(Control c, int after = 8) { c.Size = new Size(D(c.Width), D(c.Height)); c.Margin = new Padding(0, 0, 0, D(after)); Body.Controls.Add(c); }
        // 二选一：No = 取消关闭；Yes = 同意并执行
        public void Answers(string no, string yes, int noWidth = 90) {
            Panel line = new Panel { Width = D(width - 48), Height = D(38), BackColor = Palette.Surface, Margin = new Padding(0, D(6), 0, 0) };
            // Yes labels longer than 8 characters get the wider 150 button; shorter ones get 110.
            FlatButton y = new FlatButton(yes, FlatButton.Kind.Primary) { Size = new Size(D(yes.Length > 8 ? 150 : 110), D(36)), BackColor = Palette.Surface };
            FlatButton n = new FlatButton(no, FlatButton.Kind.Outline) { Size = new Size(D(noWidth), D(36)), BackColor = Palette.Surface };
            // Buttons are right-aligned with an 8-pixel gap. At width 440 the line is 392 wide, so
            // yes sits at x 282 and a 90-wide no button at 282 - 8 - 90 = 184.
            y.Location = new Point(line.Width - y.Width, D(0)); n.Location = new Point(y.Left - D(8) - n.Width, D(0));
            y.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            n.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            line.Controls.AddRange(new Control[] { n, y });
            Body.Controls.Add(line);
        }
        // 三选：取消（左）返回 Cancel；其他（中）返回 No；确认（右）返回 OK
        public void Answers(string cancel, string other, string yes) {
            Panel line = new Panel { Width = D(width - 48), Height = D(38), BackColor = Palette.Surface, Margin = new Padding(0, D(6), 0, 0) };
            FlatButton y = new FlatButton(yes, FlatButton.Kind.Primary) { Size = new Size(D(110), D(36)), BackColor = Palette.Surface };
            FlatButton o = new FlatButton(other, FlatButton.Kind.Outline) { Size = new Size(D(120), D(36)), BackColor = Palette.Surface };
            FlatButton c = new FlatButton(cancel, FlatButton.Kind.Outline) { Size = new Size(D(70), D(36)), BackColor = Palette.Surface };
            // Laid out right to left at width 440: confirm at x 282, other at 282 - 8 - 120 = 154,
            // cancel at 154 - 8 - 70 = 76.
            y.Location = new Point(line.Width - y.Width, 0); o.Location = new Point(y.Left - D(8) - o.Width, 0); c.Location = new Point(o.Left - D(8) - c.Width, 0);
            y.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            o.Click += delegate { DialogResult = DialogResult.No; Close(); };
            c.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            line.Controls.AddRange(new Control[] { c, o, y });
            Body.Controls.Add(line);
        }
    }
}
