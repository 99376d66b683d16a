using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Briretro.BLL;
using Briretro.BLL.Activities;
using Briretro.BLL.JobTimer.Server.Sandbox;
using Briretro.BLL.Extensions.CSOM;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Factories;
using Briretro.BLL.Interfaces;
using Briretro.BLL.JobTimer.Server;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.Extensions;
using Briretro.DAL.EF.DAL;
using System.Web.Hosting;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using System.Text.RegularExpressions;
using Manual.Managers;
using Manual.Models;
using Microsoft.SharePoint.Client.Search.Query;
using PrincipalType = Microsoft.SharePoint.Client.Utilities.PrincipalType;

namespace Manual.Timers
{
    /// <summary>
    /// Daily job. It finds handbook pages through search, expands each page's must-read users and
    /// groups, and drops users who have read the current major version. It then writes one CSV per
    /// compliance web and uploads it to that web's Compliance folder.
    /// </summary>
    public class ComplianceReportTimer: IMeldeviaTimerJob
    {
        #region Fields
        private readonly IADManager _adManager = null;
        private readonly IAppLifeCycleManager _appLifeCycleManager = null;
        private readonly IAppSettingsManager _appSettingsManager = null;

        private readonly ISharepointContextFactory _sharepointContextFactory = null;
        private readonly ILogger _logger = null;
        private readonly ManualPagesManager _manualManager = null;
        private readonly ICacheManager _cacheManager = null;
        private readonly string HandbookPageContentTypeId = "0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900E1A7B5EB4F6D4536ABA24236F66055A100543F47658363410F8DC099AA3188F089";
        /// <summary>
        /// The order must match the order of the fields written in CreateCSVFile.
        /// </summary>
        private readonly List<string> Columns = new List<string> { "Page Name", "Page URL", "Version", "Modified", "User Name", "User ID", "Based on Group" };

        /// <summary>
        /// Resolved when the timer is constructed: App_Data when running under IIS hosting,
        /// otherwise the system temp folder.
        /// </summary>
        private readonly string TempFilePath = HostingEnvironment.IsHosted ? HostingEnvironment.MapPath("~/App_Data") : Path.GetTempPath();
        private readonly string DocumentLibraryFolderName = "Compliance";

        #endregion

        #region Ctor
        public ComplianceReportTimer(IAppLifeCycleManager appLifeCycleManager
                                        , IAppSettingsManager appSettingsManager
                                        , ManualPagesManager manualManager
                                        , ILogger logger, ISharepointContextFactory sharepointContextFactory
                                        , ICacheManager cacheManager
                                        , IADManager adManager) {
            _appLifeCycleManager = appLifeCycleManager;
            _appSettingsManager = appSettingsManager;
            _manualManager = manualManager;
            _logger = logger;
            _sharepointContextFactory = sharepointContextFactory;
            _cacheManager = cacheManager;
            _adManager = adManager;
        }
        #endregion

        #region Public interface
        
        /// <summary>
        /// 1440 minutes means the job runs once a day.
        /// </summary>
        public int DefaultIntervalInMinutes {
            get {
                return 1440;
            }
        }

        public string Name => "Handbook Compliance Report Timer";

        public int TimeoutAfterHoursDefaultValue => 2;

        public void Execute()
        {
            try
            {
                // Taken once, so every CSV from one run carries the same timestamp in its name.
                DateTime now = DateTime.Now;
                _logger.Info("Running " + Name, null, null);
                // All site collections are scanned before any upload starts.
                IDictionary<string, ComplianceReport> complianceReports = GetUserHandBookPages();
                _logger.Info($"Found {complianceReports.Count} user handbook pages to upload compliance report in.", null, null);
                foreach(string webUrl in complianceReports.Keys)
                {
                    using (ClientContext clientContext = _sharepointContextFactory.GetAppOnlyClientContext(webUrl))
                    {
                        Web web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQueryRetry();
                        ComplianceReport complianceReport = complianceReports[webUrl];
                        List<UserManualPage> usermanualPages = complianceReport.UserManualPages;
                        // Rows are sorted by page path so each CSV groups the users of one page
                        // together.
                        usermanualPages = usermanualPages.OrderBy(p => p.Path).ToList();

                        // Characters that are invalid in file names are replaced by '_'. For
                        // example, a title of "A/B" gives "A_B". The time uses '-' because ':' is
                        // not allowed in file names. Two runs in the same minute produce the same
                        // name, and the upload overwrites the earlier file.
                        string csvFileName = string.Join("_", web.Title.Split(Path.GetInvalidFileNameChars())) + " " + now.ToString("yyyy-MM-dd HH-mm") + ".csv";
                        string csvFullFilePath = TempFilePath + "/" + csvFileName;
                        CreateCSVFile(csvFullFilePath, usermanualPages);

                        // An exception here escapes the loop, so webs that come later in the
                        // dictionary get no report in this run.
                        UploadToDocumentLibrary(web.Url, complianceReport.DocumentLibraryListTitle, csvFullFilePath);
                    }
                }
                _logger.Info("Completed " + Name, null, null);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed " + Name + ". Error: " + ex.ToString(), ex, null, null);
            }
        }
        #endregion

        #region Private implementation

        /// <summary>
        /// Returns reports keyed by the URL of the compliance web. Each report holds every unread
        /// page and user pair found under that web.
        /// </summary>
        IDictionary<string, ComplianceReport> GetUserHandBookPages()
        {
            IDictionary<string, ComplianceReport> complianceReports = new Dictionary<string, ComplianceReport>();
            try
            {
                _logger.Info("Attempting to retrieve all site collections", null, this.GetType().FullName);
                var siteCollections = _appLifeCycleManager.GetAllSitecollections();
                _logger.Info($"Found {siteCollections.Count()} site collections to iterate.", null, this.GetType().FullName);
                // Read records are loaded once and shared by all site collections.
                List<Briretro.DAL.EF.DAL.Manual> readMustPages = _manualManager.GetAllReadPages();
                _logger.Info($"Retrieved {readMustPages.Count} read pages from the Meldevia database.", null, this.GetType().FullName);

                foreach (var item in siteCollections)
                {
                    try
                    {
                        // Search runs under the search user context, while page items and uploads
                        // use app-only contexts.
                        using (ClientContext clientContext = _sharepointContextFactory.GetSearchUserClientContext(item.Url))
                        {
                            Web web = clientContext.Web;
                            clientContext.Load(web);
                            clientContext.ExecuteQuery();
                            
                            _logger.Info("Connecting to " + item.Url + " and attempting to search policy pages.", null, this.GetType().FullName);
                            List<Dictionary<string, object>> resultRows = new List<Dictionary<string, object>>();
                            IEnumerable<IDictionary<string, object>> searchResultRows = SearchForMustReadPages(clientContext, 0, resultRows, item.Url);

                            _logger.Info($"Found {searchResultRows.Count()} policy pages to iterate.", null, this.GetType().FullName);
                            foreach (var searchResultRow in searchResultRows)
                            {
                                // A null UniqueId becomes Guid.Empty, so the page is still
                                // processed under an empty id. A value that is not a GUID throws,
                                // and the catch below ends this site collection.
                                Guid pageId = new Guid(searchResultRow["UniqueId"] == null ? Guid.Empty.ToString() : searchResultRow["UniqueId"].ToString());
                                // All four ids are needed to open the list item, so rows lacking
                                // any of them are skipped.
                                if (searchResultRow["SPSiteUrl"] == null || searchResultRow["WebId"] == null || searchResultRow["ListId"] == null || searchResultRow["ListItemId"] == null)
                                {
                                    _logger.Warn($"Unable to obtain either spsiteurl, webid, listid or listitemid. Skipping {searchResultRow["Path"]}", null, this.GetType().FullName);
                                    continue;
                                }

                                Guid pageListId = new Guid(searchResultRow["ListId"]?.ToString());
                                int pageItemId = Convert.ToInt32(searchResultRow["ListItemId"]?.ToString());

                                string pageSiteCollectionUrl = searchResultRow["SPSiteUrl"]?.ToString();

                                // The direct cast requires ExcludeFromSummary to be a string or
                                // null. Any other type throws, and the catch below abandons the
                                // rest of this site collection.
                                string excludedFromSummary = (string)searchResultRow["ExcludeFromSummary"];
                                Guid pageWebId;

                                // If exclude from sumamry is set ignore webId result since it defaults to parent (incorrect)
                                if (!String.IsNullOrEmpty(excludedFromSummary))
                                {
                                    // ExtractWebIdFromExcludedFromSummary returns "" when nothing
                                    // matches. Guid.TryParse then fails and the row is skipped.
                                    // TryParse accepts the braced form the regex returns.
                                    if (Guid.TryParse(ExtractWebIdFromExcludedFromSummary(excludedFromSummary), out Guid webId))
                                        pageWebId = webId;
                                    else
                                    {
                                        _logger.Warn($"Unable to obtain webId from managed property ExcludeFromSummary. Skipping {searchResultRow["Path"]}", null, this.GetType().FullName);
                                        continue;
                                    }
                                }
                                else
                                {
                                    pageWebId = new Guid(searchResultRow["WebId"]?.ToString());
                                }

                                _logger.Info($"Attempting to extract must read property value(s) from {searchResultRow["Path"]}.", null, this.GetType().FullName);
                                List<MeldeviaUser> mustReadPageValues = GetPageMustReadPropertyValue(pageSiteCollectionUrl, pageWebId, pageListId, pageItemId);
                                _logger.Info($"Found {mustReadPageValues.Count} users in must read property for {searchResultRow["Path"]}.", null, this.GetType().FullName);

                                // Primitives
                                string pageTitle = searchResultRow["Title"]?.ToString();
                                string pagePath = searchResultRow["Path"]?.ToString();
                                string pageVersion = searchResultRow["UIVersionStringOWSTEXT"]?.ToString();
                                DateTime? pageModifiedDate = null;
                                // If parsing fails, pageModifiedDate stays null, and the raw
                                // string kept below is used for the CSV.
                                if (DateTime.TryParse(searchResultRow["ModifiedOWSDATE"].ToString(), out DateTime modifiedDate))
                                    pageModifiedDate = modifiedDate;

                                string pageModifiedDateString = (string)searchResultRow["ModifiedOWSDATE"];
                                var containerHandbookSite = GetContainerHandBookSite(pageSiteCollectionUrl, pageWebId);
                                // An empty key means no web from this one up to the root has a
                                // Compliance folder. This page's users then appear in no report.
                                if (!String.IsNullOrEmpty(containerHandbookSite.Key))
                                {
                                    // Reports are keyed by the web that holds the Compliance
                                    // folder, so pages from all of its subwebs end up in one CSV.
                                    if (!complianceReports.ContainsKey(containerHandbookSite.Key))
                                        complianceReports.Add(containerHandbookSite.Key, new ComplianceReport {
                                                                                                                    DocumentLibraryListTitle = containerHandbookSite.Value,
                                                                                                                    UserManualPages = new List<UserManualPage>()
                                                                                                                });
                                    ComplianceReport complianceReport = complianceReports[containerHandbookSite.Key];
                                    
                                    foreach (var pageUser in mustReadPageValues)
                                    {
                                        // A must-read user is reported only when no read record
                                        // matches all three: the email, compared
                                        // case-insensitively with the last '|' segment of the
                                        // account name; the page id; and the major version, which
                                        // is the text before the first dot of the page version.
                                        // For example, "3.2" becomes "3", so a read of any 3.x
                                        // version counts and a new major version puts every user
                                        // back in the report.
                                        if (readMustPages.FirstOrDefault(p => string.Equals(p.Email, pageUser.AccountName?.Split('|').Last(), StringComparison.OrdinalIgnoreCase) && new Guid(p.PageId) == pageId && p.PageVersion == pageVersion?.Split('.')[0]) == null)
                                        {
                                            UserManualPage userManualPage = new UserManualPage();
                                            userManualPage.PageId = pageId.ToString();
                                            userManualPage.Title = pageTitle;
                                            userManualPage.Path = pagePath;
                                            userManualPage.PageVersion = pageVersion;
                                            userManualPage.ModifiedDate = pageModifiedDate;
                                            userManualPage.ModifiedDateString = pageModifiedDateString;
                                            userManualPage.UserName = pageUser.Name;
                                            // The User ID column holds the email.
                                            userManualPage.UserId = pageUser.Email;
                                            // The Based on Group column is filled from Department.
                                            // It is empty for site users and for SharePoint group
                                            // members.
                                            userManualPage.BasedOnGroupName = pageUser.Department;
                                            complianceReport.UserManualPages.Add(userManualPage);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The type is matched by name only, so any exception class called
                        // RequestFailedException is logged as an unreachable site. Either way the
                        // loop continues with the next site collection.
                        if (ex.GetType().Name == "RequestFailedException")
                            _logger.Error($"Site collection '{item.Url}' is down or deleted or not existed.", ex);
                        else _logger.Error($"Site collection '{item.Url}' has error: {ex.Message}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only RequestFailedException is swallowed here, and the reports gathered so far
                // are returned. Anything else propagates to Execute, which logs it and uploads
                // nothing.
                if (ex.GetType().Name != "RequestFailedException")
                    throw ex;
            }

            return complianceReports;
        }

        string ExtractWebIdFromExcludedFromSummary(string excludedFromSummary)
        {
            // The match keeps the braces. It needs a lowercase "webid=" right before the GUID and
            // a '/' right after it. For example, "...webid={GUID}/..." yields "{GUID}".
            Regex regex = new Regex(@"(?<=webid=)({[0-9a-fA-F]{8}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{12}\})(?=/)");
            Match match = regex.Match(excludedFromSummary);
            if (match.Success)
            {
                return match.Value;
            }
            return "";
        }

        // Whether two logins name the same account, the claims prefix ("i:0#.f|membership|") of either left aside.
        private static bool SameAccount(string loginName, string otherLoginName)
        {
            return string.Equals(loginName.Split('|').Last(), otherLoginName?.Split('|').Last(), StringComparison.OrdinalIgnoreCase);
        }

        MeldeviaUser GetUserInfo(User principal)
        {
            return _cacheManager.ExecuteCached(() => {
                // The directory is searched by display title. The entry kept is the one whose
                // PrincipalName equals the login's last '|' segment, compared case-insensitively.
                // With no such entry the user is dropped from the must-read list.
                var user = _adManager.SearchUsers(principal.Title).ToList().FirstOrDefault(u => string.Equals(principal.LoginName.Split('|').Last(), u.PrincipalName, StringComparison.OrdinalIgnoreCase));
                if (user != null)
                {
                    return new MeldeviaUser {AccountName = user.PrincipalName, Department = user.Department, Email = user.Email, Name = user.DisplayName};
                }
                // Cached per login name under its own key prefix.
                return null;
            }, Briretro.BLL.Managers.CacheDuration.Medium, Briretro.BLL.Managers.CacheDuration.Medium, "HandbookCompliaceReport_User", principal.LoginName);
        }

        List<MeldeviaUser> GetGroupUserInfo(User principal)
        {
            return _cacheManager.ExecuteCached(() => {
                List<MeldeviaUser> groupUsers = new List<MeldeviaUser>();
                // Every group the title search returns is expanded, and members are deduplicated
                // by exact PrincipalName.
                var adGroup = _adManager.SearchGroups(principal.Title).ToList();
                foreach (AzureGroup group in adGroup)
                {
                    var adGroupDetails = _adManager.GetGroupUsers(new Guid[] { group.Id }).ToList();
                    foreach (AzureGroup adGroupItem in adGroupDetails)
                    {
                        foreach (var adGroupUser in adGroupItem.Users)
                        {
                            if (groupUsers.FirstOrDefault(u => u.AccountName == adGroupUser.PrincipalName) == null)
                            {
                                groupUsers.Add(new MeldeviaUser
                                {
                                    AccountName = adGroupUser.PrincipalName,
                                    Department = adGroupUser.Department,
                                    Email = adGroupUser.Email,
                                    Name = adGroupUser.DisplayName
                                });
                            }
                        }
                    }
                }
                return groupUsers;
            }, Briretro.BLL.Managers.CacheDuration.Medium, Briretro.BLL.Managers.CacheDuration.Medium, "HandbookCompliaceReport_Group", principal.LoginName);
        }

        List<MeldeviaUser> GetAllUsersExceptExternal(ClientContext clientContext, string siteCollectionUrl)
        {
            return _cacheManager.ExecuteCached(() => {
                List<MeldeviaUser> users = new List<MeldeviaUser>();
                foreach (MeldeviaUser siteUser in GetSiteUsers(clientContext, siteCollectionUrl))
                {
                    // Null entries, external accounts and case-insensitive duplicates of
                    // AccountName are left out.
                    if (siteUser != null && !Briretro.BLL.Utilities.Utilities.IsExternal(siteUser.AccountName, _appSettingsManager, Briretro.BLL.IoC.Ioc.Resolve<IFeatureToggleManager>()) && users.FirstOrDefault(u => string.Equals(siteUser.AccountName, u.AccountName, StringComparison.OrdinalIgnoreCase)) == null)
                    {
                        string email = siteUser?.Email;
                        // Without an email, the last '|' segment of the account name is used. For
                        // example, "a|b|c" gives "c".
                        if (String.IsNullOrEmpty(email))
                        {
                            string[] siteUserAccountNameSplit = siteUser?.AccountName?.Split('|');
                            if (siteUserAccountNameSplit != null && siteUserAccountNameSplit.Length > 0) email = siteUserAccountNameSplit[siteUserAccountNameSplit.Length - 1];
                        }

                        users.Add(new MeldeviaUser
                        {
                            Name = siteUser.Name,
                            AccountName = siteUser.AccountName,
                            Email = email,
                            Department = siteUser.Department
                        });
                    }
                }
                return users;
            }, Briretro.BLL.Managers.CacheDuration.Medium, Briretro.BLL.Managers.CacheDuration.Medium, "HandbookCompliaceReport_AllUsersExceptExternal", siteCollectionUrl);
        }

        /// <summary>
        /// Returns the users who must read one page, with groups expanded. A failing field value is
        /// logged and skipped. Any other failure returns whatever was collected so far, which may
        /// be an empty list.
        /// </summary>
        List<MeldeviaUser> GetPageMustReadPropertyValue(string siteCollectionUrl, Guid webId, Guid pageListId, int pageItemId)
        {

            using (ClientContext clientContext = _sharepointContextFactory.GetAppOnlyClientContext(siteCollectionUrl))
            {
                List<MeldeviaUser> mustReadPageValues = new List<MeldeviaUser>();
                string valueFieldName = "W365_ManualMustRead";

                try
                {
                    var web = clientContext.Site.OpenWebById(webId);
                    var pageList = web.Lists.GetById(pageListId);
                    var pageItem = pageList.GetItemById(pageItemId);

                    clientContext.Load(web, w => w.Title, w => w.Url, w => w.Lists);
                    clientContext.Load(pageList);
                    clientContext.Load(pageItem);
                    clientContext.ExecuteQueryRetry();

                    // Obtains the must read by field as array of users and or groups
                    FieldUserValue[] mustReadPageFieldValues = pageItem.FieldValues[valueFieldName] as FieldUserValue[];
                    if (mustReadPageFieldValues != null)
                    {
                        foreach (var fieldUserValue in mustReadPageFieldValues)
                        {
                            try
                            {
                                var principal = web.GetUserById(fieldUserValue.LookupId);
                                clientContext.Load(principal);
                                clientContext.ExecuteQuery();

                                MeldeviaUser meldeviaUserInfo;
                                switch (principal.PrincipalType)
                                {
                                    case PrincipalType.User:
                                        // This continue moves on to the next field value, not past
                                        // the switch, so a user already in the list is not looked
                                        // up again.
                                        if (mustReadPageValues.FirstOrDefault(u => SameAccount(principal.LoginName, u.AccountName)) != null) continue;
                                        meldeviaUserInfo = GetUserInfo(principal);
                                        if (meldeviaUserInfo != null) mustReadPageValues.Add(meldeviaUserInfo);
                                        break;

                                    case PrincipalType.SharePointGroup:
                                    case PrincipalType.SecurityGroup:
                                        string rootUserAccountName = "";
                                        rootUserAccountName = @"c:0!.s|windows";

                                        // These login names are not expanded as groups. They stand
                                        // for every non-external site user.
                                        if (principal.LoginName.Contains(rootUserAccountName) || principal.LoginName.StartsWith("c:0(.s|true") || principal.LoginName.StartsWith("c:0-.f|rolemanager|spo-grid-all-users"))
                                        {
                                            foreach (MeldeviaUser siteUser in GetAllUsersExceptExternal(clientContext, siteCollectionUrl))
                                            {
                                                if (siteUser != null && mustReadPageValues.FirstOrDefault(u => SameAccount(siteUser.AccountName, u.AccountName)) == null)
                                                {
                                                    mustReadPageValues.Add(siteUser);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // SharePoint groups are expanded through site group
                                            // membership. Security groups are expanded by a
                                            // directory search on the title. Here duplicates are
                                            // compared by exact AccountName.
                                            foreach (var groupUser in principal.PrincipalType == PrincipalType.SharePointGroup ? GetSiteUsersByGroup(clientContext, siteCollectionUrl, principal.Title) : GetGroupUserInfo(principal))
                                            {
                                                if (groupUser != null && mustReadPageValues.FirstOrDefault(u => u.AccountName == groupUser.AccountName) == null)
                                                {
                                                    mustReadPageValues.Add(groupUser);
                                                }
                                            }
                                        }
                                        break;

                                    default:
                                        // Other principal types are kept only when they carry an
                                        // email, which becomes the User ID column.
                                        if (!String.IsNullOrEmpty(principal.Email) && mustReadPageValues.FirstOrDefault(u => SameAccount(principal.LoginName, u.AccountName)) == null)
                                        {
                                            mustReadPageValues.Add(new MeldeviaUser
                                            {
                                                AccountName = principal.LoginName,
                                                Email = principal.Email,
                                                Name = principal.Title
                                            });
                                        }
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Error($"Error for FieldUserValue = {fieldUserValue.LookupId} in GetPageMustReadPropertyValue(clientContext,'{webId}','{pageListId}',{pageItemId}). Check system logs for more information.", ex, null, this.GetType().FullName);
                            }
                        }
                    }
                    return mustReadPageValues;
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error to call GetPageMustReadPropertyValue(clientContext,'{siteCollectionUrl}','{webId}','{pageListId}',{pageItemId}). Check system logs for more information.", ex, this.GetType().FullName);
                    return mustReadPageValues;       
                }
            }
        }


        IEnumerable<IDictionary<string, object>> SearchForMustReadPages(ClientContext clientContext, int startRow, IEnumerable<IDictionary<string, object>> resultRows, string siteUrl)
        {
            const int RowLimit = 500;
            try
            {
                string queryText;
                // The trailing '*' makes the content type id a prefix match, so content types
                // derived from the handbook page type are found too. The trailing '/' after
                // siteUrl limits the path to that site collection.
                if (String.IsNullOrEmpty(siteUrl))
                    queryText = $"contenttypeid:\"{HandbookPageContentTypeId}*\"";
                else
                    queryText = $"path:\"{siteUrl}/\" contenttypeid:\"{HandbookPageContentTypeId}*\"";

                KeywordQuery keywordQuery = new KeywordQuery(clientContext)
                {
                    QueryText = queryText,
                    RowLimit = RowLimit,
                    StartRow = startRow
                };
                // Without this, search collapses near-duplicate pages into one result, and their
                // users would be dropped from the report.
                keywordQuery.TrimDuplicates = false;
                // Every key read from a result row in GetUserHandBookPages must be listed here.
                // The rows are dictionaries, and indexing a property that was not selected throws.
                keywordQuery.SelectProperties.Add("Title");
                keywordQuery.SelectProperties.Add("Path");
                keywordQuery.SelectProperties.Add("UIVersionStringOWSTEXT");
                keywordQuery.SelectProperties.Add("ModifiedOWSDATE");
                keywordQuery.SelectProperties.Add("UniqueId");
                keywordQuery.SelectProperties.Add("WebId");
                keywordQuery.SelectProperties.Add("SPSiteUrl");
                keywordQuery.SelectProperties.Add("ExcludeFromSummary");
                keywordQuery.SelectProperties.Add("ListId");
                keywordQuery.SelectProperties.Add("ListItemId");

                SearchExecutor searchExecutor = new SearchExecutor(clientContext);
                ClientResult<ResultTableCollection> results = searchExecutor.ExecuteQuery(keywordQuery);
                clientContext.ExecuteQueryRetry();

                resultRows = resultRows.Concat(results.Value[0].ResultRows);
                // Search paging is done by recursion, 500 rows at a time. For example, with
                // TotalRows 1200 the queries start at 0, 500 and 1000, and the third call stops
                // because 1200 is not greater than 1500.
                if (results.Value[0].TotalRows > startRow + RowLimit)
                    return SearchForMustReadPages(clientContext, startRow + RowLimit, resultRows, siteUrl);
                return resultRows;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        List<MeldeviaUser> GetPageUsers(ClientContext sitecollectionContext, string site, string mustReadBy)
        {
            _logger.Info("PageGetUsers: " + mustReadBy);
            List<MeldeviaUser> users = new List<MeldeviaUser>();
            try
            {
                string rootUserAccountName = "";

                rootUserAccountName = @"c:0!.s|windows";

                mustReadBy = mustReadBy ?? "";
                String[] readmustBys = mustReadBy.Split(new string[] { " | " }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < readmustBys.Length; i += 2)
                {
                    String mustreadBy_Name = (readmustBys[i] ?? "").Trim();
                    String mustreadBy_AccountName = (readmustBys[i + 1] ?? "").Trim();
                    if (mustreadBy_Name.ToLower() != "everyone")
                    {
                        if (mustreadBy_AccountName.Contains("membership"))
                        {
                            String[] mustreadByAccountSplit = mustreadBy_AccountName.Split('|');
                            String email = mustreadByAccountSplit[mustreadByAccountSplit.Length - 1]?.Trim();

                            if (users.FirstOrDefault(u => u.Email == email) == null)
                            {
                                users.Add(new MeldeviaUser()
                                {
                                    Name = mustreadBy_Name,
                                    AccountName = mustreadBy_AccountName,
                                    Email = email,
                                    Department = ""
                                });
                            }
                        }
                        else if (mustreadBy_AccountName.Contains("rolemanager"))
                        {
                            if (mustreadBy_AccountName.Contains(rootUserAccountName))
                            {
                                foreach (MeldeviaUser siteUser in GetSiteUsers(sitecollectionContext, site))
                                {
                                    String[] siteUserAccountNameSplit = siteUser.AccountName.Split('|');
                                    String email = string.IsNullOrEmpty(siteUser.Email) ? siteUserAccountNameSplit[siteUserAccountNameSplit.Length - 1] : siteUser.Email;

                                    if (users.FirstOrDefault(u => u.AccountName == siteUser.AccountName) == null)
                                    {
                                        users.Add(new MeldeviaUser { Name = siteUser.Name, AccountName = siteUser.AccountName, Email = email, Department = mustreadBy_Name });
                                    }
                                }
                            }
                            else
                            {
                                foreach (MeldeviaUser groupUser in GetSiteUsersByGroup(sitecollectionContext, site, mustreadBy_Name))
                                {
                                    String[] groupUserAccountNameSplit = groupUser.AccountName.Split('|');
                                    String email = string.IsNullOrEmpty(groupUser.Email) ? groupUserAccountNameSplit[groupUserAccountNameSplit.Length - 1] : groupUser.Email;

                                    if (users.FirstOrDefault(u => u.AccountName == groupUser.AccountName) == null)
                                    {
                                        users.Add(new MeldeviaUser { Name = groupUser.Name, AccountName = groupUser.AccountName, Email = email, Department = mustreadBy_Name });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
                throw ex;
            }
            return users;
        }

        List<MeldeviaUser> GetSiteUsersByGroup(ClientContext sitecollectionContext, string site, string groupName)
        {
            try
            {
                // Cached under (site, groupName) with no prefix. A missing group throws, and the
                // caller logs it and skips that field value.
                return _cacheManager.ExecuteCached(() => {
                    List<MeldeviaUser> users = new List<MeldeviaUser>();
                    Microsoft.SharePoint.Client.Group group = sitecollectionContext.Web.SiteGroups.GetByName(groupName);

                    sitecollectionContext.Load(group);
                    sitecollectionContext.Load(group.Users);
                    sitecollectionContext.ExecuteQueryRetry();

                    foreach (User groupUser in group.Users)
                    {
                        if (groupUser != null && users.FirstOrDefault(u => u.AccountName == groupUser.LoginName) == null)
                        {
                            users.Add(new MeldeviaUser
                            {
                                AccountName = groupUser.LoginName,
                                Department = "",
                                Email = groupUser.Email,
                                Name = groupUser.Title
                            });
                        }
                    }
                    return users;
                }, Briretro.BLL.Managers.CacheDuration.Medium, Briretro.BLL.Managers.CacheDuration.Medium, site, groupName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        List<MeldeviaUser> GetSiteUsers(ClientContext sitecollectionContext, string site)
        {
            try
            {
                return _cacheManager.ExecuteCached(() => {
                    List<MeldeviaUser> users = new List<MeldeviaUser>();
                    Web web = sitecollectionContext.Web;

                    sitecollectionContext.Load(web);
                    sitecollectionContext.Load(web.SiteUsers);
                    sitecollectionContext.ExecuteQueryRetry();

                    foreach (User siteUser in web.SiteUsers)
                    {
                        // Only plain users are kept. Groups in SiteUsers are ignored.
                        if (siteUser.PrincipalType == PrincipalType.User && users.FirstOrDefault(u => u.AccountName == siteUser.LoginName) == null)
                        {
                            string email = siteUser.Email;
                            // Falls back to the last '|' segment of the login name, as in
                            // GetAllUsersExceptExternal.
                            if (String.IsNullOrEmpty(email))
                            {
                                var siteUserAccountNameSplit = siteUser.LoginName.Split('|');
                                if (siteUserAccountNameSplit != null && siteUserAccountNameSplit.Length > 0) email = siteUserAccountNameSplit[siteUserAccountNameSplit.Length - 1];
                            }

                            users.Add(new MeldeviaUser { Name = siteUser.Title, AccountName = siteUser.LoginName, Email = email, Department = "" });
                        }
                    }
                    return users;
                }, Briretro.BLL.Managers.CacheDuration.Medium, Briretro.BLL.Managers.CacheDuration.Medium, "SiteUsers", site);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Walks from the given web up through its parents. It returns the first web that has a
        /// document library whose root contains a folder named Compliance, compared
        /// case-insensitively, as (web URL, library title). It returns ("", "") once the root is
        /// passed. Libraries are tried in collection order, and the first match wins.
        /// </summary>
        KeyValuePair<string, string> GetContainerHandBookSite(string siteCollectionUrl, Guid webId)
        {
            try
            {
                // Cached by webId alone. The recursive call goes through this cache as well, so
                // each ancestor's answer is cached too.
                return _cacheManager.ExecuteCached(() => {
                    using (ClientContext clientContext = _sharepointContextFactory.GetAppOnlyClientContext(siteCollectionUrl))
                    {
                        var site = clientContext.Site.OpenWebById(webId);
                        clientContext.Load(site, w => w.Url, w => w.Title, w => w.ParentWeb, w => w.Lists);
                        clientContext.ExecuteQueryRetry();

                        foreach (List documentLibrary in site.Lists)
                        {
                            if (documentLibrary.BaseType == BaseType.DocumentLibrary)
                            {
                                clientContext.Load(documentLibrary, doc => doc.RootFolder, doc => doc.RootFolder.Folders);
                                clientContext.ExecuteQueryRetry();
                                Folder compliantFolder = documentLibrary.RootFolder.Folders.FirstOrDefault(f => f.Name.ToLower() == DocumentLibraryFolderName.ToLower());
                                if (compliantFolder != null) return new KeyValuePair<string, string>(site.Url, documentLibrary.Title);
                            }
                        }

                        // The root web's ParentWeb comes back as a null server object, which ends
                        // the walk.
                        if (site.ParentWeb != null && !(site.ParentWeb.ServerObjectIsNull == true))
                            return GetContainerHandBookSite(siteCollectionUrl, site.ParentWeb.Id);
                        else
                        {
                            _logger.Warn($"Folder '{DocumentLibraryFolderName}' isn't found for web '{site.Url}' including its parents");
                            return new KeyValuePair<string, string>("","");
                        }
                    }
                }, Briretro.BLL.Managers.CacheDuration.Long, Briretro.BLL.Managers.CacheDuration.Medium, webId);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        void UploadToDocumentLibrary(string webUrl, string documentLibraryListTitle, string file)
        {
            try
            {
                using (ClientContext clientContext = _sharepointContextFactory.GetAppOnlyClientContext(webUrl))
                {
                    // The file is read fully into memory before connecting. Overwrite replaces a
                    // report with the same name.
                    FileCreationInformation fileCreationInformation = new FileCreationInformation
                    {
                        Overwrite = true,
                        Content = System.IO.File.ReadAllBytes(file),
                        Url = Path.GetFileName(file)
                    };
                    Web site = clientContext.Web;
                    clientContext.Load(site, w => w.Lists);
                    clientContext.ExecuteQueryRetry();

                    List documentLibrary = site.Lists.GetByTitle(documentLibraryListTitle);
                    clientContext.Load(documentLibrary, doc => doc.RootFolder, doc => doc.RootFolder.Folders);
                    clientContext.ExecuteQueryRetry();

                    Folder targetFolder = documentLibrary.RootFolder.Folders.FirstOrDefault(f => f.Name.ToLower() == DocumentLibraryFolderName.ToLower());
                    if (targetFolder != null)
                    {
                        clientContext.Load(targetFolder, fld => fld.Files);
                        clientContext.ExecuteQueryRetry();
                        Microsoft.SharePoint.Client.File csvFile = targetFolder.Files.Add(fileCreationInformation);
                        clientContext.Load(csvFile);
                        clientContext.ExecuteQueryRetry();

                        #region Due to existing file unable to upload unless override is set to true, therefore need to check in, publish and approve
                        // Attempt to check in item
                        try
                        {
                            // Major check-in is tried first, and minor check-in is tried if that
                            // fails. Check-in, publish and approve are each attempted separately,
                            // and any failure is swallowed so the remaining steps still run.
                            if (csvFile.CheckOutType != CheckOutType.None)
                            {
                                csvFile.CheckIn("", CheckinType.MajorCheckIn);
                            }
                            clientContext.ExecuteQueryRetry();
                        }
                        catch (Exception) {
                            // Possibly unpublished, attempt to check in instead
                            try
                            {
                                csvFile.CheckIn("", CheckinType.MinorCheckIn);
                                clientContext.ExecuteQueryRetry();
                            }
                            catch { }
                        }

                        // Publish item
                        try
                        {
                            // Publishing is attempted only when the uploaded file sits at a minor
                            // version.
                            if (csvFile.MinorVersion > 0)
                            {
                                csvFile.Publish("");
                            }
                            clientContext.ExecuteQueryRetry();
                        }
                        catch { }

                        // Approve item
                        try
                        {
                            csvFile.Approve("");
                            clientContext.ExecuteQueryRetry();
                        }
                        catch { }
                        #endregion
                        _logger.Info($"{webUrl}/{documentLibraryListTitle}/{DocumentLibraryFolderName}/{Path.GetFileName(file)} successfully generated.");
                    }
                    else
                    {
                        _logger.Warn($"Folder '{DocumentLibraryFolderName}' isn't found in '{documentLibraryListTitle}' of web '{webUrl}'");
                    }
                }
                // The local file is removed on success, when the folder is missing, and on failure
                // before the rethrow.
                if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
            }
            catch (Exception ex)
            {
                if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
                throw ex;
            }
        }

        /// <summary>
        /// Applies CSV quoting. A value containing a comma, quote, CR or LF is wrapped in quotes,
        /// and inner quotes are doubled. For example, He said "hi" becomes "He said ""hi""". Null
        /// becomes an empty field.
        /// </summary>
        string GetValidCSVFieldValue(string value)
        {
            value = value ?? "";
            string validValue = value;
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
            {
                if (value.Contains("\""))
                {
                    validValue = "\"" + value.Replace("\"", "\"\"") + "\"";
                }
                else
                {
                    validValue = "\"" + value + "\"";
                }
            }
            return validValue;
        }

        void CreateCSVFile(string fileName, List<UserManualPage> pages)
        {
            try
            {
                string delimiter = ",";
                StringBuilder sb = new StringBuilder();
                // The header comes from Columns, and each row below must add its fields in the
                // same order.
                var csvHeader = string.Join(delimiter, Columns);
                sb.AppendLine(csvHeader);

                foreach (var item in pages)
                {
                    List<string> fields = new List<string>();
                    fields.Add(GetValidCSVFieldValue(item.Title));
                    fields.Add(GetValidCSVFieldValue(item.Path));
                    fields.Add(GetValidCSVFieldValue(item.PageVersion));
                    // In a .NET custom format the '/' is replaced by the current culture's date
                    // separator, so this column follows the server culture. When the search date
                    // could not be parsed, the raw ModifiedOWSDATE text is written instead.
                    fields.Add(GetValidCSVFieldValue(item.ModifiedDate == null ? item.ModifiedDateString : item.ModifiedDate?.ToString("MM/dd/yyyy")));
                    fields.Add(GetValidCSVFieldValue(item.UserName));
                    fields.Add(GetValidCSVFieldValue(item.UserId));
                    fields.Add(GetValidCSVFieldValue(item.BasedOnGroupName));
                    var line = string.Join(delimiter, fields);

                    sb.AppendLine(line);
                }
                // Overwrites any existing file. .NET writes UTF-8 here without a byte order mark.
                System.IO.File.WriteAllText(fileName, sb.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion
    }
}
