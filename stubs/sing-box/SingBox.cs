// Stand-in for sing-box.exe, the tunnel engine the service starts: `version`, and `run -c <config>`
// with the config the service wrote. It checks the config as the engine would (a tun inbound,
// the rule-set files), brings up the TUN adapter the way the stand-in Windows sees adapters
// (<WINSTATE>/adapters/<interface_name>, while this process lives), serves the SOCKS inbounds
// through the route rules to the outbounds (direct, or the line's server), and stands for the
// tunnel towards the exit probe: PRIREDOR_PROBE_URL (the setting that replaces
// https://1.0.0.1/cdn-cgi/trace) is answered with the exit of the configured line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class SingBox {
    static Dictionary<string, object> config;

    static int Main(string[] args) {
        if (args.Length == 1 && args[0] == "version") { Console.WriteLine("sing-box version 1.12.0 (stand-in)"); return 0; }
        if (args.Length != 3 || args[0] != "run" || args[1] != "-c") { Console.Error.WriteLine("Usage: sing-box run -c <config>"); return 1; }
        try { config = new JavaScriptSerializer { MaxJsonLength = 1 << 20, RecursionLimit = 32 }.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[2])); }
        catch (Exception e) { return Fatal("decode config at " + args[2] + ": " + e.Message); }
        var route = (Dictionary<string, object>)config["route"];
        foreach (Dictionary<string, object> set in List(route, "rule_set"))
            if ((string)set["type"] == "local" && !File.Exists((string)set["path"])) return Fatal("initialize rule-set[" + set["tag"] + "]: open " + set["path"] + ": no such file");
        var inbounds = List(config, "inbounds").Cast<Dictionary<string, object>>().ToList();
        var tun = inbounds.FirstOrDefault(i => (string)i["type"] == "tun");
        if (tun == null) return Fatal("missing tun inbound");
        foreach (var socks in inbounds.Where(i => (string)i["type"] == "socks")) {
            var listener = new TcpListener(IPAddress.Parse((string)socks["listen"]), Convert.ToInt32(socks["listen_port"]));
            try { listener.Start(); } catch (SocketException e) { return Fatal("start inbound/socks[" + socks["tag"] + "]: " + e.Message); }
            var tag = (string)socks["tag"];
            new Thread(() => { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => Socks(c, tag)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }
        var probe = Environment.GetEnvironmentVariable("PRIREDOR_PROBE_URL");
        if (probe != null) {
            var url = new Uri(probe);
            var listener = new TcpListener(IPAddress.Parse(url.Host), url.Port);
            listener.Start();
            new Thread(() => { while (true) using (var c = listener.AcceptTcpClient()) Trace(c); }) { IsBackground = true }.Start();
        }
        var adapters = Path.Combine(Environment.GetEnvironmentVariable("WINSTATE") ?? Path.Combine(Path.GetTempPath(), "winstate"), "adapters");
        Directory.CreateDirectory(adapters);
        File.WriteAllText(Path.Combine(adapters, (string)tun["interface_name"]), System.Diagnostics.Process.GetCurrentProcess().Id + " " + (string)List(tun, "address")[0]);
        Log("INFO sing-box started (stand-in), tun " + tun["interface_name"]);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static IList List(Dictionary<string, object> o, string key) { object v; return o.TryGetValue(key, out v) && v is IList l ? l : new ArrayList(); }

    static int Fatal(string text) { Console.Error.WriteLine("FATAL[0000] start service: " + text); return 1; }

    static void Log(string line) {
        try { var log = (Dictionary<string, object>)config["log"]; File.AppendAllText((string)log["output"], DateTime.Now.ToString("o") + " " + line + "\n"); } catch { }
    }

    // The line's exit: the host of the first rule that keeps addresses out of the tunnel (the
    // entry bypass: the relay, then the line's own host).
    static string Exit() {
        var rule = List((Dictionary<string, object>)config["route"], "rules").Cast<Dictionary<string, object>>()
            .First(r => r.ContainsKey("ip_cidr") && r.ContainsKey("outbound") && (string)r["outbound"] == "local");
        return ((string)List(rule, "ip_cidr").Cast<object>().Last()).Split('/')[0];
    }

    static void Trace(TcpClient client) {
        try {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine()) { }
            var body = "fl=standin\nip=" + Exit() + "\nts=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "\n";
            var bytes = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
            stream.Write(bytes, 0, bytes.Length);
        } catch (IOException) { }
    }

    // SOCKS5 without authentication, CONNECT only; the route rules pick the outbound.
    static void Socks(TcpClient client, string inbound) {
        using (client) try {
            var s = client.GetStream();
            // The offered methods are read and ignored and "no authentication" is always chosen;
            // sing-box can require a username and password.
            var head = Read(s, 2); Read(s, head[1]);
            s.Write(new byte[] { 5, 0 }, 0, 2);
            var req = Read(s, 4);
            string host;
            // Only IPv4 (1) and domain (3) addresses are read; an IPv6 address (4) gets reply 8,
            // though sing-box accepts it.
            if (req[3] == 1) host = new IPAddress(Read(s, 4)).ToString();
            else if (req[3] == 3) host = Encoding.ASCII.GetString(Read(s, Read(s, 1)[0]));
            else { Reply(s, 8); return; }
            var pb = Read(s, 2); int port = pb[0] << 8 | pb[1];
            var outbound = Route(inbound, host, port);
            // Only CONNECT (1) is served; UDP ASSOCIATE, which sing-box supports, is refused.
            if (req[1] != 1 || outbound == null) { Reply(s, 2); return; }
            var target = new TcpClient();
            try { target.Connect(outbound.Item1 ?? host, outbound.Item1 == null ? port : outbound.Item2); } catch (SocketException) { Reply(s, 5); return; }
            Reply(s, 0);
            using (target) {
                var t = target.GetStream();
                var up = new Thread(() => { try { s.CopyTo(t); } catch { } try { target.Client.Shutdown(SocketShutdown.Send); } catch { } }) { IsBackground = true };
                up.Start();
                try { t.CopyTo(s); } catch { }
                up.Join(5000);
            }
        } catch (IOException) { }
    }

    static byte[] Read(Stream s, int n) {
        var b = new byte[n];
        for (int k = 0; k < n;) { int r = s.Read(b, k, n - k); if (r <= 0) throw new IOException("closed"); k += r; }
        return b;
    }
    static void Reply(Stream s, byte code) { s.Write(new byte[] { 5, code, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10); }

    // (server, port) of the outbound the first matching rule names; (null, 0) for direct; null
    // for a reject.
    static Tuple<string, int> Route(string inbound, string host, int port) {
        var route = (Dictionary<string, object>)config["route"];
        string chosen = (string)route["final"];
        foreach (Dictionary<string, object> r in List(route, "rules")) {
            if (r.ContainsKey("inbound") && !List(r, "inbound").Contains(inbound)) continue;
            if (r.ContainsKey("port") && !List(r, "port").Cast<object>().Any(p => Convert.ToInt32(p) == port)) continue;
            if (r.ContainsKey("ip_cidr") && !List(r, "ip_cidr").Cast<string>().Any(c => Within(host, c))) continue;
            // A rule with any other key, such as domain or rule_set, is skipped, where sing-box
            // would match on it.
            if (r.Keys.Except(new[] { "inbound", "port", "ip_cidr", "network", "action", "outbound" }).Any()) continue;
            if (r.ContainsKey("network") && !List(r, "network").Contains("tcp")) continue;
            if (r.ContainsKey("action") && (string)r["action"] == "reject") return null;
            if (r.ContainsKey("outbound")) { chosen = (string)r["outbound"]; break; }
        }
        var o = List(config, "outbounds").Cast<Dictionary<string, object>>().FirstOrDefault(x => (string)x["tag"] == chosen);
        if (o == null) return null;
        // An outbound with a server is reached by plain TCP to server:port, without speaking the
        // outbound's protocol.
        return (string)o["type"] == "direct" ? Tuple.Create((string)null, 0) : o.ContainsKey("server") ? Tuple.Create((string)o["server"], Convert.ToInt32(o["server_port"])) : null;
    }

    static bool Within(string host, string cidr) {
        IPAddress ip;
        var parts = cidr.Split('/');
        if (!IPAddress.TryParse(host, out ip) || ip.AddressFamily != AddressFamily.InterNetwork || parts[0].Contains(":")) return false;
        int bits = int.Parse(parts[1]);
        uint a = BitConverter.ToUInt32(ip.GetAddressBytes().Reverse().ToArray(), 0), n = BitConverter.ToUInt32(IPAddress.Parse(parts[0]).GetAddressBytes().Reverse().ToArray(), 0);
        uint mask = bits == 0 ? 0 : uint.MaxValue << (32 - bits);
        return (a & mask) == (n & mask);
    }
}
