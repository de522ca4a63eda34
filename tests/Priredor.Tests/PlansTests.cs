using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Priredor.Tests {
    /// <summary>The rules the plan picker, the account page and the packs row rest on.</summary>
    public class PlansTests {
        /// <summary>
        /// Every plan carries the same five fields; upgrade is off unless asked for.
        /// </summary>
        static Dictionary<string, object> Plan(string id, string plan, int cents, int days, bool upgrade = false) {
            return new Dictionary<string, object> { { "id", id }, { "group_plan", plan }, { "amount_cents", cents }, { "duration_days", days }, { "upgrade", upgrade } };
        }

        /// <summary>
        /// Besides three priced plans, it holds a zero-day upgrade and a zero-priced plan. The
        /// zero-priced one never shows up in any offer below.
        /// </summary>
        static List<PlanOption> Catalogue() {
            return PlanPicker.Parse(new Dictionary<string, object> { { "plans", new List<object> {
                Plan("vip-30", "shared", 1800, 30), Plan("svip-30", "dedicated", 9900, 30),
                Plan("vip-90", "shared", 4800, 90), Plan("up", "dedicated", 3000, 0, true),
                Plan("bad", "shared", 0, 30) } } });
        }

        [Fact]
        public void Picker_offers_and_preselects_by_who_is_buying() {
            var all = Catalogue();
            // The upgrade's 0 days give no length of its own, so only 30 and 90 are offered.
            Assert.Equal(new[] { 30, 90 }, PlanPicker.Durations(all).ToArray());
            // A new customer (trial) sees VIP and SVIP and lands on SVIP unless VIP is asked for.
            var fresh = PlanPicker.Offered(all, 30, "shared", true);
            Assert.Equal(new[] { "vip-30", "svip-30" }, fresh.Select(p => p.Id).ToArray());
            Assert.Equal("svip-30", PlanPicker.Default(fresh, "shared", true, false).Id);
            Assert.Equal("vip-30", PlanPicker.Default(fresh, "shared", true, false, null, "vip").Id);
            // A paying VIP renews VIP or pays the difference to SVIP, and lands on the renewal.
            var renew = PlanPicker.Offered(all, 30, "shared", false);
            Assert.Equal(new[] { "vip-30", "up" }, renew.Select(p => p.Id).ToArray());
            Assert.Equal("vip-30", PlanPicker.Default(renew, "shared", false, false).Id);
            // An SVIP only ever sees SVIP, and nothing where no SVIP plan has that length.
            Assert.Equal(new[] { "svip-30" }, PlanPicker.Offered(all, 30, "dedicated", false).Select(p => p.Id).ToArray());
            Assert.Empty(PlanPicker.Offered(all, 90, "dedicated", false));
        }

        [Fact]
        public void A_purchase_runs_from_the_later_of_expiry_and_now_and_an_SVIP_renewal_prices_its_extra_lines() {
            var now = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
            var all = Catalogue();
            // Worked: an expiry 10 days ahead plus 30 days gives now + 40. An expiry 5 days past
            // counts from now, giving now + 30.
            Assert.Equal(now.AddDays(40), PlanPicker.Until(all[0], now.AddDays(10), now));
            Assert.Equal(now.AddDays(30), PlanPicker.Until(all[0], now.AddDays(-5), now));
            // An upgrade adds no days, so the expiry stays where it was.
            Assert.Equal(now.AddDays(10), PlanPicker.Until(all.Single(p => p.Upgrade), now.AddDays(10), now));
            // The extra lines kept at renewal come with one price per count; unpaired lists are not guessed at.
            Func<List<object>, PlanOption> svip = amounts => PlanPicker.Parse(new Dictionary<string, object> { { "plans", new List<object> { new Dictionary<string, object> {
                { "id", "svip-30" }, { "group_plan", "dedicated" }, { "amount_cents", 9900 }, { "duration_days", 30 }, { "amount_by_extras", amounts },
                { "renew_extras", new List<object> { new Dictionary<string, object> { { "slot", 2 }, { "name", "专属 IP 2" } }, new Dictionary<string, object> { { "slot", 3 }, { "name", "专属 IP 3" } } } } } } } })[0];
            // amount_by_extras is indexed by how many extra lines are kept: 5900 for none, 7900
            // for one, 9900 for both. The last equals amount_cents.
            PlanOption paired = svip(new List<object> { 5900, 7900, 9900 });
            Assert.Equal(new[] { 2, 3 }, paired.RenewExtras.Select(e => e.Slot).ToArray());
            Assert.Equal(7900, PlanPicker.CentsWith(paired, 1));
            // Too few prices, a last price other than amount_cents, or prices that do not rise all
            // drop the extras, and the price falls back to amount_cents.
            Assert.Empty(svip(new List<object> { 5900, 9900 }).RenewExtras);
            Assert.Empty(svip(new List<object> { 5900, 7900, 9000 }).RenewExtras);
            Assert.Equal(9900, PlanPicker.CentsWith(svip(new List<object> { 7900, 5900, 9900 }), 1));
        }

        [Fact]
        public void Dedicated_IP_offers_are_for_an_SVIP_and_a_sold_out_country_shows_no_price() {
            Assert.Equal("SVIP 才能换，先升级 SVIP", PlanPicker.ChangeIPRowSub(false, true));
            Assert.Equal("专属 IP 分配好后才能换", PlanPicker.ChangeIPRowSub(true, false));
            var all = Catalogue();
            // The restock note only for SVIP, and only when the server says none is free.
            Assert.NotEqual("", PlanPicker.StockNote(all[1], 0));
            Assert.Equal("", PlanPicker.StockNote(all[0], 0));
            Assert.Equal("", PlanPicker.StockNote(all[1], -1));
            var offer = PlanPicker.ChangeIP(new Dictionary<string, object> { { "current", "jp" }, { "amount_cents", 1800 }, { "countries", new List<object> {
                new Dictionary<string, object> { { "code", "jp" }, { "name", "日本" } }, new Dictionary<string, object> { { "code", "JP" }, { "name", "日本" } } } } });
            // Codes that differ only in case count as one country. With no stock figure given, the
            // button reads as sold out.
            Assert.Equal("日本 · 同地区换新 IP · 暂时没货", PlanPicker.ChangeIPButton(offer.Countries.Single(), offer));
            // A change with no price is no offer at all.
            Assert.Null(PlanPicker.ChangeIP(new Dictionary<string, object> { { "current", "jp" }, { "amount_cents", 0 } }));
        }

        [Fact]
        public void Expiry_counts_on_the_servers_clock_from_when_the_reply_came() {
            var now = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
            var reply = new Dictionary<string, object> {
                { "expires_at", "2026-03-01T13:00:00Z" }, { "server_time", "2026-03-01T12:00:00Z" }, { "trial", true }, { "tier", "trial" } };
            // The local clock is a day ahead: a captured reply still has its hour, less what passed here.
            var captured = AccountPolicy.Capture(reply, now.AddDays(1));
            // Worked: a 13:00 expiry less 12:00 server time leaves 3600 s at capture, whatever the
            // local clock says. Ten local minutes later, 3000 s are left.
            Assert.Equal(3600, AccountPolicy.Remaining(captured, now.AddDays(1)));
            Assert.Equal(3600 - 600, AccountPolicy.Remaining(captured, now.AddDays(1).AddMinutes(10)));
            // An hour left already counts as expiring; two hours on, it has lapsed.
            Assert.Equal("expiring", AccountPolicy.State(captured, now.AddDays(1)));
            Assert.Equal("expired", AccountPolicy.State(captured, now.AddDays(1).AddHours(2)));
            // Capture leaves the reply it was given unchanged.
            Assert.False(reply.ContainsKey("_received_at"));
        }

        [Fact]
        public void Packs_only_for_a_paid_plan_that_runs() {
            var now = DateTimeOffset.UtcNow;
            Func<string, bool, string, Dictionary<string, object>> account = (plan, trial, expires) => new Dictionary<string, object> {
                { "plan", plan }, { "trial", trial }, { "expires_at", expires }, { "server_time", now.ToString("o") } };
            string later = now.AddDays(10).ToString("o"), before = now.AddDays(-1).ToString("o");
            Assert.True(PackCopy.Eligible(account("shared", false, later), now));
            Assert.False(PackCopy.Eligible(account("shared", true, later), now));
            Assert.False(PackCopy.Eligible(account("shared", false, before), now));
            Assert.False(PackCopy.Eligible(account("unsubscribed", false, later), now));
            // The account's tier, where there is one, decides alone.
            var free = account("shared", false, later); free["tier"] = "free";
            Assert.False(PackCopy.Eligible(free, now));
        }

        [Fact]
        public void Devices_card_offers_sign_out_for_the_other_computers_only() {
            var account = new Dictionary<string, object> { { "devices", new List<object> {
                new Dictionary<string, object> { { "id", "d1" }, { "platform", "Windows" }, { "current", true } },
                new Dictionary<string, object> { { "id", "d2" }, { "platform", "Windows" }, { "online", true } },
                new Dictionary<string, object> { { "id", "d2" }, { "platform", "macOS" } },
                new Dictionary<string, object> { { "platform", "Windows" } } } } };
            var devices = AccountDevice.Parse(account);
            // A repeated id keeps only its first entry, and an entry without an id is dropped.
            Assert.Equal(new[] { "d1", "d2" }, devices.Select(d => d.Id).ToArray());
            // The server's current mark wins over a saved id that names another device.
            Assert.True(devices[0].ThisMachine("d9"));
            // ShowBusy gives the id to sign out, or null where the device is this computer.
            Assert.Null(devices[0].ShowBusy("d9"));
            Assert.False(devices[1].ThisMachine("d1"));
            Assert.Equal("d2", devices[1].ShowBusy("d1"));
            // Without the server's mark, the saved device id says which one is this computer.
            Assert.Null(devices[1].ShowBusy("d2"));
        }
    }
}
