/*
 * Reports which Claude Code sessions are actively working right now. Now reads the Windows process
 * table through WMI, and Parse keeps only claude executables under a claude-code folder, marking
 * those with a child that runs a shell snapshot. Now then samples each one's CPU time twice, one
 * second apart, and Busy applies the three busy tests using transcript write times from the
 * projects folders. The busy processes are turned into session titles, looked up in the session
 * list of the given profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace Priredor
{
    /// <summary>
    /// 从进程表把 claude 进程读成一张表，再决定哪些是真在算东西的（见 <see cref="Now"/>）。
    /// </summary>
    public static class ClaudeWork
    {
        // 算在忙的 claude 进程 = 可执行文件在 claude-code\ 下、文件名以 claude 开头，
        // 并且满足三者之一：
        //   1. 有子进程的命令行指向 .claude\shell-snapshots\（正在跑工具调用）
        //   2. 它的会话转录（认不出会话就是任何转录）在 Quiet 之内落过笔
        //   3. 自己在吃 CPU
        public const double Cpu = 5; // 百分比：一秒里占了多少 CPU。

        /// <summary>
        /// A transcript written 30 seconds before nowUtc counts as busy; one written 50 seconds
        /// before does not.
        /// </summary>
        public static readonly TimeSpan Quiet = TimeSpan.FromSeconds(45);

        // --resume / --session-id 后面跟着的会话 id。
        static readonly Regex id = new Regex(
            "--(resume|session-id)[= \"]+([0-9a-fA-F-]{36})",
            RegexOptions.Compiled);

        public sealed class Proc
        {
            public int Pid;
            public string Session;  // 命令行上认不出会话就是 null
            public bool Command;    // 有子进程的命令行指向 shell-snapshots
            /// <summary>
            /// Filled in by Now, not by Parse. It stays 0 when either CPU sample fails, so such a
            /// process can only be busy by the other two tests.
            /// </summary>
            public double Cpu;

            public Proc() { }
        }

        static string Projects
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".claude", "projects");
            }
        }

        /// <summary>某个会话最近一次落笔的时间；找不到就是 null，按「不算」处理。</summary>
        // 各个项目目录里都可能有这个会话的转录，取最新的一份。
        public static DateTime? TranscriptWritten(string session)
        {
            DateTime? best = null;
            try
            {
                // Any I/O failure, including a missing projects folder, ends the scan and returns
                // the newest time found so far, or null. Times are UTC, so callers must compare
                // them with a UTC clock.
                foreach (string d in Directory.GetDirectories(Projects))
                {
                    string f = Path.Combine(d, session + ".jsonl");
                    if (File.Exists(f))
                    {
                        DateTime t = File.GetLastWriteTimeUtc(f);
                        if (best == null || t > best) best = t;
                    }
                }
            }
            catch { }
            return best;
        }

        /// <summary>所有项目目录下任何一份转录最近一次落笔的时间——不问是哪个会话。
        /// 给命令行上认不出会话的进程用。</summary>
        public static DateTime? AnyTranscriptWritten()
        {
            DateTime? best = null;
            try
            {
                foreach (string d in Directory.GetDirectories(Projects))
                    foreach (string f in Directory.GetFiles(d, "*.jsonl"))
                    {
                        DateTime t = File.GetLastWriteTimeUtc(f);
                        if (best == null || t > best) best = t;
                    }
            }
            catch { }
            return best;
        }

        /// <summary>从进程表（pid、父 pid、可执行文件、命令行）里挑出 claude 进程。</summary>
        public static List<Proc> Parse(IEnumerable<Tuple<int, int, string, string>> all)
        {
            // Materialised so the table can be walked twice. The first pass collects the parent
            // pids (Item2) of processes whose command line, with backslashes turned into slashes,
            // contains /.claude/shell-snapshots/. A claude process is then marked Command when its
            // own pid is in that set.
            var list = all.ToList();

            // 命令行指向 shell-snapshots 的进程，它的父进程正在跑工具调用。
            var linked = new HashSet<int>(
                list.Where(p => ((p.Item4) ?? "").Replace('\\', '/')
                    .IndexOf("/.claude/shell-snapshots/", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(p => p.Item2));

            var result = new List<Proc>();
            foreach (var p in list)
            {
                // Slashes become backslashes so the claude-code folder test matches either
                // separator style; a null path becomes empty and is skipped.
                string exe = (p.Item3 ?? "").Replace('/', '\\');
                if (exe.IndexOf(@"\claude-code\", StringComparison.OrdinalIgnoreCase) < 0) continue;
                string name = Path.GetFileName(exe);
                if (!name.StartsWith("claude", StringComparison.OrdinalIgnoreCase)) continue;

                // Matched ids are lowercased. A command line with neither flag leaves Session
                // null, which Busy treats as "any transcript".
                var m = id.Match(p.Item4 ?? "");
                result.Add(new Proc
                {
                    Pid = p.Item1,
                    Session = m.Success ? m.Groups[2].Value.ToLowerInvariant() : null,
                    Command = linked.Contains(p.Item1)
                });
            }

            return result;
        }

        /// <summary>决定每个 claude 进程在不在算东西。纯判据，不碰进程和磁盘。
        ///
        /// Command   有子进程在跑工具调用
        /// 吃CPU    一秒里占了至少 <see cref="Cpu"/>%
        /// 写过     它的会话转录（认不出会话就是任何转录）在 <see cref="Quiet"/> 之内落过笔
        /// </summary>
        public static List<Proc> Busy(List<Proc> processes, DateTime nowUtc,
            Func<string, DateTime?> written, Func<DateTime?> anyWritten)
        {
            return processes.Where(p =>
            {
                // A process with a known session looks only at its own transcript. One without
                // falls back to the newest transcript across all projects, so activity in any
                // other session also makes it look busy.
                var lastWritten = p.Session != null ? written(p.Session) : anyWritten();
                return p.Command || p.Cpu >= Cpu ||
                    (lastWritten != null && nowUtc - lastWritten.Value < Quiet);
            }).ToList();
        }

        /// <summary>现在哪些会话在算东西。隔一秒采两次样测 CPU。
        /// 会话名从会话库里反查，查不到就笼统写「一段对话」。
        /// 进程表读不出来时返回空表。</summary>
        public static List<string> Now(string profile)
        {
            var all = new List<Tuple<int, int, string, string>>();
            try
            {
                // Any failure of the WMI query yields an empty list rather than an exception.
                using (var q = new ManagementObjectSearcher(
                    "SELECT ProcessId,ParentProcessId,ExecutablePath,CommandLine FROM Win32_Process"))
                    foreach (ManagementObject o in q.Get())
                        using (o)
                            all.Add(Tuple.Create(
                                Convert.ToInt32(o["ProcessId"]), Convert.ToInt32(o["ParentProcessId"]),
                                o["ExecutablePath"] as string, o["CommandLine"] as string));
            }
            catch
            {
                return new List<string>();
            }

            var procs = ClaudeWork.Parse(all);
            if (procs.Count == 0) return new List<string>();

            // First CPU sample for each pid. A process that has already exited is left out here,
            // so it keeps Cpu at 0.
            var second = new Dictionary<int, TimeSpan>();
            foreach (var p in procs)
                try { using (var x = Process.GetProcessById(p.Pid)) second[p.Pid] = x.TotalProcessorTime; }
                catch { }

            System.Threading.Thread.Sleep(1000);

            foreach (var p in procs)
            {
                TimeSpan a;
                if (!second.TryGetValue(p.Pid, out a)) continue;
                // The CPU milliseconds gained over the one-second sleep, divided by 10, give a
                // percentage: 150 ms of CPU time gives 15, which passes the threshold of 5. Time
                // on several cores adds up, so the value can exceed 100.
                try { using (var x = Process.GetProcessById(p.Pid)) p.Cpu = (x.TotalProcessorTime - a).TotalMilliseconds / 10; }
                catch { }
            }

            var busy = Busy(procs, DateTime.UtcNow, ClaudeWork.TranscriptWritten, ClaudeWork.AnyTranscriptWritten);
            if (busy.Count == 0) return new List<string>();

            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Maps session ids to titles; when an id appears more than once, the first title wins.
            foreach (var s in ClaudeCodeSession.All(profile))
                if (!names.ContainsKey(s.Cli)) names[s.Cli] = s.Title;

            var titles = new List<string>();
            foreach (var p in busy)
            {
                string t;
                if (p.Session == null || !names.TryGetValue(p.Session, out t)) t = "一段对话";
                // Named titles are listed once each, but the generic fallback is added once per
                // unnamed busy process, so two unidentified processes give two entries.
                if (!titles.Contains(t) || t == "一段对话") titles.Add(t);
            }
            return titles;
        }
    }
}
