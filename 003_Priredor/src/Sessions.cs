/*
 * Copies Claude Code session files from one account's profile into another and keeps a ledger so
 * the copies can be undone later. ClaudeSessionLedger stores its entries in ledger.json under Root
 * and backs up every overwritten target file in a replaced folder beside it. Carry adds entries,
 * Merge picks the newest copy of each session across accounts and feeds Carry once per source, and
 * Restore walks the entries backwards to put originals back and rewrite the ledger. Every
 * read-modify-write of the ledger runs under one static lock shared by all instances.
 * ClaudeSessionCarry wraps these calls for account switches and turns the results into messages
 * for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Web.Script.Serialization;

namespace Priredor
{
    /// <summary>
    /// Carries a short code as its message, "storage" or "not_opened_yet", which callers compare to
    /// choose what to tell the user.
    /// </summary>
    public sealed class ClaudeSessionException : Exception
    {
        public ClaudeSessionException(string code) : base(code) { }
    }

    /// <summary>
    /// 换号之前写进各个目录里的会话，换完之后在左侧 Code 里看不见——列表只读
    /// 当前目录下的文件。这里是「把它们带过去」的唯一一处：不重复维护一份
    /// 会话库，而是逐个拷贝文件本身。
    ///
    /// 拷进去的每一个副本都登记，被盖掉的原件先备份，
    /// 关掉时只删登记过、而且没被改过的那一份，再把原件放回去。
    /// </summary>
    public sealed class ClaudeSessionLedger
    {
        /// <summary>一条登记：来自哪边、去了哪边，盖掉的原件备份在哪里。</summary>
        public sealed class Entry
        {
            public string Name;
            public string From;
            public string To;
            /// <summary>
            /// Stored relative so the entry resolves through whatever profile folder Restore is
            /// given for To. A path outside the profile stays absolute, and Path.Combine then uses
            /// it unchanged.
            /// </summary>
            public string Path;            // 做在目标目录里的那一份（相对目标 profile）
            /// <summary>
            /// Restore treats the copy as untouched only while its LastActive stays within 1 ms of
            /// this value.
            /// </summary>
            public DateTime LastActive;    // 做的时候看到的值
            /// <summary>
            /// Null when the target file did not exist before the copy, which tells Restore to
            /// delete the copy instead of copying a backup back.
            /// </summary>
            public string Replaced;        // 被盖掉的那一份备份（相对 Root）
        }

        // 读改写这本账可能跑在界面线程上，也可能跑在线程池上，用一把锁串起来。
        static readonly object gate = new object();

        public readonly string Root;
        public ClaudeSessionLedger(string root) { Root = root; }

        /// <summary>
        /// Root is Priredor\claude-sessions under local application data; the static Carry in
        /// ClaudeSessionCarry uses this location.
        /// </summary>
        public static ClaudeSessionLedger Standard()
        {
            return new ClaudeSessionLedger(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Priredor", "claude-sessions"));
        }

        string LedgerFile { get { return Path.Combine(Root, "ledger.json"); } }

        /// <summary>
        /// Re-read from disk on every access, so each call returns a fresh list that callers may
        /// change. A missing or unreadable file, or one that deserialises to null, gives an empty
        /// list. A MaxJsonLength of 16 &lt;&lt; 20 allows 16,777,216 characters.
        /// </summary>
        public List<Entry> Entries
        {
            get
            {
                try
                {
                    if (File.Exists(LedgerFile))
                    {
                        var got = new JavaScriptSerializer { MaxJsonLength = 16 << 20 }
                            .Deserialize<List<Entry>>(File.ReadAllText(LedgerFile, System.Text.Encoding.UTF8));
                        if (got != null) return got;
                    }
                }
                catch { } // 读不出来就当没记过
                return new List<Entry>();
            }
        }

        public bool HasEntries { get { return Entries.Count > 0; } }

        void Write(List<Entry> e)
        {
            Directory.CreateDirectory(Root);

            // 先写一个临时再换上，关掉正写到一半不会把这本账弄坏——
            // 坏了关掉时连「这些是我拷的可以删」这一句话都没有了。
            string tmp = LedgerFile + ".tmp";
            File.WriteAllText(tmp,
                new JavaScriptSerializer { MaxJsonLength = 16 << 20 }.Serialize(e),
                System.Text.Encoding.UTF8);
            // File.Replace swaps the temp file in when a ledger already exists; File.Move is used
            // for the first write because Replace needs an existing destination.
            if (File.Exists(LedgerFile)) File.Replace(tmp, LedgerFile, null);
            else File.Move(tmp, LedgerFile);
        }

        /// <summary>
        /// Strips the profile folder prefix case-insensitively: profile C:\p with path
        /// C:\p\x\a.jsonl gives x\a.jsonl.
        /// </summary>
        static string Relative(string profile, string path)
        {
            char sep = Path.DirectorySeparatorChar;
            // The trailing separator is forced so that C:\p does not match a sibling such as
            // C:\pq.
            string dir = Path.GetFullPath(profile).TrimEnd(sep) + sep;
            string full = Path.GetFullPath(path);
            return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase) ? full.Substring(dir.Length) : full;
        }

        /// <summary>把 from 里的会话带到 to。目标里已经是最新的不动；目标里有旧的，把它那份先备份。
        /// 一个也没带过去、又有失败的时候抛出。</summary>
        public int Carry(IEnumerable<ClaudeCodeSession> sessions, string from, string to, string profile)
        {
            int n; int failed;
            n = Carry(sessions, from, to, profile, out failed);
            // Zero carried with zero failures means everything was already current, which is not
            // an error; only zero carried with at least one failure throws.
            if (n == 0 && failed > 0) throw new ClaudeSessionException("storage");
            return n;
        }

        /// <summary>同 Carry，另外返回没能带过去的个数。一个被别的进程占着的
        /// 文件不让整批停在那里——已经带进去的照样记账。</summary>
        public int Carry(IEnumerable<ClaudeCodeSession> sessions, string from, string to,
            string profile, out int failed)
        {
            lock (gate)
            {
                failed = 0;
                // Home gives the sessions folder inside the target profile. Null there raises
                // not_opened_yet before any file is touched.
                string dir = ClaudeCodeSession.Home(profile);
                if (dir == null) throw new ClaudeSessionException("not_opened_yet");

                // Loaded inside the lock so entries added by a concurrent Carry or Restore are not
                // lost when this list is written back.
                var entries = Entries;
                int n = 0;
                foreach (var s in sessions)
                {
                    string path = Path.Combine(dir, s.Name);
                    var here = ClaudeCodeSession.Read(path);
                    // A target copy at least as recent as the source is left alone and counts as
                    // neither carried nor failed.
                    if (here != null && here.LastActive >= s.LastActive) continue;

                    // 盖掉别人的东西先备份，关掉时还给他——不然那个会话就真的丢了。
                    // 备份要操作完成之后才记账，否则一次半途的失败会给一个拷了一半的文件
                    // 打上「账本认领」的章，让关掉的时候把它当垃圾按掉。
                    string replaced = null;   // 相对 Root
                    string backup = null;     // 绝对
                    bool existed = File.Exists(path);
                    // 备份做成之后，失败时才拿它把原件放回去。
                    bool updated = false;

                    try
                    {
                        if (existed)
                        {
                            // The backup name is the replaced folder plus a 32-digit GUID and the
                            // session name, so repeated backups of the same file never collide.
                            replaced = Path.Combine("replaced", Guid.NewGuid().ToString("N") + "-" + s.Name);
                            backup = Path.Combine(Root, replaced);
                            Directory.CreateDirectory(Path.Combine(Root, "replaced"));
                            File.Copy(path, backup);
                            // Set to Normal so a read-only source does not block a later overwrite
                            // or delete of the backup.
                            File.SetAttributes(backup, FileAttributes.Normal);
                            updated = true;
                        }

                        File.Copy(s.File, path, true);

                        // 拷的时候源可能正在被写。对一遍，对不上就不算带过去。
                        var now = ClaudeCodeSession.Read(path);
                        // A copy whose LastActive differs from the source's by 1 ms or more is
                        // treated as failed and rolled back.
                        if (now == null || Math.Abs((now.LastActive - s.LastActive).TotalMilliseconds) >= 1)
                            throw new IOException("changed while copying");
                    }
                    catch
                    {
                        // 复原好、账不记。
                        try { if (updated) File.Copy(backup, path, true); else if (!existed && File.Exists(path)) File.Delete(path); }
                        catch { }
                        // After the rollback the backup is deleted and no entry is added, so the
                        // target is as it was and nothing in the ledger refers to this attempt.
                        try { if (backup != null && File.Exists(backup)) { File.SetAttributes(backup, FileAttributes.Normal); File.Delete(backup); } }
                        catch { }
                        failed++;
                        continue;
                    }

                    entries.Add(new Entry {
                        Name = s.Name, From = from, To = to,
                        Path = Relative(profile, path),
                        LastActive = s.LastActive, Replaced = replaced
                    });
                    n++;
                }

                // The ledger is rewritten only when something was carried; a failure to write it
                // surfaces as storage.
                if (n > 0)
                {
                    try { Write(entries); }
                    catch { throw new ClaudeSessionException("storage"); }
                }
                return n;
            }
        }

        /// <summary>从别的账户目录里给每个会话挑出最新的一份，按来源分批带到 to。
        /// since 有值时，比它更早的会话不带。</summary>
        public int Merge(string to, string profile, IEnumerable<KeyValuePair<string, string>> others, DateTime? since)
        {
            // 同一个会话在几个账户里都有时，只取最新的那一份。
            var best = new Dictionary<string, KeyValuePair<string, ClaudeCodeSession>>(StringComparer.OrdinalIgnoreCase);
            // Each pair in others is an account id and its profile folder; to is compared with the
            // id, not with a folder.
            foreach (var o in others)
            {
                if (o.Key == to) continue; // 目标自己的不用带回
                foreach (var s in ClaudeCodeSession.All(o.Value))
                {
                    // 比 since 早的不带。
                    if (since.HasValue && s.LastActive < since.Value) continue;

                    KeyValuePair<string, ClaudeCodeSession> cur;
                    // Only a strictly newer copy replaces the current pick, so on equal times the
                    // account enumerated first keeps the session. For example, a session active at
                    // 10:00 in one account and 11:00 in another is taken from the second.
                    if (!best.TryGetValue(s.Name, out cur) || cur.Value.LastActive < s.LastActive)
                        best[s.Name] = new KeyValuePair<string, ClaudeCodeSession>(o.Key, s);
                }
            }

            int n = 0;
            int failed;
            // Runs one Carry per source account so each entry records its real From. The failure
            // counts are discarded, while exceptions from Carry, such as not_opened_yet, propagate
            // to the caller.
            foreach (var by in best.Values.GroupBy(p => p.Key))
                n += Carry(by.Select(p => p.Value).ToList(), by.Key, to, profile, out failed);
            return n;
        }

        /// <summary>关门时交回来：时间还是当初带过去的那一份的，删掉并放回原件。
        ///
        /// 台上被删掉或改过的，留着不动。</summary>
        public int Restore(Func<string, string> profile)
        {
            lock (gate)
            {
                int n = 0;
                var entries = Entries;
                var keep = new List<Entry>();
                // Example: original O is replaced by carried copy A, then by B. The second entry's
                // backup holds A and the first entry's holds O. Undoing the second entry first
                // puts A back; its time then matches the first entry, which puts O back.
                entries.Reverse(); // 按登记的反序复原：同一个文件可能被带过不止一次
                foreach (var e in entries)
                {
                    string dir = profile(e.To);
                    // An entry whose account folder cannot be resolved now is kept for a later
                    // run.
                    if (dir == null) { keep.Add(e); continue; }

                    string path = Path.Combine(dir, e.Path);
                    // An entry whose file is gone or changed is skipped and not kept, so it drops
                    // out of the ledger while the file stays as it is.
                    var now = ClaudeCodeSession.Read(path);
                    // 时间和登记时差一毫秒以上，就是后来被改过，留着不动。
                    if (now == null || Math.Abs((now.LastActive - e.LastActive).TotalMilliseconds) >= 1) continue;

                    try
                    {
                        // The backup is copied over the carried copy in place, so if it fails the
                        // carried copy is still there; the exception aborts the loop before the
                        // ledger is cleared, so the backups and their index survive for another attempt.
                        if (e.Replaced != null) File.Copy(Path.Combine(Root, e.Replaced), path, true);
                        else File.Delete(path);
                    }
                    catch
                    {
                        // 没写回去，账本和备份都要留着下次再用——宁可抛出去
                        throw new ClaudeSessionException("storage");
                    }
                    n++;
                }

                // 账本只留下这回找不到目录的条目；一条不剩时才删掉备份目录。
                // 账本写不出去时备份目录保留——账本是记备份的唯一索引，下次还要用。
                try
                {
                    // Reversed back to registration order before writing.
                    keep.Reverse();
                    Write(keep);
                    string backup = Path.Combine(Root, "replaced");
                    // Backups are removed only when no entry remains, because kept entries may
                    // still point into this folder.
                    if (keep.Count == 0 && Directory.Exists(backup)) Directory.Delete(backup, true);
                }
                catch { throw new ClaudeSessionException("storage"); }
                return n;
            }
        }
    }

    /// <summary>
    /// Static helpers that join account data to the ledger and produce the messages shown to the
    /// user.
    /// </summary>
    public static class ClaudeSessionCarry
    {
        /// <summary>换号之后把别的账户里的会话合到当前账户。设置没打开、
        /// 不是当前账户或者目录不在时什么都不做；合并失败不出声，返回 0。</summary>
        public static int AfterSwitch(ClaudeAccounts accounts, string id,
            ClaudeSessionSettings settings, ClaudeSessionLedger ledger)
        {
            // Merges only when unified sessions are enabled and id is the currently selected
            // account.
            if (accounts == null || settings == null || !settings.Unified ||
                ledger == null || id != accounts.List.Current) return 0;

            // Other accounts whose profile folder is unknown on this machine are left out.
            var others = accounts.List.Accounts.Where(o => o.Id != id)
                .Select(o => new KeyValuePair<string, string>(o.Id, accounts.Profile(o.Id)))
                .Where(o => o.Value != null).ToList();
            // A current account with no profile folder does nothing. Any exception from Merge
            // below also returns 0 instead of reaching the caller.
            string to = accounts.Profile(id);
            if (to == null) return 0;

            // 只带库里比目标新的、目标没有的：不照抄全部。
            try { return ledger.Merge(id, to, others, settings.Since); }
            catch { return 0; }
        }

        /// <summary>一个号的 Claude Code 会话，最新的在前；还没打开过 Code 就是空的。</summary>
        public static List<ClaudeCodeSession> Read(string profile)
        {
            return ClaudeCodeSession.All(profile);
        }

        /// <summary>把 from 里挑中的会话带到 to，经过同一本账；回给用户看的一句话。</summary>
        public static string Carry(ClaudeAccounts accounts, string from, string to, List<string> ids)
        {
            string title = accounts.List.Find(to).Title, source = accounts.Profile(from), target = accounts.Profile(to);
            if (source == null || target == null) return "「" + title + "」在这台电脑上还没有登录数据，先切到它打开一次 Claude。";
            // Only sessions whose Id appears in ids are carried; ids that match nothing are
            // ignored.
            var chosen = ClaudeCodeSession.All(source).Where(s => ids.Contains(s.Id)).ToList();
            int n, failed;
            // Uses the standard ledger, so Restore on that ledger undoes these copies along with
            // the rest. A not_opened_yet code gets its own message; any other code, such as
            // storage, gets a retry message.
            try { n = ClaudeSessionLedger.Standard().Carry(chosen, from, to, target, out failed); }
            catch (ClaudeSessionException e)
            {
                return e.Message == "not_opened_yet" ? "「" + title + "」里还没开过 Claude Code，先切到它在 Claude 里点开一次 Code。" : "没能复制，等会儿再试一次。";
            }
            // Zero carried and zero failed means every chosen session was already current in the
            // target.
            return n == 0 && failed == 0 ? "全都已经在「" + title + "」里了，没有改动。" : CarriedText(n, failed, title, "切到这个号后");
        }

        /// <summary>带完之后给用户看的一句话；有没能复制的，补在后面。</summary>
        public static string CarriedText(int n, int failed, string to, string open)
        {
            // The failure note is appended to either sentence, so a run that carried nothing but
            // had failures still reports them.
            string tail = failed > 0 ? "有 " + failed + " 个这会儿没能复制（可能正在用），等会儿再带一次。" : "";
            return n == 0
                ? "「" + to + "」里这些会话已经是最新的，没有改动。" + tail
                : "已把 " + n + " 个会话带到「" + to + "」。" + open + "在左侧 Code 里找到它们，点进去接着聊。" + tail;
        }
    }
}
