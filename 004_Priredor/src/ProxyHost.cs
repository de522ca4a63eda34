/*
 * Implements the IProxyHost operations against the local Windows machine. It reads account folders
 * from the profile list and each account's loaded hive, and lists processes, services, Run values,
 * scheduled tasks, adapters, uninstall entries and TCP listeners. It also applies changes: killing
 * a process, changing a service's state or start type, rewriting Run values or an account's proxy
 * settings, and running an installer. Besides the root path given at construction, nothing is
 * cached, so every call reads live state. Kill only acts on a ProxyProc from Processes whose PID
 * still shows the recorded name and image path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace Priredor
{

    public sealed class WindowsProxyHost : IProxyHost
    {
        /// <summary>
        /// Opened by RunKey in both the 64-bit and the 32-bit registry view, so "HKLM32" reaches
        /// the redirected 32-bit copy of this same path.
        /// </summary>
        private const string Run64 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string InternetKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        /// <summary>
        /// The limited query right that QueryFullProcessImageName needs in ImagePath.
        /// </summary>
        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const uint ScManagerConnect = 0x0001;
        private const uint ServiceChangeConfig = 0x0002;
        /// <summary>
        /// Passed to ChangeServiceConfig for service type and error control so that only the start
        /// type changes.
        /// </summary>
        private const uint ServiceNoChange = 0xFFFFFFFF;
        /// <summary>
        /// Set once by the constructor and only handed back through PriredorRoot.
        /// </summary>
        private readonly string priredorRoot;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machine, string database, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig(IntPtr service, uint type, uint start, uint error, string binary, string group, IntPtr tag, string dependencies, string account, string password, string display);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Returns 0 on success; ListenerPid calls it once with no buffer to learn the size, then
        /// again to fill it.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);

        public WindowsProxyHost(string priredorRoot) { this.priredorRoot = priredorRoot; }

        public string PriredorRoot { get { return priredorRoot; } }
        public string SystemRoot { get { return Environment.GetFolderPath(Environment.SpecialFolder.Windows); } }
        public DateTime Now { get { return DateTime.Now; } }

        /// <summary>
        /// Returns the SID string of the account this process runs as, or null when it cannot be
        /// read; Profile and Folder compare against it to decide whether this process's own folders
        /// apply.
        /// </summary>
        private static string Me()
        {
            try { using (WindowsIdentity me = WindowsIdentity.GetCurrent()) { return me.User == null ? null : me.User.Value; } } catch { return null; }
        }

        // The loaded account's profile: the live folder for the service account
        // itself, the ProfileList entry for any other account a scan is done against.
        private static string Profile(string sid)
        {
            if (sid == null) return null;
            // Ordinal string equality, so the same SID in another letter case goes through
            // ProfileList instead.
            if (sid == Me()) return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // ProfileImagePath may hold variables such as %SystemDrive%, which are expanded with
            // this process's environment; a missing key or value gives null.
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid)) { string p = k == null ? null : k.GetValue("ProfileImagePath") as string; return p == null ? null : Environment.ExpandEnvironmentVariables(p); } }
            catch { return null; }
        }

        public string Folder(string variable, string sid)
        {
            switch (variable)
            {
                case "ProgramFiles":
                    // When ProgramW6432 is set, the native Program Files folder is returned even
                    // from a 32-bit process; when it is empty or unset, the SpecialFolder value is
                    // used.
                    string w6432 = Environment.GetEnvironmentVariable("ProgramW6432"); return !string.IsNullOrEmpty(w6432) ? w6432 : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                case "ProgramFiles(x86)": return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                case "ProgramData": return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                case "LocalAppData":
                    // The current account gets the shell's own folder, which follows redirection;
                    // any other account gets profile plus AppData\Local, e.g. C:\Users\a becomes
                    // C:\Users\a\AppData\Local, or null when no profile is found.
                    if (sid != null && sid == Me()) return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string local = Profile(sid); return local == null ? null : Path.Combine(local, "AppData", "Local");
                case "AppData":
                    if (sid != null && sid == Me()) return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string roaming = Profile(sid); return roaming == null ? null : Path.Combine(roaming, "AppData", "Roaming");
                default: return null;
            }
        }

        /// <summary>
        /// Builds candidate directories for an account, in a fixed order: profile, its parent,
        /// fixed subfolders, the account's shell folders, then its OneDrive variable. Entries may
        /// repeat or not exist; the list is empty when the profile cannot be found.
        /// </summary>
        public List<string> Shelves(string sid)
        {
            List<string> roots = new List<string>();
            string profile = Profile(sid);
            if (profile == null) return roots;
            roots.Add(profile);
            // The folder holding all profiles, e.g. C:\Users for C:\Users\a.
            roots.Add(Path.GetDirectoryName(profile));
            string[] direct = { "Desktop", "Downloads", "Documents", "Pictures", "OneDrive" };
            for (int i = 0; i < direct.Length; i++) roots.Add(Path.Combine(profile, direct[i]));
            // User Shell Folders as set in the account's own hive.
            try
            {
                // Registry.Users only has hives that are loaded, so for a signed-out account k is
                // null and nothing is added here.
                using (RegistryKey k = Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
                {
                    if (k != null)
                    {
                        string[] names = { "Desktop", "Personal" /* Documents */, "My Pictures" /* Pictures */, "{374DE290-123F-4565-9164-39C4925E467B}" /* Downloads */ };
                        for (int i = 0; i < names.Length; i++)
                        {
                            // Read raw so %USERPROFILE% can be swapped for the target account's
                            // profile rather than expanded with this process's; e.g.
                            // %USERPROFILE%\Desktop becomes C:\Users\a\Desktop. Replace is
                            // case-sensitive, and any other variable is added unexpanded.
                            object v = k.GetValue(names[i], null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                            if (v is string) roots.Add(((string)v).Replace("%USERPROFILE%", profile));
                        }
                    }
                }
            }
            catch { }
            // A failure in either registry read is swallowed, so the roots gathered so far are
            // still returned.
            try
            {
                using (RegistryKey k = Registry.Users.OpenSubKey(sid + @"\Environment"))
                {
                    // The account's OneDrive environment value is added as stored.
                    string od = k == null ? null : k.GetValue("OneDrive") as string;
                    if (od != null) roots.Add(od);
                }
            }
            catch { }
            return roots;
        }

        // The executable a process is running from, by PID handle. Used both to
        // build the inventory and to cross-check a candidate before it is killed.
        private static string ImagePath(int pid)
        {
            // Null when the process cannot be opened, e.g. it has exited or access is refused.
            IntPtr h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (h == IntPtr.Zero) return null;
            // len goes in as the buffer capacity and comes back as the characters written, which
            // bounds the string; a longer path makes the query fail and gives null.
            try { StringBuilder sb = new StringBuilder(1024); int len = sb.Capacity; return QueryFullProcessImageName(h, 0, sb, ref len) ? sb.ToString(0, len) : null; }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// Takes a snapshot of all processes; Path is null where ImagePath fails.
        /// </summary>
        public List<ProxyProc> Processes()
        {
            List<ProxyProc> list = new List<ProxyProc>();
            Process[] procs = Process.GetProcesses();
            for (int i = 0; i < procs.Length; i++)
            {
                Process p = procs[i];
                // The inner catch drops a process that fails mid-read, such as one that exits,
                // without ending the loop; the finally still disposes it.
                try { try { list.Add(new ProxyProc { Pid = p.Id, Name = p.ProcessName + ".exe", Path = ImagePath(p.Id) }); } catch { } }
                finally { p.Dispose(); }
            }
            return list;
        }

        /// <summary>
        /// Guards against a PID reused by another program: false unless both the name and the image
        /// path still match the recorded ones. GetProcessById throws when the PID no longer exists,
        /// and that exception reaches the caller.
        /// </summary>
        public bool Kill(ProxyProc proc)
        {
            using (Process p = Process.GetProcessById(proc.Pid))
            {
                if (!string.Equals(p.ProcessName + ".exe", proc.Name, StringComparison.OrdinalIgnoreCase)) return false;
                // A recorded null Path matches only while the image still cannot be read.
                if (!string.Equals(ImagePath(proc.Pid), proc.Path, StringComparison.OrdinalIgnoreCase)) return false;
                p.Kill();
                // Waits up to 3 seconds; true is returned even if the process has not exited by
                // then.
                p.WaitForExit(3000);
                return true;
            }
        }

        // Image behind a service ImagePath: take the text before the .exe rather
        // than the last space (a path under Program Files has one).
        public static string ServiceImage(string imagePath)
        {
            // Worked cases: "\"C:\\Program Files\\A\\a.exe\" -k x" gives C:\Program Files\A\a.exe;
            // unquoted C:\Program Files\A\a.exe -k is cut just after the first .exe;
            // \??\C:\d\x.sys has no .exe, is kept whole and loses its prefix. An unclosed quote
            // gives null.
            if (string.IsNullOrWhiteSpace(imagePath)) return null;
            string s = imagePath.Trim();
            if (s.StartsWith("\"", StringComparison.Ordinal)) { int q = s.IndexOf('"', 1); if (q < 0) return null; s = s.Substring(1, q - 1); }
            else { int e = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase); if (e >= 0) s = s.Substring(0, e + 4); }
            // Strip the kernel NT-device prefix.
            if (s.StartsWith(@"\??\", StringComparison.Ordinal)) s = s.Substring(4);
            // Expanded after cutting, e.g. %SystemRoot%\System32\svchost.exe -k netsvcs gives the
            // Windows folder's System32\svchost.exe.
            return Environment.ExpandEnvironmentVariables(s);
        }

        /// <summary>
        /// Start is -1 when the value is missing or not a DWORD, and Program is null when ImagePath
        /// is missing. Running is true for every status but Stopped, pending states included.
        /// </summary>
        public List<ProxySvc> Services()
        {
            List<ProxySvc> list = new List<ProxySvc>();
            ServiceController[] all = ServiceController.GetServices();
            for (int i = 0; i < all.Length; i++)
            {
                ServiceController sc = all[i];
                try
                {
                    try
                    {
                        // The controller does not expose the image path or start type, so the registry does.
                        string image = null; int start = -1;
                        // Each service is read by name from the Services key; a service that fails
                        // is skipped and the rest are still listed.
                        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + sc.ServiceName))
                        {
                            if (k != null)
                            {
                                image = k.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                                object t = k.GetValue("Start"); if (t is int) start = (int)t;
                            }
                        }
                        list.Add(new ProxySvc { Name = sc.ServiceName, Program = ServiceImage(image), Start = start, Running = sc.Status != ServiceControllerStatus.Stopped });
                    }
                    catch { }
                }
                finally { sc.Dispose(); }
            }
            return list;
        }

        /// <summary>
        /// Does nothing when already stopped; otherwise waits up to 8 seconds, and WaitForStatus
        /// throws if the service has not stopped by then.
        /// </summary>
        public void StopService(string name)
        {
            using (ServiceController sc = new ServiceController(name))
            {
                if (sc.Status == ServiceControllerStatus.Stopped) return;
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(8));
            }
        }

        /// <summary>
        /// Only a Stopped service is started, so one in a pending state is left alone; the call
        /// does not wait for Running.
        /// </summary>
        public void StartService(string name)
        {
            using (ServiceController sc = new ServiceController(name))
            {
                if (sc.Status != ServiceControllerStatus.Stopped) return;
                sc.Start();
            }
        }

        // The managed API cannot change the start type, so ChangeServiceConfig does.
        public void SetStart(string name, int start)
        {
            // start uses the registry Start numbering, e.g. 2 automatic, 3 demand, 4 disabled; the
            // unchecked cast turns the -1 that Services reports for an unknown type into
            // 0xFFFFFFFF, which leaves the start type as it is.
            IntPtr scm = OpenSCManager(null, null, ScManagerConnect);
            if (scm == IntPtr.Zero) throw new InvalidOperationException("service_manager_unavailable");
            IntPtr svc = IntPtr.Zero;
            try
            {
                svc = OpenService(scm, name, ServiceChangeConfig);
                if (svc == IntPtr.Zero) throw new InvalidOperationException("service_not_found");
                if (!ChangeServiceConfig(svc, ServiceNoChange, unchecked((uint)start), ServiceNoChange, null, null, IntPtr.Zero, null, null, null, null)) throw new InvalidOperationException("service_config_failed");
            }
            finally { if (svc != IntPtr.Zero) CloseServiceHandle(svc); CloseServiceHandle(scm); }
        }

        /// <summary>
        /// "HKLM" selects the 64-bit view, "HKLM32" the 32-bit view, and anything else must be a
        /// SID under HKEY_USERS. Returns null when the key is absent; the caller disposes the
        /// returned key.
        /// </summary>
        private static RegistryKey RunKey(string hive, bool write)
        {
            if (hive == "HKLM" || hive == "HKLM32")
            {
                // The base key is disposed on leaving, while the returned subkey keeps its own
                // handle.
                using (RegistryKey local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, hive == "HKLM" ? RegistryView.Registry64 : RegistryView.Registry32))
                    return local.OpenSubKey(Run64, write);
            }
            new SecurityIdentifier(hive); // reject anything that is not an account SID
            // Only reaches hives that are loaded, so an account not in HKEY_USERS gives null.
            return Registry.Users.OpenSubKey(hive + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", write);
        }

        /// <summary>
        /// Names compare case-insensitively; data is kept raw so %variables% survive, and a
        /// non-string value such as binary becomes "".
        /// </summary>
        public Dictionary<string, string> RunValues(string hive)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (RegistryKey k = RunKey(hive, false))
            {
                if (k != null)
                {
                    string[] names = k.GetValueNames();
                    for (int i = 0; i < names.Length; i++)
                    {
                        string name = names[i];
                        if (name.Length == 0) continue; // the default value, never a startup entry
                        values[name] = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// A null data is written as "", and the value is always stored as REG_SZ, even when the
        /// old value was expandable.
        /// </summary>
        public void SetRunValue(string hive, string name, string data)
        {
            // OpenSubKey creates nothing - a missing Run key is reported.
            using (RegistryKey k = RunKey(hive, true)) { if (k == null) throw new InvalidOperationException("run_key_missing"); k.SetValue(name, data ?? "", RegistryValueKind.String); }
        }

        public void DeleteRunValue(string hive, string name)
        {
            // A missing key or a missing value is a no-op.
            using (RegistryKey k = RunKey(hive, true)) { if (k != null) k.DeleteValue(name, false); }
        }

        // The task scheduler through its COM automation object; tasks are read and
        // registered as XML.
        private static dynamic Root()
        {
            // Each call opens a new connection to the local scheduler and works only in the root
            // folder, so tasks in subfolders are not seen.
            dynamic svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
            svc.Connect();
            return svc.GetFolder("\\");
        }

        public List<string> Tasks()
        {
            List<string> names = new List<string>();
            // Flag 1 asks the scheduler to include hidden tasks in the enumeration.
            dynamic all = Root().GetTasks(1);
            foreach (dynamic task in all) names.Add((string)task.Name);
            return names;
        }

        public string TaskXml(string name)
        {
            // Any failure, a missing task included, returns null.
            try { dynamic folder = Root(); dynamic task = folder.GetTask(name); return (string)task.Xml; }
            catch { return null; }
        }

        /// <summary>
        /// Unlike TaskXml, scheduler errors here reach the caller.
        /// </summary>
        public void DeleteTask(string name) { Root().DeleteTask(name, 0); }

        public void AddTask(string name, string xml)
        {
            // TASK_CREATE fails when a task of that name exists, so replacing one needs DeleteTask
            // first; the interactive token runs the task only while its user is logged on.
            Root().RegisterTask(name, xml, 2 /*TASK_CREATE*/, null, null, 3 /*TASK_LOGON_INTERACTIVE_TOKEN*/, null);
        }

        /// <summary>
        /// DefaultRoute is true for any adapter with a gateway, even one that is down; a failure
        /// reading IP settings leaves it false.
        /// </summary>
        public List<ProxyNic> Adapters()
        {
            List<ProxyNic> list = new List<ProxyNic>();
            NetworkInterface[] all = NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < all.Length; i++)
            {
                NetworkInterface n = all[i];
                bool gateway = false;
                try { gateway = n.GetIPProperties().GatewayAddresses.Count > 0; } catch { }
                list.Add(new ProxyNic { Name = n.Name, Description = n.Description, Up = n.OperationalStatus == OperationalStatus.Up, DefaultRoute = gateway });
            }
            return list;
        }

        /// <summary>
        /// Null when the account's hive is not loaded or the key is absent; enable is 0 when
        /// ProxyEnable is missing or not a DWORD, and server and pac are null when missing.
        /// </summary>
        public ProxyInet Internet(string sid)
        {
            new SecurityIdentifier(sid); // reject anything that is not an account SID first
            using (RegistryKey k = Registry.Users.OpenSubKey(sid + @"\" + InternetKey))
            {
                if (k == null) return null;
                object en = k.GetValue("ProxyEnable", 0);
                return new ProxyInet { enable = en is int ? (int)en : 0, server = k.GetValue("ProxyServer") as string, pac = k.GetValue("AutoConfigURL") as string };
            }
        }

        public void SetInternet(string sid, ProxyInet value)
        {
            new SecurityIdentifier(sid);
            using (RegistryKey k = Registry.Users.OpenSubKey(sid + @"\" + InternetKey, true))
            {
                if (k == null) throw new InvalidOperationException("internet_settings_missing");
                // A null value turns the proxy off, leaves ProxyServer as it is and clears
                // AutoConfigURL.
                k.SetValue("ProxyEnable", value == null ? 0 : value.enable, RegistryValueKind.DWord);
                // ProxyServer is written whenever the value carries one, empty included;
                // AutoConfigURL is cleared when the value carries no pac.
                if (value != null && value.server != null) k.SetValue("ProxyServer", value.server, RegistryValueKind.String);
                if (value != null && !string.IsNullOrEmpty(value.pac)) k.SetValue("AutoConfigURL", value.pac, RegistryValueKind.String);
                else k.DeleteValue("AutoConfigURL", false);
            }
        }

        /// <summary>
        /// Returns the PID owning the first listener on the given port, IPv4 before IPv6, or 0 when
        /// none is found or no table can be read.
        /// </summary>
        public int ListenerPid(int port)
        {
            // GetExtendedTcpTable over both families for the local listening endpoint.
            int[] families = { 2 /*AF_INET*/, 23 /*AF_INET6*/ };
            for (int f = 0; f < families.Length; f++)
            {
                int family = families[f]; int size = 0;
                // This sizing call fails for lack of a buffer but sets size to the bytes needed.
                GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, 3 /*TCP_TABLE_OWNER_PID_LISTENER*/, 0);
                if (size <= 0) continue;
                IntPtr buf = Marshal.AllocHGlobal(size);
                try
                {
                    // If the table grew between the two calls this one fails and that family is
                    // skipped; the finally still frees the buffer.
                    if (GetExtendedTcpTable(buf, ref size, false, family, 3, 0) != 0) continue;
                    int count = Marshal.ReadInt32(buf);
                    // Each table starts with a 4-byte count; rows are 24 bytes for IPv4 and 56 for
                    // IPv6, with the local port at offset 8 or 20 and the owning PID at 20 or 52.
                    int row = family == 2 ? 24 : 56;
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr item = IntPtr.Add(buf, 4 + i * row);
                        int localPort = family == 2 ? Marshal.ReadInt32(item, 8) : Marshal.ReadInt32(item, 20);
                        int owner = family == 2 ? Marshal.ReadInt32(item, 20) : Marshal.ReadInt32(item, 52);
                        // The port is held in network byte order in the low 16 bits; for 8080 the
                        // field reads 0x901F, and swapping the bytes gives 0x1F90, which is 8080.
                        int hostPort = ((localPort & 0xFF) << 8) | ((localPort >> 8) & 0xFF);
                        if (hostPort == port) return owner;
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            return 0;
        }

        /// <summary>
        /// Lists machine-wide entries only; DisplayName and Publisher are null where a key lacks
        /// them.
        /// </summary>
        public List<ProxyUninstallEntry> UninstallEntries()
        {
            // Both views, so a 32-bit or 64-bit install is found either way.
            List<ProxyUninstallEntry> list = new List<ProxyUninstallEntry>();
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            for (int v = 0; v < views.Length; v++)
            {
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, views[v]))
                    using (RegistryKey uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        // continue still disposes root, since it leaves the using blocks.
                        if (uninstall == null) continue;
                        string[] keys = uninstall.GetSubKeyNames();
                        for (int i = 0; i < keys.Length; i++)
                        {
                            string key = keys[i];
                            try
                            {
                                using (RegistryKey sub = uninstall.OpenSubKey(key))
                                {
                                    if (sub == null) continue;
                                    list.Add(new ProxyUninstallEntry { Key = key, DisplayName = sub.GetValue("DisplayName") as string, Publisher = sub.GetValue("Publisher") as string });
                                }
                            }
                            catch { /* an unreadable entry is one less name, not a failed search */ }
                        }
                    }
                }
                catch { }
            }
            return list;
        }

        // Runs the selected installer or uninstaller to completion; on timeout it is
        // killed and -1 is returned.
        public int Run(string file, string arguments, int timeoutMs)
        {
            // Without the shell, file must be an executable, not a document opened by association.
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false; info.CreateNoWindow = true;
            // The installer runs from its own folder; a bare file name gives an empty directory,
            // which leaves the current one.
            info.WorkingDirectory = Path.GetDirectoryName(file);
            using (Process proc = Process.Start(info))
            {
                // A failed Kill is ignored, since the process may have exited in the meantime; an
                // installer that itself exits with -1 looks the same as a timeout.
                if (!proc.WaitForExit(timeoutMs)) { try { proc.Kill(); } catch { } return -1; }
                return proc.ExitCode;
            }
        }

        // Fails closed: an access problem means the path cannot be proven a real
        // directory.
        public bool Reparse(string path)
        {
            // A junction or symbolic link gives true, a missing path false, and any other error,
            // such as access denied, true.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            // A component that does not exist cannot be a reparse point.
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch { return true; }
        }
    }
}
