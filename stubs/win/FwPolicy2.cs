// Stand-in for the Windows Firewall's COM object HNetCfg.FwPolicy2, compiled only off Windows:
// Mono has no COM activation (Type.GetTypeFromProgID throws). ObviVex.Type takes the place of
// System.Type for the code in namespace ObviVex and hands out the managed policy below for that
// ProgID. The rules are the lines "<group>\t<name>" of <WINSTATE>/firewall/rules; the profile
// settings are the lines "<profile> <enabled> <outbound> <inbound>" of <WINSTATE>/firewall/profiles.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObviVex {
    static class Type {
        public static System.Type GetTypeFromProgID(string progID, bool throwOnError) =>
            progID == "HNetCfg.FwPolicy2" ? typeof(WinStand.FwPolicy2) : System.Type.GetTypeFromProgID(progID, throwOnError);
    }
}

// The same for the service's code in namespace Priredor, which also creates rules (HNetCfg.FWRule)
// and reaches the Task Scheduler (Schedule.Service, TaskScheduler.cs).
namespace Priredor {
    static class Type {
        public static System.Type GetTypeFromProgID(string progID, bool throwOnError) =>
            progID == "HNetCfg.FWRule" ? typeof(WinStand.FwRule) : progID == "Schedule.Service" ? typeof(WinStand.TaskService)
            : ObviVex.Type.GetTypeFromProgID(progID, throwOnError);
    }
}

namespace WinStand {
    public sealed class FwRule {
        public string Grouping { get; set; }
        public string Name { get; set; }
        // Kept in memory only: the rules file holds group and name.
        public string ApplicationName { get; set; }
        public int Direction { get; set; }
        public int Action { get; set; }
        public bool Enabled { get; set; }
    }

    public sealed class FwRules : IEnumerable {
        internal static string File => Path.Combine(System.ServiceProcess.ServiceController.State, "firewall", "rules");
        internal static List<FwRule> Read() => System.IO.File.Exists(File)
            ? System.IO.File.ReadAllLines(File).Where(l => l.Contains("\t"))
                .Select(l => new FwRule { Grouping = l.Split('\t')[0], Name = l.Split('\t')[1] }).ToList()
            : new List<FwRule>();
        public IEnumerator GetEnumerator() => Read().GetEnumerator();
        public int Count => Read().Count;
        public void Add(FwRule rule) {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.AppendAllText(File, rule.Grouping + "\t" + rule.Name + "\n");
        }
        public void Remove(string name) =>
            System.IO.File.WriteAllLines(File, Read().Where(r => r.Name != name).Select(r => r.Grouping + "\t" + r.Name));
    }

    /// <summary>One setting of every profile (1 domain, 2 private, 4 public), read and written by index.</summary>
    public sealed class FwProfileValue {
        readonly int column;
        internal FwProfileValue(int column) { this.column = column; }
        static string File => Path.Combine(System.ServiceProcess.ServiceController.State, "firewall", "profiles");
        static Dictionary<int, string[]> Read() {
            var rows = new Dictionary<int, string[]>();
            foreach (var p in new[] { 1, 2, 4 }) rows[p] = new[] { p.ToString(), "1", "1", "0" };
            if (System.IO.File.Exists(File))
                foreach (var line in System.IO.File.ReadAllLines(File)) {
                    var cells = line.Split(' ');
                    if (cells.Length == 4) rows[int.Parse(cells[0])] = cells;
                }
            return rows;
        }
        public object this[int profile] {
            get { var v = Read()[profile][column]; return column == 1 ? (object)(v == "1") : int.Parse(v); }
            set {
                var rows = Read();
                rows[profile][column] = value is bool b ? (b ? "1" : "0") : value.ToString();
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                System.IO.File.WriteAllLines(File, rows.Values.Select(r => string.Join(" ", r)));
            }
        }
    }

    public sealed class FwPolicy2 {
        public FwRules Rules { get; } = new FwRules();
        public FwProfileValue FirewallEnabled { get; } = new FwProfileValue(1);
        public FwProfileValue DefaultOutboundAction { get; } = new FwProfileValue(2);
        public FwProfileValue DefaultInboundAction { get; } = new FwProfileValue(3);
    }
}
