using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Priredor {
    public sealed partial class Connection {
        readonly HashSet<string> proxyWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 代理清理（proxy_scan/records/pause/resume/clean/restore）走服务的管道；服务不在时返回 null。
        async Task<ProxyResult> CleanupCall(object request) {
            try {
                // Any exception, including one from the call itself, is logged and becomes null. A
                // call that returns with OK false still yields a result.
                HelperResult r = await Task.Run(() => vpn.Call(request));
                var json = new JavaScriptSerializer();
                // Data is mapped onto ProxyResult by a serialize/deserialize round trip; null Data
                // gives an empty result.
                ProxyResult result = json.Deserialize<ProxyResult>(json.Serialize(r.Data)) ?? new ProxyResult();
                result.ok = r.OK;
                result.error = r.Error;
                return result;
            } catch (Exception e) { Log.Append("proxies", "service " + e.GetType().Name); return null; }
        }

        // 这次运行里是否已经为这个代理软件提醒过；第一次问时记下。
        public bool ProxyWarnedBefore(string id) {
            // Add returns false when the id is already present. Null ids share the "" entry.
            lock (proxyWarned) return !proxyWarned.Add(id ?? "");
        }
    }
}
