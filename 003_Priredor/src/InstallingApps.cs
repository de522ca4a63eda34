using System.IO;
using System.Text.RegularExpressions;

namespace Priredor
{
    // 安装、卸载程序（setup.exe、msiexec、unins000.exe……）只在装软件时跑一下，不加进走线路的应用。
    public static class InstallingApps
    {
        /// <summary>
        /// The whole name must match: msiexec, unins with optional digits, or anything ending in
        /// setup, install, installer or uninstall. "unins000" and "MySetup" match; "setupx" does
        /// not.
        /// </summary>
        static readonly Regex Setup = new Regex(@"^(msiexec|unins\d*|.*(setup|install|installer|uninstall))$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The installer's name when the program is one, else null.</summary>
        public static string Floor(string path)
        {
            // A null path reads as "", which never matches, so null comes back.
            string name = Path.GetFileNameWithoutExtension(path ?? "");
            return Setup.IsMatch(name) ? name : null;
        }
    }
}
