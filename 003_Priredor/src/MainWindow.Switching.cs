/*
 * Field-only data classes describing a proxy product: its identifiers and kind, flags for
 * portable, system-proxy and TUN use, and lists of names for its processes, cores, folders,
 * services, uninstallers, adapters, Run values and tasks, some with prefix variants, plus
 * uninstall entries matched by display name and publisher.
 */
using System.Windows.Forms;

namespace Priredor {
    public sealed class ProxyUninstallKey {
        public string DisplayName;
        public string Publisher;
    }

    public sealed class ProxyProduct {
        public string Id;
        public string Name;
        public string Kind;
        public string Choice;
        public bool Portable;
        public bool SystemProxy;
        public bool Tun;
        public string[] Processes;
        public string[] Cores;
        public string[] Dirs;
        public string[] Services;
        public string[] ServicePrefixes;
        public string[] Uninstallers;
        public string[] Adapters;
        public string[] RunValues;
        public string[] RunValuePrefixes;
        public string[] Tasks;
        public string[] TaskPrefixes;
        // 按发行方认软件：覆盖装在 AppData、文件夹也不带名字时，上面那些都够不到。
        public ProxyUninstallKey[] UninstallKeys;
        public string[] Unverified;
    }
}
