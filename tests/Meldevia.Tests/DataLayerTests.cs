/*
 * Runs three kinds of database access through one MeldeviaContainer against the Principal table:
 * an Entity Framework LINQ query, a raw ADO.NET command on the context's own connection, and the
 * context's raw SQL command and query calls.
 */
using System.Data.SqlClient;
using System.Linq;
using Briretro.DAL.EF.DAL;
using Xunit;

namespace Meldevia.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public void LinqRawCommandsAndTsqlRunOnTheDatabase()
        {
            TestProgram.Start();
            using (var db = new MeldeviaContainer())
            {
                Assert.Equal("Everybody", db.Principal.Single(p => p.PrincipalID == 1).DisplayName);

                var command = db.Database.Connection;
                // The connection is opened here by hand and closed again before ExecuteSqlCommand,
                // so Entity Framework can go back to managing it.
                command.Open();
                var cmd = command.CreateCommand();
                cmd.CommandText = "SELECT TOP 1 DisplayName FROM dbo.Principal WITH (HOLDLOCK) WHERE PrincipalID = @id";
                cmd.Parameters.Add(new SqlParameter("@id", 1));
                Assert.Equal("Everybody", cmd.ExecuteScalar());
                command.Close();

                Assert.Equal(1, db.Database.ExecuteSqlCommand("UPDATE Principal SET LastActive = GETDATE() WHERE PrincipalID = @id", new SqlParameter("@id", 1)));
                // A count of exactly 1 holds only if the update above was the sole change to
                // LastActive within the past day.
                Assert.Equal(1, db.Database.SqlQuery<int>("SELECT COUNT(*) FROM dbo.Principal WHERE LastActive > DATEADD(day, -1, GETDATE())").Single());
            }
        }
    }
}
