/*
 * Starts the client. Three single-argument modes do maintenance work and return an exit code
 * without opening any window. Otherwise a per-user named mutex allows one interface per user. A
 * second launch forwards any link to LinkInbox and sets a per-user named event. The first instance
 * waits on that event on a thread-pool thread and marshals ShowFromTray onto the UI thread. Gold
 * supplies the dark card colours and the painting of rounded cards with a glow.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace Priredor {
    internal static class Program {
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);
        [STAThread]
        private static int Main(string[] args) {
            // Each mode needs exactly one argument; with extra arguments the launch falls through
            // to the normal interface path.
            if (args.Length == 1 && args[0] == "--probe") return 0;
            if (args.Length == 1 && args[0] == "--release-device") return ReleaseDevice();
            if (args.Length == 1 && args[0] == "--restart-service") return RestartService();
            // The user's SID goes into the mutex and event names, so each Windows user gets a
            // separate instance.
            string sid = WindowsIdentity.GetCurrent().User.Value;
            bool forcedLink = args.Length > 0 && args[0] == "--link";
            string pendingLink = WebLink.FromArgs(args);
            // A forced link launch never counts as autostarted, even when --autostart is also
            // present.
            bool autoStarted = !forcedLink && Array.IndexOf(args, "--autostart") >= 0;
            using (Mutex mutex = new Mutex(false, "Local\\Priredor.Client." + sid)) {
            bool owned = false;
            // An abandoned mutex still passes ownership to this wait, so a crashed earlier
            // instance does not block later launches.
            try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
            if (!owned) {
                if (pendingLink != null) {
                    // Writes the second argument to LinkInbox; any failure is ignored and this
                    // instance still exits with 0.
                    try { LinkInbox.Write(args[1], null); } catch { }
                }
                // An autostarted duplicate exits quietly instead of bringing the running window
                // forward; the attempt to signal is also allowed to fail silently.
                if (!autoStarted) {
                    try {
                        AllowSetForegroundWindow(-1);
                        using (EventWaitHandle show = EventWaitHandle.OpenExisting(ShowEvent(sid)))
                            show.Set();
                    } catch { }
                }
                return 0;
            }
            try {
            // AutoReset means each Set wakes the wait once and the event then resets, so each
            // duplicate launch produces one show request.
            using (EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEvent(sid)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                MainWindow window = new MainWindow { AutoStarted = autoStarted, PendingLink = pendingLink };
                // 隐藏启动：先以最小化显示，显示后再藏起并提示已在后台运行
                if (window.StartHidden) {
                    window.WindowState = FormWindowState.Minimized;
                    window.Shown += delegate {
                        // Hiding is posted with BeginInvoke so that it runs after Show has
                        // finished, instead of inside the Shown event.
                        window.BeginInvoke(new Action(delegate { window.Hide(); window.HiddenStartNotice(); }));
                    };
                }
                // With timeout -1 and executeOnlyOnce false, the callback fires on every signal
                // for the life of the window. It runs on the thread pool, so it only posts
                // ShowFromTray to the UI thread once the handle exists.
                RegisteredWaitHandle waiter = ThreadPool.RegisterWaitForSingleObject(show, delegate(object o, bool timedOut) {
                    try { if (window.IsHandleCreated && !window.IsDisposed) window.BeginInvoke(new Action(window.ShowFromTray)); } catch { }
                }, null, -1, false);
                // The wait is unregistered after the message loop ends, so no callback posts to a
                // window that is gone.
                try { Application.Run(window); }
                finally { waiter.Unregister(null); }
            }
            } finally { mutex.ReleaseMutex(); }
            }
            return 0;
        }
        private static string ShowEvent(string sid) { return "Local\\Priredor.Client.Show." + sid; }
        /// <summary>
        /// Returns 5 without administrator rights, 0 once the service is running again, and 1 on
        /// any failure.
        /// </summary>
        private static int RestartService() {
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return 5;
            try {
                using (ServiceController svc = new ServiceController("BrinoTra")) {
                    svc.Refresh();
                    if (svc.Status != ServiceControllerStatus.Stopped) {
                        // Stop is skipped when the service is already stopping, and an
                        // InvalidOperationException from Stop is ignored, so the wait below still
                        // decides the outcome.
                        try { if (svc.Status != ServiceControllerStatus.StopPending) svc.Stop(); } catch (InvalidOperationException) { }
                        try { svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)); }
                        catch (System.ServiceProcess.TimeoutException) {
                            // 服务停不下来时，只终止该服务自身的进程
                            int serviceProcessId = 0;
                            try {
                                // The process ID comes from WMI; if the lookup fails it stays 0
                                // and nothing is killed.
                                using (ManagementObject service = new ManagementObject("Win32_Service.Name='BrinoTra'"))
                                    serviceProcessId = Convert.ToInt32(service["ProcessId"]);
                            } catch { }
                            if (serviceProcessId > 0) {
                                try {
                                    using (Process stale = Process.GetProcessById(serviceProcessId)) {
                                        stale.Kill();
                                        stale.WaitForExit(10000);
                                    }
                                } catch { }
                            }
                            // This second wait throws if the service is still not stopped, which
                            // lands in the outer catch.
                            svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        }
                    }
                    // LiftProtection runs before Start on the success path; the failure path also
                    // attempts it, and ignores any error there.
                    LiftProtection();
                    svc.Start();
                    svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
                return 0;
            } catch {
                try { LiftProtection(); } catch { }
                return 1;
            }
        }
        // 调用服务程序解除保护，并删除运行时残留的缓存文件
        private static void LiftProtection() {
            // Runs the service executable from the application folder with --remove-protection,
            // then deletes two runtime files. A failure to start the process propagates to the
            // caller.
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            using (Process process = Process.Start(new ProcessStartInfo(
                Path.Combine(directory, "BrinoTra.exe"), "--remove-protection") { UseShellExecute = false, CreateNoWindow = true })) {
                // The helper gets up to 60000 ms; if it is still running it is killed, and a
                // failed kill is ignored.
                if (!process.WaitForExit(60000)) { try { process.Kill(); } catch { } }
            }
            string[] stale = { "owner.json", "update.json" };
            // Each file is deleted separately, so a failure on one does not stop the other.
            foreach (string name in stale) {
                try {
                    string path = Path.Combine(directory, "Runtime", name);
                    if (File.Exists(path)) File.Delete(path);
                } catch { }
            }
        }
        /// <summary>
        /// Returns 0 when there is nothing to release: no state file, no loaded state, or an empty
        /// token.
        /// </summary>
        private static int ReleaseDevice() {
            try {
                SecureState store = new SecureState(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "state.dpapi"), false);
                if (!File.Exists(store.Path)) return 0;
                DeviceState state = store.Load();
                if (state == null || String.IsNullOrEmpty(state.Token)) return 0;
                GoBridge bridge = new GoBridge(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "priredor-client.exe"));
                HelperResult result = bridge.Call(new { action = "remove_device", token = state.Token, device_id = state.DeviceID });
                // A helper error of unauthorized is treated the same as success; any other error,
                // or any exception, returns 1.
                return result.OK || result.Error == "unauthorized" ? 0 : 1;
            } catch { return 1; }
        }
    }

    internal static class Gold {
        public static readonly Color Top = Palette.C(0x1d1f24);
        public static readonly Color Edge = Palette.C(0x2a2c31);
        public static readonly Color Text = Palette.C(0xf3f1ea);
        public static readonly Color Muted = Palette.C(0xb9b4a6);
        public static readonly Color Soft = Palette.C(0xc9c5b8);

        // 圆角卡片：渐变 + 右上角一点蜂蜜色内光 + 极淡描边
        public static void Card(Graphics g, RectangleF r, float radius) {
            using (var path = Palette.Round(r, radius)) {
                using (var lg = new System.Drawing.Drawing2D.LinearGradientBrush(r, Top, Palette.C(0x121316), 60f))
                    g.FillPath(lg, path);
                // The glow ellipse is centred near the top-right corner. For a 100 by 50 card at
                // the origin it spans x 10 to 140 and y -30 to 25, with its centre at (75, -2.5).
                var sheen = new RectangleF(r.Right - r.Width * 0.9f, r.Top - r.Height * 0.6f, r.Width * 1.3f, r.Height * 1.1f);
                using (var ellipse = new System.Drawing.Drawing2D.GraphicsPath()) {
                    ellipse.AddEllipse(sheen);
                    using (var gb = new System.Drawing.Drawing2D.PathGradientBrush(ellipse) { CenterColor = Color.FromArgb(44, Palette.Bee), SurroundColors = new[] { Color.FromArgb(0, Palette.Bee) } }) {
                        // Clipping to the card path keeps the glow inside the rounded shape; the
                        // previous clip is restored afterwards so later drawing is not limited.
                        var clip = g.Clip; g.SetClip(path, System.Drawing.Drawing2D.CombineMode.Intersect);
                        g.FillPath(gb, ellipse); g.Clip = clip;
                    }
                }
                using (var pen = new Pen(Edge, 1f)) g.DrawPath(pen, path);
            }
        }
    }

}
