using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Priredor.Tests {
    // The rules the client's painters rest on (003_Priredor/src/Palette.cs, Motion.cs, ListCard.cs).
    public class DrawingTests {
        /// <summary>
        /// Scale is dpi/96 with a floor of 1. 144 dpi gives 1.5, and 72 dpi, which would give 0.75,
        /// stays at 1.
        /// </summary>
        [Fact]
        public void Scale_follows_the_screen_dpi_and_never_shrinks_below_96() {
            Assert.Equal(1f, Palette.ScaleFor(96));
            Assert.Equal(1.5f, Palette.ScaleFor(144));
            Assert.Equal(1f, Palette.ScaleFor(72));
        }

        [Fact]
        public void Colours_are_built_from_rgb_and_mixed_channel_by_channel() {
            // C takes 0xRRGGBB and always sets alpha to 255.
            Assert.Equal(Color.FromArgb(255, 0x16, 0x77, 0xFF), Palette.C(0x1677FF));
            var mid = Motion.Mix(Color.FromArgb(255, 0, 100, 200), Color.FromArgb(255, 200, 0, 100), .5f);
            // At .5 each channel is averaged on its own: (0,200)→100, (100,0)→50, (200,100)→150.
            Assert.Equal(Color.FromArgb(255, 100, 50, 150), mid);
            // A spring's overshoot past 1 must not push a colour past its end.
            Assert.Equal(Palette.Blue.ToArgb(), Motion.Mix(Palette.Surface, Palette.Blue, 1.09f).ToArgb());
            // At 0 Held gives 1, and past 1 (here 1.2) it settles on the second argument, .94, to
            // three decimals.
            Assert.Equal(1f, Motion.Held(0, .94f));
            Assert.Equal(.94f, Motion.Held(1.2f, .94f), 3);
        }

        [Fact]
        public void Curves_start_at_0_and_land_on_1_and_the_spring_overshoots() {
            Assert.Equal(0, Motion.Ease(0), 6);
            Assert.Equal(1, Motion.Ease(1), 6);
            Assert.Equal(1, Motion.Spring(1), 6);
            // The ends alone cannot show overshoot, so t = .01 to .99 is sampled and at least one
            // value must pass 1.05.
            Assert.True(Enumerable.Range(1, 99).Max(i => Motion.Spring(i / 100.0)) > 1.05);
        }

        [Fact]
        public void Tween_reaches_its_target_and_snaps() {
            using (var c = new Control()) {
                var t = new Tween(c, 0f);
                t.To(1, 5);
                // A five-unit tween read right after it starts must still be under halfway.
                Assert.True(t.Value < .5f);
                t.To(1, 0.05);
                // Retargeting moves Target at once while Value keeps animating.
                Assert.Equal(1f, t.Target);
                Thread.Sleep(120);
                // 120 ms is more than twice the 0.05 duration, so Value must land exactly on 1,
                // not merely near it.
                Assert.Equal(1f, t.Value);
                t.Play(.2f, 3, 0.05, Motion.Spring);
                Thread.Sleep(120);
                // Play restarts from .2 whatever the current value, and even with Spring's
                // overshoot it ends exactly on 3.
                Assert.Equal(3f, t.Value);
                // Snap sets Value and Target together, with no animation.
                t.Snap(-1);
                Assert.Equal(-1f, t.Value);
                Assert.Equal(-1f, t.Target);
            }
        }

        [Fact]
        public void Middle_cuts_the_middle_out_of_what_does_not_fit() {
            using (var f = Palette.Font(9)) {
                string mail = "averyveryverylongname.forsomeone@example.com";
                // Half the full width guarantees the text has to be cut.
                int room = Palette.Measure(mail, f).Width / 2;
                string cut = Palette.Middle(mail, f, room);
                Assert.Contains("…", cut);
                // The cut string, ellipsis included, must fit the room.
                Assert.True(Palette.Measure(cut, f).Width <= room);
                Assert.StartsWith("ave", cut);
                Assert.EndsWith(".com", cut);
                // Text that already fits comes back unchanged.
                Assert.Equal("short", Palette.Middle("short", f, 1000));
            }
        }

        [Fact]
        public void Rounded_shapes_stay_inside_their_rectangle() {
            // A radius of 40 is more than half the 30-pixel height, yet the path must still stay
            // within 10..110 by 20..50.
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
                // The first row sits under a 36-unit header plus a 1-pixel rule. At scale 1.5 that
                // is 54 + 1 = 55.
                Assert.Equal((int)(36 * p) + 1, rows[0].Top);
                // Each later row starts one pixel below the one above, which leaves room for the
                // rule between them.
                for (int i = 1; i < rows.Count; i++) Assert.Equal(rows[i - 1].Bottom + 1, rows[i].Top);
                Assert.All(rows, r => Assert.Equal((int)(56 * p), r.Height));
                // The card's height is the last row's bottom plus a 2-unit margin.
                Assert.Equal(rows.Last().Bottom + (int)(2 * p), height);
                // Rows are inset by one unit on each side, so at scale 1 they are 400 − 2 = 398
                // wide.
                Assert.Equal(400 - 2 * (int)(1 * p), rows[0].Width);
            }
        }

        [Fact]
        public void Exit_card_shows_a_toned_row_per_fact_and_rebuilds_only_for_other_labels() {
            using (var exit = new ExitCard { Width = 400 }) {
                var facts = new List<Tuple<string, string, ExitCard.Tone>> {
                    Tuple.Create("线路", "日本 住宅", ExitCard.Tone.Plain), Tuple.Create("出口 IP", "203.0.113.5", ExitCard.Tone.Good),
                    Tuple.Create("握手", "没有回应", ExitCard.Tone.Bad) };
                // Set returns true when it rebuilt the card.
                Assert.True(exit.Set("这次连接", facts));
                var card = (ListCard)exit.Controls[0];
                var rows = card.Controls.Cast<KvRow>().ToList();
                Assert.Equal(new[] { "线路", "出口 IP", "握手" }, rows.Select(r => r.Label));
                Assert.Equal(new[] { Palette.Ink, Palette.GreenText, Palette.RedText }, rows.Select(r => r.Tone));
                Assert.Equal("203.0.113.5", rows[1].Value);
                int height = exit.HeightFor();
                Assert.All(rows, r => Assert.Equal((int)(34 * Palette.Scale), r.Height));
                Assert.Equal(rows.Last().Bottom + (int)(2 * Palette.Scale), height);
                // New values in the same rows are repainted in place; the height stays.
                facts[2] = Tuple.Create("握手", "已验证", ExitCard.Tone.Good);
                // The same labels with new values give false. The same ListCard stays, and its
                // rows change tone in place.
                Assert.False(exit.Set("这次连接", facts));
                Assert.Same(card, exit.Controls[0]);
                Assert.Equal(Palette.GreenText, rows[2].Tone);
                // Null facts hide the card and count as a change.
                Assert.True(exit.Set("这次连接", null));
                Assert.False(exit.Visible);
                Assert.True(exit.Set("这次连接", facts));
                // A new title always rebuilds, so a different ListCard instance results.
                Assert.True(exit.Set("没连上", facts));
                Assert.NotSame(card, exit.Controls[0]);
            }
        }

        [Fact]
        public void Devices_card_tags_this_machine_and_signs_out_the_others_by_id() {
            using (var devices = new DevicesCard { Width = 400 }) {
                // With no devices the card takes no height.
                Assert.Equal(0, devices.HeightFor());
                string gone = null;
                devices.SignOut += id => gone = id;
                var list = new List<Tuple<string, string, string, bool>> {
                    Tuple.Create("d-1", "DESKTOP-HOME", "Windows 11 · 刚刚", true), Tuple.Create("d-2", "办公室", "Windows 10 · 3 天前", false) };
                Assert.True(devices.Set("登录的电脑", list));
                var rows = ((ListCard)devices.Controls[0]).Controls.Cast<ListRow>().ToList();
                // The row flagged true gets the this-machine tag instead of a sign-out action.
                Assert.Equal(new[] { "这台电脑", "下线" }, rows.Select(r => r.TagText));
                Assert.All(rows, r => Assert.Equal((int)(56 * Palette.Scale), r.Height));
                Assert.Equal(rows.Last().Bottom + (int)(2 * Palette.Scale), devices.HeightFor());
                // OnClick is protected, so reflection raises a click without showing a window.
                var click = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
                click.Invoke(rows[0], new object[] { EventArgs.Empty });
                Assert.Null(gone);
                click.Invoke(rows[1], new object[] { EventArgs.Empty });
                Assert.Equal("d-2", gone);
                // A copied list with equal entries counts as unchanged, so entries are compared by
                // value.
                Assert.False(devices.Set("登录的电脑", list.ToList()));
            }
        }

        [Fact]
        public void Dialog_holds_its_wrapped_rows_and_refits_when_a_row_shows() {
            // Pumping messages for 700 ms lets layout and resize handlers run before anything is
            // measured.
            Action pump = () => { for (var until = DateTime.UtcNow.AddMilliseconds(700); DateTime.UtcNow < until; Thread.Sleep(10)) Application.DoEvents(); };
            using (var d = new Dialog("这条线路只在「JP」用", 440)) {
                d.Text_(string.Concat(Enumerable.Repeat("线路列表现在只显示这条线路的地区。", 5)), 9, Palette.Ink3, false, 12);
                Label more = d.Text_("连上这条线路会关掉这个筛选。", 9, Palette.Ink3);
                more.Visible = false;
                d.Answers("不连了", "连上它");
                d.Show();
                pump();
                // Answers was added last, so the last control in Body is the button row.
                Control answers = d.Body.Controls[d.Body.Controls.Count - 1];
                Assert.True(d.Body.Height >= answers.Bottom, "the buttons are cut off");
                Assert.True(d.ClientSize.Height >= d.Body.Bottom);
                int before = d.ClientSize.Height;
                more.Visible = true;
                pump();
                Assert.True(d.ClientSize.Height > before, "the dialog kept its height");
                Assert.True(d.Body.Height >= answers.Bottom);
            }
        }
    }
}
