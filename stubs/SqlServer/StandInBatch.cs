// Stand-in for Microsoft SQL Server's batch execution (variables, IF/ELSE, temporary tables, MERGE, stored procedures) over SQLite, see stubs/SqlServer/README.md
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace Meldevia.SqlServerStandIn
{
    /// <summary>
    /// Runs a T-SQL batch statement by statement on one SQLite connection, as far as the project's SQL needs: DECLARE/SET/SELECT @v =
    /// (values bound as SQLite parameters), DECLARE @t TABLE, CREATE TABLE #t and SELECT ... INTO #t (TEMP tables, dropped when the
    /// batch ends), IF [NOT] ... [BEGIN ... END] [ELSE ...], MERGE (each source row matched against the target as it was before the
    /// statement; OUTPUT INSERTED... INTO) and EXEC / CommandType.StoredProcedure (the procedures the schema script created). The
    /// result sets are kept, in order, for one DataTableReader; Rows counts the rows of INSERT/UPDATE/DELETE/MERGE.
    /// </summary>
    internal sealed class StandInBatch
    {
        static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;
        readonly SQLiteConnection c;
        readonly SQLiteTransaction tx;
        readonly List<string> temps = new List<string>();
        readonly List<DataTable> results = new List<DataTable>();
        Dictionary<string, object> vars = new Dictionary<string, object>(Ci);   // "@name" -> value
        HashSet<string> tableVars = new HashSet<string>(Ci);
        public int Rows = -1;

        internal StandInBatch(SQLiteConnection c, SQLiteTransaction tx, IEnumerable<SQLiteParameter> parameters)
        {
            this.c = c;
            this.tx = tx;
            foreach (var p in parameters) vars["@" + p.ParameterName.TrimStart('@', ':', '$')] = p.Value ?? DBNull.Value;
        }

        /// <summary>Whether a batch needs this runner (else Tsql.ToSqlite runs it as one SQLite command).</summary>
        internal static bool Needed(List<List<Tok>> statements) => statements.Any(st =>
        {
            int f = Tsql.NextSig(st, -1), n = Tsql.NextSig(st, f);
            string w = Tsql.Word(st, f);
            return w == "DECLARE" || w == "IF" || w == "MERGE" || w == "EXEC" || w == "EXECUTE" || st.Any(x => x.Kind == K.Word && x.Text[0] == '#')
                || ((w == "SET" || w == "SELECT") && n > 0 && st[n].Kind == K.Var && Tsql.IsOp(st, Tsql.NextSig(st, n), "=")) || (w == "SELECT" && Into(st) > 0);
        });

        public DataTableReader Reader() => new DataTableReader(results.Count == 0 ? new[] { new DataTable() } : results.ToArray());

        public void Run(List<List<Tok>> statements) => Run(() => Block(statements));

        /// <summary>CommandType.StoredProcedure: the command's parameters are the procedure's arguments.</summary>
        public void RunProcedure(string name) => Run(() => Procedure(name, vars));

        void Run(Action batch)
        {
            // SQL Server keeps a #t table until the session closes, so later batches on the same
            // connection still see it; here it is dropped when this batch ends.
            try { batch(); }
            finally { foreach (var t in temps) Query("DROP TABLE IF EXISTS temp." + t); }
        }

        /// <summary>Runs the procedure (CommandType.StoredProcedure, EXEC) with the arguments by name and the declared defaults.</summary>
        void Procedure(string name, IDictionary<string, object> args)
        {
            string text;
            using (var cmd = new SQLiteCommand("SELECT Definition FROM StandInProcedure WHERE Name = @name", c, tx))
            {
                cmd.Parameters.AddWithValue("@name", name);
                text = cmd.ExecuteScalar() as string ?? throw new InvalidOperationException("SQL Server stand-in: could not find stored procedure '" + name + "'");
            }
            var t = Tsql.Lex(text);
            int i = Tsql.NextSig(t, t.FindIndex(x => x.Is("PROCEDURE") || x.Is("PROC")));
            Tsql.QualifiedName(t, ref i);
            int body = t.FindIndex(i, x => x.Is("AS"));
            var outer = Tuple.Create(vars, tableVars);
            vars = new Dictionary<string, object>(Ci);
            tableVars = new HashSet<string>(Ci);
            try
            {
                foreach (var d in Tsql.SplitCommas(t, i, body).Where(d => d.Any(x => x.Sig)))
                {
                    string v = d[Tsql.NextSig(d, -1)].Text;
                    int eq = d.FindIndex(x => x.Kind == K.Op && x.Text == "=");
                    // An argument whose name the procedure does not declare is ignored, and a
                    // parameter without a default that gets no argument becomes NULL; SQL Server
                    // raises an error in both cases.
                    vars[v] = args.TryGetValue(v, out var a) ? a : eq < 0 ? DBNull.Value : Scalar(d, eq + 1, d.Count);
                }
                // A #t created inside the procedure is not dropped when the procedure returns, as
                // it would be in SQL Server; it stays in temps until the whole batch ends.
                Block(Tsql.Statements(t.GetRange(body + 1, t.Count - body - 1)));
            }
            finally { vars = outer.Item1; tableVars = outer.Item2; }
        }

        void Block(List<List<Tok>> s)
        {
            for (int i = 0; i < s.Count; ) i = Unit(s, i, true);
        }

        static string First(List<Tok> st) => Tsql.Word(st, Tsql.NextSig(st, -1));

        int Unit(List<List<Tok>> s, int i, bool run)
        {
            var st = s[i];
            if (First(st) == "BEGIN" && st.Count(x => x.Sig) == 1)
            {
                for (i++; i < s.Count && First(s[i]) != "END"; ) i = Unit(s, i, run);
                return i + 1;
            }
            if (First(st) == "IF")
            {
                var cond = Tsql.Lex("CASE WHEN (");
                cond.AddRange(st.Skip(Tsql.NextSig(st, -1) + 1));
                cond.AddRange(Tsql.Lex(") THEN 1 ELSE 0 END"));
                bool yes = run && Convert.ToInt64(Scalar(Names(cond), 0, cond.Count)) == 1;
                i = Unit(s, i + 1, yes);
                return i < s.Count && First(s[i]) == "ELSE" ? Unit(s, i + 1, run && !yes) : i;
            }
            if (run) Execute(Names(st));
            return i + 1;
        }

        /// <summary>#t and declared @t become the names of their TEMP tables.</summary>
        List<Tok> Names(List<Tok> st) => st.Select(x => (x.Kind == K.Word && x.Text[0] == '#') || (x.Kind == K.Var && tableVars.Contains(x.Text)) ? new Tok(K.Name, "[" + x.Text + "]") : x).ToList();

        static int Into(List<Tok> st)
        {
            int depth = 0;
            for (int i = 0; i < st.Count; i++)
            {
                if (Tsql.IsOp(st, i, "(")) depth++;
                else if (Tsql.IsOp(st, i, ")")) depth--;
                else if (depth == 0 && st[i].Is("INTO")) return i;
            }
            return -1;
        }

        void Execute(List<Tok> st)
        {
            int f = Tsql.NextSig(st, -1), n = Tsql.NextSig(st, f);
            switch (First(st))
            {
                case "DECLARE":
                    foreach (var d in Tsql.SplitCommas(st, n, st.Count))
                    {
                        int v = Tsql.NextSig(d, -1), type = Tsql.NextSig(d, v), eq = d.FindIndex(x => x.Kind == K.Op && x.Text == "=");
                        if (d[v].Kind != K.Var) throw Tsql.Unsupported("DECLARE cursor");
                        // Declaring the same variable twice just overwrites its value here, while
                        // SQL Server rejects the batch.
                        if (!d[type].Is("TABLE")) { vars[d[v].Text] = eq < 0 ? DBNull.Value : Scalar(d, eq + 1, d.Count); continue; }
                        tableVars.Add(d[v].Text);
                        var create = Tsql.Lex("CREATE TABLE [" + d[v].Text + "] ");
                        create.AddRange(d.Skip(type + 1));
                        Temp(create);
                    }
                    return;
                case "SET":
                    if (st[n].Kind == K.Var) { vars[st[n].Text] = Scalar(st, Tsql.NextSig(st, n) + 1, st.Count); return; }
                    break;
                case "CREATE":
                    if (Tsql.Word(st, n) == "TABLE" && st[Tsql.NextSig(st, n)].Text.StartsWith("[#", StringComparison.Ordinal)) { Temp(st); return; }
                    break;
                case "MERGE": Merge(st); return;
                case "EXEC": case "EXECUTE":
                    if (Tsql.IsOp(st, n, "(")) throw Tsql.Unsupported("EXEC (dynamic SQL)");
                    string name = Tsql.QualifiedName(st, ref n);
                    var args = new Dictionary<string, object>(Ci);
                    foreach (var a in n < 0 ? new List<List<Tok>>() : Tsql.SplitCommas(st, n, st.Count))
                    {
                        int v = Tsql.NextSig(a, -1), eq = Tsql.NextSig(a, v);
                        if (a[v].Kind != K.Var || !Tsql.IsOp(a, eq, "=")) throw Tsql.Unsupported("EXEC with arguments not named (@p = value)");
                        args[a[v].Text] = Scalar(a, eq + 1, a.Count);
                    }
                    Procedure(name, args);
                    return;
                case "SELECT":
                    if (st[n].Kind == K.Var && Tsql.IsOp(st, Tsql.NextSig(st, n), "=")) { Assign(st); return; }
                    int into = Into(st), table = Tsql.NextSig(st, into);
                    if (into < 0) break;
                    string temp = st[table].Text;
                    st.RemoveRange(into, table - into + 1);
                    temps.Add(temp);
                    Query("CREATE TEMP TABLE " + temp + " AS " + Tsql.Statement(st));
                    return;
            }
            Query(Tsql.Statement(st), First(st) == "INSERT" || First(st) == "UPDATE" || First(st) == "DELETE" || First(st) == "WITH");
        }

        /// <summary>CREATE TABLE [#t] (...) as a TEMP table of the connection, dropped when the batch ends.</summary>
        void Temp(List<Tok> create)
        {
            var d = Tsql.ParseCreate(create);
            d.Head.Insert(Tsql.NextSig(d.Head, -1) + 1, new Tok(K.Word, " TEMP"));
            temps.Add("[" + d.Name + "]");
            Query(Tsql.EmitCreate(d));
        }

        /// <summary>SELECT @a = x, @b = y [FROM ...]: the values of the last row.</summary>
        void Assign(List<Tok> st)
        {
            var names = new List<string>();
            int depth = 0;
            for (int i = 0; i < st.Count; i++)
            {
                if (Tsql.IsOp(st, i, "(")) depth++;
                else if (Tsql.IsOp(st, i, ")")) depth--;
                if (depth > 0 || st[i].Is("FROM")) { if (depth == 0) break; continue; }
                int p = Tsql.PrevSig(st, i), eq = Tsql.NextSig(st, i);
                if (st[i].Kind != K.Var || !Tsql.IsOp(st, eq, "=") || !(st[p].Is("SELECT") || Tsql.IsOp(st, p, ","))) continue;
                names.Add(st[i].Text);
                st.RemoveRange(i, eq - i + 1);
            }
            using (var cmd = Command(Tsql.Statement(st)))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read()) for (int k = 0; k < names.Count; k++) vars[names[k]] = r.GetValue(k);
            }
        }

        object Scalar(List<Tok> t, int a, int b)
        {
            var s = Tsql.Lex("SELECT ");
            s.AddRange(t.GetRange(a, b - a));
            // When the expression is a subquery that gives several rows, SQLite uses the first
            // row's value, whereas SQL Server fails with an error.
            using (var cmd = Command(Tsql.Statement(s))) return cmd.ExecuteScalar() ?? DBNull.Value;
        }

        SQLiteCommand Command(string sql)
        {
            var cmd = new SQLiteCommand(sql, c, tx);
            foreach (var v in vars) cmd.Parameters.Add(new SQLiteParameter(v.Key, v.Value));
            return cmd;
        }

        /// <summary>Runs one SQLite statement: a result set is kept (with the stand-in's value types), else its rows are counted.</summary>
        void Query(string sql, bool count = false)
        {
            if (string.IsNullOrWhiteSpace(sql)) return;
            using (var cmd = Command(sql))
            using (var r = new StandInDataReader(cmd.ExecuteReader()))
            {
                if (r.FieldCount == 0)
                {
                    if (count && r.RecordsAffected >= 0) Rows = Math.Max(Rows, 0) + r.RecordsAffected;
                    return;
                }
                var rows = new List<object[]>();
                while (r.Read())
                {
                    var values = new object[r.FieldCount];
                    r.GetValues(values);
                    rows.Add(values);
                }
                var table = new DataTable();
                for (int k = 0; k < r.FieldCount; k++)
                {
                    // The column type comes from the values returned, not a declared type: a
                    // column whose non-null values differ in type, or that holds only NULLs, or
                    // that has no rows becomes object, where SQL Server reports the declared type.
                    var types = rows.Select(x => x[k]).Where(x => x != DBNull.Value).Select(x => x.GetType()).Distinct().ToList();
                    // A repeated column name gets an underscore and its position, so a second Id
                    // at position 2 becomes Id_2, where SQL Server returns both columns as Id.
                    table.Columns.Add(table.Columns.Contains(r.GetName(k)) ? r.GetName(k) + "_" + k : r.GetName(k), types.Count == 1 ? types[0] : typeof(object));
                }
                foreach (var row in rows) table.Rows.Add(row);
                results.Add(table);
            }
        }

        /// <summary>
        /// MERGE target [WITH (hints)] [AS] T USING (source) [AS] S ON cond WHEN MATCHED THEN UPDATE SET ... | DELETE
        /// WHEN NOT MATCHED [BY TARGET] THEN INSERT (...) VALUES (...) [OUTPUT INSERTED.... INTO @t]: the source goes into a TEMP
        /// table, each of its rows is paired with its target row (or none) first, then the actions run row by row.
        /// </summary>
        void Merge(List<Tok> st)
        {
            int i = Tsql.NextSig(st, Tsql.NextSig(st, -1));
            if (st[i].Is("INTO")) i = Tsql.NextSig(st, i);
            string target = "[" + Tsql.QualifiedName(st, ref i) + "]", alias = target;
            if (st[i].Is("WITH")) i = Tsql.NextSig(st, Tsql.Match(st, Tsql.NextSig(st, i)));
            if (st[i].Is("AS")) i = Tsql.NextSig(st, i);
            if (!st[i].Is("USING")) { alias = "[" + Tsql.Bare(st[i].Text) + "]"; i = Tsql.NextSig(st, i); }
            int u = Tsql.NextSig(st, i), e = Tsql.IsOp(st, u, "(") ? Tsql.Match(st, u) : u;
            var source = e == u ? Tsql.Lex("SELECT * FROM " + st[u].Text) : st.GetRange(u + 1, e - u - 1);
            i = Tsql.NextSig(st, e);
            if (st[i].Is("AS")) i = Tsql.NextSig(st, i);
            string sourceAlias = "[" + Tsql.Bare(st[i].Text) + "]";
            var parts = new List<int>();
            int depth = 0;
            for (int k = Tsql.NextSig(st, i); k < st.Count; k++)
            {
                if (Tsql.IsOp(st, k, "(")) depth++;
                else if (Tsql.IsOp(st, k, ")")) depth--;
                else if (depth == 0 && (st[k].Is("ON") || st[k].Is("WHEN") || st[k].Is("OUTPUT"))) parts.Add(k);
            }
            parts.Add(st.Count);
            string on = Tsql.Expr(st, parts[0] + 1, parts[1]), matched = null, notMatched = null, output = null;
            for (int p = 1; p < parts.Count - 1; p++)
            {
                var clause = st.GetRange(parts[p], parts[p + 1] - parts[p]);
                int then = clause.FindIndex(x => x.Is("THEN"));
                if (clause[0].Is("OUTPUT")) { output = Output(clause, target); continue; }
                if (then < 0 || clause.Take(then).Any(x => x.Is("SOURCE") || x.Is("AND"))) throw Tsql.Unsupported("MERGE ... WHEN NOT MATCHED BY SOURCE / WHEN ... AND");
                string action = Action(clause, then + 1, target, alias, sourceAlias);
                if (clause.Any(x => x.Is("NOT"))) notMatched = action; else matched = action;
            }
            temps.Add("[#merge]");
            Query("CREATE TEMP TABLE [#merge] AS " + Tsql.Statement(source));
            var pairs = new List<object[]>();
            using (var cmd = Command("SELECT " + sourceAlias + ".rowid, " + alias + ".rowid FROM [#merge] AS " + sourceAlias + " LEFT JOIN " + target + " AS " + alias + " ON " + on))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read()) pairs.Add(new[] { r.GetValue(0), r.GetValue(1) });
            }
            // A target row that several source rows match is acted on once per match here, for
            // example updated twice, while SQL Server fails the whole MERGE instead.
            foreach (var pair in pairs)
            {
                string action = pair[1] == DBNull.Value ? notMatched : matched;
                if (action == null) continue;
                vars["@merge_source"] = pair[0];
                vars["@merge_target"] = pair[1];
                Query(action, true);
                vars["@merge_target"] = action.StartsWith("INSERT", StringComparison.Ordinal) ? c.LastInsertRowId : pair[1];
                if (output != null && !action.StartsWith("DELETE", StringComparison.Ordinal)) Query(output);
            }
            Query("DROP TABLE temp.[#merge]");
            temps.Remove("[#merge]");
            vars.Remove("@merge_source");
            vars.Remove("@merge_target");
        }

        static string Action(List<Tok> t, int a, string target, string alias, string sourceAlias)
        {
            int verb = Tsql.NextSig(t, a - 1);
            if (t[verb].Is("DELETE")) return "DELETE FROM " + target + " WHERE rowid = @merge_target";
            if (t[verb].Is("UPDATE")) return "UPDATE " + target + " AS " + alias + " " + Tsql.Expr(t, Tsql.NextSig(t, verb), t.Count).Trim() + " FROM (SELECT * FROM [#merge] WHERE rowid = @merge_source) AS " + sourceAlias
                + " WHERE " + alias + ".rowid = @merge_target";
            int values = t.FindIndex(a, x => x.Is("VALUES")), open = Tsql.NextSig(t, values);
            return "INSERT INTO " + target + " " + Tsql.Expr(t, Tsql.NextSig(t, verb), values).Trim() + " SELECT " + Tsql.Expr(t, open + 1, Tsql.Match(t, open)).Trim()
                + " FROM [#merge] AS " + sourceAlias + " WHERE " + sourceAlias + ".rowid = @merge_source";
        }

        /// <summary>OUTPUT INSERTED.x, ... INTO [@t] [(columns)]: copies the inserted or updated row.</summary>
        static string Output(List<Tok> t, string target)
        {
            int into = t.FindIndex(x => x.Is("INTO"));
            if (into < 0 || t.Any(x => x.Is("DELETED"))) throw Tsql.Unsupported("MERGE ... OUTPUT without INTO or with DELETED");
            return "INSERT INTO " + Tsql.Expr(t, into + 1, t.Count).Trim() + " SELECT " + Tsql.Expr(t, 1, into).Trim() + " FROM " + target + " AS INSERTED WHERE INSERTED.rowid = @merge_target";
        }
    }
}
