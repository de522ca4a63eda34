// Stand-in for WMI's process list (System.Management: ManagementObjectSearcher over
// Win32_Process), compiled only off Windows: Mono's own class throws NotImplementedException on
// Linux. The processes are read from /proc: ProcessId, ParentProcessId, ExecutablePath (for a
// program Mono runs, the .exe it runs, as Windows would show it) and CommandLine. Other WMI
// classes stay unimplemented, as on Mono.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Management {
    public class ManagementObjectSearcher : IDisposable {
        readonly string query;
        public ManagementObjectSearcher(string query) { this.query = query; }
        public void Dispose() { }

        public ManagementObjectCollection Get() {
            if (query.IndexOf("from win32_process", StringComparison.OrdinalIgnoreCase) < 0) throw new NotImplementedException(query);
            var all = new List<ManagementObject>();
            foreach (var dir in Directory.GetDirectories("/proc")) {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                try { all.Add(Read(pid)); } catch { } // gone meanwhile, or not ours to read
            }
            return new ManagementObjectCollection(all);
        }

        [DllImport("libc", SetLastError = true)] static extern long readlink(string path, byte[] buf, long size);
        static string Link(string path) {
            var buf = new byte[4096];
            long n = readlink(path, buf, buf.Length);
            return n <= 0 ? null : Encoding.UTF8.GetString(buf, 0, (int)n);
        }

        static ManagementObject Read(int pid) {
            var args = File.ReadAllText("/proc/" + pid + "/cmdline").Split('\0').Where(a => a.Length > 0).ToArray();
            var stat = File.ReadAllText("/proc/" + pid + "/stat");
            int parent = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            string exe = Link("/proc/" + pid + "/exe");
            if (exe != null && Path.GetFileName(exe).StartsWith("mono", StringComparison.Ordinal)) {
                var program = args.Skip(1).FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal));
                if (program != null) exe = Path.Combine(Link("/proc/" + pid + "/cwd") ?? "/", program);
            }
            var o = new ManagementObject();
            o.Values["ProcessId"] = (uint)pid;
            o.Values["ParentProcessId"] = (uint)parent;
            o.Values["ExecutablePath"] = exe;
            o.Values["CommandLine"] = string.Join(" ", args.Select(a => a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a));
            return o;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public object this[string name] { get { object v; return Values.TryGetValue(name, out v) ? v : null; } }
        public void Dispose() { }
    }
}
