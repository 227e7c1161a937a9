using System;
using System.Runtime.InteropServices;
using System.Text;

namespace UOClone.Persistence;

/// <summary>
/// A small wrapper over the system's SQLite C library (sqlite3.dll on Windows, libsqlite3 on
/// Linux) through P/Invoke: one connection, statements prepared per call, every value bound as a
/// parameter. A missing library surfaces as DllNotFoundException.
/// </summary>
public sealed class Sqlite : IDisposable
{
    private const string Lib = "sqlite3";
    private const int SQLITE_OK = 0, SQLITE_ROW = 100, SQLITE_DONE = 101;
    private static readonly IntPtr Transient = new IntPtr(-1);
    private IntPtr _db;

    static Sqlite()
    {
        // Debian's runtime package ships only the versioned name, libsqlite3.so.0.
        NativeLibrary.SetDllImportResolver(typeof(Sqlite).Assembly, (name, asm, path) =>
            name == Lib && (NativeLibrary.TryLoad(name, asm, path, out IntPtr h)
                || NativeLibrary.TryLoad("libsqlite3.so.0", asm, path, out h)) ? h : IntPtr.Zero);
    }

    public Sqlite(string path)
    {
        if (sqlite3_open_v2(Utf8(path), out _db, 0x2 | 0x4 | 0x10000, IntPtr.Zero) != SQLITE_OK)
        {
            string error = Error();
            sqlite3_close_v2(_db);
            _db = IntPtr.Zero;
            throw new InvalidOperationException($"SQLite: cannot open {path}: {error}");
        }
    }

    /// <summary>One row of a query's result, read by column index.</summary>
    public readonly struct Row
    {
        private readonly IntPtr _stmt;
        internal Row(IntPtr stmt) { _stmt = stmt; }
        internal bool IsNull(int column) => sqlite3_column_type(_stmt, column) == 5;
        public long Long(int column) => sqlite3_column_int64(_stmt, column);
        public double Double(int column) => sqlite3_column_double(_stmt, column);
        public string Text(int column)
        {
            IntPtr p = sqlite3_column_text(_stmt, column);
            return p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p, sqlite3_column_bytes(_stmt, column));
        }
    }

    /// <summary>Runs a statement that returns no rows.</summary>
    public void Exec(string sql, params object[] args) => Run(sql, args, null);

    /// <summary>Calls <paramref name="each"/> for every result row.</summary>
    public void Query(string sql, Action<Row> each, params object[] args) => Run(sql, args, each);

    /// <summary>The first column of the first row, or <paramref name="fallback"/> when there is
    /// no row or the value is NULL.</summary>
    public long QueryLong(string sql, long fallback = 0, params object[] args)
    {
        long result = fallback;
        bool first = true;
        Run(sql, args, row =>
        {
            if (first && !row.IsNull(0)) result = row.Long(0);
            first = false;
        });
        return result;
    }

    private void Run(string sql, object[] args, Action<Row> each)
    {
        if (sqlite3_prepare_v2(_db, Utf8(sql), -1, out IntPtr stmt, IntPtr.Zero) != SQLITE_OK)
            throw new InvalidOperationException($"SQLite: {Error()} in: {sql}");
        try
        {
            for (int i = 0; i < args.Length; i++) Bind(stmt, i + 1, args[i]);
            int rc;
            while ((rc = sqlite3_step(stmt)) == SQLITE_ROW)
                each?.Invoke(new Row(stmt));
            if (rc != SQLITE_DONE)
                throw new InvalidOperationException($"SQLite: {Error()} in: {sql}");
        }
        finally
        {
            sqlite3_finalize(stmt);
        }
    }

    private static void Bind(IntPtr stmt, int index, object value)
    {
        int rc = value switch
        {
            null => sqlite3_bind_null(stmt, index),
            string s => BindText(stmt, index, s),
            double d => sqlite3_bind_double(stmt, index, d),
            float f => sqlite3_bind_double(stmt, index, f),
            bool b => sqlite3_bind_int64(stmt, index, b ? 1 : 0),
            Enum e => sqlite3_bind_int64(stmt, index, Convert.ToInt64(e)),
            _ => sqlite3_bind_int64(stmt, index, Convert.ToInt64(value)),
        };
        if (rc != SQLITE_OK) throw new InvalidOperationException($"SQLite: cannot bind parameter {index} ({rc})");
    }

    private static int BindText(IntPtr stmt, int index, string s)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(s);
        return sqlite3_bind_text(stmt, index, bytes, bytes.Length, Transient);
    }

    private string Error() => Marshal.PtrToStringUTF8(sqlite3_errmsg(_db));

    private static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s + "\0");

    public void Dispose()
    {
        if (_db == IntPtr.Zero) return;
        sqlite3_close_v2(_db);
        _db = IntPtr.Zero;
    }

    [DllImport(Lib)] private static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
    [DllImport(Lib)] private static extern int sqlite3_close_v2(IntPtr db);
    [DllImport(Lib)] private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int nByte, out IntPtr stmt, IntPtr tail);
    [DllImport(Lib)] private static extern int sqlite3_step(IntPtr stmt);
    [DllImport(Lib)] private static extern int sqlite3_finalize(IntPtr stmt);
    [DllImport(Lib)] private static extern IntPtr sqlite3_errmsg(IntPtr db);
    [DllImport(Lib)] private static extern int sqlite3_bind_null(IntPtr stmt, int index);
    [DllImport(Lib)] private static extern int sqlite3_bind_int64(IntPtr stmt, int index, long value);
    [DllImport(Lib)] private static extern int sqlite3_bind_double(IntPtr stmt, int index, double value);
    [DllImport(Lib)] private static extern int sqlite3_bind_text(IntPtr stmt, int index, byte[] text, int n, IntPtr destructor);
    [DllImport(Lib)] private static extern long sqlite3_column_int64(IntPtr stmt, int column);
    [DllImport(Lib)] private static extern double sqlite3_column_double(IntPtr stmt, int column);
    [DllImport(Lib)] private static extern IntPtr sqlite3_column_text(IntPtr stmt, int column);
    [DllImport(Lib)] private static extern int sqlite3_column_bytes(IntPtr stmt, int column);
    [DllImport(Lib)] private static extern int sqlite3_column_type(IntPtr stmt, int column);
}
