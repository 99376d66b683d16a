// Stand-in for Microsoft SQL Server (SqlCommand over T-SQL) on SQLite: rewrites T-SQL before each execution, see stubs/SqlServer/README.md
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;

namespace Meldevia.SqlServerStandIn
{
    /// <summary>A SQLiteCommand behind DbCommand: T-SQL text is rewritten (Tsql.ToSqlite) and SqlParameters copied just before it runs.</summary>
    public sealed class StandInCommand : DbCommand, ICloneable
    {
        readonly SQLiteCommand inner;
        readonly StandInParameters parameters = new StandInParameters();
        readonly bool rewrite;   // false for EF's own commands: they are SQLite SQL already
        StandInConnection connection;
        DbTransaction transaction;
        string lastText, lastSql;

        public StandInCommand() : this(new SQLiteCommand(), null, true) { }

        internal StandInCommand(SQLiteCommand inner, StandInConnection connection, bool rewrite)
        {
            this.inner = inner;
            this.rewrite = rewrite;
            foreach (SQLiteParameter p in inner.Parameters) parameters.Add(p);
            inner.Parameters.Clear();
            CommandText = inner.CommandText;
            if (connection != null) Connection = connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override UpdateRowSource UpdatedRowSource { get => inner.UpdatedRowSource; set => inner.UpdatedRowSource = value; }
        /// <summary>
        /// DesignTimeVisible defaults to false here, whereas SqlCommand's defaults to true.
        /// </summary>
        public override bool DesignTimeVisible { get; set; }
        protected override DbParameterCollection DbParameterCollection => parameters;
        protected override DbConnection DbConnection
        {
            get => connection;
            set { connection = (StandInConnection)value; inner.Connection = connection?.Inner; }
        }
        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set { transaction = value; inner.Transaction = (value as StandInTransaction)?.Inner ?? (SQLiteTransaction)value; }
        }

        public override void Cancel() => inner.Cancel();
        /// <summary>
        /// CreateParameter gives a SQLiteParameter, not the SqlParameter that SqlCommand creates.
        /// </summary>
        protected override DbParameter CreateDbParameter() => new SQLiteParameter();
        public override void Prepare() { Sync(); inner.Prepare(); }
        public override int ExecuteNonQuery()
        {
            var batch = Batch();
            if (batch != null) return batch.Rows;
            Sync();
            return inner.ExecuteNonQuery();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var batch = Batch();
            if (batch != null)
            {
                // In this branch the connection is closed before the reader is returned, while
                // SqlCommand closes it only when the caller closes the reader.
                if ((behavior & CommandBehavior.CloseConnection) != 0) connection.Close();   // the results are read already
                return batch.Reader();
            }
            Sync();
            var r = inner.ExecuteReader(behavior);
            return rewrite ? new StandInDataReader(r) : new StandInDataReader(r, true);
        }

        public override object ExecuteScalar()
        {
            if (!rewrite) { Sync(); return inner.ExecuteScalar(); }
            using (var r = ExecuteDbDataReader(CommandBehavior.Default))
            {
                object v = r.Read() && r.FieldCount > 0 ? r.GetValue(0) : null;
                while (r.NextResult()) { }   // the rest of the batch runs too, as on SQL Server
                return v;
            }
        }

        /// <summary>A stored procedure, or a batch that needs StandInBatch (variables, IF, temporary tables, MERGE, EXEC), run now; else null.</summary>
        StandInBatch Batch()
        {
            if (!rewrite || CommandType == CommandType.TableDirect || (CommandType == CommandType.Text && lastText == CommandText)) return null;   // Sync has it
            var t = Tsql.Lex(CommandText ?? "");
            var statements = CommandType == CommandType.StoredProcedure ? null : Tsql.Statements(t);
            if (statements != null && !StandInBatch.Needed(statements)) return null;
            var batch = new StandInBatch(inner.Connection, inner.Transaction, parameters.Cast<DbParameter>().Select(StandInParameters.ToSqlite));
            if (statements != null) batch.Run(statements);
            else
            {
                int i = Tsql.NextSig(t, -1);
                batch.RunProcedure(Tsql.QualifiedName(t, ref i));
            }
            return batch;
        }

        void Sync()
        {
            // Setting CommandType to TableDirect is accepted and fails only here at execution,
            // whereas SqlCommand rejects that value when it is set.
            if (CommandType == CommandType.StoredProcedure) throw Tsql.Unsupported("stored procedure (CommandType.StoredProcedure)");
            if (CommandType == CommandType.TableDirect) throw Tsql.Unsupported("CommandType.TableDirect");
            if (!rewrite) lastSql = CommandText;
            else if (lastText != CommandText) { lastSql = Tsql.ToSqlite(CommandText); lastText = CommandText; }
            inner.CommandText = lastSql;
            inner.Parameters.Clear();
            foreach (DbParameter p in parameters) inner.Parameters.Add(StandInParameters.ToSqlite(p));
        }

        public object Clone()
        {
            var c = new StandInCommand(new SQLiteCommand { CommandTimeout = CommandTimeout }, connection, rewrite) { CommandText = CommandText, CommandType = CommandType };
            foreach (DbParameter p in parameters) c.parameters.Add(p is ICloneable k ? k.Clone() : p);
            if (transaction != null) c.Transaction = transaction;
            return c;
        }

        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}
