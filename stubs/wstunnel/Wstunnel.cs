// Stand-in for wstunnel.exe, the carrier the service starts for the Carrier transport:
// `--version`, and `client ... -L "udp://<local>:<port>:<to host>:<to port>?..." wss://<server>:443`.
// It listens for UDP where -L says and carries each datagram to the server of the wss:// URL, on
// the port -L names (where the server side would hand it on), and the answers back.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

static class Wstunnel {
    static int Main(string[] args) {
        if (args.Length == 1 && args[0] == "--version") { Console.WriteLine("wstunnel 10.1.0 (stand-in)"); return 0; }
        int l = Array.IndexOf(args, "-L");
        var server = args.LastOrDefault(a => a.StartsWith("wss://", StringComparison.Ordinal));
        var local = l >= 0 && l + 1 < args.Length ? Regex.Match(args[l + 1], @"^udp://([0-9.]+):(\d+):([^:]+):(\d+)") : Match.Empty;
        if (args.Length == 0 || args[0] != "client" || server == null || !local.Success) { Console.Error.WriteLine("Usage: wstunnel client -L udp://<bind>:<port>:<host>:<port> wss://<server>"); return 1; }
        var remote = new IPEndPoint(Dns.GetHostAddresses(new Uri(server).Host).First(a => a.AddressFamily == AddressFamily.InterNetwork), int.Parse(local.Groups[4].Value));
        var listen = new UdpClient(new IPEndPoint(IPAddress.Parse(local.Groups[1].Value), int.Parse(local.Groups[2].Value)));
        var upstream = new UdpClient(0);
        IPEndPoint peer = null;
        upstream.BeginReceive(Back, null);
        void Back(IAsyncResult r) {
            IPEndPoint from = null;
            var data = upstream.EndReceive(r, ref from);
            if (peer != null) listen.Send(data, data.Length, peer);
            upstream.BeginReceive(Back, null);
        }
        while (true) {
            var data = listen.Receive(ref peer);
            upstream.Send(data, data.Length, remote);
        }
    }
}
