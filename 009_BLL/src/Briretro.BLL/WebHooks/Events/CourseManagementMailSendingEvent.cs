/*
 * Bundles what a course mail needs: the action, the site id, the detail page address and two
 * participant lists, one for the role and one for the waiting list. The constructor is the one
 * place both lists are filled, so a freshly built event never holds a null list.
 */
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Events;
using Briretro.BLL.Objects;

namespace Briretro.BLL.WebHooks.Events
{
    // Course management is about to mail a course's participants (and maybe its waiting list).
    public class CourseManagementMailSendingEvent : IWebHook
    {
        /// <summary>
        /// ToList copies each participant sequence into a new list, so later changes to the
        /// caller's collection don't reach the event. A null sequence becomes an empty list.
        /// </summary>
        public CourseManagementMailSendingEvent(string action, int siteId, bool includePeopleOnWaitingList, string detailPageUrl,
            IEnumerable<PrincipalDto> participantsInRole, IEnumerable<PrincipalDto> participantsOnWaitingList)
        {
            Action = action;
            SiteId = siteId;
            IncludePeopleOnWaitingList = includePeopleOnWaitingList;
            DetailPageUrl = detailPageUrl;
            ParticipantsInRole = participantsInRole?.ToList() ?? new List<PrincipalDto>();
            ParticipantsOnWaitingList = participantsOnWaitingList?.ToList() ?? new List<PrincipalDto>();
        }

        public string Action { get; set; }
        public int SiteId { get; set; }
        public bool IncludePeopleOnWaitingList { get; set; }
        public string DetailPageUrl { get; set; }
        public List<PrincipalDto> ParticipantsInRole { get; set; }
        public List<PrincipalDto> ParticipantsOnWaitingList { get; set; }
    }
}
