/*
 * Declares constants, enums and interfaces with no behaviour of their own: brand strings, two
 * firewall group names, tunnel transport and probe outcome values, host checks over files, hashes,
 * services and filters, and a broad host surface covering processes, services, autorun values,
 * scheduled tasks, adapters, per-sid internet settings, listeners, uninstall entries and external
 * commands.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Priredor {
    public static class Brand {
        public const string Company = "Veloxa";
        public const string Product = "Veloxa";
        public const string Copyright = "© 2026 Veloxa";
    }
    public interface IHostChecks {
        string FileState(string name);
        string Sha256(string name);
        IDictionary<string, string> Manifest();
        string ServiceState(string name);
        string FilterEngine();
        bool LeftoverRules();
        string Trial();
        int StartType();
    }
    /// <summary>
    /// Both names are const, so their values are copied into each assembly compiled against them,
    /// and a change here only reaches those assemblies once they are rebuilt.
    /// </summary>
    public static class FirewallPlan {
        public const string Group = "Priredor.FailClosed.v2";
        public const string LegacyGroup = "Priredor.FailClosed.v1";
    }
    /// <summary>
    /// Neither enum sets explicit values, so Hy2 and Verified are 0 and each following member
    /// counts up by one; reordering members changes any stored or compared numbers.
    /// </summary>
    public enum Transport { Hy2, Reality, Carrier, CdnWs }
    public enum ProbeResult { Verified, Slow, Failed }
    public interface ITunnelPath { string EngineTransport { get; } bool EngineRelayed { get; } }
    public interface ITunnelVerified { DateTime? LastVerified { get; } }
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
        DateTime Now { get; }
    }
}
