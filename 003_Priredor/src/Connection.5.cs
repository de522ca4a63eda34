using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Priredor {
    public sealed partial class Connection {

        public async Task<ProxyResult> CleanCheckAsync(string[] ids, string token) {
            var r = await CleanupCall(new { op = "proxy_clean", ids = ids, dialog = token });
            // On no service or a failed call, the user sweep and the settings refresh are skipped,
            // and null may be returned.
            if (r == null || !r.ok) {
                Log.Append("proxies", "clean " + string.Join(",", ids) + " " + (r == null ? "no_service" : r.error));
                return r;
            }
            // user-folder sweep runs here
            ProxyResult userSweep = null;
            var sid = UserSid();
            try {
                // Ids the service left as "in_use" are skipped in the user-folder sweep; any other
                // left reason is still swept.
                var left = (r.left ?? new ProxyLeft[0]).Where(l => l.reason == "in_use").Select(l => l.id);
                var go = ids.Where(id => !left.Contains(id)).ToArray();
                if (go.Length > 0) userSweep = await Task.Run(() => UserCleaner.Clean(go, null, sid));
            } catch (Exception e) { Log.Append("proxies", "clean user folders " + e.GetType().Name); }
            if (userSweep != null) {
                r.cleaned = (r.cleaned ?? new ProxyCleaned[0]).Concat(userSweep.cleaned ?? new ProxyCleaned[0]).ToArray();
                // A left entry from the user sweep is added only when the service has none for
                // that id, so each id appears once and the service's reason wins.
                r.left = (r.left ?? new ProxyLeft[0]).Concat((userSweep.left ?? new ProxyLeft[0])
                    .Where(x => !(r.left ?? new ProxyLeft[0]).Any(l => l.id == x.id))).ToArray();
                r.ask = (r.ask ?? new ProxyAsk[0]).Concat(userSweep.ask ?? new ProxyAsk[0]).ToArray();
            }
            foreach (var id in ids) {
                var l = (r.left ?? new ProxyLeft[0]).FirstOrDefault(x => x.id == id);
                var g = (r.ask ?? new ProxyAsk[0]).FirstOrDefault(x => x.id == id);
                // Left takes precedence over ask in the log, and an id in neither logs ok.
                Log.Append("proxies", "clean " + id + (l != null ? " left " + l.reason : g != null ? " ask " + g.what : " ok"));
            }
            // Ask entries are folded in as left entries, with their what as the reason.
            LastProxyLeft = (r.left ?? new ProxyLeft[0]).Concat((r.ask ?? new ProxyAsk[0]).Select(a => new ProxyLeft { id = a.id, reason = a.what })).ToList();
            try { EnvCheck.RefreshInternetSettings(); } catch { }
            return r;
        }

        public async Task<ProxyResult> ProxyPauseAsync(string[] ids) {
            var result = await CleanupCall(new { op = "proxy_pause", ids = ids });
            foreach (var id in ids) Log.Append("proxies", "pause " + id + (result==null?" no_service":!result.ok?" "+result.error:(result.left??new ProxyLeft[0]).Any(l=>l.id==id)?" left "+(result.left??new ProxyLeft[0]).First(l=>l.id==id).reason:" ok"));
            if (result != null && result.ok) { try { EnvCheck.RefreshInternetSettings(); } catch { } }
            return result;
        }
        public async Task<ProxyResult> ProxyResumeAsync() {
            string sid=null; IProxyHost host=null;
            var result = await CleanupCall(new { op = "proxy_resume" });
            if (result == null || !result.ok) return result;
            foreach (var id in result.resumed ?? new string[0]) Log.Append("proxies", "resume " + id + " ok");
            foreach (var l in result.left ?? new ProxyLeft[0]) Log.Append("proxies", "resume " + l.id + " left " + l.reason);
            if ((result.resumed ?? new string[0]).Length > 0) { try { EnvCheck.RefreshInternetSettings(); } catch { } }
            sid = UserSid(); host = ProxyHost();
            foreach (var path in result.relaunch ?? new string[0]) {
                // A path is relaunched only if some catalog product approves it for this host and
                // user.
                if (!ProxySoftwareCatalog.Products.Any(p => ProxyFinder.LaunchOk(host, p.Id, path, sid))) { Log.Append("proxies", "relaunch refused"); continue; }
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = System.IO.Path.GetDirectoryName(path) }); }
                catch (Exception e) { Log.Append("proxies", "relaunch " + e.GetType().Name); }
            }
            return result;
        }

        public async Task<List<ProxyRecordInfo>> ProxyRecordsAsync() {
            var records = new List<ProxyRecordInfo>();
            var service = await CleanupCall(new { op = "proxy_records" });
            if (service != null && service.ok && service.records != null) records.AddRange(service.records);
            try { var user = await Task.Run(UserCleaner.List); if (user.records != null) records.AddRange(user.records); } catch { }
            // Service and user records are merged and sorted on the at text, ordinal and
            // descending.
            return records.OrderByDescending(x => x.at, StringComparer.Ordinal).ToList();
        }
        public async Task<ProxyResult> RestoreRecordAsync(string record) {
            var service = await CleanupCall(new ProxyRestoreReq { record = record });
            // Falls back to the user-folder restore when the service is missing or fails.
            return service != null && service.ok ? service : await Task.Run(() => UserCleaner.Restore(record));
        }

        public async Task<ProxyResult> ProxyScanAsync() {
            var r = await CleanupCall(new { op = "proxy_scan" });
            if (r == null || !r.ok) return r;
            // If the user-folder scan fails, the service result is still kept and returned.
            try {
                var user = await Task.Run(UserFolderScan);
                var found = (r.found ?? new ProxyFoundItem[0]).ToList();
                var rec = user.records ?? new ProxyRecordInfo[0];
                // Only active user records whose id the service did not already report are added,
                // with empty parts and unverified lists.
                foreach (var record in rec.Where(x => x.status == "active")) {
                    if (!found.Any(f => f.id == record.id)) found.Add(new ProxyFoundItem { id = record.id, cleared = record.at, parts = new Dictionary<string, object>(), unverified = new string[0] });
                }
                r.found = found.ToArray();
            } catch { }
            LastProxyScan = r;
            return r;
        }
    }
}
