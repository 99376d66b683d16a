/*
 * Builds the subject and body of course emails from XML templates by filling in bracketed tokens
 * from a course's data. Each public Get method passes a template name to GetGeneratedEmail. That
 * method calls getTemplate to choose a template file, either from the instance configuration or
 * from the course's custom paths, and loads it from the HTML template manager. It then runs
 * ParseVariables on the Subject and Body elements. ParseVariables scans for tokens such as
 * [[Course.Name]] and replaces each one using the course data, the metadata helper, GetValue and
 * parseDateVariables.
 */
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.IO;
using CourseManagement.BLL.Objects;
using System.Xml.XPath;
using BusinessApp.BLL.Objects;
using Newtonsoft.Json;

namespace CourseManagement.BLL.Managers
{
    /// <summary>
    /// handles everything mail related
    /// <para>templates should be created at Courses → Automatic Emails(First menu);</para>
    /// </summary>
    public class MailGenerator
    {
        /// <summary>
        /// Each member's ToString() must match a case label in getTemplate exactly, including the
        /// lower-case "movedFromWaitingList". None has no label there, so using it throws.
        /// </summary>
        public enum EmailTemplate
        {
            None,
            Signup,
            Deregister,
            MessageToTeacher,
            Canceled,
            Share,
            RegisterColleague,
            AddedToWaitingList,
            NoLongerOnWaitingList,
            MetadataChanged,
            CalendarInvite,
            CalendarCancel,
            movedFromWaitingList
        }
        /// <summary>
        /// Result of template rendering; Subject is a single trimmed line, while Body keeps the
        /// template's line breaks.
        /// </summary>
        public class GeneratedEmail
        {
            public string Subject { get; set; }
            public string Body { get; set; }
        }

        /// <summary>
        /// Source of the stored template files; getTemplate searches them by file name.
        /// </summary>
        private readonly IHtmlTemplateManager _htmlTemplateManager;
        /// <summary>
        /// Used only to read Courses_InstanceConfiguration, which gives the default template path
        /// for each email type.
        /// </summary>
        private readonly IBusinessAppUnitOfWork _businessAppUnitOfWork;

        public MailGenerator(IHtmlTemplateManager htmlTemplateManager, IBusinessAppUnitOfWork businessAppUnitOfWork)
        {
            _htmlTemplateManager = htmlTemplateManager;
            _businessAppUnitOfWork = businessAppUnitOfWork;
        }

        public GeneratedEmail GetSignUp(CourseData data)
        {
            return GetGeneratedEmail(EmailTemplate.Signup, data);
        }

        public GeneratedEmail GetDegister(CourseData data)
        {
            return GetGeneratedEmail(EmailTemplate.Deregister, data);
        }

        public GeneratedEmail GetMessageToTeacher(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.MessageToTeacher, data, message);
        }

        public GeneratedEmail GetCanceled(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.Canceled, data, message);
        }

        public GeneratedEmail GetMetadataChanged(CourseData data)
        {
            return GetGeneratedEmail(EmailTemplate.MetadataChanged, data);
        }

        public GeneratedEmail GetShare(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.Share, data, message);
        }

        public GeneratedEmail GetRegisterColleague(CourseData data, string message = "")
        {
            return GetGeneratedEmail(EmailTemplate.RegisterColleague, data, message);
        }

        public GeneratedEmail GetAddedToWaitingList(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.AddedToWaitingList, data, message);
        }

        public GeneratedEmail GetNoLongerOnWaitingList(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.NoLongerOnWaitingList, data, message);
        }

        /// <summary>
        /// Converts the enum to its name and takes the string path, so the enum and string
        /// overloads resolve to the same template.
        /// </summary>
        public GeneratedEmail GetGeneratedEmail(EmailTemplate template, CourseData data, string message = "")
        {
            return GetGeneratedEmail(template.ToString(), data, message);
        }

        /// <summary>
        /// Any template name is accepted here, including names with no enum member such as
        /// "CourseCanceled" and "PrintParticipants", as long as getTemplate knows them.
        /// </summary>
        public GeneratedEmail GetGeneratedEmail(string template, CourseData data, string message = "")
        {
            var emailTemplate = getTemplate(template, data.Instance.Id, data.CustomEmailTemplatePath, data.CustomCalendarTemplatePath);
            // The template must have both /EmailTemplate/Subject and /EmailTemplate/Body. After
            // substitution, CR and LF are stripped from the subject so multi-line template text
            // becomes one header line. Passing null as the skip list means every token is
            // replaced.
            return new GeneratedEmail
            {
                Subject = ParseVariables(emailTemplate.XPathSelectElement("/EmailTemplate/Subject").Value, data, null, message).Replace("\r", "").Replace("\n", "").Trim(),
                Body = ParseVariables(emailTemplate.XPathSelectElement("/EmailTemplate/Body").Value, data, null, message)
            };
        }

        public GeneratedEmail GetGeneratedEmailForEdit(EmailTemplate template, CourseData data, string message = "")
        {
            return GetGeneratedEmailForEdit(template.ToString(), data, message);
        }

        /// <summary>
        /// Works like GetGeneratedEmail, except that tokens listed in the template's optional
        /// EditVariables element are left unreplaced in the output.
        /// </summary>
        public GeneratedEmail GetGeneratedEmailForEdit(string template, CourseData data, string message = "")
        {
            var emailTemplate = getTemplate(template, data.Instance.Id, data.CustomEmailTemplatePath, data.CustomCalendarTemplatePath);
            var editVariables = emailTemplate.XPathSelectElement("/EmailTemplate/EditVariables");

            // EditVariables holds full tokens separated by commas, for example
            // "[[Message]],[[Participant.Name]]". Entries are not trimmed, so a space after a
            // comma becomes part of the next entry and it will no longer match. With no element,
            // notParse is null and nothing is skipped.
            List<string> notParse = editVariables != null ? editVariables.Value.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList() : null;
            return new GeneratedEmail
            {
                Subject = ParseVariables(emailTemplate.XPathSelectElement("/EmailTemplate/Subject").Value, data, notParse, message).Replace("\r", "").Replace("\n", "").Trim(),
                Body = ParseVariables(emailTemplate.XPathSelectElement("/EmailTemplate/Body").Value, data, notParse, message)
            };
        }

        /// <summary>
        /// Resolves a template name to a parsed XML document. Without a custom path, the path comes
        /// from the instance configuration property for that email type, and an unknown name
        /// throws. With a custom path, that path is used for every type, except that the calendar
        /// path takes over for the two calendar types when it is set.
        /// </summary>
        private XDocument getTemplate(string emailTemplate, int instanceId, string customTemplatePath, string calendarTemplatePath)
        {
            string templatePath;
            if (string.IsNullOrWhiteSpace(customTemplatePath))
            {
                // The configuration is looked up by the course's instance id and is read only on
                // this branch.
                var config = _businessAppUnitOfWork.GetRepository<Courses_InstanceConfiguration>().GetByKey(instanceId);
                switch (emailTemplate)
                {
                    case "Signup":
                        templatePath = config.SignupTemplate;
                        break;
                    case "Deregister":
                        templatePath = config.DeregisterTemplate;
                        break;
                    case "MessageToTeacher":
                        templatePath = config.MessageToTeacherTemplate;
                        break;
                    // Both names map to the same configured template.
                    case "CourseCanceled":
                    case "Canceled":
                        templatePath = config.CourseCanceledTemplate;
                        break;
                    case "Share":
                        templatePath = config.ShareTemplate;
                        break;
                    case "RegisterColleague":
                        templatePath = config.RegisterColleagureTemplate;
                        break;
                    case "AddedToWaitingList":
                        templatePath = config.AddedToWaitinglistTemplate;
                        break;
                    case "NoLongerOnWaitingList":
                        templatePath = config.NoLongerOnWaitinglistTemplate;
                        break;
                    case "MetadataChanged":
                        templatePath = config.MetadataChangedTemplate;
                        break;
                    case "PrintParticipants":
                        templatePath = config.PrintParticipantsTemplate;
                        break;
                    case "CalendarInvite":
                        templatePath = config.CalendarInviteTemplate;
                        break;
                    case "CalendarCancel":
                        templatePath = config.CalendarCancelTemplate;
                        break;
                    case "movedFromWaitingList":
                        templatePath = config.UserMovedFromWaitingListTemplate;
                        break;

                    default:
                        throw new Exception("Unknown template specified: " + emailTemplate);
                }
            }
            else
            {
                // A custom calendar path applies only to CalendarInvite and CalendarCancel. Every
                // other type falls back to the general custom path.
                if (!string.IsNullOrWhiteSpace(calendarTemplatePath) && (emailTemplate.Equals("CalendarInvite") || emailTemplate.Equals("CalendarCancel")))
                {
                    templatePath = calendarTemplatePath;
                }
                else
                {
                    templatePath = customTemplatePath;
                }
            }
            // Only the file name part of templatePath is compared, ignoring case, so
            // "Folder/Signup.xml" matches a stored template named "signup.xml". A null or empty
            // path produces no match and leads to the exception below.
            var template = _htmlTemplateManager.GetTemplates(true, $"CourseManagement/Templates/EmailTemplates/", true, true)
                       .FirstOrDefault(x => x.Name.ToLowerInvariant() == Path.GetFileName(templatePath)?.ToLowerInvariant());

            if (template == null)
            {
                throw new Exception("Unknown template specified. emailTemplate:" + emailTemplate + " templatePath:" + templatePath);
            }

            // The template content must be well-formed XML, or XDocument.Parse throws.
            return XDocument.Parse(template.Content);
        }

        /// <summary>
        /// Replaces every occurrence of a date token. values[1] is a .NET format string and
        /// values[2] is an optional time zone. For example, "Startdate::HH:mm::utc" formats the
        /// date in UTC. A system zone id converts the date from UTC into that zone. With no zone,
        /// the server's local time is used. A date equal to MinValue, meaning unset or unparsable,
        /// removes the token.
        /// </summary>
        private string parseDateVariables(DateTimeOffset date, string[] values, Match match, string template)
        {
            var result = template;
            if (date > DateTimeOffset.MinValue)
            {
                if (values.Length > 2)
                {
                    try
                    {
                        // "utc" is matched case-insensitively. Any other value is treated as a
                        // system time zone id.
                        if (values[2].ToLower().Equals("utc"))
                        {
                            result = result.Replace(match.Value, date.ToUniversalTime().ToString(values[1]));
                        }
                        else
                        {
                            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(values[2]);
                            var time = TimeZoneInfo.ConvertTimeFromUtc(date.UtcDateTime, timeZone).ToString(values[1]);
                            result = result.Replace(match.Value, time);
                        }
                    }
                    catch
                    {
                        // Reached when the zone id is unknown or the conversion or format fails.
                        // The date is then formatted with its own offset. If the format string
                        // itself is invalid, this call throws again and the exception is not
                        // caught here.
                        var time = date.ToString(values[1]);
                        result = result.Replace(match.Value, time);
                    }
                }
                else
                {
                    var time = date.LocalDateTime.ToString(values[1]);
                    result = result.Replace(match.Value, time);
                }
            }
            else
            {
                result = result.Replace(match.Value, "");
            }

            return result;
        }

        /// <summary>
        /// Replaces [[Group.Key]] tokens in the template. Matches are collected from the original
        /// template, but replacements are applied to the accumulating result. Because
        /// string.Replace swaps every occurrence, a repeated token is filled on its first match.
        /// Tokens with an unknown group or key are left as they are. Tokens listed in
        /// doNotParseVariables are compared as whole text, brackets included.
        /// </summary>
        public string ParseVariables(string template, CourseData data, List<string> doNotParseVariables = null, string message = "")
        {
            if (string.IsNullOrEmpty(template))
            {
                return string.Empty;
            }
            var siteMetadata = data.SiteMetadata.ToList();
            var currentPrincipal = data.Principal;
            var courseUrl = data.DetailPageUrl;
            var siteName = data.SiteName;

            var tName = string.Empty;
            var tMail = string.Empty;
            var result = template;
            string value = string.Empty;
            if (doNotParseVariables == null)
            {
                doNotParseVariables = new List<string>();
            }
            // Group 1 is the text before the first dot and may not contain '.', '|', '^' or ']'.
            // Group 2 is everything after the dot up to ']'. For example,
            // "[[Course.Startdate::dd.MM.yyyy]]" gives "Course" and "Startdate::dd.MM.yyyy", since
            // the dots in the format sit in group 2. "[[Message]]" gives an empty group 2.
            Regex reg = new Regex(@"\[\[([^\.|^\]]*)\.?([^\]]*)\]\]");
            foreach (Match match in reg.Matches(template))
            {
                if (!doNotParseVariables.Contains(match.Value))
                {
                    switch (match.Groups[1].Value)
                    {
                        case "Course":
                            // Two or more non-empty parts separated by "::" mark a date token.
                            // "Startdate::" splits to a single part, so it falls through to the
                            // plain-key switch. No metadata has that name, so it becomes empty.
                            var courseValues = match.Groups[2].Value.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                            if (courseValues.Length > 1)
                            {
                                var date = DateTimeOffset.MinValue;
                                // The app prefix is stripped first, so both "Startdate" and the
                                // prefixed internal name map to the same DefaultMetadata member.
                                // Known members are read through MetadataHelper. That returns
                                // DateValue, which stays at MinValue for metadata that is not of
                                // the datetime type, so the token is blanked.
                                if (Enum.TryParse(courseValues[0].Replace(MetadataHelper.AppPrefix, ""), out MetadataHelper.DefaultMetadata enumMetadata))
                                {
                                    date = MetadataHelper.GetMetadataValue(data.SiteMetadata, enumMetadata).DateValue;
                                }
                                else if (DateTimeOffset.TryParse(GetValue(siteMetadata.FirstOrDefault(m => m.MetadataDefinition.Name.Equals(courseValues[0]))), out DateTimeOffset dateValue))
                                {
                                    date = dateValue;
                                }
                                result = parseDateVariables(date, courseValues, match, result);
                            }
                            else
                            {
                                switch (match.Groups[2].Value)
                                {
                                    case "GUID":
                                        result = result.Replace(match.Value, data.SharePointWebId.ToString());
                                        break;
                                    case "Url":
                                        result = result.Replace(match.Value, courseUrl);
                                        break;
                                    case "Name":
                                        result = result.Replace(match.Value, siteName);
                                        break;
                                    case "CatalogUrl":
                                        result = result.Replace(match.Value, data.SiteUrl);
                                        break;
                                    // A non-empty Address takes precedence over Location.
                                    case "Location":
                                        var location = data.Location;
                                        if (!string.IsNullOrEmpty(data.Address))
                                        {
                                            location = data.Address;
                                        }
                                        result = result.Replace(match.Value, location);
                                        break;
                                    default:
                                        // Any other key is looked up by exact metadata name
                                        // through GetValue. A missing entry becomes an empty
                                        // string.
                                        result = result.Replace(match.Value, GetValue(siteMetadata.FirstOrDefault(m => m.MetadataDefinition.Name.Equals(match.Groups[2].Value))));
                                        break;
                                }
                            }
                            break;
                        // Participant reads data.Principal, while CurrentUser further down reads
                        // data.CurrentPrincipal. The two can be different people.
                        case "Participant":
                            switch (match.Groups[2].Value)
                            {
                                case "Name":
                                    result = result.Replace(match.Value, currentPrincipal.DisplayName);
                                    break;
                                case "Email":
                                    var email = string.IsNullOrEmpty(currentPrincipal.Email) ? string.Empty : currentPrincipal.Email;
                                    result = result.Replace(match.Value, email);
                                    break;
                            }
                            break;
                        case "Teacher":
                            // tName and tMail are shared with the Organizor case, so they are
                            // reset on every match. Only the first teacher is used, and with no
                            // teachers both values are empty.
                            tName = tMail = string.Empty;
                            var teacher = data.Teachers.FirstOrDefault();
                            if (teacher != null)
                            {
                                tName = teacher.DisplayName;
                                tMail = teacher.Email;
                            }
                            switch (match.Groups[2].Value)
                            {

                                case "Name":
                                    result = result.Replace(match.Value, tName);
                                    break;
                                case "Email":
                                    result = result.Replace(match.Value, tMail);
                                    break;
                            }
                            break;
                        case "Organizor":
                            tName = tMail = string.Empty;
                            // Only the first organizer is used, in the same way as the teacher.
                            var organizor = data.Organizors.FirstOrDefault();
                            if (organizor != null)
                            {
                                tName = organizor.DisplayName;
                                tMail = organizor.Email;
                            }
                            switch (match.Groups[2].Value)
                            {
                                case "Name":
                                    result = result.Replace(match.Value, tName);
                                    break;
                                case "Email":
                                    result = result.Replace(match.Value, tMail);
                                    break;
                            }
                            break;
                        case "Message":
                            // The message argument is inserted as-is. A null message removes the
                            // token, because string.Replace treats a null replacement as empty.
                            result = result.Replace(match.Value, message);
                            break;
                        case "Calendar":
                            switch (match.Groups[2].Value)
                            {
                                case "CancelUrl":
                                    // The action parameter is appended to the course URL with "&"
                                    // and no "?" is added. The URL's own query string decides
                                    // whether it reads as a parameter.
                                    value = string.Format("{0}&action=cancelcalinvite", courseUrl);
                                    result = result.Replace(match.Value, value);
                                    break;
                                case "SignupUrl":
                                    value = string.Format("{0}&action=calinvite", courseUrl);
                                    result = result.Replace(match.Value, value);
                                    break;
                            }
                            break;
                        case "CurrentUser":
                            switch (match.Groups[2].Value)
                            {
                                case "Name":
                                    result = result.Replace(match.Value, data.CurrentPrincipal.DisplayName);
                                    break;
                                case "Email":
                                    var email = string.IsNullOrEmpty(data.CurrentPrincipal.Email) ? string.Empty : data.CurrentPrincipal.Email;
                                    result = result.Replace(match.Value, email);
                                    break;
                            }
                            break;
                        case "DateTime":
                            // With no "::", the whole key is the moment and the format defaults to
                            // "s", which gives the yyyy-MM-ddTHH:mm:ss pattern. "Now::HH:mm" uses
                            // the server's local clock with the format "HH:mm". Moments other than
                            // UtcNow and Now leave the token unchanged.
                            var dateValues = match.Groups[2].Value.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                            var timeformat = "s";
                            var when = match.Groups[2].Value;
                            if (dateValues.Length > 1)
                            {
                                when = dateValues[0];
                                timeformat = dateValues[1];
                            }
                            switch (when)
                            {
                                case "UtcNow":
                                    result = result.Replace(match.Value, DateTime.UtcNow.ToString(timeformat));
                                    break;
                                case "Now":
                                    result = result.Replace(match.Value, DateTime.Now.ToString(timeformat));
                                    break;
                            }
                            break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Turns one metadata entry into display text. A null entry returns defaultValue. The same
        /// happens when the definition's Type is an empty string.
        /// </summary>
        private string GetValue(MetadataDto metadataDto, string defaultValue = "")
        {
            switch (metadataDto?.MetadataDefinition.Type ?? "")
            {
                case "":
                    return defaultValue;
                case "select":
                    // For "select" metadata, Value is JSON holding a "value" property, and that
                    // property is returned.
                    return ((dynamic)JsonConvert.DeserializeObject(metadataDto.Value)).value;
                default:
                    // Other types return the stored Value directly, or defaultValue when it is
                    // null.
                    return metadataDto.Value?.ToString() ?? defaultValue;
            }
        }
    }
}
