using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Priredor {
  // SQLite through the copy that ships with Windows. Reads open the file with immutable=1, so a
  // write-ahead log lying beside it is neither replayed nor touched.
  public static class Sqlite {
    const string Dll = "winsqlite3.dll";
    /// <summary>
    /// Uri makes the open read the file name as a URI, which the query part needs.
    /// </summary>
    const int ReadOnly = 0x00000001, ReadWrite = 0x00000002, Create = 0x00000004, Uri = 0x00000040;
    const int Row = 100, Done = 101, Null = 5;

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_open_v2(byte[] file, out IntPtr db, int flags, IntPtr vfs);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_close(IntPtr db);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int n, out IntPtr st, IntPtr tail);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_step(IntPtr st);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern long sqlite3_column_int64(IntPtr st, int col);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_column_type(IntPtr st, int col);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_finalize(IntPtr st);

    static byte[] CString(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }

    // A value that is not there, or a database that cannot be read, answers null.
    public static long? Scalar(string file, string sql) {
      IntPtr db = IntPtr.Zero, st = IntPtr.Zero;
      try {
        // The URI form is needed for immutable=1; with it SQLite skips locks and the log, so it
        // can read while another program holds the file.
        if (sqlite3_open_v2(CString(new System.Uri(file).AbsoluteUri + "?immutable=1"), out db, Uri | ReadOnly, IntPtr.Zero) != 0) return null;
        if (sqlite3_prepare_v2(db, CString(sql), -1, out st, IntPtr.Zero) != 0) return null;
        // Only the first column of the first row is read; no row answers null.
        if (sqlite3_step(st) != Row || sqlite3_column_type(st, 0) == Null) return null;
        return sqlite3_column_int64(st, 0);
      } catch { return null; }
      finally {
        if (st != IntPtr.Zero) sqlite3_finalize(st);
        if (db != IntPtr.Zero) sqlite3_close(db);
      }
    }

    // Runs each statement in turn on a database opened for writing, created if missing.
    public static void Exec(string file, params string[] sqls) {
      IntPtr db;
      // A plain path here, not a URI, so the file is opened with locking and created if missing.
      if (sqlite3_open_v2(CString(file), out db, ReadWrite | Create, IntPtr.Zero) != 0) throw new Exception("sqlite open");
      try {
        foreach (string sql in sqls) {
          IntPtr st;
          if (sqlite3_prepare_v2(db, CString(sql), -1, out st, IntPtr.Zero) != 0) throw new Exception("sqlite: " + sql);
          // A step result other than a row or done throws, as prepare errors do.
          try { int rc = sqlite3_step(st); if (rc != Done && rc != Row) throw new Exception("sqlite: " + sql); } finally { sqlite3_finalize(st); }
        }
      } finally {
        sqlite3_close(db);
      }
    }
  }
}
