/*
 * Renews the product license once a day by reporting usage to the license portal. A run first
 * confirms that a license file exists, and stops if not. It then counts active accounts over four
 * periods and active course-management courses, querying the database directly. It sends these
 * counts with client, version, URL and tenant details as a JSON POST. Any non-empty response is
 * handed to the license manager to store.
 */
using System;
using System.Net.Http;
using System.Text;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Briretro.BLL.Utilities;
using Newtonsoft.Json.Linq;
using System.Data.Common;
using Newtonsoft.Json;

namespace Briretro.BLL.Timerjobs
{
    public class MeldeviaLicenseCheck : IMeldeviaTimerJob
    {
        private readonly ILogger _logger;
        private readonly MeldeviaLicenseManager _licenseManager;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly IFileStorageManager _fileStorageManager;
        private readonly ICacheManager _cacheManager;
        private readonly IConfigurationManager _configurationManager;
        public string Name => GetType().Name;

        public int TimeoutAfterHoursDefaultValue => 2;

        /// <summary>
        /// 1440 minutes is one run per day.
        /// </summary>
        public int DefaultIntervalInMinutes => 1440;

        public MeldeviaLicenseCheck(ILogger logger, MeldeviaLicenseManager licenseManager, IAppSettingsManager appSettingsManager, IFileStorageManager fileManager, ICacheManager cacheManager, IConfigurationManager configurationManager)
        {
            _logger = logger;
            _licenseManager = licenseManager;
            _appSettingsManager = appSettingsManager;
            _fileStorageManager = fileManager;
            _cacheManager = cacheManager;
            _configurationManager = configurationManager;
        }

        public void Execute()
        {
            _logger.Info("Checking for updated license");

            // A null or empty license file result ends the run before any database query is made
            // or anything is sent.
            if (string.IsNullOrEmpty(_licenseManager.GetMeldeviaLicenseFile(true)?.ToString()))
            {
                _logger.Info("Meldevia not licensed!");
                return;
            }

            // Each count is sent as a string, and each one opens its own database context, so a
            // run makes five separate queries. The negative arguments are day offsets: -30 counts
            // principals active within the last 30 days.
            var content = new StringContent(JObject.FromObject(new
            {
                ClientId = _appSettingsManager.ClientId,
                Version = _configurationManager.GetCurrentMeldeviaConfigurationVersion().ToString(),
                ActiveUsersLast180Days = GetActiveAccounts(-180).ToString(),
                ActiveUsersLast30Days = GetActiveAccounts(-30).ToString(),
                ActiveUsersLast7Days = GetActiveAccounts(-7).ToString(),
                ActiveUsersLast1Days = GetActiveAccounts(-1).ToString(),
                CourseManagementActiveCourses = GetCourseManagementUsage().ToString(),
                Url = _appSettingsManager.AppUrl,
                TenantId = Utilities.Utilities.GetTenantID(_appSettingsManager.GetAppSetting("AzureTenantname"))
            }).ToString(), Encoding.UTF8, "application/json");

            // The portal's response body is taken as the new license text.
            var license = _licenseManager.CallLicensePortalUrl("/api/functions/renewlicense", MeldeviaLicenseManager.httpMethod.POST, content);

            if (string.IsNullOrEmpty(license))
            {
                _logger.Error("Could not renew license - empty license returned!");
                return;
            }

            // A false result from StoreLicense produces no log entry.
            if (_licenseManager.StoreLicense(license))
                _logger.Info("Got updated license");
        }

        /// <summary>
        /// Counts CourseManagement sites whose Participants role has more than four principal
        /// assignments created within the last 400 days. For example, a site with five such
        /// assignments counts, while a site with four does not.
        /// </summary>
        private int GetCourseManagementUsage()
        {
            string query = @"SELECT COUNT(*) AS NumActiveCourses
                            FROM 
                            (
                            SELECT S.[Id]--, COUNT(SRP.BA_PrincipalPrincipalId) AS Participants
                            FROM BA_Site S
	                            INNER JOIN BA_SiteType ST ON S.SiteType_Id = ST.Id
	                            INNER JOIN BA_Instance I ON ST.InstanceId = I.Id
	                            INNER JOIN BA_SiteRole SR ON S.id = SR.Site_Id
	                            INNER JOIN BA_Role R ON SR.Role_RepositoryConfigRoleId = R.RepositoryConfigRoleId
	                            INNER JOIN BA_App A ON I.AppId = A.id
	                            INNER JOIN BA_SiteRolePrincipals SRP ON SR.id = SRP.BA_SiteRoleId
                            WHERE A.[Name] = 'CourseManagement'
	                            AND R.[Name] = 'Participants'
	                            AND SRP.Created > DATEADD(day, -400, GETDATE())
                            GROUP BY S.[Id]
                            HAVING COUNT(SRP.BA_PrincipalPrincipalId) > 4
                            ) ActiveCourses";

            int result = 0;

            // The raw SQL runs on the context's underlying connection, which is opened and closed
            // by hand around the scalar call.
            using (var db = new MeldeviaContainer())
            {
                DbCommand cmd = db.Database.Connection.CreateCommand();
                cmd.Connection.Open();
                cmd.CommandText = query;
                result = Convert.ToInt32(cmd.ExecuteScalar());
                cmd.Connection.Close();
            }

            return result;
        }

        /// <summary>
        /// Returns how many principals were last active after a cutoff that lies numOfDays away
        /// from the current UTC time.
        /// </summary>
        private int GetActiveAccounts(int numOfDays)
        {
            var result = 0;

            using (var db = new MeldeviaContainer())
            {
                DbCommand cmd = db.Database.Connection.CreateCommand();
                cmd.Connection.Open();
                DbParameter parameter = cmd.CreateParameter();
                parameter.ParameterName = "@NumberOfDays";
                parameter.Value = numOfDays;
                cmd.Parameters.Add(parameter);
                // The offset is passed as a parameter and added to GETUTCDATE, so -7 gives a
                // cutoff seven days ago. Login names containing "#EXT#" are excluded from the
                // count.
                cmd.CommandText = "SELECT COUNT(*) FROM Principal WHERE LastActive > DATEADD(DAY, @NumberOfDays, GETUTCDATE()) AND LoginName NOT LIKE '%#EXT#%'";
                result = Convert.ToInt32(cmd.ExecuteScalar());
                cmd.Connection.Close();
            }

            return result;
        }
    }
}
