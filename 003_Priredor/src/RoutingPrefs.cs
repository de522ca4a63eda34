/*
 * Holds the user's routing choices and saves them as JSON through JavaScriptSerializer in a
 * per-user file, so every public field becomes part of that file. Load checks the line and mode,
 * fills null collections, and falls back to defaults on any failure. Save writes the current
 * object back. RoutingRequest and DirectOn build outgoing values from these fields. EffectiveApps
 * merges the AI apps found on the machine with the manual program paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Priredor
{
    // 用户的路由选择：哪些 AI 应用走代理、哪些网站直连；存下来，下次启动还在。
    public sealed class RoutingPrefs
    {
        public string Line = "residential";
        public string Mode = "global";         // global / full
        public List<string> Apps = new List<string>();
        /// <summary>
        /// Null means all catalog apps. SetTarget changes this to an explicit list the first time
        /// an app is turned off.
        /// </summary>
        public List<string> AIApps;            // null = 全部已识别的 AI 应用
        public List<string> DirectApps = new List<string>();
        public Dictionary<string, long> DirectDismissed = new Dictionary<string, long>();
        public List<string> DirectOff = new List<string>();
        public Dictionary<string, long> DirectHinted = new Dictionary<string, long>();
        public List<string> DirectList = new List<string>();
        public Dictionary<string, string> ProxyChoice = new Dictionary<string, string>();
        public bool DirectCorp;

        /// <summary>
        /// DirectList is written with its namespace because the field of the same name hides the
        /// type. Entries that fail validation are dropped, at most 100 are kept, and the key is
        /// left out when none remain.
        /// </summary>
        public Dictionary<string, object> RoutingRequest(string[] apps, string[] aiDomains)
        {
            var request = new Dictionary<string, object>
            {
                { "mode", Mode }, { "apps", apps }, { "ai_domains", aiDomains }
            };
            string[] direct = (DirectList ?? new List<string>())
                .Where(Priredor.DirectList.Valid).Take(100).ToArray();
            if (direct.Length > 0) request["direct_list"] = direct;
            return request;
        }

        /// <summary>
        /// Drops blank entries and those in DirectOff, ignoring case, and keeps one copy of each.
        /// </summary>
        public List<string> DirectOn()
        {
            var off = DirectOff ?? new List<string>();
            return (DirectApps ?? new List<string>())
                .Where(app => !string.IsNullOrWhiteSpace(app)
                    && !off.Contains(app, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// One row of the app picker: "ai" turns a recognised AI app on or off (the first one
        /// turned off makes the list explicit), "path" adds or removes a manual program.
        /// </summary>
        public void SetTarget(string kind, string id, bool on)
        {
            if (kind == "ai")
            {
                // Turning on while the list is null changes nothing, because null already means
                // every app is on.
                if (AIApps == null && !on) AIApps = KnownAIApps.Catalog.Select(a => a.Id).ToList();
                if (AIApps == null) return;
                // Removing before adding prevents duplicates. A re-enabled id moves to the end.
                AIApps.Remove(id);
                if (on) AIApps.Add(id);
                return;
            }
            // Every kind other than "ai" removes the path, ignoring case, but only "path" adds it
            // back.
            Apps.RemoveAll(p => string.Equals(p, id, StringComparison.OrdinalIgnoreCase));
            if (on && kind == "path") Apps.Add(id);
        }

        public bool UsesAIApp(string id)
        {
            return AIApps == null || AIApps.Contains(id);
        }

        public string[] EffectiveApps(List<KnownAIApps.Found> installed = null)
        {
            var paths = new List<string>();
            // When no list is passed, this scans the machine. Detected AI apps come first, so they
            // win under the 32-path cap.
            foreach (var found in installed ?? KnownAIApps.Installed())
                if (UsesAIApp(found.App.Id)) paths.Add(found.Path);
            foreach (var app in Apps)
                if (!paths.Contains(app, StringComparer.OrdinalIgnoreCase)) paths.Add(app);
            return paths.Take(32).ToArray();
        }

        public static string DefaultPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Priredor", "prefs.json");
            }
        }

        public static RoutingPrefs Load(string path = null)
        {
            path = path ?? DefaultPath;
            try
            {
                if (File.Exists(path))
                {
                    var p = new JavaScriptSerializer().Deserialize<RoutingPrefs>(File.ReadAllText(path, Encoding.UTF8));
                    // Only a known line with mode ai, global or full is accepted. Anything else,
                    // or any read or parse error, gives defaults.
                    if (p != null && ServerLines.IsKnown(p.Line)
                        && (p.Mode == "ai" || p.Mode == "global" || p.Mode == "full"))
                    {
                        // Mode "ai" is stored as "global".
                        if (p.Mode == "ai") p.Mode = "global";
                        // The serializer can leave collections null. AIApps is left as it is,
                        // because null has a meaning there.
                        p.Apps = p.Apps ?? new List<string>();
                        p.DirectApps = p.DirectApps ?? new List<string>();
                        p.DirectDismissed = p.DirectDismissed ?? new Dictionary<string, long>();
                        p.DirectOff = p.DirectOff ?? new List<string>();
                        p.DirectHinted = p.DirectHinted ?? new Dictionary<string, long>();
                        p.DirectList = p.DirectList ?? new List<string>();
                        p.ProxyChoice = p.ProxyChoice ?? new Dictionary<string, string>();
                        return p;
                    }
                }
            }
            catch { }
            return new RoutingPrefs();
        }

        /// <summary>
        /// Creates the folder first. Write errors are not caught here and reach the caller.
        /// </summary>
        public void Save(string path = null)
        {
            path = path ?? DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }
    }
}
