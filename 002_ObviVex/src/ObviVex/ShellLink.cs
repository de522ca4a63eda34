using System.Runtime.InteropServices;

namespace ObviVex {
    internal static partial class Installer {
        /// <summary>The shell's shortcut object (CLSID_ShellLink), used through IShellLinkW.</summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink { }
    }
}
