/*
 * Serves people records from a SharePoint people search through two Web API endpoints: one looks
 * people up by department or free query, and the other looks them up by a list of login names and
 * group GUIDs. Both open a client context and call GetUsers, which builds the search, asks for
 * default plus caller-chosen properties, maps each row to a DepartmentUser with extras serialized
 * as JSON, and sorts by name. The POST path first expands GUIDs into group members through the AD
 * manager and caches that expanded name list. It then searches in batches of 50 through
 * GetUsersfromSharePoint, which keeps only rows matching a requested account. The GET result is
 * cached whole under a key built from its parameters.
 */
using DepartmentUsers.BLL.Models;
using Briretro.BLL.Managers;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Http;
using Microsoft.SharePoint.Client;
using System.Net.Http;
using System.Net.Http.Headers;
using Briretro.BLL.Factories;
using Briretro.BLL.Context;

namespace DepartmentUsers.BLL
{
    [RoutePrefix("api/meldevia/departmentusers")]
    public class DepartmentUsersController : ApiController
    {
        private static readonly ConcurrentDictionary<string, object> updateLocks = new ConcurrentDictionary<string, object>();
        private readonly ICacheManager _cacheManager;
        private readonly ILogger _logger;
        private readonly IUserInfo _userInfo;
        private readonly ISearchManager _searchManager;
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly IContextData _contextData;
        private readonly IADManager _adManager;

        public DepartmentUsersController(
            ICacheManager cacheManager,
            ILogger logger,
            IUserInfo userInfo,
            ISearchManager searchManager,
            ISharepointContextFactory sharepointContextFactory,
            IContextData contextData,
            IADManager adManager)
        {
            this._cacheManager = cacheManager;
            this._logger = logger;
            this._userInfo = userInfo;
            this._searchManager = searchManager;
            this._sharepointContextFactory = sharepointContextFactory;
            this._contextData = contextData;
            this._adManager = adManager;
        }

        [HttpGet]
        [Route]
        public ResponseModel GetDepartmentUsers(string department = "", bool useUsersDepartment = false, string query = "", [FromUri] string[] selectProperties = null, [FromUri] string resultSource = "")
        {
            // A null array is accepted, but an array holding a null or empty entry is rejected
            // before any search or cache lookup.
            if (selectProperties != null && selectProperties.Any(x => string.IsNullOrEmpty(x))) throw new ArgumentException("Argument valid", "selectProperties");

            // The department is resolved before the cache key is built, so users from different
            // departments never share a cached entry.
            if (useUsersDepartment) department = _userInfo.Department;
            // Parts are joined without separators and the bool prints as True or False, e.g.
            // department "HR", flag false, empty query and source, no properties gives
            // "DepartmentUsers:HRFalse".
            string cacheKeyAddOn = "DepartmentUsers:" + department + useUsersDepartment + query + resultSource +string.Join(";", selectProperties ?? new string[0]);

            // The client context is created inside the delegate handed to the cache manager, not
            // before the call.
            return _cacheManager.ExecuteCached(() =>
            {
                var retVal = new ResponseModel();

                using (var clientContext = _sharepointContextFactory.GetClientContext())
                {
                    // GetUsers returns a materialized list, so disposing the context right after
                    // is fine for the result.
                    retVal.Users = GetUsers(clientContext, department, query, selectProperties, resultSource);
                }

                return retVal;
            }, CacheDuration.Long, CacheDuration.Medium, cacheKeyAddOn);
        }



        [HttpPost]
        [Route("ensure")]
        public ResponseModel GetDepartmentUsers(string[] loginNames, [FromUri] string[] selectProperties = null, [FromUri] string resultSource = "", [FromUri] string showSelectedOrder = "false")
        {
            // A null or empty list returns an empty Users list without touching AD, the cache or
            // SharePoint.
            if (loginNames == null || !loginNames.Any()) return new ResponseModel() { Users = new List<DepartmentUser>() };

            //simple cache key
            string loginNamesKey = loginNames.Aggregate((a, b) => a + "," + b);

            // Only the expanded login-name array is cached here, keyed by the order flag and the
            // joined input names; the user lookup below always runs fresh.
            var uniqueAllLoginNames = _cacheManager.ExecuteCached(() => {
                List<string> rtnVal = new List<string>();
                // Ordered mode keeps the caller's sequence. Each GUID expands in place into its
                // group's members, sorted and de-duplicated within that group. Plain names are
                // added as given, so repeats across entries can remain.
                if(showSelectedOrder == "true")
                {
                    foreach (string loginName in loginNames)
                    {
                        if (IsGuid(loginName))
                        {
                            var groups = _adManager.GetGroupUsers(new List<Guid>() { Guid.Parse(loginName) }).ToList();
                            // GroupBy keeps first-seen order, so after OrderBy the distinct
                            // principal names come out sorted.
                            groups.SelectMany(g => g.Users).OrderBy(u => u.PrincipalName).GroupBy(u => u.PrincipalName).Select(g => g.Key).ToList().ForEach(rtnVal.Add);
                        }
                        else rtnVal.Add(loginName);
                    }
                }
                else
                {
                    // Unordered mode resolves all GUIDs in one AD call and de-duplicates members
                    // by principal name, then appends plain names not already present.
                    if (loginNames.Where(IsGuid).Select(Guid.Parse).ToList().Any())
                        _adManager.GetGroupUsers(loginNames.Where(IsGuid).Select(Guid.Parse)).ToList().SelectMany(g => g.Users).GroupBy(u => u.PrincipalName).Select(g => g.Key).ToList().ForEach(rtnVal.Add);
                    // Contains is case-sensitive here; names differing only in case are collapsed
                    // later by the case-insensitive Distinct, but only within one batch.
                    loginNames.Where(x => !IsGuid(x)).Where(x => !rtnVal.Contains(x)).ToList().ForEach(rtnVal.Add);
                }
                return rtnVal.ToArray();
            }, CacheDuration.Medium, "DepartmentUsers", showSelectedOrder, loginNamesKey);



            var rsp = new ResponseModel();
            rsp.Users = new List<DepartmentUser>();

            using (var clientContext = _sharepointContextFactory.GetClientContext())
            {
                int i = 0;
                // Example: 120 names are searched as batches of 50, 50 and 20, with i advancing by
                // each batch's length.
                while (i < uniqueAllLoginNames.Length)
                {
                    //50 - max number of items in one search query
                    var loginNamesBatch = uniqueAllLoginNames.Skip(i).Take(Math.Min(50, uniqueAllLoginNames.Length - i)).ToArray();
                    rsp.Users.AddRange(GetUsersfromSharePoint(selectProperties, resultSource, loginNamesBatch, clientContext));
                    i += loginNamesBatch.Length;
                }
                // Any value other than exactly "true", "True" included, re-sorts the combined
                // batches by name, since each batch was only sorted on its own.
                if(showSelectedOrder != "true")
                    rsp.Users = rsp.Users.OrderBy(user => user.Name).ToList();

            }


            return rsp;

        }

        /// <summary>
        /// Returns one user per distinct requested name, in request order; names with no matching
        /// row are silently dropped.
        /// </summary>
        private List<DepartmentUser> GetUsersfromSharePoint(string[] selectProperties, string resultSource, string[] allLoginNames, ClientContext clientContext)
        {
            allLoginNames = allLoginNames.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            string orWord = string.Empty;
            string query = string.Empty;

            foreach (var loginName in allLoginNames)
            {
                // Builds a query like accountname:"a" OR accountname:"b", with each name inserted
                // as given.
                query += orWord + "accountname:\"" + loginName + "\"";
                orWord = " OR ";
            }



            // An empty department means GetUsers applies no department filter to these rows.
            var procesedData = GetUsers(clientContext, "", query, selectProperties, resultSource);
            var usersByLoginNames = new List<DepartmentUser>();

            foreach (var loginName in allLoginNames)
            {
                // Matches the exact account name or one ending in "|" plus the name, e.g.
                // "prefix|jdoe" for "jdoe". Rows arrive sorted by name, so the alphabetically
                // first match wins.
                var person = procesedData.Where(u => u.AccountName.Equals(loginName, StringComparison.CurrentCultureIgnoreCase) || u.AccountName.EndsWith("|"+loginName, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                if (person != null) usersByLoginNames.Add(person);
            }
            return usersByLoginNames;
        }



        /// <summary>
        /// A non-empty query takes precedence over department for the search, but department is
        /// still applied afterwards as a row filter. If both are empty, an empty list returns with
        /// no search.
        /// </summary>
        private List<DepartmentUser> GetUsers(ClientContext clientContext, string department, string query, string[] selectProperties = null, string resultSource = "")
        {
            var retVal = new List<DepartmentUser>();

            try
            {
                //The default select properties
                List<string> selectedProperties = new string[]
                {
                    "WorkPhone", "WorkEmail","Department", "PreferredName", "AccountName", "Path", "PictureURL"
                }.ToList();

                // Caller properties are appended to the defaults without removing duplicates.
                if (selectProperties != null)
                {
                    foreach (var property in selectProperties)
                    {
                        selectedProperties.Add(property);
                    }
                }

                // Example: query "" and department "HR" gives the search Department:"HR".
                string actualQuery = query.Length > 0 ? query : (string.IsNullOrEmpty(department) ? "" : ("Department:\"" + department + "\""));
                if (actualQuery.Length == 0) return retVal;

                var items = _searchManager.GetPersonsByQuery(actualQuery, 0, 500, resultSource, selectedProperties, clientContext).ResultRows;
                
                foreach (var e in items)
                {
                    // Each row gets its own dictionary, so ExtendedProperties holds only the
                    // caller-requested properties present on that row.
                    var properties = new Dictionary<string,object>();

                    if (selectProperties != null) { 
                        // Add all extended properties to the extended properties dictionary.
                        // These dynamic ones will not be type safe but will be in the API for use of any app that cares
                        foreach (var property in selectProperties)
                        {
                            // Repeated property names are taken once, and properties absent from
                            // the row are omitted rather than stored as empty.
                            if (!properties.ContainsKey(property) && e.ContainsKey(property))
                            {
                                if (property == "Path")
                                {
                                    // Removes a single trailing slash; a null value becomes an
                                    // empty string first.
                                    properties.Add(property, this.FixPublicUrl(e[property]?.ToString() + string.Empty));
                                }
                                else if(property == "w365Birthday" || property == "w365HireDate")
                                {
                                    // Birthday and hire date become DateTime values; a null or
                                    // empty value is stored as null.
                                    if (e[property] != null && !string.IsNullOrEmpty(e[property].ToString()))
                                    {
                                        DateTime responseDate;
                                        try
                                        {
                                            // The exact format needs a two-digit hour, e.g.
                                            // "3/7/2020 09:05:00 AM". Anything else, such as
                                            // "2020-03-07T09:05:00Z", falls back to a round-trip
                                            // parse. If that also fails, the outer catch logs and
                                            // rethrows.
                                            responseDate = DateTime.ParseExact(e[property].ToString(), "M/d/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture);
                                        }
                                        catch (Exception ex)
                                        {
                                            responseDate = DateTime.Parse(e[property].ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind);
                                        }
                                        properties.Add(property, responseDate);
                                    }
                                    else
                                    {
                                        properties.Add(property, null);
                                    }
                                }
                                else
                                {
                                    // All other properties are stored as strings, with null turned
                                    // into an empty string.
                                    properties.Add(property, e[property]?.ToString() + string.Empty);
                                }
                            }
                             
                        }
                    }

                    // The typed fields always come from the default properties and default to an
                    // empty string when null.
                    var deptUser = new DepartmentUser
                    {
                        Name = e["PreferredName"]?.ToString() ?? "",
                        AccountName = e["AccountName"]?.ToString() ?? "",
                        PublicUrl = e["Path"]?.ToString().TrimEnd('/') ?? "",
                        PictureURL = e["PictureURL"]?.ToString() ?? "",
                        Email = e["WorkEmail"]?.ToString() ?? "",
                        Department = e["Department"]?.ToString() ?? "",
                        Phone = e["WorkPhone"]?.ToString() ?? ""
                    };
                    deptUser.ExtendedProperties = JsonConvert.SerializeObject(properties);
                    //If department filter exist, filter by it
                    if (!(string.IsNullOrEmpty(department) || string.Equals(department, deptUser.Department, StringComparison.InvariantCultureIgnoreCase))) continue;
                    retVal.Add(deptUser);


                }

                
            }
            catch (Exception ex)
            {

                // Only the message is logged; the bare throw rethrows the original exception with
                // its stack trace.
                _logger.Error("Error getting department users: " + ex.Message);
                throw;
            }

            // Sorted by Name so callers, and the first-match pick in GetUsersfromSharePoint, see a
            // stable alphabetical order.
            return retVal.OrderBy(user => user.Name).ToList();
        }

        /// <summary>
        /// Any format Guid.TryParse accepts marks the value as a group id rather than a login name.
        /// </summary>
        bool IsGuid(string value)
        {
            Guid x;
            return Guid.TryParse(value, out x);
        }
        private string FixPublicUrl(string publicUrl)
        {
            // An empty string is returned unchanged, and only one trailing slash is removed.
            if(publicUrl.Length>0 && publicUrl.Last() == '/')
            {
                return publicUrl.Remove(publicUrl.Length-1);
            }
            return publicUrl;
        }
    }



}
