/*
 * Handles proxy cleanup, record listing, restore and a one-line diagnostic by combining a cleanup
 * service reached through CleanupCall with in-process work by UserCleaner. ProxyClean asks the
 * service first, cleans in-process only the ids the service did not report as in use, merges both
 * results, logs each id and stores what remains in LastProxyLeft. ProxyDiagLine reads
 * LastProxyScan and LastProxyLeft, so it reflects the latest scan and clean.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Priredor {
    public sealed partial class Connection {
        public async Task<ProxyResult> ProxyClean(string[] ids, string token) {
            ProxyResult cl = await CleanupCall(new { action = "proxy_clean", ids, token });
            // A null result (logged as no_service) or a failed call returns at once, so no
            // in-process cleaning runs.
            if (cl == null || !cl.ok) { Log.Append("proxies", "clean " + string.Join(",", ids) + " " + (cl == null ? "no_service" : cl.error)); return cl; }
            ProxyResult user = null;
            string sid = UserSid();
            try {
                // This query is lazy and is re-evaluated for each id tested on the next line.
                var wrote = (cl.left ?? new ProxyLeft[0]).Where(l => l.reason == "in_use").Select(l => l.id);
                var go = ids.Where(x => !wrote.Contains(x)).ToArray();
                if (go.Length > 0) user = await Task.Run(() => UserCleaner.Clean(go, null, sid));
            } catch (Exception x) { Log.Append("proxies", "clean user folders " + x.GetType().Name); }
            if (user != null) {
                cl.cleaned = (cl.cleaned ?? new ProxyCleaned[0]).Concat(user.cleaned ?? new ProxyCleaned[0]).ToArray();
                // User entries whose id the service already left are dropped, so the service's
                // reason is kept for that id.
                cl.left = (cl.left ?? new ProxyLeft[0]).Concat((user.left ?? new ProxyLeft[0]).Where(l => !(cl.left ?? new ProxyLeft[0]).Any(x => x.id == l.id))).ToArray();
                cl.ask = (cl.ask ?? new ProxyAsk[0]).Concat(user.ask ?? new ProxyAsk[0]).ToArray();
            }
            foreach (string id in ids) {
                ProxyLeft l = (cl.left ?? new ProxyLeft[0]).FirstOrDefault(x => x.id == id);
                ProxyAsk a = (cl.ask ?? new ProxyAsk[0]).FirstOrDefault(x => x.id == id);
                // When an id is both left and asked, the log shows only the left reason.
                Log.Append("proxies", "clean " + id + (l != null ? " left " + l.reason : a != null ? " ask " + a.what : " ok"));
            }
            // Ask entries are folded in as left entries, with what used as the reason.
            LastProxyLeft = (cl.left ?? new ProxyLeft[0]).Concat((cl.ask ?? new ProxyAsk[0]).Select(a => new ProxyLeft { id = a.id, reason = a.what })).ToList();
            try { EnvCheck.RefreshInternetSettings(); } catch { }
            return cl;
        }

        public async Task<List<ProxyRecordInfo>> ProxyRecords() {
            var list = new List<ProxyRecordInfo>();
            var r = await CleanupCall(new { action = "proxy_records" });
            if (r != null && r.ok && r.records != null) list.AddRange(r.records);
            try {
                var user = await Task.Run(() => UserCleaner.Records());
                if (user.records != null) list.AddRange(user.records);
            } catch { }
            // Either source may fail or be empty. The list returned is whatever was gathered,
            // sorted by record string descending.
            return list.OrderByDescending(x => x.record, StringComparer.Ordinal).ToList();
        }

        public async Task<ProxyResult> ProxyRestore(string record) {
            bool admin = false;
            // Records listed by UserCleaner are restored in-process. All others, including when
            // listing throws, go to the service.
            try { admin = (UserCleaner.Records().records ?? new ProxyRecordInfo[0]).Any(x => x.record == record); } catch { }
            ProxyResult r;
            if (!admin) {
                r = await CleanupCall(new { action = "proxy_restore", record });
            } else {
                try {
                    r = await Task.Run(() => UserCleaner.Restore(record));
                } catch (Exception x) {
                    r = new ProxyResult { ok = false, error = x.Message };
                }
            }
            // Left entries are logged as step:reason pairs.
            Log.Append("proxies", "restore " + record + (r != null ? (r.ok ? ((r.left ?? new ProxyLeft[0]).Length > 0 ? " left " + string.Join(",", (r.left ?? new ProxyLeft[0]).Select(l => l.step + ":" + l.reason)) : " ok") : " " + r.error) : " no_service"));
            return r;
        }

        public async Task<string> ProxyDiagLine() {
            try {
                // A cached scan is reused. ProxyScan runs only when none is cached.
                ProxyResult scan = LastProxyScan ?? await ProxyScan();
                List<ProxyRecordInfo> recs = await ProxyRecords();
                // Any exception in scan, records or formatting yields an empty string.
                return ProxyDiag.Line(scan == null || scan.found == null ? new List<ProxyFoundItem>() : scan.found.ToList(), recs, LastProxyLeft);
            } catch { return ""; }
        }
    }
}
