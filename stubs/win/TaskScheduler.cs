// Stand-in for the Task Scheduler's COM object Schedule.Service, compiled only off Windows: Mono
// has no COM activation, so Priredor.Type (FwPolicy2.cs) hands out this class for that ProgID. The
// members the service's ProxyHost calls: Connect, GetFolder, GetTasks, GetTask(..).Xml, DeleteTask
// and RegisterTask. A task is its XML in <WINSTATE>/tasks/<path>.xml, where the schtasks.exe
// stand-in keeps it, so a task made either way is seen by both.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace WinStand {
    public sealed class TaskService {
        public void Connect() { }
        public TaskFolder GetFolder(string path) => new TaskFolder(path);
    }

    public sealed class TaskFolder {
        readonly string dir;
        internal TaskFolder(string path) { dir = Path.Combine(System.ServiceProcess.ServiceController.State, "tasks", path.Trim('\\').Replace('\\', '/')); }
        string File(string name) => Path.Combine(dir, name.TrimStart('\\').Replace('\\', '/') + ".xml");
        static COMException Error(string text, uint code) => new COMException(text, unchecked((int)code));

        // The folder's own tasks, not its subfolders'; the files hold no hidden mark, so the
        // flags (1: hidden ones too) change nothing.
        public List<RegisteredTask> GetTasks(int flags) => Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*.xml").Select(f => new RegisteredTask(f)).ToList() : new List<RegisteredTask>();
        public RegisteredTask GetTask(string name) => System.IO.File.Exists(File(name))
            ? new RegisteredTask(File(name)) : throw Error("The system cannot find the file specified.", 0x80070002);
        public void DeleteTask(string name, int flags) {
            if (!System.IO.File.Exists(File(name))) throw Error("The system cannot find the file specified.", 0x80070002);
            System.IO.File.Delete(File(name));
        }
        // Without TASK_UPDATE (4) in the flags an existing task is not replaced; the account and
        // logon type are not kept.
        public RegisteredTask RegisterTask(string name, string xml, int flags, object user, object password, int logonType, object sddl) {
            if (System.IO.File.Exists(File(name)) && (flags & 4) == 0) throw Error("Cannot create a file when that file already exists.", 0x800700B7);
            Directory.CreateDirectory(Path.GetDirectoryName(File(name)));
            System.IO.File.WriteAllText(File(name), xml, Encoding.Unicode);
            return new RegisteredTask(File(name));
        }
    }

    public sealed class RegisteredTask {
        readonly string file;
        internal RegisteredTask(string file) { this.file = file; }
        public string Name => Path.GetFileNameWithoutExtension(file);
        public string Xml => System.IO.File.ReadAllText(file);
    }
}
