/*
 * Answers a site query in memory. It first loads the matching sites from a fresh entity context. A
 * few bulk queries then fetch the metadata definitions, values and roles of their site types. Only
 * when role filters are given does it also load the principals holding roles on those sites. Each
 * site is built into a Site with its metadata and roles, and all filters and the free-text test
 * then run on those objects. The survivors are sorted with Compare, paged, and stripped of
 * metadata or roles unless requested; TotalCount counts every match before paging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BusinessApp.Model;
using Newtonsoft.Json.Linq;

namespace BusinessApp.AppService.V2.Features.Instances
{
    // The sites of an instance (0: of every instance) with their metadata and every role of their type: filtered, ordered and paged.
    // A filter is "name op value", op one of = != >= <= > < (":" is "="), compared as numbers, dates or text (case-insensitive):
    // SiteFilters name Id, Name, Url, SiteTypeId, Status, SharePointWebId or Created; MetadataFilters a metadata field;
    // RoleFilters a role's internal name ("*": any role) and a principal's login or id: the sites where it holds the role.
    // OrderBy: Name (default), Created or a metadata field, " desc" for descending. Freetext: part of the name or of a metadata value.
    public class InstanceSitesGet
    {
        /// <summary>
        /// The name group is lazy, and two-character operators are listed before their
        /// one-character prefixes, so the first operator wins whole. For example, 'Id&gt;=10'
        /// splits into 'Id', '&gt;=' and '10', and 'Name=a=b' into 'Name', '=' and 'a=b'. The value
        /// may be empty.
        /// </summary>
        private static readonly Regex FilterPattern = new Regex("^(.+?)(>=|<=|!=|=|:|>|<)(.*)$");

        public Task<Result> GetAsync(Query query)
        {
            return Task.FromResult(Get(query));
        }

        public Result Get(Query query)
        {
            // The elapsed time reported covers loading, filtering, sorting and paging, not only
            // database time.
            var timer = Stopwatch.StartNew();
            var instanceId = query.InstanceId;
            var status = query.Status;
            // A new context is created and disposed on each call, apart from any unit of work.
            // AsNoTracking loads untracked entities.
            using (var db = new BriretroBusinessAppEntities())
            {
                // InstanceId 0 selects every instance. A null Status selects any status, while a
                // new Query asks only for Active.
                var sites = db.BA_Site.AsNoTracking().Where(s => (instanceId == 0 || s.SiteType.InstanceId == instanceId) && (status == null || (SiteStatus?)s.Status == status))
                    .Select(s => new { Site = s, s.SiteType.InstanceId }).ToList();
                var siteIds = sites.Select(s => s.Site.Id).ToList();
                var typeIds = sites.Select(s => s.Site.SiteTypeId).Distinct().ToList();
                // Definitions without a site type are skipped. Ordering by SortOrder here fixes
                // the order of each site's Metadata list.
                var definitions = db.BA_MetadataDefinition.AsNoTracking().Where(d => d.SiteTypeId != null && typeIds.Contains(d.SiteTypeId.Value)).OrderBy(d => d.SortOrder).ToList();
                var values = db.BA_SiteMetadata.AsNoTracking().Where(v => siteIds.Contains(v.SiteId)).ToList();
                // Ordering by SortOrder here fixes the order of each site's Roles list.
                var roles = db.BA_Role.AsNoTracking().Where(r => typeIds.Contains(r.SiteTypeId)).OrderBy(r => r.SortOrder).ToList();
                // holders stays null without role filters. The role test below is then never run,
                // because All over an empty list is true.
                var holders = (query.RoleFilters ?? new string[0]).Length == 0 ? null
                    : (from p in db.BA_SiteRolePrincipals where siteIds.Contains(p.SiteRole.SiteId)
                       join principal in db.Principal on p.BA_PrincipalPrincipalId equals principal.PrincipalID
                       select new { p.SiteRole.SiteId, p.SiteRole.Role.InternalName, principal.PrincipalID, principal.LoginName }).ToList();

                // Every site gets one Metadata per definition of its type, with null text when no
                // value row exists. Filters and sorting therefore see a missing value as null.
                var found = sites.Select(s => new Site
                {
                    Id = s.Site.Id, Name = s.Site.Name, SharePointWebUrl = s.Site.Url, SharePointWebId = s.Site.SharePointWebId, Created = s.Site.Created,
                    SharePointWebStatus = new Named { Name = s.Site.Status.ToString() }, Instance = new Reference { Id = s.InstanceId }, SiteType = new Reference { Id = s.Site.SiteTypeId },
                    Metadata = definitions.Where(d => d.SiteTypeId == s.Site.SiteTypeId).Select(d => ToMetadata(d, values.FirstOrDefault(v => v.SiteId == s.Site.Id && v.MetadataDefinitionId == d.Id))).ToList(),
                    Roles = roles.Where(r => r.SiteTypeId == s.Site.SiteTypeId).Select(r => new Role
                    {
                        Id = r.RepositoryConfigRoleId, Name = r.Name, InternalName = r.InternalName, SortOrder = r.SortOrder, AllowGroups = true, AllowPersons = true, AllowMultiple = true,
                        CanAddToOwnRole = r.CanAddToOwnRole, CanRemoveFromOwnRole = r.CanRemoveFromOwnRole
                    }).ToList()
                }).Where(s => (query.SiteFilters ?? new string[0]).All(f => Matches(f, name => SiteField(s, name)))
                    && (query.MetadataFilters ?? new string[0]).All(f => Matches(f, name => s.Metadata.FirstOrDefault(m => Same(m.Name, name))?.Text))
                    && (query.RoleFilters ?? new string[0]).All(f => Matches(f, name => holders.Where(h => h.SiteId == s.Id && (name == "*" || Same(h.InternalName, name))),
                        (held, wanted) => held.Any(h => Same(h.LoginName, wanted) || h.PrincipalID.ToString() == wanted)))
                    && (string.IsNullOrWhiteSpace(query.Freetext) || new[] { s.Name }.Concat(s.Metadata.Select(m => m.Text))
                        .Any(t => t != null && t.IndexOf(query.Freetext.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)))
                    .ToList();

                // For example, 'Created desc' splits into key and direction, and words after the
                // second are ignored. Doubled spaces yield empty words, so 'Name  desc' sorts
                // ascending.
                var order = (query.OrderBy ?? "Name").Trim().Split(' ');
                // Name and Created are matched case-sensitively. Created sorts through its
                // round-trip text, which Compare parses back as a date. Any other key is a
                // metadata field; an unknown field gives null for every site, so all keys tie and
                // the stable sort keeps load order.
                Func<Site, string> key = s => order[0] == "Name" ? s.Name : order[0] == "Created" ? s.Created.ToString("o") : s.Metadata.FirstOrDefault(m => Same(m.Name, order[0]))?.Text;
                var comparer = Comparer<string>.Create(Compare);
                // The direction word is matched ignoring case.
                var ordered = order.Length > 1 && Same(order[1], "desc") ? found.OrderByDescending(key, comparer) : found.OrderBy(key, comparer);
                return new Result
                {
                    Sites = ordered.Skip(query.Skip).Take(query.Take > 0 ? query.Take : int.MaxValue).Select(s =>
                    {
                        // Metadata and roles are removed only after filtering and sorting, so they
                        // still count for both.
                        s.Metadata = query.IncludeMetadataInResult ? s.Metadata : new List<Metadata>();
                        s.Roles = query.IncludeRolesInResult ? s.Roles : new List<Role>();
                        return s;
                    }).ToList(),
                    TotalCount = query.TotalCountMax > 0 ? Math.Min(found.Count, query.TotalCountMax) : found.Count,
                    SqlExecutionTime = timer.Elapsed
                };
            }
        }

        private static Metadata ToMetadata(BA_MetadataDefinition definition, BA_SiteMetadata value)
        {
            // A missing value row gives null text and an Id of 0.
            var text = value?.Value;
            object typed = text;
            // Only a 'datetime' definition whose text parses becomes a DateTimeOffset, and text
            // without an offset is read as UTC. Unparsable dates stay text.
            if (definition.Type == "datetime" && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
            {
                typed = date;
            }

            return new Metadata
            {
                Id = value?.Id ?? 0, Name = definition.Name, Value = typed, Text = text,
                Definition = JObject.FromObject(new
                {
                    id = definition.Id, type = definition.Type, title = definition.Title, required = definition.Required, instanceDefinitionId = definition.InstanceDefinitionId,
                    HideOnDisplayForm = false, HideOnEditForm = false, HideOnNewForm = false
                })
            };
        }

        private static string SiteField(Site site, string name)
        {
            // Field names must match exactly, case included. Unknown names throw rather than
            // matching nothing.
            switch (name)
            {
                case "Id": return site.Id.ToString();
                case "Name": return site.Name;
                case "Url": return site.SharePointWebUrl;
                case "SiteTypeId": return site.SiteType.Id.ToString();
                case "Status": return site.SharePointWebStatus.Name;
                case "SharePointWebId": return site.SharePointWebId?.ToString();
                // The round-trip 'o' format lets Compare parse the value back as a date.
                case "Created": return site.Created.ToString("o");
                default: throw new ArgumentException("Unknown site filter field: " + name);
            }
        }

        private static bool Matches(string filter, Func<string, string> field)
        {
            // Plain field filters allow ordered operators and use Compare for '=', so '10' and
            // '10.0' are equal as numbers.
            return Matches(filter, field, (actual, wanted) => Compare(actual, wanted) == 0, true);
        }

        private static bool Matches<T>(string filter, Func<string, T> field, Func<T, string, bool> equals)
        {
            // With custom equality and no ordering, '<', '>', '<=' and '>=' always give false.
            return Matches(filter, field, equals, false);
        }

        private static bool Matches<T>(string filter, Func<string, T> field, Func<T, string, bool> equals, bool ordered)
        {
            // A null filter is matched as empty and throws like any other malformed filter.
            var match = FilterPattern.Match(filter ?? string.Empty);
            if (!match.Success)
            {
                throw new ArgumentException("A filter is name, operator and value: " + filter);
            }

            // Name and value are both trimmed, so 'Name = a' works. ':' falls to the default
            // branch and acts as '='.
            var actual = field(match.Groups[1].Value.Trim());
            var wanted = match.Groups[3].Value.Trim();
            switch (match.Groups[2].Value)
            {
                case "!=": return !equals(actual, wanted);
                // For non-string fields 'actual as string' would be null, but ordered is false
                // there, so Compare is never reached.
                case ">=": return ordered && Compare(actual as string, wanted) >= 0;
                case "<=": return ordered && Compare(actual as string, wanted) <= 0;
                case ">": return ordered && Compare(actual as string, wanted) > 0;
                case "<": return ordered && Compare(actual as string, wanted) < 0;
                default: return equals(actual, wanted);
            }
        }

        // Numbers as numbers, dates as dates, else text ignoring case; no value sorts first.
        private static int Compare(string a, string b)
        {
            if (a == null || b == null)
            {
                return a == null ? (b == null ? 0 : -1) : 1;
            }

            // Both values must parse as invariant decimals, exponents allowed. For example, '9'
            // sorts before '10' numerically, though after it as text.
            if (decimal.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && decimal.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                return x.CompareTo(y);
            }

            // Values without an offset are taken as UTC.
            if (DateTimeOffset.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) && DateTimeOffset.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var e))
            {
                return d.CompareTo(e);
            }

            // This is an ordinal comparison ignoring case, not a culture-aware one.
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public class Query
        {
            public Query(int instanceId)
            {
                InstanceId = instanceId;
            }

            public int InstanceId { get; }
            /// <summary>
            /// Set this to null to include every status.
            /// </summary>
            public SiteStatus? Status { get; set; } = SiteStatus.Active;
            public string[] SiteFilters { get; set; }
            public string[] MetadataFilters { get; set; }
            public string[] RoleFilters { get; set; }
            public string OrderBy { get; set; }
            public string Freetext { get; set; }
            public int Skip { get; set; }
            public int Take { get; set; }
            public int TotalCountMax { get; set; }
            public bool IncludeMetadataInResult { get; set; }
            public bool IncludeRolesInResult { get; set; }
        }

        public class Result
        {
            public IEnumerable<Site> Sites { get; set; }
            public TimeSpan SqlExecutionTime { get; set; }
            public int TotalCount { get; set; }
        }

        public class Site
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string SharePointWebUrl { get; set; }
            public Named SharePointWebStatus { get; set; }
            public Guid? SharePointWebId { get; set; }
            public DateTime Created { get; set; }
            public Reference Instance { get; set; }
            public Reference SiteType { get; set; }
            public IEnumerable<Metadata> Metadata { get; set; }
            public IEnumerable<Role> Roles { get; set; }
        }

        public class Named
        {
            public string Name { get; set; }
        }

        public class Reference
        {
            public int Id { get; set; }
        }

        public class Metadata
        {
            public int Id { get; set; }
            public string Name { get; set; }

            // A DateTimeOffset for a date field, else the stored text.
            public object Value { get; set; }
            /// <summary>
            /// This is the raw stored text, used for filters, sorting and free text.
            /// </summary>
            public string Text { get; set; }
            public JObject Definition { get; set; }
        }

        public class Role
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string InternalName { get; set; }
            public int SortOrder { get; set; }
            public bool AllowGroups { get; set; }
            public bool AllowPersons { get; set; }
            public bool AllowMultiple { get; set; }
            public bool HideOnDisplayForm { get; set; }
            public bool HideOnEditForm { get; set; }
            public bool HideOnNewForm { get; set; }
            public bool CanAddToOwnRole { get; set; }
            public bool CanRemoveFromOwnRole { get; set; }
        }
    }
}
