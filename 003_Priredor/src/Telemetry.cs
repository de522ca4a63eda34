using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.ServiceProcess;

namespace Priredor
{
    /// <summary>The client's local counting of install steps, health changes and
    ///     conflicting software, queued in files of its own and sent when allowed.</summary>
    public sealed partial class Telemetry
    {
        /// <summary>
        /// The cap applies to the step queue and to pending health items alike.
        /// </summary>
        public const int KeepPending = 50;
        public const int KeepDays = 30;
        /// <summary>
        /// Seconds between conflict uploads, one hour.
        /// </summary>
        public const int ConflictEvery = 3600;
        public const int MaxHealth = 10;
        public const int MaxConflicts = 50;
        /// <summary>The sentence the user agrees to with the toggle.</summary>
        public const string HelpImproveText = "只发送版本、安全软件名称、连接是否正常这类技术信息，不含账号密码和浏览内容。";

        public const int KeepForwarded = 200;
        /// <summary>
        /// Byte limit of the whole diagnostic line, measured in UTF-8 with its prefix.
        /// </summary>
        public const int MetaMax = 2048;

        public static string DefaultDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor"); }
        }

        public static readonly Telemetry Local = new Telemetry(DefaultDir);

        public readonly string Dir;

        /// <summary>What the client has seen of the machine; null until the first look runs.</summary>
        public static SecurityProducts.Snapshot Seen;

        public static InstallRecord Record;

        public Func<DateTime> Clock = () => DateTime.UtcNow;
        /// <summary>
        /// Send returns null on success and an error name otherwise; until Begin wires it every
        /// send fails as not_wired and the data stays queued.
        /// </summary>
        public Func<Dictionary<string, object>, string> Send = r => "not_wired";
        public Func<string> Token = () => null;
        private readonly object gate = new object();

        public Telemetry(string dir)
        {
            Dir = dir;
        }

        public static string Version3(Version v)
        {
            // A missing build number is -1 in Version, so it is clamped to 0, giving 1.2.0 rather
            // than 1.2.-1.
            return v == null ? "0.0.0" : string.Concat(v.Major, ".", v.Minor, ".", Math.Max(0, v.Build));
        }

        public static string AppVersion()
        {
            var entry = System.Reflection.Assembly.GetEntryAssembly();
            return Version3(entry != null ? entry.GetName().Version : null);
        }

        /// <summary>Read without blocking and without starting a scan.</summary>
        public static SecurityProducts.Snapshot QuickLook()
        {
            // Once a full look has run, its result is reused; otherwise only process names are
            // gathered, with no scan.
            if (Seen != null) return Seen;
            var s = new SecurityProducts.Snapshot();
            // Each process is disposed even when reading its name throws, as processes that exit
            // meanwhile do.
            try { foreach (var p in System.Diagnostics.Process.GetProcesses()) try { s.Running.Add(p.ProcessName); } catch { } finally { p.Dispose(); } }
            catch { }
            return s;
        }

        /// <summary>Writes the settings file with the current choice.</summary>
        public void Save()
        {
            lock (gate) { Save("telemetry.json", new Prefs { help_improve = HelpImprove }); }
        }

        /// <summary>One event with its fields, sent on a background thread when the person
        ///     allows it; the thread lets the caller wait for it before exiting.</summary>
        public static System.Threading.Thread SendAsync(string name, Dictionary<string, string> fields)
        {
            var t = Local;
            var th = new System.Threading.Thread(() =>
            {
                if (!t.HelpImprove) return;
                var request = new Dictionary<string, object> { { "action", "telemetry" }, { "token", t.Token.Invoke() },
                    { "client_version", AppVersion() }, { "client_os", "windows" }, { "os_version", StepReport.OsName() },
                    { "event", name }, { "fields", fields } };
                t.Send.Invoke(request);
            }) { IsBackground = true };
            th.Start();
            return th;
        }

        public static string AvNames(string root)
        {
            var look = Seen;
            if (look == null)
            {
                try
                {
                    look = SecurityProducts.Look(root);
                    // A successful look is cached for later callers; a failure is not cached and
                    // yields an empty list.
                    Seen = look;
                }
                catch { return ""; }
            }
            return SecurityProducts.Names(look);
        }
    }
}
