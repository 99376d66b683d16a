// Stand-in for Microsoft SQL Server (SqlClientFactory) over SQLite, see stubs/SqlServer/README.md
using System.Data.Common;
using System.Data.SQLite;

namespace Meldevia.SqlServerStandIn
{
    /// <summary>ADO.NET provider factory of invariant name "Meldevia.SqlServerStandIn" (DbProviderFactories needs the Instance field).</summary>
    public sealed class StandInFactory : DbProviderFactory
    {
        public static readonly StandInFactory Instance = new StandInFactory();
        public override DbConnection CreateConnection() => new StandInConnection();
        public override DbCommand CreateCommand() => new StandInCommand();
        public override DbParameter CreateParameter() => new SQLiteParameter();
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new SQLiteConnectionStringBuilder();
    }
}
