/*
 * Finds which apps from a fixed catalog are installed on this machine and gives one executable
 * path for each. An app is found first by a fixed path under local application data. If that fails
 * and the app has a store prefix, it is found through store alias folders and the paths of running
 * processes. The parameterless Installed reads the real file system and process list, then hands
 * the results to the overload that takes injected functions. PackageMain then narrows a store
 * candidate to its package's main executable.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Priredor
{
    // 桌面上已经装了的 AI 应用，识别出来后可以加入路由方式里。
    public static class KnownAIApps
    {
        public sealed class App
        {
            public string Id, Name;
            public string StorePrefix;   // 微软商店版的目录名开头
            public string[] Relative;    // 常规安装:相对于本地应用数据目录
        }
        public sealed class Found
        {
            public App App;
            public string Path;
        }

        /// <summary>
        /// Results follow this order, and each entry gives at most one result.
        /// </summary>
        public static readonly App[] Catalog = new[] {
            new App { Id = "claude", Name = "Claude", StorePrefix = "Claude_",
                      Relative = new[] { @"AnthropicClaude\claude.exe" } },
            new App { Id = "chatgpt", Name = "ChatGPT", StorePrefix = "OpenAI.ChatGPT",
                      Relative = new string[0] },
            new App { Id = "codex", Name = "Codex", StorePrefix = "OpenAI.Codex",
                      Relative = new string[0] },
            new App { Id = "cursor", Name = "Cursor",
                      Relative = new[] { @"Programs\cursor\Cursor.exe" } },
            new App { Id = "windsurf", Name = "Windsurf",
                      Relative = new[] { @"Programs\Windsurf\Windsurf.exe" } },
            new App { Id = "trae", Name = "Trae",
                      Relative = new[] { @"Programs\Trae\Trae.exe" } },
            new App { Id = "perplexity", Name = "Perplexity",
                      Relative = new[] { @"Programs\Perplexity\Perplexity.exe" } }
        };

        public static List<Found> Installed()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var windowsApps = Path.Combine(local, "Microsoft", "WindowsApps");
            // A missing alias directory gives an empty list, so only fixed paths and running
            // processes count.
            var aliases = Directory.Exists(windowsApps) ? Directory.GetDirectories(windowsApps)
                                                        : new string[0];
            return Installed(local, aliases,
                (dir) => { try { return Directory.GetFiles(dir, "*.exe"); } catch { return new string[0]; } },
                AppAlias.Resolve, File.Exists,
                // 本来就开着的 AI 应用也属于"已装"。
                RunningApps.List().Select(r => r.Path).ToList());
        }

        // 依赖全注入的核心:纯字符串判断，可以拿合成数据测。商店版有两个来源:
        //   1. 商店别名目录头上的包名
        //   2. 正在跑的实例的路径
        public static List<Found> Installed(string local, string[] aliasFolders,
            Func<string, string[]> exes, Func<string, string> resolve, Func<string, bool> exists,
            List<string> running)
        {
            var found = new List<Found>();
            foreach (var app in Catalog)
            {
                // Takes the first relative path that exists. An empty Relative array gives null
                // here.
                string r = app.Relative.Select(p => Path.Combine(local, p)).FirstOrDefault(exists);
                if (r == null && app.StorePrefix != null)
                {
                    // Candidates are executables in alias folders whose names start with the
                    // prefix, resolved to targets, plus every running path. Each must sit under a
                    // matching WindowsApps package and exist. The one with the fewest separators
                    // wins, and then the shortest.
                    var viaAlias = aliasFolders.Where(f => Path.GetFileName(f)
                            .StartsWith(app.StorePrefix, StringComparison.OrdinalIgnoreCase))
                        .SelectMany(exes)
                        .Select(resolve)
                        .Concat(running)
                        .Where(t => t != null && StorePackage(t, app.StorePrefix) && exists(t))
                        .OrderBy(t => t.Count(c => c == Path.DirectorySeparatorChar))
                        .ThenBy(t => t.Length)
                        .Select(t => PackageMain(t, app.Name, exists, exes))
                        .FirstOrDefault();
                    if (viaAlias != null) r = viaAlias;
                }
                if (r != null) found.Add(new Found { App = app, Path = r });
            }
            return found;
        }

        // 先在 app\ 与包目录下找同名主程序，找不到就取目录里第一个存在的 exe。
        static string PackageMain(string target, string name, Func<string, bool> exists,
            Func<string, IEnumerable<string>> exes)
        {
            // Cuts the path just after the package folder, so "...\WindowsApps\Pkg_1\app\X.exe"
            // gives the package root "...\WindowsApps\Pkg_1".
            int at = target.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return target;
            int end = target.IndexOf('\\', at + @"\WindowsApps\".Length);
            if (end < 0) return target;
            string pkg = target.Substring(0, end);
            // Order: app\<Name>.exe, any existing exe in app, <Name>.exe at the root, then any
            // existing exe at the root. If none of these exists, the input path is kept.
            foreach (var dir in new[] { Path.Combine(pkg, "app"), pkg })
            {
                string direct = Path.Combine(dir, name + ".exe");
                if (exists(direct)) return direct;
                string any = exes(dir).FirstOrDefault(exists);
                if (any != null) return any;
            }
            return target;
        }

        /// <summary>
        /// True only when the folder right after \WindowsApps\ starts with the prefix, ignoring
        /// case.
        /// </summary>
        static bool StorePackage(string path, string prefix)
        {
            int at = path.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase);
            return at >= 0 && path.Substring(at + @"\WindowsApps\".Length).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
