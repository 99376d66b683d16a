/*
 * Finds pages whose contact field names a given account using SharePoint search, and reassigns
 * that contact. GetPages runs a paged KQL query through SearchPages and opens one client context
 * per base site URL produced by getBaseUrl. It then loads each hit's item to read the current
 * contact and check-out state, and returns a PageModel for each item that loads, with
 * ChangeContact set to false. UpdateContact takes models back and, for each one flagged
 * ChangeContact, checks the file out, writes the account into the classic or modern contact field,
 * checks in, publishes, and approves if moderation is on. An error on one page is logged, and the
 * loop moves on to the next page.
 */
using ChangePageContact.BLL.Models;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Factories;
using Briretro.BLL.Managers;

namespace ChangePageContact.BLL.Managers
{
    public class ChangeContactManager
    {
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly ISearchManager _searchManager;
        private readonly ILogger _logger;
        public ChangeContactManager(
            ISharepointContextFactory sharepointContextFactory,
            ISearchManager searchManager,
            ILogger logger
            )
        {
            _sharepointContextFactory = sharepointContextFactory;
            _searchManager = searchManager;
            _logger = logger;
        }

        public bool UpdateContact(string account,List<PageModel> pages)
        {
            // Stays true only if every flagged page succeeds. One failure makes the call return
            // false, but later pages are still attempted.
            var updated = true;
            foreach(var page in pages)
            {
                // Reduces the page URL to its site URL (see getBaseUrl), so the app-only context
                // is opened on the site that holds the page.
                var path = getBaseUrl(page.Path);
                if (page.ChangeContact)
                {
                    try
                    {
                        using (var ctx = _sharepointContextFactory.GetAppOnlyClientContext(path))
                        {
                            // The page is found again by the web, list and item IDs that GetPages
                            // captured. Nothing is sent to the server until ExecuteQueryRetry
                            // runs.
                            var list = ctx.Site.OpenWebById(page.WebId).Lists.GetById(page.ListId);
                            var item = list.GetItemById(page.ListItemId);
                            // EnableModeration is loaded here because it is read after the first
                            // round trip to decide on approval. Reading a property that was never
                            // loaded throws in CSOM.
                            ctx.Load(list,l=>l.EnableModeration);
                            ctx.Load(item);
                            ctx.ExecuteQueryRetry();
                            // We have to CheckOut the file before updating it
                            item.File.CheckOut();
                            // Different behavior if the file is a classic page or a modern one 
                            if (page.IsModern)
                            {
                                //Update the modern page Send the new value
                                item["W365_Contact"] = FieldUserValue.FromUser(account);
                            }
                            else
                            {
                                //Update the classic page Send the new value
                                item["PublishingContact"] = FieldUserValue.FromUser(account);
                            }
                            // Update, check-in, publish and approve are only queued here. They run
                            // as one batch, in this order, at the final ExecuteQueryRetry.
                            item.Update();
                            item.File.CheckIn("Update contact by Meldevia config", CheckinType.MinorCheckIn);
                            item.File.Publish("Update contact by Meldevia config");
                            // Approval is queued only for lists with content approval enabled.
                            if (list.EnableModeration)
                            {
                                item.File.Approve("Update contact by Meldevia config");
                            }
                            ctx.ExecuteQueryRetry();
                        }
                        
                    }
                    catch (Exception exception)
                    {
                        // The exception is logged and the loop continues, so the remaining pages
                        // are still processed.
                        _logger.Error(string.Format("Error occurred during the 'UpdateContact' operation. Error message: {0}", exception.Message), exception);
                        updated = false;
                    }
                }
            }
            return updated;
        }
        public IEnumerable<PageModel> GetPages(string account, bool includeAllSiteCollections)
        {
            var returnedPages = new List<PageModel>();
            var searchResults = new List<Dictionary<string, object>>();
            // Maps each base URL to one client context, so every search hit under the same site
            // shares a context. All of them are disposed before the method returns.
            Dictionary<string, ClientContext> cache = new Dictionary<string, ClientContext>();
            // This context is used only for the search and is disposed after the loop. The
            // per-site contexts created inside it stay open.
            using (var clientContext = _sharepointContextFactory.GetClientContext())
            {
                searchResults = SearchPages(clientContext, account, includeAllSiteCollections);
                foreach (var res in searchResults)
                {
                    var baseUrl = getBaseUrl(res["Path"].ToString());
                    if (!cache.ContainsKey(baseUrl))
                    {
                        cache.Add(baseUrl, _sharepointContextFactory.GetClientContext( baseUrl));
                    }
                        
                }
            }
            // Each hit is loaded inside its own try, so a result that fails to load is logged and
            // left out of the returned list.
            foreach (var res in searchResults)
            {
                var baseUrl=getBaseUrl(res["Path"].ToString());
                var clientContext = cache[baseUrl];
                try
                {
                    Web web = null;
                    // Opens the web by WebId when the search returned one, and otherwise by the
                    // hit's Path.
                    if (res["WebId"] != null)
                    {
                        web= clientContext.Site.OpenWebById(new Guid(res["WebId"].ToString()));
                    }
                    else if(res["Path"] != null)
                    {
                        web = clientContext.Site.OpenWeb(res["Path"].ToString());
                    }
                    
                    var list = web.Lists.GetById(new Guid(res["ListID"].ToString()));
                    var item = list.GetItemById(res["ListItemID"].ToString());
                    string actualContact = "";
                    bool IsModern = false;

                    // A non-null PublishingContactOWSUSER in the hit marks a classic page. Only
                    // the contact field of that page kind is loaded.
                    if (res.ContainsKey("PublishingContactOWSUSER") && res["PublishingContactOWSUSER"] != null)
                    {
                        //Classic Page
                        clientContext.Load(item, i => i.DisplayName, i => i["PublishingContact"], i => i.Id);
                    }
                    else
                    {
                        //Modern Page
                        clientContext.Load(item, i => i.DisplayName, i => i["W365_Contact"], i => i.Id);
                    }
                    // The check-out type and the web and list IDs are loaded in the same batch, so
                    // the returned PageModel carries everything UpdateContact needs.
                    clientContext.Load(item.File, f => f.CheckOutType);
                    clientContext.Load(web, w => w.Id);
                    clientContext.Load(list, l => l.Id);
                    clientContext.ExecuteQueryRetry();


                    if (res.ContainsKey("PublishingContactOWSUSER") && res["PublishingContactOWSUSER"] != null)
                    {
                        // This is the new implementation classic pages now use the Contact Field : PublishingContact
                        FieldUserValue currentUserValue = (FieldUserValue)item["PublishingContact"];
                        actualContact = currentUserValue.LookupValue;
                    }
                    else
                    {
                        // This is the new implementation modern pages now use the Contact Field : W365_Contact
                        FieldUserValue currentUserValue = (FieldUserValue)item["W365_Contact"];
                        // This means that it's a resolve user
                        if(currentUserValue.LookupId.ToString() == currentUserValue.LookupValue)
                        {
                            // Reached when LookupValue is just the numeric LookupId as text, for
                            // example both are "12". No display name came back, so the user is
                            // fetched by that ID and its Title is used.
                            clientContext.Load(web, w => w.SiteUsers);
                            clientContext.ExecuteQueryRetry();
                            var user = clientContext.Web.SiteUsers.GetById(currentUserValue.LookupId);
                            clientContext.Load(user);
                            clientContext.ExecuteQueryRetry();
                            actualContact = user.Title;
                            IsModern = true;
                        }
                        else
                        {
                            actualContact = currentUserValue.LookupValue;
                            IsModern = true;
                        }
                    }
                    // Any check-out type other than None counts as checked out.
                    bool isCheckedOut = false;
                    if (item.File.CheckOutType != Microsoft.SharePoint.Client.CheckOutType.None)
                    {
                        isCheckedOut = true;
                    }
                    // ChangeContact starts false. The caller sets it on the pages that
                    // UpdateContact should change.
                    returnedPages.Add(new PageModel
                    {
                        ActualContact = actualContact,
                        Path = res["Path"].ToString(),
                        Title = item.DisplayName,
                        ChangeContact = false,
                        IsCheckedOut = isCheckedOut,
                        ListId = list.Id,
                        ListItemId = item.Id,
                        WebId = web.Id,
                        IsModern = IsModern
                    });
                }
                catch (Exception exception)
                {
                    _logger.Error(string.Format("Error occurred during the 'GetPages' operation. Error message: {0}", exception.Message), exception);
                }

            }
            // Disposes every per-site context opened in the cache.
            foreach (var cachedContext in cache.Values)
            {
                if (cachedContext != null)
                    cachedContext.Dispose();
            }
            return returnedPages;
        }

        private static string getBaseUrl(string url)
        {
            var arr = url.Split('/');
            var path = arr[0]+"//"+arr[2] + "/";
            if (arr.Length >= 6)
            {
                path += arr[3] + "/"+ arr[4];
            }
            if (arr.Length == 5)
            {
                path += arr[3] + "/";
            }
           
            return path;
        }

        private static string QuoteKqlValue(string value)
        {
            // Wraps the value in double quotes after removing any quotes inside it, so it stays
            // one KQL term: ab"c becomes "abc". A null value becomes an empty quoted pair.
            return "\"" + (value ?? "").Replace("\"", "") + "\"";
        }

        /// <summary>
        /// Get pages List w365 Modern or Publishing where the user given is PublishingContact
        /// </summary>
        private List<Dictionary<string, object>> SearchPages(ClientContext clientContext, string account, bool includeAllSiteCollections)
        {
            // The root web URL is loaded because the scoped query below uses it as a path prefix.
            clientContext.Load(clientContext.Site.RootWeb, w => w.Url);
            clientContext.ExecuteQueryRetry();

            var searchResults = new List<Dictionary<string, object>>();
            string[] selectProperties =
            {
                "ListID",
                "ListItemID",
                "ListUrl",
                "Title",
                "FileType",
                "Path",
                "ModifiedBy",
                "PublishingContactOWSUSER",
                "WebId",
                "W365ContactOWSUSER"
            };

            // Paging state: rows are requested 500 at a time, and startRow advances by 500 until a
            // page comes back short.
            int startRow = 0;

            
            var maxRows = 500;

            var quotedAccount = QuoteKqlValue(account);
            string Query = "";
            // When includeAllSiteCollections is false, the query matches only paths under this
            // site's root web URL, through the trailing wildcard.
            if (!includeAllSiteCollections)
            {
                Query = "(PublishingContactOWSUSER:" + quotedAccount + " OR W365ContactOWSUSER:"+ quotedAccount + ") AND path:" + clientContext.Site.RootWeb.Url + "*";
            }
            else
            {
                Query = "(PublishingContactOWSUSER:" + quotedAccount + " OR W365ContactOWSUSER:" + quotedAccount + ")";
            }

            while (true)
            {
                // Each result row becomes a dictionary keyed by managed property name. GetPages
                // reads Path, WebId, ListID, ListItemID and PublishingContactOWSUSER from it.
                var results = _searchManager.GetByQuery(Query, selectProperties.ToList(), clientContext, startRow, maxRows)
                    .Select(t => t.ToDictionary(f => f.Key, f => f.Value))
                    .ToList();

                searchResults.AddRange(results);
                // A page with fewer than 500 rows ends the loop. If the total is an exact multiple
                // of 500, one extra request returns an empty page and ends it.
                if(results.Count < maxRows)
                {
                    break;
                }
                else
                {
                    startRow += maxRows;
                }
            }

            return searchResults;
            
        }
    }
}
