using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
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
            string unpaid = await Order(link, vip.Id), id = await Order(link, vip.Id);
            Assert.Equal("created", await Status(link, id));
            string expires = AccountPolicy.Text(link.Account, "expires_at");
            await link.Refresh(false);
            Assert.Equal("trial", AccountPolicy.Tier(link.Account));
            Assert.Equal(expires, AccountPolicy.Text(link.Account, "expires_at"));
            api.Stub("pay/" + id);
            Assert.Equal("paid", await Status(link, id));
            Assert.Equal("created", await Status(link, unpaid));
            await link.Refresh(false);
            Assert.Equal("vip", AccountPolicy.Tier(link.Account));
            Assert.InRange(AccountPolicy.Remaining(link.Account, DateTimeOffset.UtcNow), 30 * 86400 - 120, 30 * 86400);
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
            Assert.Equal(0, AccountPolicy.Quota(link.Account).PackLeft);
            string id = await Order(link, packs[0].Id);
            await link.Refresh(false);
            Assert.Equal(0, AccountPolicy.Quota(link.Account).PackLeft);
            api.Stub("pay/" + id);
            await link.Refresh(false);
            Assert.Equal(50L << 30, AccountPolicy.Quota(link.Account).PackLeft);
        }

        [Fact]
        public async Task J26_a_card_is_redeemed_once_and_adds_its_days() {
            Connection link = await Registered();
            string code = (string)api.Stub("card?plan=dedicated&days=30")["code"];
            Assert.Equal("card_invalid", (await Assert.ThrowsAsync<ServerError>(() => link.Api(new uf<string, string, string>("redeem_card", link.State.Token, "NO-SUCH-CARD"), false))).Name);
            var done = await link.Api(new uf<string, string, string>("redeem_card", link.State.Token, code.ToLowerInvariant().Trim()), false);
            Assert.StartsWith("已兑换 SVIP 专属 30 天，现在就生效", CardFlow.Success(done));
            await link.Refresh(true);
            Assert.Equal("svip", AccountPolicy.Tier(link.Account));
            Assert.Equal("card_used", (await Assert.ThrowsAsync<ServerError>(() => link.Api(new uf<string, string, string>("redeem_card", link.State.Token, code), false))).Name);
        }

        [Fact]
        public async Task J27_orders_list_shows_each_order_newest_first_with_its_status() {
            Connection link = await Registered();
            string first = await Order(link, "vip-30"), second = await Order(link, "svip-30");
            api.Stub("pay/" + first);
            var data = await link.Api(new ge<string, string>("orders", link.State.Token), false);
            var orders = ((System.Collections.ArrayList)data["orders"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new[] { second, first }, orders.Select(o => AccountPolicy.Text(o, "id")).ToArray());
            Assert.Equal(new[] { AccountPolicy.OrderStatus("created"), AccountPolicy.OrderStatus("paid") },
                orders.Select(o => AccountPolicy.OrderStatus(AccountPolicy.Text(o, "status"))).ToArray());
        }

        [Fact]
        public async Task J30_survival_board_ranks_the_paying_accounts_and_marks_those_that_ran_out() {
            string mark = Guid.NewGuid().ToString("N").Substring(0, 8);
            Connection alive = await Registered(mark + "@alive.example"), gone = await Registered(mark + "@gone.example");
            api.Stub("pay/" + await Order(alive, "vip-30"));
            // A card of no days leaves a paid plan that has already run out.
            await gone.Api(new uf<string, string, string>("redeem_card", gone.State.Token, (string)api.Stub("card?plan=shared&days=0")["code"]), false);
            Survival.Result read = await Survival.Load(alive);
            Assert.Equal("", read.ErrorCode);
            var rows = read.Board.Rows.Where(r => r.Name.StartsWith(mark.Substring(0, 2) + "***@")).ToDictionary(r => r.Name.Substring(r.Name.IndexOf('@')), r => r.Dead);
            Assert.False(rows["@alive.example"]);
            Assert.True(rows["@gone.example"]);
            Assert.Equal(Enumerable.Range(1, read.Board.Rows.Count), read.Board.Rows.Select(r => r.Rank));
        }
    }
}
