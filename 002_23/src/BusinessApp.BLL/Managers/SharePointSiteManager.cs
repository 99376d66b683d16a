/*
 * Works with SharePoint through the client object model: each method opens its own ClientContext
 * on the given URL, queues loads or changes and sends them with ExecuteQuery. CreateSite goes
 * through the tenant administration site from the SharePointAdminUrl setting and waits for
 * provisioning before reading the new root web. The group methods share GetGroup, which turns a
 * short role name such as "Members" into a site group by exact title, by the web's title prefix,
 * or by suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Briretro.BLL.Managers;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;

namespace BusinessApp.BLL.Managers
{
    // The SharePoint sites of BusinessApp: site collections created through the tenant administration site
    // (setting SharePointAdminUrl), and role principals in the site's groups ("<title> Owners", "... Members", ...).
    public class SharePointSiteManager : ISharePointSiteManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public SharePointSiteManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public bool DoesSharePointSiteExist(string url)
        {
            using (var context = new ClientContext(url))
            {
                try
                {
                    context.Load(context.Web);
                    context.ExecuteQuery();
                    // A context on an address below a site can still load some web, so the loaded
                    // web's URL must equal the requested one, ignoring case and trailing slashes;
                    // any exception counts as not existing.
                    return string.Equals(context.Web.Url.TrimEnd('/'), url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        // Creates the site collection and returns the id of its root web.
        public Guid CreateSite(string url, string title, string ownerLoginName, string template, int lcid)
        {
            using (var admin = new ClientContext(_appSettingsManager.GetAppSetting("SharePointAdminUrl")))
            {
                var operation = new Tenant(admin).CreateSite(new SiteCreationProperties
                {
                    Url = url, Title = title, Owner = ownerLoginName, Template = template, Lcid = (uint)lcid
                });
                admin.Load(operation);
                admin.ExecuteQuery();
                // Provisioning is asynchronous: the operation is reloaded every PollingInterval
                // until IsComplete, blocking the calling thread with no time limit.
                while (!operation.IsComplete)
                {
                    Thread.Sleep(operation.PollingInterval);
                    admin.Load(operation);
                    admin.ExecuteQuery();
                }
            }

            // A second context on the new site itself reads its root web's id once provisioning is
            // done.
            using (var context = new ClientContext(url))
            {
                context.Load(context.Web);
                context.ExecuteQuery();
                return context.Web.Id;
            }
        }

        public IEnumerable<string> GetGroupMembers(string webUrl, string group)
        {
            using (var context = new ClientContext(webUrl))
            {
                var users = GetGroup(context, group).Users;
                context.Load(users);
                context.ExecuteQuery();
                // A user with an email is listed by it, otherwise by the last '|' part of the
                // login name, so "i:0#.f|membership|u1" gives "u1".
                return users.Select(u => string.IsNullOrEmpty(u.Email) ? u.LoginName.Split('|').Last() : u.Email).ToList();
            }
        }

        public void AddToGroup(string webUrl, string group, string loginName)
        {
            using (var context = new ClientContext(webUrl))
            {
                // EnsureUser makes the login a user of the web first, so a principal the site has
                // never seen can still be added.
                GetGroup(context, group).Users.AddUser(context.Web.EnsureUser(loginName));
                context.ExecuteQuery();
            }
        }

        public void RemoveFromGroup(string webUrl, string group, string loginName)
        {
            using (var context = new ClientContext(webUrl))
            {
                // GetGroup has already run its own query; only the removal is sent here.
                GetGroup(context, group).Users.RemoveByLoginName(loginName);
                context.ExecuteQuery();
            }
        }

        private static Group GetGroup(ClientContext context, string group)
        {
            var groups = context.Web.SiteGroups;
            context.Load(groups);
            // The web is loaded for its Title, which builds the "<web title> <group>" name.
            context.Load(context.Web);
            context.ExecuteQuery();
            // The group so named, or the web's own ("<title> Members"), before another web's of the site collection.
            var found = groups.FirstOrDefault(g => g.Title.Equals(group, StringComparison.OrdinalIgnoreCase)
                || g.Title.Equals(context.Web.Title + " " + group, StringComparison.OrdinalIgnoreCase))
                ?? groups.FirstOrDefault(g => g.Title.EndsWith(" " + group, StringComparison.OrdinalIgnoreCase));
            // For group "Members" on web "Sales", "Members" or "Sales Members" wins first, then
            // any title ending in " Members"; with none of these the call throws.
            if (found == null)
            {
                throw new ArgumentException("The site " + context.Url + " has no group " + group);
            }

            return found;
        }
    }
}
