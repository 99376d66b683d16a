/*
 * Creates an instance of a named app and saves it, so its id can be handed to the managers. It
 * then makes the current login the instance's administrator. When the app names a template, it
 * builds site types and roles from that template's XML. A missing app throws ArgumentException
 * before anything is written. All work runs synchronously and the returned task is already
 * complete.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Briretro.BLL.Managers;
using BusinessApp.AppService.V2.ResponseModels;
using BusinessApp.BLL.Managers;
using BusinessApp.BLL.Objects;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.AppService.V2.Features.Apps
{
    // Creates an instance of an app, administered by the current user, with the site types and roles of the app's template.
    public class AppInstancesPost
    {
        private readonly IBusinessAppUnitOfWork _uow;
        private readonly ISiteTypeManager _siteTypeManager;
        private readonly IRoleManager _roleManager;
        private readonly IAdministratorManager _administratorManager;
        private readonly IUserInfo _userInfo;
        private readonly IAppSettingsManager _appSettingsManager;

        public AppInstancesPost(IBusinessAppUnitOfWork uow, ISiteTypeManager siteTypeManager, IRoleManager roleManager,
            IAdministratorManager administratorManager, IUserInfo userInfo, IAppSettingsManager appSettingsManager)
        {
            _uow = uow;
            _siteTypeManager = siteTypeManager;
            _roleManager = roleManager;
            _administratorManager = administratorManager;
            _userInfo = userInfo;
            _appSettingsManager = appSettingsManager;
        }

        public Task<AppInstanceResult> PostAsync(string appName, Command command)
        {
            // The app is matched by its exact name, and the first match is used.
            var app = _uow.GetRepository<BA_App>().Query().FirstOrDefault(a => a.Name == appName);
            if (app == null)
            {
                throw new ArgumentException("App not found with name: " + appName);
            }

            var instance = new BA_Instance
            {
                AppId = app.Id,
                Title = string.IsNullOrWhiteSpace(command.Title) ? app.Name : command.Title,
                Url = string.IsNullOrWhiteSpace(command.Url) ? null : command.Url.TrimEnd('/')
            };
            _uow.GetRepository<BA_Instance>().Add(instance);
            _uow.SaveChanges();
            // With an empty login name the instance gets no administrator.
            if (!string.IsNullOrEmpty(_userInfo.LoginName))
            {
                _administratorManager.AddAdministrator(instance.Id, _userInfo.LoginName);
            }

            // Apps without a template get an instance with no site types.
            if (!string.IsNullOrEmpty(app.SiteTemplatePath))
            {
                ApplyTemplate(instance, app.SiteTemplatePath);
            }

            return Task.FromResult(new AppInstanceResult { Id = instance.Id, AppName = app.Name, Title = instance.Title, Url = instance.Url });
        }

        // The template (<AppTemplate><SiteType Name Template Lcid><Role Name SharePointGroup IsModernSiteOwners ... /></SiteType></AppTemplate>)
        // is read from the program's folder, its path written with '\' or '/'. The site types' sites go beside the instance's site.
        private void ApplyTemplate(BA_Instance instance, string templatePath)
        {
            // Splitting on both separators and rejoining with Path.Combine makes 'T\\x.xml' and
            // 'T/x.xml' resolve alike under the base directory. Empty pieces from doubled or
            // leading separators are dropped.
            var parts = templatePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            var path = Path.Combine(new[] { AppDomain.CurrentDomain.BaseDirectory }.Concat(parts).ToArray());
            // With no instance URL, the repository is the tenant setting plus '/sites'. Otherwise
            // it is the parent of the instance URL: resolving '..' against '…/sites/a/' gives
            // '…/sites/', trimmed to '…/sites'. The instance URL must be absolute or the Uri
            // constructor throws.
            var repositoryUrl = instance.Url == null
                ? _appSettingsManager.GetAppSetting("TenantSiteUrl").TrimEnd('/') + "/sites"
                : new Uri(new Uri(instance.Url + "/"), "..").ToString().TrimEnd('/');
            // Only direct SiteType children of the root are read. XElement.Load throws when the
            // file is missing, and by then the instance and its administrator are already saved.
            foreach (var siteTypeElement in XElement.Load(path).Elements("SiteType"))
            {
                // A missing Name attribute casts to null.
                var siteType = _siteTypeManager.CreateSiteType(instance.Id, (string)siteTypeElement.Attribute("Name"));
                _siteTypeManager.SaveSitetypeRepositorySettings(instance.Id, siteType.Id, new RepositorySettingsDto
                {
                    RepositoryUrl = repositoryUrl, Template = (string)siteTypeElement.Attribute("Template"), Lcid = (int?)siteTypeElement.Attribute("Lcid") ?? 1033
                });
                // The sort order restarts at 0 for each site type and follows the document order
                // of its Role elements, so three roles get 0, 1 and 2.
                int sortOrder = 0;
                foreach (var role in siteTypeElement.Elements("Role"))
                {
                    _roleManager.AddOrUpdateRole(siteType.Id, new RoleDto
                    {
                        Name = (string)role.Attribute("Name"),
                        SharePointGroup = (string)role.Attribute("SharePointGroup"),
                        SortOrder = sortOrder++,
                        IsModernSiteOwners = (bool?)role.Attribute("IsModernSiteOwners") ?? false,
                        IsModernSiteMembers = (bool?)role.Attribute("IsModernSiteMembers") ?? false,
                        CanEditMetadata = (bool?)role.Attribute("CanEditMetadata") ?? false,
                        CanEditRoles = (bool?)role.Attribute("CanEditRoles") ?? false
                    }, null);
                }
            }
        }

        public class Command
        {
            public string Title { get; set; }
            public string Url { get; set; }
        }
    }
}
