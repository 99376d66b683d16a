// Stand-in for Microsoft SQL Server (SqlDataReader value types) over SQLite: int columns read back as Int32, see stubs/SqlServer/README.md
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Meldevia.SqlServerStandIn
{
    /// <summary>
    /// SQLite's reader with SQL Server's value types where code casts them: INTEGER columns and expressions such as COUNT(*)
    /// come back as Int32 when they fit (SQL Server's int), date-valued expressions as DateTime, and GetFieldValue&lt;T&gt;
    /// converts between numeric, Guid and date types.
    /// </summary>
    public sealed class StandInDataReader : DbDataReader
    {
        readonly SQLiteDataReader r;
        readonly bool ef;   // EF's own queries: SQLite's values but for datetimeoffset columns
        public StandInDataReader(SQLiteDataReader inner, bool ef = false) { r = inner; this.ef = ef; }

        static readonly Regex Date = new Regex(@"^\d{4}-\d\d-\d\d[ T]\d\d:\d\d(:\d\d(\.\d{1,7})?)?(Z|[+-]\d\d:\d\d)?$", RegexOptions.Compiled);
        bool IntegerColumn(int i) { string d = r.GetDataTypeName(i); return d.Length == 0 || string.Equals(d, "INTEGER", StringComparison.OrdinalIgnoreCase); }
        public override object GetValue(int i)
        {
            object v = r.GetValue(i);
            // The offset comes from the DateTime's Kind, which is the local offset for an
            // unspecified kind, not a stored offset as SqlDataReader returns for datetimeoffset.
            if (v != DBNull.Value && string.Equals(r.GetDataTypeName(i), "datetimeoffset", StringComparison.OrdinalIgnoreCase)) return new DateTimeOffset(r.GetDateTime(i));
            if (ef) return v;
            // The type here depends on each value: a long outside Int32 range stays Int64 in the
            // same column, while SqlDataReader gives one type per column.
            if (v is long l && l >= int.MinValue && l <= int.MaxValue && IntegerColumn(i)) return (int)l;
            if (v is string s && s.Length <= 34 && r.GetDataTypeName(i).Length == 0 && Date.IsMatch(s))   // MAX(date), DATEADD(...); TODATETIMEOFFSET(...)
                return s.Length > 6 && s[s.Length - 3] == ':' && (s[s.Length - 6] == '+' || s[s.Length - 6] == '-') ? (object)DateTimeOffset.Parse(s, CultureInfo.InvariantCulture) : r.GetDateTime(i);
            return v;
        }
        public override Type GetFieldType(int i)
        {
            var t = r.GetFieldType(i);
            return t == typeof(long) && IntegerColumn(i) && !ef ? typeof(int) : t;
        }
        public override T GetFieldValue<T>(int i)
        {
            object v = GetValue(i);
            if (v is T || v == DBNull.Value) return (T)v;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(Guid)) return (T)(object)r.GetGuid(i);
            if (type == typeof(DateTime)) return (T)(object)r.GetDateTime(i);
            if (type == typeof(DateTimeOffset)) return (T)(object)new DateTimeOffset(r.GetDateTime(i));
            if (type.IsEnum) return (T)Enum.ToObject(type, v);
            // Numeric and other IConvertible values are converted here, whereas
            // SqlDataReader.GetFieldValue throws InvalidCastException when T does not match the
            // column type.
            if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(type)) return (T)Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
            return (T)v;
        }
        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, r.FieldCount);
            for (int i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }
        public override object this[int i] => GetValue(i);
        public override object this[string name] => GetValue(r.GetOrdinal(name));
        public override int Depth => r.Depth;
        public override int FieldCount => r.FieldCount;
        public override bool HasRows => r.HasRows;
        public override bool IsClosed => r.IsClosed;
        public override int RecordsAffected => r.RecordsAffected;
        public override bool GetBoolean(int i) => r.GetBoolean(i);
        public override byte GetByte(int i) => r.GetByte(i);
        public override long GetBytes(int i, long o, byte[] b, int bo, int n) => r.GetBytes(i, o, b, bo, n);
        public override char GetChar(int i) => r.GetChar(i);
        public override long GetChars(int i, long o, char[] b, int bo, int n) => r.GetChars(i, o, b, bo, n);
        public override string GetDataTypeName(int i) => r.GetDataTypeName(i);
        public override DateTime GetDateTime(int i) => r.GetDateTime(i);
        public override decimal GetDecimal(int i) => r.GetDecimal(i);
        public override double GetDouble(int i) => r.GetDouble(i);
        public override float GetFloat(int i) => r.GetFloat(i);
        public override Guid GetGuid(int i) => r.GetGuid(i);
        public override short GetInt16(int i) => r.GetInt16(i);
        public override int GetInt32(int i) => r.GetInt32(i);
        public override long GetInt64(int i) => r.GetInt64(i);
        public override string GetName(int i) => r.GetName(i);
        public override int GetOrdinal(string name) => r.GetOrdinal(name);
        public override string GetString(int i) => r.GetString(i);
        public override bool IsDBNull(int i) => r.IsDBNull(i);
        public override bool NextResult() => r.NextResult();
        public override bool Read() => r.Read();
        public override DataTable GetSchemaTable() => r.GetSchemaTable();
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
        public override void Close() => r.Close();
        protected override void Dispose(bool disposing) { if (disposing) r.Dispose(); base.Dispose(disposing); }
    }
}
