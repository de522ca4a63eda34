using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Priredor {
    /// <summary>
    /// One computer signed in to the account, as the account's "devices" list gives it, and the
    /// words the devices card shows for it.
    /// </summary>
    public sealed class AccountDevice {
        public string Id, Name, Platform, LastSeen;
        public bool Current, Online;

        public static List<AccountDevice> Parse(Dictionary<string, object> account) {
            var result = new List<AccountDevice>();
            object raw;
            if (account == null || !account.TryGetValue("devices", out raw) || !(raw is IList)) return result;
            foreach (var item in ((IList)raw).OfType<Dictionary<string, object>>()) {
                string id = AccountPolicy.Text(item, "id");
                // A row without an id can't be signed out or matched, and a repeated id keeps the
                // first row.
                if (string.IsNullOrEmpty(id) || result.Any(d => d.Id == id)) continue;
                result.Add(new AccountDevice {
                    Id = id, Name = (AccountPolicy.Text(item, "name") ?? "").Trim(), Platform = AccountPolicy.Text(item, "platform") ?? "",
                    LastSeen = AccountPolicy.Text(item, "last_seen"), Current = Flag(item, "current"), Online = Flag(item, "online")
                });
            }
            return result;
        }

        static bool Flag(Dictionary<string, object> d, string key) {
            object v; return d.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        public string Label {
            get { return Name != "" ? Name : (Platform != "" ? Platform : "电脑") + " · " + Id; }
        }

        // The server marks the asking computer; the saved device id says the same.
        public bool ThisMachine(string mine) { return Current || (!string.IsNullOrEmpty(mine) && Id == mine); }

        // The id the card offers to sign out; none for this computer.
        public string ShowBusy(string mine) { return ThisMachine(mine) ? null : Id; }

        public string ShowName(string mine) { return ThisMachine(mine) ? Environment.MachineName : Label; }

        public string ShowMeta(string mine) {
            if (ThisMachine(mine)) return (Platform != "" ? Platform + " · " : "") + "正在用的这台";
            if (Online) return (Platform != "" ? Platform + " · " : "") + "正在连接";
            DateTimeOffset seen;
            return (Platform != "" ? Platform + " · " : "") + (AccountPolicy.Date(LastSeen, out seen) ? "最近用过 " + AccountPolicy.BeijingDay(seen) : "最近没用过");
        }
    }
}
