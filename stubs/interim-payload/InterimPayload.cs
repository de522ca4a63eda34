// Interim placeholder for the programs of the installer's package (payload/Priredor.exe,
// priredor-client.exe, BrinoTra.exe, wstunnel.exe, sing-box.exe) whose own project is not yet in
// Priredor.sln; 002_ObviVex/package.targets copies it under each missing name. It answers what the
// installer sends them: the self-check's probes (--probe, version, --version), BrinoTra.exe's
// --remove-protection, which clears the protection from the stand-in Windows (the WFP objects
// and firewall rules in $WINSTATE, through the project's own Leftovers), and, started as the
// BrinoTra service by mono-service, a service that answers the installer's self-check on its pipe
// (its files, the firewall services and the filter engine, as it finds them) until it is stopped.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace ObviVex {
    sealed class InterimService : ServiceBase {
        InterimService() { ServiceName = "BrinoTra"; }
        static readonly string[] Files = { "Priredor.exe", "priredor-client.exe", "BrinoTra.exe", "wstunnel.exe", "sing-box.exe", "geosite-cn.srs", "geoip-cn.srs", "brand-logo-wide.png" };

        protected override void OnStart(string[] args) { new Thread(Answer) { IsBackground = true }.Start(); }

        static void Answer() {
            string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            for (;;) using (var pipe = new NamedPipeServerStream("BrinoTra.v1", PipeDirection.InOut, 1)) {
                pipe.WaitForConnection();
                var reader = new StreamReader(pipe);
                if (!(reader.ReadLine() ?? "").Contains("\"selfcheck\"")) continue;
                string reply = "{\"ok\":true,\"files\":{" + string.Join(",", Files.Select(f => "\"" + f + "\":\"" +
                    (new FileInfo(Path.Combine(dir, f)) is var i && i.Exists && i.Length > 0 ? "ok" : "missing") + "\"")) +
                    "},\"services\":{" + string.Join(",", Leftovers.FirewallServices.Select(n => "\"" + n + "\":\"" + Status(n) + "\"")) +
                    "},\"filter_engine\":\"" + (Leftovers.Wfp() >= 0 ? "ok" : "open_failed") + "\"}\n";
                var bytes = Encoding.UTF8.GetBytes(reply);
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
            }
        }

        static string Status(string name) {
            try { using (var sc = new ServiceController(name)) return sc.Status.ToString().ToLowerInvariant(); }
            catch (InvalidOperationException) { return "missing"; }
        }

        static int Main(string[] args) {
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location, self = Path.GetFileName(path);
            // Only BrinoTra.exe is a service; the others, started with no work to do, end.
            if (args.Length == 0) { if (self == "BrinoTra.exe") Run(new InterimService()); return 0; }
            switch (args[0]) {
                case "--probe": return 0;
                case "version": case "--version": Console.WriteLine(self + " (interim placeholder)"); return 0;
                case "--remove-protection":
                    try {
                        Leftovers.Clear();
                        Leftovers.ClearFirewall(Path.GetDirectoryName(path));
                    } catch (Exception e) { Console.Error.WriteLine("remove_protection_failed " + e.Message); return 1; }
                    return Leftovers.Wfp() == 0 && Leftovers.Rules() == 0 ? 0 : 1;
            }
            Console.Error.WriteLine(self + ": unknown argument " + args[0]);
            return 2;
        }
    }
}
