// Stand-in for System.Security.Principal.WindowsIdentity and WindowsPrincipal, compiled only off
// Windows: Mono has no Windows account SIDs (WindowsIdentity.User throws). A process runs as its
// Unix user; root is the system account (S-1-5-18), as a service under mono-service runs. While
// a pipe server impersonates its client (the NamedPipeServerStream stand-in's RunAsClient), the
// identity is the client's: a local user logged on at this machine (interactive, authenticated),
// an administrator when its uid is 0.
using System.Runtime.InteropServices;

namespace System.Security.Principal {
    public class WindowsIdentity : IDisposable {
        [ThreadStatic] internal static bool ImpersonatingClient;
        [DllImport("libc")] static extern uint geteuid();
        readonly uint uid;
        readonly bool client;
        WindowsIdentity(uint uid, bool client) { this.uid = uid; this.client = client; }
        /// <summary>A user's token: only the stand-in WTSQueryUserToken hands these out, and it hands out none.</summary>
        public WindowsIdentity(IntPtr token) { throw new ArgumentException("Invalid token for impersonation - it cannot be duplicated.", nameof(token)); }
        public static WindowsIdentity GetCurrent() => new WindowsIdentity(geteuid(), ImpersonatingClient);
        public SecurityIdentifier User => !client && uid == 0 ? new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)
            : new SecurityIdentifier("S-1-5-21-1000-1000-1000-" + (1000 + uid));
        public bool IsAuthenticated => true;
        internal bool Interactive => client;
        internal bool Administrator => uid == 0;
        public void Dispose() { }
    }

    public class WindowsPrincipal {
        readonly WindowsIdentity identity;
        public WindowsPrincipal(WindowsIdentity identity) { this.identity = identity; }
        public bool IsInRole(WindowsBuiltInRole role) => role == WindowsBuiltInRole.Administrator ? identity.Administrator : role == WindowsBuiltInRole.User;
        public bool IsInRole(SecurityIdentifier sid) =>
            sid.IsWellKnown(WellKnownSidType.InteractiveSid) ? identity.Interactive
            : sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid) || sid.IsWellKnown(WellKnownSidType.WorldSid) ? true
            : sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ? identity.Administrator
            : sid.Equals(identity.User);
    }
}
