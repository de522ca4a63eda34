/*
 * Declares the contracts between the core and the host machine. ITunnelRuntime drives protection
 * and the tunnel, and small interfaces expose the last verification time, network moves and the
 * transport path. IAppWatcher reaches an app in another account's desktop session, and IHostChecks
 * reports install health. IProxyHost reads and changes processes, services, startup values,
 * scheduled tasks, adapters and proxy settings. The runtime's comments imply an order: Protect
 * records the bypass route and raises the firewall before Start builds the tunnel, and Reprotect
 * locks again if protection drops while the tunnel runs.
 */
using System;
using System.Collections.Generic;

namespace Priredor
{
    public enum ProbeResult { Verified, Slow, Failed }
    public enum Transport { Hy2, Reality, Carrier, CdnWs }

    public interface ITunnelRuntime
    {
        string ProbeNote { get; }            // 最近一次检测的说明文字
        void Cancel();                       // 用户断开：取消正在进行的一切
        // 开隧道前先把"绕过隧道的出口"记下来（路由表、接的是哪张网卡），并上好防护墙。
        void Protect(TunnelSettings s, DirectPlan direct, Routing routing);
        // 实时核对防护还在不在。
        bool ProtectionHealthy();
        void Start(ConnectPlan plan);        // 连接流程：装驱动 + 检测 + 建隧道
        void Stop();                         // 断开（正常断开，不是错误）
        bool IsHealthy();                    // 隧道活着
        bool HasHandshake();                 // 隧道是否已建立；区分"刚起动"和"彻底起不来"
        void RemoveProtection();             // 只卸防护墙规则，不动隧道
        // 找出这台机器上不是我们装的虚拟网卡。
        List<CorpAdapter> DiscoverCorp();
        // 隧道在转而防护没了，立刻按直连重锁一次。没重锁就剩一条不设防的路，不能等下一个 5 秒周期
        void Reprotect(DirectPlan direct);
    }

    public interface ITunnelVerified
    {
        DateTime? LastVerified { get; }
    }

    public interface ITunnelNetwork
    {
        bool NetworkMoved();
    }

    public interface ITunnelPath
    {
        string EngineTransport { get; }
        bool EngineRelayed { get; }   // 引擎是否走了中转

    }

    public interface IAppWatcher
    {
        bool Running(string sid);            // 它现在有没有在跑
        bool Launch(string sid);             // 叫醒它，目标是另一个账号的桌面；叫不醒就 false
        void Notify(string sid, string text); // 托盘提示，只能发往 sid 自己的桌面会话
    }

    public interface IHostChecks
    {
        /// <summary>
        /// Reports a file's state by name; according to the comment on Reparse, part of that
        /// judgement checks for reparse points on the real file system.
        /// </summary>
        string FileState(string name);
        string Sha256(string name);          // 小写十六进制，64 位固定
        IDictionary<string, string> Manifest();

        string ServiceState(string name);    // stopped | running | unknown
        string FilterEngine();
        bool LeftoverRules();
        string Trial();                      // left | expired | unknown
        int StartType();                     // -1 表示读不到
    }

    public interface IProxyHost
    {
        // 另一个账号的目录从哪儿来，还得保证指到的就是那个账号、不是邻居
        string Folder(string variable, string sid);     // 环境变量空了或者不像那个账号的目录返回空
        List<string> Shelves(string sid);                // 可能写死了账号名的盘路径

        string SystemRoot { get; }
        string PriredorRoot { get; }

        List<ProxyProc> Processes();
        bool Kill(ProxyProc p);

        List<ProxySvc> Services();           // 取不到就返回空表，不要抛
        void StopService(string name);
        void StartService(string name);
        void SetStart(string name, int start);

        Dictionary<string, string> RunValues(string hive);       // hive = "HKLM" 或账号的 sid 或 "default"
        void SetRunValue(string hive, string name, string data);
        void DeleteRunValue(string hive, string name);

        List<string> Tasks();                // 计划任务的名字；取不到返回空表
        /// <summary>
        /// TaskXml pairs with AddTask: XML saved before DeleteTask can recreate the same task
        /// later.
        /// </summary>
        string TaskXml(string name);         // 这个任务的完整 XML；拿不到返回 null
        void DeleteTask(string name);
        void AddTask(string name, string xml);   // 用记下来的 XML 照样建回去

        List<ProxyNic> Adapters();
        ProxyInet Internet(string sid);
        void SetInternet(string sid, ProxyInet value);
        /// <summary>
        /// Returning -1 for both a free port and a failed lookup means callers cannot tell these
        /// two cases apart.
        /// </summary>
        int ListenerPid(int port);            // 本机谁占着这个端口；没人占返回 -1，取不到也当没人占

        List<ProxyUninstallEntry> UninstallEntries();
        int Run(string file, string arguments, int timeoutMs);   // 超时强杀并按失败返回，别装死

        // FileState 里那个"是不是重解析点"的判断需要真文件系统
        bool Reparse(string path);
        DateTime Now { get; }
    }
}
