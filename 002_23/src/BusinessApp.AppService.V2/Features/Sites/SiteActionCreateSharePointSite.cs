/*
 * Provisions the SharePoint site of one stored site record. It derives a free URL, creates the
 * site with the creator as owner, and saves the URL, web id and Created status. It then adds each
 * role holder to the role's SharePoint group, where a failed add is only logged. When the site
 * type asks for a group, it creates one and saves its id. It then calls the Graph owner-permission
 * step, adds users and optionally a Team, and removes the Graph user. Any other failure marks the
 * site Failed, saves and rethrows; a site already Created is left alone.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.BLL.Utilities;
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph.Features;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Features;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using BusinessApp.BLL.Managers;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.AppService.V2.Features.Sites
{
    // Creates the SharePoint site of a requested site under its type's repository URL ({prefix}{name}), puts the
    // principals of its roles in the site's groups and marks it created (failed, when SharePoint or Graph refuses);
    // when its type says so, creates its Office 365 group (owners and members from the roles) and the group's Team.
    public class SiteActionCreateSharePointSite
    {
        private readonly IBusinessAppUnitOfWork _uow;
        private readonly ISharePointSiteManager _sharePointSiteManager;
        private readonly IPrincipalManager _principalManager;
        private readonly ILogger _logger;
        private readonly GraphService _graphService;
        private readonly CreateGroup _createGroup;
        private readonly CreateTeam _createTeam;
        private readonly AddUsersToGroup _addUsersToGroup;

        public SiteActionCreateSharePointSite(IBusinessAppUnitOfWork uow, ISharePointSiteManager sharePointSiteManager, IPrincipalManager principalManager, ILogger logger,
            GraphService graphService, CreateGroup createGroup, CreateTeam createTeam, AddUsersToGroup addUsersToGroup)
        {
            _uow = uow;
            _sharePointSiteManager = sharePointSiteManager;
            _principalManager = principalManager;
            _logger = logger;
            _graphService = graphService;
            _createGroup = createGroup;
            _createTeam = createTeam;
            _addUsersToGroup = addUsersToGroup;
        }

        public async Task CreateAsync(int siteId, Command command)
        {
            // First throws when no site has this id.
            var site = _uow.GetRepository<BA_Site>().Query(s => s.SiteType).First(s => s.Id == siteId);
            // Only Created returns early; a Failed site or one in any other status is attempted
            // again.
            if (site.Status == SiteStatus.Created)
            {
                return;
            }

            var siteType = site.SiteType;
            // For example, RepositoryUrl '…/sites/' with prefix 'p-' and a name made URL-safe as
            // 'abc' gives '…/sites/p-abc'. A null prefix adds nothing.
            var baseUrl = siteType.RepositoryUrl.TrimEnd('/') + "/" + (siteType.Prefix ?? "") + Utilities.MakeValidSharePointUrlPart(site.Name);
            var url = baseUrl;
            // Suffixes start at 2. If '…/abc' exists in SharePoint or on another site record,
            // '…/abc-2' and then '…/abc-3' are tried until both checks are free.
            for (int n = 2; _sharePointSiteManager.DoesSharePointSiteExist(url) || _uow.GetRepository<BA_Site>().Query().Any(s => s.Url == url); n++)
            {
                url = baseUrl + "-" + n;
            }

            _logger.Info("Creating SharePoint site " + url + " for site " + siteId, command?.ProcessId, "BusinessApp");
            try
            {
                // The owner is the creator's login name, or null when no creator is recorded or
                // none is found.
                var owner = site.CreatedByPrincipalId == null ? null : _principalManager.GetPrincipalById(site.CreatedByPrincipalId.Value)?.LoginName;
                site.SharePointWebId = _sharePointSiteManager.CreateSite(url, site.Name, owner, siteType.Template, siteType.Lcid);
                site.Url = url;
                site.Status = SiteStatus.Created;
                // The save happens before the group and Graph steps, so a later failure sets
                // Failed on a record that already holds the URL and web id.
                _uow.SaveChanges();
                // Roles without a SharePoint group are skipped.
                foreach (var siteRole in site.SiteRoles.Where(sr => sr.Role.SharePointGroup != null))
                {
                    foreach (var row in siteRole.SiteRolePrincipals)
                    {
                        AddToGroup(url, siteRole.Role.SharePointGroup, row.BA_PrincipalPrincipalId);
                    }
                }

                if (siteType.CreateO365Group)
                {
                    // The last URL segment, for example 'p-abc-2', is passed with the site name,
                    // so it carries the same uniqueness suffix.
                    var group = await _createGroup.CreateGroupAsync(site.Name, url.Substring(url.LastIndexOf('/') + 1), siteType.IsPrivate);
                    // Guid.Parse throws on an id that is not a GUID, which lands in the catch.
                    site.O365GroupId = Guid.Parse(group.Id);
                    _uow.SaveChanges();
                    await _graphService.EnsureGraphUserHasOwnerPermissions(group.Id);
                    await _addUsersToGroup.AddAsync(group.Id, site.Id);
                    if (siteType.CreateTeam)
                    {
                        await _createTeam.CreateTeamAsync(group.Id, site.Name);
                    }

                    // This is reached only when every step above has succeeded.
                    await _graphService.RemoveGraphUser(group.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not create the SharePoint site of site " + siteId, ex, command?.ProcessId, "BusinessApp");
                // Failed is saved before rethrowing, so the record shows the outcome even though
                // the caller still gets the exception.
                site.Status = SiteStatus.Failed;
                _uow.SaveChanges();
                throw;
            }
        }

        private void AddToGroup(string url, string group, int principalId)
        {
            // An unknown principal id passes a null login to the add.
            var login = _principalManager.GetPrincipalById(principalId)?.LoginName;
            try
            {
                _sharePointSiteManager.AddToGroup(url, group, login);
            }
            catch (Exception ex)
            {
                // A failure for one principal is only a warning; it does not stop the other
                // additions or fail the site.
                _logger.Warn("Could not add " + login + " to " + group + " of " + url, ex, "BusinessApp");
            }
        }

        public class Command
        {
            public string ProcessId { get; set; }
        }
    }
}
