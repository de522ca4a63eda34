// Stand-in for the part of System.Diagnostics.Process that NetFix asks of it, compiled only off
// Windows. Mono names a process, and its main module, after its executable, which for a program
// Mono runs (the engine and carrier stand-ins, sing-box.exe and wstunnel.exe) is Mono itself: such a
// program is never found by the name and path Windows gives it. ObviVex.Process takes the place of
// System.Diagnostics.Process for the code in namespace ObviVex (as ObviVex.Type does for System.Type):
// a process is named after its Win32_Process ExecutablePath from the WMI stand-in (for a program
// Mono runs, the .exe it runs); starting, killing and waiting are Mono's.
using System;
using System.Collections.Generic;
using System.Management;

namespace ObviVex {
    sealed class Process : IDisposable {
        public sealed class Module { public string FileName; }

        readonly System.Diagnostics.Process real;
        public readonly Module MainModule;
        Process(System.Diagnostics.Process real, string image) { this.real = real; MainModule = new Module { FileName = image }; }

        public static System.Diagnostics.Process Start(System.Diagnostics.ProcessStartInfo info) => System.Diagnostics.Process.Start(info);

        public static Process[] GetProcessesByName(string name) {
            var found = new List<Process>();
            using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath FROM Win32_Process"))
                foreach (ManagementBaseObject o in searcher.Get()) {
                    var image = o["ExecutablePath"] as string;
                    if (image == null || !string.Equals(System.IO.Path.GetFileNameWithoutExtension(image), name, StringComparison.OrdinalIgnoreCase)) continue;
                    try { found.Add(new Process(System.Diagnostics.Process.GetProcessById((int)(uint)o["ProcessId"]), image)); }
                    catch (ArgumentException) { } // gone meanwhile
                }
            return found.ToArray();
        }

        public void Kill() => real.Kill();
        public bool WaitForExit(int milliseconds) => real.WaitForExit(milliseconds);
        public void Dispose() => real.Dispose();
    }
}
