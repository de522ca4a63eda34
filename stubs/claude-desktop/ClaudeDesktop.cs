// Stand-in for Claude Desktop (claude.exe), the outside program whose profile folder the client's
// Claude tab moves between accounts. Installed as %LOCALAPPDATA%\AnthropicClaude\claude.exe (the
// README's start copies it there), it keeps its profile where the client looks for it,
// %APPDATA%\Claude ($APPDATA when set, else Mono's folder for it, $HOME/.config): a Chromium
// cookie database, Network\Cookies, and the account's email in
// IndexedDB\https_claude.ai_0.indexeddb.leveldb. Started signed out, it signs in as the first
// email queued in $WINSTATE/claude-sign-in (one per line; the line is taken), which is how a
// person signing in is played. It runs until it is ended. Copied as chrome.exe it is the browser
// of the Claude tab's web windows, each on a user-data folder of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ClaudeDesktopStandIn {
    static class Program {
        static void Main(string[] args) {
            string appData = Environment.GetEnvironmentVariable("APPDATA");
            string profile = Path.Combine(string.IsNullOrEmpty(appData) ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) : appData, "Claude");
            // As the browser of the web windows (chrome.exe --user-data-dir=FOLDER --app=URL): the
            // profile is FOLDER\Default.
            var dataDir = args.FirstOrDefault(a => a.StartsWith("--user-data-dir="));
            if (dataDir != null) profile = Path.Combine(dataDir.Substring(16).Trim('"'), "Default");
            string cookies = Path.Combine(profile, "Network", "Cookies");
            Directory.CreateDirectory(Path.GetDirectoryName(cookies));
            Priredor.Sqlite.Exec(cookies, "create table if not exists cookies(host_key text, name text, value text, expires_utc integer)");
            long now = (DateTime.UtcNow - new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10; // Chromium's cookie time
            if (Priredor.Sqlite.Scalar(cookies, "select count(*) from cookies where name='sessionKey' and expires_utc>" + now) == 0) {
                string email = NextSignIn();
                if (email != null) {
                    long expires = now + 30L * 24 * 3600 * 1000000;
                    Priredor.Sqlite.Exec(cookies, "delete from cookies where name='sessionKey'",
                        "insert into cookies values('.claude.ai','sessionKey','sk-standin', " + expires + ")");
                    var db = Directory.CreateDirectory(Path.Combine(profile, "IndexedDB", "https_claude.ai_0.indexeddb.leveldb"));
                    File.WriteAllText(Path.Combine(db.FullName, "000003.log"), "{\"account\":{\"email_address\":\"" + email + "\"}}");
                }
            }
            // Like the real app, it holds a file of its profile open while it runs.
            using (new FileStream(Path.Combine(profile, "lockfile"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                Thread.Sleep(Timeout.Infinite);
        }

        static string NextSignIn() {
            var state = Environment.GetEnvironmentVariable("WINSTATE");
            var queue = string.IsNullOrEmpty(state) ? null : Path.Combine(state, "claude-sign-in");
            if (queue == null || !File.Exists(queue)) return null;
            var lines = File.ReadAllLines(queue).Where(l => l.Trim().Length > 0).ToList();
            if (lines.Count == 0) return null;
            File.WriteAllLines(queue, lines.Skip(1));
            return lines[0].Trim();
        }
    }
}
