// Stand-in for System.Threading.Mutex and EventWaitHandle with a name, compiled only off Windows:
// Mono keeps a handle's name inside one process, so a second process neither sees the first's
// mutex nor opens its event. Here a name is a file in the temporary folder (where named pipes are
// too): a Mutex holds an exclusive flock on it, the event's owner holds one on "<file>.event" and
// watches for "<file>.set", which Set from another process writes.
using System.IO;
using System.Runtime.InteropServices;

namespace System.Threading {
    static class NamedHandle {
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern int flock(int fd, int operation);
        const int O_RDWR = 2, O_CREAT = 64, LOCK_EX = 2, LOCK_NB = 4, LOCK_UN = 8;

        public static string File(string name) {
            return Path.Combine(Path.GetTempPath(), "named-" + name.Replace('\\', '_').Replace('/', '_'));
        }
        public static int Open(string path) { return open(path, O_RDWR | O_CREAT, Convert.ToInt32("600", 8)); }
        public static bool Lock(int fd) { return flock(fd, LOCK_EX | LOCK_NB) == 0; }
        public static void Unlock(int fd) { flock(fd, LOCK_UN); }
        public static void Close(int fd) { if (fd >= 0) close(fd); }
    }

    public sealed class Mutex : IDisposable {
        readonly int fd;
        public Mutex(bool initiallyOwned, string name) {
            fd = NamedHandle.Open(NamedHandle.File(name));
            if (initiallyOwned) WaitOne(-1);
        }
        // Polls the lock until it is had or the wait is over (-1: no end).
        public bool WaitOne(int millisecondsTimeout) {
            var until = DateTime.UtcNow.AddMilliseconds(millisecondsTimeout);
            while (!NamedHandle.Lock(fd)) {
                if (millisecondsTimeout >= 0 && DateTime.UtcNow >= until) return false;
                Thread.Sleep(50);
            }
            return true;
        }
        public void ReleaseMutex() { NamedHandle.Unlock(fd); }
        public void Dispose() { NamedHandle.Close(fd); }
    }

    public class EventWaitHandle : WaitHandle {
        readonly WaitHandle local;
        readonly Func<bool> setLocal;
        readonly string path;
        readonly int fd = -1;
        readonly Timer watch;

        // The owner: a real event of this process, set when another process's Set leaves its mark.
        public EventWaitHandle(bool initialState, EventResetMode mode, string name) {
            if (mode == EventResetMode.AutoReset) { var e = new AutoResetEvent(initialState); local = e; setLocal = e.Set; }
            else { var e = new ManualResetEvent(initialState); local = e; setLocal = e.Set; }
            SafeWaitHandle = local.SafeWaitHandle;
            path = NamedHandle.File(name);
            fd = NamedHandle.Open(path + ".event");
            NamedHandle.Lock(fd);
            watch = new Timer(delegate {
                if (File.Exists(path + ".set")) { try { File.Delete(path + ".set"); } catch { } setLocal(); }
            }, null, 100, 100);
        }
        EventWaitHandle(string path) { this.path = path; }

        // Another process's event of that name, if one holds it now.
        public static EventWaitHandle OpenExisting(string name) {
            string path = NamedHandle.File(name);
            int fd = NamedHandle.Open(path + ".event");
            bool free = NamedHandle.Lock(fd);
            NamedHandle.Close(fd);
            if (free) throw new WaitHandleCannotBeOpenedException();
            return new EventWaitHandle(path);
        }

        public bool Set() {
            if (local != null) return setLocal();
            File.WriteAllText(path + ".set", "");
            return true;
        }

        protected override void Dispose(bool explicitDisposing) {
            if (watch != null) watch.Dispose();
            NamedHandle.Close(fd);
            if (local != null) local.Dispose();
            base.Dispose(explicitDisposing);
        }
    }
}
