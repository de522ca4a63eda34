/*
 * Copies a Windows service's crash-recovery settings into a managed Snapshot, and writes such a
 * Snapshot back through the service control manager. Read and Restore both go through WithService.
 * WithService opens the manager and the named service, runs a delegate on the service handle, and
 * closes both handles afterwards. Read fetches configuration levels 2 and 4 through Query, copies
 * everything out of native memory and frees it. Restore lays the action array out in native memory
 * and applies level 2 before level 4. A Snapshot returned by Read can be passed unchanged to
 * Restore.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace JalveTor {
    public static class ServiceRecovery {
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", EntryPoint = "OpenService", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig2W", SetLastError = true)]
        private static extern bool QueryServiceConfig2(IntPtr service, uint level, IntPtr buffer, uint size, out uint needed);
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeActions(IntPtr service, uint level, ref FailureActions actions);
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
        private static extern bool ChangeFlag(IntPtr service, uint level, ref FailureFlag flag);

        /// <summary>
        /// Opens the service with query-config access. The level 2 structure's strings and action
        /// pointer refer into the same native buffer, so every value is copied into managed fields
        /// before the buffer is freed.
        /// </summary>
        public static Snapshot Read(string name) {
            return WithService(name, 0x0001, delegate(IntPtr handle) {
                var buffer = Query(handle, 2);
                Snapshot snapshot;
                try {
                    var actions = (FailureActions)Marshal.PtrToStructure(buffer, typeof(FailureActions));
                    snapshot = new Snapshot { Reset = actions.Reset, Reboot = actions.Reboot, Command = actions.Command };
                    // A count above 1024 is rejected before the array is allocated, so a corrupt
                    // count cannot drive a huge allocation.
                    if (actions.Count > 1024) throw new InvalidOperationException("Invalid recovery action count");
                    snapshot.Actions = new ActionSpec[actions.Count];
                    var size = Marshal.SizeOf(typeof(ActionSpec));
                    for (var i = 0; i < snapshot.Actions.Length; i++) {
                        // Entries sit back to back at the struct's marshalled size, so entry i
                        // starts i * size bytes past the native array pointer.
                        snapshot.Actions[i] = (ActionSpec)Marshal.PtrToStructure(
                            IntPtr.Add(actions.Actions, i * size), typeof(ActionSpec));
                    }
                } finally { Marshal.FreeHGlobal(buffer); }

                buffer = Query(handle, 4);
                // Level 4 returns a single 32-bit flag, and any nonzero value counts as enabled.
                try { snapshot.NonCrash = Marshal.ReadInt32(buffer) != 0; }
                finally { Marshal.FreeHGlobal(buffer); }
                return snapshot;
            });
        }

        /// <summary>
        /// Asks for change-config and start access, because the service manager requires start
        /// access when an action restarts the service. Snapshot.Actions must be non-null.
        /// </summary>
        public static void Restore(string name, Snapshot snapshot) {
            WithService(name, 0x0002 | 0x0010, delegate(IntPtr handle) {
                var size = Marshal.SizeOf(typeof(ActionSpec));
                // Math.Max keeps the allocation at least one entry long, so an empty action list
                // still gets a valid, non-zero pointer with Count 0.
                var buffer = Marshal.AllocHGlobal(Math.Max(size, size * snapshot.Actions.Length));
                try {
                    for (var i = 0; i < snapshot.Actions.Length; i++) {
                        Marshal.StructureToPtr(snapshot.Actions[i], IntPtr.Add(buffer, i * size), false);
                    }
                    var actions = new FailureActions {
                        Reset = snapshot.Reset,
                        Reboot = snapshot.Reboot ?? "",
                        Command = snapshot.Command ?? "",
                        Count = (uint)snapshot.Actions.Length,
                        Actions = buffer
                    };
                    if (!ChangeActions(handle, 2, ref actions)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    var flag = new FailureFlag { Enabled = snapshot.NonCrash ? 1 : 0 };
                    if (!ChangeFlag(handle, 4, ref flag)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    // This value only satisfies WithService's Func signature.
                    return true;
                } finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); }
            });
        }

        /// <summary>
        /// Uses two calls. The first call, with no buffer, only reports the needed size. A size of
        /// zero or more than 1 MiB is treated as failure and raised with the last error code. The
        /// caller owns the returned buffer and must free it.
        /// </summary>
        private static IntPtr Query(IntPtr service, uint level) {
            var needed = 0u;
            QueryServiceConfig2(service, level, IntPtr.Zero, 0, out needed);
            if (needed == 0 || needed > 1024 * 1024) throw new Win32Exception(Marshal.GetLastWin32Error());
            var buffer = Marshal.AllocHGlobal((int)needed);
            if (!QueryServiceConfig2(service, level, buffer, needed, out needed)) {
                // The error code is captured before FreeHGlobal so that freeing the buffer cannot
                // overwrite it.
                var error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(buffer);
                throw new Win32Exception(error);
            }
            return buffer;
        }

        private static T WithService<T>(string name, uint access, Func<IntPtr, T> work) {
            // The manager handle needs only connect access, and the requested access applies to
            // the service handle. The nested finally blocks close the service first and then the
            // manager, even when work throws.
            var manager = OpenSCManager(null, null, 0x0001);
            if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try {
                var service = OpenService(manager, name, access);
                if (service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
                try { return work(service); } finally { CloseServiceHandle(service); }
            } finally { CloseServiceHandle(manager); }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FailureActions {
            public uint Reset;
            [MarshalAs(UnmanagedType.LPWStr)] public string Reboot;
            [MarshalAs(UnmanagedType.LPWStr)] public string Command;
            public uint Count;
            public IntPtr Actions;
        }

        /// <summary>
        /// One recovery step, an action type and a delay, marshalled as two unsigned 32-bit fields.
        /// </summary>
        public struct ActionSpec {
            public uint Type;
            public uint Delay;
        }

        /// <summary>
        /// An int field matches the native 32-bit BOOL of the flag structure.
        /// </summary>
        private struct FailureFlag { public int Enabled; }
        public sealed class Snapshot {
            public uint Reset;
            public string Reboot;
            public string Command;
            public ActionSpec[] Actions;
            public bool NonCrash;
        }
    }
}
