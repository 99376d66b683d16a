/*
 * Serves a GET endpoint that returns people whose birthdays fall between today and a number of
 * days ahead, optionally filtered by department and location. The request values form a cache key.
 * On a cache miss, a BirthdayManager builds one or two search queries, the search manager runs
 * them over a SharePoint client context, and the manager turns the combined rows into
 * BirthdayPerson objects wrapped in a PersonsWrapper.
 */
using System;
using System.Linq;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.Factories;
using Microsoft.SharePoint.Client;
using Birthday.BLL.Models;
using Birthday.BLL.Manager;

namespace Birthday.BLL.Controllers
{
    [RoutePrefix("api/meldevia/birthday")]
    public class BirthdayController : ApiController
    {
        private readonly ICacheManager _cacheManager;
        private readonly ISearchManager _searchManager;
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly IUserInfo _userInfo;
        private readonly ProfilePictureManager _profilePictureManager;
        public BirthdayController(ICacheManager cacheManager, ISearchManager searchManager, ISharepointContextFactory sharepointContextFactory,
            IUserInfo userInfo, ProfilePictureManager profilePictureManager)
        {
            _cacheManager = cacheManager;
            _searchManager = searchManager;
            _sharepointContextFactory = sharepointContextFactory;
            _userInfo = userInfo;
            _profilePictureManager = profilePictureManager;
        }

        [HttpGet]
        [Route]
        [ClientCache(Hours = 8)]
        public PersonsWrapper GetBirthdays(int plusDays, string sourceId, string managedProp , bool useUsersDepartment, bool useUsersLocation, string department = null, string location = null)
        {
            // The flags replace any passed department or location with the current user's own
            // values before the cache key is built, so the key reflects the values actually
            // queried.
            if (useUsersDepartment)
                department = _userInfo.Department;
            if (useUsersLocation)
                location = _userInfo.Location;
            // Including the day of the year makes the key change daily, so a cached list is not
            // reused on a later day; empty filters add nothing to the key.
            string cacheKey = "Birthday:" + plusDays.ToString() + sourceId + managedProp + DateTime.Now.DayOfYear.ToString() + (string.IsNullOrEmpty(department) ? "" : department) + (string.IsNullOrEmpty(location) ? "" : location);
            return _cacheManager.ExecuteCached(() =>
            {
                PersonsWrapper personResult = new PersonsWrapper();
                using (ClientContext clientContext = _sharepointContextFactory.GetClientContext())
                {
                    var birthdayManager = new BirthdayManager(_profilePictureManager, plusDays, sourceId, managedProp, department, location);
                    // Query1 must be read before Query2 is checked, because reading Query1 is what
                    // sets Query2 when the date window wraps past the year end.
                    var results = _searchManager.GetBirthdays(birthdayManager.Query1, birthdayManager.SourceId.ToString(), birthdayManager.ManagedProperty, birthdayManager.Properties.ToList(), clientContext);
                    if (birthdayManager.Query2 != null)
                    {
                        var results2 = _searchManager.GetBirthdays(birthdayManager.Query2, birthdayManager.SourceId.ToString(), birthdayManager.ManagedProperty, birthdayManager.Properties.ToList(), clientContext);
                        // Either search may return null; both result sets are concatenated when
                        // both exist, otherwise whichever is non-null is kept.
                        if (results != null && results2 != null)
                            results = results.Concat(results2);
                        else if (results2 != null)
                            results = results2;
                    }
                    personResult.persons = birthdayManager.FillFromResults(results);

                }
                return personResult;
            }, CacheDuration.Long, CacheDuration.Medium, cacheKey);
        }
    }
}
