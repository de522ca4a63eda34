/*
 * Decides whether a release is newer, checks its installer description, and downloads the
 * installer in resumable byte-range chunks across mirrors, with retries, checksum checks and
 * progress reporting. Download writes to a .part file beside the final path, appends each accepted
 * chunk, and renames the file only after its size and SHA-256 match. Failures surface as
 * UpdateFailure with a Network, Checksum or Disk kind, which FailureText turns into a user
 * message. ReportBody builds a JSON install report that SendReport posts on a background thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Priredor
{
    public static class UpdatePolicy
    {
        public sealed class Installer
        {
            public string Version;
            public string File;
            public string SHA256;
            public long Size;
        }

        public static bool IsNewer(Version latest, Version current)
        {
            return Norm(latest) > Norm(current);
        }

        static Version Norm(Version v)
        {
            // A missing build, which System.Version stores as -1, becomes 0, so 1.2 and 1.2.0
            // compare equal.
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        }

        // 字段不全或格式不对就当作无效。
        public static Installer InstallerOf(Dictionary<string, object> release)
        {
            if (release == null) return null;
            object v, f, h, s;
            if (!release.TryGetValue("version", out v) || !release.TryGetValue("file", out f)
                || !release.TryGetValue("sha256", out h) || !release.TryGetValue("size", out s)) return null;
            var version = v as string;
            var file = f as string;
            var hash = h as string;
            long size;
            // A null size converts to 0, which the range check below then rejects.
            try { size = Convert.ToInt64(s, CultureInfo.InvariantCulture); }
            catch { return null; }
            // The file name must equal the name built from the version, and the hash must be
            // exactly 64 lowercase hex digits, so uppercase hex is rejected. The size must be
            // between 1 byte and 1 GiB (1073741824).
            if (version == null || file != "Priredor-Windows-" + version + ".exe"
                || hash == null || hash.Length != 64 || !hash.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))
                || size <= 0 || size > 1073741824) return null;
            return new Installer { Version = version, File = file, SHA256 = hash, Size = size };
        }

        public static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                // Produces the same lowercase, dash-free hex form that InstallerOf requires, so
                // the two strings can be compared directly.
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static bool Matches(string path, Installer x)
        {
            // The length is checked first, so a file of the wrong size is rejected without being
            // hashed.
            return File.Exists(path) && new FileInfo(path).Length == x.Size && Sha256(path) == x.SHA256;
        }

        public sealed class Reply { public int Status; public byte[] Body; }

        public static Reply Fetch(string url, long from, long to)
        {
            var q = (HttpWebRequest)WebRequest.Create(url);
            q.Timeout = 30000; q.ReadWriteTimeout = 30000;
            // The byte range is inclusive, so the expected length is to - from + 1.
            q.AddRange(from, to);
            using (var r = (HttpWebResponse)q.GetResponse())
            using (var s = r.GetResponseStream())
            using (var buf = new MemoryStream())
            {
                var n = to - from + 1;
                var b = new byte[65536];
                int k;
                while (buf.Length < n && (k = s.Read(b, 0, (int)Math.Min(b.Length, n - buf.Length))) > 0) buf.Write(b, 0, k);
                return new Reply { Status = (int)r.StatusCode, Body = buf.ToArray() };
            }
        }

        public enum Failure { Network, Checksum, Disk }

        public sealed class UpdateFailure : Exception
        {
            public readonly Failure Kind;
            /// <summary>
            /// The exception message is the lowercase kind name, for example "checksum".
            /// </summary>
            public UpdateFailure(Failure kind) : base(kind.ToString().ToLowerInvariant()) { Kind = kind; }
        }

        /// <summary>The update mirrors. The setting PRIREDOR_API_BASE (the server's base
        /// address, e.g. http://127.0.0.1:18080) replaces them with its /download/.</summary>
        public static readonly string[] Hosts = Environment.GetEnvironmentVariable("PRIREDOR_API_BASE") is string b && b != ""
            ? new[] { b.TrimEnd('/') + "/download/" }
            : new string[]
        {
            "https://dl-mirror-1.example/download/",
            "https://mirror-jp.example/download/",
        };

        /// <summary>Where install reports go; PRIREDOR_API_BASE replaces the host.</summary>
        public static string ReportAddress => Environment.GetEnvironmentVariable("PRIREDOR_API_BASE") is string b && b != ""
            ? b.TrimEnd('/') + "/api/v1/install-report" : "https://mirror-jp.example/api/v1/install-report";

        /// <summary>The download line under the progress bar: "已下载 12.3 / 45.6 MB（27%）".</summary>
        public static string ProgressText(long got, long total)
        {
            // Returning early here keeps the percentage division below from dividing by zero or a
            // negative total.
            if (total <= 0) return "正在下载…";
            // For example, got 12,900,000 and total 47,800,000 give "12.3 / 45.6 MB" and 26%,
            // because the percentage uses integer division and truncates 26.98.
            return "已下载 " + (got / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " / "
                + (total / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB（" + got * 100 / total + "%）";
        }

        /// <summary>
        /// By default this uses the mirrors, 4 MiB chunks, waits of 2, 5 and 10 seconds, the real
        /// Fetch and a cancellable sleep. progress receives bytes so far, the total, and bytes per
        /// second counted since this call began. The task resolves to the final file path.
        /// </summary>
        public static Task<string> Download(Installer x, string dir, Action<long, long, double> progress,
                                            CancellationToken cancel = default(CancellationToken), string[] hosts = null,
                                            long chunk = 4194304, int[] waits = null,
                                            Func<string, long, long, Reply> fetch = null, Action<int> pause = null)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            hosts = hosts ?? Hosts;
            waits = waits ?? new[] { 2000, 5000, 10000 };
            fetch = fetch ?? Fetch;
            // The default pause waits on the token's handle, so cancelling ends a wait at once
            // with OperationCanceledException instead of sleeping out the delay.
            pause = pause ?? (ms => { if (cancel.WaitHandle.WaitOne(ms)) cancel.ThrowIfCancellationRequested(); });
            return Task.Run(() =>
            {
                var final = Path.Combine(dir, x.File);
                var part = final + ".part";
                try
                {
                    Directory.CreateDirectory(dir);
                    // An installer that is already present and verified is returned without
                    // downloading anything.
                    if (Matches(final, x)) return final;
                    // A partial file longer than the installer cannot be a prefix of it, so it is
                    // deleted. A shorter one is kept and resumed.
                    if (File.Exists(part) && new FileInfo(part).Length > x.Size) File.Delete(part);
                    if (!File.Exists(part)) File.WriteAllBytes(part, new byte[0]);
                }
                catch (Exception e)
                {
                    // Only I/O and access errors map to Disk; any other exception propagates
                    // unchanged.
                    if (e is IOException || e is UnauthorizedAccessException) throw new UpdateFailure(Failure.Disk);
                    throw;
                }
                var sw = Stopwatch.StartNew();
                // start holds the resumed length, so the speed figure counts only bytes fetched
                // during this call.
                long start = new FileInfo(part).Length;
                int h = 0, miss = 0, sha = 0;
                for (;;)
                {
                    cancel.ThrowIfCancellationRequested();
                    var have = new FileInfo(part).Length;
                    if (have == x.Size)
                    {
                        if (Matches(part, x))
                        {
                            try { if (new FileInfo(final).Exists) File.Delete(final); File.Move(part, final); }
                            catch (Exception) { throw new UpdateFailure(Failure.Disk); }
                            return final;
                        }
                        // The first checksum mismatch restarts the download from byte 0 on the
                        // next host. A second mismatch in the same call gives up with Checksum.
                        if (++sha > 1) throw new UpdateFailure(Failure.Checksum);
                        File.WriteAllBytes(part, new byte[0]);
                        // Resetting start stops the speed figure from subtracting bytes that were
                        // thrown away.
                        start = 0;
                        h = (h + 1) % hosts.Length; continue;
                    }
                    var want = Math.Min(chunk, x.Size - have);
                    byte[] buf = null;
                    try
                    {
                        var r = fetch(hosts[h] + x.File, have, have + want - 1);
                        // A chunk is accepted only if its length is exactly want and the status is
                        // 206, or 200 when fetching from offset 0, where a full-body reply cut
                        // short by Fetch still lines up. Anything else counts as a miss.
                        if (r != null && r.Body != null && r.Body.LongLength == want
                            && (r.Status == 206 || (r.Status == 200 && have == 0))) buf = r.Body;
                    }
                    catch (Exception) { cancel.ThrowIfCancellationRequested(); }
                    if (buf != null)
                    {
                        try { using (var fs = new FileStream(part, FileMode.Append, FileAccess.Write)) fs.Write(buf, 0, buf.Length); }
                        catch (Exception) { throw new UpdateFailure(Failure.Disk); }
                        // Any accepted chunk resets the miss count, so the retry budget applies
                        // only to consecutive failures.
                        miss = 0;
                        var now = have + buf.Length;
                        progress(now, x.Size, (now - start) / Math.Max(0.001, sw.Elapsed.TotalSeconds));
                        continue;
                    }
                    // With 3 waits and 2 hosts, misses 1 to 3 wait 2, 5 and 10 seconds, and the
                    // third also switches host. Misses 4 to 6 repeat this on the next host, and
                    // the seventh consecutive miss fails with Network.
                    if (++miss > waits.Length * hosts.Length) throw new UpdateFailure(Failure.Network);
                    if (miss % waits.Length == 0) h = (h + 1) % hosts.Length;
                    pause(waits[(miss - 1) % waits.Length]);
                }
            });
        }

        public static string FailureText(Failure f)
        {
            // Network also serves as the fallback message for any value that is neither Checksum
            // nor Disk.
            switch (f)
            {
                case Failure.Checksum: return "下载下来的安装包不完整，为了安全没有安装。请点「重试」，或点「手动下载」。";
                case Failure.Disk: return "电脑存储空间不够或没有写入权限，安装包没能保存。请清理一些空间后再试。";
                default: return "下载中断了几次没能下完（已下载的部分会保留，下次接着下）。可以点「重试」，或点「手动下载」用浏览器下载安装包，双击安装即可。";
            }
        }

        public static string DirectLink(Installer x)
        {
            // This link always uses the first entry of Hosts, even when Download was given other
            // hosts.
            return Hosts[0] + x.File;
        }

        public static string ReportBody(string install, string version, bool ok, string stage, string cause, string code, long ms, string av = null)
        {
            var os = StepReport.OsName();
            // When OsName yields an empty string, the major.minor.build of Environment.OSVersion
            // plus x64 or x86 is used instead.
            if (os.Length == 0) { var v = Environment.OSVersion.Version; os = v.Major + "." + v.Minor + "." + v.Build + (Environment.Is64BitOperatingSystem ? " x64" : " x86"); }
            // ms is clamped to 0 to 3600000, one hour. attempt is always 1, upgrade is always
            // true, and a null av is sent as an empty string.
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "install", install }, { "version", version }, { "ok", ok }, { "stage", stage },
                { "cause", cause }, { "code", code }, { "os", os }, { "av", av ?? "" },
                { "ms", Math.Min(Math.Max(0L, ms), 3600000L) }, { "attempt", 1 }, { "upgrade", true },
            });
        }

        public static Thread SendReport(string body, string version)
        {
            // The post runs on a background thread with 5-second timeouts and swallows every
            // error. It therefore never fails the caller and does not keep the process alive, and
            // the returned thread can be joined to wait for it.
            var th = new Thread(() =>
            {
                try
                {
                    var q = (HttpWebRequest)WebRequest.Create(ReportAddress);
                    q.Method = "POST"; q.ContentType = "application/json"; q.Timeout = 5000;
                    q.ReadWriteTimeout = 5000; q.UserAgent = "Priredor/" + version;
                    var data = System.Text.Encoding.UTF8.GetBytes(body);
                    using (var s = q.GetRequestStream()) s.Write(data, 0, data.Length);
                    // Getting and disposing the response completes the request; the response body
                    // is ignored.
                    using (q.GetResponse()) { }
                }
                catch { }
            }) { IsBackground = true };
            th.Start();
            return th;
        }

        public static string InstallerArguments(string report)
        {
            // The report id is appended to the argument string unquoted.
            return "--quiet --open --report-id=" + report;
        }

        public static string NewInstallId()
        {
            // Eight random bytes give a 16-character lowercase hex id.
            var b = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }
}
