/*
 * Sends pause, resume and scan requests through CleanupCall and post-processes the ProxyResult
 * each returns. A null result or one with ok false goes back to the caller without further work,
 * except that pause still logs each id. After a successful pause, or a resume with at least one
 * resumed id, internet settings are refreshed and any exception from that refresh is ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Priredor {
    public sealed partial class Connection {

        public async Task<ProxyResult> ProxyPause(string[] ids) {
            var result = await CleanupCall(new { op = "proxy_pause", ids = ids });
            // Example: ids a,b with left [{id:b, reason:x}] log "pause a ok" and "pause b left x".
            // A null result logs no_service and ok false logs the error.
            foreach (var id in ids) Log.Append("proxies", "pause " + id + (result==null?" no_service":!result.ok?" "+result.error:(result.left??new ProxyLeft[0]).Any(l=>l.id==id)?" left "+(result.left??new ProxyLeft[0]).First(l=>l.id==id).reason:" ok"));
            if (result != null && result.ok) { try { EnvCheck.RefreshInternetSettings(); } catch { } }
            return result;
        }
        public async Task<ProxyResult> ProxyResume() {
            string sid=null; IProxyHost host=null;
            var result = await CleanupCall(new { op = "proxy_resume" });
            if (result == null || !result.ok) return result;
            foreach (var id in result.resumed ?? new string[0]) Log.Append("proxies", "resume " + id + " ok");
            foreach (var l in result.left ?? new ProxyLeft[0]) Log.Append("proxies", "resume " + l.id + " left " + l.reason);
            if ((result.resumed ?? new string[0]).Length > 0) { try { EnvCheck.RefreshInternetSettings(); } catch { } }
            sid = UserSid(); host = ProxyHost();
            foreach (var path in result.relaunch ?? new string[0]) {
                // A path is started only if LaunchOk accepts it for at least one catalog product.
                // Otherwise it is logged and skipped.
                if (!ProxySoftwareCatalog.Products.Any(p => ProxyFinder.LaunchOk(host, p.Id, path, sid))) { Log.Append("proxies", "relaunch refused"); continue; }
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = System.IO.Path.GetDirectoryName(path) }); }
                catch (Exception e) { Log.Append("proxies", "relaunch " + e.GetType().Name); }
            }
            return result;
        }

        public async Task<ProxyResult> ProxyScan() {
            var r = await CleanupCall(new { op = "proxy_scan" });
            if (r == null || !r.ok) return r;
            try {
                var user = await Task.Run(() => UserCleaner.Scan(UserSid()));
                var found = (r.found ?? new ProxyFoundItem[0]).ToList();
                var rec = user.records ?? new ProxyRecordInfo[0];
                // Only restorable records whose id is not already in found are added, with empty
                // parts. Any failure in the user scan keeps the service's found list.
                foreach (var record in rec.Where(x => x.restorable)) {
                    if (!found.Any(f => f.id == record.id)) found.Add(new ProxyFoundItem { id = record.id, cleared = record.at, parts = new Dictionary<string, object>(), unverified = new string[0] });
                }
                r.found = found.ToArray();
            } catch { }
            // Stored only for an ok result, because failures returned earlier.
            LastProxyScan = r;
            return r;
        }
    }
}
