using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Priredor {
    // The apps running right now, each one to exempt by ticking it.
    public static class RunningApps {
        public sealed class App {
            public string Name;
            public string Path;   // the whole program by path, not a program NAME that anyone could rename
        }

        /// <summary>
        /// 0x1000 is the limited-information query right, which is enough to read an image path and
        /// is granted for more processes than full query access.
        /// </summary>
        const uint PROCESS_QUERY_LIMITED = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
#if MONO // Mono's Process.MainWindowHandle is always zero: the process's window on the display (stubs/native/winstub.c).
        [DllImport("libwinstub.so")] static extern IntPtr MainWindowOf(int pid);
        static IntPtr MainWindow(Process p) { return MainWindowOf(p.Id); }
#else
        static IntPtr MainWindow(Process p) { return p.MainWindowHandle; }
#endif

        // The apps with a window on this screen. Dedup is by executable PATH: the same program
        // (every Chrome window, every Office document) is one row.
        public static List<App> List() {
            // Keyed case-insensitively, since Windows paths differ only in letter case for the
            // same file.
            var found = new Dictionary<string, App>(StringComparer.OrdinalIgnoreCase);
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            int me = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses()) {
                try {
                    if (p.Id == me || MainWindow(p) == IntPtr.Zero) continue;       // no window = a service or a tray helper, not a main program of this screen
                    var path = ImagePath(p.Id);
                    if (path == null || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                    // The trailing backslash keeps a sibling folder whose name merely starts with
                    // the Windows folder name from being skipped.
                    if (path.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                    // The first process seen for a path wins; later windows of the same program
                    // add nothing.
                    if (found.ContainsKey(path) || !File.Exists(path)) continue;
                    string desc = null;
                    try { desc = FileVersionInfo.GetVersionInfo(path).FileDescription; } catch { }

                    found[path] = new App {
                        Name = string.IsNullOrWhiteSpace(desc) ? Path.GetFileNameWithoutExtension(path) : desc.Trim(),
                        Path = path
                    };
                } catch { }                                                            // a process can exit in between
                finally { p.Dispose(); }
            }
            var list = new List<App>(found.Values);
            // Sorted by display name in the user's culture, so the list reads alphabetically
            // rather than in process order.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return list;
        }

        // The whole program, by path — or null if Windows would not say (a program that this
        // ordinary process cannot open).
        static string ImagePath(int pid) {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED, false, pid);
            if (h == IntPtr.Zero) return null;
            try {
                // A path longer than 1024 characters makes the query fail and the process is left
                // out.
                var sb = new StringBuilder(1024);
                int n = sb.Capacity;
                // On success n holds the characters written, without the terminator, so ToString
                // cuts exactly the path.
                return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString(0, n) : null;
            } finally { CloseHandle(h); }
        }
    }
}
