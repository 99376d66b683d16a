/*
 * Decides whether the current user still has to confirm reading a SharePoint handbook page,
 * records confirmations in an Entity Framework table, and builds compliance reports from the same
 * data. CanMarkAsRead loads a page's must-read field, resolves each entry with
 * GetUserFieldPrincipal, and matches it against the user's claim, the group names from
 * GetUserGroups, or AD group membership. It then compares the page's current major version with
 * the stored row. MarkPageAsRead inserts or updates that row, keyed by the page's UniqueId and the
 * user's login name. GetComplianceReport finds pages through search, then AddComplianceReportInfo,
 * GetRequiredReadersInfo and GetNotReadUsers expand the required readers and compare their stored
 * versions.
 */
using Manual.Objects;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Factories;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Managers;
using Briretro.BLL.Utilities;
using Briretro.DAL.EF.DAL;
using Briretro.IL;
using PrincipalType = Microsoft.SharePoint.Client.Utilities.PrincipalType;

namespace Manual.Managers
{
    public partial class ManualPagesManager
    {
        private readonly IRightsManager _rightsManager;
        private readonly IUserInfo _userInfo;
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly IAppLifeCycleManager _appLifeCycleManager;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ISearchManager _searchManager;
        private readonly IADManager _adManager;
        private readonly ILogger _logger;
        private readonly IFeatureToggleManager _featureToggleManager;
        /// <summary>
        /// Content type IDs of handbook pages; GetHandbookPages appends each one to the search
        /// query as a prefix match, so pages of derived content types are found too.
        /// </summary>
        private readonly string[] HandbookPageContentTypeIds = new string[] {
            "0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900E1A7B5EB4F6D4536ABA24236F66055A100543F47658363410F8DC099AA3188F089",
            "0x0101009D1CB255DA76424F860D91F20E6C41180077C2F34598E1437D8981D9B61DEB6DD100C73BD40873554BD294C3491242583F33"
        };
        /// <summary>
        /// Site type passed to GetModernSitecollections, so those site collections are added to the
        /// default report scope next to the classic ones.
        /// </summary>
        private readonly string ModernHandbookSiteType = "Meldevia Policies";

        public ManualPagesManager(
            IUserInfo userInfo, IRightsManager rightsManager,
            ISharepointContextFactory sharepointContextFactory,
            IAppLifeCycleManager appLifeCycleManager,
            IAppSettingsManager appSettingsManager,
            ISearchManager searchManager,
            IADManager adManager,
            ILogger logger,
            IFeatureToggleManager featureToggleManager)
        {
            _userInfo = userInfo;
            _rightsManager = rightsManager;
            _sharepointContextFactory = sharepointContextFactory;
            _appLifeCycleManager = appLifeCycleManager;
            _appSettingsManager = appSettingsManager;
            _searchManager = searchManager;
            _adManager = adManager;
            _logger = logger;
            _featureToggleManager = featureToggleManager;
        }

        /// <summary>
        /// Returns true when the user is a required reader and has either no stored row or a row
        /// for another major version, and false when the stored version equals the current one.
        /// Returns null when there is no context, the field is empty, no entry matches the user, or
        /// any step throws.
        /// </summary>
        public bool? CanMarkAsRead(ClientContext clientContext, string pageListId, string pageId,
            string webServerRelativeUrl, string SPHostUrl)
        {
            try
            {
                var isMust = false;
                if (clientContext != null)
                {
                    // When the host URL does not contain the web's relative URL, the page lives in
                    // another web and is opened from the site. For example, a host ending in
                    // /sites/a with relative URL /sites/a/sub gives -1, so OpenWeb is used.
                    Web web = SPHostUrl.IndexOf(webServerRelativeUrl) == -1 ? clientContext.Site.OpenWeb(webServerRelativeUrl) : clientContext.Web;
                    var item = web.Lists.GetById(new Guid(pageListId)).GetItemById(pageId);
                    // Only the must-read field and UniqueId are requested; both loads and the file
                    // version load below run in one retried round trip.
                    clientContext.Load(item, oItem => oItem["W365_ManualMustRead"], oItem => oItem["UniqueId"]);
                    var file = item.File;
                    clientContext.Load(file, f => f.MajorVersion);
                    clientContext.ExecuteQueryRetry(7, 5000);
                    // Only the major version is compared, so minor draft saves do not reset a
                    // user's read state; the row stores this number as a string.
                    string pageVersion = file.MajorVersion.ToString() ?? "";
                    // UniqueId is used as the database key because list item IDs are only unique
                    // within a single list.
                    string pageUniqueId = item["UniqueId"].ToString();
                    // Groups are fetched once, before the loop, and reused for every must-read
                    // entry.
                    IEnumerable<string> groups = GetUserGroups(_userInfo.LoginName);

                    if (item["W365_ManualMustRead"] != null)
                    {
                        var users = (FieldUserValue[])item["W365_ManualMustRead"];
                        foreach (var user in users)
                        {
                            // Each entry costs its own query to the root web's user info list.
                            var principal = GetUserFieldPrincipal(clientContext, user);
                            var advancedGroup = false;
                            // For AD groups, membership is checked through the directory using the
                            // group IDs taken from the claim or found by display name.
                            if (principal.Type == "DomainGroup")
                            {
                                var groupIdsFromPrincipal = GetGroupIdsFromPrincipal(principal).ToList();
                                advancedGroup = _adManager.UserIsInRole(_userInfo.LoginName, groupIdsFromPrincipal);
                            }
                           
                            // A person matches when the text after the last '|' of both claims is
                            // equal. For example, i:0#.f|membership|alias becomes alias on both
                            // sides.
                            if (principal.Type == "Person" && GetEmailFromClaim(principal.AccountName).ToLower() ==
                                GetEmailFromClaim(_userInfo.FullLoginName.ToLower()))
                            {
                                isMust = true;
                                using (var dc = new MeldeviaContainer())
                                {
                                    // Rows are stored under LoginName, not the full claim, so the
                                    // lookup uses the same value that MarkPageAsRead writes.
                                    var oManual = dc.Manual.FirstOrDefault(p => p.PageId == pageUniqueId &&
                                                                                p.Email == _userInfo.LoginName);
                                    if (oManual != null)
                                    {
                                        // True here means the page was published again with a new
                                        // major version after the user's last confirmation.
                                        return oManual.PageVersion != pageVersion;
                                    }
                                    return true;
                                }
                            }
                            // Group entries match by display name or account name against the
                            // collected group list, or through AD membership. Because
                            // GetUserGroups also adds the all-users claims, an entry holding one
                            // of those claims matches every user.
                            if ((principal.Type == "DomainGroup" &&
                                 groups.Contains(principal.DisplayName, StringComparer.OrdinalIgnoreCase) ||
                                 groups.Contains(principal.AccountName, StringComparer.OrdinalIgnoreCase)) || advancedGroup
                                || (principal.Type == "SharePointGroup" &&
                                    (groups.Contains(principal.DisplayName, StringComparer.OrdinalIgnoreCase) ||
                                     groups.Contains(principal.AccountName, StringComparer.OrdinalIgnoreCase))))
                            {
                                isMust = true;
                                using (var dc = new MeldeviaContainer())
                                {
                                    var Manual = dc.Manual.FirstOrDefault(p => p.PageId == pageUniqueId &&
                                                                               p.Email == _userInfo.LoginName);
                                    if (Manual != null)
                                    {
                                        return Manual.PageVersion != pageVersion;
                                    }
                                    return true;
                                }
                            }
                        }
                    }
                }
                if (isMust)
                    return false;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Returns every stored read row of the current user; ToList runs the query before the
        /// context is disposed.
        /// </summary>
        public List<Briretro.DAL.EF.DAL.Manual> GetReadPages()
        {
            using (var dc = new MeldeviaContainer())
            {
                return dc.Manual.Where(page => page.Email == _userInfo.LoginName).ToList();
            }
        }

        /// <summary>
        /// Records a read using the same page resolution as CanMarkAsRead. The stored version is
        /// overwritten, so a later major version makes CanMarkAsRead return true again.
        /// </summary>
        public void MarkPageAsRead(ClientContext clientContext, ManualDto manualDto)
        {
            if (clientContext != null)
            {
                Web web = manualDto.SPHostUrl.IndexOf(manualDto.WebServerRelativeUrl) == -1 ? clientContext.Site.OpenWeb(manualDto.WebServerRelativeUrl) : clientContext.Web;
                var item = web.Lists.GetById(new Guid(manualDto.PageListId)).GetItemById(manualDto.PageId);
                clientContext.Load(item, oItem => oItem["UniqueId"]);
                var file = item.File;
                clientContext.Load(file, f => f.MajorVersion);
                clientContext.ExecuteQueryRetry(7, 5000);
                string pageVersion = file.MajorVersion.ToString() ?? "";
                string pageUniqueId = item["UniqueId"].ToString();

                using (var dc = new MeldeviaContainer())
                {
                    var oManual = dc.Manual.FirstOrDefault(p => p.PageId == pageUniqueId && p.Email == _userInfo.LoginName);
                    if (oManual != null)
                    {
                        oManual.PageVersion = pageVersion;
                        // PageFinder joins web URL, list ID and item ID with '#', for example
                        // /sites/a#<list guid>#12, so the page can be found again without a
                        // search.
                        oManual.PageFinder = manualDto.WebServerRelativeUrl + "#" + manualDto.PageListId + "#" + manualDto.PageId;
                        // Only the date is stored; the time of day is dropped.
                        oManual.TimeStamp = DateTime.Today;
                    }
                    else
                    {
                        dc.Manual.Add(new Briretro.DAL.EF.DAL.Manual
                        {
                            Email = _userInfo.LoginName,
                            PageVersion = pageVersion,
                            PageId = pageUniqueId,
                            PageFinder = manualDto.WebServerRelativeUrl + "#" + manualDto.PageListId + "#" + manualDto.PageId,
                            TimeStamp = DateTime.Today
                        });
                    }
                    // One SaveChanges commits either the update or the insert.
                    dc.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Resolves a person-or-group field value to a PrincipalDto through the root web's site
        /// user info list. The item's content type name becomes Type, which is the value compared
        /// against "Person", "DomainGroup" and "SharePointGroup" elsewhere.
        /// </summary>
        private PrincipalDto GetUserFieldPrincipal(ClientContext ctx, FieldUserValue value)
        {
            var siteUsers = ctx.Site.RootWeb.SiteUserInfoList;
            var displayName = "";
            var user = siteUsers.GetItemById(value.LookupId);
            ctx.Load(user, i => i.ContentType, i => i["Name"], i => i.DisplayName);
            ctx.ExecuteQueryRetry(7, 5000);
            displayName = user.DisplayName;
            // For this claim the claim text itself becomes DisplayName and AccountName is left
            // unset.
            if (user["Name"].ToString() == "c:0(.s|true")
            {
                return new PrincipalDto { Type = user.ContentType.Name, DisplayName = "c:0(.s|true" };
            }

            // Regular domain user case: \\<accountName> where accountName can have any value, including \\ prefix.
            if (displayName.Contains("\\"))
            {
                // Keeps only the part after the last backslash, for example DOMAIN\jdoe becomes
                // jdoe.
                var splitedAccountName = displayName.Split('\\');
                displayName = splitedAccountName[splitedAccountName.Length - 1];
            }
            return new PrincipalDto
            {
                Type = user.ContentType.Name,
                DisplayName = displayName,
                AccountName = user["Name"].ToString()
            };
        }

        /// <summary>
        /// Collects names the user may be matched by. The rights manager uses loginName, while the
        /// SharePoint part uses the current user of the default context. Each source's failure is
        /// swallowed, so the result can hold only the fixed entries added at the end.
        /// </summary>
        public IEnumerable<string> GetUserGroups(string loginName)
        {
            var groups = new List<string>();
            try
            {
                groups.AddRange(_rightsManager.GetMemberGroupDisplayNames(loginName));
            }
            catch (Exception)
            {
            }
            try
            {
                using (ClientContext ctx = _sharepointContextFactory.GetClientContext())
                {
                    User user = ctx.Web.CurrentUser;
                    ctx.Load(user, u => u.Groups);
                    ctx.ExecuteQueryRetry(7, 5000);
                    foreach (Group group in user.Groups)
                    {
                        if (!string.IsNullOrEmpty(group.Title))
                            groups.Add(group.Title);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Fixed all-users claims and the user's full claim are appended, so must-read entries
            // naming these principals match the current user.
            groups.Add("c:0(.s|true");
            groups.Add("c:0!.s|windows");
            groups.Add("c:0!.s|forms%3amembership");
            groups.Add(_userInfo.FullLoginName);
            return groups;
        }
        
        /// <summary>
        /// An empty SelectedUrls list means every handbook site collection. "WithRequiredReaders"
        /// keeps pages with at least one required reader, "WithMissingReaders" keeps pages with at
        /// least one reader still to confirm, and any other value keeps pages with a web title or
        /// page name.
        /// </summary>
        public IEnumerable<ComplianceReportPageInfo> GetComplianceReport(ComplianceReportCriteria criteria)
        {
            var urls = (criteria.SelectedUrls.Count <= 0) ? GetAllManualSiteCollectionUrls() : criteria.SelectedUrls;
            var pageInfos = GetHandbookPages(urls);
            AddComplianceReportInfo(pageInfos);

            switch (criteria.PageTypes)
            {
                case "WithRequiredReaders":
                    return pageInfos.Where(p => p.NeedReadUsersCount > 0).ToList();
                case "WithMissingReaders":
                    return pageInfos.Where(p => p.NotReadUsers.Count > 0).ToList();
                default:
                    return pageInfos.Where(p => p.WebTitle != null || p.PageName != null).ToList();
            }
        }

        /// <summary>
        /// Enriches search results in place. Grouping by site, then web, then list reuses one
        /// client context per site collection and loads each web once. userCache is shared across
        /// all pages so group expansions done by GetUsers can be reused. Failures are logged per
        /// web and per page, and the affected entries keep only their search values.
        /// </summary>
        private void AddComplianceReportInfo(List<ComplianceReportPageInfo> result)
        {
            var userCache = new Dictionary<string, List<PrincipalDto>>();
            foreach (var oneSitePageGroup in result.GroupBy(r => r.SiteUrl))
            {
                using (var clientContext = _sharepointContextFactory.GetClientContext(oneSitePageGroup.Key))
                {
                    foreach (var oneWebPageGroup in oneSitePageGroup.GroupBy(r => r.WebId))
                    {
                        try
                        {
                            // Loads the site's ServerRelativeUrl into this context, which
                            // GetUserCacheKey reads to scope SharePoint group keys.
                            clientContext.Load(clientContext.Site, s => s.ServerRelativeUrl);
                            var web = clientContext.Site.OpenWebById(new Guid(oneWebPageGroup.Key));
                            clientContext.Load(web, w => w.Title, w => w.Lists);
                            clientContext.ExecuteQueryRetry(7, 5000);
                            foreach (var listGroup in oneWebPageGroup.GroupBy(r => r.ListId))
                            {
                                // The list is looked up in the already loaded Lists collection;
                                // pages of a list that is not found are skipped without logging.
                                var list = web.Lists.FirstOrDefault(l => l.Id == new Guid(listGroup.Key));
                                if (list != null)
                                {
                                    foreach (var pageResultInfo in listGroup)
                                    {
                                        try
                                        {
                                            var pageItem = list.GetItemById(pageResultInfo.ListItemId);
                                            clientContext.Load(pageItem);
                                            var file = pageItem.File;
                                            clientContext.Load(file, f => f.MajorVersion);
                                            clientContext.ExecuteQueryRetry(7, 5000);
                                            // Replaces the version taken from search with the live
                                            // major version, which GetNotReadUsers compares
                                            // against.
                                            pageResultInfo.PageVersion = file.MajorVersion.ToString();
                                            pageResultInfo.WebTitle = web.Title;

                                            var requiredReaders = GetRequiredReadersInfo(clientContext, pageItem, userCache);
                                            pageResultInfo.NeedReadUsersCount = requiredReaders.Count;
                                            pageResultInfo.NotReadUsers = GetNotReadUsers(requiredReaders, pageItem["UniqueId"].ToString(), pageResultInfo.PageVersion);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.Error("complience report: " + ex.Message, null, null);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("complience report: " + ex.Message, null, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queries the stored version for each required reader and writes it into VersionRead on
        /// that reader object. A reader with no row gets null, which never equals the page version,
        /// so the reader counts as not read.
        /// </summary>
        private List<ComplianceReportPageInfo.NotReadUser> GetNotReadUsers(List<ComplianceReportPageInfo.NotReadUser> requiredReaders, string pageUniqueId, string pageVersion)
        {
            var notReaders = new List<ComplianceReportPageInfo.NotReadUser>();
            using (var dc = new MeldeviaContainer())
            {
                foreach (var user in requiredReaders)
                {
                    user.VersionRead = dc.Manual
                        .Where(p => p.PageId == pageUniqueId && p.Email == user.AccountName)
                        .Select(p => p.PageVersion)
                        .FirstOrDefault();
                    if (user.VersionRead != pageVersion)
                    {
                        notReaders.Add(user);
                    }
                }
            }
            return notReaders;
        }

        /// <summary>
        /// Expands every must-read entry, whether a person, group or everyone claim, into
        /// individual users, keyed by account name. A user reached through groups A and B appears
        /// once, with Reasons ["A", "B"]. If the field is not a user value array, the result is
        /// empty.
        /// </summary>
        private List<ComplianceReportPageInfo.NotReadUser> GetRequiredReadersInfo(ClientContext clientContext, ListItem pageItem, Dictionary<string, List<PrincipalDto>> userCache)
        {
            var users = new Dictionary<string, ComplianceReportPageInfo.NotReadUser>();
            if (pageItem.FieldValues["W365_ManualMustRead"] is FieldUserValue[] requiredReaders)
            {
                foreach (var reader in requiredReaders)
                {
                    // reader can be a person, group, or even Everybody
                    var principal = GetUserFieldPrincipal(clientContext, reader);
                    foreach (var userPrincipal in GetUsers(clientContext, principal, userCache))
                    {
                        if (users.TryGetValue(userPrincipal.AccountName, out var user))
                        {
                            user.Reasons.Add(principal.DisplayName);
                        }
                        else
                        {
                            users.Add(userPrincipal.AccountName, new ComplianceReportPageInfo.NotReadUser
                            {
                                DisplayName = userPrincipal.DisplayName,
                                AccountName = userPrincipal.AccountName,
                                Reasons = new List<string> { principal.DisplayName }
                            });
                        }
                    }
                }
            }
            return users.Values.ToList();
        }

        /// <summary>
        /// Returns the text after the last '|', or the whole string when it has none.
        /// </summary>
        private string GetBareAccountName(string loginName)
        {
            // Remove the claim prefix
            var split = loginName.Split('|');
            return split[split.Length - 1];
        }

        /// <summary>
        /// Person and other types return null.
        /// </summary>
        private string GetUserCacheKey(ClientContext clientContext, PrincipalDto principal)
        {
            switch (principal.Type)
            {
                case "SharePointGroup":
                    // The AD only contains information of the group memberships of AD users. Hence, when using those group for personal caching and 
                    // getting users, we need to provide additional server relative URL reference to figure out all memberships and users in the correct SPGroup.
                    return $"{clientContext.Site.ServerRelativeUrl}:{principal.AccountName}";
                case "DomainGroup":
                    return principal.AccountName;
                default:
                    return null;
            }
        }


        /// <summary>
        /// Matches by prefix, so claims with extra text after these prefixes count as well; a null
        /// AccountName throws inside and gives false.
        /// </summary>
        private bool IsEveryBody(PrincipalDto principal)
        {
            try
            {
                // 1:  "c:0-.f|rolemanager|spo-grid-all-users/... 
                // 2:  "c:0!.s|windows"
                // 3:  "c:0(.s|true" 
                return new[] { "c:0-.f|rolemanager|spo-grid-all-users", "c:0!.s|windows", "c:0(.s|true" }.Any(g => principal.AccountName.StartsWith(g));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// For example, an account name ending in |&lt;guid&gt; yields that single GUID. A display
        /// name search can yield zero or several IDs.
        /// </summary>
        private IEnumerable<Guid> GetGroupIdsFromPrincipal(PrincipalDto principal)
        {
            // if loginName is a Guid, it is a reference to AD group
            // if not, find all AD groups with matching text in DisplayName
            var fromAccountName = principal.AccountName?.Split('|', '/');
            if (fromAccountName != null && Guid.TryParse(fromAccountName[fromAccountName.Length - 1], out var fromAccountNameGuid))
            {
                return new[] { fromAccountNameGuid };
            }
            return _adManager.SearchGroups(principal.DisplayName).Select(g => g.Id);
        }


        /// <summary>
        /// Maps a SharePoint user's principal type to the same type strings used for content type
        /// names; any type that is not User or SharePointGroup is treated as "DomainGroup".
        /// </summary>
        private PrincipalDto GetPrincipalDtoFromSpUser(User groupUser)
        {
            switch (groupUser.PrincipalType)
            {
                case PrincipalType.User:
                    return new PrincipalDto
                    {
                        Type = "Person",
                        AccountName = groupUser.LoginName,
                        DisplayName = groupUser.Title
                    };
                case PrincipalType.SharePointGroup:
                    return new PrincipalDto
                    {
                        Type = "SharePointGroup",
                        AccountName = groupUser.LoginName,
                        DisplayName = groupUser.Title
                    };
                default:
                    // e.g. PrincipalType.All
                    return new PrincipalDto
                    {
                        Type = "DomainGroup",
                        AccountName = groupUser.LoginName,
                        DisplayName = groupUser.Title
                    };
            }
        }

        /// <summary>
        /// Runs one search per URL and builds a ComplianceReportPageInfo for each hit. Rows missing
        /// any selected field other than the modified date are dropped. The version keeps only the
        /// part before the first '.', so 3.0 becomes 3. An exception stops all remaining URLs and
        /// returns the pages collected so far.
        /// </summary>
        private List<ComplianceReportPageInfo> GetHandbookPages(IEnumerable<string> urls)
        {
            var result = new List<ComplianceReportPageInfo>();

            try
            {
                var selectedProperties = new List<string> { "SPSiteUrl", "WebId", "ListId", "ListItemId", "Title", "Path", "ModifiedOWSDATE", "UIVersionStringOWSTEXT" };
                var tenantSiteUrl = _appSettingsManager.GetAppSetting("TenantSiteUrl");
                using (var ctx = _sharepointContextFactory.GetClientContext())
                {
                    foreach (var siteUrl in urls)
                    {
                        // The query becomes path:<url> contentclass:STS_ListItem* followed by one
                        // ContentTypeId:<id>* term for each entry of HandbookPageContentTypeIds.
                        var searchQuery = $"path:{siteUrl} contentclass:STS_ListItem*";
                        foreach (var typeId in HandbookPageContentTypeIds)
                        {
                            searchQuery += " ContentTypeId:" + typeId + "*";
                        }

                        foreach (var pageResult in _searchManager.GetAllResultsByQuery(searchQuery, selectedProperties, ctx, 0, 500, false))
                        {
                            var resultInfo = new ComplianceReportPageInfo
                            {
                                SiteUrl = pageResult.ContainsKey("SPSiteUrl") && pageResult["SPSiteUrl"] != null ? pageResult["SPSiteUrl"].ToString() : "",
                                WebId = pageResult.ContainsKey("WebId") && pageResult["WebId"] != null ? pageResult["WebId"].ToString() : "",
                                ListId = pageResult.ContainsKey("ListId") && pageResult["ListId"] != null ? pageResult["ListId"].ToString() : "",
                                ListItemId = pageResult.ContainsKey("ListItemId") && pageResult["ListItemId"] != null ? pageResult["ListItemId"].ToString() : "",
                                PageName = pageResult.ContainsKey("Title") && pageResult["Title"] != null ? pageResult["Title"].ToString() : "",
                                PageUrl = pageResult.ContainsKey("Path") && pageResult["Path"] != null ? pageResult["Path"].ToString() : "",
                                PageLastModified = pageResult.ContainsKey("ModifiedOWSDATE") && pageResult["ModifiedOWSDATE"] != null ? Convert.ToDateTime(pageResult["ModifiedOWSDATE"].ToString()) : new DateTime(),
                                PageVersion = pageResult.ContainsKey("UIVersionStringOWSTEXT") && pageResult["UIVersionStringOWSTEXT"] != null ? pageResult["UIVersionStringOWSTEXT"].ToString().Split('.')[0] : "",
                            };
                            // Every identifier is needed later to open the web, list and item, so
                            // incomplete rows would fail in AddComplianceReportInfo.
                            if (!string.IsNullOrEmpty(resultInfo.SiteUrl) && !string.IsNullOrEmpty(resultInfo.WebId) && !string.IsNullOrEmpty(resultInfo.ListId)
                                && !string.IsNullOrEmpty(resultInfo.ListItemId) && !string.IsNullOrEmpty(resultInfo.PageName) && !string.IsNullOrEmpty(resultInfo.PageUrl) && !string.IsNullOrEmpty(resultInfo.PageVersion))
                            {
                                result.Add(resultInfo);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("compliance report error message: " + ex.Message, null, null);
            }

            return result;
        }

        /// <summary>
        /// Every URL gets a trailing slash, so a path: prefix for /sites/a does not also match
        /// /sites/ab.
        /// </summary>
        public IEnumerable<string> GetAllManualSiteCollectionUrls()
        {
            var urls = _appLifeCycleManager.GetAllSitecollections().Select(sc => sc.Url + (sc.Url.EndsWith("/") ? "" : "/")).ToList();
            urls.AddRange(_appLifeCycleManager.GetModernSitecollections(this.ModernHandbookSiteType).Select(sc => sc.Url + (sc.Url.EndsWith("/") ? "" : "/")).ToList());
            return urls;
        }

        /// <summary>
        /// Returns the text after the last '|' of a claim, or the claim unchanged when it has no
        /// '|'.
        /// </summary>
        private string GetEmailFromClaim(string claim)
        {
            return claim.Contains('|') ? claim.Split('|').Last() : claim;
        }
        /// <summary>
        /// Negates Utilities.IsExternal for the user's userPrincipalName, passing the app settings
        /// and feature toggle managers along.
        /// </summary>
        private bool IsInternalUser(UserDetails u)
        {
            return !Utilities.IsExternal(u.userPrincipalName, _appSettingsManager, _featureToggleManager);
        }

    }
}
