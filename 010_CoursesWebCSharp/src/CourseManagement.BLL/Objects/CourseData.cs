/*
 * Holds only settable properties with no logic or checks, so each field is whatever the code that
 * fills it set, or else the type's default: null, 0, false, Guid.Empty or DateTimeOffset.MinValue.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;

namespace CourseManagement.BLL.Objects
{
    // One course (a BusinessApp site) as the sign-up engine and the mail templates see it, for one principal.
    public class CourseData
    {
        public BA_Instance Instance { get; set; }
        public string CustomEmailTemplatePath { get; set; }
        public string CustomCalendarTemplatePath { get; set; }
        public IEnumerable<MetadataDto> SiteMetadata { get; set; }
        public PrincipalDto Principal { get; set; }
        public PrincipalDto CurrentPrincipal { get; set; }
        public string DetailPageUrl { get; set; }
        public string SiteName { get; set; }
        public string SiteUrl { get; set; }
        public string Location { get; set; }
        public string Address { get; set; }
        public Guid SharePointWebId { get; set; }
        public int SiteID { get; set; }
        public int SiteTypeId { get; set; }
        public IEnumerable<SiteRolePrincipalDto> Teachers { get; set; }
        public IEnumerable<SiteRolePrincipalDto> Organizors { get; set; }
        public IEnumerable<SiteRoleDto> SiteRoles { get; set; }
        /// <summary>
        /// A null role here counts as having no members: RoleHelper.IsInSiteRole(principalId, null)
        /// returns false, as it also does when the role's Principals is null.
        /// </summary>
        public SiteRoleDto ParticipantsRole { get; set; }
        public SiteRoleDto WaitingListRole { get; set; }
        public SiteRoleDto AttendedRole { get; set; }
        public string ParticipantRoleName { get; set; }
        public string WaitingListRoleName { get; set; }
        public string AttendedListRoleName { get; set; }
        public SiteStatus SiteStatus { get; set; }
        /// <summary>
        /// This is decimal here but int in CourseInfo.MaxNumberOfParticipants, so copying it across
        /// needs an explicit cast, which drops any fraction (12.7 becomes 12).
        /// </summary>
        public decimal MaxParticipants { get; set; }
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
        public DateTimeOffset RegistrationDeadline { get; set; }
        public bool EnableWaitingList { get; set; }
        public bool OnlyForPreInvited { get; set; }
        public bool AllowExternalUsers { get; set; }
        public bool AllowMembersToAddColleagues { get; set; }
        public bool AllowCancelSignupAfterDeadline { get; set; }
        /// <summary>
        /// Left unset, this is active, the enum's first member, which is also what
        /// CourseStatusExtensions.GetCourseStatus returns for missing or unknown metadata.
        /// </summary>
        public CourseStatus CourseStatus { get; set; }
    }
}
