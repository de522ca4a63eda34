// Stand-in for the NTFS access control lists of System.IO.File and System.IO.Directory, compiled
// only off Windows: Mono's Get/SetAccessControl throw PlatformNotSupportedException on Linux.
// ObviVex.File and ObviVex.Directory take the place of System.IO's for the code in namespace
// ObviVex: they hand every other call on to System.IO, keep no ACLs (Linux has none to set), and
// read every owner as Administrators, the owner the installer gives what it creates.
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace ObviVex {
    static class File {
        public static bool Exists(string path) => System.IO.File.Exists(path);
        public static void Delete(string path) => System.IO.File.Delete(path);
        public static void Copy(string from, string to) => System.IO.File.Copy(from, to);
        public static void Copy(string from, string to, bool overwrite) => System.IO.File.Copy(from, to, overwrite);
        public static void Move(string from, string to) => System.IO.File.Move(from, to);
        public static void Replace(string from, string to, string backup) => System.IO.File.Replace(from, to, backup);
        public static System.IO.FileStream OpenRead(string path) => System.IO.File.OpenRead(path);
        public static System.IO.FileAttributes GetAttributes(string path) => System.IO.File.GetAttributes(path);
        public static byte[] ReadAllBytes(string path) => System.IO.File.ReadAllBytes(path);
        public static string ReadAllText(string path) => System.IO.File.ReadAllText(path);
        public static string ReadAllText(string path, Encoding encoding) => System.IO.File.ReadAllText(path, encoding);
        public static void WriteAllText(string path, string text, Encoding encoding) => System.IO.File.WriteAllText(path, text, encoding);
        public static void AppendAllText(string path, string text, Encoding encoding) => System.IO.File.AppendAllText(path, text, encoding);
        public static FileSecurity GetAccessControl(string path) => Owned(new FileSecurity());
        public static void SetAccessControl(string path, FileSecurity acl) { if (!Exists(path)) throw new System.IO.FileNotFoundException(path); }
        internal static T Owned<T>(T acl) where T : FileSystemSecurity {
            acl.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            return acl;
        }
    }

    static class Directory {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);
        public static System.IO.DirectoryInfo CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);
        /// <summary>
        /// The given security is dropped, so the directory gets the default permissions, not the
        /// ACL System.IO applies.
        /// </summary>
        public static System.IO.DirectoryInfo CreateDirectory(string path, DirectorySecurity acl) => System.IO.Directory.CreateDirectory(path);
        public static void Delete(string path, bool recursive) => System.IO.Directory.Delete(path, recursive);
        public static string[] GetFiles(string path) => System.IO.Directory.GetFiles(path);
        public static System.Collections.Generic.IEnumerable<string> EnumerateFileSystemEntries(string path) => System.IO.Directory.EnumerateFileSystemEntries(path);
        public static DirectorySecurity GetAccessControl(string path) => GetAccessControl(path, AccessControlSections.All);
        public static DirectorySecurity GetAccessControl(string path, AccessControlSections sections) {
            if (!Exists(path)) throw new System.IO.DirectoryNotFoundException(path);
            return File.Owned(new DirectorySecurity());
        }
        public static void SetAccessControl(string path, DirectorySecurity acl) { if (!Exists(path)) throw new System.IO.DirectoryNotFoundException(path); }
    }
}
