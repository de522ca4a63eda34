using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Priredor {
  // Claude Desktop as a program: whether it is installed and running, quitting and starting it.
  public sealed class ClaudeDesktopApp : IClaudeDesktop {
    // Set while Priredor holds the app closed for a profile move, so nothing starts it meanwhile.
    public static bool HasLocked;

    readonly ClaudeInstall install;
    public Func<string, List<int>> RunningInside = ClaudeProfiles.ProcessesInside;
    public string LastFailure;

    public ClaudeDesktopApp() : this(ClaudeInstall.Standard()) { }
    public ClaudeDesktopApp(ClaudeInstall install) { this.install = install; }

    public bool Installed { get { return install.Exe != null && File.Exists(install.Exe); } }
    public bool Running { get { return Processes().Count > 0; } }
    public bool IsRunning() { return Running; }

    List<int> Processes() {
      var pids = new List<int>();
      foreach (var folder in install.Inside)
        try { pids.AddRange(RunningInside(folder)); } catch { }
      return pids.Distinct().ToList();
    }

    // Asks every window to close; a copy with none (in the tray) is ended.
    public bool Quit(TimeSpan timeout) { return End(Processes, timeout); }

    // Asks each process's window to close, ends one without a window, and waits until none is left.
    internal static bool End(Func<List<int>> processes, TimeSpan timeout) {
      foreach (int pid in processes())
        try { using (var p = Process.GetProcessById(pid)) if (!p.CloseMainWindow()) p.Kill(); } catch { }
      var until = DateTime.UtcNow + timeout;
      while (processes().Count > 0) {
        if (DateTime.UtcNow >= until) return false;
        Thread.Sleep(200);
      }
      return true;
    }

    public void Open() { Exception e; Start(out e); }
    public void Start() { Exception e; if (!Start(out e)) throw e; }
    public bool Start(out Exception error) {
      error = null;
      try {
        if (!Installed) throw new ClaudeProfileException("not_installed");
        using (Process.Start(new ProcessStartInfo(install.Exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(install.Exe) })) { }
        LastFailure = null;
        return true;
      } catch (Exception e) {
        error = e; LastFailure = "start: " + e.Message;
        return false;
      }
    }
    public void Stop() { if (!Quit(TimeSpan.FromSeconds(10))) throw new ClaudeProfileException("running"); }
    public void Restart() { Stop(); Start(); }

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
    public void BringForward() {
      foreach (int pid in Processes())
        try { using (var p = Process.GetProcessById(pid)) if (p.MainWindowHandle != IntPtr.Zero) SetForegroundWindow(p.MainWindowHandle); } catch { }
    }
  }
}
