// Stand-in for System.ServiceProcess.ServiceController (the Windows service manager), compiled
// only off Windows: Mono's own class throws NotImplementedException on Linux. A service is
// registered when HKLM\SYSTEM\CurrentControlSet\Services\<name> holds an ImagePath (Mono keeps the
// registry under MONO_REGISTRY_PATH); its state is the file <WINSTATE>/services/<name>.status.
// Starting a service whose ImagePath is a program runs it under mono-service; a service of
// Windows itself (svchost) only changes state.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace System.ServiceProcess {
    public class ServiceController : IDisposable {
        public static string State => Environment.GetEnvironmentVariable("WINSTATE") is string s && s.Length > 0
            ? s : Path.Combine(Path.GetTempPath(), "winstate");
        public string ServiceName { get; }
        public ServiceController(string name) { ServiceName = name; }
        public void Dispose() { }
        public void Close() { }
        public void Refresh() { }

        string StatusFile => Path.Combine(State, "services", ServiceName.ToLowerInvariant() + ".status");
        RegistryKey Key() => Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName);

        /// <summary>The exe of the ImagePath, or null when the service is not registered.</summary>
        string Image() {
            using (var k = Key()) {
                var path = k?.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                if (path == null) return null;
                path = Environment.ExpandEnvironmentVariables(path.Trim());
                if (path.StartsWith("\"")) return path.Substring(1, Math.Max(0, path.IndexOf('"', 1) - 1));
                int exe = path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                return exe < 0 ? path : path.Substring(0, exe + 4);
            }
        }

        public static ServiceController[] GetServices() {
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services")) {
                var list = new System.Collections.Generic.List<ServiceController>();
                foreach (var name in k?.GetSubKeyNames() ?? new string[0]) {
                    var sc = new ServiceController(name);
                    if (sc.Image() != null) list.Add(sc);
                }
                return list.ToArray();
            }
        }

        int Pid() {
            try {
                var parts = File.ReadAllText(StatusFile).Split(' ');
                return parts.Length > 1 ? int.Parse(parts[1]) : 0;
            } catch { return 0; }
        }

        public ServiceControllerStatus Status {
            get {
                if (Image() == null) throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.",
                    new Win32Exception(1060));
                if (!File.Exists(StatusFile)) return ServiceControllerStatus.Stopped;
                var text = File.ReadAllText(StatusFile).Split(' ');
                var pid = text.Length > 1 ? int.Parse(text[1]) : 0;
                // A service whose process has ended has stopped, as the manager would see it.
                if (pid > 0 && !Directory.Exists("/proc/" + pid)) return ServiceControllerStatus.Stopped;
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), text[0]);
            }
        }

        void Set(ServiceControllerStatus status, int pid) {
            Directory.CreateDirectory(Path.GetDirectoryName(StatusFile));
            File.WriteAllText(StatusFile, status + (pid > 0 ? " " + pid : ""));
        }

        public void Start() {
            var image = Image();
            if (image == null) throw new InvalidOperationException("Service " + ServiceName + " was not found.", new Win32Exception(1060));
            if (Status == ServiceControllerStatus.Running) throw new InvalidOperationException("An instance of the service is already running.", new Win32Exception(1056));
            using (var k = Key())
                if (Convert.ToInt32(k.GetValue("Start", 2)) == 4)
                    throw new InvalidOperationException("Cannot start service " + ServiceName + ".", new Win32Exception(1058));
            if (image.EndsWith("svchost.exe", StringComparison.OrdinalIgnoreCase)) { Set(ServiceControllerStatus.Running, 0); return; }
            if (!File.Exists(image)) throw new InvalidOperationException("Cannot start service " + ServiceName + ".", new Win32Exception(2));
            var dir = Path.Combine(State, "services");
            Directory.CreateDirectory(dir);
            var lockFile = Path.Combine(dir, ServiceName.ToLowerInvariant() + ".lock");
            File.Delete(lockFile);
            // mono-service.exe beside mscorlib, in the background as the mono-service script runs it
            // (the script itself splits paths with spaces, such as Program Files).
            var host = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "mono-service.exe");
            var psi = new ProcessStartInfo("sh", "-c \"exec mono \\\"$0\\\" \\\"$@\\\" </dev/null >/dev/null 2>&1 &\" \"" + host + "\" \"-l:" + lockFile + "\" \"-d:" + Path.GetDirectoryName(image) + "\" \"" + image + "\"") { UseShellExecute = false };
            using (var p = Process.Start(psi)) p.WaitForExit(10000);
            // mono-service writes the pid of the running service into its lock file.
            for (int i = 0; i < 100 && !File.Exists(lockFile); i++) Threading.Thread.Sleep(100);
            int pid;
            if (!File.Exists(lockFile) || !int.TryParse(File.ReadAllText(lockFile).Trim(), out pid))
                throw new InvalidOperationException("Cannot start service " + ServiceName + ".", new Win32Exception(1053));
            Set(ServiceControllerStatus.Running, pid);
        }

        public void Stop() {
            var status = Status;
            if (status == ServiceControllerStatus.Stopped) throw new InvalidOperationException("The service has not been started.", new Win32Exception(1062));
            int pid = Pid();
            if (pid > 0) {
                // mono-service runs OnStop on SIGTERM; the state follows the process.
                using (var kill = Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false })) kill.WaitForExit();
                Set(ServiceControllerStatus.StopPending, pid);
            } else Set(ServiceControllerStatus.Stopped, 0);
        }

        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout) {
            var end = DateTime.UtcNow + timeout;
            while (Status != desired) {
                if (DateTime.UtcNow > end) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Threading.Thread.Sleep(100);
            }
            if (desired == ServiceControllerStatus.Stopped) Set(ServiceControllerStatus.Stopped, 0);
        }
    }
}
