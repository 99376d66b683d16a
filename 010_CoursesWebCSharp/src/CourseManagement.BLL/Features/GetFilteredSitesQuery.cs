/*
 * Fetches one page of an instance's sites through InstanceSitesGet and reshapes it into a
 * SitesResult, in which roles, principals and metadata definitions appear once at the top level
 * and each site holds references to them. Principal assignments come from a single raw SQL read,
 * GetRoleQueryItems, which covers all active sites of the instance. Those rows are then matched to
 * each site and role in memory.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using BusinessApp.AppService.V2.Features.Instances;
using BusinessApp.BLL.Queries.Sites;
using BusinessApp.Model;
using Newtonsoft.Json;

namespace CourseManagement.BLL.Features
{
    public class GetFilteredSitesQuery
    {

        private BusinessApp.AppService.V2.Features.Instances.InstanceSitesGet _instanceSitesGet;

        public GetFilteredSitesQuery(InstanceSitesGet instanceSitesGet)
        {
            _instanceSitesGet = instanceSitesGet;
        }

        /// <summary>
        /// freetext must not be null, because it is trimmed first. Surrounding double quotes are
        /// stripped, so a quoted "course" searches for course. A null totalCountMax becomes 150.
        /// </summary>
        public async Task<SitesResult> GetSites(int instanceId, int skip, int take, string[] siteFilters, string[] metadataFilters, string[] roleFilters, string orderby, int? totalCountMax, string freetext)
        {
            var queryResult = await _instanceSitesGet.GetAsync(new InstanceSitesGet.Query(instanceId) { MetadataFilters = metadataFilters, Skip = skip, Take = take, IncludeMetadataInResult = true, IncludeRolesInResult = true, SiteFilters = siteFilters, RoleFilters = roleFilters, OrderBy = orderby, TotalCountMax = totalCountMax ?? 150, Freetext = freetext.Trim('"', '"') });

            var sites = queryResult.Sites.ToList();

            var result = new SitesResult();
            // This is taken after the site query returns, so the span stored as
            // RestructuringExecutionTime covers the raw role read and all reshaping below, not the
            // site query's SQL.
            var sqlTimer = DateTime.Now;

            using (var dbContext = new BriretroBusinessAppEntities())
            {
                // The context only serves one raw SQL read, so lazy loading and change detection
                // are switched off.
                dbContext.Configuration.LazyLoadingEnabled = false;
                dbContext.Configuration.AutoDetectChangesEnabled = false;

                var roleQueryItems = GetRoleQueryItems(dbContext, SiteStatus.Active, instanceId: instanceId);

                foreach (var siteQueryItem in sites)
                {
                    // A null value becomes an empty string. A select field's value is wrapped as
                    // JSON with the same text for name and value, so Red becomes {"name": "Red",
                    // "value": "Red"}. DateValue is DateTimeOffset.MinValue unless the value is a
                    // DateTimeOffset.
                    var metadataItems = siteQueryItem.Metadata.Select(metadata => new BusinessApp.BLL.Queries.Sites.MetadataResultItem
                    {
                        Id = metadata.Id,
                        DateValue = metadata.Value is DateTimeOffset ? (DateTimeOffset)metadata.Value : DateTimeOffset.MinValue,
                        Value = metadata.Value != null ? ((string)metadata.Definition["type"]) == "select" ? $"{{\"name\": {JsonConvert.ToString("" + metadata.Value)}, \"value\": {JsonConvert.ToString("" + metadata.Value)}}}" : metadata.Value : "",
                        MetadataDefinition = new MetadataDefinitionQueryItem
                        {
                            Id = (int)metadata.Definition["id"],
                            Definition = JsonConvert.SerializeObject(metadata.Definition),
                            Type = (string)metadata.Definition["type"],
                            Name = metadata.Name,
                            Required = (bool)metadata.Definition["required"],
                            HideOnDisplayForm = (bool)metadata.Definition["HideOnDisplayForm"],
                            HideOnEditForm = (bool)metadata.Definition["HideOnEditForm"],
                            HideOnNewForm = (bool)metadata.Definition["HideOnNewForm"]
                        }
                    }).ToList();

                    // Allowing both groups and persons gives all, groups alone gives groups, and
                    // any other case, including neither flag, gives users.
                    var roles = siteQueryItem.Roles.Select(siteRole => new SiteRoleQueryItem
                    {
                        Id = siteRole.Id,
                        Name = siteRole.Name,
                        AllowedPrincipalTypes = siteRole.AllowGroups && siteRole.AllowPersons ? "all" : siteRole.AllowGroups ? "groups" : "users",
                        AllowMultiple = siteRole.AllowMultiple,
                        InternalName = siteRole.InternalName,
                        HideOnDisplayForm = siteRole.HideOnDisplayForm,
                        HideOnEditForm = siteRole.HideOnEditForm,
                        HideOnNewForm = siteRole.HideOnNewForm,
                        SortOrder = siteRole.SortOrder
                    }).ToList();

                    var siteQuery = new SiteQueryItem(siteQueryItem.Id, siteQueryItem.Name, siteQueryItem.SharePointWebUrl, siteQueryItem.SharePointWebStatus.Name.ToString(), (Guid)siteQueryItem.SharePointWebId, siteQueryItem.Instance.Id, siteQueryItem.SiteType.Id, metadataItems, roles);
                    var siteQueryResult = new SiteResult(siteQuery);

                    // RoleQueryItem.Id holds BA_Site.Id, so this keeps the current site's rows.
                    // The query is deferred and re-run for each role.
                    var queryItems = roleQueryItems.Where(x => x.Id == siteQueryItem.Id);

                    foreach (var role in siteQuery.Roles)
                    {
                        // Rows are attached where RepositoryConfigRoleId equals this role's Id; a
                        // role with no matching rows gets an empty list.
                        role.RolePrincipals = queryItems.Where(x => x.RepositoryConfigRoleId == role.Id).Select(roleQueryItem => new RolePrincipalQueryItem(roleQueryItem)).ToList();

                        // The reference kept on the site copies the role's descriptive fields but
                        // not SortOrder or principals; its principal list is filled below.
                        var roleReferenceResult = new RoleReferenceResult(new SiteRoleQueryItem(role.Id, role.Name, role.AllowMultiple, role.AllowedPrincipalTypes, role.InternalName, role.HideOnDisplayForm, role.HideOnNewForm, role.HideOnEditForm));

                        // The first site carrying a role Id supplies its RoleResult; later sites
                        // only add references.
                        if (!result.Roles.Any(x => x.Id == role.Id))
                        {
                            result.Roles.Add(new RoleResult(role));
                        }

                        if (role.RolePrincipals != null)
                        {
                            foreach (var rolePrincipal in role.RolePrincipals)
                            {
                                roleReferenceResult.RolePrincipals.Add(new RolePrincipalReferenceResult(rolePrincipal));

                                // Both the assigned principal and whoever added it join the shared
                                // Principals list, once per PrincipalID.
                                if (!result.Principals.Any(x => x.PrincipalID == rolePrincipal.Principal.PrincipalID))
                                {
                                    result.Principals.Add(rolePrincipal.Principal);
                                }

                                if (!result.Principals.Any(x => x.PrincipalID == rolePrincipal.AddedBy.PrincipalID))
                                {
                                    result.Principals.Add(rolePrincipal.AddedBy);
                                }
                            }
                        }

                        siteQueryResult.Roles.Add(roleReferenceResult);
                    }

                    foreach (var metadata in siteQuery.Metadata)
                    {
                        siteQueryResult.Metadata.Add(new BusinessApp.BLL.Queries.Sites.MetadataResult(metadata));

                        // Definitions are kept once per Id. IsSitetypeMetadata is true only when
                        // instanceDefinitionId is present and null in the definition JSON. A
                        // missing key yields null, which is not JTokenType.Null, so the flag is
                        // then false.
                        if (!result.MetadataDefinitions.Any(x => x.Id == metadata.MetadataDefinition.Id))
                        {
                            result.MetadataDefinitions.Add(new BusinessApp.BLL.Queries.Sites.MetadataDefinitionResult(metadata)
                            {
                                IsSitetypeMetadata = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(metadata.MetadataDefinition.Definition)["instanceDefinitionId"]?.Type == Newtonsoft.Json.Linq.JTokenType.Null,
                                InstanceId = instanceId
                            });
                        }
                    }

                    result.Sites.Add(siteQueryResult);
                }
            }
            var restructuringTime = DateTime.Now - sqlTimer;

            // TotalCount comes from the site query, not from the sites on this page.
            result.SqlExecutionTime = queryResult.SqlExecutionTime;
            result.RestructuringExecutionTime = restructuringTime;
            result.TotalCount = queryResult.TotalCount;
            return result;
        }

        private static List<RoleQueryItem> GetRoleQueryItems(BriretroBusinessAppEntities context, SiteStatus status, int? instanceId = null, Guid? sharepointWebId = null)
        {
            // Returns one row per principal assigned to a site role, with the role name,
            // assignment time and creator columns prefixed CreatedBy. The INNER JOIN on CreatedBy
            // drops assignments whose creator has no Principal row. Sites must match the status
            // and belong to either the instance's site types or the SharePoint web id.
            const string queryText = @"SELECT BA_Site.Id, Principal.*, BA_Role.RepositoryConfigRoleId, BA_Role.Name, BA_SiteRolePrincipals.Created,
                            CreatedBy.GroupId as CreatedByGroupId, CreatedBy.PrincipalID as CreatedByPrincipalID, CreatedBy.DisplayName as CreatedByDisplayName, CreatedBy.LoginName as CreatedByLoginName, CreatedBy.Type as CreatedByType, CreatedBy.Email as CreatedByEmail
                            FROM
                            Principal INNER JOIN BA_SiteRolePrincipals ON Principal.PrincipalID = BA_SiteRolePrincipals.BA_PrincipalPrincipalId
                            INNER JOIN BA_SiteRole ON BA_SiteRole.Id = BA_SiteRolePrincipals.BA_SiteRoleId
                            INNER JOIN BA_Site ON BA_Site.Id = BA_SiteRole.Site_Id
                            INNER JOIN BA_SiteType ON BA_SiteType.Id = BA_Site.SiteType_Id
                            INNER JOIN BA_Role ON BA_Role.RepositoryConfigRoleId = BA_SiteRole.Role_RepositoryConfigRoleId
                            INNER JOIN Principal AS CreatedBy ON CreatedBy.PrincipalID = BA_SiteRolePrincipals.CreatedBy_PrincipalId
                            WHERE BA_Site.Status = @SiteStatus AND 
                            (BA_SiteType.InstanceId = @InstanceId OR BA_Site.SharePointWebId = @SiteId)
";

            // SqlQuery maps columns to RoleQueryItem properties by name, so the aliases above must
            // match them. Null arguments become 0 and Guid.Empty because a parameter with a null
            // Value is not sent.
            var queryResult = context.Database.SqlQuery<RoleQueryItem>(queryText,
                new SqlParameter("@InstanceId", instanceId ?? 0),
                new SqlParameter("@SiteId", sharepointWebId ?? Guid.Empty),
                new SqlParameter("@SiteStatus", (int)status)
                ).ToList();

            return queryResult;
        }
    }
}
