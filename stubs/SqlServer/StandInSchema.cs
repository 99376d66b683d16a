// Stand-in for Microsoft SQL Server (the Meldevia database's T-SQL schema script) over SQLite, see stubs/SqlServer/README.md
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Meldevia.SqlServerStandIn
{
    /// <summary>
    /// Applies a T-SQL schema script (GO-separated batches, several statements each) to a SQLite database. The script of a
    /// database is the file named by appSetting "SqlServerStandInSchema" (relative to the AppDomain base directory), or else
    /// "MeldeviaSchema.sql" beside the database file; it is applied when a connection opens a database that has no tables.
    /// ALTER TABLE ... ADD [CONSTRAINT] (PRIMARY KEY, FOREIGN KEY, UNIQUE, DEFAULT ... FOR, columns) is merged into the table's
    /// CREATE TABLE; DROP, "IF OBJECT_ID(...) IS NOT NULL &lt;statement&gt;" and IF SCHEMA_ID(...) are skipped (the database is new),
    /// and a CREATE PROCEDURE batch is kept as text in table StandInProcedure (Name, Definition), which StandInBatch runs.
    /// </summary>
    public static class StandInSchema
    {
        public const string SettingName = "SqlServerStandInSchema", FileName = "MeldeviaSchema.sql";
        static readonly object Gate = new object();

        /// <summary>Runs a T-SQL script (as above) on an open connection in one transaction.</summary>
        public static void Apply(DbConnection connection, string script)
        {
            var c = connection as StandInConnection;
            Run(c != null ? c.Inner : (SQLiteConnection)connection, Translate(script));
        }

        /// <summary>The SQLite statements for a T-SQL script.</summary>
        public static List<string> Translate(string script)
        {
            var tables = new List<Tsql.TableDef>();
            var others = new List<List<Tok>>();
            var procedures = new List<string>();
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                bool skip = false;
                foreach (var st in Tsql.Statements(Tsql.Lex(batch)))
                {
                    int f = Tsql.NextSig(st, -1), n = Tsql.NextSig(st, f);
                    if (skip || st[f].Is("DROP")) { skip = false; continue; }
                    if (st[f].Is("IF") && n > 0 && (st[n].Is("OBJECT_ID") || st[n].Is("SCHEMA_ID")))
                    {
                        skip = st[n].Is("SCHEMA_ID") || st.Any(x => x.Is("NOT"));   // nothing exists yet: "IS NULL" guards run
                        continue;
                    }
                    if (st[f].Is("BEGIN") || st[f].Is("COMMIT") || st[f].Is("ROLLBACK")) continue;   // the script runs in one transaction
                    if (st[f].Is("CREATE") && n > 0 && (st[n].Is("PROCEDURE") || st[n].Is("PROC")))   // the batch is the procedure: SQLite has none
                    {
                        int name = Tsql.NextSig(st, n);
                        procedures.Add("INSERT OR REPLACE INTO StandInProcedure (Name, Definition) VALUES ('" + Tsql.QualifiedName(st, ref name).Replace("'", "''") + "', '" + batch.Replace("'", "''") + "')");
                        break;
                    }
                    if (st[f].Is("ALTER") && n > 0 && st[n].Is("TABLE")) { Alter(st, n, tables); continue; }
                    if (st[f].Is("CREATE") && n > 0 && st[n].Is("TABLE")) { tables.Add(Tsql.ParseCreate(st)); continue; }
                    others.Add(st);
                }
            }
            if (procedures.Count > 0) procedures.Insert(0, "CREATE TABLE IF NOT EXISTS StandInProcedure (Name text PRIMARY KEY COLLATE NOCASE, Definition text)");
            return tables.Select(Tsql.EmitCreate).Concat(others.Select(Tsql.Statement)).Concat(procedures).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        }

        static void Alter(List<Tok> st, int tableWord, List<Tsql.TableDef> tables)
        {
            int verb = st.FindIndex(tableWord, x => x.Is("ADD") || x.Is("CHECK") || x.Is("NOCHECK") || x.Is("DROP") || x.Is("ALTER") || x.Is("WITH"));
            string name = Tsql.TableName(st, tableWord + 1, verb);
            var table = tables.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("SQL Server stand-in: schema script alters table " + name + " before creating it");
            int add = st.FindIndex(verb, x => x.Is("ADD") || x.Is("ALTER") || x.Is("DROP"));
            if (add < 0 || st[add].Is("DROP")) return;   // WITH CHECK CHECK CONSTRAINT ..., DROP ...: nothing to do in a new database
            if (st[add].Is("ALTER")) throw Tsql.Unsupported("ALTER TABLE ... ALTER COLUMN in the schema script");
            foreach (var item in Tsql.SplitCommas(st, add + 1, st.Count))
            {
                int def = item.FindIndex(x => x.Is("DEFAULT")), fr = item.FindIndex(x => x.Is("FOR"));
                if (def < 0 || fr < def) { table.Items.Add(item); continue; }
                string col = Tsql.Bare(item[Tsql.NextSig(item, fr)].Text);
                var target = table.Items.FirstOrDefault(c => Tsql.IsColumn(c) && string.Equals(Tsql.Bare(c[Tsql.NextSig(c, -1)].Text), col, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("SQL Server stand-in: schema script sets a default on unknown column " + name + "." + col);
                target.Add(new Tok(K.Space, " "));
                target.AddRange(item.GetRange(def, fr - def));
            }
        }

        static void Run(SQLiteConnection c, List<string> statements)
        {
            using (var tx = c.BeginTransaction())
            {
                foreach (var s in statements)
                {
                    try { using (var cmd = new SQLiteCommand(s, c, tx)) cmd.ExecuteNonQuery(); }
                    catch (SQLiteException e) { throw new InvalidOperationException("SQL Server stand-in: schema statement failed: " + e.Message + "\n" + s, e); }
                }
                tx.Commit();
            }
        }

        internal static void EnsureApplied(SQLiteConnection c)
        {
            if (HasTables(c)) return;
            string setting = ConfigurationManager.AppSettings[SettingName], file = c.FileName;
            string path = !string.IsNullOrEmpty(setting) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, setting)
                : string.IsNullOrEmpty(file) ? null : Path.Combine(Path.GetDirectoryName(file), FileName);
            if (path == null || !File.Exists(path)) return;
            lock (Gate)
            {
                if (!HasTables(c)) Run(c, Translate(File.ReadAllText(path)));
            }
        }

        static bool HasTables(SQLiteConnection c)
        {
            using (var cmd = new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE type = 'table'", c)) return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }
    }
}
