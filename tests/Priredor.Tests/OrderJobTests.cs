using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace Priredor.Tests {
    // Plans, orders and cards through Connection as MainWindow creates it, with the requests its
    // plan sheet, packs dialog, card redeemer and orders list send. Payment is the provider's
    // side: only the stand-in's /stub/pay route, called here, marks an order paid.
    [Collection("API server stand-in")]
    public class OrderJobTests : IClassFixture<ApiStandIn> {
        readonly ApiStandIn api;
        public OrderJobTests(ApiStandIn api) { this.api = api; }

        async Task<Connection> Registered(string email = null) {
            string data = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(api.Data), "client-" + Guid.NewGuid().ToString("N"))).FullName;
            var link = new Connection(new SecureState(Path.Combine(data, "state.dpapi"), false),
                new GoBridge(Path.Combine(WinRun.Repo, "stubs", "core", "bin", "priredor-client.exe")), new ServiceBridge(), RoutingPrefs.Load());
            Assert.True(await link.Authenticate("register", email ?? "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com", "correct horse", null), link.Detail);
            return link;
        }

        // What PayClick / StartOrder send, and the order as CheckOrder reads it.
        static async Task<string> Order(Connection link, string plan) {
            var reply = await link.Api(new { action = "create_order", token = link.State.Token, plan }, false);
            // The checkout URL must pass CheckoutURL before the order id is taken.
            Assert.True(AccountPolicy.CheckoutURL(AccountPolicy.Text(reply, "checkout_url")));
            return AccountPolicy.Text((Dictionary<string, object>)reply["order"], "id");
        }

        static async Task<string> Status(Connection link, string id) =>
            AccountPolicy.Text((Dictionary<string, object>)(await link.Api(new { action = "order", token = link.State.Token, id }, false))["order"], "status");

        [Fact]
        public async Task J22_a_plan_is_bought_only_once_the_provider_says_paid() {
            Connection link = await Registered();
            Assert.Equal("trial", AccountPolicy.Tier(link.Account));
            var plans = PlanPicker.Parse(await link.Api(new { action = "plans", token = link.State.Token }, false));
            var offered = PlanPicker.Offered(plans, 30, link.Plan, AccountPolicy.Trial(link.Account));
            PlanOption vip = PlanPicker.Default(offered, link.Plan, true, false, null, "vip");
            Assert.Equal("vip-30", vip.Id);
            // Two orders for one plan; only the second is paid, and the first must stay created.
            string unpaid = await Order(link, vip.Id), id = await Order(link, vip.Id);
            Assert.Equal("created", await Status(link, id));
            string expires = AccountPolicy.Text(link.Account, "expires_at");
            // A refresh before payment must leave the tier and the expiry as they were.
            await link.Refresh(false);
            Assert.Equal("trial", AccountPolicy.Tier(link.Account));
            Assert.Equal(expires, AccountPolicy.Text(link.Account, "expires_at"));
            api.Stub("pay/" + id);
            Assert.Equal("paid", await Status(link, id));
            Assert.Equal("created", await Status(link, unpaid));
            await link.Refresh(false);
            Assert.Equal("vip", AccountPolicy.Tier(link.Account));
            // Thirty days is 2,592,000 s; the 120 s margin covers the time between payment and
            // this check.
            Assert.InRange(AccountPolicy.Remaining(link.Account, DateTimeOffset.UtcNow), 30 * 86400 - 120, 30 * 86400);
        }

        static Task<Dictionary<string, object>> Redeem(Connection link, string code) => link.Api(new { action = "redeem_card", token = link.State.Token, card = code }, false);

        [Fact]
        public async Task J23_an_extra_dedicated_IP_is_sold_to_an_SVIP_only_and_becomes_a_line_of_its_own() {
            Connection link = await Registered();
            // What ShowExtras reads and orders; the account row sends anyone but an SVIP to the plans.
            var extras = PlanPicker.Extras(await link.Api(new { action = "plans", token = link.State.Token }, false));
            Assert.Equal(new[] { "extra-jp", "extra-us" }, extras.Select(p => p.Id).ToArray());
            Assert.False(link.SVIP);
            // Anyone but an SVIP is refused with plan_required, before any order exists.
            Assert.Equal("plan_required", (await Assert.ThrowsAsync<ServerError>(() => Order(link, "extra-us"))).Name);
            await Redeem(link, (string)api.Stub("card?plan=dedicated&days=30")["code"]);
            await link.Refresh(false);
            Assert.True(link.SVIP);
            // extras[1] is extra-us, as the order checked above shows.
            string id = await Order(link, extras[1].Id);
            await link.LoadLines(false);
            // An unpaid extra adds no line.
            Assert.DoesNotContain(link.Lines, l => ServerLines.IsExtra(l.Id));
            api.Stub("pay/" + id);
            await link.LoadLines(false);
            ServerLine extra = link.Lines.Single(l => ServerLines.IsExtra(l.Id));
            Assert.Equal("ded-2", extra.Id);
            Assert.Equal("us", extra.Region);
            Assert.StartsWith("198.51.100.", extra.Exit);
        }

        [Fact]
        public async Task J25_an_SVIP_changes_the_dedicated_IP_once_the_order_is_paid() {
            Connection link = await Registered();
            // What ShowChangeIP asks and StartOrder sends.
            Func<Task<ChangeIPOffer>> offer = async () => PlanPicker.ChangeIP(await link.Api(new { cmd = "change_ip", token = link.State.Token }, false));
            Assert.Equal("plan_required", (await Assert.ThrowsAsync<ServerError>(offer)).Name);
            await Redeem(link, (string)api.Stub("card?plan=dedicated&days=30")["code"]);
            await link.Refresh(false);
            ChangeIPOffer before = await offer();
            Assert.Equal("jp", before.Current);
            ChangeIPCountry us = before.Countries.Single(c => c.Code == "us");
            Assert.Equal("换到美国 · ¥18", PlanPicker.ChangeIPButton(us, before));
            var reply = await link.Api(new { cmd = "create_order", token = link.State.Token, plan = PlanPicker.ChangeIPOption(us, before).Id }, false);
            string id = AccountPolicy.Text((Dictionary<string, object>)reply["order"], "id");
            // The dedicated IP stays in jp until the order is paid.
            Assert.Equal("jp", (await offer()).Current);
            api.Stub("pay/" + id);
            Assert.Equal("us", (await offer()).Current);
        }

        [Fact]
        public async Task J36_trial_end_and_expiry_show_in_the_badge_and_banner_on_the_servers_clock() {
            Connection link = await Registered();
            // Sixty-one minutes on is one minute past the end of the one-hour trial.
            DateTimeOffset now = DateTimeOffset.UtcNow, later = now.AddMinutes(61);
            Assert.StartsWith("VIP 体验还剩 ", AccountLook.Banner(link.Account, now).Item2);
            Assert.False(TierView.TrialOver(link.Account, now));
            // An hour on, the account as the server last sent it has run out.
            Assert.Equal("已到期", AccountLook.Days(link.Account, later).Key);
            Assert.Equal(Tuple.Create(true, "1 小时 VIP 体验结束了，开通 VIP 继续使用全部共享住宅线路。"), AccountLook.Banner(link.Account, later));
            Assert.True(TierView.TrialOver(link.Account, later));
            Assert.Equal("vip", TierView.BannerPlan(link.Account, later));
            Assert.Equal("1 小时 VIP 体验已经用完了。开通 VIP 或 SVIP 后继续使用全部共享住宅线路。", TierView.TrialEndedText(AccountPolicy.Free(link.Account), false));
            // A paid plan that has run out, as the server says it.
            await Redeem(link, (string)api.Stub("card?plan=dedicated&days=0")["code"]);
            await link.Refresh(false);
            Assert.Equal("已到期", AccountLook.Days(link.Account, now).Key);
            Assert.Equal(Tuple.Create(true, "账号已到期，续费后马上恢复。"), AccountLook.Banner(link.Account, now));
            Assert.True(TierView.PaidAndLapsed(link.Account));
            Assert.Equal("svip", TierView.BannerPlan(link.Account, now));
            // A copy with plan "unsubscribed" shows no days left and no banner.
            var never = new Dictionary<string, object>(link.Account) { ["plan"] = "unsubscribed" };
            Assert.Equal("未开通", AccountLook.Days(never, now).Key);
            Assert.Null(AccountLook.Banner(never, now));
        }

        [Fact]
        public async Task Waiting_for_an_unpaid_order_runs_out_and_leaves_the_account_as_it_was() {
            Connection link = await Registered();
            string id = await Order(link, "vip-30"), expires = AccountPolicy.Text(link.Account, "expires_at");
            // The waiting dialog's polling (FollowOrder), its time all but run out: one check, then it stops.
            var window = (MainWindow)FormatterServices.GetUninitializedObject(typeof(MainWindow));
            GC.SuppressFinalize(window);
            // Ten minutes back, plus two seconds, puts the deadline 9 min 58 s in the past.
            DateTimeOffset deadline = DateTimeOffset.UtcNow.AddMinutes(-10).AddSeconds(2);
            // These fields are set by name, so renaming link, waitOrder or waitDeadline in
            // MainWindow breaks this test.
            foreach (var field in new Dictionary<string, object> { { "link", link }, { "waitOrder", id }, { "waitDeadline", deadline } })
                Members.Set(window, field.Key, field.Value);
            await (Task)Members.Call(window, "FollowOrder", id, link.State.Token);
            Assert.Equal("created", await Status(link, id));
            await link.Refresh(false);
            Assert.Equal("trial", AccountPolicy.Tier(link.Account));
            Assert.Equal(expires, AccountPolicy.Text(link.Account, "expires_at"));
            Assert.Equal("付款时间已过，没有扣款；需要的话重新下单。", MainWindow.PayClock(deadline, DateTimeOffset.UtcNow));
        }

        [Fact]
        public async Task J24_a_traffic_pack_needs_a_paid_plan_and_adds_to_the_traffic_left() {
            Connection link = await Registered();
            var packs = PlanPicker.Packs(await link.Api(new { cmd = "plans", token = link.State.Token }, false));
            Assert.Equal(new[] { "pack-50" }, packs.Select(p => p.Id).ToArray());
            Assert.False(PackCopy.Eligible(link.Account, DateTimeOffset.UtcNow));
            Assert.Equal("plan_required", (await Assert.ThrowsAsync<ServerError>(() => Order(link, "pack-50"))).Name);
            api.Stub("pay/" + await Order(link, "vip-30"));
            await link.Refresh(false);
            Assert.True(PackCopy.Eligible(link.Account, DateTimeOffset.UtcNow));
            // Paying for vip-30 makes the account eligible but adds no pack traffic.
            Assert.Equal(0, AccountPolicy.Quota(link.Account).PackLeft);
            string id = await Order(link, packs[0].Id);
            await link.Refresh(false);
            Assert.Equal(0, AccountPolicy.Quota(link.Account).PackLeft);
            api.Stub("pay/" + id);
            await link.Refresh(false);
            // 50L << 30 is 53,687,091,200 bytes, which is 50 GiB.
            Assert.Equal(50L << 30, AccountPolicy.Quota(link.Account).PackLeft);
        }

        [Fact]
        public async Task J26_a_card_is_redeemed_once_and_adds_its_days() {
            Connection link = await Registered();
            string code = (string)api.Stub("card?plan=dedicated&days=30")["code"];
            Assert.Equal("card_invalid", (await Assert.ThrowsAsync<ServerError>(() => Redeem(link, "NO-SUCH-CARD"))).Name);
            // A lower-cased code is still accepted.
            var done = await Redeem(link, code.ToLowerInvariant().Trim());
            Assert.StartsWith("已兑换 SVIP 专属 30 天，现在就生效", CardFlow.Success(done));
            await link.Refresh(true);
            Assert.Equal("svip", AccountPolicy.Tier(link.Account));
            // The same card is refused with card_used the second time.
            Assert.Equal("card_used", (await Assert.ThrowsAsync<ServerError>(() => Redeem(link, code))).Name);
        }

        [Fact]
        public async Task J27_orders_list_shows_each_order_newest_first_with_its_status() {
            Connection link = await Registered();
            // second is created after first, so it leads the newest-first list.
            string first = await Order(link, "vip-30"), second = await Order(link, "svip-30");
            api.Stub("pay/" + first);
            var data = await link.Api(new { action = "orders", token = link.State.Token }, false);
            var orders = ((System.Collections.ArrayList)data["orders"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new[] { second, first }, orders.Select(o => AccountPolicy.Text(o, "id")).ToArray());
            Assert.Equal(new[] { AccountPolicy.OrderStatus("created"), AccountPolicy.OrderStatus("paid") },
                orders.Select(o => AccountPolicy.OrderStatus(AccountPolicy.Text(o, "status"))).ToArray());
        }

        [Fact]
        public async Task J30_survival_board_ranks_the_paying_accounts_and_marks_those_that_ran_out() {
            // Both addresses share this random mark, so this run's rows can be picked out of the
            // board.
            string mark = Guid.NewGuid().ToString("N").Substring(0, 8);
            Connection alive = await Registered(mark + "@alive.example"), gone = await Registered(mark + "@gone.example");
            api.Stub("pay/" + await Order(alive, "vip-30"));
            // A card of no days leaves a paid plan that has already run out.
            await Redeem(gone, (string)api.Stub("card?plan=shared&days=0")["code"]);
            Survival.Result read = await Survival.Load(alive);
            Assert.Equal("", read.ErrorCode);
            // The board masks each name to its first two characters, then "***@" and the domain;
            // keying by the domain tells this run's two accounts apart.
            var rows = read.Board.Rows.Where(r => r.Name.StartsWith(mark.Substring(0, 2) + "***@")).ToDictionary(r => r.Name.Substring(r.Name.IndexOf('@')), r => r.Dead);
            Assert.False(rows["@alive.example"]);
            Assert.True(rows["@gone.example"]);
            // Ranks run 1 to n in row order, with no gaps or ties.
            Assert.Equal(Enumerable.Range(1, read.Board.Rows.Count), read.Board.Rows.Select(r => r.Rank));
        }
    }
}
