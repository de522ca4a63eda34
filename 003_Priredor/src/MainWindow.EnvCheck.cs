using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.IO.Compression;
using System.Globalization;
using System.Management;
using System.Security.Principal;

namespace Priredor
{
    // ==============================================================
    //  主窗口
    // ==============================================================
    public sealed partial class MainWindow : Form
    {
        private async Task<List<EnvItem>> RunCheck()
        {
            var items = new List<EnvItem>();
            var served = link.Lines.FirstOrDefault(l => l.Id == link.Prefs.Line);
            var exit = link.ConnectedExit;
            var on = link.Phase == UIPhase.Connected && !string.IsNullOrEmpty(exit);
            string wantCountry = served != null ? served.Country : null;

            items.Add(on
                ? Env(0, "蜂速已连接", "线路：" + link.LineTitle(link.Prefs.Line) + "，出口 IP " + exit)
                : Env(2, "蜂速没有连接", "没连接时 Claude 走的是本机网络（国内 IP）。先连接蜂速，再检测一次。"));

            // 所有请求同时发出去，总耗时约等于最慢的一个，不是把它们加起来。
            var tClaudeWeb = Task.Run(() => DirectConnect.Probe("https://claude.ai/cdn-cgi/trace"));
            var tClaudeApi = Task.Run(() => DirectConnect.Probe("https://api.anthropic.com/cdn-cgi/trace"));
            var tPing      = Task.Run(() => DirectConnect.Probe("https://api.anthropic.com/v1/ping"));
            var tIpv6      = Task.Run(() => EnvCheck.IPv6Exit());
            var tChatWeb   = Task.Run(() => DirectConnect.Probe("https://chatgpt.com/cdn-cgi/trace"));
            var tChatApp   = Task.Run(() => DirectConnect.Probe("https://ab.chatgpt.com/cdn-cgi/trace"));
            var tDns = Task.Run(() => EnvCheck.DnsResolver());

            string[] others;
            try { others = await link.OtherProxies(); } catch { others = new string[0]; }
            items.Add(others.Length == 0
                ? Env(0, "没有其他代理软件在运行", "")
                : Env(2, "其他代理软件在运行：" + string.Join("、", others),
                    "它们会让 Claude 从自己的服务器出去，和蜂速线路不是同一个 IP。点下方「关闭其他代理软件」。", "proxies"));

            List<string> alsoVpn;
            try { alsoVpn = await Task.Run(() => EnvCheck.OtherAdapters()); } catch { alsoVpn = new List<string>(); }
            DirectConnect.Seen direct = DirectConnect.Status(link.LatestLocal);
            if (on && direct.Corp.Count > 0)
            {
                // 名字显示成「公司 VPN」而不是软件自己叫什么。
                var pinned = new HashSet<string>(direct.Corp.Select(c => c.Key),
                    StringComparer.OrdinalIgnoreCase);
                alsoVpn = alsoVpn.Where(n => !DirectCopy.IsCorpAdapter(n, pinned)).ToList();
                var alsoCorp = link.Prefs.DirectOn()
                    .Select(DirectConnect.NameOf).Where(n => n.Length > 0 && n != "蜂速").Distinct().ToList();
                if (direct.Corp.Any(c => c.Value && c.Key != "蜂速" && c.Key != "TAP"))
                    items.Add(Env(1, "公司 VPN 正在接管全部网络",
                        "这时 Claude 打不开（蜂速挡住了它，不会从公司网络出去）。二选一：用 Claude 时先断开公司 VPN；要用公司 VPN 时先断开蜂速。"));
                else
                    items.Add(Env(0, DirectCopy.CorpOk(alsoCorp.Count > 0 ? string.Join("、", alsoCorp) : "公司 VPN"),
                        "它和公司内网用你自己的网络，不经过蜂速；Claude 仍然走蜂速线路。"));
            }
            foreach (var c in direct.Denied)
                items.Add(Env(1, DirectCopy.Relay(DirectConnect.NameOf(c)), "这次连接没有放行它。"));
            if (alsoVpn.Count > 0)
                items.Add(Env(1, "发现其他 VPN 软件：" + string.Join("、", alsoVpn),
                    "如果它是公司 VPN（飞连等），可以在「设置 → 直连放行的应用」里放行它；不是的话请退出它。"));

            string sys = EnvCheck.SystemProxy();
            if (sys == null) items.Add(Env(0, "系统代理没有开启", ""));
            else if (sys.StartsWith("自动配置脚本", StringComparison.Ordinal))
                items.Add(Env(on ? 0 : 1, "公司网络会把上网转到公司的服务器",
                    on ? "蜂速已挡住它去 Claude 的路；用蜂速里的「打开 Claude」最稳。"
                       : "连接蜂速后会挡住它去 Claude 的路；用蜂速里的「打开 Claude」最稳。"));
            else items.Add(on && ClaudeBypass.Pending()
                ? Env(0, "系统代理开着，Claude 和 ChatGPT 已绕开它", sys + "。连接期间 Claude、ChatGPT 的网址不走这个代理。")
                : Env(1, "系统代理开着", sys + "。连接蜂速后，Claude、ChatGPT 的网址会自动绕开它。"));

            string envProxy = EnvCheck.EnvironmentProxy();
            if (envProxy != null)
                items.Add(on && ClaudeBypass.Pending()
                    ? Env(0, "命令行代理已设置，Claude Code 和 Codex 已绕开它", envProxy + "。已经打开的终端要关掉重开才生效。")
                    : Env(1, "命令行代理已设置", envProxy + "。Claude Code 和 Codex 会走这个代理；连接蜂速后会自动绕开它，终端要关掉重开。"));

            // The seven probes started above run in the background while the proxy, VPN and
            // system-proxy checks await; this join must come before any .Result read below so
            // those reads do not block the UI thread.
            await Task.WhenAll(tClaudeWeb, tClaudeApi, tPing, tIpv6, tChatWeb, tChatApp, tDns);

            Func<string, Dictionary<string, string>, string, EnvItem> item = (name, t, fix) =>
            {
                // A null probe result and one carrying an "error" key both give the same level-2
                // "cannot detect" row; the fix text passed in is shown when the seen IP is not the line's exit IP.
                if (t == null) return Env(2, name + "：检测不到", "网络不通，或这个检测点被防火墙拦住了。");
                // Order matters: the "error" check comes first, because the indexers for
                // chatgpt_access, ip, loc and ipv6 assume a successful probe that carries those
                // keys.
                return t.ContainsKey("error")
                    ? Env(2, name + "：检测不到", "网络不通，或这个检测点被防火墙拦住了。")
                    : (t["chatgpt_access"] == "false")
                    ? Env(2, name + "：Claude 不服务这个网络", "出口 IP " + t["ip"] + "（" + Countries.Name(t["loc"]) + "）属于 ChatGPT 禁止的国家/地区，Claude 也会拦。换一条线路。")
                    : (on && t["ip"] != exit)
                    ? Env(2, name + "：和线路出口 IP 不一致", "看到的是 " + t["ip"] + "，线路出口是 " + exit + "。" + fix)
                    : Env(0, name, t["ip"] + "（" + Countries.Name(t["loc"]) + "）" + (t["ipv6"] != "" ? "，IPv6 " + t["ipv6"] : ""));
            };

            items.Add(item("Claude 网页和桌面版看到的 IP", tClaudeWeb.Result, "多半是系统代理或其他代理软件接管了网络：关掉它们后重新打开 Claude。"));
            items.Add(item("Claude Code 看到的 IP", tClaudeApi.Result, "请点「修复网络」后重新连接；还不一致请点「提交工单」，把检测结果粘贴进去。"));
            // The api ping result is listed only when both probes answered and the two IPs differ,
            // so a matching exit address does not produce a duplicate row.
            if (tPing.Result != null && tClaudeApi.Result != null && tPing.Result["ip"] != tClaudeApi.Result["ip"])
                items.Add(item("Claude 接口（api.anthropic.com）看到的 IP", tPing.Result, "请点「提交工单」，把检测结果粘贴进去。"));
            items.Add(item("ChatGPT 网页看到的 IP", tChatWeb.Result, "多半是系统代理或其他代理软件接管了网络：关掉它们后重新打开浏览器。"));
            items.Add(item("ChatGPT / Codex 应用看到的 IP", tChatApp.Result, "请点「修复网络」后重新连接；还不一致请点「提交工单」，把检测结果粘贴进去。"));

            // 地区一致：Claude 看到的地区 = 线路所在地。
            var web = tClaudeWeb.Result ?? tClaudeApi.Result;
            string seenRegion = null;
            if (on && wantCountry != null && web != null && web.TryGetValue("loc", out seenRegion))
            {
                // RegionVerdict returns a three-state answer; when it is null, no region row is
                // added at all.
                var same = Stable.RegionVerdict(seenRegion, wantCountry);
                string seenName = Countries.Name(seenRegion.ToLowerInvariant());
                if (same == true)
                    items.Add(Env(0, "Claude 看到的地区：" + seenName, "和线路所在地一致"));
                else if (same == false)
                    items.Add(Env(1, "Claude 看到的地区：" + seenName, "IP 是对的，但 Claude 那边把这个 IP 算在「" + seenName + "」，和线路所在的「" + Countries.Name(wantCountry.ToLowerInvariant()) + "」不一样。一般照常能用；如果 Claude 提示地区不支持或反复要求验证，换一条同国家的线路，并点「提交工单」把检测结果粘贴进去。"));
            }

            // DNS 泄漏: 服务器看到的地址是 cloudflare.com，DNS 就走线路了。
            var dns = tDns.Result;
            // Null means unknown and is passed to MainlandNote unchanged; when not connected the
            // value is false even if the resolver is a Cloudflare address.
            bool? dnsNotLeaking = dns == null ? null : (bool?)(on && Stable.InCloudflare(dns[0]));
            if (dns == null) items.Add(Env(3, "DNS 检测不到", "网络不稳时再试一次。"));
            else if (!on) items.Add(Env(3, "DNS 由 " + dns[0] + " 查询", "连接蜂速后再检测，DNS 应该改走线路。"));
            else if (Stable.InCloudflare(dns[0])) items.Add(Env(0, "DNS 走线路，没有漏到国内", ""));
            else items.Add(Env(1, "DNS 没有走线路：由 " + dns[0] + " 查询", "你访问哪些网站可能被国内的 DNS 服务看到。关掉其他加速或 DNS 工具、浏览器里的「安全 DNS」，点「修复网络」后重新连接；还是这样请点「提交工单」，把检测结果粘贴进去。"));

            // 浏览器的 WebRTC 会越过代理直接拿到本机真实 IP。这里只告诉用户在哪些浏览器里打开 Claude / ChatGPT 会被看到。
            List<string> webrtcLeak;
            // Any failure while listing browsers counts as no leaking browsers, so this row then
            // reports as passing.
            try { webrtcLeak = Stable.BrowsersWithoutStunRule(await Task.Run(() => EnvCheck.RegisteredBrowsers())); }
            catch { webrtcLeak = new List<string>(); }
            items.Add(webrtcLeak.Count == 0
                ? Env(0, "浏览器不会通过 WebRTC 漏出真实 IP", "Chrome、Edge、Firefox 等常用浏览器的 WebRTC 已被蜂速拦住。")
                : Env(on ? 1 : 3,
                    "这些浏览器可能通过 WebRTC 漏出真实 IP：" + string.Join("、", webrtcLeak.Take(4)),
                    "在它们里面打开 Claude、ChatGPT，网页可能看到你的国内 IP。请用 Chrome、Edge 或 Firefox 登录 Claude。"));

            if (on)
            {
                // MainlandNote returns null or three strings: a level as decimal text, a title and
                // a detail; int.Parse throws if the first string is not a number.
                string[] note = Stable.MainlandNote(link.LineTitle(link.Prefs.Line),
                    served != null ? Countries.Name(served.Region) : "", exit,
                    tClaudeWeb.Result != null && tClaudeWeb.Result["ip"] == exit
                    && tClaudeApi.Result != null && tClaudeApi.Result["ip"] == exit,
                    dnsNotLeaking, webrtcLeak.Count == 0);
                if (note != null) items.Add(Env(int.Parse(note[0]), note[1], note[2]));
            }

            // IPv6 没有经过线路，是绕过蜂速的另一条路（很多国内宽带有 IPv6）。
            string leak = tIpv6.Result ?? new[] { tClaudeWeb.Result, tClaudeApi.Result, tChatWeb.Result, tChatApp.Result }
                .Where(t => t != null && t.ContainsKey("ipv6") && t["ipv6"] != "")
                .Select(t => t["ipv6"]).FirstOrDefault();
            if (leak == null) items.Add(Env(0, "IPv6 没有泄漏", ""));
            else items.Add(on ? Env(2, "IPv6 绕过了蜂速：" + leak, "Claude 可能通过 IPv6 看到本机网络。请点「修复网络」后重新连接，还在就点「提交工单」。")
                              : Env(3, "本机有 IPv6：" + leak, "连接蜂速后 IPv6 会被拦住。"));

            // 时区：优先用这次连接出口所在地的时区，其次用线路的时区。
            string wantTz = !string.IsNullOrEmpty(link.ExitTimezone) ? link.ExitTimezone
                          : served != null ? served.Timezone : "";
            // The cached local zone is cleared so a time zone changed while the app runs, for
            // example by the follow-the-line setting, is read fresh.
            TimeZoneInfo.ClearCachedData();
            string localId = TimeZoneInfo.Local.Id;
            // When Zones.WindowsId returns null, there is no usable Windows zone to compare, and
            // no row is added.
            string wantWinId = string.IsNullOrEmpty(wantTz) ? null : Zones.WindowsId(wantTz);
            if (wantWinId != null)
                items.Add(!string.Equals(localId, wantWinId, StringComparison.OrdinalIgnoreCase)
                    ? Env(on ? 1 : 3, "时区和线路不一致", "电脑是「" + TimeZoneInfo.Local.DisplayName + "」，线路在 " + wantTz + "。在「设置」里打开「时区跟随线路」，然后重新连接。")
                    : Env(0, "时区和线路一致：" + TimeZoneInfo.Local.DisplayName, ""));

            // 国家和区域格式：不知道线路在哪时不对照。
            if (wantCountry != null)
            {
                string geoNow = RegionFollow.CurrentGeo(), culNow = RegionFollow.CurrentCulture();
                string wantCul = RegionFollow.LocaleFor(wantCountry);
                // Both the geo code and the culture must match; either one differing gives the
                // mismatch row.
                bool following = string.Equals(geoNow, wantCountry, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(culNow, wantCul, StringComparison.OrdinalIgnoreCase);
                items.Add(!following
                    ? Env(on ? 1 : 3, "国家或地区、区域格式和线路不一致",
                          "电脑是 " + (geoNow ?? "未知") + " / " + (culNow ?? "未知") + "，线路是 " + wantCountry + " / " + wantCul + "。在「设置」里打开「地区跟随线路」，然后重新连接。")
                    : Env(0, "国家或地区、区域格式和线路一致：" + geoNow + " / " + culNow, ""));
            }
            string loc = RegionFollow.CurrentLocation();
            // Any value other than exactly "Deny", null included, is reported as location being
            // on.
            items.Add(loc == "Deny"
                ? Env(0, "定位已关闭", "网页和应用拿不到电脑的位置。")
                : Env(on ? 1 : 3, "定位开着", "网页要定位时会拿到电脑的真实位置（国内）。在「设置」里打开「地区跟随线路」，连接期间蜂速会关掉定位；网页弹窗要位置时选「拒绝」。"));

            if (ChromeTweaks.Installed())
            {
                // 只看第一个资料夹，报一条就够。
                var prof = ChromeTweaks.Profiles();
                // Only the first Chrome profile is read; with no profiles, lang is null and shows
                // as following the Chrome UI language.
                string lang = prof.Count > 0 ? ChromeTweaks.Languages(prof[0]) : null;
                string want = wantCountry != null ? RegionFollow.AcceptLanguage(RegionFollow.LocaleFor(wantCountry)) : null;
                // 不知道线路在哪时就不说了，和时区那条一样。
                if (want != null)
                    items.Add(lang == want
                        ? Env(0, "Chrome 的语言和线路一致：" + lang, "")
                        : Env(on ? 1 : 3, "Chrome 的语言：" + (lang ?? "跟随 Chrome 界面语言（中文）"),
                              "网站会从这里看到你用中文。打开「设置 → 地区跟随线路」后，关掉 Chrome 重新打开，蜂速会把它换成线路所在地的语言，断开后恢复。"));

                List<string> proxyExt;
                // A failure while reading extensions is treated as none installed.
                try { proxyExt = ChromeTweaks.ProxyExtensionsInstalled(); }
                catch { proxyExt = new List<string>(); }
                items.Add(proxyExt.Count == 0
                    ? Env(0, "Chrome 没有装代理插件", "")
                    : Env(2, "Chrome 装了代理插件：" + string.Join("、", proxyExt),
                          "它开着时 Chrome 会绕开蜂速，Claude、ChatGPT 看到的就不是线路的 IP。请在插件里切到「直接连接」，或在 Chrome 扩展程序里停用它。"));

                string dohHost = ChromeTweaks.MainlandSecureDns();
                if (dohHost != null)
                    items.Add(Env(1, "Chrome 的安全 DNS 用的是国内服务商",
                        dohHost + "。你访问的网站会被它记录。在 Chrome「设置 → 隐私和安全 → 安全 → 使用安全 DNS」里关掉，或选「操作系统默认」。"));
            }

            string uiNow = CultureInfo.CurrentUICulture.Name;
            // With no known line country this always falls to the informational level-3 row; it
            // never raises a warning.
            items.Add(wantCountry != null && Stable.LanguageMatches(uiNow, wantCountry)
                ? Env(0, "系统显示语言和线路一致：" + uiNow, "")
                : Env(3, "系统显示语言：" + uiNow, "网站能看出你常用中文，这只是很多参考之一，影响很小，不用为此改系统语言。蜂速不会改它。"));

            // This row is always appended last, whatever the results above.
            items.Add(Env(3, "以上都正常、Claude 还是被限制？", "可能是 Claude 账号本身被风控（和网络无关），需要换号或向 Claude 申诉。可以点「提交工单」把检测结果粘贴进去，客服帮你判断。"));
            return items;
        }

        private async Task<string> MoreDiagnostics()
        {
            var head = await link.ServiceDiagnose();
            string direct = "", log = "";
            // The service diagnosis and proxy line are awaited outside any try, so their
            // exceptions reach the caller; the adapter and log parts are best-effort and stay
            // empty on failure.
            string proxy = await link.ProxyDiagLine();
            try
            {
                direct = await Task.Run(() => TunnelAdapters.Diag(TunnelAdapters.Find()));
            }
            catch { }
            try
            {
                // 服务记录只取最后 15 行非空的行。
                string tail = SupportBundle.ReadTail(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Runtime", "service.log"), 6000);
                if (tail != null)
                {
                    string[] l = tail.Replace("\r", "").Split('\n');
                    // Blank lines are dropped before taking the last 15, so CRLF endings (with \r
                    // removed first) do not waste slots.
                    log = string.Join("\r\n", l.Where(x => x.Length > 0).Reverse().Take(15).Reverse());
                }
            }
            catch { }
            var lines = new[] { proxy, head, direct, log.Length > 0 ? "--- 服务记录 ---\r\n" + log : "" };
            // Empty sections are left out so the report has no blank gaps; for example, with no
            // log the header is omitted too.
            return string.Join("\r\n", lines.Where(x => !string.IsNullOrEmpty(x)));
        }
    }
}
