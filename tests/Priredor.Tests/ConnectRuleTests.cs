using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Priredor.Tests
{
    // The rules the client's connect and line jobs rest on: the connect gate, the line
    // refusals, one pick of a line, and the exit check's country.
    public class ConnectRuleTests
    {
        /// <summary>
        /// An account as the client reads it: a tier and an expiry hoursLeft from now, and for a
        /// free one its line and limits. A negative hoursLeft gives an account already expired.
        /// </summary>
        static Dictionary<string, object> Account(bool free, double hoursLeft)
        {
            var a = new Dictionary<string, object>
            {
                { "tier", free ? "free" : "vip" },
                { "expires_at", DateTimeOffset.UtcNow.AddHours(hoursLeft).ToString("o") },
            };
            if (free) a["free"] = new Dictionary<string, object> { { "line", "datacenter" }, { "kbps", 2000 }, { "online_cap", 50 } };
            return a;
        }

        static ServerLine Line(string id, bool full = false, bool locked = false, int online = 1)
        {
            // Every line is in region "jp" with capacity 18, so only online sets how roomy one is.
            return new ServerLine { Id = id, Name = id, Region = "jp", Available = true, Full = full, Locked = locked, Online = online, Capacity = 18 };
        }

        [Fact]
        public void ConnectGateKeepsAFreeAccountOnItsFreeLine()
        {
            var free = Account(true, 100);
            // A free account is refused lines other than its own. On its own line it gets "ask" or
            // nothing, depending on the last flag; the third flag or a paid tier lets any line
            // through.
            Assert.Equal("plan_required", TierView.ConnectGate(free, "residential", false, true));
            Assert.Equal("ask", TierView.ConnectGate(free, "datacenter", false, true));
            Assert.Null(TierView.ConnectGate(free, "datacenter", false, false));
            Assert.Null(TierView.ConnectGate(free, "residential", true, true));
            Assert.Null(TierView.ConnectGate(Account(false, 100), "residential", false, true));
            // Starting up, only what the key would let through connects on its own.
            Assert.True(TierView.AutoConnect(free, "datacenter", DateTimeOffset.UtcNow));
            Assert.False(TierView.AutoConnect(free, "residential", DateTimeOffset.UtcNow));
            Assert.True(TierView.AutoConnect(Account(false, 100), "residential", DateTimeOffset.UtcNow));
            // A paid account that expired an hour ago does not connect on its own.
            Assert.False(TierView.AutoConnect(Account(false, -1), "residential", DateTimeOffset.UtcNow));
        }

        [Fact]
        public void LineRefusalsFollowTheSessionAndTheLine()
        {
            var lines = new List<ServerLine> { Line("residential", online: 10), Line("sh-a", full: true, online: 18), Line("sh-b", online: 3), Line("us", locked: true) };
            Func<string, bool, bool, bool, string> refusal = (id, session, connecting, connected) =>
                LineGate.Refusal(session, false, connecting, false, connected, false, lines.FirstOrDefault(l => l.Id == id), "residential", lines);
            Assert.Null(refusal("sh-b", false, false, false));
            Assert.Null(refusal("residential", true, true, false));
            Assert.NotNull(refusal("sh-b", true, true, false));
            Assert.NotNull(refusal("us", false, false, false));
            // A line missing from the list is refused.
            Assert.NotNull(refusal("gone", false, false, false));
            Assert.NotNull(refusal("sh-b", true, false, false));
            Assert.Null(refusal("sh-b", true, false, true));
            // A full line names the roomiest one in its region to move to.
            Assert.Contains("「sh-b」", refusal("sh-a", false, false, false));
            Assert.NotNull(LineGate.ScopeRefusal(false, false, true));
            Assert.Null(LineGate.AppsRefusal(false, false, true));
        }

        [Fact]
        public async Task APickIsRefusedSwitchedOrChosen()
        {
            var done = new List<string>();
            bool connected = false, confirm = false;
            var flow = new LinePickFlow
            {
                Refresh = () => { done.Add("refresh"); return Task.FromResult(0); },
                Judge = l => l == "us" ? "locked" : null,
                Connected = () => connected,
                Current = () => "residential",
                ConfirmLeave = l => confirm,
                Switch = l => { done.Add("switch " + l); return Task.FromResult(0); },
                Refuse = (l, why) => done.Add("refuse " + l),
                Choose = l => done.Add("choose " + l),
                Checking = on => { },
            };
            // Expected trail: picking the current line chooses it with no refresh, and any other
            // pick refreshes first. A locked line is refused. An unconfirmed leave stops after the
            // refresh; a confirmed one chooses while disconnected and switches while connected.
            await flow.Pick("residential");
            await flow.Pick("us");
            await flow.Pick("sh-b");
            confirm = true;
            await flow.Pick("sh-b");
            connected = true;
            await flow.Pick("sh-b");
            Assert.Equal(new[] { "choose residential", "refresh", "refuse us", "refresh", "refresh", "choose sh-b", "refresh", "switch sh-b" }, done);
        }

        [Fact]
        public void TheExitIsCheckedOnlyForAnApprovedEndpointWithAPublicAddress()
        {
            var lines = new List<ServerLine> { Line("datacenter") };
            string endpoint = JapanLines.Builtin.First().Endpoint;
            Func<string, string, Dictionary<string, object>> settings = (e, ip) =>
                new Dictionary<string, object> { { "endpoint", e }, { "expected_exit_ipv4", ip } };
            Assert.Equal("JP", ServerLines.ExitCountry(settings(endpoint, "198.51.100.7"), lines, "datacenter"));
            // A foreign endpoint gets no check, and neither does a private exit address.
            Assert.Null(ServerLines.ExitCountry(settings("203.0.113.99:443", "198.51.100.7"), lines, "datacenter"));
            Assert.Null(ServerLines.ExitCountry(settings(endpoint, "10.8.0.2"), lines, "datacenter"));
        }

        [Fact]
        public void RenewalBacksOffKeepsTheTunnelWhileTheLeaseLastsAndStopsOnFinalAnswers()
        {
            // Delays double from 5 s and stop at 60; a full line waits 30 s.
            Assert.Equal(new[] { 5, 10, 20, 40, 60, 60 }, Enumerable.Range(1, 6).Select(a => RenewalPolicy.RetryDelay(a, "timeout")));
            Assert.Equal(30, RenewalPolicy.RetryDelay(1, "line_full"));
            // Renewing again in place, sooner as the lease runs down, never inside its last 30 s.
            Assert.Equal(new[] { 5.0, 10, 20, 30 }, new[] { 1, 2, 3, 4 }.Select(f => Stable.TunnelKeepDelay(f, 200)));
            // With 40 s left, 30 s are kept back, leaving 10.
            Assert.Equal(10, Stable.TunnelKeepDelay(3, 40));
            Assert.True(RenewalPolicy.ShouldRetry(2, 200, "renew_api", "timeout"));
            // A third retry is refused, as is any retry with only 30 s left or after a final
            // answer.
            Assert.False(RenewalPolicy.ShouldRetry(3, 200, "renew_api", "timeout"));
            Assert.False(RenewalPolicy.ShouldRetry(0, 30, "renew_api", "timeout"));
            Assert.False(RenewalPolicy.ShouldRetry(0, 200, "renew_api", "subscription_expired"));
            Assert.False(RenewalPolicy.ShouldRetry(0, 200, "renew_status", "not_connected"));
            // Offline as Windows says: waited out for two minutes, then tried anyway.
            DateTime? since = null;
            DateTime t = DateTime.UtcNow;
            // The first offline report starts the wait and sets since.
            Assert.True(RenewalPolicy.StillOffline(false, ref since, t));
            Assert.False(RenewalPolicy.StillOffline(false, ref since, t.AddMinutes(2)));
            // Coming online clears since.
            Assert.False(RenewalPolicy.StillOffline(true, ref since, t));
            Assert.Null(since);
        }

        [Fact]
        public void OneRecoveryRunsAtATimeAndANetworkEventThatSettledHoldsOffTheNext()
        {
            var gate = new RecoveryGate();
            DateTime t = DateTime.UtcNow;
            // While one recovery runs, every request is refused. A network recovery that settled
            // holds off network events 5 s later but not a wake; one that did not settle holds off
            // nothing.
            Assert.True(gate.Request(RecoveryTrigger.Network, t));
            Assert.False(gate.Request(RecoveryTrigger.Wake, t));
            gate.Finish(t, true);
            Assert.False(gate.Request(RecoveryTrigger.Network, t.AddSeconds(5)));
            Assert.True(gate.Request(RecoveryTrigger.Wake, t.AddSeconds(5)));
            gate.Finish(t.AddSeconds(6), false);
            Assert.True(gate.Request(RecoveryTrigger.Network, t.AddSeconds(7)));
        }
    }
}
