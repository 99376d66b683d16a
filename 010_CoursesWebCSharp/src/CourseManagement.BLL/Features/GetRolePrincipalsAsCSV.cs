/*
 * Produces a semicolon-separated participant list for one role of one site. Get loads the site
 * through IGetSitesQuery and resolves the login names of principals holding the requested role. It
 * then looks those names up through ISearchManager against the given SharePoint host.
 * formatUsersAsCSV writes a header translated into the requested language, then one line per user
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BusinessApp.BLL.Queries.Sites;
using Briretro.BLL.Managers;
using Briretro.BLL.Managers.Contracts;
using Briretro.BLL.Objects;

namespace CourseManagement.BLL.Features
{
    public class GetRolePrincipalsAsCsv : IGetRolePrincipalsAsCsv
    {
        private readonly Briretro.BLL.Managers.Contracts.ITranslationManager _translationManager;
        private readonly BusinessApp.BLL.Queries.Sites.IGetSitesQuery _getSitesQuery;
        private readonly Briretro.BLL.Managers.ISearchManager _searchManager;

        public GetRolePrincipalsAsCsv(BusinessApp.BLL.Queries.Sites.IGetSitesQuery getSitesQuery,
                                          Briretro.BLL.Managers.Contracts.ITranslationManager translationManager,
                                            Briretro.BLL.Managers.ISearchManager searchManager)
        {
            _getSitesQuery = getSitesQuery;
            _translationManager = translationManager;
            _searchManager = searchManager;
        }

        /// <summary>
        /// When the site is not found or the result has no sites, the CSV stays empty and SiteName
        /// is null.
        /// </summary>
        public virtual Result Get(Query query)
        {
            var participantsCSV = "";
            var siteResult = _getSitesQuery.GetSite(query.SiteId);

            if (siteResult != null && siteResult.Sites.Any())
            {
                var usernames = new List<string>();

                // Role references on the first site are paired with their definitions in the
                // result's Roles, filtered by internal name. Each principal reference is then
                // resolved against the result's Principals by PrincipalId. First throws if a
                // referenced role or principal is absent from those lists.
                siteResult.Sites.First().Roles
                                .Select(roleRef => new
                                {
                                    roleRef,
                                    role = siteResult.Roles.First(r => r.Id == roleRef.Id)
                                })
                                .Where(a => a.role.InternalName == query.RoleInternalName)
                                .SelectMany(a => a.roleRef.RolePrincipals, (a, principalRef) => siteResult.Principals.First(p => p.PrincipalID == principalRef.PrincipalId))
                                .ToList()
                                .ForEach(p => usernames.Add(p.LoginName));

                // The CSV rows come from whatever users this search returns for the collected
                // login names.
                var users = _searchManager.GetUsers(usernames.ToArray(), query.SPHostUrl);
                participantsCSV = formatUsersAsCSV(users, query.SPLanguage);
            }

            return new Result
            {
                ParticipantsCSV = participantsCSV,
                SiteName = siteResult?.Sites.FirstOrDefault()?.Name
            };
        }

        /// <summary>
        /// Every field is wrapped in double quotes and joined by semicolons. Quotes inside values
        /// are doubled, so Ann "Jo" Lee is written as "Ann ""Jo"" Lee". Null Email, Department,
        /// Location or Phone values become empty fields; AccountName and Name must not be null.
        /// </summary>
        private string formatUsersAsCSV(List<MeldeviaUser> users, string lang)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("\"{0}\"", _translationManager.Translate("Username", lang, true));
            sb.Append(";");
            sb.AppendFormat("\"{0}\"", _translationManager.Translate("Name", lang, true));
            sb.Append(";");
            sb.AppendFormat("\"{0}\"", _translationManager.Translate("Email", lang, true));
            sb.Append(";");
            sb.AppendFormat("\"{0}\"", _translationManager.Translate("Department", lang, true));
            sb.Append(";");
            sb.AppendFormat("\"{0}\"", _translationManager.Translate("Location", lang, true));
            sb.Append(";");
            sb.AppendFormat("\"{0}\"", _translationManager.Translate("Phone", lang, true));
            sb.AppendLine();

            foreach (var row in users)
            {
                sb.AppendFormat("\"{0}\"", row.AccountName.Replace("\"", "\"\""));
                sb.Append(";");
                sb.AppendFormat("\"{0}\"", row.Name.Replace("\"", "\"\""));
                sb.Append(";");
                sb.AppendFormat("\"{0}\"", row.Email?.Replace("\"", "\"\"") ?? "");
                sb.Append(";");
                sb.AppendFormat("\"{0}\"", row.Department?.Replace("\"", "\"\"") ?? "");
                sb.Append(";");
                sb.AppendFormat("\"{0}\"", row.Location?.Replace("\"", "\"\"") ?? "");
                sb.Append(";");
                sb.AppendFormat("\"{0}\"", row.Phone?.Replace("\"", "\"\"") ?? "");
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// SiteId selects the site and RoleInternalName the role whose principals are exported;
        /// SPHostUrl is passed to the user search.
        /// </summary>
        public class Query
        {
            public Guid SiteId { get; set; }
            /// <summary>
            /// SP Language
            /// </summary>
            public string SPLanguage { get; set; }

            public string SPHostUrl { get; set; }
            public string RoleInternalName { get; set; }
        }

        public class Result
        {
            /// <summary>
            /// Semicolon-seperated
            /// </summary>
            public string ParticipantsCSV { get; set; }

            /// <summary>
            /// This is the first site's name, or null when no site was found.
            /// </summary>
            public string SiteName { get; set; }

        }
    }
}
