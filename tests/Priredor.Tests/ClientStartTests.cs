using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace Priredor.Tests {
    /// <summary>The client (003) started as its users start it: Priredor.exe with the core program
    /// beside it, in a stand-in Windows, its window on the test's X display.</summary>
    public class ClientStartTests {
        static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
        const string WebSignIn = "网页一键登录";   // the sign-in page's web sign-in button

        static string Install(WinRun run) {
            string app = Path.Combine(run.Dir, "app");
            Directory.CreateDirectory(app);
            foreach (var dir in new[] { Path.Combine(WinRun.Repo, "003_Priredor", "bin", Configuration, "net48"), Path.Combine(WinRun.Repo, "stubs", "core", "bin") })
                foreach (var file in Directory.GetFiles(dir)) File.Copy(file, Path.Combine(app, Path.GetFileName(file)), true);
            return Path.Combine(app, "Priredor.exe");
        }

        static Process Start(WinRun run, string exe, string args = "") {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
            psi.EnvironmentVariables.Clear();
            foreach (var kv in run.Env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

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
                    string link = "priredor://login?v=1&t=" + new string('A', 43);
                    var second = run.Run("timeout", "60 mono \"" + exe + "\" --link \"" + link + "\"");
                    Assert.Equal(0, second.Code);
                    string log = Path.Combine(run["HOME"], ".local", "share", "Priredor", "client.log");
                    Assert.True(Until(() => File.Exists(log) && File.ReadAllText(log).Contains("[link] handed over by another copy")), "the running client took no link");
                    Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(log), "link-inbox.json")));
                    Assert.False(client.HasExited);
                } finally { if (!client.HasExited) client.Kill(); }
            }
        }

        /// <summary>The names (_NET_WM_NAME) of the viewable windows on the display.</summary>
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
            [DllImport(Lib)] static extern int XFree(IntPtr data);
            // A window that closes while it is read is an X error, which by default ends the process.
            delegate int ErrorHandler(IntPtr display, IntPtr error);
            [DllImport(Lib)] static extern IntPtr XSetErrorHandler(ErrorHandler handler);
            static readonly ErrorHandler Ignore = (display, error) => 0;
            const int MapStateOffset = 92, IsViewable = 2;

            public static List<string> Shown() {
                var names = new List<string>();
                XSetErrorHandler(Ignore);
                IntPtr display = XOpenDisplay(null);
                if (display == IntPtr.Zero) return names;
                try { Walk(display, XDefaultRootWindow(display), XInternAtom(display, "_NET_WM_NAME", false), names); }
                finally { XCloseDisplay(display); }
                return names;
            }

            static void Walk(IntPtr display, IntPtr w, IntPtr netName, List<string> names) {
                var attributes = new byte[256];
                if (XGetWindowAttributes(display, w, attributes) != 0 && BitConverter.ToInt32(attributes, MapStateOffset) == IsViewable
                    && XGetWindowProperty(display, w, netName, IntPtr.Zero, (IntPtr)1024, false, IntPtr.Zero, out _, out _, out IntPtr items, out _, out IntPtr data) == 0
                    && data != IntPtr.Zero) {
                    var bytes = new byte[(int)items];
                    Marshal.Copy(data, bytes, 0, bytes.Length);
                    names.Add(Encoding.UTF8.GetString(bytes));
                    XFree(data);
                }
                if (XQueryTree(display, w, out _, out _, out IntPtr children, out uint count) == 0) return;
                for (int i = 0; i < count; i++) Walk(display, Marshal.ReadIntPtr(children, i * IntPtr.Size), netName, names);
                if (children != IntPtr.Zero) XFree(children);
            }
        }
    }
}
