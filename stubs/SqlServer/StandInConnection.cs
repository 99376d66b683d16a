// Stand-in for Microsoft SQL Server (SqlConnection to the Meldevia database) over a SQLite file, see stubs/SqlServer/README.md
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;

namespace Meldevia.SqlServerStandIn
{
    /// <summary>
    /// A SQLiteConnection behind DbConnection. The connection string is SQLite's ("Data Source=|DataDirectory|meldevia.sqlite");
    /// BinaryGUID=False (Guids as text) and Foreign Keys=True are added unless given. Open creates the folder of the file and,
    /// when the database has no tables, applies the schema script (see StandInSchema).
    /// </summary>
    public sealed class StandInConnection : DbConnection
    {
        public SQLiteConnection Inner { get; }

        public StandInConnection() : this(null) { }

        public StandInConnection(string connectionString)
        {
            Inner = new SQLiteConnection();
            Inner.StateChange += (s, e) => OnStateChange(e);
            if (connectionString != null) ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => Inner.ConnectionString;
            set
            {
                var b = new DbConnectionStringBuilder { ConnectionString = value ?? "" };
                if (b.Count > 0 && !b.ContainsKey("BinaryGUID")) b["BinaryGUID"] = "False";
                if (b.Count > 0 && !b.ContainsKey("Foreign Keys")) b["Foreign Keys"] = "True";
                Inner.ConnectionString = b.ConnectionString;
            }
        }

        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        /// <summary>
        /// Reports SQLite's version string, not a SQL Server version.
        /// </summary>
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;
        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        public override void Close() => Inner.Close();
        protected override DbCommand CreateDbCommand() => new StandInCommand(new SQLiteCommand(), this, true);
        protected override DbProviderFactory DbProviderFactory => StandInFactory.Instance;

        public override void Open()
        {
            string file = new SQLiteConnectionStringBuilder(Inner.ConnectionString).DataSource ?? "";
            if (file.StartsWith("|DataDirectory|", StringComparison.OrdinalIgnoreCase))
            {
                string dir = AppDomain.CurrentDomain.GetData("DataDirectory") as string;
                file = Path.Combine(string.IsNullOrEmpty(dir) ? AppDomain.CurrentDomain.BaseDirectory : dir, file.Substring(15).TrimStart('\\', '/'));
            }
            if (file.Length > 0 && file != ":memory:" && !file.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            Inner.Open();
            try { StandInSchema.EnsureApplied(Inner); }
            catch { Inner.Close(); throw; }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel level)
        {
            // Isolation levels other than ReadCommitted and Serializable (Snapshot,
            // RepeatableRead, ReadUncommitted...) fall back to SQLite's default, unlike
            // SqlConnection, which honours them.
            if (level != IsolationLevel.ReadCommitted && level != IsolationLevel.Serializable) level = IsolationLevel.Unspecified;
            return new StandInTransaction(Inner.BeginTransaction(level), this);
        }

        protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
    }
}
