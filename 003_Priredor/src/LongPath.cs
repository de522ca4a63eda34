/*
 * Deletes a single file or a whole folder tree through kernel32 calls on prefixed paths.
 * DeleteTree passes the path through Long and reads its attributes. For a real directory it first
 * calls Empty, which lists entries with FindFirstFileW and FindNextFileW, recurses into subfolders
 * that are not reparse points, and hands each entry to Remove. The folder itself goes last,
 * because a directory must be empty before it can be removed. Remove clears the read-only bit,
 * treats a path that is already gone as done, and raises any other Win32 error through Fail.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Priredor {
  // Removal that does not stop at 260-character paths: every path is opened with the `\\?\`
  // prefix and walked with the Win32 calls directly.
  public static class LongPath {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Find {
      public uint Attributes;
      public System.Runtime.InteropServices.ComTypes.FILETIME C, A, W;
      public uint SizeHigh, SizeLow, Reserved0, Reserved1;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string Alt;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr FindFirstFileW(string name, out Find data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool FindNextFileW(IntPtr h, out Find data);

    [DllImport("kernel32.dll")] static extern bool FindClose(IntPtr h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool DeleteFileW(string name);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool RemoveDirectoryW(string name);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SetFileAttributesW(string name, uint attributes);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetFileAttributesW(string name);

    const uint Directory_ = 0x10;
    const uint ReadOnly = 0x1;
    const uint Reparse = 0x400;
    const uint Normal = 0x80;
    const uint Missing = 0xFFFFFFFF;
    static readonly IntPtr Invalid = new IntPtr(-1);

    /// <summary>
    /// An already-prefixed path passes through unchanged. A share path such as \\host\share\x
    /// becomes \\?\UNC\host\share\x, because the prefix form does not take a leading double
    /// backslash.
    /// </summary>
    public static string Long(string path) {
      if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
      string full = Path.GetFullPath(path);
      return full.StartsWith(@"\\", StringComparison.Ordinal)
        ? @"\\?\UNC\" + full.Substring(2) : @"\\?\" + full;
    }

    public static bool Exists(string path) {
      return GetFileAttributesW(Long(path)) != Missing;
    }

    public static void DeleteTree(string path) {
      // Trimming the trailing backslash lets Empty join children with exactly one separator.
      string root = Long(path).TrimEnd('\\');
      uint a = GetFileAttributesW(root);
      // A path that does not exist is nothing to delete, so this returns quietly.
      if (a == Missing) return;
      if ((a & Directory_) == 0) { Remove(root, a, false); return; }
      // A junction is removed rather than entered, or its target is what gets emptied.
      if ((a & Reparse) == 0) Empty(root);
      Remove(root, a, true);
    }

    static void Empty(string dir) {
      Find data;
      // The \* pattern also returns the . and .. entries, which the loop skips.
      IntPtr h = FindFirstFileW(dir + @"\*", out data);
      if (h == Invalid) {
        int err = Marshal.GetLastWin32Error();
        if (err == 2 || err == 18) return; // nothing found, or nothing in it
        throw Fail("list", dir, err);
      }
      try {
        do {
          if (data.Name == "." || data.Name == "..") continue;
          string child = dir + @"\" + data.Name;
          bool isDir = (data.Attributes & Directory_) != 0;
          // A reparse-point subfolder is removed without being entered, for the same reason as the
          // root.
          if (isDir && (data.Attributes & Reparse) == 0) Empty(child);
          Remove(child, data.Attributes, isDir);
        } while (FindNextFileW(h, out data));
      } finally {
        // The handle is closed even when a nested removal throws.
        FindClose(h);
      }
    }

    static void Remove(string p, uint attributes, bool isDir) {
      // A read-only file cannot be deleted as it is. A file gets plain normal attributes, while a
      // directory keeps its other bits.
      if ((attributes & ReadOnly) != 0)
        SetFileAttributesW(p, isDir ? attributes & ~ReadOnly : Normal);
      if (isDir ? RemoveDirectoryW(p) : DeleteFileW(p)) return;
      int err = Marshal.GetLastWin32Error();
      if (err == 2 || err == 3) return; // gone already: nothing left to refuse
      throw Fail(isDir ? "rmdir" : "delete", p, err);
    }

    static IOException Fail(string what, string p, int code) {
      // The code is folded into a Win32-facility HRESULT, so error 5 becomes 0x80070005.
      return new IOException(what + " failed (" + code + ")", unchecked((int)(0x80070000 | code)));
    }
  }
}
