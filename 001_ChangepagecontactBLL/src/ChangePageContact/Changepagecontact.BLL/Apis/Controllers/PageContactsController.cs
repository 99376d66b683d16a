using ChangePageContact.BLL.Managers;
using ChangePageContact.BLL.Models;
using System.Collections.Generic;
using System.Web.Http;
using Briretro.BLL;
using Briretro.BLL.Attributes;
using Briretro.BLL.Objects;

namespace ChangePageContact.BLL
{
    /// <summary>
    /// Every action requires the FullControl role.
    /// </summary>
    [RoutePrefix("api/meldevia/ChangePageContact/PageContacts")]
    [MeldeviaRoleMembersOnly(MeldeviaRole.FullControl)]
    public class PageContactsController : ApiController
    {
        private readonly ChangeContactManager _changeContactManager;

        public PageContactsController(ChangeContactManager changeContactManager)
        {
            _changeContactManager = changeContactManager;
        }

        /// <summary>
        /// Get the list of pages with the user given
        /// </summary>
        /// <returns>The list of pages with the user given</returns>
        [HttpGet, Route]
        public IEnumerable<PageModel> GetPages([FromUri] string account, [FromUri] bool includeAllSiteCollections = false)
        {
            return _changeContactManager.GetPages(account,includeAllSiteCollections);
        }

        /// <summary>
        /// Update the list of pages with the user given
        /// </summary>
        /// <returns>If update is success</returns>
        [HttpPost, Route]
        public bool UpdateContact([FromUri]string account, [FromBody]List<PageModel> pages)
        {
            // Only the update rejects a null or empty account, and GetPages passes the account on
            // as given.
            if (string.IsNullOrEmpty(account))
            {
                throw new System.ArgumentException("Cannot be empty", "account");
            }
            return _changeContactManager.UpdateContact(account, pages);
        }
    }
}
