using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.DAL.EF.DAL;
using Briretro.IL;
using Manual.Objects;
using Microsoft.SharePoint.Client;
using PrincipalType = Microsoft.SharePoint.Client.Utilities.PrincipalType;

namespace Manual.Managers
{
    // The users a required reader stands for, and the reads of all users.
    public partial class ManualPagesManager
    {
        private const string EveryoneClaim = "c:0(.s|true";

        // Every read of every user (the compliance timer runs without a signed-in user).
        public List<Briretro.DAL.EF.DAL.Manual> GetAllReadPages()
        {
            using (var dc = new MeldeviaContainer())
            {
                // ToList materialises the whole table before the container is disposed.
                return dc.Manual.ToList();
            }
        }

        // A person is itself (bare login); a SharePoint group its members, each expanded in turn; an Azure AD group its
        // enabled users (nested groups included); Everyone every internal user of the site collection. Groups are
        // expanded once per report (userCache).
        private IEnumerable<PrincipalDto> GetUsers(ClientContext ctx, PrincipalDto principal, Dictionary<string, List<PrincipalDto>> userCache)
        {
            // Everyone is cached per site collection, so sites that share a userCache do not mix
            // their user lists.
            if (principal.DisplayName == EveryoneClaim || IsEveryBody(principal))
            {
                return Cached(userCache, ctx.Site.ServerRelativeUrl + ":" + EveryoneClaim, () => GetInternalSiteUsers(ctx));
            }

            switch (principal.Type)
            {
                case "Person":
                    // A person keeps its display name, falling back to the account name. Only the
                    // login is reduced to its bare form.
                    return new[] { new PrincipalDto { Type = "Person", AccountName = GetBareAccountName(principal.AccountName), DisplayName = principal.DisplayName ?? principal.AccountName } };
                case "SharePointGroup":
                    return Cached(userCache, GetUserCacheKey(ctx, principal), () => GetSharePointGroupUsers(ctx, principal, userCache));
                case "DomainGroup":
                    // When no cache key is returned, the display name keys the cache. Disabled
                    // users and users without a principal name are dropped.
                    return Cached(userCache, GetUserCacheKey(ctx, principal) ?? principal.DisplayName, () => _adManager.GetGroupUsers(GetGroupIdsFromPrincipal(principal).ToList())
                        .SelectMany(g => g.Users ?? Enumerable.Empty<Briretro.BLL.Objects.AzureUser>()).Where(u => u.Enabled && !string.IsNullOrEmpty(u.PrincipalName))
                        .Select(u => new PrincipalDto { Type = "Person", AccountName = u.PrincipalName, DisplayName = u.DisplayName ?? u.PrincipalName }).ToList());
                // Any other principal type stands for no users.
                default:
                    return Enumerable.Empty<PrincipalDto>();
            }
        }

        private static List<PrincipalDto> Cached(Dictionary<string, List<PrincipalDto>> userCache, string key, Func<List<PrincipalDto>> load)
        {
            // A loaded list is deduplicated by account name, ignoring case and keeping the first
            // entry. The cached instance is then returned to every later caller.
            if (!userCache.TryGetValue(key, out var users))
            {
                users = load().GroupBy(u => u.AccountName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
                userCache[key] = users;
            }

            return users;
        }

        // SharePoint groups do not nest, so a member that is a SharePoint group is left out.
        private List<PrincipalDto> GetSharePointGroupUsers(ClientContext ctx, PrincipalDto principal, Dictionary<string, List<PrincipalDto>> userCache)
        {
            var group = ctx.Site.RootWeb.SiteGroups.GetByName(principal.AccountName ?? principal.DisplayName);
            ctx.Load(group.Users);
            ctx.ExecuteQueryRetry(7, 5000);
            // Recursion stays shallow because group members that are SharePoint groups are
            // filtered out before GetUsers is called on them.
            return group.Users.Select(GetPrincipalDtoFromSpUser).Where(m => m.Type != "SharePointGroup")
                .SelectMany(m => GetUsers(ctx, m, userCache)).ToList();
        }

        private List<PrincipalDto> GetInternalSiteUsers(ClientContext ctx)
        {
            var siteUsers = ctx.Site.RootWeb.SiteUsers;
            ctx.Load(siteUsers);
            ctx.ExecuteQueryRetry(7, 5000);
            // Only user principals with a membership-claim login are kept, then further narrowed
            // by IsInternalUser on the bare account name.
            return siteUsers.Where(u => u.PrincipalType == PrincipalType.User && u.LoginName.StartsWith("i:0#.f|membership|", StringComparison.OrdinalIgnoreCase))
                .Select(u => new PrincipalDto { Type = "Person", AccountName = GetBareAccountName(u.LoginName), DisplayName = u.Title })
                .Where(u => IsInternalUser(new UserDetails { userPrincipalName = u.AccountName })).ToList();
        }
    }
}
