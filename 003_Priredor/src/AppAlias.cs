using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Priredor {
  // A Microsoft Store app's execution alias (the .exe under WindowsApps, a reparse point of kind
  // APPEXECLINK) resolved to the program it starts; any other path is returned as it is.
  public static class AppAlias {
    const uint AppExecLink = 0x8000001B, GetReparsePoint = 0x000900A8;

    public static string Resolve(string path) {
      try {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) return path;
        using (SafeFileHandle h = CreateFileW(path, 0, 7, IntPtr.Zero, 3, 0x00200000 | 0x02000000, IntPtr.Zero)) {
          if (h.IsInvalid) return path;
          var buf = new byte[16 * 1024];
          int got;
          if (!DeviceIoControl(h, GetReparsePoint, IntPtr.Zero, 0, buf, buf.Length, out got, IntPtr.Zero)
              || BitConverter.ToUInt32(buf, 0) != AppExecLink) return path;
          // After the 8-byte header: a version, then package id, app id and target, each ending in NUL.
          string[] parts = Encoding.Unicode.GetString(buf, 12, got - 12).Split('\0');
          return parts.Length > 2 && parts[2].Length > 0 ? parts[2] : path;
        }
      } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is EntryPointNotFoundException || e is DllNotFoundException) {
        return path;
      }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);
  }
}
