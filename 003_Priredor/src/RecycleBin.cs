using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Priredor {
  // Deleting something you placed yourself belongs in the bin, where it can be seen and restored,
  // not unlinked for good. Asked of the shell directly.
  static class RecycleBin {
    const uint FO_DELETE = 3;
    const ushort FOF_SILENT = 0x0004, FOF_NOCONFIRMATION = 0x0010, FOF_ALLOWUNDO = 0x0040, FOF_NOERRORUI = 0x0400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT {
      public IntPtr hwnd;
      public uint wFunc;
      public string pFrom, pTo;
      public ushort fFlags;
      [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
      public IntPtr hNameMappings;
      public string lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    public static void Send(string path) {
      var op = new SHFILEOPSTRUCT {
        wFunc = FO_DELETE,
        pFrom = Path.GetFullPath(path) + '\0' + '\0',
        fFlags = unchecked((ushort)(FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI))
      };
      int rc = SHFileOperation(ref op);
      // A nonzero code or an aborted flag both count as failure, so a partial delete still throws.
      if (rc != 0 || op.fAnyOperationsAborted) throw new IOException("recycle " + rc);
    }

    // Mapped drives and network paths answer to no undo.
    public static bool Undoable(string path) {
      try {
        string full = Path.GetFullPath(path);
        // A UNC path has no local drive to ask, and network shares keep no bin.
        if (full.StartsWith(@"\\")) return false;
        return new DriveInfo(Path.GetPathRoot(full)).DriveType == DriveType.Fixed;
      } catch {
        return false;
      }
    }
  }
}
