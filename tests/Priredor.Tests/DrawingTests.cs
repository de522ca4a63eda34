using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Priredor.Tests {
    // The rules the client's painters rest on (003_Priredor/src/Palette.cs, Motion.cs, ListCard.cs).
    public class DrawingTests {
        [Fact]
        public void Scale_follows_the_screen_dpi_and_never_shrinks_below_96() {
            Assert.Equal(1f, Palette.ScaleFor(96));
            Assert.Equal(1.5f, Palette.ScaleFor(144));
            Assert.Equal(1f, Palette.ScaleFor(72));
        }

        [Fact]
        public void Colours_are_built_from_rgb_and_mixed_channel_by_channel() {
            Assert.Equal(Color.FromArgb(255, 0x16, 0x77, 0xFF), Palette.C(0x1677FF));
            var mid = Motion.Mix(Color.FromArgb(255, 0, 100, 200), Color.FromArgb(255, 200, 0, 100), .5f);
            Assert.Equal(Color.FromArgb(255, 100, 50, 150), mid);
            // A spring's overshoot past 1 must not push a colour past its end.
            Assert.Equal(Palette.Blue.ToArgb(), Motion.Mix(Palette.Surface, Palette.Blue, 1.09f).ToArgb());
            Assert.Equal(1f, Motion.Held(0, .94f));
            Assert.Equal(.94f, Motion.Held(1.2f, .94f), 3);
        }

        [Fact]
        public void Curves_start_at_0_and_land_on_1_and_the_spring_overshoots() {
            Assert.Equal(0, Motion.Ease(0), 6);
            Assert.Equal(1, Motion.Ease(1), 6);
            Assert.Equal(1, Motion.Spring(1), 6);
            Assert.True(Enumerable.Range(1, 99).Max(i => Motion.Spring(i / 100.0)) > 1.05);
        }

        [Fact]
        public void Tween_reaches_its_target_and_snaps() {
            using (var c = new Control()) {
                var t = new Tween(c, 0f);
                t.To(1, 5);
                Assert.True(t.Value < .5f);
                t.To(1, 0.05);
                Assert.Equal(1f, t.Target);
                Thread.Sleep(120);
                Assert.Equal(1f, t.Value);
                t.Play(.2f, 3, 0.05, Motion.Spring);
                Thread.Sleep(120);
                Assert.Equal(3f, t.Value);
                t.Snap(-1);
                Assert.Equal(-1f, t.Value);
                Assert.Equal(-1f, t.Target);
            }
        }

        [Fact]
        public void Middle_cuts_the_middle_out_of_what_does_not_fit() {
            using (var f = Palette.Font(9)) {
                string mail = "averyveryverylongname.forsomeone@example.com";
                int room = Palette.Measure(mail, f).Width / 2;
                string cut = Palette.Middle(mail, f, room);
                Assert.Contains("…", cut);
                Assert.True(Palette.Measure(cut, f).Width <= room);
                Assert.StartsWith("ave", cut);
                Assert.EndsWith(".com", cut);
                Assert.Equal("short", Palette.Middle("short", f, 1000));
            }
        }

        [Fact]
        public void Rounded_shapes_stay_inside_their_rectangle() {
            using (var path = Palette.Round(new RectangleF(10, 20, 100, 30), 40)) {
                var b = path.GetBounds();
                Assert.Equal(10, b.Left, 2); Assert.Equal(20, b.Top, 2);
                Assert.Equal(110, b.Right, 2); Assert.Equal(50, b.Bottom, 2);
            }
        }

        [Fact]
        public void List_card_stacks_its_rows_under_the_header_with_a_rule_between() {
            using (var card = new ListCard("登录的电脑", new Control(), new Control(), new Control())) {
                float p = Palette.Scale;
                int height = card.Arrange(400, 56);
                var rows = card.Controls.Cast<Control>().ToList();
                Assert.Equal((int)(36 * p) + 1, rows[0].Top);
                for (int i = 1; i < rows.Count; i++) Assert.Equal(rows[i - 1].Bottom + 1, rows[i].Top);
                Assert.All(rows, r => Assert.Equal((int)(56 * p), r.Height));
                Assert.Equal(rows.Last().Bottom + (int)(2 * p), height);
                Assert.Equal(400 - 2 * (int)(1 * p), rows[0].Width);
            }
        }
    }
}
