/*
 * Runs T-SQL batches on the program's own database connection and compares what comes back with
 * the results expected of each kind of statement. Command builds a command on the open connection.
 * Read drains every result set of a reader into rows of values, and the single test asserts on
 * those rows. TestProgram.Start runs before the context is created, and one connection is opened
 * and reused for every batch in the test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Briretro.DAL.EF.DAL;
using Meldevia.SqlServerStandIn;
using Xunit;

namespace Meldevia.Tests
{
    // The SQL Server stand-in's batch rules, on the program's database: what the project's T-SQL batches are made of.
    public class SqlServerStandInTests
    {
        private static DbCommand Command(DbConnection connection, string sql, params SqlParameter[] parameters)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddRange(parameters);
            return cmd;
        }

        // Each result set as its rows of values.
        private static List<List<object[]>> Read(DbCommand cmd)
        {
            var sets = new List<List<object[]>>();
            using (var reader = cmd.ExecuteReader())
            {
                // A do/while, so the first result set is read before NextResult moves on. A set
                // with no rows still adds an empty list, which keeps list positions in step with
                // the batch's SELECTs.
                do
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        // FieldCount belongs to the current result set and can differ from set to
                        // set, so the array is sized again for each row.
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                    sets.Add(rows);
                } while (reader.NextResult());
            }
            return sets;
        }

        [Fact]
        public void BatchesRunStatementByStatement()
        {
            TestProgram.Start();
            using (var db = new MeldeviaContainer())
            {
                var connection = db.Database.Connection;
                // Every batch below runs on this one open connection, yet #t from the first batch
                // is not found in a later one.
                connection.Open();

                // Variables (the last row's value), IF/ELSE with and without BEGIN/END, #temp tables and SELECT INTO.
                var sets = Read(Command(connection, @"
                    DECLARE @n int = 2
                    SET @n = @n + 1
                    SELECT @n = PrincipalID FROM Principal WHERE PrincipalID <= @n ORDER BY PrincipalID DESC
                    IF @n = 1 BEGIN SELECT 'one' AS a END ELSE BEGIN SELECT 'other' AS a END
                    IF NOT EXISTS (SELECT 1 FROM Principal WHERE LoginName = @login) SELECT 'missing' AS b
                    CREATE TABLE #t (x int)
                    INSERT INTO #t (x) VALUES (@n)
                    SELECT x * 10 AS y INTO #u FROM #t
                    SELECT y FROM #u", new SqlParameter("login", "nobody@contoso.com")));
                // @n goes 2, then 3, and the SELECT assignment walks rows in descending order,
                // keeping the last row's PrincipalID. 'one' means that value is 1, so #t holds 1
                // and y is 10. Each of the three sets is one row of one value.
                Assert.Equal(new object[] { "one", "missing", 10 }, sets.Select(s => s.Single().Single()));
                // Temp tables don't outlive their batch. On the same connection #t is unknown, and
                // the error surfaces as SQLite's exception type.
                Assert.Throws<System.Data.SQLite.SQLiteException>(() => Command(connection, "SELECT * FROM #t").ExecuteNonQuery());

                // MERGE: each source row against the target as it was before (deleted or inserted, never both), OUTPUT INTO.
                const string merge = @"
                    DECLARE @t TABLE (k int, v nvarchar(10));
                    DECLARE @out TABLE (k int, v nvarchar(10));
                    INSERT INTO @t VALUES (1, 'a');
                    MERGE @t WITH (HOLDLOCK) T USING (SELECT 1 AS k UNION SELECT 2) S ON (T.k = S.k)
                    WHEN MATCHED THEN DELETE
                    WHEN NOT MATCHED BY TARGET THEN INSERT (k, v) VALUES (S.k, N'new')
                    OUTPUT INSERTED.k, INSERTED.v INTO @out;
                    MERGE @t AS T USING (SELECT 2 AS k, @v AS v) AS S ON T.k = S.k
                    WHEN MATCHED THEN UPDATE SET v = S.v;
                    SELECT k, v FROM @t;
                    SELECT k, v FROM @out;";
                // Only the two final SELECTs return sets. @t starts with key 1, which the first
                // MERGE deletes while inserting key 2 as 'new'. The second MERGE updates key 2 to
                // 'upd'. @out holds just the inserted row.
                sets = Read(Command(connection, merge, new SqlParameter("v", "upd")));
                Assert.Equal(new[] { "2 upd", "2 new" }, sets.Select(s => string.Join(" ", s.Single())));
                // @t and @out are declared inside the batch, so a second run starts from the same
                // state and ExecuteNonQuery reports 4.
                Assert.Equal(4, Command(connection, merge, new SqlParameter("v", "upd")).ExecuteNonQuery());

                // A stored procedure of the schema script: arguments by name, the declared default for the others; EXEC too.
                StandInSchema.Apply(connection, "CREATE PROCEDURE [dbo].[StandInSum] @a int, @b int = 5 AS BEGIN SELECT @a + @b AS s END");
                var proc = Command(connection, "dbo.StandInSum", new SqlParameter("@a", 1));
                proc.CommandType = CommandType.StoredProcedure;
                // Only @a is passed, with its @ prefix, so @b takes its declared default 5: 1 + 5
                // = 6.
                Assert.Equal(6, proc.ExecuteScalar());
                // EXEC names the procedure without dbo. and passes both arguments by name: 1 + 2 =
                // 3.
                Assert.Equal(3, Command(connection, "EXEC StandInSum @a = 1, @b = 2").ExecuteScalar());

                // Expressions: FOR XML PATH (aliases, NULLs left out, escaped; NULL without rows), STRING_SPLIT/STRING_AGG/QUOTENAME, TODATETIMEOFFSET.
                var row = Read(Command(connection, @"SELECT
                    (SELECT 1 AS id, N'a<b' AS name, NULL AS gone FOR XML PATH('row'), ROOT('x')) AS xml,
                    (SELECT PrincipalID AS id FROM Principal WHERE 1 = 0 FOR XML PATH('row'), ROOT('x')) AS none,
                    (SELECT STRING_AGG(QUOTENAME([value], '""'), N';') FROM STRING_SPLIT(N'a,b', N',')) AS quoted,
                    TODATETIMEOFFSET('2026-01-02 03:04:05', 0) AS offset"))[0][0];
                // The first subquery escapes < as &lt; and leaves out the NULL column. The rowless
                // subquery gives DBNull, not an empty root element. STRING_SPLIT yields a and b,
                // QUOTENAME wraps each in double quotes, and STRING_AGG joins them with ';'.
                // Offset 0 gives a DateTimeOffset at zero offset.
                Assert.Equal(new object[] { "<x><row><id>1</id><name>a&lt;b</name></row></x>", DBNull.Value, "\"a\";\"b\"",
                    new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero) }, row);
            }
        }
    }
}
