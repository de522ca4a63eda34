using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

// The tests share machine-wide things: the service's fixed local ports, the process-wide
// PRIREDOR_API_BASE and the client's pipe link in the temporary folder; they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Priredor.Tests {
    /// <summary>A program's own members by name, as its handlers reach them (the window's fields,
    /// handlers and hooks).</summary>
    static class Members {
        public const BindingFlags Own = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        public static object Get(object o, string field) => o.GetType().GetField(field, Own).GetValue(o);
        public static void Set(object o, string field, object value) => o.GetType().GetField(field, Own).SetValue(o, value);
        public static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Own).Invoke(o, args);
    }

    /// <summary>A fresh stand-in Windows (stubs/winstate.sh) in a folder of its own, and the
    /// programs run in it as their users run them.</summary>
    sealed class WinRun : IDisposable {
        public static readonly string Repo = FindRepo();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "winrun-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        public WinRun() {
            var env = Shell(". \"" + Repo + "/stubs/winstate.sh\" \"" + Dir + "\" && env -0", null).Output;
            foreach (var line in env.Split('\0').Where(l => l.Contains("="))) Env[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
        }
        public string this[string name] => Env[name];
        public string State(string file) => Path.Combine(Env["WINSTATE"], file);

        static string FindRepo() {
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public (int Code, string Output) Mono(string exe, string args) =>
            Run("mono", "\"" + Path.Combine(AppContext.BaseDirectory, exe) + "\" " + args);
        public (int Code, string Output) Sc(string args) => Run(Path.Combine(Repo, "stubs", "bin", "sc.exe"), args);
        public (int Code, string Output) Run(string file, string args) => Shell(null, Env, file, args);

        static (int Code, string Output) Shell(string script, Dictionary<string, string> env, string file = "bash", string args = null) {
            var psi = new ProcessStartInfo(file, args ?? "-c '" + script.Replace("'", "'\\''") + "'") {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (env != null) { psi.EnvironmentVariables.Clear(); foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value; }
            using (var p = Process.Start(psi)) {
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEndAsync();
                p.WaitForExit();
                // A program it started (the installer opens the client) may hold the output open.
                System.Threading.Tasks.Task.WaitAll(new[] { output, err }, 5000);
                return (p.ExitCode, (output.IsCompleted ? output.Result : "") + (err.IsCompleted ? err.Result : ""));
            }
        }

        public void Dispose() {
            // Services a test started (their pid is in the state file) end with the run.
            foreach (var status in Directory.Exists(State("services")) ? Directory.GetFiles(State("services"), "*.status") : new string[0]) {
                var parts = File.ReadAllText(status).Split(' ');
                if (parts.Length > 1) Run("kill", parts[1]);
            }
            // So do programs started from the run's folder (the client the installer opened).
            foreach (var pid in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit))) {
                try { if (File.ReadAllText("/proc/" + pid + "/cmdline").Contains(Dir + "/")) Run("kill", pid); } catch { }
            }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
