// Stand-in for Windows' sc.exe (the service manager's command line), run through the script
// stubs/bin/sc.exe. It keeps the services where the ServiceController stand-in reads them: the
// service keys in Mono's registry and the state under <WINSTATE>/services. Verbs: create, config,
// delete, start, stop, query, failure, failureflag, sdset, sdshow; exit codes as sc.exe's.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

static class Sc {
    const string Services = @"SYSTEM\CurrentControlSet\Services\";
    static readonly string[] StartTypes = { "boot", "system", "auto", "demand", "disabled" };

    static int Main(string[] args) {
        if (args.Length < 2) { Console.WriteLine("DESCRIPTION:\n        SC is a command line program used for communicating with the\n        Service Control Manager and services."); return 1639; }
        string verb = args[0].ToLowerInvariant(), name = args[1];
        // Options come as "key=" followed by the value, as sc.exe takes them.
        var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 2; i + 1 < args.Length; i += 2)
            if (args[i].EndsWith("=")) opts[args[i].TrimEnd('=')] = args[i + 1];
        var key = Registry.LocalMachine.OpenSubKey(Services + name, true);
        try {
            if (verb == "create") {
                if (key != null) return Fail(1073, "The specified service already exists.");
                key = Registry.LocalMachine.CreateSubKey(Services + name);
                key.SetValue("Type", 16);
                key.SetValue("ErrorControl", 1);
                key.SetValue("Start", 3);
                key.SetValue("ObjectName", "LocalSystem");
                key.SetValue("DisplayName", name);
                Apply(key, opts);
                Console.WriteLine("[SC] CreateService SUCCESS");
                return 0;
            }
            if (key == null || key.GetValue("ImagePath") == null) return Fail(1060, "The specified service does not exist as an installed service.");
            var sc = new ServiceController(name);
            switch (verb) {
                case "config": Apply(key, opts); Console.WriteLine("[SC] ChangeServiceConfig SUCCESS"); return 0;
                case "delete":
                    key.Close(); key = null;
                    // In this stub, the key goes at once, even while the service runs; sc.exe only
                    // marks a running service for deletion.
                    Registry.LocalMachine.DeleteSubKeyTree(Services + name);
                    File.Delete(Path.Combine(ServiceController.State, "services", name.ToLowerInvariant() + ".status"));
                    Console.WriteLine("[SC] DeleteService SUCCESS");
                    return 0;
                case "start": sc.Start(); break;
                case "stop": sc.Stop(); break;
                case "query": break;
                case "failure":
                    key.SetValue("FailureActions", Actions(opts), RegistryValueKind.Binary);
                    Console.WriteLine("[SC] ChangeServiceConfig2 SUCCESS");
                    return 0;
                case "failureflag":
                    key.SetValue("FailureActionsOnNonCrashFailures", int.Parse(args[2]));
                    Console.WriteLine("[SC] ChangeServiceConfig2 SUCCESS");
                    return 0;
                case "sdset":
                    using (var sec = key.CreateSubKey("Security")) sec.SetValue("SDDL", args[2]);
                    Console.WriteLine("[SC] SetServiceObjectSecurity SUCCESS");
                    return 0;
                case "sdshow":
                    using (var sec = key.OpenSubKey("Security"))
                        Console.WriteLine("\n" + (sec?.GetValue("SDDL") as string ?? "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)") + "\n");
                    return 0;
                default: return Fail(1639, "Unknown verb " + verb);
            }
            Console.WriteLine("\nSERVICE_NAME: " + name + "\n        STATE              : " + sc.Status.ToString().ToUpperInvariant());
            return 0;
        } catch (InvalidOperationException e) {
            var code = (e.InnerException as Win32Exception)?.NativeErrorCode ?? 1;
            return Fail(code, e.Message);
        } finally { key?.Close(); }
    }

    static void Apply(RegistryKey key, Dictionary<string, string> opts) {
        string v;
        if (opts.TryGetValue("binPath", out v)) key.SetValue("ImagePath", v, RegistryValueKind.ExpandString);
        // In this stub, delayed-auto only sets Start to 2; sc.exe also marks the service for
        // delayed start.
        if (opts.TryGetValue("start", out v)) key.SetValue("Start", v == "delayed-auto" ? 2 : Array.IndexOf(StartTypes, v.ToLowerInvariant()));
        if (opts.TryGetValue("obj", out v)) key.SetValue("ObjectName", v);
        if (opts.TryGetValue("DisplayName", out v)) key.SetValue("DisplayName", v);
    }

    /// <summary>SERVICE_FAILURE_ACTIONS as the service manager stores it: reset period, then each action and delay.</summary>
    static byte[] Actions(Dictionary<string, string> opts) {
        var steps = opts.TryGetValue("actions", out var a) ? a.Split('/') : new string[0];
        var data = new List<byte>();
        data.AddRange(BitConverter.GetBytes(opts.TryGetValue("reset", out var r) ? int.Parse(r) : 0));
        data.AddRange(new byte[12]);
        data.AddRange(BitConverter.GetBytes(steps.Length / 2));
        data.AddRange(new byte[4]);
        for (int i = 0; i + 1 < steps.Length; i += 2) {
            int type = steps[i] == "restart" ? 1 : steps[i] == "reboot" ? 2 : steps[i] == "run" ? 3 : 0;
            data.AddRange(BitConverter.GetBytes(type));
            data.AddRange(BitConverter.GetBytes(int.Parse(steps[i + 1])));
        }
        return data.ToArray();
    }

    static int Fail(int code, string message) {
        Console.WriteLine("[SC] FAILED " + code + ":\n\n" + message);
        return code;
    }
}
