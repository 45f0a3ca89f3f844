/*
 * Wraps the SQLite library that ships with Windows through direct P/Invoke calls, for opening
 * IMPro database files, copying them and reading or writing rows. Each factory turns a file path
 * into a percent-encoded SQLite URI before a connection is opened, because the URI flag is always
 * added. Query returns raw text values, while Rows tags every value with a type prefix through
 * Value. InsertRow and Run turn those prefixed strings back into typed parameters, so rows can be
 * copied between files with their types intact. Every SQLite failure becomes an
 * InvalidDataException that carries the connection's error message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Dorlerio.App
{
    // winsqlite3.dll은 Windows에 들어 있는 Microsoft의 시스템 SQLite입니다.
    // 제3자 네이티브 의존성(System.Data.SQLite 등)을 들이지 않으려고 직접 바인딩합니다.
    internal sealed class Sqlite : IDisposable
    {
        /// <summary>
        /// SQLite step results: SQLITE_ROW means another row is ready, and SQLITE_DONE means the
        /// statement finished.
        /// </summary>
        private const int Row = 100, Done = 101;
        /// <summary>
        /// SQLite open flags; Uri lets a "file:" name carry query parameters such as mode and
        /// immutable.
        /// </summary>
        private const int ReadOnly = 1, ReadWrite = 2, Create = 4, Uri = 0x40;
        private readonly IntPtr db;

        [DllImport("winsqlite3.dll")] private static extern int sqlite3_open_v2(byte[] file, out IntPtr db, int flags, IntPtr vfs);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_close(IntPtr db);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int bytes, out IntPtr statement, IntPtr tail);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_step(IntPtr statement);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_reset(IntPtr statement);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_finalize(IntPtr statement);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_column_count(IntPtr statement);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_column_type(IntPtr statement, int column);
        [DllImport("winsqlite3.dll")] private static extern IntPtr sqlite3_column_text(IntPtr statement, int column);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_column_bytes(IntPtr statement, int column);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_bind_null(IntPtr statement, int index);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_bind_int64(IntPtr statement, int index, long value);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_bind_double(IntPtr statement, int index, double value);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_bind_text(IntPtr statement, int index, byte[] text, int bytes, IntPtr destructor);
        [DllImport("winsqlite3.dll")] private static extern IntPtr sqlite3_errmsg(IntPtr db);
        [DllImport("winsqlite3.dll")] private static extern IntPtr sqlite3_column_name(IntPtr statement, int column);
        [DllImport("winsqlite3.dll")] private static extern long sqlite3_column_int64(IntPtr statement, int column);
        [DllImport("winsqlite3.dll")] private static extern double sqlite3_column_double(IntPtr statement, int column);
        [DllImport("winsqlite3.dll")] private static extern IntPtr sqlite3_column_blob(IntPtr statement, int column);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_bind_blob(IntPtr statement, int index, byte[] value, int bytes, IntPtr destructor);
        [DllImport("winsqlite3.dll")] private static extern long sqlite3_last_insert_rowid(IntPtr db);
        [DllImport("winsqlite3.dll")] private static extern IntPtr sqlite3_backup_init(IntPtr destination, byte[] destinationName, IntPtr source, byte[] sourceName);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_backup_step(IntPtr backup, int pages);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_backup_finish(IntPtr backup);
        [DllImport("winsqlite3.dll")] private static extern int sqlite3_busy_timeout(IntPtr db, int ms);

        /// <summary>
        /// Appends a NUL because the native side reads C strings; the array is one byte longer than
        /// the encoded text.
        /// </summary>
        private static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }

        private Sqlite(string uri, int flags)
        {
            // SQLite usually returns a handle even when opening fails, so the message is read from
            // it before it is closed.
            if (sqlite3_open_v2(Utf8(uri), out db, flags | Uri, IntPtr.Zero) != 0)
            {
                var message = Error(); sqlite3_close(db);
                throw new InvalidDataException("IMPro 파일을 열지 못했습니다: " + message);
            }
        }

        // SQLite URI는 경로를 퍼센트 인코딩해야 합니다(한글·공백 등).
        // '?'와 '#'도 이스케이프하고, 네트워크 공유(//서버/공유)는 빈 authority 뒤에 둡니다.
        private static string FileUri(string file) { var path = file.Replace('\\', '/'); return "file:" + (path.StartsWith("//") ? "//" : "") + System.Uri.EscapeUriString(path).Replace("?", "%3f").Replace("#", "%23"); }

        // 파일을 건드리지(잠그지) 않고 읽기 전용으로 엽니다.
        public static Sqlite OpenReadOnly(string file) { return new Sqlite(FileUri(file) + "?mode=ro&immutable=1", ReadOnly); }

        // 정본은 한 줄도 건드리지 않고 사본을 만듭니다. Online Backup은 열린 채 쓰고
        // 있는 파일에서도 일관된 스냅샷을 만듭니다.
        public static void Snapshot(string file, string copy)
        {
            using (var source = new Sqlite(FileUri(file) + "?mode=ro", ReadOnly))
            using (var target = new Sqlite(FileUri(copy), ReadWrite | Create))
            {
                // The source may be held by another writer, so a locked source is retried for up
                // to 5 seconds before the copy gives up.
                sqlite3_busy_timeout(source.db, 5000);
                var backup = sqlite3_backup_init(target.db, Utf8("main"), source.db, Utf8("main"));
                if (backup == IntPtr.Zero) throw new InvalidDataException("IMPro 파일을 복사하지 못했습니다: " + target.Error());
                // A page count of -1 copies the whole database in one step, and a complete copy
                // ends with Done.
                var state = sqlite3_backup_step(backup, -1);
                // Finish runs before the result is checked, so the backup handle is released even
                // when the copy fails.
                sqlite3_backup_finish(backup);
                if (state != Done) throw new InvalidDataException("IMPro 파일을 복사하지 못했습니다 (" + state + "): " + target.Error());
            }
        }

        /// <summary>
        /// Create is not passed here, so a missing file makes the open fail instead of creating an
        /// empty database.
        /// </summary>
        public static Sqlite OpenReadWrite(string file) { return new Sqlite(FileUri(file), ReadWrite); }

        public static Sqlite CreateNew(string file)
        { if (File.Exists(file)) throw new IOException(file + " already exists."); return new Sqlite(FileUri(file), ReadWrite | Create); }

        private string Error() { return Utf8At(sqlite3_errmsg(db), -1); }

        /// <summary>
        /// A length of -1 means the SQL is read up to its NUL, and the tail is ignored, so only the
        /// first statement in the string is prepared.
        /// </summary>
        private IntPtr Prepare(string sql)
        {
            IntPtr statement;
            if (sqlite3_prepare_v2(db, Utf8(sql), -1, out statement, IntPtr.Zero) != 0)
                throw new InvalidDataException("IMPro 파일 형식이 다릅니다: " + Error());
            return statement;
        }

        /// <summary>
        /// Returns each row as an array of plain UTF-8 strings without type prefixes, with null for
        /// SQL NULL, so numbers come back only in their text form.
        /// </summary>
        public List<string[]> Query(string sql)
        {
            var statement = Prepare(sql);
            var rows = new List<string[]>();
            try
            {
                int step;
                while ((step = sqlite3_step(statement)) == Row)
                {
                    var values = new string[sqlite3_column_count(statement)];
                    for (var i = 0; i < values.Length; i++)
                        if (sqlite3_column_type(statement, i) != Null)
                        {
                            // column_text is called before column_bytes, so the byte count matches
                            // the text conversion that SQLite has just made.
                            var text = sqlite3_column_text(statement, i); var bytes = new byte[sqlite3_column_bytes(statement, i)];
                            if (text != IntPtr.Zero) Marshal.Copy(text, bytes, 0, bytes.Length); values[i] = Encoding.UTF8.GetString(bytes);
                        }
                    rows.Add(values);
                }
                // The loop also ends on an error code, so anything other than Done is treated as a
                // failed read.
                if (step != Done) throw new InvalidDataException("IMPro 파일을 읽다가 멈췄습니다: " + Error());
            }
            finally { sqlite3_finalize(statement); }
            return rows;
        }

        // 열 이름을 붙여 돌려줍니다.
        // 첫 글자로 형을 표시합니다: t(text)·i(integer)·r(real)·b(blob) — 숫자를 문자에서 복원하려면 필요합니다.
        public List<Dictionary<string, string>> Rows(string sql)
        {
            var statement = Prepare(sql);
            var rows = new List<Dictionary<string, string>>();
            try
            {
                int step;
                var columns = sqlite3_column_count(statement);
                var names = new string[columns];
                for (var i = 0; i < columns; i++) names[i] = Utf8At(sqlite3_column_name(statement, i), -1);
                while ((step = sqlite3_step(statement)) == Row)
                {
                    var row = new Dictionary<string, string>(columns);
                    for (var i = 0; i < columns; i++)
                        switch (sqlite3_column_type(statement, i))
                        {
                            case Integer: row[names[i]] = Value.Integer(sqlite3_column_int64(statement, i)); break;
                            case Real: row[names[i]] = Value.Real(sqlite3_column_double(statement, i)); break;
                            // Type 4 is a BLOB; a zero-length blob can return a null pointer,
                            // which leaves the array empty.
                            case 4: var blob = new byte[sqlite3_column_bytes(statement, i)]; { var data = sqlite3_column_blob(statement, i); if (data != IntPtr.Zero) Marshal.Copy(data, blob, 0, blob.Length); row[names[i]] = Value.Blob(blob); } break;
                            case Null: row[names[i]] = null; break;
                            // Type 3 (TEXT) falls here, read with its exact byte count so that
                            // embedded NULs are kept.
                            default: row[names[i]] = Value.Text(Utf8At(sqlite3_column_text(statement, i), sqlite3_column_bytes(statement, i))); break;
                        }
                    rows.Add(row);
                }
                if (step != Done) throw new InvalidDataException("IMPro 파일을 읽다가 멈췄습니다: " + Error());
            }
            finally { sqlite3_finalize(statement); }
            return rows;
        }

        private const int Integer = 1, Real = 2, Null = 5;

        /// <summary>
        /// A negative length means scan for the NUL terminator; a null pointer gives an empty
        /// string.
        /// </summary>
        private static string Utf8At(IntPtr text, int bytes)
        {
            if (text == IntPtr.Zero) return "";
            if (bytes < 0) { bytes = 0; while (Marshal.ReadByte(text, bytes) != 0) bytes++; }
            var buffer = new byte[bytes]; Marshal.Copy(text, buffer, 0, bytes);
            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// Rowid of the most recent successful insert on this connection.
        /// </summary>
        public long LastRowId { get { return sqlite3_last_insert_rowid(db); } }

        /// <summary>
        /// Example: {"#rowid":"i:7","name":"t:abc"} into T runs INSERT INTO "T" (rowid, "name")
        /// VALUES (?, ?) with 7L and "abc".
        /// </summary>
        public void InsertRow(String table, IDictionary<string, string> row)
        {
            var columns = row.Keys.ToList();
            // Identifiers are quoted and their inner double quotes are doubled, so any key can be
            // used as a column name.
            var list = String.Join(", ", columns.Select(c => c == Value.RowId ? "rowid" : "\"" + c.Replace("\"", "\"\"") + "\""));
            using (var insert = Statement("INSERT INTO \"" + table.Replace("\"", "\"\"") + "\" (" + list + ") VALUES (" + String.Join(", ", columns.Select(c => "?")) + ")"))
                insert.Run(columns.Select(c => Value.Decode(row[c])).ToArray());
        }

        /// <summary>
        /// Runs with no parameters through Run, so a statement that returns rows fails because its
        /// first step is not Done.
        /// </summary>
        public void Execute(string sql) { using (var statement = Statement(sql)) statement.Run(); }
        /// <summary>
        /// Prepared statements stay alive until disposed, and sqlite3_close leaves the connection
        /// open while any of them remain unfinalized.
        /// </summary>
        public Insert Statement(string sql) { return new Insert(this, Prepare(sql)); }
        public void Dispose() { sqlite3_close(db); }

        // 표의 모든 정보 = 값+형. 형이 곧 의미입니다(INTEGER ≠ 반올림된 REAL ≠ 문자열, NULL ≠ '').
        public static class Value
        {
            public const string RowId = "#rowid";
            public static string Integer(long v) { return "i:" + v.ToString(Ci); }
            /// <summary>
            /// R keeps enough digits that parsing gives back the same double, for example r:0.1.
            /// </summary>
            public static string Real(double v) { return "r:" + v.ToString("R", Ci); }
            public static string Text(string v) { return v == null ? null : "t:" + v; }
            /// <summary>
            /// Hex without dashes, for example bytes 0A FF become b:0AFF.
            /// </summary>
            public static string Blob(byte[] v) { return "b:" + BitConverter.ToString(v).Replace("-", ""); }
            public static object Decode(string v)
            {
                // Any two-character prefix is stripped; t, and any letter not listed below,
                // returns the rest as a string, so "t:" decodes to "".
                if (v == null || v.Length < 2) return null;
                var body = v.Substring(2);
                switch (v[0])
                {
                    case 'i': return long.Parse(body, Ci);
                    case 'r': return double.Parse(body, Ci);
                    // Each byte takes two hex digits: b:0AFF gives 0x0A, 0xFF, and an odd last
                    // digit is dropped by the integer division.
                    case 'b': var blob = new byte[body.Length / 2]; for (var i = 0; i < blob.Length; i++) blob[i] = Convert.ToByte(body.Substring(i * 2, 2), 16); return blob;
                    default: return body;
                }
            }
            /// <summary>
            /// Missing rows, missing columns and NULL all become an empty string here, so they
            /// cannot be told apart from empty text.
            /// </summary>
            public static string AsText(IDictionary<string, string> row, string column)
            {
                string v; if (row == null || !row.TryGetValue(column, out v) || v == null) return "";
                var decoded = Decode(v);
                // 실수는 R로 왕복되므로 round-trip 형식으로 내보냅니다.
                return decoded is double ? ((double)decoded).ToString("R", Ci) : Convert.ToString(decoded, Ci);
            }
            static readonly System.Globalization.CultureInfo Ci = System.Globalization.CultureInfo.InvariantCulture;
        }

        public sealed class Insert : IDisposable
        {
            readonly Sqlite owner; readonly IntPtr statement;
            internal Insert(Sqlite owner, IntPtr statement) { this.owner = owner; this.statement = statement; }
            public void Run(params object[] values)
            {
                // Reset lets the same statement be stepped again; bindings survive a reset, which
                // is why every value is rebound below.
                sqlite3_reset(statement);
                for (var i = 0; i < values.Length; i++)
                {
                    // SQLite parameters are numbered from 1.
                    var value = values[i]; var index = i + 1;
                    var rc = value == null ? sqlite3_bind_null(statement, index)
                        : value is string ? Bind((string)value, index)
                        : value is double ? sqlite3_bind_double(statement, index, (double)value)
                        : value is bool ? sqlite3_bind_int64(statement, index, (bool)value ? 1 : 0)
                        : value is byte[] ? Bind((byte[])value, index)
                        : sqlite3_bind_int64(statement, index, Convert.ToInt64(value));
                    if (rc != 0) throw new InvalidDataException("IMPro 파일에 쓰지 못했습니다: " + owner.Error());
                }
                // Done is required, so an insert that fails a constraint throws here.
                if (sqlite3_step(statement) != Done) throw new InvalidDataException("IMPro 파일에 쓰지 못했습니다: " + owner.Error());
            }
            // 바인드된 문자열 버퍼는 바인드 동안만 필요합니다(SQLITE_TRANSIENT). 길이는 NUL 제외 바이트 수.
            int Bind(string v, int i) { var bytes = Utf8(v); return sqlite3_bind_text(statement, i, bytes, bytes.Length - 1, Transient); }
            /// <summary>
            /// An empty blob is passed as a one-byte buffer with a length of 0, so a real buffer is
            /// given while the bound value still has zero bytes.
            /// </summary>
            int Bind(byte[] v, int i) { return sqlite3_bind_blob(statement, i, v.Length == 0 ? new byte[1] : v, v.Length, Transient); }
            public void Dispose() { sqlite3_finalize(statement); }
        }
        /// <summary>
        /// -1 is SQLITE_TRANSIENT, which makes SQLite copy the buffer before the bind call returns.
        /// </summary>
        static readonly IntPtr Transient = new IntPtr(-1);
    }
}
