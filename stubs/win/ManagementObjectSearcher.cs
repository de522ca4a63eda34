// Stand-in for WMI (System.Management), compiled only off Windows: Mono's own classes throw
// NotImplementedException on Linux. Two classes answer, from the stand-in Windows' state:
// Win32_Process, read from /proc (ProcessId, ParentProcessId, ExecutablePath - for a program Mono
// runs, the .exe it runs, as Windows would show it - and CommandLine), and one Win32_Service by
// its path (ProcessId, from the service manager stand-in's $WINSTATE/services/<name>.status).
// Other classes and namespaces stay unimplemented, as on Mono.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management {
    public class ManagementScope { public readonly string Path; public ManagementScope(string path) { Path = path; } }
    public class ObjectQuery { public readonly string QueryString; public ObjectQuery(string query) { QueryString = query; } }

    public class ManagementObjectSearcher : IDisposable {
        readonly string scope, query;
        public ManagementObjectSearcher(string query) { this.query = query; }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.scope = scope.Path; this.query = query.QueryString; }
        public void Dispose() { }

        public ManagementObjectCollection Get() {
            bool cimv2 = scope == null || scope.TrimStart('\\', '.').Equals(@"root\cimv2", StringComparison.OrdinalIgnoreCase);
            // Any WHERE clause is ignored here and every readable process comes back, where WMI
            // returns only the matching ones.
            if (!cimv2 || query.IndexOf("from win32_process", StringComparison.OrdinalIgnoreCase) < 0) throw new NotImplementedException(query);
            var all = new List<ManagementBaseObject>();
            foreach (var dir in Directory.GetDirectories("/proc")) {
                int pid;
                if (!int.TryParse(System.IO.Path.GetFileName(dir), out pid)) continue;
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
            if (exe != null && System.IO.Path.GetFileName(exe).StartsWith("mono", StringComparison.Ordinal)) {
                var program = args.Skip(1).FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal));
                if (program != null) exe = System.IO.Path.Combine(Link("/proc/" + pid + "/cwd") ?? "/", program);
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
        readonly List<ManagementBaseObject> items;
        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementBaseObject : IDisposable {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A property that is not set gives null in this stub, unlike WMI, which throws
        /// ManagementException for a name the class does not have.
        /// </summary>
        public virtual object this[string name] { get { object v; return Values.TryGetValue(name, out v) ? v : null; } }
        public IEnumerable<PropertyData> Properties { get { return Values.Select(v => new PropertyData { Name = v.Key, Value = v.Value }); } }
        public void Dispose() { }
    }

    public class PropertyData { public string Name { get; internal set; } public object Value { get; internal set; } }

    public class ManagementObject : ManagementBaseObject {
        internal ManagementObject() { }

        // Win32_Service.Name='<name>': its ProcessId, 0 while it is not running.
        public ManagementObject(string path) {
            var m = Regex.Match(path, @"^Win32_Service\.Name='([^']+)'$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new NotImplementedException(path);
            var state = Environment.GetEnvironmentVariable("WINSTATE");
            if (string.IsNullOrEmpty(state)) state = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "winstate");
            var file = System.IO.Path.Combine(state, "services", m.Groups[1].Value.ToLowerInvariant() + ".status");
            var text = File.Exists(file) ? File.ReadAllText(file).Split(' ') : new string[0];
            uint pid;
            Values["Name"] = m.Groups[1].Value;
            Values["ProcessId"] = text.Length > 1 && uint.TryParse(text[1].Trim(), out pid) && Directory.Exists("/proc/" + pid) ? pid : 0u;
        }
    }
}
