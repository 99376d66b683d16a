// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Client.Search.Query
{
    /// <summary>Builds the managed properties of every list item and user profile, runs the KQL and pages the rows.</summary>
    internal static class SearchIndex
    {
        internal static readonly Guid PeopleSource = new Guid("b09a7990-05ea-4af9-81ef-edfab16c4e31");
        private static readonly string[] AlwaysReturned = { "Rank", "DocId", "Title", "Path", "Culture" };
        private static readonly string[] DefaultSelect = { "Author", "Size", "Write", "LastModifiedTime", "FileType", "IsDocument", "SPWebUrl", "SiteName" };

        public static ResultTable Run(ClientRuntimeContext context, KeywordQuery q)
        {
            if (string.IsNullOrWhiteSpace(q.QueryText))
            {
                context.AddError(new ServerException("The search request was unable to execute on FAST Search Server. The query text must not be empty."));
                return new ResultTable(new List<IDictionary<string, object>>(), 0);
            }
            var match = Kql.Parse(q.QueryText);
            var tenant = context.Tenant;
            List<Dictionary<string, object>> hits;
            lock (SharePointStandIn.Sync)
            {
                // Documents are built from the live tenant data on every query, so a change shows
                // in results at once, while SharePoint Online returns only what its crawler has
                // indexed, which lags behind edits.
                var docs = q.SourceId == PeopleSource ? tenant.Users.Where(u => u.Kind == Utilities.PrincipalType.User).Select(u => Person(tenant, u)) : Items(tenant);
                hits = docs.Where(d => match(d)).ToList();
            }
            // With an empty sort list the hits stay in tenant order (site, web, list, item), while
            // SharePoint orders them by relevance rank.
            IEnumerable<Dictionary<string, object>> ordered = hits;
            foreach (var sort in q.SortList)
            {
                var s = sort;
                Func<Dictionary<string, object>, object> key = d => { object v; return d.TryGetValue(s.Property, out v) ? v : null; };
                var cmp = Comparer<object>.Create(CompareValues);
                var o = ordered as IOrderedEnumerable<Dictionary<string, object>>;
                ordered = s.Direction == SortDirection.Descending
                    ? (o != null ? o.ThenByDescending(key, cmp) : ordered.OrderByDescending(key, cmp))
                    : (o != null ? o.ThenBy(key, cmp) : ordered.OrderBy(key, cmp));
            }
            var select = AlwaysReturned.Concat(q.SelectProperties.Count > 0 ? q.SelectProperties : (IEnumerable<string>)DefaultSelect).ToList();
            var rows = ordered.Skip(Math.Max(0, q.StartRow)).Take(Math.Max(0, Math.Min(500, q.RowLimit)))
                .Select((d, n) => Row(d, select, q.StartRow + n + 1)).ToList();
            return new ResultTable(rows, hits.Count);
        }

        private static IDictionary<string, object> Row(Dictionary<string, object> doc, List<string> select, int rank)
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in select)
            {
                object v;
                doc.TryGetValue(name, out v);
                var many = v as string[];
                row[name] = many != null ? string.Join(";", many) : v;
            }
            // Rank reflects only the row's position: row 1 gets 999, row 2 gets 998, and row 999
            // and later get 1, while SharePoint computes rank from its relevance model.
            row["Rank"] = (double)(1000 - Math.Min(rank, 999));
            return row;
        }

        private static int CompareValues(object a, object b)
        {
            DateTime da, db;
            double na, nb;
            var inv = CultureInfo.InvariantCulture;
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (Kql.TryDate(a, out da) && Kql.TryDate(b, out db)) return da.CompareTo(db);
            if (double.TryParse(Convert.ToString(a, inv), NumberStyles.Float, inv, out na) && double.TryParse(Convert.ToString(b, inv), NumberStyles.Float, inv, out nb)) return na.CompareTo(nb);
            return string.Compare(Convert.ToString(a, inv), Convert.ToString(b, inv), StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<Dictionary<string, object>> Items(TenantData tenant) => from s in tenant.Sites from w in s.Webs from l in w.Lists from i in l.Items select Item(i);
        private static string UserText(FieldUserValue u) => (u.Email ?? "") + " | " + u.LookupValue + " | " + u.Login;

        private static object Render(object v, bool asText)
        {
            var inv = CultureInfo.InvariantCulture;
            if (v is FieldUserValue) return UserText((FieldUserValue)v);
            if (v is FieldUserValue[]) return string.Join(";", ((FieldUserValue[])v).Select(UserText));
            if (v is FieldLookupValue) return ((FieldLookupValue)v).LookupValue;
            if (!asText) return v is Guid ? v.ToString() : v;
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", inv);
            if (v is bool) return (bool)v ? "1" : "0";
            return v is string[] ? v : Convert.ToString(v, inv);
        }

        private static string Suffix(string type)
        {
            switch (type)
            {
                case "User": case "UserMulti": return "OWSUSER";
                case "DateTime": return "OWSDATE";
                case "Number": case "Currency": case "Integer": return "OWSNMBR";
                case "Boolean": return "OWSBOOL";
                case "Choice": return "OWSCHCS";
                case "MultiChoice": return "OWSCHCM";
                case "Note": return "OWSMTXT";
                case "URL": return "OWSURLH";
                default: return "OWSTEXT";
            }
        }

        // A list item: each field as itself and as <name without _><OWS type suffix>, plus the built-in properties.
        private static Dictionary<string, object> Item(ItemData i)
        {
            var l = i.List;
            var w = l.Web;
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in i.Values) d[kv.Key] = Render(kv.Value, false);
            foreach (var f in l.Fields)
            {
                var v = i.Get(f.Name);
                if (v == null) continue;
                d[f.Name] = Render(v, false);
                d[f.Name.Replace("_", "") + Suffix(f.Type)] = Render(v, true);
            }
            var file = i.File;
            var editor = i.Get("Editor") as FieldUserValue;
            var author = i.Get("Author") as FieldUserValue;
            var title = i.Get("Title") as string;
            d["Title"] = string.IsNullOrEmpty(title) && file != null ? Path.GetFileNameWithoutExtension(file.Name) : title;
            d["Path"] = file != null ? Util.Host(w.Url) + i.FileRef : w.Url + "/" + l.Url + "/DispForm.aspx?ID=" + i.Id;
            d["ListId"] = l.Id.ToString();
            d["ListItemId"] = i.Id.ToString(CultureInfo.InvariantCulture);
            d["WebId"] = w.Id.ToString();
            d["SiteId"] = w.Site.Id.ToString();
            d["SPSiteUrl"] = w.Site.Url;
            d["SPWebUrl"] = d["SiteName"] = w.Url;
            d["SiteTitle"] = w.Title;
            d["ListUrl"] = w.Url + "/" + l.Url;
            d["UniqueId"] = i.UniqueId.ToString("B");
            d["contentclass"] = "STS_ListItem_" + (l.Template == 100 ? "GenericList" : l.Template == 101 ? "DocumentLibrary" : l.Template.ToString(CultureInfo.InvariantCulture));
            d["IsDocument"] = file != null;
            d["Filename"] = file?.Name;
            d["FileType"] = d["FileExtension"] = file == null ? null : Path.GetExtension(file.Name).TrimStart('.').ToLowerInvariant();
            d["Size"] = file?.Bytes.Length ?? 0;
            d["Author"] = author?.LookupValue;
            d["ModifiedBy"] = editor?.LookupValue;
            d["Created"] = i.Get("Created");
            d["Write"] = d["LastModifiedTime"] = i.Get("Modified");
            d["Culture"] = Culture(w.Language);
            d["DocId"] = (long)(i.UniqueId.GetHashCode() & 0x7fffffff);
            return d;
        }

        // A user profile: every profile property (SPS-X also as X) plus the usual people managed properties.
        private static Dictionary<string, object> Person(TenantData t, PrincipalData u)
        {
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            Func<string, string> p = k => { string v; return u.Profile.TryGetValue(k, out v) ? v : null; };
            foreach (var kv in u.Profile)
            {
                d[kv.Key] = kv.Value;
                if (kv.Key.StartsWith("SPS-", StringComparison.OrdinalIgnoreCase) && p(kv.Key.Substring(4)) == null) d[kv.Key.Substring(4)] = kv.Value;
            }
            var account = p("AccountName") ?? u.LoginName;
            d["AccountName"] = account;
            d["PreferredName"] = d["Title"] = p("PreferredName") ?? u.Title;
            d["JobTitle"] = p("SPS-JobTitle") ?? p("Title");
            d["WorkEmail"] = p("WorkEmail") ?? u.Email;
            d["UserName"] = u.Email;
            d["Location"] = p("Location") ?? p("SPS-Location") ?? p("Office");
            d["OfficeNumber"] = p("Office");
            d["Path"] = t.MySiteHostUrl + "/Person.aspx?accountname=" + Uri.EscapeDataString(account ?? "");
            d["contentclass"] = "urn:content-class:SPSPeople";
            d["Culture"] = (p("SPS-MUILanguages") ?? "en-US").Split(',')[0].Trim();
            d["DocId"] = (long)u.Id;
            return d;
        }

        private static string Culture(uint lcid)
        {
            try
            {
                return new CultureInfo((int)lcid).Name;
            }
            catch (CultureNotFoundException)
            {
                return "en-US";
            }
        }
    }
}
