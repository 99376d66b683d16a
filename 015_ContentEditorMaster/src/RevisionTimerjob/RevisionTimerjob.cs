/*
 * Finds pages whose revision date falls a configured number of days ahead, and optionally pages
 * already past that date, through SharePoint search. It groups them by the e-mail address of a
 * responsible user and sends each address one HTML message listing its pages. Execute resolves a
 * context URL and loads the web language and root web URL. It then calls FindPages once per
 * configured day offset; each call pages through results 500 rows at a time into one shared
 * dictionary, while GetSiteRelativeDate caches per-site time zone offsets in a field that Execute
 * resets first. After search, the search context is disposed, an app-only context is opened and
 * SendEmails renders a template for each address, building plain tables instead if rendering
 * throws.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Briretro.BLL;
using Briretro.BLL.Managers;
using Briretro.BLL.Factories;
using Briretro.BLL.Datastore;
using Microsoft.SharePoint.Client.Search.Query;
using System.Xml.Linq;
using Microsoft.SharePoint.Client;
using Briretro.BLL.Objects;
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using Briretro.BLL.Managers.Contracts;
using HtmlAgilityPack;
using System.Text;
using System.Xml.XPath;
using Briretro.BLL.Extensions.SharePoint;

namespace RevisionTimerjob
{
    /// <summary>
    /// Timer job whose Execute performs one complete notification pass; apart from the injected
    /// services, the only state it holds is the per-run time zone offset cache.
    /// </summary>
    public class RevisionTimerjob : IMeldeviaTimerJob
    {
        /// <summary>
        /// Injected services are stored as given; a missing one only shows up as an exception
        /// inside Execute, where the outer catch logs it.
        /// </summary>
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly ILogger _logger;
        private readonly HtmlTemplateManager _htmlTemplateManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly ITranslationManager _translationManager;
        private readonly ICacheManager _cacheManager;
        private readonly IDatastoreConfiguration _datastoreConfiguration;
        private readonly IEmailSender _emailSender;
        private readonly ISearchManager _searchManager;

        public RevisionTimerjob(
            IAppSettingsManager appSettingsManager,
            ISharepointContextFactory sharepointContextFactory,
            ILogger logger,
            HtmlTemplateManager htmlTemplateManager,
            IConfigurationManager configurationManager,
            ITranslationManager translationManager,
            ICacheManager cacheManager,
            IEmailSender emailSender,
            ISearchManager searchManager,
            IDatastoreConfiguration datastoreConfiguration)
        {
            _appSettingsManager = appSettingsManager;
            _sharepointContextFactory = sharepointContextFactory;
            _logger = logger;
            _htmlTemplateManager = htmlTemplateManager;
            _configurationManager = configurationManager;
            _translationManager = translationManager;
            _emailSender = emailSender;
            _searchManager = searchManager;
            _cacheManager = cacheManager;
            _datastoreConfiguration = datastoreConfiguration;
        }

        /// <summary>
        /// Uses the runtime type name, so a derived class reports its own name rather than this
        /// one.
        /// </summary>
        public string Name
        {
            get
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Default timeout of 2 hours, exposed to whatever schedules the job.
        /// </summary>
        public int TimeoutAfterHoursDefaultValue
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// 60 * 24 = 1440 minutes, so by default the job is meant to run once a day.
        /// </summary>
        public int DefaultIntervalInMinutes => 60 * 24; //24 hours

        /// <summary>
        /// Picks the URL used to open the search context, trying four sources in order.
        /// </summary>
        private string GetPrioritizedSiteCollectionContextUrl()
        {
            _logger.Info("Finding a valid URL for SharePoint context in the prioritized list: " +
                "1.AppSetting 'MeldeviaTimerjobSharePointContextUrl' - " +
                "2.AppSetting 'MeldeviaRevisionTimerjobSharePointContextUrl' - " +
                "3.MeldeviaDatastore url - " +
                "4.AppSetting 'TenantSiteUrl'");
            // The ?? chain only skips null, so an app setting that exists but is empty is still
            // returned and later sources are not consulted.
            return _appSettingsManager.GetAppSetting("MeldeviaTimerjobSharePointContextUrl")
                ?? _appSettingsManager.GetAppSetting("MeldeviaRevisionTimerjobSharePointContextUrl")
                ?? _datastoreConfiguration.GetSavedUrl()
                ?? _appSettingsManager.GetAppSetting("TenantSiteUrl");
        }

        /// <summary>
        /// Runs the full pass inside one try, so no exception leaves the method; if anything fails
        /// before the end, the last-run cache entry is not written.
        /// </summary>
        public void Execute()
        {
            try
            {
                _logger.Info("Running revision timerjob");
                var weburl = GetPrioritizedSiteCollectionContextUrl();
                _logger.Info("Using '" + weburl + "' as SharePoint Context Url.");
                // Get context
                ClientContext clientContext = _sharepointContextFactory.GetSearchUserClientContext(weburl);
                // Without a context the job stops before any search is made, and the last-run
                // entry is left unchanged.
                if (clientContext == null)
                {
                    _logger.Error("Error running Revision Timerjob. Search user client context cannot be null.", (object)null, GetType().FullName);
                    return;
                }

                // Both properties are requested in one batch and must be loaded before they are
                // read below, otherwise the client object model throws on access.
                clientContext.Load(clientContext.Web, w => w.Language);
                clientContext.Load(clientContext.Site.RootWeb, w => w.Url);
                clientContext.ExecuteQueryRetry(7, 5000);
                // Get result
                CultureInfo cultureInfo = new CultureInfo((int)clientContext.Web.Language);
                string rootWebUrl = clientContext.Site.RootWeb.Url;
                string url;
                // Get search results
                List<int> days = GetDays();
                // Dictionary of arrays where key = user email and value = array of pages with red date.
                Dictionary<string, List<PageToRevision>> userMails = new Dictionary<string, List<PageToRevision>>();
                // Created fresh for each run so offsets found in an earlier run are not reused;
                // GetSiteRelativeDate reads this field, so it has to exist before the first
                // FindPages call.
                timeZoneOffsets = new Dictionary<string, int>();
                // Read once and passed to every query of this run, including the recursive paging
                // calls.
                var sourceId = GetSourceId();
                // Each configured offset gives its own single-day query; if the configuration
                // lists the same number twice, that day is queried twice and its pages are added
                // twice to each user's list.
                foreach (int day in days)
                {
                    FindPages(clientContext, 0, day, rootWebUrl, cultureInfo.Name, userMails, false, sourceId);
                }

                // Kept in its own try so a failure in the overdue search or the configuration read
                // is logged while the pages already found are still mailed.
                try
                {
                    XDocument meldeviaConfig = _configurationManager.GetMeldeviaConfiguration(true);
                    bool showAllPrevious = false;
                    // TryParse yields false for a missing element (null value) and accepts "true"
                    // in any letter case, so the overdue search runs only when the element
                    // explicitly says true.
                    bool.TryParse((meldeviaConfig?.XPathSelectElement("/Config/RevisionTimerjob/AfterDueDay"))?.Value, out showAllPrevious);
                    if (showAllPrevious)
                    {
                        // The day argument is ignored when allPrevious is true; the query then
                        // covers every date before today.
                        FindPages(clientContext, 0, 0, rootWebUrl, cultureInfo.Name, userMails, true, sourceId);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error retrieving all pages where revision is overdue.", ex, null, GetType().FullName);
                }

                // The URL is captured before disposal because the disposed context cannot be used
                // afterwards; the app-only context is opened on the same URL.
                url = clientContext.Url;
                // Dispose previews client context (possibly pointing to SearchCenter URL)
                clientContext.Dispose();

                // The app-only context lives only for the duration of sending and is disposed once
                // every message has been handled.
                using (ClientContext appOnlyClientContext = _sharepointContextFactory.GetAppOnlyClientContext(url))
                {
                    // Send Emails
                    var subject = _translationManager.Translate("Revision of content on the intranet", cultureInfo.Name, true);
                    // SendEmails receives the culture name in lower case, for example "en-us",
                    // while FindPages received it as CultureInfo returned it.
                    SendEmails(appOnlyClientContext, rootWebUrl, cultureInfo.Name.ToLower(),
                        subject, userMails);
                }

                // Stores the finishing time for 22 hours, two hours less than the default
                // interval, and only when the pass reaches this point without an exception.
                _cacheManager.AddOrUpdate("Revision.Timerjob.LastRun", DateTime.Now, new TimeSpan(22, 0, 0));
                _logger.Info("Revision timerjob is done", null, GetType().FullName);
            }
            catch (Exception ex)
            {
                _logger.Error("Error running the revision timerjob", ex, null, GetType().FullName);
            }
        }

        /// <summary>
        /// Reads the day offsets from the EmailDays element, one integer per child element;
        /// children holding 30, 14 and 1 yield the list [30, 14, 1].
        /// </summary>
        private List<int> GetDays()
        {
            List<int> days = new List<int>();
            try
            {
                XDocument meldeviaConfig = _configurationManager.GetMeldeviaConfiguration(true);
                // If the configuration or the EmailDays element is missing, iterating over null
                // throws, the catch logs it and an empty list is returned, so no day-based queries
                // run.
                foreach (var element in meldeviaConfig?.XPathSelectElement("/Config/RevisionTimerjob/EmailDays")?.Elements())
                {
                    // int.Parse throws on a non-numeric child; the offsets parsed before it are
                    // kept and the rest are skipped.
                    int day = int.Parse(element.Value);
                    days.Add(day);
                }
            }
            catch (Exception ex) { _logger.Error("Error reading the days to send revision e-mails on.", ex, null, GetType().FullName); }
            return days;
        }

        /// <summary>
        /// Uses the result source GUID from an app setting when it parses, otherwise a fixed
        /// built-in GUID.
        /// </summary>
        private Guid GetSourceId()
        {
            string customResultSourceId = _appSettingsManager.GetAppSetting("RevisionTimerJobSearchResultSourceId");
            Guid sourceId;
            // An empty setting and a malformed GUID both fall through to the built-in ID.
            if (!string.IsNullOrEmpty(customResultSourceId) && Guid.TryParse(customResultSourceId, out sourceId))
            {
                _logger.Info($"Using custom result source with ID: {sourceId}");
                return sourceId;
            }
            else
            {
                //Default ID if no value entered.
                _logger.Info("Using default result source with ID: 8413cd39-2156-4e00-b54d-11efd9abdb89");
                return new Guid("8413cd39-2156-4e00-b54d-11efd9abdb89");
            }
        }


        /// <summary>
        /// Recursive method for finding search results.
        /// At the end the method will call itself as long as no more than 500 results are found. In that case end method will give a startrow arguments +500 for the next rows will be used.
        /// </summary>
        /// <param name="clientContext">Client context of the site where to search</param>
        /// <param name="startrow">What row to start getting from</param>
        /// <param name="days">How many days from now to test if exceeded the revise date</param>
        /// <param name="rootUrl">Site collection root Url</param>       
        /// <param name="locale">The locale to use for translations</param>
        /// <param name="userMails">Dictionary of emails where affected pages is grouped and combined</param>
        /// <param name="allPrevious">if true then pages wil be searched for all days without upper limit.</param>
        /// <param name="sourceId">Source id for result source</param>
        /// <returns>Nothing, but shoud add values to the parameter 'userMails'</returns>
        private void FindPages(ClientContext clientContext, int startrow, int days, string rootUrl,
            string locale, Dictionary<string, List<PageToRevision>> userMails, bool allPrevious, Guid sourceId)
        {
            // The query is limited to the chosen result source; every other setting is filled in
            // below.
            KeywordQuery keywordQuery = new KeywordQuery(clientContext)
            {
                SourceId = sourceId
            };

            // For a day query the target is today plus the offset, for example today plus 14 when
            // days is 14; the overdue query uses today.
            DateTime searchUntil = !allPrevious ? DateTime.Now.AddDays(days) : DateTime.Now;
            // Drops the time of day, leaving local midnight of the target date.
            searchUntil = new DateTime(searchUntil.Year, searchUntil.Month, searchUntil.Day);
            // Local midnight is converted to UTC before its date parts are taken; on a server
            // ahead of UTC, such as UTC+1, midnight becomes 23:00 of the previous day, so that
            // earlier calendar day is queried.
            DateTime searchUntilUTC = searchUntil.ToUniversalTime();
            if (!allPrevious)
            {
                // A range whose two ends are the same date selects that single day; the month and
                // day are written without zero padding, for example 3 rather than 03.
                keywordQuery.QueryText = "w365RevisionDate=" + searchUntilUTC.Year + "-" + searchUntilUTC.Month + "-" + searchUntilUTC.Day + ".." + searchUntilUTC.Year + "-" + searchUntilUTC.Month + "-" + searchUntilUTC.Day;
                _logger.Info("Querying pages up for revision on the " + searchUntilUTC.ToString("dd MMMM yyyy"));
            }
            else
            {
                // Strictly earlier than the computed day, with no lower bound.
                keywordQuery.QueryText = "w365RevisionDate<" + searchUntilUTC.Year + "-" + searchUntilUTC.Month + "-" + searchUntilUTC.Day;
                _logger.Info("Querying pages with an exceeded revision date today on the " + searchUntilUTC.ToString("dd MMMM yyyy"));
            }
            // Excludes every item whose content type ID starts with this prefix; the trailing
            // asterisk makes it a prefix match.
            keywordQuery.QueryText += " AND NOT ContentTypeId:0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900E1A7B5EB4F6D4536ABA24236F66055A100170370F5340444D1B84CA664EC7FB117*";
            _logger.Info("Querying using the following search query text: " + keywordQuery.QueryText);
            // Duplicate trimming and query rules are switched off so the result set is exactly
            // what the query text matches.
            keywordQuery.TrimDuplicates = false;
            keywordQuery.EnableQueryRules = false;
            // At most 500 rows per request; StartRow selects which block of rows this call
            // fetches.
            keywordQuery.RowLimit = 500;
            keywordQuery.StartRow = startrow;

            //Properties to test before adding into a e-mail:
            var managedProps = new[] { "w365RevisionDate", "PublishingContactOWSUSER", "SPSiteUrl", "EditorOWSUSER", "W365ContactOWSUSER" };
            foreach (var managedProp in managedProps)
            {
                keywordQuery.SelectProperties.Add(managedProp);
            }

            SearchExecutor searchExecutor = new SearchExecutor(clientContext);
            // ExecuteQuery only queues the search; results.Value is filled once the round trip
            // below completes, and Value[0] is the first result table.
            ClientResult<ResultTableCollection> results = searchExecutor.ExecuteQuery(keywordQuery);
            clientContext.ExecuteQueryRetry(7, 5000);
            if (!allPrevious)
            {
                _logger.Info($"Found {results.Value[0].ResultRows.Count()} pages up for revision on the {searchUntilUTC.ToString("dd MMMM yyyy")}", null, GetType().FullName);
            }
            else
            {
                _logger.Info($"Found {results.Value[0].ResultRows.Count()} pages up for revision on the {searchUntilUTC.ToString("dd MMMM yyyy")}", null, GetType().FullName);
            }
            // Running position within this block of rows, used only in the log lines.
            int resultCount = 0;
            foreach (var item in results.Value[0].ResultRows)
            {
                resultCount++;
                string email = null;
                string rawUserValue = null;
                try
                {
                    // The responsible address is taken from W365ContactOWSUSER first, then
                    // PublishingContactOWSUSER, then EditorOWSUSER, each tried only while no
                    // address has been found.
                    if (item["W365ContactOWSUSER"] != null)
                    {
                        email = ExtractEmailFromManagedPropUserValue(item["W365ContactOWSUSER"].ToString());
                        // The raw property text is kept so the log can show what was found when no
                        // address could be extracted.
                        rawUserValue = item["W365ContactOWSUSER"].ToString();
                    }
                }
                catch (Exception e)
                {
                    // Each property read has its own try, so a failure on one property is logged
                    // at info level and the next property is still tried.
                    _logger.Info($"Failed to get property W365ContactOWSUSER from document {item["Path"]}: {e.Message}", null, GetType().FullName);
                }

                //Only set email from "PublishingContactOWSUSER" if the pagecontact was not found in the "W365ContactOWSUSER" property
                // OR if there was no email address associated with the properties. (The email could be empty if manger approval was not enabeld.)
                try
                {
                    if (item["PublishingContactOWSUSER"] != null && string.IsNullOrEmpty(email))
                    {
                        email = ExtractEmailFromManagedPropUserValue(item["PublishingContactOWSUSER"].ToString());
                        rawUserValue = item["PublishingContactOWSUSER"].ToString();
                    }
                }
                catch (Exception e)
                {
                    _logger.Info($"Failed to get property PublishingContactOWSUSER from document {item["Path"]}: {e.Message}", null, GetType().FullName);
                }

                try
                {
                    if (item["EditorOWSUSER"] != null && string.IsNullOrEmpty(email))
                    {
                        email = ExtractEmailFromManagedPropUserValue(item["EditorOWSUSER"].ToString());
                        rawUserValue = item["EditorOWSUSER"]?.ToString();
                    }
                }
                catch (Exception e)
                {
                    _logger.Info($"Failed to get property EditorOWSUSER from document {item["Path"]}: {e.Message}", null, GetType().FullName);
                }


                // Addresses are already lower case with spaces removed, so the same user found
                // through different properties or queries lands under a single key.
                if (!string.IsNullOrEmpty(email))
                {

                    // The first page found for an address creates that address's list.
                    if (!userMails.ContainsKey(email))
                    {
                        userMails[email] = new List<PageToRevision>();
                    }
                    object title = item["Title"];
                    object path = item["Path"];
                    // Both dates stay at the default DateTime value when the revision property is
                    // missing or handling it throws.
                    DateTime newRevisionDate = new DateTime();
                    DateTime oldRevisionDate = new DateTime();
                    try
                    {
                        if (item["w365RevisionDate"] != null)
                        {
                            // Tries month/day/year with a 12-hour time and AM/PM designator in the
                            // invariant culture first, then falls back to a parse using the
                            // current culture.
                            if (DateTime.TryParseExact(item["w365RevisionDate"].ToString(), "M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out oldRevisionDate))
                            {
                                // The parsed search value is treated as UTC and shifted to the
                                // local time of the site the page belongs to.
                                newRevisionDate = GetSiteRelativeDate(clientContext, oldRevisionDate, item["SPSiteUrl"]);
                            }
                            else if (DateTime.TryParse(item["w365RevisionDate"].ToString(), out oldRevisionDate))
                            {
                                newRevisionDate = GetSiteRelativeDate(clientContext, oldRevisionDate, item["SPSiteUrl"]);
                            }
                            else
                            {
                                // An unparsable value gives DateTime.MinValue, which is the same
                                // value as the default above.
                                newRevisionDate = DateTime.MinValue;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Warn("Error parsing date", e, item["w365RevisionDate"].ToString(), GetType().FullName);
                    }

                    var itemList = userMails[email];
                    itemList.Add(new PageToRevision()
                    {
                        Date = newRevisionDate.ToString("d. MMM yyyy"),
                        Title = (title != null && !string.IsNullOrEmpty(title.ToString())) ? title.ToString() : _translationManager.Translate("No title", locale, true),
                        Path = (path != null && !string.IsNullOrEmpty(path.ToString())) ? path.ToString().TrimEnd('/') : rootUrl,
                        DateObj = newRevisionDate
                    });
                    _logger.Info($"{resultCount} out of {results.Value[0].ResultRows.Count()}: {title} added to user mails for {email}", null, GetType().FullName);
                }
                else
                {
                    // The as cast yields null for any non-string value, which is then logged with
                    // a fixed placeholder title.
                    string titleAsString = item["Title"] as string;
                    if (string.IsNullOrEmpty(titleAsString))
                    {
                        titleAsString = "NO TITLE";
                    }

                    _logger.Info($"{resultCount} out of {results.Value[0].ResultRows.Count()}: Unable to add {titleAsString} to user mails while no e-mail was found for {rawUserValue}", null, GetType().FullName);
                }
            }
            // A full block of 500 rows triggers the next block; 1200 matches are fetched as rows
            // 0, 500 and 1000, the last block has 200 rows and stops, while exactly 500 matches
            // cost one extra query that returns none.
            if (results.Value[0].ResultRows.Count() >= 500)
            {
                // Recursive method going for next 500 rows...
                FindPages(clientContext, startrow + 500, days, rootUrl, locale, userMails, allPrevious, sourceId);
            }
        }

        /// <summary>
        /// Returns the e-mail address from a managed property user value, taken as the first '|' separated token.
        /// </summary>
        /// <param name="managedPropvalue"></param>
        /// <returns></returns>
        private string ExtractEmailFromManagedPropUserValue(string managedPropvalue)
        {
            // Split always returns at least one element, so the first token exists; a value
            // without a pipe is used whole.
            var nameValueTokens = managedPropvalue.Split('|');
            var emailAddress = nameValueTokens.ToList()[0];
            // Spaces are removed and the text lower-cased so addresses compare equal as dictionary
            // keys; an empty first token gives an empty string, which the caller treats as no
            // address.
            return emailAddress?.Replace(" ", String.Empty).ToLower();
        }

        /// <summary>
        /// Converts the date to the local time of the site the page belongs to.
        /// </summary>
        /// <param name="dateAsUTC">A DateTimeUTC which is returned from the search excecutor</param>
        /// <returns></returns>
        private DateTime GetSiteRelativeDate(ClientContext clientContext, DateTime dateAsUTC, object oSiteUrl)
        {
            // Without a site URL the search value is returned unchanged.
            if (oSiteUrl == null)
            {
                return dateAsUTC;
            }
            // Convert site value to string
            string siteUrl = oSiteUrl.ToString();

            // Handle site relative time
            int offset = 0;
            // Check if siteUrl already retrived from SharePoint server
            if (timeZoneOffsets.ContainsKey(siteUrl))
            {
                offset = timeZoneOffsets[siteUrl];
            }
            else
            {
                // Get session relative time offset
                try
                {
                    // A separate context on the page's own site reads that site's regional time
                    // zone.
                    using (var siteUrlClientContext = _sharepointContextFactory.GetSearchUserClientContext(siteUrl))
                    {
                        // Loading the time zone and the UTCToLocalTime call are queued together;
                        // the server evaluates the conversion during ExecuteQuery, so time.Value
                        // is read only after it.
                        siteUrlClientContext.Load(siteUrlClientContext.Web, w => w.RegionalSettings, w => w.RegionalSettings.TimeZone);
                        var time = siteUrlClientContext.Web.RegionalSettings.TimeZone.UTCToLocalTime(dateAsUTC);
                        siteUrlClientContext.ExecuteQuery();
                        var localTime = time.Value;
                        // The offset is measured in minutes from the hours and minutes of the
                        // difference; a site two hours ahead gives 120, one five and a half hours
                        // behind gives -330.
                        offset = ((localTime - dateAsUTC).Hours * 60) + ((localTime - dateAsUTC).Minutes);
                        timeZoneOffsets[siteUrl] = offset;
                    }
                }
                catch (Exception)
                {
                    // On failure the UTC value is returned and nothing is cached, so the next page
                    // from the same site tries the lookup again.
                    return dateAsUTC;
                }
            }

            // Add offset time to the revision date
            return dateAsUTC.AddMinutes(offset);
        }

        /// <summary>
        /// Site URL to offset in minutes, filled by GetSiteRelativeDate and reset by Execute at the
        /// start of each run.
        /// </summary>
        private Dictionary<string, int> timeZoneOffsets;

        /// <summary>
        /// Sending revision e-mails with the given parameters
        /// </summary>
        /// <param name='userMails'>List of users where key is the email and value is the pages where revision is exceeded</param>
        private void SendEmails(ClientContext clientContext, string rootWebUrl,
            string locale, string subject, Dictionary<string, List<PageToRevision>> userMails)
        {
            _logger.Info("Number of e-mails to send: " + userMails.Count);
            // TemplateUrl chooses a template by its path and Subject overrides the translated
            // subject; both are optional.
            XDocument meldeviaConfig = _configurationManager.GetMeldeviaConfiguration(true);
            var selectedTemplate = meldeviaConfig?.XPathSelectElement("/Config/RevisionTimerjob/TemplateUrl")?.Value;
            var configSubject = meldeviaConfig?.XPathSelectElement("/Config/RevisionTimerjob/Subject")?.Value;
            if (!string.IsNullOrEmpty(configSubject))
            {
                _logger.Info($"Custom subject set to: '{configSubject}'");
                subject = configSubject;
            }

            // When no template matches the configured path, the default e-mail template path is
            // used; if that one is absent too, template stays null and every message is built by
            // the fallback in the catch below.
            var templates = _htmlTemplateManager.GetTemplates(true, "PageRevision/Templates/ViewTemplates/", true, true);
            var template = templates.FirstOrDefault(x => x.Path == selectedTemplate);
            if (template == null)
            {
                template = templates.FirstOrDefault(x => x.Path == "PageRevision/Templates/ViewTemplates/Email.html");
            }

            foreach (var userMail in userMails)
            {
                _logger.Info("Processing " + userMail.Value.Count + " e-mails to " + userMail.Key);
                try
                {
                    // The template is parsed again for each address so substitutions made for one
                    // user never carry over into the next message.
                    HtmlDocument htmldoc = new HtmlDocument();
                    htmldoc.LoadHtml(template.Content);

                    // The attribute path selects the elements that carry ng-repeat, which is why
                    // Attributes is read on each result.
                    var foreachNodes = htmldoc.DocumentNode.SelectNodes("//@ng-repeat");
                    if (foreachNodes != null)
                    {
                        // Only the exact value "page in pages" is expanded; other repeats are left
                        // as they are, and the selection is copied with ToList before the loop
                        // changes the tree.
                        foreach (var foreachNode in foreachNodes.Where(x => x.Attributes["ng-repeat"].Value == "page in pages").ToList())
                        {
                            if (foreachNode != null)
                            {
                                // The attribute is removed before cloning so none of the generated
                                // rows carry it.
                                foreachNode.Attributes["ng-repeat"].Remove();
                                var parent = foreachNode.ParentNode;
                                // One clone per page in ascending revision date order, each
                                // appended at the end of the parent; the template row is removed
                                // afterwards.
                                foreach (var itemToRevision in userMail.Value.OrderBy(x => x.DateObj).ToList())
                                {
                                    _logger.Info($"Processing e-mail for '{itemToRevision.Title}' on {itemToRevision.Path} with revision date on {itemToRevision.Date}");
                                    var newNode = HtmlNode.CreateNode(foreachNode.OuterHtml);
                                    // Conditions inside the row are evaluated against this page
                                    // before its placeholders are filled in.
                                    NgShowHide(newNode, itemToRevision, rootWebUrl);
                                    // Path, title and date are HTML-encoded before substitution,
                                    // and the result is parsed into a new node.
                                    var node = HtmlNode.CreateNode(newNode.OuterHtml.Replace("{{page.path}}", WebUtility.HtmlEncode(itemToRevision.Path)).Replace("{{page.title}}", WebUtility.HtmlEncode(itemToRevision.Title)).Replace("{{page.date}}", WebUtility.HtmlEncode(itemToRevision.Date)));
                                    parent.ChildNodes.Add(node);
                                }
                                parent.ChildNodes.Remove(foreachNode);
                            }
                        }
                    }

                    // Visits every text node that has non-whitespace content; if the template has
                    // none, SelectNodes returns null, the loop throws and the fallback message is
                    // sent.
                    foreach (HtmlNode node in htmldoc.DocumentNode.SelectNodes("//text()[normalize-space(.) != '']"))
                    {
                        var value = node.InnerText.Trim();
                        switch (value)
                        {
                            case "You are registered as responsible for the following pages.":
                                // Spaces in this translated sentence are turned into non-breaking
                                // spaces so it stays on one line.
                                node.ParentNode.ReplaceChild(HtmlNode.CreateNode(_translationManager.Translate("You are registered as responsible for the following pages.", locale, true).Replace(" ", "&nbsp;")), node);
                                break;

                            case "Title":
                                node.ParentNode.ReplaceChild(HtmlNode.CreateNode(_translationManager.Translate("Title", locale, true)), node);
                                break;

                            case "Revision date":
                                node.ParentNode.ReplaceChild(HtmlNode.CreateNode(_translationManager.Translate("Revision date", locale, true)), node);
                                break;

                            default:
                                // Handles text such as "{{'Open page' | translate}}": the part
                                // inside the braces needs "translate" and a pipe after its first
                                // character, and the quoted text "Open page" is translated.
                                string pattern = @"(?<={{)(.*?)(?=}})";
                                Match match = Regex.Match(value, pattern);
                                if (match.Length > 0)
                                {
                                    var parsed = match.Value;
                                    if (parsed.Contains("translate") && parsed.IndexOf("|") > 0)
                                    {
                                        pattern = @"(?<=')(.*?)(?=')";
                                        match = Regex.Match(parsed, pattern);
                                        if (match.Length > 0)
                                        {
                                            var toTranslate = match.Value;
                                            // The whole text node is replaced by the translation,
                                            // so any other text in the same node is dropped.
                                            node.ParentNode.ReplaceChild(HtmlNode.CreateNode(_translationManager.Translate(toTranslate, locale, true)), node);
                                        }
                                    }
                                }
                                break;
                        }
                    }

                    // Runs after the rows are built, so only conditions outside the repeated row
                    // remain; they are evaluated with no page.
                    NgShowHide(htmldoc.DocumentNode, null, rootWebUrl);

                    string html = htmldoc.DocumentNode.OuterHtml;
                    // The root web URL is inserted as is, without HTML encoding.
                    html = html.Replace("{{webUrl}}", rootWebUrl);

                    _logger.Error("Sending e-mail to '" + userMail.Key + "' with subject '" + subject + "'");
                    // SendEmail handles its own errors, so a failed send does not lead to the
                    // fallback message below.
                    SendEmail(clientContext, html, subject, userMail.Key);
                }

                catch (Exception ex)
                {
                    _logger.Error("Error processing e-mail to '" + userMail.Key + "'", ex, null, GetType().FullName);
                    // Fallback used when rendering fails: fixed tables with the same translated
                    // texts, and pages listed in the order they were found rather than sorted by
                    // date.
                    var emailText = new StringBuilder();
                    emailText.Append(GenerateFirstTable(locale, rootWebUrl));
                    emailText.Append("<table cellpadding=\"4\" cellspacing=\"0\" border=\"0\" style=\"font-family: Sans-Serif; width:400px;\">" + GenerateSecondTabelHeader(locale));
                    foreach (PageToRevision page in userMail.Value)
                    {
                        emailText.Append(GenerateItemTemplate(locale, rootWebUrl, page));
                    }
                    emailText.Append("</table>");

                    _logger.Error("Sending e-mail without template to '" + userMail.Key + "' with subject '" + subject + "'");
                    SendEmail(clientContext, emailText.ToString(), subject, userMail.Key);
                }
            }
        }

        /// <summary>
        /// Sends one message to a single recipient; failures are logged with only the exception
        /// message and are not rethrown.
        /// </summary>
        private void SendEmail(ClientContext clientContext, string html, string subject, string to)
        {
            try
            {
                _logger.Info("Sending e-mail to " + to, null, GetType().FullName);
                _emailSender.SendEmail(new EmailSettings
                {
                    To = new[] { to },
                    Subject = subject,
                    Body = html
                });
                _logger.Info("Revision e-mail sent to " + to, null, GetType().FullName);
            }
            catch (Exception e)
            {
                _logger.Error("Error sending e-mail to " + to + ". " + e.Message, (object)null, GetType().FullName);
            }
        }

        /// <summary>
        /// An element whose ng-show condition is false is removed, while a true condition only
        /// removes the attribute; ng-hide works the opposite way because CompareNg inverts its
        /// result.
        /// </summary>
        private void NgShowHide(HtmlNode node, PageToRevision page, string rootWebUrl)
        {
            var ngShow = node.SelectNodes("//@ng-show");
            var ngHide = node.SelectNodes("//@ng-hide");

            if (ngShow != null)
            {
                foreach (var itemNgShow in ngShow)
                {
                    var attributeNgShow = itemNgShow.Attributes["ng-show"].Value;
                    if (!CompareNg(attributeNgShow, page, rootWebUrl, true))
                    {
                        itemNgShow.ParentNode.ChildNodes.Remove(itemNgShow);
                    }
                    else
                    {
                        itemNgShow.Attributes["ng-show"].Remove();
                    }
                }
            }
            if (ngHide != null)
            {
                foreach (var itemNgHide in ngHide)
                {
                    var attributeNgHide = itemNgHide.Attributes["ng-hide"].Value;
                    if (!CompareNg(attributeNgHide, page, rootWebUrl, false))
                    {
                        itemNgHide.ParentNode.ChildNodes.Remove(itemNgHide);
                    }
                    else
                    {
                        itemNgHide.Attributes["ng-hide"].Remove();
                    }
                }
            }
        }
        /// <summary>
        /// Evaluates the condition of an ng-show or ng-hide attribute.
        /// </summary>
        /// <param name="ngValue">Attribute value of ng-show or ng-hide</param>
        /// <param name="isNgShow">Define if ngValue is of type ng-show (true) or type ng-hide (false)</param>
        /// <returns></returns>
        private bool CompareNg(string ngValue, PageToRevision page, string rootWebUrl, bool isNgShow)
        {
            var result = false;
            // A condition without any operator leaves result false, so ng-show removes its element
            // and ng-hide keeps it.
            if (ngValue.Contains("==") || ngValue.Contains(">=") || ngValue.Contains("<=") || ngValue.Contains(">") || ngValue.Contains("<") || ngValue.Contains("!="))
            {
                var values = ngValue.Split(new string[] { "==", "!=", ">=", "<=", ">", "<" }, StringSplitOptions.None);
                // Operators are checked in a fixed order, so ">=" and "<=" are found before ">"
                // and "<"; only the first two split parts are used.
                string op = ngValue.Contains("==") ? "==" : ngValue.Contains(">=") ? ">=" : ngValue.Contains("<=") ? "<=" : ngValue.Contains(">") ? ">" : ngValue.Contains("<") ? "<" : ngValue.Contains("!=") ? "!=" : "";

                bool angularBindedRight = true;
                var leftValue = values[0].TrimEnd(' ').TrimStart(' ');
                var rightValue = values[1].TrimEnd(' ').TrimStart(' ');
                // The side wrapped in double braces names the bound value; if neither side has
                // braces, the right side is taken as the name.
                var valueToCheck = (leftValue.Contains("{{") && leftValue.Contains("}}")) ? leftValue : rightValue;
                angularBindedRight = (leftValue.Contains("{{") && leftValue.Contains("}}")) ? true : false;
                valueToCheck = valueToCheck.Replace("{{", "").Replace("}}", "");

                switch (valueToCheck)
                {
                    // The literal side is compared exactly as written, including any quotes, using
                    // the string's own CompareTo.
                    case "page.path":
                        if (angularBindedRight)
                        {
                            result = Compare(op, page.Path, rightValue);
                        }
                        else
                        {
                            result = Compare(op, leftValue, page.Path);
                        }
                        break;
                    case "page.title":
                        if (angularBindedRight)
                        {
                            result = Compare(op, page.Title, rightValue);
                        }
                        else
                        {
                            result = Compare(op, leftValue, page.Title);
                        }
                        break;
                    case "page.date":
                        // The day offset is the integer inside parentheses on the literal side; if
                        // it is missing or not an integer, result stays false.
                        var pattern = @"(?<=\()(.*?)(?=\))";
                        Match match = angularBindedRight ? Regex.Match(rightValue, pattern) : Regex.Match(leftValue, pattern);
                        int days;
                        if (match.Length > 0 && int.TryParse(match.Value, out days))
                        {
                            DateTime valueToCompate = DateTime.Now.AddDays(days);
                            if (angularBindedRight)
                            {
                                result = Compare(op, page.DateObj, valueToCompate);
                            }
                            else
                            {
                                result = Compare(op, valueToCompate, page.DateObj);
                            }
                        }
                        break;
                    // Compares the site collection root URL with the literal.
                    case "webUrl":
                        if (angularBindedRight)
                        {
                            result = Compare(op, rootWebUrl, rightValue);
                        }
                        else
                        {
                            result = Compare(op, leftValue, rootWebUrl);
                        }
                        break;
                }
            }

            // Reverse statement if to be used to test ng-hide, for ngShow result should stay as is.
            if (!isNgShow)
            {
                result = !result;
            }
            return result;
        }

        /// <summary>
        /// Maps the operator text onto CompareTo of the left operand; any other operator text
        /// yields false.
        /// </summary>
        private bool Compare<T>(string op, T x, T y) where T : IComparable
        {
            switch (op)
            {
                case "==":
                    return x.CompareTo(y) == 0;
                case "!=":
                    return x.CompareTo(y) != 0;
                case ">":
                    return x.CompareTo(y) > 0;
                case ">=":
                    return x.CompareTo(y) >= 0;
                case "<":
                    return x.CompareTo(y) < 0;
                case "<=":
                    return x.CompareTo(y) <= 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Used when not able to load templates. Html-table for first row of e-mail
        /// </summary>
        /// <returns></returns>
        private string GenerateFirstTable(string locale, string url)
        {
            return "<table cellpadding=\"4\" cellspacing=\"0\" border=\"0\" style=\"font-family: Sans-Serif; width:400px;\">" +
                    "<tr valign=\"top\">" +
                        "<td>" +
                            "<img src=\"" + url + "/_layouts/15/images/completeallwftasks.gif\" alt=\"\" />" +
                        "</td>" +
                        "<td>" + _translationManager.Translate("You are registered as responsible for the following pages.", locale, true).Replace(" ", "&nbsp;") + "</td>" +
                    "</tr>" +
                "</table><br/>";
        }

        /// <summary>
        /// Used when not able to load templates. Html-table for row with headers of e-mail
        /// </summary>
        /// <returns></returns>
        private string GenerateSecondTabelHeader(string locale)
        {
            return "<tr>" +
                        "<td></td>" +
                        "<td>" + _translationManager.Translate("Title", locale, true) + "</td>" +
                        "<td>" + _translationManager.Translate("Revision date", locale, true) + "</td>" +
                        "<td></td>" +
                     "</tr>";
        }

        /// <summary>
        /// Used when not able to load templates. Html-table for single page of e-mail
        /// </summary>
        /// <returns></returns>
        private string GenerateItemTemplate(string locale, string url, PageToRevision page)
        {
            string encodedPath = WebUtility.HtmlEncode(page.Path);
            string table = "<tr>" +
                                "<td>" +
                                    "<a href=\"" + encodedPath + "\">" +
                                        "<img src=\"" + url + "/_layouts/15/images/ichtm.gif\" alt=\"\" border=\"0\" />" +
                                    "</a>" +
                                "</td>" +
                                "<td>" +
                                    "<a href=\"" + encodedPath + "\">" +
                                        WebUtility.HtmlEncode(page.Title) +
                                    "</a>" +
                                "</td>" +
                                "<td>" + WebUtility.HtmlEncode(page.Date) + "</td>";
            // Pages due more than 10 days from now get an empty last cell; any earlier date,
            // including past and default dates, gets the attention icon, so a page due in 5 days
            // is flagged and one due in 30 is not.
            if (page.DateObj > DateTime.Now.AddDays(10))
            {
                table += "<td></td></tr>";
            }
            else
            {
                table += "<td><img src=\"" + url + "/_layouts/15/images/attention16by16.gif\" /></td></tr>";
            }
            return table;
        }
    }
}
