extern alias service;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Priredor.Tests {
    using RequestCodec = service::Priredor.RequestCodec;
    using SettingsValidator = service::Priredor.SettingsValidator;
    using WfpPlan = service::Priredor.WfpPlan;
    using SignedEntries = service::Priredor.SignedEntries;
    using SignedNodes = service::Priredor.SignedNodes;

    public class ServiceRuleTests {
        [Theory]
        [InlineData("{\"op\":\"status\",\"op\":\"connect\"}")]                       // a repeated key
        [InlineData("{\"op\":\"status\",\"settings\":{\"dns\":\"a\",\"dns\":\"b\"}}")] // a repeated key deeper down
        [InlineData("{\"op\":\"status\",\"port\":1}")]                               // an unknown field
        [InlineData("{\"op\":\"connect\",\"abroad\":\"yes\"}")]                      // abroad must be a bool
        [InlineData("{\"op\":\"status\",\"ids\":[\"a\"]}")]                          // ids only with proxy_ ops
        [InlineData("{\"op\":\"connect\",\"routing\":{\"mode\":\"ai\",\"apps\":[]}}")] // routing needs ai_domains
        [InlineData("{\"op\":\"connect\",\"settings\":{\"hy2\":{\"server\":\"a\"}}}")] // a partial transport block
        [InlineData("{\"op\":\"status\"} x")]                                        // text after the object
        public void Request_codec_refuses_malformed_requests(string text) {
            // Every refusal carries the same bare message, whatever the cause.
            var refused = Assert.Throws<ArgumentException>(() => RequestCodec.Parse(text));
            Assert.Equal("malformed_request", refused.Message);
        }

        [Fact]
        public void Request_codec_passes_the_v2_entries_and_abroad_fields() {
            var r = RequestCodec.Parse("{\"op\":\"entries\",\"payload\":\"a\",\"signature\":\"b\",\"payload2\":\"c\",\"signature2\":\"d\"}");
            Assert.Equal("c", r.payload2);
            Assert.Equal(true, RequestCodec.Parse("{\"op\":\"connect\",\"abroad\":true}").abroad);
        }

        /// <summary>
        /// Worked: 10 s ahead is raised to 30 and 700 s is cut to 300. A lease 300 s past still
        /// counts and is granted 30 s from now.
        /// </summary>
        [Theory]
        [InlineData(10, 30)]
        [InlineData(120, 120)]
        [InlineData(700, 300)]
        [InlineData(-300, 30)]
        public void Lease_is_clamped_to_30_to_300_seconds_from_now(int ahead, int granted) {
            var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            var asked = now.AddSeconds(ahead).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            Assert.Equal(now.AddSeconds(granted), SettingsValidator.Deadline(asked, now));
        }

        /// <summary>
        /// Unlike the clamped cases, these are refused outright: 600 s past, more than 720 s ahead,
        /// an offset other than Z, or no time at all.
        /// </summary>
        [Theory]
        [InlineData("2026-05-01T11:50:00Z")]       // 600 s past
        [InlineData("2026-05-01T12:12:01Z")]       // over 720 s ahead
        [InlineData("2026-05-01T12:02:00+08:00")]  // not UTC
        [InlineData("soon")]
        public void Lease_outside_the_window_or_not_in_UTC_is_refused(string asked) {
            var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            Assert.Equal("invalid_lease", Assert.Throws<ArgumentException>(() => SettingsValidator.Deadline(asked, now)).Message);
        }

        [Fact]
        public void Signed_entries_take_the_v2_document_when_it_verifies_and_nothing_forged() {
            var v1 = Signed.Pair(Signed.V1);
            var v2 = Signed.Pair(Signed.V2);
            var both = SignedEntries.ParsePair(v1.Item1, v1.Item2, v2.Item1, v2.Item2, DateTime.UtcNow, Signed.PublicKey);
            Assert.True(both.FromV2);
            // Each relay host maps to its via addresses in the order they were signed.
            Assert.Equal(new[] { "198.51.100.8", "198.51.100.10" }, both.Vias["198.51.100.7"]);
            // A v2 body that is not what was signed leaves v1.
            var forged = Convert.ToBase64String(Convert.FromBase64String(v2.Item1).Concat(new byte[] { 32 }).ToArray());
            Assert.False(SignedEntries.ParsePair(v1.Item1, v1.Item2, forged, v2.Item2, DateTime.UtcNow, Signed.PublicKey).FromV2);
            // Signed right, but not by the embedded key.
            Assert.Null(SignedEntries.ParsePair(v1.Item1, v1.Item2, v2.Item1, v2.Item2, DateTime.UtcNow, SignedNodes.ReleaseKey));
        }

        [Fact]
        public void Wfp_plan_blocks_all_at_weight_0_and_permits_only_its_own_paths() {
            var root = Path.Combine(Path.GetTempPath(), "root");
            var plan = WfpPlan.Build(root, new[] { "192.168.1.0/24" }, null, null, false);
            Assert.Equal(2, plan.Count(f => !f.Permit));
            // Block filters sit at weight 0 with no app or address, so every permit, weighted
            // above them, is matched first.
            Assert.All(plan.Where(f => !f.Permit), f => Assert.True(f.Weight == 0 && f.AppPath == null && f.RemoteAddress == null));
            Assert.All(plan.Where(f => f.Permit), f => Assert.True(f.Weight > 0));
            // Every filter needs a key of its own.
            Assert.Equal(plan.Count, plan.Select(f => f.Key).Distinct().Count());
            Assert.Contains(plan, f => f.Permit && f.AppPath == Path.Combine(root, "sing-box.exe"));
            // Without the carrier installed, nothing lets wstunnel out.
            Assert.DoesNotContain(plan, f => f.AppPath == Path.Combine(root, "wstunnel.exe"));
            // LAN traffic is let through only when both ends are in the same prefix.
            Assert.Contains(plan, f => f.Permit && f.LocalPrefix == "192.168.1.0/24" && f.RemotePrefix == "192.168.1.0/24");
            Assert.Contains(WfpPlan.Build(root), f => f.AppPath == Path.Combine(root, "wstunnel.exe"));
        }
    }
}
