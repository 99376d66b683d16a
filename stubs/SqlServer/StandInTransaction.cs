// Stand-in for Microsoft SQL Server (SqlTransaction) over SQLite, see stubs/SqlServer/README.md
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace Meldevia.SqlServerStandIn
{
    /// <summary>SQLite's transaction, reporting the wrapper connection (EF's UseTransaction compares them).</summary>
    public sealed class StandInTransaction : DbTransaction
    {
        readonly StandInConnection connection;
        public SQLiteTransaction Inner { get; }
        public StandInTransaction(SQLiteTransaction inner, StandInConnection connection) { Inner = inner; this.connection = connection; }
        protected override DbConnection DbConnection => Inner.Connection == null ? null : connection;   // null once completed, like SQLite's
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        public override void Commit() => Inner.Commit();
        public override void Rollback() => Inner.Rollback();
        protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
    }
}
