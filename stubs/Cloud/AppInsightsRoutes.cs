// Stand-in for the Application Insights query API (through Azure Resource Manager, and the v1 apps API): evaluates a small Kusto subset over rows from the data file, see stubs/Cloud/README.md
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Meldevia.CloudStandIn
{
    internal static class AppInsightsRoutes
    {
        private static readonly Regex ArmPath = new Regex(@"^/subscriptions/[^/]+/resourcegroups/[^/]+/providers/microsoft\.insights/components/[^/]+/api/query$", RegexOptions.IgnoreCase);
        private static readonly Regex CondToken = new Regex(@"\s*(datetime\([^)]*\)|ago\([^)]*\)|now\(\)|'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*""|==|!=|>=|<=|=~|!~|>|<|\(|\)|[^\s()<>=!~]+)");

        public static Resp Handle(Req r, CloudData data, AzureAdRoutes aad)
        {
            bool arm = r.At(0) == "subscriptions";
            if (arm ? !ArmPath.IsMatch(r.Path) : !(r.Seg.Length == 4 && r.Seg[3] == "query"))
            {
                return Error(404, arm ? "ResourceNotFound" : "PathNotFoundError", "No Application Insights query route at " + r.Path);
            }
            // Any non-empty x-api-key passes without the key being checked, whereas Application
            // Insights rejects a key that does not belong to the application; without a key, or on
            // the ARM route, only a token issued by this stub's sign-in routes passes.
            if (arm || string.IsNullOrEmpty(r.Headers["x-api-key"])) aad.RequireToken(r);
            string query = r.Method == "POST" ? (string)r.Json()["query"] : r["query"];
            if (string.IsNullOrWhiteSpace(query)) return Error(400, "BadArgumentError", "The request had some invalid properties: query is missing");
            List<string> names, types;
            List<JArray> rows;
            lock (data)
            {
                Run(data.AppInsights, query, out names, out types, out rows);
            }
            if (arm)
            {
                // api-version 2014-12-01-preview shape, as ApplicationInsightsDataImport reads it.
                var cols = names.Select((n, i) => new JObject { ["ColumnName"] = n, ["DataType"] = ClrType(types[i]), ["ColumnType"] = types[i] });
                return Resp.Json(200, new JObject { ["Tables"] = new JArray(new JObject { ["TableName"] = "Table_0", ["Columns"] = new JArray(cols), ["Rows"] = new JArray(rows) }) });
            }
            var v1Cols = names.Select((n, i) => new JObject { ["name"] = n, ["type"] = types[i] });
            return Resp.Json(200, new JObject { ["tables"] = new JArray(new JObject { ["name"] = "PrimaryResult", ["columns"] = new JArray(v1Cols), ["rows"] = new JArray(rows) }) });
        }

        private static Resp Error(int status, string code, string message)
        {
            return Resp.Json(status, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } });
        }

        private static HttpError Bad(string message) => new HttpError(Error(400, "BadArgumentError", message));

        private static string ClrType(string kusto)
        {
            switch (kusto)
            {
                case "datetime": return "DateTime";
                case "long": return "Int64";
                case "real": return "Double";
                case "bool": return "Boolean";
                case "dynamic": return "Object";
                default: return "String";
            }
        }

        private static string KustoType(JToken t)
        {
            switch (t?.Type)
            {
                case JTokenType.Date: return "datetime";
                case JTokenType.Integer: return "long";
                case JTokenType.Float: return "real";
                case JTokenType.Boolean: return "bool";
                case JTokenType.Object: case JTokenType.Array: return "dynamic";
                default: return "string";
            }
        }

        /// <summary>Table | where ... | project a, b | order by c [asc|desc] | take n (also top n by c, limit n, sort by).</summary>
        private static void Run(JObject tables, string query, out List<string> names, out List<string> types, out List<JArray> result)
        {
            var parts = Regex.Split(query, @"\|(?=(?:[^'""]*['""][^'""]*['""])*[^'""]*$)").Select(p => p.Trim()).ToList();
            var source = tables[parts[0]] as JArray;
            if (source == null) throw Bad("'" + parts[0] + "': Failed to resolve table or column expression named '" + parts[0] + "'");
            var rows = source.OfType<JObject>().ToList();
            names = rows.SelectMany(o => o.Properties().Select(p => p.Name)).Distinct().ToList();
            var all = names;
            foreach (var part in parts.Skip(1))
            {
                var m = Regex.Match(part, @"^(\w+)\s+(.*)$", RegexOptions.Singleline);
                string op = m.Success ? m.Groups[1].Value : part, arg = m.Success ? m.Groups[2].Value.Trim() : "";
                switch (op)
                {
                    case "where":
                        var tokens = CondToken.Matches(arg).Cast<Match>().Select(x => x.Groups[1].Value).ToList();
                        int pos = 0;
                        var pred = Or(tokens, ref pos, all);
                        rows = rows.Where(pred).ToList();
                        break;
                    case "project":
                        names = arg.Split(',').Select(c => c.Trim()).ToList();
                        var unknown = names.FirstOrDefault(c => !all.Contains(c));
                        if (unknown != null) throw Bad("'project' operator: Failed to resolve scalar expression named '" + unknown + "'");
                        all = names;
                        break;
                    case "take":
                    case "limit":
                        rows = rows.Take(int.Parse(arg)).ToList();
                        break;
                    case "order":
                    case "sort":
                    case "top":
                        // Sorting takes one column only and top's count may be left out, whereas
                        // Kusto allows several sort columns and requires top's count.
                        var sm = Regex.Match(arg, @"^(?:(\d+)\s+)?by\s+(\w+)(?:\s+(asc|desc))?$");
                        if (!sm.Success || !all.Contains(sm.Groups[2].Value))
                        {
                            throw Bad("'" + op + "' operator: invalid sort expression '" + arg + "'");
                        }
                        string col = sm.Groups[2].Value;
                        Func<JObject, IComparable> key = o => o[col] == null || o[col].Type == JTokenType.Null ? null : (o[col] as JValue)?.Value as IComparable ?? o[col].ToString();
                        rows = (sm.Groups[3].Value == "asc" ? rows.OrderBy(key) : rows.OrderByDescending(key)).ToList();
                        if (sm.Groups[1].Success) rows = rows.Take(int.Parse(sm.Groups[1].Value)).ToList();
                        break;
                    // Only where, project, order/sort by, top and take/limit are understood here;
                    // any other operator, such as extend, summarize or join, gives a 400, while
                    // the real query language accepts them.
                    default:
                        throw Bad("Query could not be parsed: unsupported operator '" + op + "' (stand-in supports where, project, order/sort by, top, take/limit)");
                }
            }
            var cols = names;
            // Column types come from the first non-null value of each column in the loaded rows,
            // before any filtering, and a column with no value is typed string; the real tables
            // have a fixed schema, so a type here can differ from the service's.
            types = cols.Select(c => KustoType(source.OfType<JObject>().Select(o => o[c]).FirstOrDefault(v => v != null && v.Type != JTokenType.Null))).ToList();
            result = rows.Select(o => new JArray(cols.Select(c => o[c]?.Type == JTokenType.Date ? new JValue(Utc((DateTime)o[c]).ToString("yyyy-MM-ddTHH:mm:ss.fffZ")) : o[c] ?? JValue.CreateNull()))).ToList();
        }

        private static Func<JObject, bool> Or(List<string> t, ref int pos, List<string> cols)
        {
            var left = And(t, ref pos, cols);
            while (pos < t.Count && t[pos] == "or")
            {
                pos++;
                var a = left;
                var b = And(t, ref pos, cols);
                left = o => a(o) || b(o);
            }
            return left;
        }

        private static Func<JObject, bool> And(List<string> t, ref int pos, List<string> cols)
        {
            var left = Compare(t, ref pos, cols);
            while (pos < t.Count && t[pos] == "and")
            {
                pos++;
                var a = left;
                var b = Compare(t, ref pos, cols);
                left = o => a(o) && b(o);
            }
            return left;
        }

        private static Func<JObject, bool> Compare(List<string> t, ref int pos, List<string> cols)
        {
            if (pos < t.Count && t[pos] == "(")
            {
                pos++;
                var inner = Or(t, ref pos, cols);
                if (pos >= t.Count || t[pos++] != ")") throw Bad("'where' operator: missing ')'");
                return inner;
            }
            if (pos + 2 >= t.Count) throw Bad("'where' operator: incomplete condition");
            string col = t[pos], op = t[pos + 1];
            object value = Value(t[pos + 2]);
            pos += 3;
            if (!cols.Contains(col)) throw Bad("'where' operator: Failed to resolve column or scalar expression named '" + col + "'");
            return o =>
            {
                var cell = o[col];
                if (cell == null || cell.Type == JTokenType.Null) return op == "!=" || op == "!~";
                int cmp;
                if (value is DateTime)
                {
                    DateTime d;
                    if (cell.Type == JTokenType.Date) d = Utc((DateTime)cell);
                    else if (!DateTime.TryParse((string)cell, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
                    {
                        return false;
                    }
                    cmp = d.CompareTo((DateTime)value);
                }
                else if (value is double)
                {
                    double n;
                    if (!double.TryParse(cell.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return false;
                    cmp = n.CompareTo((double)value);
                }
                else
                {
                    string s = cell.Type == JTokenType.Boolean ? cell.ToString().ToLowerInvariant() : cell.ToString(), v = value.ToString();
                    switch (op)
                    {
                        case "=~": return string.Equals(s, v, StringComparison.OrdinalIgnoreCase);
                        case "!~": return !string.Equals(s, v, StringComparison.OrdinalIgnoreCase);
                        case "contains": return s.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0;
                        case "!contains": return s.IndexOf(v, StringComparison.OrdinalIgnoreCase) < 0;
                        case "startswith": return s.StartsWith(v, StringComparison.OrdinalIgnoreCase);
                        case "endswith": return s.EndsWith(v, StringComparison.OrdinalIgnoreCase);
                        case "has": return Regex.IsMatch(s, @"(^|\W)" + Regex.Escape(v) + @"($|\W)", RegexOptions.IgnoreCase);
                    }
                    cmp = string.CompareOrdinal(s, v);
                }
                switch (op)
                {
                    case "==": return cmp == 0;
                    case "!=": return cmp != 0;
                    case ">": return cmp > 0;
                    case ">=": return cmp >= 0;
                    case "<": return cmp < 0;
                    case "<=": return cmp <= 0;
                    default: throw Bad("'where' operator: unsupported comparison '" + op + "'");
                }
            };
        }

        private static DateTime Utc(DateTime d)
        {
            return d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d.ToUniversalTime();
        }

        private static object Value(string t)
        {
            var m = Regex.Match(t, @"^(datetime|ago)\((.*)\)$");
            if (t == "now()") return DateTime.UtcNow;
            if (m.Success && m.Groups[1].Value == "datetime")
            {
                DateTime d;
                if (!DateTime.TryParse(m.Groups[2].Value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
                {
                    throw Bad("Invalid datetime literal: " + t);
                }
                return d;
            }
            if (m.Success)
            {
                // Only the d, h, m, s and ms units are read; Kusto's other timespan units, such as
                // microsecond or tick, give a 400 here.
                var span = Regex.Match(m.Groups[2].Value.Trim(), @"^(\d+(?:\.\d+)?)(d|h|m|s|ms)$");
                if (!span.Success) throw Bad("Invalid timespan literal: " + t);
                double n = double.Parse(span.Groups[1].Value, CultureInfo.InvariantCulture);
                var units = new Dictionary<string, double> { { "d", 86400000 }, { "h", 3600000 }, { "m", 60000 }, { "s", 1000 }, { "ms", 1 } };
                return DateTime.UtcNow.AddMilliseconds(-n * units[span.Groups[2].Value]);
            }
            if (t.Length >= 2 && (t[0] == '\'' || t[0] == '"')) return Regex.Unescape(t.Substring(1, t.Length - 2));
            double num;
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out num)) return num;
            return t; // true/false and bare words compare as text
        }
    }
}
