/*
 * Defines the plain request and reply shapes for the VPN backend, plus helpers that shrink data
 * before it goes into a reply. DirectStatus.Of reduces a DirectPlan to short display values, and
 * LogReply.Of trims log text so the whole serialized reply stays within a byte budget. The No*
 * classes satisfy the watcher, update-failsafe and timezone interfaces without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Priredor {
    public sealed class Caller { public string Sid; public bool Interactive; public bool Administrator; }
    public sealed class VpnRequest {
        public string op, private_key, session_id, expires_at, zone;
        public string payload, signature, payload2, signature2;
        public TunnelSettings settings; public Routing routing; public int? down_mbps; public bool? abroad;
        public DirectRequest direct;
        public string[] ids; public string token, record;
    }
    public sealed class DirectRequest {
        public string[] apps, pac_block, pac_deny;
        public bool corp; public bool? office_lan;
    }
    public class VpnReply {
        /// <summary>
        /// A reply counts as successful unless ok is set to false; transport and probe_note start
        /// as empty strings, not null.
        /// </summary>
        public bool ok = true;
        public string state, session_id, error, lease_expires_at;
        public List<Dictionary<string, object>> transport_events;
        public string released, transport = "", probe_note = "";
        public bool protection_active, handshake_verified;
        public string[] proxies; public string verified_at; public bool relayed;
    }
    public sealed class DirectReply : VpnReply {
        public DirectStatus direct;
    }
    public sealed class DirectCorp { public string name; public bool full; }
    public sealed class DirectStatus {
        public DirectCorp[] corp;
        public int pac_blocked;
        public string[] denied;
        public bool corp_held;
        /// <summary>
        /// Null lists are read as empty and null adapters are skipped, so a bare DirectPlan yields
        /// empty arrays and zero. PAC block entries are reported only as a count.
        /// </summary>
        public static DirectStatus Of(DirectPlan d, bool held = false) {
            return new DirectStatus(){
                corp_held = held,
                corp = (d.Corp ?? new List<CorpAdapter>()).Where(c => c != null)
                    .Select(c => new DirectCorp(){ name = Cut(c.Name), full = c.Full }).ToArray(),
                pac_blocked = (d.PacBlock ?? new string[0]).Length,
                denied = (d.PacDeny ?? new string[0]).Select(x => { try { return Cut(System.IO.Path.GetFileName(x)); } catch { return ""; } })
                    .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            };
        }
        static string Cut(string s) { s = s ?? ""; return s.Length > 64 ? s.Substring(0, 64) : s; }
    }
    public sealed class LogReply : VpnReply {
        public const int Budget = 15000;
        public string log;
        public static LogReply Of(string text, string state = "install_log") {
            var r = new LogReply(){ state = state, log = text ?? "" };
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer(){ MaxJsonLength = 65536 };
            // Keeping the tail keeps the end of the log: 20000 characters become the last 15000.
            if (r.log.Length > Budget) r.log = r.log.Substring(r.log.Length - Budget);
            // The limit applies to the whole serialized reply, not just the log. Each pass drops
            // the first eighth, at least one character, so 15000 characters become 13125. The log
            // may end up empty.
            while (r.log.Length > 0 && System.Text.Encoding.UTF8.GetByteCount(ser.Serialize(r)) > Budget)
                r.log = r.log.Substring(Math.Max(1, r.log.Length / 8));
            return r;
        }
    }
    /// <summary>
    /// Reports every app as running and every launch as successful, and ignores notifications.
    /// </summary>
    public sealed class NoAppWatcher : IAppWatcher { public bool Running(string sid) { return true; } public bool Launch(string sid) { return true; } public void Notify(string sid, string text) {} }
    public sealed class NoUpdateFailsafe : IUpdateFailsafe { public void Arm(System.DateTime at) {} public void Disarm() {} }
    public sealed class NoTimezone : ITimezone { public void Apply(string iana) {} public void Restore() {} }
}
