// Stand-in for Microsoft SQL Server (SqlParameterCollection behaviour) over SQLite: accepts SqlParameter, see stubs/SqlServer/README.md
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SQLite;

namespace Meldevia.SqlServerStandIn
{
    /// <summary>Holds the parameters as added (SqlParameter, SQLiteParameter, ...); each execution binds SQLite copies.</summary>
    public sealed class StandInParameters : DbParameterCollection
    {
        readonly List<DbParameter> list = new List<DbParameter>();

        /// <summary>
        /// A SQLite copy of any DbParameter: name (with '@'), value, direction, type; Guid as text, enum as its number,
        /// DateTime without its Kind (as SQL Server's datetime stores it, so UTC values keep their wall-clock time).
        /// </summary>
        internal static SQLiteParameter ToSqlite(DbParameter d)
        {
            if (d is SQLiteParameter sp)
            {
                if (sp.Value is DateTime u && u.Kind == DateTimeKind.Utc) sp.Value = DateTime.SpecifyKind(u, DateTimeKind.Unspecified);
                if (sp.Value is DateTimeOffset eo) { sp.DbType = DbType.DateTime; sp.Value = eo.LocalDateTime; }   // EF's DateTimeOffset values
                return sp;
            }
            // Table-valued parameters, which SqlClient supports, throw here.
            if (d is SqlParameter sql && sql.SqlDbType == SqlDbType.Structured) throw Tsql.Unsupported("table-valued parameter (SqlDbType.Structured)");
            object v = d.Value ?? DBNull.Value;
            DbType type = d.DbType;
            if (v is Guid g) { v = g.ToString(); type = DbType.String; }
            else if (v is Enum) { v = Convert.ChangeType(v, Enum.GetUnderlyingType(v.GetType())); type = DbType.Int64; }
            else if (v is DateTimeOffset o) { v = o.DateTime; type = DbType.DateTime; }
            else if (v is DateTime t && t.Kind == DateTimeKind.Utc) v = DateTime.SpecifyKind(t, DateTimeKind.Unspecified);
            else if (type == DbType.Guid || type == DbType.Xml || type == DbType.Object || type == DbType.DateTimeOffset) type = v is DateTime ? DbType.DateTime : DbType.String;
            string name = d.ParameterName ?? "";
            if (name.Length > 0 && "@:$".IndexOf(name[0]) < 0) name = "@" + name;
            return new SQLiteParameter(name, type) { Value = v, Direction = d.Direction, SourceColumn = d.SourceColumn, IsNullable = d.IsNullable };
        }

        /// <summary>
        /// Any DbParameter is accepted, while SqlParameterCollection takes only SqlParameter and
        /// throws InvalidCastException for others.
        /// </summary>
        static DbParameter Check(object value) => value as DbParameter ?? throw new ArgumentException("SQL Server stand-in: parameters must be DbParameter (e.g. SqlParameter)");
        public override int Add(object value) { list.Add(Check(value)); return list.Count - 1; }
        public override void AddRange(Array values) { foreach (var v in values) Add(v); }
        public override void Clear() => list.Clear();
        public override bool Contains(object value) => list.Contains(value as DbParameter);
        public override bool Contains(string name) => IndexOf(name) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)list).CopyTo(array, index);
        public override int Count => list.Count;
        public override IEnumerator GetEnumerator() => list.GetEnumerator();
        public override int IndexOf(object value) => list.IndexOf(value as DbParameter);
        public override int IndexOf(string name) => list.FindIndex(p => string.Equals((p.ParameterName ?? "").TrimStart('@'), name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => list.Insert(index, Check(value));
        public override void Remove(object value) => list.Remove(value as DbParameter);
        public override void RemoveAt(int index) => list.RemoveAt(index);
        public override void RemoveAt(string name) => list.RemoveAt(Find(name));
        public override object SyncRoot => ((ICollection)list).SyncRoot;
        protected override DbParameter GetParameter(int index) => list[index];
        protected override DbParameter GetParameter(string name) => list[Find(name)];
        protected override void SetParameter(int index, DbParameter value) => list[index] = Check(value);
        protected override void SetParameter(string name, DbParameter value) => list[Find(name)] = Check(value);

        int Find(string name)
        {
            int i = IndexOf(name);
            if (i < 0) throw new IndexOutOfRangeException("SQL Server stand-in: no parameter named " + name);
            return i;
        }
    }
}
