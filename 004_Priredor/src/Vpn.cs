/*
 * Declares the message types for a VPN control channel: VpnRequest carries an operation name and
 * its optional arguments, while VpnReply and its subclasses carry the outcome. DirectStatus.Of
 * turns a DirectPlan into a short summary with names clipped to 64 characters. LogReply.Of
 * shortens a log until its serialized reply fits a 15000-byte budget. Three classes implement the
 * watcher, failsafe and timezone interfaces with methods that do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

using System.Security.Cryptography;

namespace Priredor {
    public sealed class Caller { public string Sid; public bool Interactive, Administrator; }

    public sealed class VpnRequest {
        public string op;
        public string private_key;
        public string session_id;
        public string expires_at;
        public string zone;
        public string payload;
        public string signature;
        public TunnelSettings settings;
        public Routing routing;
        public int? down_mbps;
        public DirectRequest direct;
        public string[] ids;
        public string token;
        public string record;
    }

    public sealed class DirectRequest
    {
        public string[] apps;
        public string[] pac_block;
        public string[] pac_deny;
        public bool corp;
        public bool? office_lan;
    }

    public class VpnReply
    {
        public bool ok = true;
        public string transport = "", state, session_id, error, lease_expires_at,
            released;
        public string probe_note = "";
        public bool protection_active;
        public bool handshake_verified;
        public string[] proxies;
        public string verified_at;
        public bool relayed;
    }

    public sealed class DirectReply : VpnReply
    {
        public DirectStatus direct;
    }

    public sealed class DirectCorp
    {
        public string name;
        public bool full;
    }

    public sealed class DirectStatus
    {
        public DirectCorp[] corp;
        public int pac_blocked;
        public string[] denied;
        public bool corp_held;

        /// <summary>
        /// A null list counts as empty and null adapters are dropped. Denied entries shrink to file
        /// names, and any path that throws becomes "" and is removed. Duplicates are removed
        /// ignoring case, so "C:\a\x.exe" and "D:\X.EXE" yield one entry, "x.exe".
        /// </summary>
        public static DirectStatus Of(DirectPlan d, bool held = false)
        {
            return new DirectStatus {
                corp_held = held,
                corp = (d.Corp ?? new List<CorpAdapter>()).Where(c => c != null)
                    .Select(c => new DirectCorp { name = Cut(c.Name), full = c.Full }).ToArray(),
                pac_blocked = (d.PacBlock ?? new string[0]).Length,
                denied = (d.PacDeny ?? new string[0])
                    .Select(x => { try { return Cut(Path.GetFileName(x)); } catch { return ""; } })
                    .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            };
        }

        /// <summary>
        /// Null becomes "", and text longer than 64 characters keeps only its first 64.
        /// </summary>
        private static string Cut(string s)
        {
            s = s ?? "";
            return s.Length > 64 ? s.Substring(0, 64) : s;
        }
    }

    // The serialized reply is trimmed from the front of the log until it fits the budget.
    public sealed class LogReply : VpnReply
    {
        public const int Budget = 15000;
        public string log;

        public static LogReply Of(string text, string state = "install_log")
        {
            var r = new LogReply { state = state, log = text ?? "" };
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 65536 };
            // Each character takes at least one UTF-8 byte, so keeping the last 15000 characters
            // loses nothing that could fit, and it avoids serializing a huge string.
            if (r.log.Length > Budget) r.log = r.log.Substring(r.log.Length - Budget);
            // The whole reply is measured, not just the log. Each pass drops the oldest eighth, or
            // at least one character: 15000 characters fall to 13125. If the other fields alone
            // exceed the budget, the log ends up empty.
            while (r.log.Length > 0 && System.Text.Encoding.UTF8.GetByteCount(ser.Serialize(r)) > Budget)
                r.log = r.log.Substring(Math.Max(1, r.log.Length / 8));
            return r;
        }
    }
    public sealed class NoAppWatcher : IAppWatcher
    {
        /// <summary>
        /// Reports true for any sid, so no app is ever seen as stopped.
        /// </summary>
        public bool Running(string sid) { return true; }
        public void Launch(string sid) { }
    }
    public sealed class NoUpdateFailsafe : IUpdateFailsafe
    {
        public void Arm(DateTime at) { }
        public void Disarm() { }
    }
    public sealed class NoTimezone : ITimezone
    {
        public void Apply(string iana) { }
        public void Restore() { }
    }
}
