// Stand-in for Microsoft SQL Server's EF6 provider (SqlProviderServices) over SQLite's, see stubs/SqlServer/README.md
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Reflection;

namespace Meldevia.SqlServerStandIn
{
    /// <summary>EF6 provider services: System.Data.SQLite.EF6's own, with EF's commands wrapped in StandInCommand (not rewritten).</summary>
    public sealed class StandInProviderServices : DbProviderServices
    {
        public const string InvariantName = "Meldevia.SqlServerStandIn";
        public static readonly StandInProviderServices Instance = new StandInProviderServices();
        static readonly DbProviderServices Sqlite = (DbProviderServices)typeof(SQLiteProviderFactory).Assembly   // internal type in 1.0.115.5
            .GetType("System.Data.SQLite.EF6.SQLiteProviderServices", true)
            .GetField("Instance", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).GetValue(null);

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest manifest, DbCommandTree tree)
            => CreateCommandDefinition(new StandInCommand((SQLiteCommand)Sqlite.CreateCommandDefinition((manifest as StandInProviderManifest)?.Sqlite ?? manifest, StandInProviderManifest.WithoutOffsets(tree)).CreateCommand(), null, false));
        protected override string GetDbProviderManifestToken(DbConnection connection) => Sqlite.GetProviderManifestToken(((StandInConnection)connection).Inner);
        protected override DbProviderManifest GetDbProviderManifest(string token) => new StandInProviderManifest(Sqlite.GetProviderManifest(token));
        protected override void SetDbParameterValue(DbParameter parameter, TypeUsage type, object value) => Sqlite.SetParameterValue(parameter, type, value);

        /// <summary>Opening creates the file and applies the schema script, so the database always "exists" (EF never creates it).</summary>
        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection) => true;
    }
}
