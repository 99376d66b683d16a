/*
 * Reads users from the Microsoft Graph users delta feed and writes display name, email and Graph
 * id onto the existing Principal rows whose LoginName equals the user principal name. Pages are
 * processed one at a time. After each page the continuation link is stored, so a run within 30
 * days resumes from the saved delta. Only once the loop has finished is the completion flag set.
 * The group synchronizer checks that flag before it runs.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Briretro.BLL.Managers;
using Briretro.BLL.Services;
using Briretro.DAL.UnitOfWork;
using DAL = Briretro.DAL;

namespace Briretro.BLL.ADSync
{
    public class ADNameSynchronizer
    {
        private readonly ILogger _logger;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ISqlSettingsManager _sqlSettingsManager;
        private readonly ADClientFactory _adClientFactory;

        public static readonly string SettingNameForDeltaUrl = "ADSyncUsersDeltaUrl";
        /// <summary>
        /// Set to "true" only after a full pass through the feed has finished without throwing.
        /// </summary>
        public static readonly string SettingNameForADSyncUsersCompletedAtLeastOnce =
            "ADSyncUsersCompletedAtLeastOnce";

        public ADNameSynchronizer(ILogger logger,
                                  IUnitOfWork unitOfWork,
                                  ISqlSettingsManager sqlSettingsManager,
                                  ADClientFactory adClientFactory)
        {
            _logger = logger;
            _unitOfWork = unitOfWork;
            _sqlSettingsManager = sqlSettingsManager;
            _adClientFactory = adClientFactory;
        }

        public void SyncronizeAllUsers()
        {
            // Requests only the fields that UpdateUsersInDatabase writes or uses for matching.
            string url = "https://graph.microsoft.com/v1.0/users/delta?$select=displayName,mail,userPrincipalName,otherMails";

            var deltaUrlSetting = _sqlSettingsManager.GetSettings(SettingNameForDeltaUrl);
            if (!string.IsNullOrWhiteSpace(deltaUrlSetting?.Value))
            {
                // A saved link older than 30 days is discarded and the full query above is used
                // instead.
                if (deltaUrlSetting.Date > DateTimeOffset.Now.AddDays(-30))
                {
                    url = deltaUrlSetting.Value.Trim();
                }
            }

            _logger.Info("Fetching delta users");
            var jsonSerializer = new JsonSerializer();

            var itemsToProcess = new List<GetUserDeltaResult.UserDeltaResult>();


            GetUserDeltaResult data;
            var wc = _adClientFactory.GetWebClient("https://graph.microsoft.com");
            do
            {
                // A null stream is turned into an exception naming the URL, so the failure is not
                // just a null argument.
                using (var sr = new StreamReader(wc.OpenRead(url) ?? throw new InvalidOperationException($"Web client cannot read from {url}")))
                using (JsonReader reader = new JsonTextReader(sr))
                {
                    data = jsonSerializer.Deserialize<GetUserDeltaResult>(reader);

                    // Entries without a user principal name are dropped, since they could not be
                    // matched to a LoginName.
                    itemsToProcess.AddRange(data.Value.Where(i => !string.IsNullOrEmpty(i.UserPrincipalName)));
                }

                // Prefers the delta link, which only the last page carries; the loop ends when no
                // next-page link remains.
                url = data.DeltaLink ?? data.NextLink;


                if (itemsToProcess.Any())
                {
                    UpdateUsersInDatabase(itemsToProcess);
                }
                itemsToProcess.Clear();
                _sqlSettingsManager.AddOrUpdateSettings(SettingNameForDeltaUrl, url);
            }
            while (!string.IsNullOrWhiteSpace(data.NextLink));


            // Reached only if no page threw; an exception leaves the flag as it was, while the
            // link of the last completed page has already been saved.
            _sqlSettingsManager.AddOrUpdateSettings(SettingNameForADSyncUsersCompletedAtLeastOnce,
                                                    "true");
        }

        private void UpdateUsersInDatabase(List<GetUserDeltaResult.UserDeltaResult> usersChanged)
        {
            _logger.Info(usersChanged.Count + " users to update");

            var sql = new StringBuilder();
            var sqlParameters = new List<SqlParameter>();
            for (int i = 0; i < usersChanged.Count; i++)
            {
                var user = usersChanged[i];
                // Updates existing rows only; users without a matching LoginName are not inserted.
                // Null display name or email leaves the stored value unchanged through ISNULL.
                sql.AppendLine(
                    $@"UPDATE [Principal]
                SET [DisplayName] = ISNULL(@DisplayName{i}, [DisplayName])
                    ,[LastSync] = GETDATE()
                    ,[Email] = ISNULL(@Email{i}, [Email])
                    ,[ADId] = @ADId{i}
                WHERE [LoginName] = @LoginName{i}");

                sqlParameters.Add(new SqlParameter($"@LoginName{i}", user.UserPrincipalName));
                sqlParameters.Add(new SqlParameter($"@DisplayName{i}", (object)user.DisplayName ?? DBNull.Value));
                sqlParameters.Add(new SqlParameter($"@ADId{i}", user.Id));
                // Falls back from the primary mail to the first other mail, then to NULL, which
                // keeps the current email.
                sqlParameters.Add(new SqlParameter($"@Email{i}", user.Mail ?? user.OtherMails?.FirstOrDefault() ?? (object)DBNull.Value));

                // Flushes at each index that is a positive multiple of 50: indexes 0 to 50 go in
                // the first command, 51 to 100 in the next, and the remainder after the loop.
                if (i % 50 == 0 &&
                    i > 0 &&
                    sqlParameters.Any())
                {
                    _unitOfWork.SqlCommand(sql.ToString(), sqlParameters.ToArray());
                    sql.Clear();
                    sqlParameters.Clear();
                }
            }

            if (sqlParameters.Any())
                _unitOfWork.SqlCommand(sql.ToString(), sqlParameters.ToArray());

            _logger.Info("Users successfully updated");
        }

        /// <summary>
        /// One page of the users delta feed, with the same next-page and delta link handling as the
        /// group feed.
        /// </summary>
        public class GetUserDeltaResult
        {
            public class UserDeltaResult
            {
                public Guid Id { get; set; }
                public string DisplayName { get; set; }
                public string Mail { get; set; }
                public string[] OtherMails { get; set; }
                public string UserPrincipalName { get; set; }
            }

            public UserDeltaResult[] Value { get; set; }

            [JsonProperty("@odata.nextLink")]
            public string NextLink { get; set; }
            [JsonProperty("@odata.deltaLink")]
            public string DeltaLink { get; set; }
        }
    }
}
