/*
 * Declares contracts for timezone changes, an update failsafe, tunnel start, stop and protection,
 * and a per-sid app watcher; most pair a setup call with its undo, such as Apply with Restore or
 * Arm with Disarm.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Priredor {
    public interface ITimezone { void Apply(string iana); void Restore(); }
    public interface IUpdateFailsafe { void Arm(DateTime at); void Disarm(); }

    public interface ITunnelRuntime {
        string ProbeNote { get; }
        void Cancel();
        void Protect(TunnelSettings s, DirectPlan direct, Routing routing);
        bool ProtectionHealthy();
        void Start(ConnectPlan plan);
        void Stop();
        bool IsHealthy();
        bool HasHandshake();
        void RemoveProtection();
        List<CorpAdapter> DiscoverCorp();
        void Reprotect(DirectPlan direct);
    }

    public interface IAppWatcher {
        bool Running(string sid);
        void Launch(string sid);
    }
}
