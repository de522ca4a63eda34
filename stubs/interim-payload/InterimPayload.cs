// Interim placeholder for the programs of the installer's package (payload/Priredor.exe,
// priredor-client.exe, BrinoTra.exe, wstunnel.exe, sing-box.exe) whose own project is not yet in
// Priredor.sln; 002_ObviVex/package.targets copies it under each missing name. It answers what the
// installer sends them: the self-check's probes (--probe, version, --version), BrinoTra.exe's
// --remove-protection, which clears the protection from the stand-in Windows (the WFP objects
// and firewall rules in $WINSTATE, through the project's own Leftovers), and, started as the
// BrinoTra service by mono-service, a service that runs until it is stopped.
using System;
using System.IO;
using System.ServiceProcess;

namespace ObviVex {
    sealed class InterimService : ServiceBase {
        InterimService() { ServiceName = "BrinoTra"; }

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
