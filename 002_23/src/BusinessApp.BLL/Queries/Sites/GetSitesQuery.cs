/*
 * Builds the V1 SitesResult from InstanceSitesGet: the V2 query picks the sites, then one database
 * query loads every role assignment of those sites, and the loop reshapes both into site, role,
 * principal and metadata results. Roles, principals and metadata definitions are gathered once at
 * result level across all sites, while each site keeps references to them. SqlExecutionTime comes
 * from the V2 query, and RestructuringExecutionTime covers the assignment query and the reshaping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using BusinessApp.AppService.V2.Features.Instances;
using BusinessApp.BLL.Util;
using BusinessApp.Model;
using Newtonsoft.Json.Linq;

namespace BusinessApp.BLL.Queries.Sites
{
    // The V1 site listing: InstanceSitesGet's sites with every role of their type and the principals in them.
    public class GetSitesQuery : IGetSitesQuery
    {
        private readonly InstanceSitesGet _instanceSitesGet;

        public GetSitesQuery(InstanceSitesGet instanceSitesGet)
        {
            _instanceSitesGet = instanceSitesGet;
        }

        // The V1 and V2 site lists share their cache keys (ClearSiteCache).
        public static void ClearGetSitesCache(ICacheManager cacheManager, int instanceId)
        {
            ClearSiteCache.ClearGetSitesCache(cacheManager, instanceId);
        }

        // The sites of the instance with the status, of one site type (0: all), those where the principal has a role when asked.
        public SitesResult GetSites(int instanceId, SiteStatus status, int principalId, int currentPrincipalId, int siteTypeId, int skip, int take, bool onlyWherePrincipalHasRole)
        {
            // Filters are passed as strings; a siteTypeId of 0 or less and
            // onlyWherePrincipalHasRole false leave their filter null, so that filter is not
            // applied.
            return Get(new InstanceSitesGet.Query(instanceId)
            {
                Status = status, Skip = skip, Take = take, IncludeMetadataInResult = true, IncludeRolesInResult = true,
                SiteFilters = siteTypeId > 0 ? new[] { "SiteTypeId=" + siteTypeId } : null,
                RoleFilters = onlyWherePrincipalHasRole ? new[] { "*=" + principalId } : null
            });
        }

        // The site of any instance and status.
        public SitesResult GetSite(Guid sharePointWebId)
        {
            // Take = 1 returns at most one site; with no match, Sites stays empty.
            return Get(new InstanceSitesGet.Query(0) { Status = null, Take = 1, IncludeMetadataInResult = true, IncludeRolesInResult = true, SiteFilters = new[] { "SharePointWebId=" + sharePointWebId } });
        }

        private SitesResult Get(InstanceSitesGet.Query query)
        {
            var found = _instanceSitesGet.Get(query);
            // Started after the V2 query, so its time is not counted again in
            // RestructuringExecutionTime.
            var timer = Stopwatch.StartNew();
            var sites = found.Sites.ToList();
            // The site ids are used in Contains, which limits the assignment query to the sites
            // just found.
            var siteIds = sites.Select(s => s.Id).ToList();
            List<RoleQueryItem> rows;
            // A separate context, disposed once ToList has materialized the rows, so the reshaping
            // below no longer uses the database.
            using (var db = new BriretroBusinessAppEntities())
            {
                rows = (from p in db.BA_SiteRolePrincipals
                        where siteIds.Contains(p.SiteRole.SiteId)
                        join principal in db.Principal on p.BA_PrincipalPrincipalId equals principal.PrincipalID
                        join c in db.Principal on p.CreatedByPrincipalId equals c.PrincipalID into creators
                        from creator in creators.DefaultIfEmpty()
                        orderby p.Created
                        select new RoleQueryItem
                        {
                            // Id holds the site id and RepositoryConfigRoleId the role id; both
                            // are matched against each site and role when the rows are split up.
                            Id = p.SiteRole.SiteId, RepositoryConfigRoleId = p.SiteRole.RoleRepositoryConfigRoleId, Name = p.SiteRole.Role.Name, Created = p.Created,
                            PrincipalID = principal.PrincipalID, LoginName = principal.LoginName, DisplayName = principal.DisplayName, Email = principal.Email,
                            GroupId = principal.GroupId, Type = (int)principal.Type, CreatedByPrincipalID = p.CreatedByPrincipalId, CreatedByGroupId = creator.GroupId,
                            CreatedByLoginName = creator.LoginName, CreatedByDisplayName = creator.DisplayName, CreatedByEmail = creator.Email, CreatedByType = creator == null ? 0 : (int)creator.Type
                        }).ToList();
            }

            var result = new SitesResult { SqlExecutionTime = found.SqlExecutionTime, TotalCount = found.TotalCount };
            foreach (var site in sites)
            {
                // A missing SharePoint web id becomes Guid.Empty.
                var siteResult = new SiteResult(new SiteQueryItem(site.Id, site.Name, site.SharePointWebUrl, site.SharePointWebStatus.Name, site.SharePointWebId ?? Guid.Empty,
                    site.Instance.Id, site.SiteType.Id, null, null));
                foreach (var role in site.Roles)
                {
                    // Allowed principals map to a string: groups and persons give "all", groups
                    // only gives "groups", and anything else, including neither, gives "users".
                    var roleItem = new SiteRoleQueryItem(role.Id, role.Name, role.AllowMultiple, role.AllowGroups && role.AllowPersons ? "all" : role.AllowGroups ? "groups" : "users", role.InternalName, role.HideOnDisplayForm, role.HideOnNewForm, role.HideOnEditForm)
                    {
                        SortOrder = role.SortOrder, CanAddToOwnRole = role.CanAddToOwnRole, CanRemoveFromOwnRole = role.CanRemoveFromOwnRole
                    };
                    // Sites of the same type repeat a role, so it is added to the result only
                    // once.
                    if (!result.Roles.Any(r => r.Id == role.Id))
                    {
                        result.Roles.Add(new RoleResult(roleItem));
                    }

                    var reference = new RoleReferenceResult(roleItem);
                    foreach (var item in rows.Where(r => r.Id == site.Id && r.RepositoryConfigRoleId == role.Id).Select(r => new RolePrincipalQueryItem(r)))
                    {
                        reference.RolePrincipals.Add(new RolePrincipalReferenceResult(item));
                        AddPrincipal(result, item.Principal);
                        // Both the assignee and the principal who added it go into the shared
                        // principal list.
                        AddPrincipal(result, item.AddedBy);
                    }

                    siteResult.Roles.Add(reference);
                }

                foreach (var metadata in site.Metadata)
                {
                    var item = new MetadataResultItem
                    {
                        Id = metadata.Id, Value = metadata.Value, DateValue = metadata.Value is DateTimeOffset date ? date : DateTimeOffset.MinValue,
                        MetadataDefinition = new MetadataDefinitionQueryItem
                        {
                            Id = (int)metadata.Definition["id"], Name = metadata.Name, Type = (string)metadata.Definition["type"], Required = (bool)metadata.Definition["required"],
                            Definition = metadata.Definition.ToString()
                        }
                    };
                    siteResult.Metadata.Add(new MetadataResult(item));
                    // A definition shared by several sites is added only once.
                    if (!result.MetadataDefinitions.Any(d => d.Id == item.MetadataDefinition.Id))
                    {
                        result.MetadataDefinitions.Add(new MetadataDefinitionResult(item)
                        {
                            IsSitetypeMetadata = metadata.Definition["instanceDefinitionId"].Type == JTokenType.Null, InstanceId = site.Instance.Id
                        });
                    }
                }

                result.Sites.Add(siteResult);
            }

            result.RestructuringExecutionTime = timer.Elapsed;
            return result;
        }

        private static void AddPrincipal(SitesResult result, PrincipalDto principal)
        {
            // Principal ids of 0 or less are skipped, and duplicates are found by a linear scan of
            // the list.
            if (principal.PrincipalID > 0 && !result.Principals.Any(p => p.PrincipalID == principal.PrincipalID))
            {
                result.Principals.Add(principal);
            }
        }
    }
}
