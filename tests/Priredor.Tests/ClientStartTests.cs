using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Priredor.Tests {
    /// <summary>The client (003) started as its users start it: Priredor.exe with the core program
    /// beside it, in a stand-in Windows, its window on the test's X display.</summary>
    [Collection("API server stand-in")]
    public class ClientStartTests : IClassFixture<ApiStandIn> {
        readonly ApiStandIn api;
        public ClientStartTests(ApiStandIn api) { this.api = api; }
        /// <summary>
        /// The build configuration these tests run under, so the client is taken from the same one.
        /// A base directory of ".../bin/Release/net48/" loses its trailing slash, its parent is
        /// ".../bin/Release", and the name kept is "Release".
        /// </summary>
        static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
        const string WebSignIn = "网页一键登录";   // the sign-in page's web sign-in button
        const string Title = "蜂速";

        /// <summary>
        /// Lays out an install as users have it, with the client's build output and the core
        /// program copied into one app folder. The core program's folder is copied second, so a
        /// file named alike in both ends up as its copy.
        /// </summary>
        static string Install(WinRun run) {
            string app = Path.Combine(run.Dir, "app");
            Directory.CreateDirectory(app);
            foreach (var dir in new[] { Path.Combine(WinRun.Repo, "003_Priredor", "bin", Configuration, "net48"), Path.Combine(WinRun.Repo, "stubs", "core", "bin") })
                foreach (var file in Directory.GetFiles(dir)) File.Copy(file, Path.Combine(app, Path.GetFileName(file)), true);
            return Path.Combine(app, "Priredor.exe");
        }

        static Process Start(WinRun run, string exe, string args = "") => Begin(run, "mono", "\"" + exe + "\" " + args);

        static Process Begin(WinRun run, string program, string args) {
            var psi = new ProcessStartInfo(program, args) { UseShellExecute = false };
            // Cleared first, so the child sees only run.Env and none of the test host's own
            // variables.
            psi.EnvironmentVariables.Clear();
            foreach (var kv in run.Env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        /// <summary>
        /// Polls every 250 ms until done holds or the time runs out, then asks once more, so a
        /// condition met during the last sleep still counts.
        /// </summary>
        static bool Until(Func<bool> done, int seconds = 60) {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(250)) if (done()) return true;
            return done();
        }

        [Fact]
        public void The_client_starts_on_the_sign_in_page_and_keeps_running() {
            using (var run = new WinRun()) {
                var client = Start(run, Install(run));
                try {
                    Assert.True(Until(() => X11.Shown().Contains(WebSignIn)), "no sign-in page");
                    // A wait after the page appears, so a client that shows its page and then
                    // falls over fails here.
                    Thread.Sleep(2000);
                    Assert.False(client.HasExited);
                } finally { if (!client.HasExited) client.Kill(); }
            }
        }

        [Fact]
        public void A_second_start_with_a_link_hands_it_to_the_running_client_and_exits() {
            using (var run = new WinRun()) {
                string exe = Install(run);
                var client = Start(run, exe);
                try {
                    Assert.True(Until(() => X11.Shown().Contains(WebSignIn)), "no sign-in page");
                    // A well-formed sign-in link whose token is 43 characters long.
                    string link = "priredor://login?v=1&t=" + new string('A', 43);
                    // The second copy runs under timeout, so one that hangs on the handover ends
                    // with a nonzero code instead of holding the test.
                    var second = run.Run("timeout", "60 mono \"" + exe + "\" --link \"" + link + "\"");
                    Assert.Equal(0, second.Code);
                    string log = Path.Combine(run["HOME"], ".local", "share", "Priredor", "client.log");
                    Assert.True(Until(() => File.Exists(log) && File.ReadAllText(log).Contains("[link] handed over by another copy")), "the running client took no link");
                    // The link reached the running client directly and was not left in the inbox
                    // file.
                    Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(log), "link-inbox.json")));
                    Assert.False(client.HasExited);
                } finally { if (!client.HasExited) client.Kill(); }
            }
        }

        [Fact]
        public void Closing_hides_the_window_to_the_tray_and_the_tray_menu_quits() {
            using (var run = new WinRun()) {
                // trayer (Debian's package) is the tray host: Mono's NotifyIcon docks into its panel.
                var tray = Begin(run, "trayer", "--edge bottom --align right --widthtype request --heighttype pixel --height 24");
                // The tray host is started before the client, so its icon has a panel to dock
                // into.
                var client = Start(run, Install(run));
                try {
                    Assert.True(Until(() => X11.Shown().Contains(WebSignIn)), "no sign-in page");
                    X11.Window icon = null;
                    // Kept for the right click below: a viewable window three levels under the
                    // root, beneath the window named "panel".
                    Assert.True(Until(() => (icon = X11.All().FirstOrDefault(w => w.Under == "panel" && w.Depth == 3 && w.Viewable)) != null), "no tray icon");
                    // The shown one: windows that other tests made in this process bear the same name.
                    X11.Close(X11.All().First(w => w.Name == Title && w.Viewable).Id);
                    Assert.True(Until(() => !X11.Shown().Contains(WebSignIn), 20), "the window stayed");
                    Thread.Sleep(1000);
                    Assert.False(client.HasExited);
                    // The icon's menu (a new window on screen): its last item is 退出.
                    var before = X11.All().Where(w => w.Viewable).Select(w => w.Id).ToList();
                    // Button 3, a right click, in the middle of the icon.
                    X11.Click(icon.Id, icon.Width / 2, icon.Height / 2, 3);
                    X11.Window menu = null;
                    // A new viewable window two levels down and taller than 60 pixels is taken as
                    // the menu.
                    Assert.True(Until(() => (menu = X11.All().FirstOrDefault(w => w.Viewable && w.Depth == 2 && w.Height > 60 && !before.Contains(w.Id))) != null, 20), "no tray menu");
                    // 13 pixels above the menu's bottom edge lands on its last item.
                    X11.Click(menu.Id, menu.Width / 2, menu.Height - 13, 1);
                    Assert.True(client.WaitForExit(30000), "Quit left the client running");
                } finally {
                    if (!client.HasExited) client.Kill();
                    // The tray host started for this test is killed whatever the outcome.
                    tray.Kill();
                }
            }
        }

        [Fact]
        public async Task Signed_in_autostart_starts_hidden_and_a_second_start_brings_the_window_forward() {
            using (var run = new WinRun()) {
                // Signed in as the MainWindow constructor keeps it, sealed for this user (HOME holds the key).
                run.Env["XDG_DATA_HOME"] = Path.Combine(run.Dir, "data");
                // The real HOME, so the state sealed below can be opened by the client started
                // afterwards.
                run.Env["HOME"] = Environment.GetEnvironmentVariable("HOME");
                var link = new Connection(new SecureState(Path.Combine(run.Dir, "data", "Priredor", "state.dpapi"), false),
                    new GoBridge(Path.Combine(WinRun.Repo, "stubs", "core", "bin", "priredor-client.exe")), new ServiceBridge(), RoutingPrefs.Load());
                // A fresh address on each run, so registering never meets an account left by an
                // earlier run.
                Assert.True(await link.Authenticate("register", "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com", "correct horse", null), link.Detail);
                string exe = Install(run);
                var client = Start(run, exe, "--autostart");
                try {
                    // The window exists and bears its name even while hidden.
                    Assert.True(Until(() => X11.All().Any(w => w.Name == Title)), "no window");
                    // Time for a window that would show late to show.
                    Thread.Sleep(5000);
                    // Named but not viewable: the client started hidden.
                    Assert.DoesNotContain(Title, X11.Shown());
                    // A plain second start exits 0, and the running client's window comes forward.
                    Assert.Equal(0, run.Run("timeout", "60 mono \"" + exe + "\"").Code);
                    Assert.True(Until(() => X11.Shown().Contains(Title), 20), "the window stayed hidden");
                } finally { if (!client.HasExited) client.Kill(); }
            }
        }

        [Fact]
        public void Probe_exits_at_once_and_restart_service_restarts_BrinoTra_clearing_its_leftovers() {
            using (var service = new Service()) {
                // The client is copied from this test's own output folder into the service's
                // folder.
                foreach (var f in new[] { "Priredor.exe", "Priredor.exe.config" })
                    File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(service.Dir, f));
                string exe = "\"" + Path.Combine(service.Dir, "Priredor.exe") + "\"", owner = Path.Combine(service.Dir, "Runtime", "owner.json");
                // --probe must exit 0 within the 60 s timeout.
                Assert.Equal(0, service.Run.Run("timeout", "60 mono " + exe + " --probe").Code);
                // A leftover owner file that the restart is expected to clear.
                File.WriteAllText(owner, "{}");
                // The lock holds the service's process id; a different one afterwards shows it
                // really restarted.
                string pid = File.ReadAllText(service.Run.State("services/brinotra.lock"));
                Assert.Equal(0, service.Run.Run("mono", exe + " --restart-service").Code);
                Assert.False(File.Exists(owner));
                Assert.NotEqual(pid, File.ReadAllText(service.Run.State("services/brinotra.lock")));
                // After the restart the service is back up.
                Assert.Contains("RUNNING", service.Run.Sc("query BrinoTra").Output);
            }
        }

        /// <summary>The windows on the test's X display, and the events a user's clicks and the
        /// window manager's close button send to them.</summary>
        static class X11 {
            const string Lib = "libX11.so.6";
            [DllImport(Lib)] static extern IntPtr XOpenDisplay(string name);
            [DllImport(Lib)] static extern int XCloseDisplay(IntPtr display);
            [DllImport(Lib)] static extern IntPtr XDefaultRootWindow(IntPtr display);
            [DllImport(Lib)] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
            [DllImport(Lib)] static extern int XQueryTree(IntPtr display, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
            [DllImport(Lib)] static extern int XGetWindowAttributes(IntPtr display, IntPtr w, byte[] attributes);
            [DllImport(Lib)] static extern int XGetWindowProperty(IntPtr display, IntPtr w, IntPtr property, IntPtr offset, IntPtr length, bool delete, IntPtr type,
                out IntPtr actualType, out int format, out IntPtr items, out IntPtr after, out IntPtr data);
            [DllImport(Lib)] static extern int XSendEvent(IntPtr display, IntPtr w, bool propagate, IntPtr mask, byte[] xevent);
            [DllImport(Lib)] static extern int XFlush(IntPtr display);
            [DllImport(Lib)] static extern int XFree(IntPtr data);
            // A window that closes while it is read is an X error, which by default ends the process.
            delegate int ErrorHandler(IntPtr display, IntPtr error);
            [DllImport(Lib)] static extern IntPtr XSetErrorHandler(ErrorHandler handler);
            /// <summary>
            /// Ignore returns 0 for every error, so a window that vanishes mid-walk fails only the
            /// one call.
            /// </summary>
            static readonly ErrorHandler Ignore = (display, error) => 0;
            /// <summary>
            /// Offsets into Xlib's XWindowAttributes as laid out on 64-bit: map_state sits at 92,
            /// and 2 is its value for a window shown on screen.
            /// </summary>
            const int MapStateOffset = 92, IsViewable = 2;

            /// <summary>A window: its name, whether it is on screen, its size, its depth below the
            /// root and the name of the nearest named window above it.</summary>
            public sealed class Window { public IntPtr Id; public string Name, Under; public bool Viewable; public int Width, Height, Depth; }

            /// <summary>
            /// Opens a display connection for one use and always closes it. The error handler is
            /// set before opening, so it covers this use. With no display, nothing runs and default
            /// is returned: All then yields an empty list and Send does nothing.
            /// </summary>
            static T With<T>(Func<IntPtr, T> use) {
                XSetErrorHandler(Ignore);
                IntPtr display = XOpenDisplay(null);
                if (display == IntPtr.Zero) return default(T);
                try { return use(display); } finally { XCloseDisplay(display); }
            }

            /// <summary>
            /// Every window on the display, root first, each window listed before its children.
            /// </summary>
            public static List<Window> All() => With(display => {
                var all = new List<Window>();
                Walk(display, XDefaultRootWindow(display), XInternAtom(display, "_NET_WM_NAME", false), 0, null, all);
                return all;
            }) ?? new List<Window>();

            /// <summary>The names (_NET_WM_NAME) of the viewable windows on the display.</summary>
            public static List<string> Shown() => All().Where(w => w.Viewable && w.Name != null).Select(w => w.Name).ToList();

            /// <summary>
            /// Adds w, then its subtree depth first. A window whose attributes cannot be read,
            /// because it is gone by now, is left out with all its children.
            /// </summary>
            static void Walk(IntPtr display, IntPtr w, IntPtr netName, int depth, string under, List<Window> all) {
                // 256 bytes hold the whole XWindowAttributes struct with room to spare.
                var attributes = new byte[256];
                var window = new Window { Id = w, Under = under, Depth = depth };
                if (XGetWindowAttributes(display, w, attributes) == 0) return;
                window.Viewable = BitConverter.ToInt32(attributes, MapStateOffset) == IsViewable;
                // Width sits at offset 8 and height at 12, after x and y.
                window.Width = BitConverter.ToInt32(attributes, 8); window.Height = BitConverter.ToInt32(attributes, 12);
                // Type 0 (AnyPropertyType) accepts the name whatever its type. The length of 1024
                // counts 32-bit units, so names up to 4096 bytes come back whole. For a UTF-8
                // name, items counts bytes.
                if (XGetWindowProperty(display, w, netName, IntPtr.Zero, (IntPtr)1024, false, IntPtr.Zero, out _, out _, out IntPtr items, out _, out IntPtr data) == 0
                    && data != IntPtr.Zero) {
                    var bytes = new byte[(int)items];
                    Marshal.Copy(data, bytes, 0, bytes.Length);
                    window.Name = Encoding.UTF8.GetString(bytes);
                    XFree(data);
                }
                all.Add(window);
                if (XQueryTree(display, w, out _, out _, out IntPtr children, out uint count) == 0) return;
                // A child's Under is the nearest named ancestor: this window's name if it has one,
                // else the one passed down.
                for (int i = 0; i < count; i++) Walk(display, Marshal.ReadIntPtr(children, i * IntPtr.Size), netName, depth + 1, window.Name ?? under, all);
                if (children != IntPtr.Zero) XFree(children);
            }

            /// <summary>What a window manager sends when the user closes a window (WM_DELETE_WINDOW).</summary>
            public static void Close(IntPtr w) => Send(w, 33, 0, e => {
                // A ClientMessage (type 33) with message_type WM_PROTOCOLS at 40, format 32 at 48,
                // and WM_DELETE_WINDOW in the first data long at 56. Display is the connection
                // Send opened.
                Write(e, 40, XInternAtom(Display, "WM_PROTOCOLS", false)); BitConverter.GetBytes(32).CopyTo(e, 48);
                Write(e, 56, XInternAtom(Display, "WM_DELETE_WINDOW", false));
            });

            /// <summary>The pointer moved onto (x, y) of a window, then a click of a button there.</summary>
            public static void Click(IntPtr w, int x, int y, int button) {
                // Three events in order, MotionNotify (6), ButtonPress (4) and ButtonRelease (5),
                // each sent with the event mask a client selects for it.
                foreach (var (type, mask) in new[] { (6, 1 << 6), (4, 1 << 2), (5, 1 << 3) }) {
                    Send(w, type, mask, e => {
                        // XButtonEvent offsets on 64-bit: x at 64, y at 68, state at 80, button at
                        // 84, same_screen at 88.
                        BitConverter.GetBytes(x).CopyTo(e, 64); BitConverter.GetBytes(y).CopyTo(e, 68);
                        // A motion event has no button; its byte at 84 is is_hint.
                        if (type != 6) BitConverter.GetBytes(button).CopyTo(e, 84);
                        // A release carries the button as still held in its state: button 1 gives
                        // 1 << 8 (256), button 3 gives 1 << 10 (1024).
                        if (type == 5) BitConverter.GetBytes(1 << (7 + button)).CopyTo(e, 80);
                        BitConverter.GetBytes(1).CopyTo(e, 88);
                    });
                    // A pause between events, so the client handles each before the next arrives.
                    Thread.Sleep(200);
                }
            }

            /// <summary>
            /// Set by Send for its fill callback, which With runs on the same thread.
            /// </summary>
            [ThreadStatic] static IntPtr Display;
            /// <summary>
            /// Writes a pointer-sized field as 8 bytes, the size of a window, atom or long on
            /// 64-bit.
            /// </summary>
            static void Write(byte[] e, int offset, IntPtr value) => BitConverter.GetBytes(value.ToInt64()).CopyTo(e, offset);

            // An XEvent (192 bytes): its type, the window at 32, the root at 40, the rest filled by the caller.
            static void Send(IntPtr w, int type, int mask, Action<byte[]> fill) => With(display => {
                // Set before fill runs, because Close's fill interns its atoms on this connection.
                Display = display;
                var e = new byte[192];
                BitConverter.GetBytes(type).CopyTo(e, 0);
                Write(e, 32, w); Write(e, 40, XDefaultRootWindow(display));
                fill(e);
                XSendEvent(display, w, true, (IntPtr)mask, e);
                // Flushed so the event is written out before With closes the connection.
                return XFlush(display);
            });
        }
    }
}
