/*
 * Gathers the machine-level operations behind one interface: per-user folders, processes,
 * services, Run values, scheduled tasks, adapters and internet settings, listener lookup by port,
 * uninstall entries, timed program runs, reparse checks and the clock.
 */
using System;
using System.Collections.Generic;

namespace Priredor {
    public interface IProxyHost {
        string Folder(string variable, string sid);
        List<string> Shelves(string sid);
        string SystemRoot { get; }
        string PriredorRoot { get; }

        List<ProxyProc> Processes();
        bool Kill(ProxyProc p);

        List<ProxySvc> Services();
        void StopService(string name);
        void StartService(string name);
        void SetStart(string name, int start);

        Dictionary<string, string> RunValues(string hive);
        void SetRunValue(string hive, string name, string data);
        void DeleteRunValue(string hive, string name);

        List<string> Tasks();
        string TaskXml(string name);
        void DeleteTask(string name);
        void AddTask(string name, string xml);

        List<ProxyNic> Adapters();
        ProxyInet Internet(string sid);
        void SetInternet(string sid, ProxyInet value);
        int ListenerPid(int port);

        List<ProxyUninstallEntry> UninstallEntries();
        int Run(string file, string arguments, int timeoutMs);
        bool Reparse(string path);
        /// <summary>
        /// Time comes through the host, so callers read it here rather than from the system clock
        /// directly.
        /// </summary>
        DateTime Now { get; }
    }
}
