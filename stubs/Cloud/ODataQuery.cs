// Stand-in for Microsoft Graph: the OData query options the cloud stand-in evaluates ($filter, $search, $select), see stubs/Cloud/README.md
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Meldevia.CloudStandIn
{
    internal static class ODataQuery
    {
        private static readonly Regex Token = new Regex(@"\s*('(?:[^']|'')*'|\(|\)|,|:|[^\s(),:']+)");

        public static JToken Get(JToken o, string path)
        {
            foreach (var part in path.Split('/'))
            {
                var obj = o as JObject;
                o = obj?.GetValue(part, StringComparison.OrdinalIgnoreCase);
            }
            return o;
        }

        /// <summary>$filter: eq ne gt ge lt le, and/or/not, in (...), startswith/endswith(p,'v'), p/any(x:x eq 'v').</summary>
        public static Func<JObject, bool> Filter(string text)
        {
            var tokens = Token.Matches(text).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            var parser = new FilterParser { T = tokens };
            var f = parser.Or();
            if (parser.I != tokens.Count) throw Invalid(text);
            return o => f(p => Get(o, p));
        }

        /// <summary>$search: "property:term" clauses joined by AND/OR; a term matches at the start of a word.</summary>
        public static Func<JObject, bool> Search(string text)
        {
            var parts = Regex.Matches(text, "\"([^\"]*)\"|\\b(AND|OR)\\b").Cast<Match>().ToList();
            if (parts.Count == 0) throw Invalid(text, "Syntax error: $search must be \"property:term\" clauses");
            return o =>
            {
                bool? result = null;
                string op = "AND";
                foreach (var m in parts)
                {
                    if (m.Groups[2].Success)
                    {
                        op = m.Groups[2].Value;
                        continue;
                    }
                    var clause = m.Groups[1].Value;
                    int colon = clause.IndexOf(':');
                    if (colon < 0) throw Invalid(text, "Syntax error: expected \"property:term\" in $search");
                    var term = clause.Substring(colon + 1);
                    var value = Get(o, clause.Substring(0, colon));
                    var values = value is JArray ? value.Values<string>() : new[] { (string)value };
                    bool hit = values.Any(v => v != null && Regex.IsMatch(v, @"(^|[^\p{L}\p{N}])" + Regex.Escape(term), RegexOptions.IgnoreCase));
                    result = result == null ? hit : op == "OR" ? result.Value || hit : result.Value && hit;
                    op = "AND";
                }
                return result ?? false;
            };
        }

        /// <summary>$select: id plus the named properties (null when absent); all properties without $select.</summary>
        public static JObject Project(JObject o, string select, string odataType)
        {
            JObject res;
            if (string.IsNullOrWhiteSpace(select)) res = (JObject)o.DeepClone();
            else
            {
                res = new JObject { ["id"] = o["id"] };
                foreach (var p in select.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0 && x != "id"))
                {
                    var prop = o.Properties().FirstOrDefault(x => string.Equals(x.Name, p, StringComparison.OrdinalIgnoreCase));
                    res[prop?.Name ?? p] = prop?.Value.DeepClone() ?? JValue.CreateNull();
                }
            }
            if (odataType != null) res.AddFirst(new JProperty("@odata.type", odataType));
            return res;
        }

        private static HttpError Invalid(string text, string message = null)
        {
            return HttpError.Graph(400, "BadRequest", message ?? "Invalid filter clause: " + text);
        }

        /// <summary>
        /// Both sides are compared by their text: as numbers if both parse, then as dates, and
        /// otherwise as case-insensitive strings. So the literal '5' eq 5 matches here, while Graph
        /// rejects operands of mismatched types with a 400 BadRequest.
        /// </summary>
        private static int Compare(JToken a, JToken b)
        {
            if (a == null || a.Type == JTokenType.Null || b == null || b.Type == JTokenType.Null)
            {
                return (a == null || a.Type == JTokenType.Null) == (b == null || b.Type == JTokenType.Null) ? 0 : -1;
            }
            string sa = a.Type == JTokenType.Date ? ((DateTime)a).ToString("o") : a.ToString(), sb = b.ToString();
            DateTime da, db;
            double na, nb;
            if (double.TryParse(sa, NumberStyles.Float, CultureInfo.InvariantCulture, out na) && double.TryParse(sb, NumberStyles.Float, CultureInfo.InvariantCulture, out nb))
            {
                return na.CompareTo(nb);
            }
            if (DateTime.TryParse(sa, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out da) && DateTime.TryParse(sb, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out db) && sb.Length >= 10)
            {
                return da.CompareTo(db);
            }
            return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
        }

        private class FilterParser
        {
            public List<string> T;
            public int I;

            private string Peek() => I < T.Count ? T[I] : null;

            private string Next()
            {
                if (I >= T.Count) throw Invalid(string.Join(" ", T));
                return T[I++];
            }

            private void Expect(string s)
            {
                if (Next() != s) throw Invalid(string.Join(" ", T));
            }

            private bool Is(string word) => string.Equals(Peek(), word, StringComparison.OrdinalIgnoreCase);

            public Func<Func<string, JToken>, bool> Or()
            {
                var left = And();
                while (Is("or"))
                {
                    I++;
                    var a = left;
                    var b = And();
                    left = r => a(r) || b(r);
                }
                return left;
            }

            private Func<Func<string, JToken>, bool> And()
            {
                var left = Unary();
                while (Is("and"))
                {
                    I++;
                    var a = left;
                    var b = Unary();
                    left = r => a(r) && b(r);
                }
                return left;
            }

            private Func<Func<string, JToken>, bool> Unary()
            {
                if (Is("not"))
                {
                    I++;
                    var inner = Unary();
                    return r => !inner(r);
                }
                if (Peek() == "(")
                {
                    I++;
                    var inner = Or();
                    Expect(")");
                    return inner;
                }
                string name = Next();
                int slash = name.LastIndexOf('/');
                string lambda = slash > 0 ? name.Substring(slash + 1).ToLowerInvariant() : null;
                if (lambda == "any" || lambda == "all")
                {
                    string path = name.Substring(0, slash);
                    Expect("(");
                    string v = Next();
                    Expect(":");
                    var inner = Or();
                    Expect(")");
                    return r =>
                    {
                        var items = (r(path) as JArray) ?? new JArray();
                        Func<JToken, bool> test = el => inner(p => p == v ? el : p.StartsWith(v + "/") ? Get(el, p.Substring(v.Length + 1)) : r(p));
                        return lambda == "any" ? items.Any(test) : items.All(test);
                    };
                }
                if (Peek() == "(")
                {
                    I++;
                    string path = Next();
                    Expect(",");
                    var arg = Literal();
                    Expect(")");
                    string fn = name.ToLowerInvariant();
                    if (fn != "startswith" && fn != "endswith")
                    {
                        throw Invalid(name, "Unsupported or invalid query filter clause specified for function '" + name + "'");
                    }
                    return r =>
                    {
                        var s = (string)r(path);
                        return s != null && (fn == "startswith" ? s.StartsWith((string)arg, StringComparison.OrdinalIgnoreCase) : s.EndsWith((string)arg, StringComparison.OrdinalIgnoreCase));
                    };
                }
                string op = Next().ToLowerInvariant();
                if (op == "in")
                {
                    Expect("(");
                    var list = new List<JToken>();
                    while (Peek() != ")")
                    {
                        list.Add(Literal());
                        if (Peek() == ",") I++;
                    }
                    I++;
                    return r => list.Any(x => Compare(r(name), x) == 0);
                }
                var lit = Literal();
                switch (op)
                {
                    case "eq": return r => Compare(r(name), lit) == 0;
                    case "ne": return r => Compare(r(name), lit) != 0;
                    case "gt": return r => Compare(r(name), lit) > 0;
                    case "ge": return r => Compare(r(name), lit) >= 0;
                    case "lt": return r => Compare(r(name), lit) < 0;
                    case "le": return r => Compare(r(name), lit) <= 0;
                    default: throw Invalid(op, "Unsupported filter operator '" + op + "'");
                }
            }

            private JToken Literal()
            {
                string t = Next();
                if (t.StartsWith("'")) return new JValue(t.Substring(1, t.Length - 2).Replace("''", "'"));
                switch (t.ToLowerInvariant())
                {
                    case "null": return JValue.CreateNull();
                    case "true": return new JValue(true);
                    case "false": return new JValue(false);
                    // Any other unquoted token, such as a number or a GUID, becomes a string value
                    // for Compare to parse, whereas OData reads a bare name such as displayName as
                    // a property path, not as text.
                    default: return new JValue(t);
                }
            }
        }
    }
}
