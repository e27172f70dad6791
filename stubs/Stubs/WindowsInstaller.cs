// Stand-in for the Windows Installer automation object (COM class WindowsInstaller.Installer),
// which these machines lack. The members and enum names are those msiExplorer uses; the work is
// handed on to Debian's libmsi (package msitools). libmsi has no View.Modify, so an insert goes
// as INSERT and a replace as DELETE of the fetched row plus INSERT, both with bound parameters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace WindowsInstaller
{
    /// <summary>
    /// Imitates the Windows Installer automation objects on top of libmsi through P/Invoke.
    /// Installer opens a Database, which hands out Views. A View's Execute reads a whole SELECT
    /// into Records that Fetch then returns in order. Modify writes a fetched or new Record back by
    /// running further DELETE and INSERT views against the same database. A Record holds fields 1
    /// to FieldCount as boxed ints, strings or byte arrays, which are converted to and from native
    /// records. It also keeps a copy of its fields as they were read, so that a replace can find
    /// the row by its old key values. Native turns a GError that libmsi has set into a
    /// COMException.
    /// </summary>
    public enum MsiDbPersistMode { ReadOnly = 0, Transact = 1 }
    public enum MsiReadStream { msiReadStreamBinary = 1 }
    public enum MsiColumnInfo { msiColumnInfoNames = 0, msiColumnInfoTypes = 1 }
    public enum MsiViewModify { msiViewModifyInsert = 1, msiViewModifyReplace = 4 }

    public class Installer
    {
        public Database OpenDatabase(string path, MsiDbPersistMode mode)
        {
            uint flags = mode == MsiDbPersistMode.ReadOnly ? 1u : 4u;
            // With no output path, libmsi writes a transaction to path.tmp and moves it over the
            // package on commit; when the last handle goes without a commit, it deletes it.
            return new Database(Native.Check(Native.libmsi_database_new(path, flags, null, out IntPtr e), e));
        }
        public Record CreateRecord(int count)
        {
            return new Record(count);
        }
    }

    public class Database
    {
        internal readonly IntPtr Handle;
        internal Database(IntPtr h) { Handle = h; }
        ~Database() { Native.g_object_unref(Handle); }
        public View OpenView(string sql)
        {
            return new View(this, sql);
        }
        public void Commit()
        {
            Native.libmsi_database_commit(Handle, out IntPtr e);
            Native.Fail(e);
        }
        public SummaryInfo SummaryInformation { get { return get_SummaryInformation(0); } }
        public SummaryInfo get_SummaryInformation(int updateCount)
        {
            return new SummaryInfo(Native.Check(Native.libmsi_summary_info_new(Handle, (uint)updateCount, out IntPtr e), e));
        }
    }

    public class View
    {
        private readonly Database _db;
        private readonly string _sql;
        private readonly IntPtr _query;
        private List<Record> _rows;
        private int _next;
        internal View(Database db, string sql)
        {
            _db = db;
            _sql = sql;
            _query = Native.Check(Native.libmsi_query_new(db.Handle, sql, out IntPtr e), e);
        }
        ~View() { if (_query != IntPtr.Zero) Native.g_object_unref(_query); }
        public void Execute(Record Params = null)
        {
            IntPtr p = Params == null ? IntPtr.Zero : Params.ToNative();
            try
            {
                Native.libmsi_query_execute(_query, p, out IntPtr e);
                Native.Fail(e);
            }
            finally
            {
                if (p != IntPtr.Zero) Native.g_object_unref(p);
            }
            // A SELECT is read to the end at once, so rows that Modify changes or adds while the
            // caller walks the result do not disturb the walk.
            _rows = new List<Record>();
            _next = 0;
            if (_sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                Record types = get_ColumnInfo(MsiColumnInfo.msiColumnInfoTypes);
                while (true)
                {
                    IntPtr r = Native.libmsi_query_fetch(_query, out IntPtr e);
                    if (r == IntPtr.Zero)
                    {
                        if (e != IntPtr.Zero) Native.g_error_free(e);
                        break;
                    }
                    _rows.Add(Record.FromNative(r, types));
                    Native.g_object_unref(r);
                }
                Native.libmsi_query_close(_query, out IntPtr e2);
                if (e2 != IntPtr.Zero) Native.g_error_free(e2);
            }
        }
        public Record Fetch()
        {
            return _rows != null && _next < _rows.Count ? _rows[_next++] : null;
        }
        public void Close()
        {
            _rows = null;
        }
        public Record get_ColumnInfo(MsiColumnInfo info)
        {
            IntPtr r = Native.Check(Native.libmsi_query_get_column_info(_query, (int)info, out IntPtr e), e);
            Record rec = Record.FromNative(r, null);
            Native.g_object_unref(r);
            return rec;
        }
        public void Modify(MsiViewModify mode, Record rec)
        {
            string table = Regex.Match(_sql, @"\bFROM\s+`?(\w+)`?", RegexOptions.IgnoreCase).Groups[1].Value;
            Record names = get_ColumnInfo(MsiColumnInfo.msiColumnInfoNames);
            if (mode == MsiViewModify.msiViewModifyReplace)
            {
                // The fetched row goes by its primary key values as they were when it was read.
                IntPtr k = Native.Check(Native.libmsi_database_get_primary_keys(_db.Handle, table, out IntPtr e), e);
                Record keys = Record.FromNative(k, null);
                Native.g_object_unref(k);
                StringBuilder where = new StringBuilder();
                List<object> values = new List<object>();
                for (int i = 1; i <= keys.FieldCount; i++)
                {
                    string key = keys.get_StringData(i);
                    for (int j = 1; j <= names.FieldCount; j++)
                    {
                        if (names.get_StringData(j) == key)
                        {
                            object v = rec.Original != null ? rec.Original[j] : rec.Fields[j];
                            where.Append(where.Length == 0 ? " WHERE " : " AND ");
                            if (v == null)
                            {
                                where.AppendFormat("`{0}` IS NULL", key);
                            }
                            else
                            {
                                where.AppendFormat("`{0}` = ?", key);
                                values.Add(v);
                            }
                        }
                    }
                }
                Record p = new Record(values.Count);
                values.CopyTo(p.Fields, 1);
                View del = new View(_db, string.Format("DELETE FROM `{0}`{1}", table, where));
                del.Execute(values.Count == 0 ? null : p);
            }
            // Unlike Windows Installer, whose replace updates a row in place when its keys are
            // unchanged and leaves columns outside the view alone, this always inserts a fresh row
            // holding only the view's columns. Any column that the SELECT did not name is
            // therefore left empty in the replaced row.
            StringBuilder cols = new StringBuilder();
            StringBuilder marks = new StringBuilder();
            for (int j = 1; j <= names.FieldCount; j++)
            {
                cols.Append(j > 1 ? ", " : "").AppendFormat("`{0}`", names.get_StringData(j));
                marks.Append(j > 1 ? ", ?" : "?");
            }
            new View(_db, string.Format("INSERT INTO `{0}` ({1}) VALUES ({2})", table, cols, marks)).Execute(rec);
            rec.Original = (object[])rec.Fields.Clone();
        }
    }

    /// <summary>
    /// Fields 1 to FieldCount, each null, an int, a string or a stream's bytes.
    /// </summary>
    public class Record
    {
        internal object[] Fields;
        internal object[] Original;
        internal Record(int count) { Fields = new object[count + 1]; }
        public int FieldCount { get { return Fields.Length - 1; } }
        public string get_StringData(int field)
        {
            object v = Fields[field];
            return v == null ? string.Empty : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
        public void set_StringData(int field, string value) { Fields[field] = value; }
        public int get_IntegerData(int field)
        {
            object v = Fields[field];
            return v == null ? int.MinValue : Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture);
        }
        public void set_IntegerData(int field, int value) { Fields[field] = value; }
        public int get_DataSize(int field)
        {
            object v = Fields[field];
            byte[] b = v as byte[];
            // Windows Installer gives the size of an int, four, for an integer field. Here an int
            // counts the characters of its decimal form, so 5 gives 1 and -12 gives 3.
            return b != null ? b.Length : v == null ? 0 : get_StringData(field).Length;
        }
        /// <summary>The binary stream as a string holding one byte per char.</summary>
        public object ReadStream(int field, int length, MsiReadStream format)
        {
            byte[] b = (byte[])Fields[field];
            StringBuilder sb = new StringBuilder(length);
            // Each call starts again at the first byte. Windows Installer's ReadStream goes on
            // from where the previous read stopped, so reading a stream in chunks here returns the
            // first chunk every time.
            for (int i = 0; i < length && i < b.Length; i++)
            {
                sb.Append((char)b[i]);
            }
            return sb.ToString();
        }
        public void SetStream(int field, string filePath) { Fields[field] = File.ReadAllBytes(filePath); }

        internal IntPtr ToNative()
        {
            IntPtr r = Native.libmsi_record_new((uint)FieldCount);
            for (int i = 1; i <= FieldCount; i++)
            {
                object v = Fields[i];
                if (v is int)
                {
                    Native.libmsi_record_set_int(r, (uint)i, (int)v);
                }
                else if (v is byte[])
                {
                    string tmp = Path.GetTempFileName();
                    File.WriteAllBytes(tmp, (byte[])v);
                    Native.libmsi_record_load_stream(r, (uint)i, tmp);
                    File.Delete(tmp);
                }
                else if (v != null)
                {
                    Native.libmsi_record_set_string(r, (uint)i, (string)v);
                }
            }
            return r;
        }
        /// <summary>
        /// Reads a native record; types, when given, are the column types ("i2", "s72", "v0"...)
        /// that tell integers and streams from strings.
        /// </summary>
        internal static Record FromNative(IntPtr r, Record types)
        {
            Record rec = new Record((int)Native.libmsi_record_get_field_count(r));
            for (int i = 1; i <= rec.FieldCount; i++)
            {
                if (Native.libmsi_record_is_null(r, (uint)i))
                    continue;
                char t = types == null ? 's' : char.ToLowerInvariant(types.get_StringData(i)[0]);
                if (t == 'i' || t == 'j')
                {
                    rec.Fields[i] = Native.libmsi_record_get_int(r, (uint)i);
                }
                else if (t == 'v')
                {
                    rec.Fields[i] = Native.ReadAll(Native.libmsi_record_get_stream(r, (uint)i));
                }
                else
                {
                    IntPtr s = Native.libmsi_record_get_string(r, (uint)i);
                    rec.Fields[i] = Native.Utf8(s);
                    Native.g_free(s);
                }
            }
            rec.Original = (object[])rec.Fields.Clone();
            return rec;
        }
    }

    public class SummaryInfo
    {
        private readonly IntPtr _si;
        internal SummaryInfo(IntPtr si) { _si = si; }
        ~SummaryInfo() { Native.g_object_unref(_si); }
        /// <summary>The number of properties that are set.</summary>
        public int PropertyCount
        {
            get
            {
                IntPtr a = Native.libmsi_summary_info_get_properties(_si);
                int n = Marshal.ReadInt32(a, IntPtr.Size);
                Native.g_array_unref(a);
                return n;
            }
        }
        public object get_Property(int pid)
        {
            IntPtr e;
            switch (Native.libmsi_summary_info_get_property_type(_si, pid, out e))
            {
                case 1:
                    return Native.libmsi_summary_info_get_int(_si, pid, out e);
                case 2:
                    return Native.Utf8(Native.libmsi_summary_info_get_string(_si, pid, out e));
                case 3:
                    return DateTime.FromFileTime((long)Native.libmsi_summary_info_get_filetime(_si, pid, out e));
            }
            if (e != IntPtr.Zero) Native.g_error_free(e);
            return null;
        }
        public void set_Property(int pid, object value)
        {
            IntPtr e;
            if (value is int)
                Native.libmsi_summary_info_set_int(_si, pid, (int)value, out e);
            else if (value is DateTime)
                Native.libmsi_summary_info_set_filetime(_si, pid, (ulong)((DateTime)value).ToFileTime(), out e);
            else
                Native.libmsi_summary_info_set_string(_si, pid, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out e);
            Native.Fail(e);
        }
        public void Persist()
        {
            Native.libmsi_summary_info_persist(_si, out IntPtr e);
            Native.Fail(e);
        }
    }

    static class Native
    {
        const string Msi = "libmsi.so.0", GLib = "libglib-2.0.so.0", GObject = "libgobject-2.0.so.0", Gio = "libgio-2.0.so.0";

        /// <summary>Throws with libmsi's message when an error was set.</summary>
        internal static void Fail(IntPtr error)
        {
            if (error != IntPtr.Zero)
            {
                string msg = Utf8(Marshal.ReadIntPtr(error, 8));
                g_error_free(error);
                throw new COMException(msg);
            }
        }
        /// <summary>Returns the handle, or throws when the call failed.</summary>
        internal static IntPtr Check(IntPtr handle, IntPtr error)
        {
            Fail(error);
            if (handle == IntPtr.Zero)
                throw new COMException("Windows Installer call failed");
            return handle;
        }
        internal static string Utf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            byte[] b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }
        internal static byte[] ReadAll(IntPtr stream)
        {
            MemoryStream ms = new MemoryStream();
            byte[] buf = new byte[65536];
            while (true)
            {
                long n = (long)g_input_stream_read(stream, buf, (UIntPtr)buf.Length, IntPtr.Zero, out IntPtr e);
                if (n <= 0) { if (e != IntPtr.Zero) g_error_free(e); break; }
                ms.Write(buf, 0, (int)n);
            }
            g_object_unref(stream);
            return ms.ToArray();
        }

        [DllImport(Msi)] internal static extern IntPtr libmsi_database_new(string path, uint flags, string persist, out IntPtr error);
        [DllImport(Msi)] internal static extern bool libmsi_database_commit(IntPtr db, out IntPtr error);
        [DllImport(Msi)] internal static extern IntPtr libmsi_database_get_primary_keys(IntPtr db, string table, out IntPtr error);
        [DllImport(Msi)] internal static extern IntPtr libmsi_query_new(IntPtr db, string query, out IntPtr error);
        [DllImport(Msi)] internal static extern bool libmsi_query_execute(IntPtr query, IntPtr rec, out IntPtr error);
        [DllImport(Msi)] internal static extern IntPtr libmsi_query_fetch(IntPtr query, out IntPtr error);
        [DllImport(Msi)] internal static extern bool libmsi_query_close(IntPtr query, out IntPtr error);
        [DllImport(Msi)] internal static extern IntPtr libmsi_query_get_column_info(IntPtr query, int info, out IntPtr error);
        [DllImport(Msi)] internal static extern IntPtr libmsi_record_new(uint count);
        [DllImport(Msi)] internal static extern uint libmsi_record_get_field_count(IntPtr rec);
        [DllImport(Msi)] internal static extern bool libmsi_record_is_null(IntPtr rec, uint field);
        [DllImport(Msi)] internal static extern bool libmsi_record_set_int(IntPtr rec, uint field, int val);
        [DllImport(Msi)] internal static extern int libmsi_record_get_int(IntPtr rec, uint field);
        [DllImport(Msi)] internal static extern bool libmsi_record_set_string(IntPtr rec, uint field, string val);
        [DllImport(Msi)] internal static extern IntPtr libmsi_record_get_string(IntPtr rec, uint field);
        [DllImport(Msi)] internal static extern bool libmsi_record_load_stream(IntPtr rec, uint field, string filename);
        [DllImport(Msi)] internal static extern IntPtr libmsi_record_get_stream(IntPtr rec, uint field);
        [DllImport(Msi)] internal static extern IntPtr libmsi_summary_info_new(IntPtr db, uint updateCount, out IntPtr error);
        [DllImport(Msi)] internal static extern int libmsi_summary_info_get_property_type(IntPtr si, int prop, out IntPtr error);
        [DllImport(Msi)] internal static extern IntPtr libmsi_summary_info_get_string(IntPtr si, int prop, out IntPtr error);
        [DllImport(Msi)] internal static extern int libmsi_summary_info_get_int(IntPtr si, int prop, out IntPtr error);
        [DllImport(Msi)] internal static extern ulong libmsi_summary_info_get_filetime(IntPtr si, int prop, out IntPtr error);
        [DllImport(Msi)] internal static extern bool libmsi_summary_info_set_string(IntPtr si, int prop, string value, out IntPtr error);
        [DllImport(Msi)] internal static extern bool libmsi_summary_info_set_int(IntPtr si, int prop, int value, out IntPtr error);
        [DllImport(Msi)] internal static extern bool libmsi_summary_info_set_filetime(IntPtr si, int prop, ulong value, out IntPtr error);
        [DllImport(Msi)] internal static extern bool libmsi_summary_info_persist(IntPtr si, out IntPtr error);
        [DllImport(Msi)] internal static extern IntPtr libmsi_summary_info_get_properties(IntPtr si);
        [DllImport(GLib)] internal static extern void g_free(IntPtr p);
        [DllImport(GLib)] internal static extern void g_error_free(IntPtr e);
        [DllImport(GLib)] internal static extern void g_array_unref(IntPtr a);
        [DllImport(GObject)] internal static extern void g_object_unref(IntPtr o);
        [DllImport(Gio)] internal static extern IntPtr g_input_stream_read(IntPtr stream, byte[] buffer, UIntPtr count, IntPtr cancellable, out IntPtr error);
    }
}
