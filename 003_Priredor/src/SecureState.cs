using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Priredor {
    /// <summary>
    /// The saved sign-in (DeviceState) in one file, %LOCALAPPDATA%\Priredor\state.dpapi, sealed
    /// with DPAPI for the Windows user (or for the machine). ForEmail gives the copy kept for one
    /// account beside it, so switching back to an account finds its keys.
    /// </summary>
    public sealed class SecureState : ISecretSlot {
        public readonly string Path;
        private readonly bool machine;

        public SecureState(string path, bool machine) { Path = path; this.machine = machine; }

        public string Dir { get { return System.IO.Path.GetDirectoryName(Path); } }

        public SecureState ForEmail(string email) {
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(AccountPolicy.NormalizeEmail(email)));
            return new SecureState(System.IO.Path.Combine(Dir, "state-" + BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant() + ".dpapi"), machine);
        }

        public byte[] Read() {
            return ProtectedData.Unprotect(File.ReadAllBytes(Path), null, machine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
        }

        public void Write(byte[] data) {
            Directory.CreateDirectory(Dir);
            string part = Path + ".part";
            File.WriteAllBytes(part, ProtectedData.Protect(data, null, machine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser));
            if (File.Exists(Path)) File.Replace(part, Path, null); else File.Move(part, Path);
        }

        /// <summary>The saved state, or null when none was saved.</summary>
        public DeviceState Load() {
            return File.Exists(Path) ? new JavaScriptSerializer().Deserialize<DeviceState>(Encoding.UTF8.GetString(Read())) : null;
        }

        public void Save(DeviceState state) {
            Write(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(state)));
        }
    }
}
