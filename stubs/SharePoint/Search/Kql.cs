// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Doc = System.Collections.Generic.IDictionary<string, object>;

namespace Microsoft.SharePoint.Client.Search.Query
{
    /// <summary>KQL: free text, prop:value (phrase or word* match; path: is a URL prefix), prop=value, &lt; &lt;= &gt; &gt;= &lt;&gt;,
    /// a..b ranges, dates at day precision, AND / OR / NOT / -term, parentheses; juxtaposed terms AND, except repeated
    /// restrictions on one property, which OR (MS-KQL 2.2.4).</summary>
    internal sealed class Kql
    {
        private static readonly string[] Ops = { "<=", ">=", "<>", ":", "=", "<", ">" };
        private static readonly string[] DateFormats = { "yyyy-M-d", "yyyy-M-d'T'H:m:s", "yyyy-M-d'T'H:m:sK", "yyyy-M-d'T'H:m:s.FFFFFFFK", "M/d/yyyy", "M/d/yyyy H:m:s" };
        private static readonly Regex DateLike = new Regex(@"^(\d{4}-\d{1,2}-\d{1,2}|\d{1,2}/\d{1,2}/\d{4})");
        private readonly List<Token> tokens = new List<Token>();
        private int pos;

        private sealed class Token
        {
            public string Kind, Prop, Op, Value;
            public bool Wild;
        }

        private Kql(string text)
        {
            Lex(text ?? "");
        }

        public static Func<Doc, bool> Parse(string text)
        {
            var p = new Kql(text);
            var f = p.Or();
            return f;
        }

        private void Lex(string s)
        {
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c) || c == '+') { i++; continue; }
                if (c == '(' || c == ')') { tokens.Add(new Token { Kind = c.ToString() }); i++; continue; }
                if (c == '-' && i + 1 < s.Length && !char.IsWhiteSpace(s[i + 1])) { tokens.Add(new Token { Kind = "NOT" }); i++; continue; }
                int j = i;
                while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_')) j++;
                var op = j > i ? Ops.FirstOrDefault(o => string.CompareOrdinal(s, j, o, 0, o.Length) == 0) : null;
                string prop = null;
                if (op != null)
                {
                    prop = s.Substring(i, j - i);
                    i = j + op.Length;
                }
                string value;
                if (i < s.Length && (s[i] == '"' || (prop != null && s[i] == '\'')))
                {
                    var end = s.IndexOf(s[i], i + 1);
                    if (end < 0) end = s.Length;
                    value = s.Substring(i + 1, end - i - 1);
                    i = Math.Min(s.Length, end + 1);
                }
                else
                {
                    j = i;
                    while (j < s.Length && !char.IsWhiteSpace(s[j]) && s[j] != ')' && (s[j] != '(' || j > i)) j++;
                    value = s.Substring(i, j - i);
                    i = j;
                    if (prop == null && (value == "AND" || value == "OR" || value == "NOT")) { tokens.Add(new Token { Kind = value }); continue; }
                }
                var wild = value.EndsWith("*");
                tokens.Add(new Token { Kind = "TERM", Prop = prop, Op = op ?? ":", Value = wild ? value.TrimEnd('*') : value, Wild = wild });
            }
        }

        private string Peek => pos < tokens.Count ? tokens[pos].Kind : "END";

        private Func<Doc, bool> Or()
        {
            var parts = new List<Func<Doc, bool>> { And() };
            while (Peek == "OR")
            {
                pos++;
                parts.Add(And());
            }
            return parts.Count == 1 ? parts[0] : d => parts.Any(p => p(d));
        }

        private Func<Doc, bool> And()
        {
            var parts = new List<KeyValuePair<string, Func<Doc, bool>>>();
            while (Peek != "END" && Peek != ")" && Peek != "OR")
            {
                var explicitAnd = Peek == "AND";
                if (explicitAnd) pos++;
                string prop;
                var f = Unary(out prop);
                var last = parts.Count - 1;
                if (!explicitAnd && last >= 0 && prop != null && string.Equals(parts[last].Key, prop, StringComparison.OrdinalIgnoreCase))
                {
                    var before = parts[last].Value;
                    parts[last] = new KeyValuePair<string, Func<Doc, bool>>(prop, d => before(d) || f(d));
                }
                else
                {
                    parts.Add(new KeyValuePair<string, Func<Doc, bool>>(prop, f));
                }
            }
            if (parts.Count == 0) return d => false;
            return parts.Count == 1 ? parts[0].Value : d => parts.All(p => p.Value(d));
        }

        private Func<Doc, bool> Unary(out string prop)
        {
            prop = null;
            var t = pos < tokens.Count ? tokens[pos++] : new Token { Kind = "END" };
            switch (t.Kind)
            {
                case "NOT":
                    string ignored;
                    var inner = Unary(out ignored);
                    return d => !inner(d);
                case "(":
                    var group = Or();
                    if (Peek == ")") pos++;
                    return group;
                case "TERM":
                    prop = t.Prop;
                    return Term(t);
                default:
                    return d => true;
            }
        }

        private static Func<Doc, bool> Term(Token t)
        {
            if (t.Prop == null)
            {
                if (t.Value.Length == 0) return d => t.Wild;
                // Free text is tested only against the string property values that SearchIndex
                // builds, so document content is never searched, unlike SharePoint's full-text
                // index.
                return d => d.Values.SelectMany(Util.Many).Any(v => v is string && TextMatch((string)v, t.Value, t.Wild));
            }
            var isPath = string.Equals(t.Prop, "path", StringComparison.OrdinalIgnoreCase);
            return d =>
            {
                object v;
                if (!d.TryGetValue(t.Prop, out v) || v == null) return t.Op == "<>";
                var range = t.Value.IndexOf("..", StringComparison.Ordinal);
                return Util.Many(v).Any(x => range > 0
                    ? Compare(x, ">=", t.Value.Substring(0, range), false, false) && Compare(x, "<=", t.Value.Substring(range + 2), false, false)
                    : Compare(x, t.Op, t.Value, t.Wild, isPath));
            };
        }

        private static bool Compare(object x, string op, string q, bool wild, bool isPath)
        {
            DateTime qd, xd;
            if (!wild && TryDate(q, out qd) && TryDate(x, out xd))
            {
                var dayOnly = q.IndexOf(':') < 0;
                var lo = dayOnly ? qd.Date : qd;
                var hi = dayOnly ? lo.AddDays(1) : qd.AddTicks(1);
                return Cmp(op, xd < lo ? -1 : xd >= hi ? 1 : 0);
            }
            double qn, xn;
            var inv = CultureInfo.InvariantCulture;
            var s = Convert.ToString(x, inv);
            if (!wild && double.TryParse(q, NumberStyles.Float, inv, out qn) && double.TryParse(s, NumberStyles.Float, inv, out xn)) return Cmp(op, xn.CompareTo(qn));
            if (op == ":") return isPath ? s.StartsWith(q, StringComparison.OrdinalIgnoreCase) : TextMatch(s, q, wild);
            if (wild && (op == "=" || op == "<>")) return s.StartsWith(q, StringComparison.OrdinalIgnoreCase) == (op == "=");
            return Cmp(op, string.Compare(s, q, StringComparison.OrdinalIgnoreCase));
        }

        private static bool Cmp(string op, int c)
        {
            switch (op)
            {
                case "<": return c < 0;
                case "<=": return c <= 0;
                case ">": return c > 0;
                case ">=": return c >= 0;
                case "<>": return c != 0;
                default: return c == 0;
            }
        }

        internal static bool TryDate(object v, out DateTime d)
        {
            if (v is DateTime) { d = (DateTime)v; return true; }
            var s = v as string;
            d = default(DateTime);
            return s != null && DateLike.IsMatch(s) && (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)
                || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d));
        }

        // The phrase occurs in the text at word boundaries (with a wildcard: at the start of a word).
        private static bool TextMatch(string text, string phrase, bool wild)
        {
            phrase = phrase.Trim();
            if (phrase.Length == 0) return wild;
            for (int at = text.IndexOf(phrase, StringComparison.OrdinalIgnoreCase); at >= 0; at = text.IndexOf(phrase, at + 1, StringComparison.OrdinalIgnoreCase))
            {
                var end = at + phrase.Length;
                var startOk = at == 0 || !char.IsLetterOrDigit(text[at - 1]) || !char.IsLetterOrDigit(phrase[0]);
                var endOk = wild || end == text.Length || !char.IsLetterOrDigit(text[end]) || !char.IsLetterOrDigit(phrase[phrase.Length - 1]);
                if (startOk && endOk) return true;
            }
            return false;
        }
    }
}
