// Stand-in for Microsoft SQL Server's T-SQL dialect: rewrites the T-SQL the project writes to SQLite, see stubs/SqlServer/README.md
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Meldevia.SqlServerStandIn
{
    internal enum K { Space, Comment, Str, Name, Word, Var, Num, Op }   // Name: [x] or "x"; Var: @x, @@x

    internal sealed class Tok
    {
        public readonly K Kind;
        public readonly string Text;
        public Tok(K kind, string text) { Kind = kind; Text = text; }
        public bool Sig => Kind != K.Space && Kind != K.Comment;
        public bool Is(string word) => Kind == K.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        public string Up => Text.ToUpperInvariant();
        public override string ToString() => Text;
    }

    /// <summary>T-SQL (as the project's files write it) to SQLite; what needs a T-SQL engine throws NotSupportedException.</summary>
    public static class Tsql
    {
        /// <summary>
        /// Now and UtcNow format with %f, which stops at milliseconds, so SYSDATETIME and
        /// SYSUTCDATETIME lose the 100-nanosecond precision they have in SQL Server. They also give
        /// text rather than a datetime2 value.
        /// </summary>
        const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", UtcNow = "strftime('%Y-%m-%d %H:%M:%f','now')";
        const string NewId = "lower(hex(randomblob(4))||'-'||hex(randomblob(2))||'-4'||substr(hex(randomblob(2)),2)||'-'||"
            + "substr('89AB',1+(abs(random())%4),1)||substr(hex(randomblob(2)),2)||'-'||hex(randomblob(6)))";
        static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;
        static readonly HashSet<string> Hints = new HashSet<string>(new[] { "NOLOCK", "HOLDLOCK", "UPDLOCK", "ROWLOCK", "PAGLOCK", "TABLOCK",
            "TABLOCKX", "XLOCK", "READPAST", "READUNCOMMITTED", "READCOMMITTED", "READCOMMITTEDLOCK", "REPEATABLEREAD", "SERIALIZABLE", "NOWAIT" }, Ci);
        static readonly HashSet<string> Starts = new HashSet<string>(new[] { "INSERT", "UPDATE", "DELETE", "SELECT", "DECLARE", "SET", "MERGE",
            "CREATE", "DROP", "ALTER", "EXEC", "EXECUTE", "IF", "ELSE", "WHILE", "BEGIN", "END", "COMMIT", "ROLLBACK", "PRINT", "RETURN", "TRUNCATE", "USE" }, Ci);
        static readonly HashSet<string> NotAlias = new HashSet<string>(new[] { "FROM", "JOIN", "ON", "AND", "OR", "WHERE", "INNER", "LEFT",
            "RIGHT", "OUTER", "CROSS", "FULL", "NOT" }, Ci);
        static readonly Dictionary<string, string> Blocked = new Dictionary<string, string>(Ci)
        {
            ["MERGE"] = "MERGE", ["WHILE"] = "WHILE", ["EXEC"] = "EXEC (stored procedures)", ["EXECUTE"] = "EXEC (stored procedures)",
            ["SP_EXECUTESQL"] = "sp_executesql", ["APPLY"] = "CROSS/OUTER APPLY", ["PIVOT"] = "PIVOT", ["UNPIVOT"] = "UNPIVOT",
            ["RAISERROR"] = "RAISERROR", ["OBJECT_ID"] = "OBJECT_ID()", ["COL_LENGTH"] = "COL_LENGTH()",
            ["PARSENAME"] = "PARSENAME()", ["OPENJSON"] = "OPENJSON", ["OPENXML"] = "OPENXML",
        };

        /// <summary>Rewrites one T-SQL command text (one or more statements) to SQLite.</summary>
        public static string ToSqlite(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql)) return sql;
            var parts = Statements(Lex(sql)).Select(Statement).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            return parts.Count == 0 ? "SELECT 0 WHERE 0" : string.Join(";\n", parts);
        }

        internal static NotSupportedException Unsupported(string what)
            => new NotSupportedException("SQL Server stand-in: " + what + " is not supported (it needs a T-SQL engine)");

        internal static List<Tok> Lex(string s)
        {
            var r = new List<Tok>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                int j = i + 1;
                K k;
                if (char.IsWhiteSpace(c)) { while (j < n && char.IsWhiteSpace(s[j])) j++; k = K.Space; }
                else if (c == '-' && j < n && s[j] == '-') { while (j < n && s[j] != '\n') j++; k = K.Comment; }
                else if (c == '/' && j < n && s[j] == '*') { int e = s.IndexOf("*/", j + 1, StringComparison.Ordinal); j = e < 0 ? n : e + 2; k = K.Comment; }
                else if (c == '\'' || ((c == 'N' || c == 'n') && j < n && s[j] == '\''))
                {
                    if (c != '\'') j++;
                    for (; j < n; j++)   // j: after the opening quote
                    {
                        if (s[j] != '\'') continue;
                        if (j + 1 < n && s[j + 1] == '\'') j++;
                        else { j++; break; }
                    }
                    k = K.Str;
                }
                else if (c == '[' || c == '"') { int e = s.IndexOf(c == '[' ? ']' : '"', j); j = e < 0 ? n : e + 1; k = K.Name; }
                else if (c == '@') { while (j < n && (char.IsLetterOrDigit(s[j]) || "_@$#".IndexOf(s[j]) >= 0)) j++; k = K.Var; }
                else if (char.IsLetter(c) || c == '_' || c == '#') { while (j < n && (char.IsLetterOrDigit(s[j]) || "_$#".IndexOf(s[j]) >= 0)) j++; k = K.Word; }
                else if (char.IsDigit(c) || (c == '.' && j < n && char.IsDigit(s[j]))) { while (j < n && (char.IsLetterOrDigit(s[j]) || s[j] == '.')) j++; k = K.Num; }
                else { if (j < n && "<>!|".IndexOf(c) >= 0 && "=>|".IndexOf(s[j]) >= 0) j++; k = K.Op; }
                r.Add(new Tok(k, s.Substring(i, j - i)));
                i = j;
            }
            return r;
        }

        internal static int NextSig(List<Tok> t, int i) { for (i++; i < t.Count; i++) if (t[i].Sig) return i; return -1; }
        internal static int PrevSig(List<Tok> t, int i) { for (i--; i >= 0; i--) if (t[i].Sig) return i; return -1; }
        internal static string Bare(string name) => name.Trim('[', ']', '"');
        internal static bool IsOp(List<Tok> t, int i, string op) => i >= 0 && i < t.Count && t[i].Kind == K.Op && t[i].Text == op;
        internal static string Word(List<Tok> t, int i) => i >= 0 && t[i].Kind == K.Word ? t[i].Up : "";

        /// <summary>The last part of a name such as [dbo].[x] starting at i; i moves to the next significant token (-1 at the end).</summary>
        internal static string QualifiedName(List<Tok> t, ref int i)
        {
            string name = Bare(t[i].Text);
            for (i = NextSig(t, i); IsOp(t, i, "."); i = NextSig(t, i)) { i = NextSig(t, i); name = Bare(t[i].Text); }
            return name;
        }

        internal static int Match(List<Tok> t, int open)
        {
            int d = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (IsOp(t, i, "(")) d++;
                else if (IsOp(t, i, ")") && --d == 0) return i;
            }
            throw new ArgumentException("SQL Server stand-in: unbalanced parentheses in SQL");
        }

        /// <summary>Splits at ';' and where T-SQL starts a new statement without one (INSERT/UPDATE/DELETE/SELECT/... at depth 0).</summary>
        internal static List<List<Tok>> Statements(List<Tok> toks)
        {
            var all = new List<List<Tok>>();
            var cur = new List<Tok>();
            string kind = null;
            int depth = 0, cases = 0, prev = -1;
            bool source = false;   // INSERT ... SELECT/VALUES or WITH ... SELECT seen
            Action flush = () =>
            {
                if (cur.Any(x => x.Sig)) all.Add(cur);
                cur = new List<Tok>(); kind = null; cases = 0; prev = -1; source = false;
            };
            foreach (var x in toks)
            {
                if (x.Kind == K.Op && depth == 0 && x.Text == ";") { flush(); continue; }
                if (x.Kind == K.Op && x.Text == "(") depth++;
                else if (x.Kind == K.Op && x.Text == ")") depth--;
                else if (x.Kind == K.Word && depth == 0)
                {
                    string u = x.Up, p = Word(cur, prev);
                    if (u == "CASE") cases++;
                    else if (u == "END" && cases > 0) cases--;
                    else if (kind != null && (cases == 0 || u != "ELSE") && StartsNew(u, kind, p, ref source)) flush();
                    if (u == "VALUES" && kind == "INSERT") source = true;
                    if (u == "INSERT" && kind == "WITH") { kind = "INSERT"; source = false; }   // WITH ... INSERT INTO t SELECT ...
                }
                cur.Add(x);
                if (x.Sig)
                {
                    prev = cur.Count - 1;
                    if (kind == null) kind = x.Kind == K.Word ? x.Up : "";
                }
            }
            flush();
            return all;
        }

        static bool StartsNew(string u, string kind, string p, ref bool source)
        {
            if (kind == "BEGIN" && p == "BEGIN") return !(u == "TRAN" || u == "TRANSACTION" || u == "TRY" || u == "CATCH");
            if (!Starts.Contains(u)) return false;
            switch (u)
            {
                case "SELECT":
                    if (p == "UNION" || p == "ALL" || p == "EXCEPT" || p == "INTERSECT") return false;
                    if ((kind == "INSERT" || kind == "WITH" || kind == "CREATE") && !source) { source = true; return false; }   // CREATE VIEW v AS SELECT
                    return true;
                case "INSERT": case "UPDATE": case "DELETE":
                    if (kind == "ALTER" || p == "ON" || p == "THEN") return false;   // ON DELETE CASCADE; MERGE ... THEN INSERT
                    if (kind == "WITH" && !source) { source = true; return false; }
                    return true;
                case "SET": return !(kind == "UPDATE" || kind == "MERGE" || kind == "CREATE" || kind == "ALTER" || p == "DELETE" || p == "UPDATE");
                case "IF": return !(p == "TABLE" || p == "INDEX" || p == "VIEW" || p == "TRIGGER");
                default: return true;
            }
        }

        static void Check(List<Tok> t)
        {
            string kind = null;
            int depth = 0;
            for (int i = 0; i < t.Count; i++)
            {
                var x = t[i];
                if (IsOp(t, i, "(")) depth++;
                else if (IsOp(t, i, ")")) depth--;
                if (x.Kind != K.Word) continue;
                string u = x.Up, next = Word(t, NextSig(t, i));
                if (kind == null) kind = u;
                if (u[0] == '#') throw Unsupported("#temp table (" + x.Text + ")");
                if (Blocked.TryGetValue(u, out var what)) throw Unsupported(what);
                if (u == "IF" && kind == "IF") throw Unsupported("IF ... BEGIN/END batch");
                if (u == "DECLARE")
                {
                    int v = NextSig(t, i);
                    throw Unsupported(v >= 0 && Word(t, NextSig(t, v)) == "TABLE" ? "table variable (DECLARE @t TABLE)" : "DECLARE @variable");
                }
                if (u == "OUTPUT" && (next == "INSERTED" || next == "DELETED")) throw Unsupported("OUTPUT ... INTO");
                if (u == "FOR" && (next == "XML" || next == "JSON") && (depth == 0 || next == "JSON" || Word(t, NextSig(t, NextSig(t, i))) != "PATH")) throw Unsupported("FOR " + next + " (but in a subquery's FOR XML PATH)");
                if (u == "BEGIN" && (next == "TRY" || next == "CATCH")) throw Unsupported("BEGIN TRY/CATCH");
                if (u == "INTO" && kind == "SELECT" && depth == 0) throw Unsupported(next.StartsWith("#") ? "#temp table (SELECT ... INTO " + next + ")" : "SELECT ... INTO");
                if (u == "TOP" && (kind == "UPDATE" || kind == "DELETE") && PrevSig(t, i) == NextSig(t, -1)) throw Unsupported(kind + " TOP (n)");
            }
        }

        /// <summary>Rewrites one statement; null when it has no SQLite counterpart that matters (SET NOCOUNT, USE, BEGIN/END of a block).</summary>
        internal static string Statement(List<Tok> st)
        {
            int f = NextSig(st, -1);
            if (f < 0) return null;
            Check(st);
            int n = NextSig(st, f);
            string kind = Word(st, f), next = Word(st, n);
            switch (kind)
            {
                case "USE": case "PRINT": case "GO": case "END": return null;
                case "SET":
                    if (n >= 0 && st[n].Kind == K.Var) throw Unsupported("SET @variable");
                    return null;   // session options: NOCOUNT, XACT_ABORT, ANSI_NULLS, QUOTED_IDENTIFIER, IDENTITY_INSERT, ...
                case "BEGIN": return next == "TRAN" || next == "TRANSACTION" ? "BEGIN TRANSACTION" : null;
                case "COMMIT": return "COMMIT";
                case "ROLLBACK": return "ROLLBACK";
                // TRUNCATE becomes a plain DELETE FROM, so unlike SQL Server's TRUNCATE TABLE it
                // does not reset an IDENTITY column to its seed. With AUTOINCREMENT, SQLite keeps
                // counting from the highest id it has used.
                case "TRUNCATE": return "DELETE FROM " + Expr(st, NextSig(st, n), st.Count).Trim();
                case "CREATE":
                    int w = n;
                    while (w >= 0 && (st[w].Is("UNIQUE") || st[w].Is("CLUSTERED") || st[w].Is("NONCLUSTERED"))) w = NextSig(st, w);
                    string what = Word(st, w);
                    if (what == "TABLE") return EmitCreate(ParseCreate(st));
                    if (what == "PROC" || what == "PROCEDURE" || what == "FUNCTION" || what == "TRIGGER" || what == "TYPE") throw Unsupported("CREATE " + what);
                    Ddl(st);
                    break;
                case "ALTER":
                    if (st.Any(x => x.Is("CONSTRAINT") || x.Is("COLUMN"))) throw Unsupported("ALTER TABLE ... CONSTRAINT/ALTER COLUMN outside the schema script");
                    int add = st.FindIndex(x => x.Is("ADD"));
                    if (add > 0) return Expr(st, 0, add + 1) + " " + Column(st.GetRange(add + 1, st.Count - add - 1));
                    break;
                case "INSERT": case "DELETE":
                    if (next != "INTO" && next != "FROM") st.InsertRange(n, new[] { new Tok(K.Word, kind == "INSERT" ? "INTO" : "FROM"), new Tok(K.Space, " ") });
                    if (kind == "DELETE") DeleteJoin(st);
                    break;
            }
            Top(st);
            return Expr(st, 0, PrevSig(st, st.Count) + 1).Trim();   // without a trailing -- comment (it would hide the ';')
        }

        static void InsertAfterLastSig(List<Tok> t, IEnumerable<Tok> add) => t.InsertRange(PrevSig(t, t.Count) + 1, add);

        /// <summary>SELECT [DISTINCT] TOP n|(n) ... -> SELECT [DISTINCT] ... LIMIT n (wrapped when it is one side of a UNION).</summary>
        static void Top(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("SELECT")) continue;
                int j = NextSig(t, i);
                if (j >= 0 && (t[j].Is("DISTINCT") || t[j].Is("ALL"))) j = NextSig(t, j);
                if (j < 0 || !t[j].Is("TOP")) continue;
                int k = NextSig(t, j), end = IsOp(t, k, "(") ? Match(t, k) + 1 : k + 1;
                var count = t.GetRange(k, end - k);
                string after = Word(t, NextSig(t, end - 1));
                if (after == "PERCENT" || after == "WITH") throw Unsupported("TOP ... PERCENT / WITH TIES");
                t.RemoveRange(j, end - j);
                int e = j, depth = 0;
                for (; e < t.Count; e++)
                {
                    if (IsOp(t, e, "(")) depth++;
                    else if (IsOp(t, e, ")")) { if (depth-- == 0) break; }
                    else if (depth == 0 && (t[e].Is("UNION") || t[e].Is("EXCEPT") || t[e].Is("INTERSECT"))) break;
                }
                string before = Word(t, PrevSig(t, i));
                bool wrap = (e < t.Count && t[e].Kind == K.Word) || before == "UNION" || before == "ALL" || before == "EXCEPT" || before == "INTERSECT";
                var tail = t.GetRange(i, e - i);
                var lim = new List<Tok> { new Tok(K.Space, " "), new Tok(K.Word, "LIMIT"), new Tok(K.Space, " ") };
                lim.AddRange(count);
                if (wrap) lim.Add(new Tok(K.Op, ")"));
                InsertAfterLastSig(tail, lim);
                if (wrap) tail.Insert(0, new Tok(K.Op, "SELECT * FROM ("));
                t.RemoveRange(i, e - i);
                t.InsertRange(i, tail);
                if (wrap) i++;
            }
        }

        /// <summary>DELETE FROM t FROM t JOIN ... WHERE ... -> DELETE FROM t WHERE rowid IN (SELECT t.rowid FROM t JOIN ... WHERE ...).</summary>
        static void DeleteJoin(List<Tok> t)
        {
            int target = NextSig(t, NextSig(t, NextSig(t, -1))), from = -1, depth = 0;   // DELETE FROM target
            for (int i = target + 1; i < t.Count && target > 0; i++)
            {
                if (IsOp(t, i, "(")) depth++;
                else if (IsOp(t, i, ")")) depth--;
                else if (depth == 0 && t[i].Is("WHERE")) break;
                else if (depth == 0 && t[i].Is("FROM")) { from = i; break; }
            }
            if (from < 0) return;
            string alias = t[PrevSig(t, from)].Text, table = Bare(alias);
            for (int i = from + 1; i < t.Count; i++)
            {
                if (!t[i].Sig || !Ci.Equals(Bare(t[i].Text), Bare(alias)) || IsOp(t, i + 1, ".")) continue;
                int q = PrevSig(t, i);
                if (t[q].Is("AS")) q = PrevSig(t, q);
                if (q > from && (t[q].Kind == K.Name || (t[q].Kind == K.Word && !NotAlias.Contains(t[q].Text)))) { table = Bare(t[q].Text); break; }
            }
            var rest = t.GetRange(from, t.Count - from);
            InsertAfterLastSig(rest, new[] { new Tok(K.Op, ")") });
            t.Clear();
            t.AddRange(Lex("DELETE FROM [" + table + "] WHERE rowid IN (SELECT " + alias + ".rowid "));
            t.AddRange(rest);
        }

        static bool HintList(List<Tok> t, int open, out int close)
        {
            close = Match(t, open);
            bool any = false;
            for (int i = open + 1; i < close; i++)
            {
                if (!t[i].Sig || IsOp(t, i, ",")) continue;
                if (t[i].Kind != K.Word || !Hints.Contains(t[i].Text)) return false;
                any = true;
            }
            return any;
        }

        internal static string Expr(List<Tok> t, int a, int b)
        {
            var sb = new StringBuilder();
            for (int i = a; i < b; i++)
            {
                var x = t[i];
                int n = NextSig(t, i);
                if (n >= b) n = -1;
                if (x.Kind == K.Str) { sb.Append(x.Text[0] == '\'' ? x.Text : x.Text.Substring(1)); continue; }
                if (x.Kind == K.Var && x.Text.StartsWith("@@", StringComparison.Ordinal))
                {
                    // @@ROWCOUNT becomes changes(), which counts only the rows changed by the last
                    // INSERT, UPDATE or DELETE. In SQL Server, @@ROWCOUNT also counts the rows a
                    // SELECT returns.
                    if (x.Up == "@@IDENTITY") sb.Append("last_insert_rowid()");
                    else if (x.Up == "@@ROWCOUNT") sb.Append("changes()");
                    else throw Unsupported(x.Text);
                    continue;
                }
                // + becomes || only when a string literal is on one side. SQL Server also
                // concatenates two string columns or parameters with +, such as FirstName +
                // LastName, but here that stays + and SQLite evaluates it as numeric addition.
                if (x.Kind == K.Op && x.Text == "+")
                {
                    int p = PrevSig(t, i);
                    if ((p >= a && t[p].Kind == K.Str) || (n >= 0 && t[n].Kind == K.Str)) { sb.Append("||"); continue; }
                }
                if (IsOp(t, i, "(") && HintList(t, i, out int c1)) { i = c1; continue; }   // bare (NOLOCK)
                if (IsOp(t, i, "(") && Word(t, n) == "SELECT" && XmlPath(t, i, out string xml, out int c3)) { sb.Append(xml); i = c3; continue; }
                if ((x.Kind == K.Word || x.Kind == K.Name) && Ci.Equals(Bare(x.Text), "dbo") && IsOp(t, i + 1, ".")) { i++; continue; }
                if (x.Kind == K.Word)
                {
                    if (x.Is("WITH") && IsOp(t, n, "(") && HintList(t, n, out int c2)) { i = c2; continue; }
                    if (x.Is("CURRENT_TIMESTAMP")) { sb.Append(Now); continue; }
                    if (IsOp(t, n, "("))
                    {
                        int close = Match(t, n);
                        string f = Function(x.Up, t, n, close);
                        if (f != null) { sb.Append(f); i = close; continue; }
                    }
                }
                sb.Append(x.Text);
            }
            return sb.ToString();
        }

        static List<string> Args(List<Tok> t, int open, int close)
        {
            var r = new List<string>();
            int d = 0, s = open + 1;
            for (int i = open + 1; i < close; i++)
            {
                if (IsOp(t, i, "(")) d++;
                else if (IsOp(t, i, ")")) d--;
                else if (d == 0 && IsOp(t, i, ",")) { r.Add(Expr(t, s, i).Trim()); s = i + 1; }
            }
            r.Add(Expr(t, s, close).Trim());
            return r;
        }

        static string Function(string name, List<Tok> t, int open, int close)
        {
            switch (name)
            {
                case "GETDATE": case "SYSDATETIME": return Now;
                case "GETUTCDATE": case "SYSUTCDATETIME": return UtcNow;
                // SCOPE_IDENTITY becomes last_insert_rowid(), which is per connection rather than
                // per scope. It gives 0 where SQL Server's SCOPE_IDENTITY gives NULL, for example
                // before any insert.
                case "SCOPE_IDENTITY": return "last_insert_rowid()";
                case "NEWID": return NewId;
                case "ISNULL": return "IFNULL(" + string.Join(", ", Args(t, open, close)) + ")";
                case "LEN": return "length(rtrim(" + Args(t, open, close)[0] + "))";
                case "YEAR": return "CAST(strftime('%Y', " + Args(t, open, close)[0] + ") AS INTEGER)";
                case "MONTH": return "CAST(strftime('%m', " + Args(t, open, close)[0] + ") AS INTEGER)";
                case "DAY": return "CAST(strftime('%d', " + Args(t, open, close)[0] + ") AS INTEGER)";
                case "DATEADD": { var a = Args(t, open, close); return DateAdd(a[0], a[1], a[2]); }
                case "STRING_AGG": return "group_concat(" + string.Join(", ", Args(t, open, close)) + ")";
                case "TODATETIMEOFFSET":   // text with the offset: StandInDataReader reads it as DateTimeOffset
                {
                    var a = Args(t, open, close);
                    return "(strftime('%Y-%m-%d %H:%M:%f', " + a[0] + ") || printf('%s%02d:%02d', CASE WHEN (" + a[1] + ") < 0 THEN '-' ELSE '+' END, abs(" + a[1] + ") / 60, abs(" + a[1] + ") % 60))";
                }
                case "QUOTENAME":
                {
                    var a = Args(t, open, close);
                    // Unlike SQL Server, whose QUOTENAME returns NULL for input longer than 128
                    // characters, this expression quotes input of any length.
                    string q = a.Count > 1 ? a[1].Substring(1, a[1].Length - 2).Replace("''", "'") : "[", end = q == "[" || q == "]" ? "]" : q;
                    return "('" + (end == "]" ? "[" : q).Replace("'", "''") + "' || replace(" + a[0] + ", '" + end.Replace("'", "''") + "', '" + (end + end).Replace("'", "''") + "') || '" + end.Replace("'", "''") + "')";
                }
                case "STRING_SPLIT":   // a table of one column, value
                {
                    var a = Args(t, open, close);
                    return "(WITH RECURSIVE [split]([value], [rest]) AS (SELECT NULL, " + a[0] + " || " + a[1] + " UNION ALL SELECT substr([rest], 1, instr([rest], " + a[1]
                        + ") - 1), substr([rest], instr([rest], " + a[1] + ") + length(" + a[1] + ")) FROM [split] WHERE [rest] <> '') SELECT [value] FROM [split] WHERE [value] IS NOT NULL)";
                }
                // Only the first two arguments are used, so a third style argument is ignored:
                // date and number formats that a style selects in SQL Server come out unformatted
                // here.
                case "CONVERT": { var a = Args(t, open, close); return Cast(a[1], a[0]); }
                case "CAST":
                    int d = 0;
                    for (int i = close - 1; i > open; i--)
                    {
                        if (IsOp(t, i, ")")) d++;
                        else if (IsOp(t, i, "(")) d--;
                        else if (d == 0 && t[i].Is("AS")) return Cast(Expr(t, open + 1, i).Trim(), string.Concat(t.GetRange(i + 1, close - i - 1)));
                    }
                    return null;
                default: return null;
            }
        }

        /// <summary>
        /// (SELECT a AS x, b ... FROM ... FOR XML PATH('row')[, ROOT('r')]) -> the same text built by SQLite: an element per row and per
        /// non-NULL column (named by its alias or column name), text XML-escaped, NULL when there is no row.
        /// </summary>
        static bool XmlPath(List<Tok> t, int open, out string xml, out int close)
        {
            close = Match(t, open);
            xml = null;
            int depth = 0, from = -1, fx = -1;
            for (int i = open + 1; i < close; i++)
            {
                if (IsOp(t, i, "(")) depth++;
                else if (IsOp(t, i, ")")) depth--;
                else if (depth == 0 && from < 0 && t[i].Is("FROM")) from = i;
                else if (depth == 0 && t[i].Is("FOR") && Word(t, NextSig(t, i)) == "XML") { fx = i; break; }
            }
            if (fx < 0) return false;
            string row = "", root = null;
            for (int i = NextSig(t, NextSig(t, fx)); i >= 0 && i < close; i = NextSig(t, i))
            {
                if (t[i].Kind != K.Word || !IsOp(t, NextSig(t, i), "(")) continue;
                string arg = t[NextSig(t, NextSig(t, i))].Text.TrimStart('N', 'n').Trim('\'');
                if (t[i].Is("PATH")) row = arg;
                else if (t[i].Is("ROOT")) root = arg;
            }
            var items = new List<string>();
            foreach (var item in SplitCommas(t, NextSig(t, open) + 1, from < 0 ? fx : from))
            {
                int last = PrevSig(item, item.Count), before = PrevSig(item, last);
                string name = Bare(item[last].Text), e = Expr(item, 0, before >= 0 && item[before].Is("AS") ? before : item.Count).Trim();
                items.Add("CASE WHEN (" + e + ") IS NULL THEN '' ELSE '<" + name + ">' || replace(replace(replace(CAST((" + e + ") AS TEXT), '&', '&amp;'), '<', '&lt;'), '>', '&gt;') || '</" + name + ">' END");
            }
            string rows = (row.Length > 0 ? "'<" + row + ">' || " : "") + string.Join(" || ", items) + (row.Length > 0 ? " || '</" + row + ">'" : "");
            xml = "(SELECT " + (root != null ? "'<" + root + ">' || " : "") + "group_concat([xml], '')" + (root != null ? " || '</" + root + ">'" : "")
                + " FROM (SELECT " + rows + " AS [xml] " + (from < 0 ? "" : Expr(t, from, fx)) + "))";
            return true;
        }

        static string DateAdd(string unit, string n, string x)
        {
            string u;
            int k = 1;
            switch (Bare(unit).ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": u = "years"; break;
                case "quarter": case "qq": case "q": u = "months"; k = 3; break;
                case "month": case "mm": case "m": u = "months"; break;
                case "week": case "wk": case "ww": u = "days"; k = 7; break;
                case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": case "weekday": case "dw": case "w": u = "days"; break;
                case "hour": case "hh": u = "hours"; break;
                case "minute": case "mi": case "n": u = "minutes"; break;
                case "second": case "ss": case "s": u = "seconds"; break;
                case "millisecond": case "ms": return "strftime('%Y-%m-%d %H:%M:%f', " + x + ", ((" + n + ") / 1000.0) || ' seconds')";
                default: throw Unsupported("DATEADD(" + unit + ", ...)");
            }
            return "strftime('%Y-%m-%d %H:%M:%f', " + x + ", ((" + n + ") * " + k + ") || ' " + u + "')";
        }

        static string BaseType(string type)
        {
            string b = type.Trim();
            int p = b.IndexOf('(');
            return Bare((p < 0 ? b : b.Substring(0, p)).Trim()).ToLowerInvariant();
        }

        static string Cast(string x, string type)
        {
            switch (BaseType(type))
            {
                case "date": return "date(" + x + ")";
                // The value is left as it is, so a date-only string keeps no time part and an
                // invalid date raises no error, where SQL Server would convert the value or fail.
                case "datetime": case "datetime2": case "smalldatetime": case "datetimeoffset": return "(" + x + ")";   // dates are ISO text already
                // bit maps to INTEGER, so CAST(5 AS bit) gives 5 here but 1 in SQL Server.
                case "int": case "bigint": case "smallint": case "tinyint": case "bit": return "CAST(" + x + " AS INTEGER)";
                // Exact SQL Server types such as decimal, numeric and money become REAL, a binary
                // floating-point value, so fractions such as 0.1 are no longer exact.
                case "decimal": case "numeric": case "money": case "smallmoney": case "float": case "real": return "CAST(" + x + " AS REAL)";
                case "varbinary": case "binary": case "image": return "CAST(" + x + " AS BLOB)";
                // BaseType drops any length, so CAST(x AS varchar(3)) keeps the whole string,
                // where SQL Server truncates it to three characters.
                default: return "CAST(" + x + " AS TEXT)";
            }
        }

        // ---- DDL: CREATE TABLE / CREATE INDEX ----

        internal sealed class TableDef
        {
            public string Name;
            public List<Tok> Head;
            public List<List<Tok>> Items = new List<List<Tok>>();
        }

        internal static string TableName(List<Tok> t, int from, int to)
        {
            int last = PrevSig(t, to);
            return last >= from ? Bare(t[last].Text) : "";
        }

        internal static List<List<Tok>> SplitCommas(List<Tok> t, int a, int b)
        {
            var r = new List<List<Tok>>();
            int d = 0, s = a;
            for (int i = a; i < b; i++)
            {
                if (IsOp(t, i, "(")) d++;
                else if (IsOp(t, i, ")")) d--;
                else if (d == 0 && IsOp(t, i, ",")) { r.Add(t.GetRange(s, i - s)); s = i + 1; }
            }
            r.Add(t.GetRange(s, b - s));
            return r;
        }

        internal static TableDef ParseCreate(List<Tok> st)
        {
            int open = st.FindIndex(x => x.Kind == K.Op && x.Text == "("), close = Match(st, open);
            return new TableDef { Name = TableName(st, 0, open), Head = st.GetRange(0, open), Items = SplitCommas(st, open + 1, close) };
        }

        internal static bool IsColumn(List<Tok> item)
        {
            string w = Word(item, NextSig(item, -1));
            return !(w == "CONSTRAINT" || w == "PRIMARY" || w == "FOREIGN" || w == "UNIQUE" || w == "CHECK" || w == "INDEX");
        }

        internal static string EmitCreate(TableDef d)
        {
            string identity = d.Items.Where(c => IsColumn(c) && c.Any(x => x.Is("IDENTITY"))).Select(c => Bare(c[NextSig(c, -1)].Text)).FirstOrDefault();
            var parts = new List<string>();
            foreach (var item in d.Items.Select(i => new List<Tok>(i)).OrderBy(i => IsColumn(i) ? 0 : 1))   // SQLite: columns first
            {
                if (IsColumn(item)) { parts.Add(Column(item)); continue; }
                int pk = item.FindIndex(x => x.Is("PRIMARY")), open = pk < 0 ? -1 : item.FindIndex(pk, x => x.Kind == K.Op && x.Text == "(");
                if (identity != null && open > 0)
                {
                    var cols = item.GetRange(open + 1, Match(item, open) - open - 1).Where(x => x.Sig && !x.Is("ASC") && !x.Is("DESC")).ToList();
                    if (cols.Count == 1 && Ci.Equals(Bare(cols[0].Text), identity)) continue;   // already INTEGER PRIMARY KEY
                }
                Ddl(item);
                parts.Add(Expr(item, 0, item.Count).Trim());
            }
            return Expr(d.Head, 0, d.Head.Count).Trim() + " (\n  " + string.Join(",\n  ", parts) + "\n)";
        }

        /// <summary>One column definition: T-SQL types to SQLite declared types System.Data.SQLite maps back to .NET types.</summary>
        internal static string Column(List<Tok> c)
        {
            int name = NextSig(c, -1), ti = NextSig(c, name);
            if (ti < 0 || c[ti].Is("AS")) return Expr(c, 0, c.Count).Trim();
            string type = Bare(c[ti].Text).ToLowerInvariant(), args = "";
            int end = ti + 1, a = NextSig(c, ti);
            if (IsOp(c, a, "(")) { int m = Match(c, a); args = string.Concat(c.GetRange(a, m - a + 1)).Replace(" ", ""); end = m + 1; }
            if (Ci.Equals(args, "(max)")) args = "";
            var rest = c.GetRange(end, c.Count - end);
            bool identity = rest.Any(x => x.Is("IDENTITY"));
            for (int i = 0; i < rest.Count; i++)
            {
                var x = rest[i];
                int e = i;
                // The IDENTITY(seed, increment) arguments are removed with the word, so the column
                // numbers from 1 by 1 as SQLite's AUTOINCREMENT does, whatever seed and step SQL
                // Server would have used.
                if (x.Is("IDENTITY")) { int nx = NextSig(rest, i); if (IsOp(rest, nx, "(")) e = Match(rest, nx); }
                else if (identity && x.Is("CONSTRAINT") && Word(rest, NextSig(rest, NextSig(rest, i))) == "PRIMARY") e = NextSig(rest, NextSig(rest, NextSig(rest, i)));
                else if (identity && x.Is("PRIMARY")) e = NextSig(rest, i);
                else if (x.Is("FOREIGN")) e = NextSig(rest, i);
                else if (!(x.Is("ROWGUIDCOL") || x.Is("SPARSE") || x.Is("FILESTREAM") || x.Is("CLUSTERED") || x.Is("NONCLUSTERED"))) continue;
                rest.RemoveRange(i, e - i + 1);
                i--;
            }
            if (identity) return (Expr(c, 0, ti) + "INTEGER PRIMARY KEY AUTOINCREMENT" + Expr(rest, 0, rest.Count)).Trim();
            // A length such as nvarchar(50) stays in the declared type, but SQLite does not
            // enforce it, so a longer value is stored where SQL Server would reject it with a
            // truncation error.
            string sqlType = type + args;
            switch (type)
            {
                case "datetime2": case "smalldatetime": sqlType = "datetime"; break;
                case "datetimeoffset": sqlType = "datetimeoffset"; break;   // read back as DateTimeOffset (StandInDataReader)
                case "nvarchar": case "varchar": case "nchar": case "char": case "ntext": case "text": case "sysname": case "uniqueidentifier":
                    int col = rest.FindIndex(x => x.Is("COLLATE")), cn = col < 0 ? -1 : NextSig(rest, col);
                    if (cn < 0) sqlType += " COLLATE NOCASE";   // SQL Server's default collations compare case-insensitively
                    else rest[cn] = new Tok(K.Word, rest[cn].Up.Contains("_CS") || rest[cn].Up.Contains("BIN") ? "BINARY" : "NOCASE");
                    break;
            }
            return (Expr(c, 0, ti) + sqlType + Expr(rest, 0, rest.Count)).Trim();
        }

        /// <summary>Drops what SQLite's DDL lacks: CLUSTERED, INCLUDE (...), WITH (options), ON [PRIMARY], TEXTIMAGE_ON x.</summary>
        internal static void Ddl(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                int n = NextSig(t, i), e = i;
                if (t[i].Is("CLUSTERED") || t[i].Is("NONCLUSTERED")) e = i;
                else if ((t[i].Is("INCLUDE") || t[i].Is("WITH")) && IsOp(t, n, "(")) e = Match(t, n);
                else if (t[i].Is("TEXTIMAGE_ON") && n > 0) e = n;
                else if (t[i].Is("ON") && n > 0 && Ci.Equals(Bare(t[n].Text), "PRIMARY") && Word(t, NextSig(t, n)) != "KEY") e = n;
                else continue;
                t.RemoveRange(i, e - i + 1);
                i--;
            }
        }
    }
}
