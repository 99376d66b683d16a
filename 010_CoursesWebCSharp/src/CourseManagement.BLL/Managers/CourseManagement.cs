/*
 * Manages course sign-ups on sites. It adds and removes people in the participant, waiting-list
 * and attended roles, and sends the related emails, calendar invites and messages to teachers.
 * Most public methods first get a CourseData snapshot from getCourseDataV1, which reads site
 * metadata and roles through the sites query and keeps the result per site and principal in a
 * dictionary owned by this object. Role changes go through the site manager and then clear both
 * the shared sites cache and that snapshot, so the next read is fresh. Permission checks and
 * rights lookups are also remembered for the life of the object. Mail is sent only when an
 * SmtpHost setting exists, and before calendar mail a webhook event is raised; an exception from
 * it stops the invite.
 */
namespace CourseManagement.BLL.Managers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Mail;
    using System.Web;
    using BusinessApp.BLL;
    using BusinessApp.BLL.DomainServices;
    using BusinessApp.BLL.Managers;
    using BusinessApp.BLL.Objects;
    using BusinessApp.BLL.Queries.Sites;
    using BusinessApp.DAL.UnitOfWork;
    using BusinessApp.Model;
    using global::CourseManagement.BLL.Objects;
    using Briretro.BLL;
    using Briretro.BLL.Events;
    using Briretro.BLL.IoC;
    using Briretro.BLL.Managers;
    using Briretro.BLL.Objects;
    using Briretro.BLL.Utilities;
    using Briretro.BLL.WebHooks.Events;
    using Briretro.DAL.UnitOfWork;
    using UserInfo = global::CourseManagement.BLL.Objects.UserInfo;

    public class CourseManagement
    {
        /// <summary>
        /// Names the operation that picks the mail template in getGeneratedEmail and
        /// createCalendarRequestMail. The member name is also passed as text in
        /// CourseManagementMailSendingEvent through ToString, so renaming a member changes what
        /// webhook receivers see.
        /// </summary>
        public enum actionType
        {
            signup,
            cancel,
            signupOthers,
            /// <summary>
            /// Used when a cancellation promotes someone from the waiting list. signupUser then
            /// skips canSignupUser, and it returns a non-success response instead of throwing when
            /// a rule blocks the sign-up.
            /// </summary>
            autoSignupFromWaitingList,
            addedToWaitingList,
            /// <summary>
            /// Default action of the public SendEmailToParticipants overload. getGeneratedEmail has
            /// no branch for it, so it falls through to the sign-up template.
            /// </summary>
            mailParticipants
        }

        /// <summary>
        /// Serves two purposes: it is the take count passed to GetSites when looking up the course
        /// site, and it is the character cap that sendUserMessage applies to a user's message.
        /// </summary>
        private const int numberOfSitesToTake = 1000;

        private readonly ICacheManager _cacheManager;
        private readonly IEmailSender _emailSender;
        private readonly MailGenerator _mailGenerator;
        private readonly ISiteManager _siteManager;
        private readonly IInstanceManager _instanceManager;
        private readonly IADManager _adManager;
        private readonly ICalendarManager _calendarManager;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly IRoleManager _roleManager;
        private readonly IPrincipalManager _principalManager;
        private readonly IGetSitesQuery _sitesQuery;
        private readonly IBusinessAppUnitOfWork _businessAppUnitOfWork;
        private readonly IWebHooksInvoker _webHooksInvoker;
        private readonly ILogger _logger;
        private readonly IFeatureToggleManager _featureToggleManager;

        /// <summary>
        /// Only stores the injected services. No lookups happen here, so the memo dictionaries
        /// below start empty for each new object.
        /// </summary>
        public CourseManagement(ISiteManager siteManager, IInstanceManager instanceManager,
                                IPrincipalManager principalManager,
                                ICalendarManager calendarManager, IADManager adManager,
                                IAppSettingsManager appSettingsManager, IGetSitesQuery sitesQuery,
                                IRoleManager roleManager, ICacheManager cacheManager, IEmailSender emailSender,
                                MailGenerator mailGenerator, IWebHooksInvoker webHooksInvoker,
                                IBusinessAppUnitOfWork businessAppUnitOfWork, ILogger logger,
                                IFeatureToggleManager featureToggleManager)
        {
            this._siteManager = siteManager;
            this._instanceManager = instanceManager;
            this._principalManager = principalManager;
            this._calendarManager = calendarManager;
            this._adManager = adManager;
            this._appSettingsManager = appSettingsManager;
            this._roleManager = roleManager;

            this._sitesQuery = sitesQuery;
            this._cacheManager = cacheManager;

            this._emailSender = emailSender;
            this._mailGenerator = mailGenerator;
            this._webHooksInvoker = webHooksInvoker;

            this._businessAppUnitOfWork = businessAppUnitOfWork;
            this._logger = logger;
            this._featureToggleManager = featureToggleManager;
        }

        /// <summary>
        /// Every permission check compares against this acting user, not against the principal
        /// passed into a public method.
        /// </summary>
        private PrincipalDto GetCurrentPrincipal()
        {
            return _principalManager.GetCurrentPrincipal();
        }

        /// <summary>
        /// Memo of role-edit rights keyed by site web id. Entries are never removed, so a rights
        /// change is seen only by a new CourseManagement object.
        /// </summary>
        private Dictionary<Guid, bool> _canEditRolesDict = new Dictionary<Guid, bool>();
        private Dictionary<Guid, bool> _canEditMetadataDict = new Dictionary<Guid, bool>();
        /// <summary>
        /// isAdmin results keyed by site, checked principal and acting principal; never cleared.
        /// </summary>
        private Dictionary<string, bool> _isAdminDict = new Dictionary<string, bool>();
        /// <summary>
        /// CanCurrentUserCreateSites answers keyed by instance id; never cleared.
        /// </summary>
        private Dictionary<int, bool> _currentUserCreateSiteDict = new Dictionary<int, bool>();
        /// <summary>
        /// CourseData snapshots keyed as site guid plus "_" plus principal id, both in
        /// getCourseDataV1 and in clearSignupDataCache; the two must build the key the same way, or
        /// stale snapshots survive a role change. Callers change the returned object (Principal,
        /// template paths), and those changes stay in the memo.
        /// </summary>
        private Dictionary<string, CourseData> _signupDataDict = new Dictionary<string, CourseData>();

        /// <summary>
        /// Signs up the given principal, either themselves or on behalf of someone else. Rule
        /// violations surface as SignupException, while a full course returns a response carrying
        /// MaxParticipantsReached.
        /// </summary>
        public SignupResponse Signup(PrincipalDto principal, int instanceId, Guid sharePointSiteId, string detailPageUrl, string userMessage)
        {
            return signupUser(actionType.signup, principal, instanceId, sharePointSiteId, detailPageUrl, userMessage, true);
        }

        /// <summary>
        /// Signs up each login in turn and sends at most one combined message to the teachers; see
        /// signupOtherUsers.
        /// </summary>
        public List<SignupResponse> SignupOthers(List<string> loginNames, int instanceId, Guid sharePointSiteId, string detailPageUrl, string userMessage)
        {
            return signupOtherUsers(loginNames, instanceId, sharePointSiteId, detailPageUrl, userMessage);
        }

        /// <summary>
        /// With instanceId 0 the instance is read from the site record, so callers that know only
        /// the site web id can rely on the default.
        /// </summary>
        public CourseData GetSiteData(PrincipalDto principal, Guid sharePointSiteId, string detailPageUrl, int instanceId = 0)
        {
            return getCourseDataV1(principal, instanceId, sharePointSiteId, detailPageUrl);
        }

        /// <summary>
        /// Removes the principal from the participants role when canRemoveFromRole allows it. If
        /// the principal is not a participant, or removal is not allowed, it returns Success false
        /// without throwing. moveNextInline controls whether the earliest-added waiting-list entry
        /// is promoted.
        /// </summary>
        public SignupResponse CancelSignup(PrincipalDto principal, int instanceId, Guid sharePointSiteId, string detailPageUrl, string userMessage, bool moveNextInline = true)
        {
            var rval = new SignupResponse() { IsSignup = true, IsCancel = true };

            var courseData = getCourseDataV1(principal, instanceId, sharePointSiteId, detailPageUrl);

            if (courseData.ParticipantsRole != null)
            {
                var participant = courseData.ParticipantsRole.Principals.FirstOrDefault(p => p.Id == principal.PrincipalID);
                if (participant != null)
                {
                    // The acting user is checked, not the cancelled principal: the person
                    // themself, an admin, or the colleague who added them.
                    if (canRemoveFromRole(courseData, GetCurrentPrincipal(), participant))
                    {
                        _siteManager.RemoveUserFromRole(sharePointSiteId, courseData.ParticipantsRole.Id, participant);
                        // Clears the shared sites cache for the instance so the next GetSites sees
                        // the removal. The local snapshot is not cleared, so courseData here still
                        // lists the removed participant.
                        clearV1SitesCache(courseData.Instance.Id);

                        // Promotion needs the waiting list enabled and at least one waiting
                        // principal; a missing role makes the null-conditional compare null > 0,
                        // which is false. The earliest Added value wins: of entries added at 09:00
                        // and 08:30, the 08:30 one is promoted.
                        if (moveNextInline && courseData.EnableWaitingList &&  courseData.WaitingListRole?.Principals.Count() > 0)
                        {
                            // move first on waiting list to participant
                            var principalOnTopOfWaitinglist = courseData.WaitingListRole.Principals.OrderBy(p => p.Added).ToArray()[0];
                            var newParticipant = new PrincipalDto(principalOnTopOfWaitinglist.Id, principalOnTopOfWaitinglist.LoginName, principalOnTopOfWaitinglist.DisplayName, principalOnTopOfWaitinglist.Email, principalOnTopOfWaitinglist.GroupId, principalOnTopOfWaitinglist.Type);
                            string emptyUserMessage = null;
                            // autoSignupFromWaitingList skips the self/colleague permission check
                            // and returns a non-success response instead of throwing on the
                            // deadline, invite-only or external-user rules. A blocked promotion
                            // therefore sends no notice and leaves the person on the waiting list.
                            if (signupUser(actionType.autoSignupFromWaitingList, newParticipant, courseData.Instance.Id, sharePointSiteId, detailPageUrl, emptyUserMessage)
                                .Success)
                            {
                                PrincipalDto currentPrincipal = principal;
                                // courseData is the memoized snapshot, so Principal is swapped
                                // only while the teacher notice is built. It is then restored to
                                // the canceller, whose email the cancel invite below uses.
                                courseData.Principal = newParticipant;
                                sendMovedFromWaitingListMessage(courseData);
                                courseData.Principal = currentPrincipal;

                                // remove from waiting list
                                RemoveFromWaitingList(newParticipant, courseData.Instance.Id, sharePointSiteId);
                            }
                        }

                        rval.Success = true;
                        rval.LoginName = principal.LoginName;
                        rval.DisplayName = principal.DisplayName;
                        #region send cancel calendar invitation to participant

                        try
                        {
                            // The calendar cancellation is attempted only when an SmtpHost is
                            // configured.
                            if (useSMTP())
                            {
                                bool invokeResult = true;
                                var participantsInRole = new List<PrincipalDto>() { principal };
                                IEnumerable<PrincipalDto> participantsOnWaitingList = null;
                                bool includePeopleOnWaitingList = false;
                                actionType action = actionType.cancel;
                                try
                                {
                                    // The webhook acts as a veto: any exception it throws is
                                    // logged at Info and suppresses the cancel invite, but the
                                    // cancellation itself stands.
                                    _webHooksInvoker.Invoke(new CourseManagementMailSendingEvent(action.ToString(), courseData.SiteID, includePeopleOnWaitingList, detailPageUrl,
                                                                                                 participantsInRole, participantsOnWaitingList));
                                }
                                catch (Exception ex)
                                {
                                    invokeResult = false;
                                    _logger.Info(
                                        $"Sending calendar invite interrupted by WebHook. instanceId:{instanceId}, sharePointSiteId:{sharePointSiteId}, SiteID:{courseData.SiteID}, SiteName:{courseData.SiteName}. Message:{ex.Message}");
                                }

                                if (invokeResult)
                                {
                                    cancelCalendarEvent(courseData);
                                }

                                // Reported true only when the webhook allowed it and the course is
                                // active, matching cancelCalendarEvent, which sends nothing for a
                                // course that is not active.
                                rval.CalendarInviteIsSend = invokeResult && courseData.CourseStatus == CourseStatus.active;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Error in sending calendar invitation", ex);
                        }


                        #endregion


                        #region send message to teacher

                        try
                        {
                            // There is no blank-message check here, unlike in signupUser.
                            // sendUserMessage itself returns false for null or empty text or when
                            // SMTP is off.
                            rval.MessageIsSend = sendUserMessage(userMessage, courseData);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Error in sending user message to teacher", ex);
                        }

                        #endregion
                    }
                }
            }

            return rval;
        }

        /// <summary>
        /// Checks run in this order: waiting list enabled, deadline, invite-only, external users.
        /// Admins are exempt from the last three. Each failure throws SignupException.
        /// </summary>
        public SignupResponse AddToWaitingList(PrincipalDto principal, int instanceId, Guid sharePointSiteId, string detailPageUrl)
        {
            if (principal == null)
            {
                throw new ArgumentNullException(nameof(principal), "Unknown user");
            }

            SignupResponse rval = new SignupResponse() {IsSignup = false, IsCancel = false};

            CourseData courseData = getCourseDataV1(principal, instanceId, sharePointSiteId, detailPageUrl);
            if (!courseData.EnableWaitingList)
            {
                throw new SignupException(SignupException.ErrorType.WaitingIsDisabled);
            }
            // RegistrationDeadline falls back to StartDate in getCourseDataV1, so a course without
            // a deadline stops accepting waiting-list entries at its start, except from admins.
            if (courseData.RegistrationDeadline < DateTime.UtcNow && !isAdmin(GetCurrentPrincipal(), courseData))
            {
                throw new SignupException(SignupException.ErrorType.RegistrationDeadlinePassed);
            }

            if (courseData.OnlyForPreInvited && !isAdmin(GetCurrentPrincipal(), courseData))
            {
                throw new SignupException(SignupException.ErrorType.OnlyForPreInvited);
            }
            
            if (!courseData.AllowExternalUsers && isExternalUser(principal) && !isAdmin(GetCurrentPrincipal(), courseData))
            {
                throw new SignupException(SignupException.ErrorType.ExternalUsersNotAllowed);
            }

            // If the site has no waiting-list role, the response comes back with Success false and
            // no names.
            if (courseData.WaitingListRole != null)
            {
                rval.LoginName = principal.LoginName;
                rval.DisplayName = principal.DisplayName;

                // Someone who is already a participant, or already waiting, gets AlreadySignedUp
                // with a distinguishing ErrorCode, and no role is changed.
                if (RoleHelper.IsInSiteRole(principal.PrincipalID, courseData.SiteRoles, RoleHelper.DefaultRole.Participants))
                {
                    rval.ErrorCode = SignupResponse.ErrorCodeNo.ExistingUserInParticipantList;
                    rval.AlreadySignedUp = true;
                    return rval;
                }

                if (RoleHelper.IsInSiteRole(principal.PrincipalID, courseData.SiteRoles, RoleHelper.DefaultRole.WaitingList))
                {
                    rval.ErrorCode = SignupResponse.ErrorCodeNo.ExistingUserInWaitingList;
                    rval.AlreadySignedUp = true;
                    return rval;
                }

                // Only display name, login name and group id are filled in for the role member
                // being added.
                var sitePrincipal = new SiteRolePrincipalDto { DisplayName = principal.DisplayName, LoginName = principal.LoginName, GroupId = principal.GroupId };

                // Add the user to the waiting list
                _siteManager.AddUsersToRole(sharePointSiteId, courseData.WaitingListRole.Id, sitePrincipal);

                // Both caches are cleared, the shared sites cache and this object's snapshot for
                // the principal, so the next getCourseDataV1 sees the new waiting-list member.
                clearV1SitesCache(courseData.Instance.Id);

                // Delete the cache for this site (make sure it reflects the data)
                clearSignupDataCache(principal, courseData.Instance.Id, sharePointSiteId);

                rval.Success = true;
                rval.AlreadySignedUp = false;

                // Let the user know that they have been added to the waiting list if smtp is set up
                try
                {
                    // The notice goes to the snapshot's Principal. An empty email skips it, and
                    // the entry is kept anyway.
                    if (useSMTP() && !string.IsNullOrEmpty(courseData.Principal.Email))
                    {
                        var information = getGeneratedEmail(actionType.addedToWaitingList, courseData);
                        _emailSender.SendEmail(new EmailSettings
                        {
                            To = new List<string>{courseData.Principal.Email},
                            Subject = information.Subject,
                            Body = information.Body
                        });

                        // Set when the waiting-list notice email goes out; no calendar invite is
                        // involved in this path.
                        rval.CalendarInviteIsSend = true;
                    }
                }
                catch (Exception e)
                {
                    // A mail failure is only logged; the waiting-list entry and Success remain as
                    // set above.
                    _logger.Error("Error in SendEmail", e);
                }
            }

            return rval;
        }
        
        /// <summary>
        /// Throws SignupException when the waiting list is disabled. Otherwise it removes the
        /// principal from the waiting-list role by login details, clears both caches and reports
        /// success. No permission check is made here, and signupUser and CancelSignup also call it.
        /// </summary>
        public SignupResponse RemoveFromWaitingList(PrincipalDto principal, int instanceId, Guid sharePointSiteId)
        {
            var rval = new SignupResponse() { IsSignup = false, IsCancel = true };
            string detailPageUrl = string.Empty; // It is not needed as the user cannot register via this method
            var courseData = getCourseDataV1(principal, instanceId, sharePointSiteId, detailPageUrl);
            
            if (!courseData.EnableWaitingList)
            {
                throw new SignupException(SignupException.ErrorType.WaitingIsDisabled);
            }

            if (courseData.WaitingListRole != null)
            {
                SiteRolePrincipalDto siteRolePrincipal = new SiteRolePrincipalDto {DisplayName = principal.DisplayName, LoginName = principal.LoginName, GroupId = principal.GroupId};

                if (principal != null)
                {
                    _siteManager.RemoveUserFromRole(sharePointSiteId, courseData.WaitingListRole.Id, siteRolePrincipal);
                    clearV1SitesCache(courseData.Instance.Id);
                    clearSignupDataCache(principal, courseData.Instance.Id, sharePointSiteId);
                    rval.Success = true;
                    rval.LoginName = principal.LoginName;
                    rval.DisplayName = principal.DisplayName;
                }
            }

            return rval;
        }

        /// <summary>
        /// Only admins may use this. The principal is added to the attended role only if they are
        /// currently a participant and not yet marked attended; otherwise, including when there is
        /// no participants role, it returns false.
        /// </summary>
        public bool AddToAttendedList(PrincipalDto principal, int instanceId, Guid sharePointSiteId)
        {
            bool rval = false;
            var detailPageUrl = string.Empty;  // It is not needed as the user cannot register via this method
            var courseData = getCourseDataV1(principal, instanceId, sharePointSiteId, detailPageUrl);

            if (!isAdmin(GetCurrentPrincipal(), courseData))
            {
                throw new UnauthorizedAccessException();
            }

            if (courseData.ParticipantsRole != null)
            {
                var participant = courseData.ParticipantsRole.Principals.FirstOrDefault(p => p.Id == principal.PrincipalID);
                var alreadyAttended = courseData.AttendedRole.Principals.Any(x => x.Id == principal.PrincipalID);

                if (participant != null && !alreadyAttended)
                {
                    // The participant's entry from the participants role is reused, so the
                    // attended entry carries the same identity.
                    _siteManager.AddUsersToRole(sharePointSiteId, courseData.AttendedRole.Id, participant);
                    rval = true;
                }
            }

            return rval;
        }

        /// <summary>
        /// Only admins may use this. Returns false when the principal is not in the attended role
        /// or the role is missing.
        /// </summary>
        public bool RemoveFromAttendedList(PrincipalDto principal, int instanceId, Guid sharePointSiteId)
        {
            bool rval = false;
            var detailPageUrl = string.Empty; // It is not needed as the user cannot register via this method

            var courseData = getCourseDataV1(principal, instanceId, sharePointSiteId, detailPageUrl);

            if (!isAdmin(GetCurrentPrincipal(), courseData))
            {
                throw new UnauthorizedAccessException();
            }

            if (courseData.AttendedRole != null)
            {
                var participant = courseData.AttendedRole.Principals.FirstOrDefault(p => p.Id == principal.PrincipalID);
                if (participant != null)
                {
                    _siteManager.RemoveUserFromRole(sharePointSiteId, courseData.AttendedRole.Id, participant);

                    rval = true;
                }
            }

            return rval;
        }

        /// <summary>
        /// Reads the memoized snapshot, so it reflects role changes only after the cache entry for
        /// this site and principal has been cleared.
        /// </summary>
        public bool IsAlreadySignedUp(PrincipalDto principal, int instanceId, Guid sharePointSiteId)
        {
            var detailPageUrl = string.Empty; // It is not needed as the user cannot register via this method
            var spcdata = getCourseDataV1(principal, instanceId, sharePointSiteId, detailPageUrl);

            return RoleHelper.IsInSiteRole(principal.PrincipalID, spcdata.SiteRoles, RoleHelper.DefaultRole.Participants);
        }

        public CourseInfo GetCourseInfo(PrincipalDto principal, int instanceId, Guid sharePointSiteId)
        {
            var rval = new CourseInfo();
            var detailPageUrl = string.Empty; // It is not needed as the user cannot register via this method
            var courseData = getCourseDataV1(principal, instanceId, sharePointSiteId, detailPageUrl);

            rval.InstanceId = courseData.Instance.Id;
            // A missing participants role or principal list counts as 0.
            rval.NumberOfParticipants = courseData.ParticipantsRole?.Principals?.Count() ?? 0;
            // MaxParticipants is a decimal read from metadata; the cast truncates, so 12.0 becomes
            // 12.
            rval.MaxNumberOfParticipants = (int)courseData.MaxParticipants;
            rval.EnableWaitingList = courseData.EnableWaitingList;
            if (principal != null)
            {
                // IsAlreadySignedUp uses the same cache key, so the snapshot loaded above is
                // reused.
                rval.CurrentUserIsSignedup = IsAlreadySignedUp(principal, courseData.Instance.Id, sharePointSiteId);
            }

            if (courseData.EnableWaitingList && courseData.WaitingListRole?.Principals?.Count() > 0)
            {
                var principalOnTopOfWaitinglist = courseData.WaitingListRole.Principals.OrderBy(p => p.Added).ToArray()[0];
                // This PrincipalDto constructor is given no email, so NextOnWaitingList carries no
                // address.
                rval.NextOnWaitingList = new PrincipalDto(principalOnTopOfWaitinglist.Id, principalOnTopOfWaitinglist.LoginName, principalOnTopOfWaitinglist.DisplayName, principalOnTopOfWaitinglist.GroupId, principalOnTopOfWaitinglist.Type);
            }

            // Evaluated for the passed principal, but isAdmin also counts the acting user's
            // create-site and edit-roles rights.
            rval.CurrentUserIsCourseAdmin = isAdmin(principal, courseData);

            rval.UserInfo = GetCurrentUserInfo(courseData.Instance.Id);

            rval.Status = courseData.CourseStatus;

            return rval;
        }

        /// <summary>
        /// Both values describe the acting user; create-site rights are memoized per instance.
        /// </summary>
        public UserInfo GetCurrentUserInfo(int instanceId)
        {
            return new UserInfo
            {
                CanCreateSites = currentUserCreateSite(instanceId),
                IsExternal = isExternalUser(GetCurrentPrincipal())
            };
        }

        /// <summary>
        /// fileName is the site name plus ".ics". The content depends on whether the principal is
        /// already a participant; see getCalendarRequestContent.
        /// </summary>
        public string GetCalendarInviteContent(PrincipalDto principal, int instanceId, Guid sharePointSiteId, string detailPageUrl, out string fileName, actionType action)
        {
            var courseData = getCourseDataV1(principal, instanceId, sharePointSiteId, detailPageUrl);

            fileName = courseData.SiteName + ".ics";
            return getCalendarRequestContent(principal, action, courseData);
        }

        public List<SignupResponse> NotifyNewSignups(int instanceId, Guid sharePointSiteId, string detailPageUrl)
        {
            return notifyNewSignups(instanceId, sharePointSiteId, detailPageUrl);
        }

        /// <summary>
        /// Defaults the action to mailParticipants, which selects the sign-up mail template for the
        /// attached calendar invite.
        /// </summary>
        public void SendEmailToParticipants(Guid sharePointSiteId, MailGenerator.GeneratedEmail email, bool includePeopleOnWaitingList, string detailPageUrl)
        {
            SendEmailToParticipants(actionType.mailParticipants, sharePointSiteId, email, includePeopleOnWaitingList, detailPageUrl);
        }

        /// <summary>
        /// Collects the participants, plus the waiting list if asked, each deduplicated by id. It
        /// then raises the mail-sending webhook and mails everyone. A webhook exception ends the
        /// method with nothing sent.
        /// </summary>
        public void SendEmailToParticipants(actionType action, Guid sharePointSiteId, MailGenerator.GeneratedEmail email, bool includePeopleOnWaitingList, string detailPageUrl)
        {
            var instanceId = 0; // instanceId is not needed as sharePointSiteId is used to fetch course (and instanceId is not used to get course with sharePointSiteId)
            var courseData = getCourseDataV1(GetCurrentPrincipal(), instanceId, sharePointSiteId, detailPageUrl);
            var participantsInRole = getPrincipalsInRolesDistinct(courseData.ParticipantsRole);
            var participantsOnWaitingList = includePeopleOnWaitingList ? getPrincipalsInRolesDistinct(courseData.WaitingListRole) : null;

            try
            {
                _webHooksInvoker.Invoke(new CourseManagementMailSendingEvent(action.ToString(), courseData.SiteID, includePeopleOnWaitingList, detailPageUrl,
                                                          participantsInRole, participantsOnWaitingList));
            }
            catch (Exception ex)
            {
                _logger.Info(
                    $"Sending calendar invite interrupted by WebHook. instanceId:{instanceId}, sharePointSiteId:{sharePointSiteId}, SiteID:{courseData.SiteID}, SiteName:{courseData.SiteName}. Message:{ex.Message}");
                return;
            }


            MailGenerator.GeneratedEmail bodyMail;
            // The invite is built from the acting user's snapshot; only its calendar body is used,
            // turned into an attachment named after the site.
            var invite = createCalendarRequestMail(action, courseData, out bodyMail);
            var attachement = _calendarManager.GetCalendarAttachments(courseData.SiteName, invite.Body);

            SendEmail(sharePointSiteId, email.Body, email.Subject, participantsInRole, detailPageUrl, new List<Attachment>() { attachement });
            // message to people on waitinglist?
            if (includePeopleOnWaitingList)
            {
                // participantsOnWaitingList is non-null here because includePeopleOnWaitingList is
                // true. The waiting list gets the same text without the calendar attachment.
                SendEmail(sharePointSiteId, email.Body, email.Subject, participantsOnWaitingList, detailPageUrl);
            }
        }

        /// <summary>
        /// Returns without sending when the list is null, empty, or holds no non-blank address. All
        /// returns true on an empty sequence, so an empty list also exits here.
        /// </summary>
        public void SendEmail(Guid sharePointSiteId, string body, string subject, IEnumerable<PrincipalDto> to, string detailPageUrl, List<Attachment> attachments = null)
        {
            if (to == null || to.All(t => string.IsNullOrWhiteSpace(t.Email)))
            {
                return;
            }

            // A subject or body containing "[[" needs values per recipient, so each recipient gets
            // their own mail, parsed with courseData.Principal set to them. Otherwise one mail
            // goes out with all addresses in BCC. Three recipients with a "[[" subject yield three
            // mails; with a plain subject, one.
            if (subject.Contains("[[") || body.Contains("[[")) //replace [[ with { etc.
            {
                var instanceId = 0; // instanceId is not needed as sharePointSiteId is used to fetch course (and instanceId is not used to get course with sharePointSiteId)
                var courseData = getCourseDataV1(GetCurrentPrincipal(), instanceId, sharePointSiteId, detailPageUrl);
                foreach (var recipient in to)
                {
                    if (!string.IsNullOrEmpty(recipient.Email))
                    {
                        // Overwrites Principal on the memoized snapshot; after the loop it is left
                        // pointing at the last recipient.
                        courseData.Principal = recipient;
                        var emailToSend = new EmailSettings
                        {
                            To = new List<string>() { recipient.Email },
                            Subject = _mailGenerator.ParseVariables(subject, courseData),
                            Body = _mailGenerator.ParseVariables(body, courseData)
                        };

                        if (attachments != null && attachments.Count > 0)
                        {
                            // The same Attachment instances are added to every per-recipient
                            // message.
                            emailToSend.Attachments.AddRange(attachments);
                        }
                        _emailSender.SendEmail(emailToSend);
                    }
                }
            }
            else
            {
                var emailToSend = new EmailSettings
                {
                    BCC = to.Where(p => !string.IsNullOrEmpty(p.Email)).Select(p => p.Email).ToList(),
                    Subject = subject,
                    Body = body
                };

                if (attachments != null && attachments.Count > 0)
                {
                    emailToSend.Attachments.AddRange(attachments);
                }

                _emailSender.SendEmail(emailToSend);
            }
        }

        /// <summary>
        /// Builds the Share template around the message. With placeholders, at most 20 personal
        /// mails are sent, counting only recipients that have an email: 30 such recipients yield 20
        /// mails. Without placeholders a single BCC mail goes to every recipient with an address,
        /// with no cap.
        /// </summary>
        public void Share(Guid sharePointSiteId, IEnumerable<PrincipalDto> recipients, string message, string detailPageUrl)
        {
            var limittoMessage = 20; //some recipiants are external teachers or administrator IDs #1037

            var sentMessages = 0;
            var instanceId = 0; // instanceId is not needed as sharePointSiteId is used to fetch course (and instanceId is not used to get course with sharePointSiteId)
            var courseData = getCourseDataV1(GetCurrentPrincipal(), instanceId, sharePointSiteId, detailPageUrl);
            var generatedEmail = _mailGenerator.GetGeneratedEmailForEdit(MailGenerator.EmailTemplate.Share, courseData, message);

            if (generatedEmail.Subject.Contains("[[") || generatedEmail.Body.Contains("[[")) //replace [[ with { etc.
            {
                foreach (var recipient in recipients)
                {
                    if (sentMessages < limittoMessage)
                    {
                        if (!string.IsNullOrEmpty(recipient.Email))
                        {
                            // The same Principal overwrite on the memoized snapshot as in
                            // SendEmail.
                            courseData.Principal = recipient;
                            _emailSender.SendEmail(new EmailSettings
                            {
                                To = new List<string>() { recipient.Email },
                                Subject = _mailGenerator.ParseVariables(generatedEmail.Subject, courseData),
                                Body = _mailGenerator.ParseVariables(generatedEmail.Body, courseData)
                            });
                            sentMessages++;
                        }
                    }
                }
            }
            else
            {
                _emailSender.SendEmail(new EmailSettings
                {
                    BCC = recipients.Where(r => !string.IsNullOrEmpty(r.Email)).Select(r => r.Email).ToList(),
                    Subject = generatedEmail.Subject,
                    Body = generatedEmail.Body
                });
            }
        }

        public void Cancel(Guid sharePointSiteId, bool sendEmail, string subject, string message, string detailPageUrl)
        {
            // The raw site record is needed for UpdateSiteMetadata and for its
            // SiteType.InstanceId.
            var currentSite = _siteManager.GetSiteById(sharePointSiteId);
            // mail parameters
            var instanceId = 0; // instanceId is not needed as sharePointSiteId is used to fetch course (and instanceId is not used to get course with sharePointSiteId)
            var data = getCourseDataV1(GetCurrentPrincipal(), instanceId, sharePointSiteId, detailPageUrl);

            if (!isAdmin(GetCurrentPrincipal(), data))
            {
                throw new UnauthorizedAccessException();
            }

            if (sendEmail)
            {
                SendEmailToParticipants(actionType.cancel, sharePointSiteId, new MailGenerator.GeneratedEmail { Body = message, Subject = subject }, true, detailPageUrl);
            }

            // Only admins may cancel. Mailing, with cancel templates and including the waiting
            // list, runs before the status update. The status is stored as the enum member's name.
            string statusInternalName = MetadataHelper.GetInternalName(MetadataHelper.DefaultMetadata.Status);
            object statusValue = CourseStatus.cancelled.ToString();
            _siteManager.UpdateSiteMetadata(currentSite, statusInternalName, statusValue);
            // The sites cache is cleared for the instance named by the site record, and then only
            // the acting user's snapshot is removed. Snapshots for other principals held by this
            // object keep the old status.
            clearV1SitesCache(currentSite.SiteType.InstanceId);

            // Delete the cache for this site (make sure it reflects the data)
            clearSignupDataCache(GetCurrentPrincipal(), currentSite.SiteType.InstanceId, sharePointSiteId);
        }

        /// <summary>
        /// A user holding any role on the site whose definition allows metadata editing may delete
        /// directly. Anyone else must pass isAdmin or gets UnauthorizedAccessException.
        /// </summary>
        public void Delete(int instanceId, Guid sharePointSiteId)
        {
            var currentSite = _siteManager.GetSiteById(sharePointSiteId);

            // Role members are matched by BA_PrincipalPrincipalId against the acting principal's
            // id.
            if (!currentSite.SiteRoles.Where(siteRole => siteRole.Role.CanEditMetadata)
                .SelectMany(siteRole => siteRole.SiteRolePrincipals, (siteRole, principal) => new { siteRole, principal })
                .Where(a => a.principal.BA_PrincipalPrincipalId == GetCurrentPrincipal().PrincipalID).Select(a => a.siteRole).Any())
            {

                // An empty detail page URL is enough, since the snapshot is used only for the
                // admin check.
                var data = getCourseDataV1(GetCurrentPrincipal(), instanceId, sharePointSiteId, "");
                if (!isAdmin(GetCurrentPrincipal(), data))
                {
                    throw new UnauthorizedAccessException();
                }
            }

            _siteManager.Delete(currentSite.Id);
        }

        /// <summary>
        /// Resends a sign-up invite to the login in the command, or to the acting user when none is
        /// given; EnsurePrincipal resolves the login to a principal. Returns false when SMTP is off
        /// or sending throws.
        /// </summary>
        public bool SendSignupCalInvite(Guid sharePointSiteId, SendCalendarMessage.Command command)
        {
            // Ensure user
            var principal = string.IsNullOrEmpty(command.LoginName) ? _principalManager.GetCurrentPrincipal() : _principalManager.EnsurePrincipal(command.LoginName);
            var action = actionType.signup;
            var instanceId = 0; // instanceId is not needed as sharePointSiteId is used to fetch course (and instanceId is not used to get course with sharePointSiteId)

            return sendCalInvite(action, principal, instanceId, sharePointSiteId, command.DetailsPageUrl,
                                    command.EmailTemplatePath, command.CalendarTemplatePath);
        }

        public bool SendCancelSignupCalInvite(Guid sharePointSiteId, SendCalendarMessage.Command command)
        {
            // Ensure user
            var principal = string.IsNullOrEmpty(command.LoginName) ? _principalManager.GetCurrentPrincipal() : _principalManager.EnsurePrincipal(command.LoginName);
            var action = actionType.cancel;
            var instanceId = 0; // instanceId is not needed as sharePointSiteId is used to fetch course (and instanceId is not used to get course with sharePointSiteId)

            return sendCalInvite(action, principal, instanceId, sharePointSiteId, command.DetailsPageUrl, command.EmailTemplatePath, command.CalendarTemplatePath);
        }

        /// <summary>
        /// The custom template paths are written onto the memoized snapshot, so they stay set for
        /// later calls that reuse the same site-and-principal entry in this object.
        /// </summary>
        private bool sendCalInvite(actionType action, PrincipalDto principal, int instanceId, Guid sharePointSiteId, string detailPageUrl, string emailTemplate, string calendarTemplate)
        {
            bool rval = false;
            var courseData = getCourseDataV1(principal, instanceId, sharePointSiteId, detailPageUrl);

            courseData.CustomEmailTemplatePath = emailTemplate;
            courseData.CustomCalendarTemplatePath = calendarTemplate;

            try
            {
                if (useSMTP())
                {
                    // sendCalendarRequest sends only for an active course; rval becomes true
                    // whenever SMTP is configured and no exception occurs.
                    sendCalendarRequest(action, courseData);
                    rval = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in resending calendar invitation", ex);
            }

            return rval;
        }

        /// <summary>
        /// Returns the memoized snapshot unless reload is true or no entry exists for the key. The
        /// key ignores instanceId and detailPageUrl, so a cached snapshot keeps the URL of the call
        /// that built it.
        /// </summary>
        private CourseData getCourseDataV1(PrincipalDto principal, int instanceId, Guid sharePointSiteId, string detailPageUrl, bool reload = false)
        {
            string cacheKey = $"{sharePointSiteId.ToString()}_{principal.PrincipalID}";
            if (reload || !_signupDataDict.ContainsKey(cacheKey))
            {
                var rval = new CourseData();
                // instanceId 0 means unknown; it is then read from the site's type record.
                if (instanceId == 0)
                {
                    var setiData = _siteManager.GetSiteById(sharePointSiteId);
                    instanceId = setiData.SiteType.InstanceId;
                }

                rval.Instance = _instanceManager.GetInstanceById(instanceId, false);

                if (rval.Instance == null)
                {
                    // A missing instance, and below a missing site, is reported as
                    // NullReferenceException, so callers see that type rather than
                    // SignupException.
                    throw new NullReferenceException("Instance not found with id: " + instanceId);
                }

                var currentPrincipalID = principal.PrincipalID;
                rval.SiteStatus = SiteStatus.Active;
                // Sites are queried with Active status for the principal and the acting user,
                // using the fixed take count. The course is then picked by SharePoint web id.
                var allSites = _sitesQuery.GetSites(instanceId, rval.SiteStatus, currentPrincipalID, GetCurrentPrincipal().PrincipalID, 0, 0, numberOfSitesToTake, false);
                var currentSite = allSites.Sites.FirstOrDefault(s => s.SharePointWebId.Equals(sharePointSiteId));
                // If the course is not among the active sites, the query is repeated with
                // Cancelled status, and SiteStatus records which query matched.
                if (currentSite == null)
                {
                    // try to find cancelled sites
                    rval.SiteStatus = SiteStatus.Cancelled;
                    var sitesIncCancelled = _sitesQuery.GetSites(instanceId, rval.SiteStatus, currentPrincipalID, GetCurrentPrincipal().PrincipalID, 0, 0, numberOfSitesToTake, false);

                    currentSite = sitesIncCancelled.Sites.FirstOrDefault(s => s.SharePointWebId.Equals(sharePointSiteId));
                }

                if (currentSite == null)
                {
                    throw new NullReferenceException() { Source = "getCourseDataV1.currentSite" };
                }

                rval.ParticipantRoleName = RoleHelper.GetInternalRoleName(RoleHelper.DefaultRole.Participants);
                rval.WaitingListRoleName = RoleHelper.GetInternalRoleName(RoleHelper.DefaultRole.WaitingList);
                rval.AttendedListRoleName = RoleHelper.GetInternalRoleName(RoleHelper.DefaultRole.Attended);

                rval.Principal = principal;
                rval.SiteName = currentSite.Name;
                rval.SiteTypeId = currentSite.SiteTypeId;
                rval.SiteUrl = currentSite.Url;
                // An empty site URL falls back to the instance URL.
                if (string.IsNullOrEmpty(rval.SiteUrl))
                {
                    rval.SiteUrl = rval.Instance.Url;
                }

                rval.SharePointWebId = sharePointSiteId;
                rval.SiteID = currentSite.Id;
                // Metadata and roles are mapped using the definitions, role list and principals
                // returned alongside the sites by the same query.
                rval.SiteMetadata = V1MapHelper.MapToSiteMetadata(currentSite.Metadata, allSites.MetadataDefinitions);
                rval.SiteRoles = V1MapHelper.MapToSiteRoles(currentSite.Roles, allSites.Roles, allSites.Principals);

                rval.Location = MetadataHelper.GetMetadataValue(rval.SiteMetadata, MetadataHelper.DefaultMetadata.Location).Value;
                rval.Address = MetadataHelper.GetMetadataValue(rval.SiteMetadata, MetadataHelper.DefaultMetadata.Address).Value;

                rval.MaxParticipants = MetadataHelper.GetMetadataValue(rval.SiteMetadata, MetadataHelper.DefaultMetadata.MaxParticipants).DecimalValue;

                rval.StartDate = MetadataHelper.GetMetadataValue(rval.SiteMetadata, MetadataHelper.DefaultMetadata.Startdate).DateValue;
                rval.EndDate = MetadataHelper.GetMetadataValue(rval.SiteMetadata, MetadataHelper.DefaultMetadata.Enddate).DateValue;
                rval.RegistrationDeadline = MetadataHelper.GetMetadataValue(rval.SiteMetadata, MetadataHelper.DefaultMetadata.Deadline).DateValue;
                // An unset deadline reads as DateTimeOffset.MinValue and becomes the start date,
                // so a course with no deadline closes for sign-up at its start.
                if (rval.RegistrationDeadline == DateTimeOffset.MinValue)
                {
                    rval.RegistrationDeadline = rval.StartDate;
                }
                rval.EnableWaitingList = MetadataHelper.GetMetadataValue(rval.SiteMetadata, MetadataHelper.DefaultMetadata.EnableWaitinglist).BoolValue;
                // Roles are matched by internal name, ignoring case; each is null if the site
                // lacks it, which callers check before using it.
                rval.WaitingListRole = rval.SiteRoles.FirstOrDefault(r => r.InternalName.Equals(rval.WaitingListRoleName, StringComparison.InvariantCultureIgnoreCase));
                rval.ParticipantsRole = rval.SiteRoles.FirstOrDefault(r => r.InternalName.Equals(rval.ParticipantRoleName, StringComparison.InvariantCultureIgnoreCase));
                rval.AttendedRole = rval.SiteRoles.FirstOrDefault(r => r.InternalName.Equals(rval.AttendedListRoleName, StringComparison.InvariantCultureIgnoreCase));
                rval.AllowMembersToAddColleagues = MetadataHelper.GetMetadataValue(rval.SiteMetadata, MetadataHelper.DefaultMetadata.AllowMembersToAddColleagues).BoolValue;
                rval.AllowCancelSignupAfterDeadline = MetadataHelper.GetMetadataValue(rval.SiteMetadata, MetadataHelper.DefaultMetadata.AllowCancelSignupAfterDeadline).BoolValue;
                rval.CourseStatus = CourseStatusExtensions.GetCourseStatus(MetadataHelper.GetMetadataValue(rval.SiteMetadata, MetadataHelper.DefaultMetadata.Status));
                // if the site is in the recycle bin we will not have a course status - just be sure we mark this as cancelled since we know its not in the
                // normal get request for sites
                if (rval.SiteStatus == SiteStatus.Cancelled)
                {
                    rval.CourseStatus = CourseStatus.cancelled;
                }

                rval.OnlyForPreInvited = MetadataHelper.GetMetadataValue(rval.SiteMetadata, MetadataHelper.DefaultMetadata.OnlyForPreInvited).BoolValue;
                rval.AllowExternalUsers = MetadataHelper.GetMetadataValue(rval.SiteMetadata, MetadataHelper.DefaultMetadata.AllowExternalUsers).BoolValue;
                rval.Organizors = RoleHelper.GetSiteRolePrincipals(rval.SiteRoles, RoleHelper.DefaultRole.Organizer);
                rval.Teachers = RoleHelper.GetSiteRolePrincipals(rval.SiteRoles, RoleHelper.DefaultRole.Teacher);
                rval.DetailPageUrl = detailPageUrl;

                // CurrentPrincipal is the acting user at build time, while Principal is the one
                // the snapshot is keyed on.
                rval.CurrentPrincipal = GetCurrentPrincipal();

                _signupDataDict[cacheKey] = rval;
            }

            return _signupDataDict[cacheKey];
        }

        private string getCacheKeySignupData(PrincipalDto principal, int instanceId, Guid sharePointSiteId)
        {
            return $"CourseMngSignupData:{instanceId}-{sharePointSiteId}-{principal.PrincipalID}";
        }

        /// <summary>
        /// True if the principal is an organizer or teacher on the site, or if the acting user may
        /// create sites in the instance or edit roles on the site. The last two ignore the
        /// principal argument, and the memo key includes site, principal and acting-user ids.
        /// </summary>
        private bool isAdmin(PrincipalDto principal, CourseData data)
        {
            var cacheKey = $"{data.SharePointWebId.ToString()}_{principal.PrincipalID}_{GetCurrentPrincipal().PrincipalID}";
            if (!_isAdminDict.ContainsKey(cacheKey))
            {
                _isAdminDict[cacheKey] = (RoleHelper.IsInSiteRole(principal.PrincipalID, data.SiteRoles, RoleHelper.DefaultRole.Organizer)
                                    || RoleHelper.IsInSiteRole(principal.PrincipalID, data.SiteRoles, RoleHelper.DefaultRole.Teacher)
                                    || currentUserCreateSite(data.Instance.Id)
                                    || canEditSiteRoles(data.SharePointWebId));
            }

            return _isAdminDict[cacheKey];
        }

        /// <summary>
        /// Memoized per instance for the life of this object.
        /// </summary>
        private bool currentUserCreateSite(int instanceId)
        {
            if (!_currentUserCreateSiteDict.ContainsKey(instanceId))
            {
                _currentUserCreateSiteDict[instanceId] = _roleManager.CanCurrentUserCreateSites(instanceId);
            }

            return _currentUserCreateSiteDict[instanceId];
        }

        /// <summary>
        /// Memoized per web id for the life of this object.
        /// </summary>
        private bool canEditSiteRoles(Guid saharePointWebId)
        {
            if (!_canEditRolesDict.ContainsKey(saharePointWebId))
            {
                _canEditRolesDict[saharePointWebId] = _roleManager.CanCurrentUserEditRolesOnSite(saharePointWebId);
            }

            return _canEditRolesDict[saharePointWebId];
        }

        /// <summary>
        /// The same memo pattern, for metadata-edit rights.
        /// </summary>
        private bool canEditMetadata(Guid saharePointWebId)
        {
            if (!_canEditMetadataDict.ContainsKey(saharePointWebId))
            {
                _canEditMetadataDict[saharePointWebId] = _roleManager.CanCurrentUserEditMetadataOnSite(saharePointWebId);
            }

            return _canEditMetadataDict[saharePointWebId];
        }

        /// <summary>
        /// Self sign-up always passes here; the deadline and other rules are checked by the caller.
        /// An admin may sign up anyone. Anyone else may add a colleague only when the course allows
        /// it and the participants role permits adding to its own role.
        /// </summary>
        private bool canSignupUser(CourseData data, PrincipalDto signupUser, PrincipalDto currentUser)
        {
            var rval = (currentUser.PrincipalID == signupUser.PrincipalID); // if signup of self  we allow it

            if (rval == false)
            {
                if (isAdmin(currentUser, data))
                {
                    rval = true;
                }
                else
                {
                    rval = data.AllowMembersToAddColleagues && data.ParticipantsRole.CanAddToOwnRole;
                }
            }

            return rval;
        }

        /// <summary>
        /// There are three routes. The person themself may cancel before the deadline, or at any
        /// time when AllowCancelSignupAfterDeadline is set. An admin may cancel at any time. Before
        /// the deadline, the participant who originally added someone may cancel them, when
        /// colleague adding is enabled and the role permits removal from its own role. So if A adds
        /// B, A may cancel B until the deadline; after it, only B (with late cancel allowed) or an
        /// admin may.
        /// </summary>
        private bool canRemoveFromRole(CourseData data, PrincipalDto currentPrincipal, SiteRolePrincipalDto siteRolePrincipal)
        {
            var rval = currentPrincipal.PrincipalID == siteRolePrincipal.Id &&
                        (DateTime.UtcNow < data.RegistrationDeadline.UtcDateTime
                       || data.AllowCancelSignupAfterDeadline);

            if (!rval)
            {
                if (isAdmin(currentPrincipal, data))
                {
                    rval = true;
                }
                else
                {
                    rval = data.AllowMembersToAddColleagues
                           && siteRolePrincipal.AddedByPrincipalId == currentPrincipal.PrincipalID // it isn't always the person who is removed that deletes themselves. So if the person is added by the person deleting the registration that is ok.
                           && RoleHelper.IsInSiteRole(currentPrincipal.PrincipalID, data.ParticipantsRole) // as we only allow participants to edit, we only need to check participantsRole for the rights
                           && data.ParticipantsRole.CanRemoveFromOwnRole
                           && DateTime.UtcNow < data.RegistrationDeadline.UtcDateTime;
                }
            }

            return rval;
        }

        /// <summary>
        /// Whether a user counts as external is decided from the login name, using app settings and
        /// feature toggles.
        /// </summary>
        private bool isExternalUser(PrincipalDto principal)
        {
            return Utilities.IsExternal(principal.LoginName, _appSettingsManager, _featureToggleManager);
        }

        /// <summary>
        /// Only admins may resend sign-up invites to every current participant. Without SMTP it
        /// returns a single NoSMTP response. The webhook is raised once for all participants; if it
        /// throws, each participant still gets a Success response with CalendarInviteIsSend false.
        /// </summary>
        private List<SignupResponse> notifyNewSignups(int instanceId, Guid sharePointSiteId, string detailPageUrl)
        {
            var action = actionType.signupOthers;
            var rval = new List<SignupResponse>();
            var courseData = getCourseDataV1(GetCurrentPrincipal(), instanceId, sharePointSiteId, detailPageUrl);
            if (!isAdmin(GetCurrentPrincipal(), courseData))
            {
                throw new UnauthorizedAccessException();
            }

            if (!useSMTP())
            {
                rval.Add(new SignupResponse() {IsSignup = true, Success = false, CalendarInviteIsSend = false, ErrorCode = SignupResponse.ErrorCodeNo.NoSMTP });
            }
            else
            {
                if (courseData.ParticipantsRole != null)
                {
                    bool invokeResult = true;
                    var participantsInRole = getPrincipalsInRolesDistinct(courseData.ParticipantsRole);
                    IEnumerable<PrincipalDto> participantsOnWaitingList = null;
                    bool includePeopleOnWaitingList = false;
                    try
                    {
                        _webHooksInvoker.Invoke(new CourseManagementMailSendingEvent(action.ToString(), courseData.SiteID, includePeopleOnWaitingList, detailPageUrl,
                                                                                     participantsInRole, participantsOnWaitingList));
                    }
                    catch (Exception ex)
                    {
                        invokeResult = false;
                        _logger.Info(
                            $"Sending calendar invite interrupted by WebHook. instanceId:{instanceId}, sharePointSiteId:{sharePointSiteId}, SiteID:{courseData.SiteID}, SiteName:{courseData.SiteName}. Message:{ex.Message}");
                    }

                    foreach (var principal in courseData.ParticipantsRole.Principals)
                    {
                        var sr = new SignupResponse() { IsSignup = true};
                        try
                        {
                            // Each participant becomes the snapshot's Principal in turn, so
                            // sendCalendarRequest mails that address; the snapshot keeps the last
                            // one afterwards.
                            courseData.Principal = new PrincipalDto(principal.Id, principal.LoginName, principal.DisplayName, principal.Email, principal.GroupId, principal.Type);

                            if (invokeResult)
                            {
                                sendCalendarRequest(action, courseData);
                            }

                            sr.CalendarInviteIsSend = invokeResult && courseData.CourseStatus == CourseStatus.active;
                            sr.Success = true;
                            sr.DisplayName = principal.DisplayName;
                            sr.LoginName = principal.LoginName;
                        }
                        catch (Exception ex)
                        {
                            // A failure leaves this entry with Success false, and the loop moves
                            // on to the next participant.
                            _logger.Error("Error in sending calendar invitation", ex);
                        }

                        rval.Add(sr);
                    }
                }
            }

            return rval;
        }

        /// <summary>
        /// The rules run in this order: deadline, invite-only, external users (admins are exempt
        /// from each), then canSignupUser unless auto-promoting. For normal actions a failed rule
        /// throws SignupException; for autoSignupFromWaitingList it returns a response with Success
        /// false.
        /// </summary>
        private SignupResponse signupUser(actionType action, PrincipalDto principal, int instanceId, Guid sharePointSiteId, string detailPageUrl, string userMessage, bool doSendUserMessage = true)
        {
            var rval = new SignupResponse() { IsSignup = true };
            var courseData = getCourseDataV1(principal, instanceId, sharePointSiteId, detailPageUrl);
            var throwExceptions = action != actionType.autoSignupFromWaitingList;
            
            if (courseData.RegistrationDeadline < DateTime.UtcNow && !isAdmin(GetCurrentPrincipal(), courseData))
            {
                if (throwExceptions)
                {
                    throw new SignupException(SignupException.ErrorType.RegistrationDeadlinePassed);
                }

                return rval;
            }

            if (courseData.OnlyForPreInvited && !isAdmin(GetCurrentPrincipal(), courseData))
            {
                if (throwExceptions)
                {
                    throw new SignupException(SignupException.ErrorType.OnlyForPreInvited);
                }

                return rval;
            }

            if (!courseData.AllowExternalUsers && isExternalUser(principal) && !isAdmin(GetCurrentPrincipal(), courseData))
            {
                if (throwExceptions)
                {
                    throw new SignupException(SignupException.ErrorType.ExternalUsersNotAllowed);
                }
                
                return rval;
            }

            if (action != actionType.autoSignupFromWaitingList && !canSignupUser(courseData, principal, GetCurrentPrincipal()))
            {
                if (throwExceptions)
                {
                    throw new SignupException(SignupException.ErrorType.SignupNotAllowed);
                }
                
                return rval;
            }

            // Without a participants role nothing is done, and Success stays false.
            if (courseData.ParticipantsRole != null)
            {
                bool addUserToRole = false;
                var sitePrincipal = new SiteRolePrincipalDto { DisplayName = principal.DisplayName, LoginName = principal.LoginName, GroupId = principal.GroupId };
                if (principal != null)
                {
                    rval.AlreadySignedUp = RoleHelper.IsInSiteRole(principal.PrincipalID, courseData.SiteRoles, RoleHelper.DefaultRole.Participants);
                    if (!rval.AlreadySignedUp)
                    {
                        // With MaxParticipants 20, 19 current participants admits one more. At 20
                        // the person is added only if the acting user is an admin, which takes the
                        // course past the limit; otherwise MaxParticipantsReached is set.
                        if (courseData.ParticipantsRole.Principals.Count() < courseData.MaxParticipants)
                        {
                            addUserToRole = true;
                        }
                        else if (isAdmin(GetCurrentPrincipal(), courseData))
                        {
                            addUserToRole = true;
                        }
                        else
                        {
                            rval.ErrorCode = SignupResponse.ErrorCodeNo.MaxParticipantsReached;
                        }
                    }
                }

                if (addUserToRole)
                {
                    _siteManager.AddUsersToRole(sharePointSiteId, courseData.ParticipantsRole.Id, sitePrincipal);

                    clearV1SitesCache(courseData.Instance.Id);

                    // Delete the cache for this site (make sure it reflects the data)
                    clearSignupDataCache(principal, courseData.Instance.Id, sharePointSiteId);

                    rval.Success = true;
                    rval.LoginName = principal.LoginName;
                    rval.DisplayName = principal.DisplayName;

                    #region remove user from waitinglist

                    try
                    {
                        if (courseData.EnableWaitingList)
                        {
                            // Checked against the snapshot from before the add. A removal failure
                            // is only logged and does not undo the sign-up.
                            if (RoleHelper.IsInSiteRole(principal.PrincipalID, courseData.SiteRoles, RoleHelper.DefaultRole.WaitingList))
                            {
                                RemoveFromWaitingList(principal, courseData.Instance.Id, sharePointSiteId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error in removing from waiting list", ex);
                    }
                    #endregion


                    // reload to get participant into the list
                    courseData = getCourseDataV1(principal, instanceId, sharePointSiteId, detailPageUrl, true);

                    #region send calendar invitation

                    try
                    {
                        if (useSMTP())
                        {
                            bool invokeResult = true;
                            // The webhook event lists only the newly signed-up principal.
                            var participantsInRole = new List<PrincipalDto>() { principal };
                            IEnumerable<PrincipalDto> participantsOnWaitingList = null;
                            bool includePeopleOnWaitingList = false;
                            try
                            {
                                _webHooksInvoker.Invoke(new CourseManagementMailSendingEvent(action.ToString(), courseData.SiteID, includePeopleOnWaitingList, detailPageUrl,
                                                                                             participantsInRole, participantsOnWaitingList));
                            }
                            catch (Exception ex)
                            {
                                invokeResult = false;
                                _logger.Info(
                                    $"Sending calendar invite interrupted by WebHook. instanceId:{instanceId}, sharePointSiteId:{sharePointSiteId}, SiteID:{courseData.SiteID}, SiteName:{courseData.SiteName}. Message:{ex.Message}");
                            }

                            if (invokeResult)
                            {
                                // Uses the reloaded snapshot, whose Principal is the signed-up
                                // person, so the invite goes to their address.
                                sendCalendarRequest(action, courseData);
                            }

                            rval.CalendarInviteIsSend = invokeResult && courseData.CourseStatus == CourseStatus.active;
                        }
                    }
                    catch(Exception ex)
                    {
                        _logger.Error("Error in sending calendar invitation", ex);
                    }
                    #endregion

                    #region send message to teacher

                    try
                    {
                        // Line breaks and br tags are stripped only for the emptiness test, so
                        // "<br />" followed by a newline counts as no message; the unstripped text
                        // is what gets sent.
                        if (!string.IsNullOrWhiteSpace(userMessage?.Replace("<br>", "").Replace("<br />", "").Replace("\r", "").Replace("\n", "")))
                        {
                            if (doSendUserMessage)
                            {
                                rval.MessageIsSend = sendUserMessage(userMessage, courseData);
                            }
                            else
                            {
                                // signupOtherUsers passes false so it can send one combined
                                // message itself; the response still reports true.
                                rval.MessageIsSend = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error in sending user message to teacher", ex);
                    }
                    #endregion
                }
                else
                {
                    // Already signed up, or the course is full: only the display name is filled
                    // in, so the caller can name the person.
                    rval.DisplayName = principal.DisplayName;
                }
            }

            return rval;
        }

        /// <summary>
        /// Mail of any kind is attempted only when the SmtpHost app setting is non-empty.
        /// </summary>
        private bool useSMTP()
        {
            return (!string.IsNullOrEmpty(_appSettingsManager.GetAppSetting("SmtpHost")));
        }

        /// <summary>
        /// Each login is resolved with EnsurePrincipal and signed up as signupOthers, so a rule
        /// failure throws out of the loop and no list is returned. If at least one sign-up
        /// succeeded, one message then goes to the teachers, built from the acting user's snapshot.
        /// </summary>
        private List<SignupResponse> signupOtherUsers(List<string> loginNames, int instanceId, Guid sharePointSiteId, string detailPageUrl, string userMessage)
        {
            var rval = new List<SignupResponse>();
            bool sendUserMessage = false;
            bool doSendUserMessage = false;

            foreach (var loginName in loginNames)
            {
                var prinipalDto = _principalManager.EnsurePrincipal(loginName);
                var su = signupUser(actionType.signupOthers, prinipalDto, instanceId, sharePointSiteId, detailPageUrl, userMessage, doSendUserMessage);
                if (su.Success)
                {
                    sendUserMessage = true;
                }

                rval.Add(su);
            }

            if (sendUserMessage)
            {
                var courseData = getCourseDataV1(GetCurrentPrincipal(), instanceId, sharePointSiteId, detailPageUrl);
                this.sendUserMessage(userMessage, courseData);
            }

            return rval;
        }

        /// <summary>
        /// Clears the shared GetSites cache for the instance. It is needed after a role or metadata
        /// change because getCourseDataV1 reads through that query.
        /// </summary>
        private void clearV1SitesCache(int instanceId)
        {
            GetSitesQuery.ClearGetSitesCache(_cacheManager, instanceId);
        }

        /// <summary>
        /// Builds the same key as getCourseDataV1; instanceId plays no part in it.
        /// </summary>
        private void clearSignupDataCache(PrincipalDto principal, int instanceId, Guid sharePointSiteId)
        {
            var cacheKey = $"{sharePointSiteId.ToString()}_{principal.PrincipalID}";

            if (_signupDataDict.ContainsKey(cacheKey))
            {
                _signupDataDict.Remove(cacheKey);
            }
        }

        /// <summary>
        /// For someone not yet a participant, the invite is built with a blank name and email and
        /// without the mail body. The values are restored afterwards because data is the memoized
        /// snapshot.
        /// </summary>
        private string getCalendarRequestContent(PrincipalDto principal, actionType action, CourseData data)
        {
            string rval;

            String origDisplayName = data.Principal.DisplayName;
            String origEmail = data.Principal.Email;

            MailGenerator.GeneratedEmail content;
            MailGenerator.GeneratedEmail bodyMail;

            if (!IsAlreadySignedUp(principal, data.Instance.Id, data.SharePointWebId))
            {
                data.Principal.DisplayName = "";
                data.Principal.Email = "";
                content = createCalendarRequestMail(action, data, out bodyMail, false);
                data.Principal.DisplayName = origDisplayName;
                data.Principal.Email = origEmail;
            }
            else
            {
                content = createCalendarRequestMail(action, data, out bodyMail);
            }

            rval = content.Body;

            return rval;
        }

        /// <summary>
        /// The message is capped at numberOfSitesToTake characters and then HTML-encoded, so 1500
        /// characters become the first 1000 before encoding. Teachers lacking an email in the role
        /// data are looked up in the directory, and the found address is written back onto that
        /// principal object. Returns true only when at least one teacher address exists and the
        /// mail was sent.
        /// </summary>
        private bool sendUserMessage(string userMessage, CourseData data)
        {
            bool rval = false;
            if (useSMTP() && !string.IsNullOrEmpty(userMessage))
            {
                if (userMessage.Length > numberOfSitesToTake)
                {
                    userMessage = userMessage.Substring(0, numberOfSitesToTake);
                }
                userMessage = HttpUtility.HtmlEncode(userMessage);

                var mailGenerator = Ioc.Resolve<MailGenerator>();
                var mail = mailGenerator.GetMessageToTeacher(data, userMessage);
                var teachers = RoleHelper.GetSiteRolePrincipals(data.SiteRoles, RoleHelper.DefaultRole.Teacher);
                var toList = new List<string>();

                foreach (var principal in teachers)
                {
                    if (string.IsNullOrEmpty(principal.Email))
                    {
                        principal.Email = _adManager.GetUser(principal.LoginName).Email;
                    }

                    if (!string.IsNullOrEmpty(principal.Email))
                    {
                        toList.Add(principal.Email);
                    }
                }

                if (toList.Count > 0)
                {
                    _emailSender.SendEmail(new EmailSettings
                    {
                        To = toList,
                        Subject = mail.Subject,
                        Body = mail.Body
                    });

                    rval = true;
                }
            }

            return rval;
        }

        /// <summary>
        /// Notifies the teachers, not the promoted person, using the movedFromWaitingList template
        /// with the snapshot whose Principal the caller set to the promoted person. It does not
        /// check SMTP itself.
        /// </summary>
        private bool sendMovedFromWaitingListMessage(CourseData data)
        {
            bool rval = false;

            var mailGenerator = Ioc.Resolve<MailGenerator>();
            var mail = mailGenerator.GetGeneratedEmail(MailGenerator.EmailTemplate.movedFromWaitingList, data, "");
            var teachers = RoleHelper.GetSiteRolePrincipals(data.SiteRoles, RoleHelper.DefaultRole.Teacher);
            var toList = new List<string>();
            foreach (var principal in teachers)
            {
                if (string.IsNullOrEmpty(principal.Email))
                {
                    principal.Email = _adManager.GetUser(principal.LoginName).Email;
                }

                if (!string.IsNullOrEmpty(principal.Email))
                {
                    toList.Add(principal.Email);
                }
            }

            if (toList.Count > 0)
            {
                _emailSender.SendEmail(new EmailSettings
                {
                    To = toList,
                    Subject = mail.Subject,
                    Body = mail.Body
                });

                rval = true;
            }

            return rval;
        }

        /// <summary>
        /// Sends to data.Principal.Email, with the action's mail as the message and the calendar
        /// content as the invite; nothing is sent for a course that is not active.
        /// </summary>
        private void sendCalendarRequest(actionType action, CourseData data)
        {
            // Don't send calendar request if the course is cancelled
            if (data.CourseStatus == CourseStatus.active)
            {
                MailGenerator.GeneratedEmail bodyMail;
                var invite = createCalendarRequestMail(action, data, out bodyMail);
                _calendarManager.SendCalendarRequest(data.Principal.Email, bodyMail.Subject, bodyMail.Body, data.SiteName, invite.Body);
            }
        }

        private void cancelCalendarEvent(CourseData data)
        {
            // Don't send calendar request if the course is cancelled
            if (data.CourseStatus == CourseStatus.active)
            {
                MailGenerator.GeneratedEmail bodyMail;
                var cancelInvite = createCalendarRequestMail(actionType.cancel, data, out bodyMail);

                _calendarManager.SendCalendarRequest(data.Principal.Email, bodyMail.Subject, bodyMail.Body, data.SiteName, cancelInvite.Body);
            }
        }

        /// <summary>
        /// Chooses the template by action: colleague registration, deregistration, added to waiting
        /// list, or no longer on waiting list. signup and mailParticipants fall through to the
        /// sign-up template.
        /// </summary>
        private MailGenerator.GeneratedEmail getGeneratedEmail(actionType action, CourseData data)
        {
           var user = _adManager.GetUser(data.Principal.LoginName);
            MailGenerator.GeneratedEmail m;
            if (action == actionType.signupOthers)
            {
                m = _mailGenerator.GetRegisterColleague(data,"");
            }
            else if (action == actionType.cancel)
            {
                m = _mailGenerator.GetDegister(data);
            }
            else if (action == actionType.addedToWaitingList)
            {
                m = _mailGenerator.GetAddedToWaitingList(data, "");
            }
            else if (action == actionType.autoSignupFromWaitingList)
            {
                m = _mailGenerator.GetNoLongerOnWaitingList(data, "");
            }
            else
            {
                m = _mailGenerator.GetSignUp(data);
            }

            return m;
        }

        /// <summary>
        /// Returns the calendar content and hands back the plain mail through bodyMail. The cancel
        /// action selects the cancel calendar template, and every other action the invite template.
        /// With setMailBody false the mail body is not embedded.
        /// </summary>
        private MailGenerator.GeneratedEmail createCalendarRequestMail(actionType action, CourseData data, out MailGenerator.GeneratedEmail bodyMail, bool setMailBody = true)
        {
            bodyMail = getGeneratedEmail(action, data); 

            MailGenerator.EmailTemplate calendarMailType = (action == actionType.cancel) ? MailGenerator.EmailTemplate.CalendarCancel : MailGenerator.EmailTemplate.CalendarInvite;

            var args = setMailBody ? bodyMail.Body : "";
            return _mailGenerator.GetGeneratedEmail(calendarMailType, data, args);
        }

        /// <summary>
        /// Merges principals from the given roles, skipping null roles and keeping the first entry
        /// per Id: roles holding ids {1,2} and {2,3} give 1, 2, 3. The email is copied separately
        /// because GetPrincipalDto does not pass it.
        /// </summary>
        private IEnumerable<PrincipalDto> getPrincipalsInRolesDistinct(params SiteRoleDto[] siteRoles)
        {
            var principals = new Dictionary<int, PrincipalDto>();
            foreach (var siteRole in siteRoles)
            {
                if (siteRole != null)
                {
                    foreach (var p in siteRole.Principals)
                    {
                        if (!principals.ContainsKey(p.Id))
                        {
                            var principal = GetPrincipalDto(p);
                            principal.Email = p.Email;
                            principals.Add(p.Id, principal);
                        }
                    }
                }
            }

            return principals.Values;
        }

        private static PrincipalDto GetPrincipalDto(SiteRolePrincipalDto principal)
        {
            return new PrincipalDto(principal.Id, principal.LoginName, principal.DisplayName, principal.GroupId, principal.Type);
        }

        /// <summary>
        /// Parameters for SendSignupCalInvite and SendCancelSignupCalInvite. An empty LoginName
        /// means the acting user, and the template paths are copied onto the snapshot as custom
        /// paths.
        /// </summary>
        public class SendCalendarMessage
        {
            public class Command
            {
                public string LoginName { get; set; }

                public string DetailsPageUrl { get; set; }
                public string EmailTemplatePath { get; set; }
                public string CalendarTemplatePath { get; set; }
            }
            
            public class Result
            {
                public bool IsSend { get; set; }
            }
        }

        /// <summary>
        /// Requires create-site rights on the configuration's instance. AddOrUpdate followed by
        /// SaveChanges persists it, and the same object is returned.
        /// </summary>
        public BusinessApp.Model.Courses_InstanceConfiguration UpdateInstanceConfiguration(BusinessApp.Model.Courses_InstanceConfiguration configuration)
        {
            if (!_roleManager.CanCurrentUserCreateSites(configuration.InstanceId))
            {
                throw new UnauthorizedAccessException();
            }

            _businessAppUnitOfWork.GetRepository<Courses_InstanceConfiguration>().AddOrUpdate(configuration);
            _businessAppUnitOfWork.SaveChanges();

            return configuration;
        }
    }
}
