/*
 * Turns proxy-cleanup requests from the wire into calls on a ProxyCleaner and wraps each
 * ProxyResult as a ProxyReply tagged with state "proxy". Handle checks the caller first, then
 * rejects any field that does not belong to the operation, and only then dispatches by op name.
 */
using System;

namespace Priredor {
    public sealed class ProxyReply : VpnReply {
        public ProxyFoundItem[] found;
        public string token;
        public string[] paused;
        public string[] resumed;
        public string[] relaunch;
        public string[] restored;
        public ProxyLeft[] left;
        public ProxyCleaned[] cleaned;
        public ProxyAsk[] ask;
        public ProxyRecordInfo[] records;

        /// <summary>
        /// Copies every result field across one to one and sets the state tag.
        /// </summary>
        public static ProxyReply Of(ProxyResult r) {
            return new ProxyReply {
                ok = r.ok, error = r.error, state = "proxy",
                found = r.found, token = r.token, paused = r.paused,
                resumed = r.resumed, relaunch = r.relaunch,
                restored = r.restored, left = r.left, cleaned = r.cleaned,
                ask = r.ask, records = r.records
            };
        }
    }

    public static class ProxyOps {
        public static VpnReply Handle(ProxyCleaner cleaner, VpnRequest r, Caller caller) {
            if (r == null || caller == null || string.IsNullOrEmpty(caller.Sid))
                throw new ArgumentException("unauthorized_caller");
            // Interactive callers may run any operation. A non-interactive caller must be an
            // administrator and is limited to the read-only proxy_scan and proxy_records.
            bool read = r.op == "proxy_scan" || r.op == "proxy_records";
            if (!caller.Interactive && !(read && caller.Administrator))
                throw new ArgumentException("unauthorized_caller");
            if (r.private_key != null || r.session_id != null || r.expires_at != null ||
                r.settings != null || r.routing != null || r.zone != null || r.payload != null ||
                r.signature != null || r.down_mbps != null || r.direct != null)
                throw new ArgumentException("unexpected_fields");
            // Each operation may carry only the fields that belong to it.
            if ((r.ids != null) != (r.op == "proxy_pause" || r.op == "proxy_clean") ||
                (r.token != null && r.op != "proxy_clean") ||
                (r.record != null) != (r.op == "proxy_restore"))
                throw new ArgumentException("unexpected_fields");
            // Availability is checked only after validation, so a malformed or unauthorized
            // request is rejected the same way whether or not a cleaner exists.
            if (cleaner == null)
                throw new InvalidOperationException("proxy_cleanup_unavailable");
            ProxyResult result;
            // An unknown op gets past the field checks only when ids, token and record are all
            // absent, and it then lands in default. Scan, Pause and Clean receive the caller's
            // SID; Records, Resume and Restore do not.
            switch (r.op) {
                case "proxy_scan":    result = cleaner.Scan(caller.Sid); break;
                case "proxy_records": result = cleaner.Records(); break;
                case "proxy_pause":   result = cleaner.Pause(r.ids, caller.Sid); break;
                case "proxy_resume":  result = cleaner.Resume(); break;
                case "proxy_clean":   result = cleaner.Clean(r.ids, r.token, caller.Sid); break;
                case "proxy_restore": result = cleaner.Restore(r.record); break;
                default: throw new ArgumentException("unknown_operation");
            }
            return ProxyReply.Of(result);
        }
    }
}
