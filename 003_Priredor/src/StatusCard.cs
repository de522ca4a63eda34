/*
 * Paints a connection status card: a round key ringed in the colour of the current kind, a status
 * pill, a headline, a wrapped description, an optional three-step trail, a centred row of action
 * buttons, an optional note, and a footer that joins the local machine to the destination with a
 * route line. Show stores a StatusLook and starts tweens, so Paint blends from the previous Tone
 * into the new one. Paint records wordsBottom, and ActionRects and PaintExtras stack the later
 * parts from that value, so those parts follow the last paint. Mouse and keyboard input ends in
 * KeyClicked, CancelClicked or ActionClicked. focusAction picks which target the keyboard drives,
 * with -1 meaning the key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Priredor {
	// The home column's centrepiece: tells you whether you're connected and offers the action
	// the situation calls for.
	internal sealed class StatusCard : PaintedControl {
		/// <summary>
		/// Picks the Tone in ToneOf, whether the busy arc and the key outline are painted, and
		/// whether the key reacts at all, since Expired disables it.
		/// </summary>
		public StatusKind Kind;
		public event EventHandler KeyClicked;
		public event EventHandler CancelClicked;
		// The buttons the state calls for, laid out in a row of their own below the words; the
		// primary one (Actions[0]) takes the accent.  Nothing paints them at all when there's
		// nothing to offer.
		public NextAction[] Actions = new NextAction[0];
		/// <summary>
		/// Raised with the chosen action when a button rectangle is clicked, or on Space/Return
		/// while focusAction points at a button.
		/// </summary>
		public event Action<NextAction> ActionClicked;
		/// <summary>
		/// These labels are also measured for button widths and joined into the accessible name, so
		/// a longer label widens its button. SwitchLine reads SwitchTitle, and any value not
		/// listed, Disconnect among them, falls to the default label.
		/// </summary>
		private string ActionText(NextAction a) {
			switch (a) {
				case NextAction.Reconnect:  return "重新连接";
				case NextAction.Report:     return "提交工单";
				case NextAction.Renew:      return "去续费";
				case NextAction.Open:       return "开通 VIP";
				case NextAction.SwitchLine: return SwitchTitle;
				default:                    return "断开并恢复网络";
			}
		}
		public string Note = "";
		// The route being checked off step by step while we connect, so the wait tells them where
		// it has got to; null while there is nothing in flight to narrate.
		public StepState[] Trail;
		/// <summary>
		/// Each part's height is zero when the part is absent. This lets HeightFor, ActionRects and
		/// PaintExtras stack trail, buttons and note with no empty gaps.
		/// </summary>
		private int TrailH { get { return Trail == null ? 0 : (int)(30 * K); } }
		private int ActionsH { get { return Actions.Length == 0 ? 0 : (int)(46 * K); } }
		private int NoteH { get { return string.IsNullOrEmpty(Note) ? 0 : (int)(20 * K); } }
		// Where each button sits, positioned the same way at Paint and click time.
		private List<Tuple<RectangleF, NextAction>> ActionRects() {
			var r = new List<Tuple<RectangleF, NextAction>>();
			if (Actions.Length == 0) return r;
			float k = K, h = 34 * k, gap = 8 * k;
			float top = wordsBottom + TrailH + 6 * k;
			float[] ws;
			using (var f = Palette.Font(9f, true)) {
				ws = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Actions, (a) => Palette.Measure(ActionText(a), f).Width + 32 * k));
				float x = (Width - (float)System.Linq.Enumerable.Sum(ws) - gap * (ws.Length - 1)) / 2;
				for (int i = 0; i < Actions.Length; i++) {
					r.Add(System.Tuple.Create(new RectangleF(x, top, ws[i], h), Actions[i]));
					x += ws[i] + gap;
				}
			}
			return r;
		}
		public bool ShowCancel;
		/// <summary>
		/// The key's resting square, 104 units across and 30 down. Hit tests and the text layout
		/// use this unscaled rectangle, so hover growth changes neither.
		/// </summary>
		private RectangleF KeyRect {
			get {
				float d = 104 * K;
				return new RectangleF((Width - d) / 2, 30 * K, d, d);
			}
		}
		public string Pill = "未连接", Big = "点击连接", Desc = "";
		public string From = System.Environment.MachineName;
		public string To = "", IP = "";
		// Off: the key shows no hand cursor and ignores presses.
		public bool KeyEnabled = true;
		private int hotAction = -1;	// which of Actions the pointer is over
		public string SwitchTitle = "换一条人少的线路";
		private bool hotCancel;
		/// <summary>
		/// Bottom of the text block as measured in the last OnPaint. ActionRects and PaintExtras
		/// read it.
		/// </summary>
		private int wordsBottom;
		/// <summary>
		/// Advanced by the spin timer: angle by 14 degrees per 40 ms tick, so one turn takes about
		/// 1.03 s. phase moves by 1.5 and wraps at 11 to march the dashed wire.
		/// </summary>
		private float angle;
		private readonly System.Windows.Forms.Timer spin = new System.Windows.Forms.Timer { Interval = 40 };
		private float phase;
		/// <summary>
		/// morph blends was into the current tone. fresh fades and slides the words in. keyHot
		/// tracks hover on the key. ripple drives the green halo; at 1 it is at rest and invisible.
		/// </summary>
		private readonly Tween morph;
		private readonly Tween fresh, keyHot, ripple;
		/// <summary>
		/// Snapshot of the tone shown when the last kind change began. It stays null until then,
		/// and Tone.Mix returns the target tone while it is null.
		/// </summary>
		private Tone was;
		private bool shown;
		/// <summary>
		/// Starts from the neutral grey look used by Idle and any unlisted kind, then overrides per
		/// kind. Busy keeps the neutral fill and puts an amber glyph on it. Expired keeps the
		/// neutral ring and fill but turns the border and text red and greys the glyph. In the
		/// default branch, hovering mixes the glyph from ink toward blue.
		/// </summary>
		private Tone ToneOf(StatusKind kind) {
			var t = new Tone {
				Bg = Palette.Surface, Border = Palette.Line, PillFore = Palette.Ink3,
				PillBack = Palette.GreyPill, BigColor = Palette.Ink,
				Fill = Palette.Tile, Ring = Palette.Line, Tint = Palette.Ink, Wire = Palette.Wire, RingW = 6f };
			switch (kind) {
				case StatusKind.On:
					t.Bg = Palette.GreenBg; t.Border = Palette.GreenLine;
					t.PillFore = Palette.GreenText; t.PillBack = Palette.GreenPill; t.BigColor = Palette.GreenText;
					t.Fill = Palette.Green; t.Ring = Palette.GreenHalo; t.RingW = 7f; t.Tint = Palette.OnAccent; t.Wire = Palette.Green; break;
				case StatusKind.Fallback:
					t.Bg = Palette.AmberBg; t.Border = Palette.AmberLine;
					t.PillFore = Palette.AmberText; t.PillBack = Palette.AmberPill;
					t.Fill = Palette.Amber; t.Ring = Palette.AmberHalo; t.RingW = 7f; t.Tint = Palette.OnAccent; t.Wire = Palette.Amber; break;
				case StatusKind.Busy:
					t.Bg = Palette.AmberBg; t.Border = Palette.AmberLine;
					t.PillFore = Palette.AmberText; t.PillBack = Palette.AmberPill;
					t.Ring = Palette.AmberHalo; t.Tint = Palette.Amber; t.Wire = Palette.Amber; break;
				case StatusKind.Bad:
					t.Bg = Palette.RedBg; t.Border = Palette.RedLine;
					t.PillFore = Palette.RedText; t.PillBack = Palette.RedPill; t.BigColor = Palette.RedText;
					t.Fill = Palette.Red; t.Ring = Palette.RedHalo; t.RingW = 7f; t.Tint = Palette.OnAccent; t.Wire = Palette.Red; break;
				case StatusKind.Expired:
					t.Bg = Palette.RedBg; t.Border = Palette.RedLine;
					t.PillFore = Palette.RedText; t.PillBack = Palette.RedPill; t.BigColor = Palette.RedText;
					t.Fill = Palette.Tile; t.Ring = Palette.Line; t.Tint = Palette.Ink4; t.Wire = Palette.Red; break;
				default:
					if (KeyEnabled) t.Tint = Motion.Mix(Palette.Ink, Palette.Blue, keyHot.Value); break;
			}
			return t;
		}
		/// <summary>
		/// Once morph reaches 1, Tone.Mix hands back ToneOf's result directly, with no blending.
		/// </summary>
		private Tone Current() { return Tone.Mix(was, ToneOf(Kind), morph.Value); }
		public StatusCard() {
			AccessibleRole = AccessibleRole.PushButton;
			spin.Tick += (s, e) => { angle = (angle + 14) % 360; phase = (phase + 1.5f) % 11; Invalidate(); };
			// startAt 1: the card's first paint is its settled look; Show animates from there
			morph = new Tween(this, 1f); fresh = new Tween(this, 1f); keyHot = new Tween(this, 0f); ripple = new Tween(this, 1f);
		}
		// How tall the card needs to be to show these words at that width, never smaller than
		// the caller's minimum.
		public int HeightFor(int width, int least) {
			float k = K;
			int inner = width - 2 * (int)(24 * k);
			using (Font f1 = Palette.Font(19f, true), f2 = Palette.Font(9f)) {
				int bigH = Palette.Measure(Big, f1).Height;
				int descH = string.IsNullOrEmpty(Desc) ? 0 : TextRenderer.MeasureText(Desc, f2, new Size(inner, 999),
					TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
				int bottom = (int)(KeyRect.Bottom + 21 * k);	// matches Paint's offset below the key ring
				return Math.Max(least, bottom + (int)(20 * k) + (int)(8 * k) + bigH + descH + (int)(12 * k) + (int)(58 * k) + TrailH + ActionsH + NoteH);
			}
		}
		public void Show(StatusLook look, string to, string ip) {
			// Nothing animates before the first Show, so the card starts in its settled look. A
			// kind change snapshots the blended tone on screen, so an interrupted morph carries on
			// from what is visible. Moving into On also plays the 1.1 s ripple.
			if (shown && look.Kind != Kind) { was = Current(); morph.Play(0f, 1f, .5); if (look.Kind == StatusKind.On) ripple.Play(0f, 1f, 1.1); }
			if (shown && look.Big != Big) fresh.Play(0f, 1f, .6);
			shown = true;
			Kind = look.Kind; Pill = look.Pill; Big = look.Big; Desc = look.Desc; To = to; IP = ip; Trail = look.Trail;
			// An empty array stands in for null, so the Length checks elsewhere hold and
			// ActionRects returns nothing before PaintExtras reaches Actions[0].
			Actions = look.Actions ?? new NextAction[0];
			// Spins only while Busy and only when Windows UI effects are on. Otherwise the arc
			// stays at its last angle.
			if (Kind == StatusKind.Busy && SystemInformation.UIEffectsEnabled) spin.Start(); else spin.Stop();
			// When the button list shrinks below the focused index, keyboard focus falls back to
			// the key.
			if (!(focusAction < Actions.Length)) focusAction = -1;
			SayFocus(); Invalidate();
		}
		private int focusAction = -1;
		/// <summary>
		/// Builds the accessible name from the focused button's label, or from a verb for the key's
		/// state. Idle, or Bad with Reconnect as the primary action, reads as connect. It then adds
		/// the headline, the description and a prompt listing the buttons, and raises NameChange so
		/// screen readers read it again.
		/// </summary>
		private void SayFocus() {
			string verb = (Kind == StatusKind.Idle || (Kind == StatusKind.Bad && Actions.Length > 0 && Actions[0] == NextAction.Reconnect)) ? "连接" : (Kind == StatusKind.Busy ? "正在连接" : (Kind == StatusKind.Expired ? "已到期" : "断开连接"));
			string name = (focusAction >= 0 && focusAction < Actions.Length) ? ActionText(Actions[focusAction]) + " 按钮" : verb;
			AccessibleName = name + "，" + Big + "，" + Desc
				+ (Actions.Length > 0 ? "。按左右键选择：" + string.Join("、", System.Linq.Enumerable.Select(Actions, ActionText)) : "");
			AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
		}
		protected override void Dispose(bool disposing) {
			if (disposing) spin.Dispose();
			base.Dispose(disposing);
		}
		protected override void OnPaint(PaintEventArgs e) {
			// Clearing with the parent's colour lets the rounded corners blend into the
			// surroundings.
			var g = e.Graphics; Smooth(g); g.Clear(ParentColor);
			float k = K;
			// The half-pixel inset puts the 1-pixel border on pixel centres so it stays crisp.
			var card = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
			var tone = Current();
			var bg = tone.Bg; var border = tone.Border; var pillFore = tone.PillFore; var pillBack = tone.PillBack;
			var big = tone.BigColor; var ringFill = tone.Fill; var ringStroke = tone.Ring; var tint = tone.Tint; var wire = tone.Wire; float sw = tone.RingW;
			// On and Fallback get a solid, thicker wire and larger dots. Every other kind gets a
			// dashed, thinner wire.
			bool strokeIsFill = Kind == StatusKind.On || Kind == StatusKind.Fallback;
			Palette.Fill(g, card, 16 * k, bg);
			Palette.Stroke(g, card, 16 * k, border, 1f);
			// The key grows slightly under the cursor and shrinks while pressed.
			var keyR = KeyRect;
			// Half the width times (hover growth of up to 4% plus the press factor, minus 1). A
			// negative result shrinks the key.
			float g2 = keyR.Width * (.04f * keyHot.Value + Motion.Held(Pressed.Value, .94f) - 1f) / 2;
			keyR = RectangleF.Inflate(keyR, g2, g2);
			// As ripple runs from 0 to 1, the halo spreads out to 18% of the key's width and its
			// alpha falls from 180 to 0.
			if (ripple.Value < 1f) {
				float t = ripple.Value, grow = keyR.Width * .18f * t;
				using (var halo = new Pen(Color.FromArgb((int)(180 * (1 - t)), Palette.Green), 3 * k)) g.DrawEllipse(halo, RectangleF.Inflate(keyR, sw * k + grow, sw * k + grow));
			}
			// The ring is a larger filled disc under the key fill, so it shows as a band sw*k
			// wide.
			using (var ring = new SolidBrush(ringStroke)) g.FillEllipse(ring, RectangleF.Inflate(keyR, sw * k, sw * k));
			using (var fill = new SolidBrush(ringFill)) g.FillEllipse(fill, keyR);
			if (Kind == StatusKind.Idle || Kind == StatusKind.Busy || Kind == StatusKind.Expired)
				using (var p = new Pen(Palette.Line2, 1f * k)) g.DrawEllipse(p, keyR);
			// An 86-degree arc that starts at the top. Subtracting angle sweeps it
			// counter-clockwise as the timer ticks.
			if (Kind == StatusKind.Busy)
				using (var p = new Pen(Palette.Amber, 4 * k) { StartCap = LineCap.Round, EndCap = LineCap.Round })
					g.DrawArc(p, RectangleF.Inflate(keyR, 4 * k, 4 * k), -90 - angle, 86);
			using (var f = Palette.Icons(24)) Palette.Draw(g, "\uE7E8", f, Rectangle.Round(keyR), tint, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
			// Circles the key only when keyboard focus is on the key rather than on a button.
			if (Focused && ShowFocusCues && focusAction < 0) using (var p = new Pen(Palette.Blue, 2f)) g.DrawEllipse(p, RectangleF.Inflate(keyR, (sw + 3) * k, (sw + 3) * k));
			// The words need rows of their own: a status line doesn't wrap, the description often
			// does, and with the two side by side the line is truncated and the rest is lost.
			int pad = (int)(24 * k), inner = Width - 2 * pad;
			using (var f1 = Palette.Font(9f, true))
			using (var f2 = Palette.Font(19f, true))
			using (var f3 = Palette.Font(9f)) {
				var pc = Palette.Measure(System.Text.RegularExpressions.Regex.Replace(Pill, "[0-9]", "0"), f1);	// digits measured as 0 so the pill keeps its width as numbers change
				int bigH = Palette.Measure(Big, f2).Height;
				var flags3 = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak;
				int descH = TextRenderer.MeasureText(g, Desc, f3, new Size(inner, 999), flags3 | TextFormatFlags.NoPrefix).Height;
				// At 0 every text colour equals the background, so the words are invisible. The
				// pill also starts 6 units lower and slides up as fresh reaches 1.
				float moved = fresh.Value;
				pillFore = Motion.Mix(bg, pillFore, moved); pillBack = Motion.Mix(bg, pillBack, moved);
				big = Motion.Mix(bg, big, moved); var desc = Motion.Mix(bg, Palette.Ink3, moved);
				int pillH = (int)(20 * k);
				int pillTop = (int)(KeyRect.Bottom + (sw + 14) * k) + (int)((1f - moved) * 6 * k);
				float pillW = pc.Width + 30 * k, pillX = (Width - pillW) / 2;
				var pill = new RectangleF(pillX, pillTop, pillW, pillH);
				Palette.Fill(g, pill, pillH / 2f, pillBack);
				using (var b = new SolidBrush(pillFore)) g.FillEllipse(b, pill.X + 9 * k, pill.Y + pillH / 2f - 3.5f * k, 7 * k, 7 * k);
				Palette.Draw(g, Pill, f1, new Rectangle((int)(pill.X + 21 * k), (int)pill.Y, (int)(pc.Width + 8 * k), pillH), pillFore,
					TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
				Palette.Draw(g, Big, f2, new Rectangle(pad, pillTop + pillH + (int)(6 * k), inner, bigH), big, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
				Palette.Draw(g, Desc, f3, new Rectangle(pad, pillTop + pillH + (int)(8 * k) + bigH, inner, descH), desc, flags3);
				// The trail, the buttons and the note all stack below this value.
				wordsBottom = pillTop + pillH + (int)(8 * k) + bigH + descH + (int)(10 * k);
			}
			// Runs after wordsBottom is updated, because the trail and buttons are positioned from
			// it.
			PaintExtras(g);
			if (ShowCancel) {
				var r = CancelRect;
				// Hover is read from the live cursor position at paint time. OnMouseMove
				// invalidates the label when the hover state flips.
				bool hot = r.Contains(PointToClient(Cursor.Position));
				using (var f = Palette.Font(9f, true)) Palette.Draw(g, "取消", f, r, hot ? Palette.BlueHover : Palette.Blue, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
			}
			// The footer sits a fixed 58 units above the bottom, the same 58 that HeightFor
			// reserves.
			float lineY = Height - 58 * k;
			using (var line = new Pen(Palette.Line)) g.DrawLine(line, 20 * k, lineY, Width - 18 * k, lineY);
			using (Font small = Palette.Font(9f, true), mono = Palette.Mono(8f)) {
				int y2 = (int)(lineY + 11 * k), rowH = (int)(16 * k);
				// Only as wide as its own text needs, up to a cap.
				int fromW = Math.Min((int)(150 * k), Math.Max(Palette.Measure("本机", small).Width,
					Palette.Measure(From, mono).Width) + 4);
				Palette.Draw(g, "本机", small, new Rectangle((int)(20 * k), y2, fromW, rowH), Palette.Ink2, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
				Palette.Draw(g, From, mono, new Rectangle((int)(20 * k), y2 + rowH, fromW, rowH), Palette.Ink4, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
				// Right-aligned so the egress's IP lands directly under the name above it.
				int colW = Math.Max(Palette.Measure(To, small).Width, Palette.Measure(IP, mono).Width) + 4;
				int right = Width - (int)(18 * k);
				Palette.Draw(g, To, small, new Rectangle(right - colW, y2, colW, rowH), Kind == StatusKind.On ? Palette.GreenText : Palette.Ink2, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
				Palette.Draw(g, IP, mono, new Rectangle(right - colW, y2 + rowH, colW, rowH), Palette.Ink4, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

				// Between the rows: a route line, solid when on or falling back, dashed otherwise
				// and marching while connecting.
				float z1 = 20 * k + fromW + 16 * k, z2 = right - colW - 16 * k, liveY = y2 + rowH;
				// When the two columns leave no room between them, the route line and its dots are
				// skipped.
				if (z2 > z1) {
					using (var path = new Pen(wire, (strokeIsFill ? 4 : 2) * k)) {
						if (!strokeIsFill) {
							path.DashPattern = new[] { 3f, 2.5f };
							// Dash lengths scale with pen width, so one dash period is 3+2.5 =
							// 5.5. phase/2 runs from 0 to 5.5 and wraps after exactly one period,
							// so the march has no visible jump.
							path.DashOffset = Kind == StatusKind.Busy ? -phase / 2 : 0;
						}
						g.DrawLine(path, z1, liveY, z2, liveY);
					}
					// On uses 12-unit dots, each with a halo 2 units wider on every side. Other
					// kinds use 8-unit dots.
					float d = (Kind == StatusKind.On ? 12 : 8) * k;
					foreach (float x in new[] { z1, z2 }) {
						if (Kind == StatusKind.On) using (var halo = new SolidBrush(Palette.GreenHalo))
							g.FillEllipse(halo, x - d / 2 - 2 * k, liveY - d / 2 - 2 * k, d + 4 * k, d + 4 * k);
						using (var dot = new SolidBrush(wire)) g.FillEllipse(dot, x - d / 2, liveY - d / 2, d, d);
					}
				}
			}
		}
		/// <summary>
		/// Sits 16 units in from the right edge and 10 down, padded 8 wider and 6 taller than the
		/// measured text.
		/// </summary>
		private Rectangle CancelRect {
			get {
				using (var f = Palette.Font(9f, true)) {
					var size = Palette.Measure("取消", f);
					return new Rectangle(Width - (int)(16 * K) - size.Width - (int)(8 * K), (int)(10 * K), size.Width + (int)(8 * K), size.Height + (int)(6 * K));
				}
			}
		}
		/// <summary>
		/// Claims Escape and the arrow keys so they reach OnKeyDown instead of being used for focus
		/// navigation.
		/// </summary>
		protected override bool IsInputKey(Keys k) {
			if (k == Keys.Escape || k == Keys.Left || k == Keys.Right) return true;
			return base.IsInputKey(k);
		}
		protected override void OnMouseMove(MouseEventArgs e) {
			// Expired or a disabled key gets no hand cursor and no hover growth.
			bool onKey = KeyRect.Contains(e.Location) && Kind != StatusKind.Expired && KeyEnabled;
			var acts = ActionRects();
			int hotA = acts.FindIndex((x) => x.Item1.Contains(e.Location));
			bool onCancel = ShowCancel && CancelRect.Contains(e.Location);
			Cursor = (onKey || hotA >= 0 || onCancel) ? Cursors.Hand : Cursors.Default;
			if (hotA != hotAction) {
				// The old index is bounds-checked because Actions may have shrunk since the last
				// move. Both rectangles are inflated by 2 so the hover fill repaints fully.
				if (hotAction >= 0 && hotAction < acts.Count) Invalidate(Rectangle.Inflate(Rectangle.Round(acts[hotAction].Item1), 2, 2));
				if (hotA >= 0) Invalidate(Rectangle.Inflate(Rectangle.Round(acts[hotA].Item1), 2, 2));
				hotAction = hotA;
			}
			if (onCancel != hotCancel) { hotCancel = onCancel; Invalidate(CancelRect); }
			keyHot.To(onKey ? 1 : 0, .4, Motion.Spring);
			base.OnMouseMove(e);
		}
		protected override void OnMouseLeave(EventArgs e) { keyHot.To(0, .4, Motion.Spring); base.OnMouseLeave(e); }
		/// <summary>
		/// Lets the base class run its press feedback only on an active key.
		/// </summary>
		protected override bool CanPress(Point p) { return KeyRect.Contains(p) && Kind != StatusKind.Expired && KeyEnabled; }
		/// <summary>
		/// Hit order is buttons, then the cancel label, then the key. Press checks Expired and
		/// KeyEnabled again.
		/// </summary>
		protected override void OnMouseClick(MouseEventArgs e) {
			var hit = ActionRects().FirstOrDefault(a => a.Item1.Contains(e.Location));
			if (hit != null) { if (ActionClicked != null) ActionClicked(hit.Item2); }
			else if (ShowCancel && CancelRect.Contains(e.Location)) { if (CancelClicked != null) CancelClicked(this, e); }
			else if (KeyRect.Contains(e.Location)) Press();
			base.OnMouseClick(e);
		}
		private void PaintExtras(Graphics g) {
			float k = K;
			if (Trail != null) {
				// Three fixed step names. Trail entries past three are ignored, and a shorter
				// Trail draws fewer steps.
				string[] names = { "找服务器", "建立通道", "核对出口" };
				float disc = 18 * k, gap = 6 * k, c = 22 * k, w2 = 8 * k;
				using (var mf = Palette.Font(8.5f, true)) {
					var widths = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(names, (n) => disc + gap + Palette.Measure(n, mf).Width));
					// The three label blocks plus two connectors, each c long with w2 padding on
					// both sides.
					float total = (float)System.Linq.Enumerable.Sum(widths) + 2 * (c + 2 * w2);
					float x0 = (Width - total) / 2;
					float y = wordsBottom + (TrailH - disc) / 2 - 4 * k;
					for (int i = 0; i < 3 && i < Trail.Length; i++) {
						var st = Trail[i];
						// Done is green, Now is amber, Failed is red, and any other state stays
						// neutral. The connector after a Done step also turns green.
						var fill = st == StepState.Done ? Palette.Green : (st == StepState.Now ? Palette.AmberPill : (st == StepState.Failed ? Palette.Red : Palette.Tile));
						var stroke = st == StepState.Done ? Palette.Green : (st == StepState.Now ? Palette.Amber : (st == StepState.Failed ? Palette.Red : Palette.Line2));
						var back = st == StepState.Done ? Palette.GreenText : (st == StepState.Now ? Palette.AmberText : (st == StepState.Failed ? Palette.RedText : Palette.Ink4));
						var rc = new RectangleF(x0, y, disc, disc);
						using (var fb = new SolidBrush(fill)) g.FillEllipse(fb, rc);
						using (var sp = new Pen(stroke, 1f)) g.DrawEllipse(sp, rc);	// hairline ring so a white "done" tick still has an edge against the card
						// Only Done and Failed get a mark inside the disc.
						string mk = st == StepState.Done ? "✓" : (st == StepState.Failed ? "✕" : "");
						if (mk != "") using (var tf = Palette.Font(7.5f, true)) Palette.Draw(g, mk, tf, Rectangle.Round(rc), Palette.OnAccent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
						Palette.Draw(g, names[i], mf, new Rectangle((int)(x0 + disc + gap), (int)y - 2, (int)(widths[i] - disc - gap + 4), (int)disc + 4), back, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
						x0 += widths[i];
						if (i < 2) {
							x0 += w2;
							using (var lp = new Pen(st == StepState.Done ? Palette.GreenLine : Palette.Line, 2f * k)) g.DrawLine(lp, x0, y + disc / 2, x0 + c, y + disc / 2);
							x0 += c + w2;
						}
					}
				}
			}
			var here = PointToClient(System.Windows.Forms.Cursor.Position);
			foreach (var h in ActionRects()) {
				var r = h.Item1;
				bool primary = h.Item2 == Actions[0], hot = r.Contains(here);
				// The primary action is filled unless it disconnects; the others are framed
				// unless the primary one disconnects.
				bool filled = primary && h.Item2 != NextAction.Disconnect;
				bool framed = !primary ?
					Actions[0] != NextAction.Disconnect :
					h.Item2 == NextAction.Disconnect;
				using (var f = Palette.Font(9f, true)) {
					if (filled) {
						Palette.Fill(g, r, 9 * k, hot ? Palette.BlueHover : Palette.Blue);
						Palette.Draw(g, ActionText(h.Item2), f, Rectangle.Round(r), Palette.OnAccent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
					} else if (framed) {
						Palette.Stroke(g, r, 9 * k, hot ? Palette.BlueLine : Palette.Line3, 1f);
						Palette.Draw(g, ActionText(h.Item2), f, Rectangle.Round(r), Palette.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
					} else Palette.Draw(g, ActionText(h.Item2), f, Rectangle.Round(r), hot ? Palette.BlueHover : Palette.Blue, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
				}
				// Buttons are matched to the focused index by value, so each button equal to that
				// action gets the outline.
				if (Focused && ShowFocusCues && focusAction >= 0 && focusAction < Actions.Length && h.Item2 == Actions[focusAction]) Palette.Stroke(g, RectangleF.Inflate(r, 3 * k, 3 * k), 11 * k, Palette.Blue, 2f);
			}
			// The band is 20 units high, placed under the trail and buttons, and drawn on one
			// centred line.
			if (NoteH > 0) {
				// Plain ASCII notes take the mono face; anything else falls back to the UI face.
				bool ascii = (Note ?? "").All(c => c < 128);
				using (var f = ascii ? Palette.Mono(8f) : Palette.Font(8f))
					Palette.Draw(g, Note, f, new Rectangle(0, wordsBottom + TrailH + ActionsH, Width, NoteH), Palette.Ink4, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
			}
		}
		/// <summary>
		/// Escape cancels only while the cancel label is shown. With two buttons, Right from -1
		/// goes to 0, then 1, then stays at 1. Left goes from 1 to 0, then to -1, then stays at -1.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e) {
			if (e.KeyCode == Keys.Escape && ShowCancel) { if (CancelClicked != null) CancelClicked(this, e); e.Handled = true; }
			else if ((e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) && Actions.Length > 0) {
				focusAction = Math.Max(-1, Math.Min(Actions.Length - 1, focusAction + (e.KeyCode == Keys.Right ? 1 : -1)));
				SayFocus(); Invalidate(); e.Handled = true;
			}
			else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) {
				if (focusAction >= 0 && focusAction < Actions.Length) { if (ActionClicked != null) ActionClicked(Actions[focusAction]); }
				else Press();
				e.Handled = true;
			}
			else base.OnKeyDown(e);
		}
		/// <summary>
		/// The single gate for mouse and keyboard presses on the key.
		/// </summary>
		private void Press() { if (Kind != StatusKind.Expired && KeyEnabled && KeyClicked != null) KeyClicked(this, EventArgs.Empty); }
		/// <summary>
		/// One colour set per status kind, plus the ring width, so Show can morph between kinds.
		/// </summary>
		private sealed class Tone {
			public Color Bg, Border, PillFore, PillBack, BigColor, Fill, Ring, Tint, Wire;
			public float RingW;
			/// <summary>
			/// Interpolates each colour through Motion.Mix and the ring width linearly, so going
			/// from 6 to 7 at t=.5 gives 6.5. It returns b itself when a is null or t is 1 or more.
			/// </summary>
			public static Tone Mix(Tone a, Tone b, float t) {
				if (a == null || t >= 1f) return b;
				return new Tone {
					Bg = Motion.Mix(a.Bg, b.Bg, t), Border = Motion.Mix(a.Border, b.Border, t),
					PillFore = Motion.Mix(a.PillFore, b.PillFore, t), PillBack = Motion.Mix(a.PillBack, b.PillBack, t),
					BigColor = Motion.Mix(a.BigColor, b.BigColor, t), Fill = Motion.Mix(a.Fill, b.Fill, t),
					Ring = Motion.Mix(a.Ring, b.Ring, t), Tint = Motion.Mix(a.Tint, b.Tint, t), Wire = Motion.Mix(a.Wire, b.Wire, t),
					RingW = a.RingW + (b.RingW - a.RingW) * t };
			}
		}
	}
}
