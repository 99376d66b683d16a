/*
 * Reads and administers the instances of an app. Every change checks through IRoleManager that the
 * caller is an instance administrator, and all reads and writes go through the one unit of work.
 * Metadata definitions live on the instance and may be copied onto each site type, where a copy
 * points back through InstanceDefinitionId. Updates can push new values to those copies, and
 * removal detaches them. ReSyncInstanceRoleAssignments compares what the database says each site's
 * SharePoint groups should hold with what SharePoint reports, and can apply the difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AutoMapper;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using BusinessApp.AppService.V2.DomainLogic.Principal;
using BusinessApp.BLL.Objects;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.BLL.Managers
{
    // Instances of an app: their metadata fields, who may create sites, and their sites' SharePoint group memberships.
    public class InstanceManager : IInstanceManager
    {
        private readonly IBusinessAppUnitOfWork _uow;
        private readonly IRoleManager _roleManager;
        private readonly IPrincipalManager _principalManager;
        private readonly IBusinessAppPrincipalManager _businessAppPrincipalManager;
        private readonly ISharePointSiteManager _sharePointSiteManager;

        public InstanceManager(IBusinessAppUnitOfWork uow, IRoleManager roleManager, IPrincipalManager principalManager,
            IBusinessAppPrincipalManager businessAppPrincipalManager, ISharePointSiteManager sharePointSiteManager)
        {
            _uow = uow;
            _roleManager = roleManager;
            _principalManager = principalManager;
            _businessAppPrincipalManager = businessAppPrincipalManager;
            _sharePointSiteManager = sharePointSiteManager;
        }

        public IEnumerable<BA_Instance> GetInstancesByAppName(string appName)
        {
            // Archived instances are included; results are ordered by title.
            return _uow.GetRepository<BA_Instance>().Query(i => i.App).Where(i => i.App.Name == appName).OrderBy(i => i.Title).ToList();
        }

        public BA_Instance GetInstanceById(int instanceId, bool includeArchived)
        {
            var instance = _uow.GetRepository<BA_Instance>().Query(i => i.App, i => i.Administrators).FirstOrDefault(i => i.Id == instanceId);
            // A missing instance and a hidden archived one raise the same exception.
            if (instance == null || (instance.IsArchived && !includeArchived))
            {
                throw new ArgumentException("Instance not found with id: " + instanceId);
            }

            return instance;
        }

        // Compares the SharePoint groups of the instance's sites with the principals of the roles that fill them;
        // with commit, adds who is missing and removes who has no such role. Returns what differs.
        public string ReSyncInstanceRoleAssignments(int instanceId, bool commit)
        {
            // Called only for its exception. Archived instances pass, and existence is checked
            // before rights.
            GetInstanceById(instanceId, true);
            _roleManager.EnsureCurrentUserIsInstanceAdmin(instanceId);
            var report = new StringBuilder();
            // Only sites with status Created and a URL are compared; all others are skipped.
            var sites = _uow.GetRepository<BA_Site>().Query()
                .Where(s => s.SiteType.InstanceId == instanceId && s.Status == SiteStatus.Created && s.Url != null).ToList();
            foreach (var site in sites)
            {
                var roles = _uow.GetRepository<BA_Role>().Query().Where(r => r.SiteTypeId == site.SiteTypeId && r.SharePointGroup != null).ToList();
                // Group names are taken once per site, ignoring case, so roles that share a group
                // are compared together.
                foreach (var group in roles.Select(r => r.SharePointGroup).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Example: Editors holds a and b, Authors holds b and c, and both map to
                    // Members, so the expected members are a, b and c. Principals that no longer
                    // resolve are left out.
                    var expected = site.SiteRoles.Where(sr => string.Equals(sr.Role.SharePointGroup, group, StringComparison.OrdinalIgnoreCase))
                        .SelectMany(sr => sr.SiteRolePrincipals).Select(p => _principalManager.GetPrincipalById(p.BA_PrincipalPrincipalId)?.LoginName)
                        .Where(l => l != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    var actual = _sharePointSiteManager.GetGroupMembers(site.Url, group).ToList();
                    // Report lines are written with or without commit, so commit false is a dry
                    // run that reports the same changes.
                    foreach (var login in expected.Where(l => !actual.Contains(l, StringComparer.OrdinalIgnoreCase)))
                    {
                        report.AppendLine(site.Url + ": add " + login + " to " + group);
                        if (commit)
                        {
                            _sharePointSiteManager.AddToGroup(site.Url, group, login);
                        }
                    }

                    // Anyone in the SharePoint group without a matching role membership is
                    // removed, including members added in SharePoint directly.
                    foreach (var login in actual.Where(l => !expected.Contains(l, StringComparer.OrdinalIgnoreCase)))
                    {
                        report.AppendLine(site.Url + ": remove " + login + " from " + group);
                        if (commit)
                        {
                            _sharePointSiteManager.RemoveFromGroup(site.Url, group, login);
                        }
                    }
                }
            }

            // The count is of sites scanned, not of sites changed, e.g. "Would change in 3 sites:"
            // followed by the lines.
            return (commit ? "Changed" : "Would change") + " in " + sites.Count + " sites:" + Environment.NewLine + report;
        }

        public IEnumerable<MetadataDefinitionDto> GetMetadataDefinitions(int instanceId)
        {
            // No rights check. Definitions are ordered by SortOrder and mapped through the
            // AutoMapper profile.
            return Mapper.Map<List<MetadataDefinitionDto>>(Definitions().Where(d => d.InstanceId == instanceId).OrderBy(d => d.SortOrder).ToList());
        }

        // Adds or updates the instance's fields; pushToExistingTypes gives every site type the new and changed fields.
        public void UpdateMedataDefnitions(int instanceId, IEnumerable<MetadataDefinitionDto> metadataDefinitions, bool pushToExistingTypes)
        {
            GetInstanceById(instanceId, true);
            _roleManager.EnsureCurrentUserIsInstanceAdmin(instanceId);
            var definitions = new List<BA_MetadataDefinition>();
            foreach (var dto in metadataDefinitions)
            {
                // Each entry is validated before it is applied; the SaveChanges below runs only
                // once every entry has passed.
                SiteTypeManager.Validate(dto);
                // An Id of 0 or less, or an Id not found on this instance, yields a new definition
                // instead of an error.
                var definition = dto.Id > 0 ? Definitions().FirstOrDefault(d => d.Id == dto.Id && d.InstanceId == instanceId) : null;
                if (definition == null)
                {
                    definition = new BA_MetadataDefinition { InstanceId = instanceId };
                    _uow.GetRepository<BA_MetadataDefinition>().Add(definition);
                }

                SiteTypeManager.Copy(dto, definition);
                definition.SortOrder = dto.SortOrder;
                definitions.Add(definition);
            }

            // Saved before pushing so that new definitions have the Id their site type copies
            // point to.
            _uow.SaveChanges();
            if (!pushToExistingTypes)
            {
                return;
            }

            // Only the definitions sent in this call are pushed, to every site type of the
            // instance.
            foreach (var siteTypeId in _uow.GetRepository<BA_SiteType>().Query().Where(s => s.InstanceId == instanceId).Select(s => s.Id).ToList())
            {
                foreach (var definition in definitions)
                {
                    var copy = Definitions().FirstOrDefault(d => d.SiteTypeId == siteTypeId && d.InstanceDefinitionId == definition.Id);
                    if (copy == null)
                    {
                        copy = new BA_MetadataDefinition { SiteTypeId = siteTypeId, InstanceDefinitionId = definition.Id };
                        // A new copy goes last: with orders 0, 1 and 4 it gets 5, and with none it
                        // gets 0. Saving inside the loop lets the next new copy count this one.
                        copy.SortOrder = Definitions().Where(d => d.SiteTypeId == siteTypeId).Select(d => d.SortOrder + 1).DefaultIfEmpty(0).Max();
                        _uow.GetRepository<BA_MetadataDefinition>().Add(copy);
                    }

                    // The copy takes the instance definition's values via its DTO.
                    SiteTypeManager.Copy(Mapper.Map<MetadataDefinitionDto>(definition), copy);
                    _uow.SaveChanges();
                }
            }
        }

        // Removes the instance's field; site types that have it keep it as their own.
        public void RemoveMetadata(int instanceId, int metadataDefinitionId)
        {
            // Rights come first. The lookup below is limited to this instance, so a definition of
            // another instance is not found.
            _roleManager.EnsureCurrentUserIsInstanceAdmin(instanceId);
            var definition = Definitions().FirstOrDefault(d => d.Id == metadataDefinitionId && d.InstanceId == instanceId);
            if (definition == null)
            {
                throw new ArgumentException("Metadata definition " + metadataDefinitionId + " not found on instance " + instanceId);
            }

            // Copies are unlinked rather than deleted, and are saved in the same SaveChanges as
            // the removal.
            Definitions().Where(d => d.InstanceDefinitionId == metadataDefinitionId).ToList().ForEach(d => d.InstanceDefinitionId = null);
            _uow.GetRepository<BA_MetadataDefinition>().Delete(definition);
            _uow.SaveChanges();
        }

        public IEnumerable<PrincipalDto> GetSiteCreationPermissions(int instanceId)
        {
            // No rights check; creators that no longer resolve to a principal are dropped.
            return GetInstanceById(instanceId, true).SiteCreators.Select(c => _principalManager.GetPrincipalById(c.PrincipalId)).Where(p => p != null).ToList();
        }

        public void SaveSiteCreationPermissions(int instanceId, IEnumerable<PrincipalDto> principals)
        {
            // Replaces the whole set: with {1, 2} stored and {2, 3} given, 1 is deleted and 3 is
            // added. A null argument clears the set.
            var instance = GetInstanceById(instanceId, true);
            _roleManager.EnsureCurrentUserIsInstanceAdmin(instanceId);
            var ids = (principals ?? Enumerable.Empty<PrincipalDto>()).Select(p => _businessAppPrincipalManager.EnsurePrincipal(p).PrincipalID).Distinct().ToList();
            instance.SiteCreators.Where(c => !ids.Contains(c.PrincipalId)).ToList().ForEach(_uow.GetRepository<BA_InstanceBA_Principal>().Delete);
            // ToList fixes the ids to add before SiteCreators changes.
            foreach (var id in ids.Where(id => instance.SiteCreators.All(c => c.PrincipalId != id)).ToList())
            {
                instance.SiteCreators.Add(new BA_InstanceBA_Principal { PrincipalId = id });
            }

            _uow.SaveChanges();
        }

        /// <summary>
        /// A fresh query on each call, so rows saved in between are seen.
        /// </summary>
        private IQueryable<BA_MetadataDefinition> Definitions()
        {
            return _uow.GetRepository<BA_MetadataDefinition>().Query();
        }
    }
}
