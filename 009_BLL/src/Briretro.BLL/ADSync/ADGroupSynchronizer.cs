/*
 * Reads groups and their memberships from the Microsoft Graph groups delta feed and mirrors them
 * into the Principal and PrincipalGrouping tables for groups already present in the database.
 * SyncronizeAllGroups pages through the feed. It hands each page to UpdateGroupsInDatabase, which
 * drives the membership upserts and deletes in UpdateGroupMembersInDatabase and then
 * UpdateGroupProperties. After each page the link to continue from is stored as a setting, so a
 * later run within 30 days resumes from it. Only a run started from the initial query strips
 * memberships from known groups that never appeared in the feed. It requires the user sync to have
 * completed once, because memberships are matched to users by the ADId it writes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Briretro.BLL.Managers;
using Briretro.BLL.Services;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;

namespace Briretro.BLL.ADSync
{
    public class ADGroupSynchronizer
    {
        private readonly ILogger _logger;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ISqlSettingsManager _sqlSettingsManager;
        private readonly ADClientFactory _adClientFactory;

        /// <summary>
        /// Settings key holding the Graph link to continue from; rewritten after every page with
        /// the next-page link or, on the last page, the delta link.
        /// </summary>
        public static readonly string SettingNameForDeltaUrl = "ADSyncGroupsDeltaUrl";

        public ADGroupSynchronizer(ILogger logger,
                                   IUnitOfWork unitOfWork,
                                   ISqlSettingsManager sqlSettingsManager,
                                   ADClientFactory adClientFactory)
        {
            _logger = logger;
            _unitOfWork = unitOfWork;
            _sqlSettingsManager = sqlSettingsManager;
            _adClientFactory = adClientFactory;
        }

        public void SyncronizeAllGroups()
        {
            // Membership rows are inserted by matching pUser.ADId, which only the user
            // synchronizer fills in, so running before any user sync would find no users to link.
            var userSyncCompleteSetting = _sqlSettingsManager.GetSettings(ADNameSynchronizer.SettingNameForADSyncUsersCompletedAtLeastOnce);

            if (userSyncCompleteSetting?.Value != "true")
            {
                _logger.Warn("Can't run until PrincipalNameSync as completed at least once");
                return;
            }


            // Stays true only when the run starts from the initial query, which returns every
            // group; a resumed delta returns only changes, so unseen groups must not be treated as
            // gone.
            bool executeRemove = true;
            // The initial full query asks only for displayName and members, which arrive under the
            // members@delta property.
            string url = "https://graph.microsoft.com/v1.0/groups/delta?&$select=displayName,members";




            var deltaUrlSetting = _sqlSettingsManager.GetSettings(SettingNameForDeltaUrl);
            if (!string.IsNullOrWhiteSpace(deltaUrlSetting?.Value))
            {
                // A stored link is used only if the setting was written within the last 30 days.
                // Example: a link saved 10 days ago is resumed and no removals follow; one saved
                // 45 days ago is ignored and a full sync runs.
                if (deltaUrlSetting.Date > DateTimeOffset.Now.AddDays(-30))
                {
                    url = deltaUrlSetting.Value.Trim();
                    
                    executeRemove = false;
                }
            }

            // Collects the Graph ids of the group principals. The null filtering runs in memory
            // after the distinct query has been materialized.
            var groupIds = _unitOfWork.GetRepository<Principal>()
                                      .Query()
                                      .Where(x => x.Type == PrincipalType.Group)
                                      .Select(x => x.GroupId)
                                      .Distinct()
                                      .ToList()
                                      .Where(x => x.HasValue)
                                      .Select(x => x.Value)
                                      .ToList();
            // A separate copy that UpdateGroupsInDatabase shrinks as groups show up in the feed;
            // whatever remains at the end is treated as missing from the directory.
            var groupIdsNotSeen = groupIds.ToList();

            _logger.Info("Fetching delta groups");

            var itemsToProcess = new List<Group>();

            var wc = _adClientFactory.GetWebClient("https://graph.microsoft.com");
            GetGroupDeltaResult data;
            do
            {
                using (var sr = new StreamReader(wc.OpenRead(url)))
                using (JsonReader reader = new JsonTextReader(sr))
                {
                    var jsonSerializer = new JsonSerializer();
                    // Deserializes the page straight from the response stream into the delta
                    // result shape.
                    data = jsonSerializer.Deserialize<GetGroupDeltaResult>(reader);

                    itemsToProcess.AddRange(data.Value);
                }

                // The delta link is present only on the last page, so it wins when both could
                // apply; otherwise the next-page link continues the loop.
                url = data.DeltaLink ?? data.NextLink;

                // Each page is written to the database before the next request, and the link is
                // stored right after, so the list only ever holds one page.
                UpdateGroupsInDatabase(groupIds, groupIdsNotSeen, itemsToProcess);
                itemsToProcess.Clear();
                _sqlSettingsManager.AddOrUpdateSettings(SettingNameForDeltaUrl, url);
            }
            while (!string.IsNullOrWhiteSpace(data.NextLink));

            // Clears every membership of groups that exist in the database but were absent from a
            // full feed.
            if (executeRemove)
            {
                foreach (var groupId in groupIdsNotSeen)
                {
                    RemoveGroupMemberships(groupId);
                }
            }
        }

        /// <summary>
        /// Applies one page of group changes. Groups whose id is not among the database group ids
        /// are skipped entirely; nothing is inserted for them.
        /// </summary>
        private void UpdateGroupsInDatabase(List<Guid> databaseGroupIds, List<Guid> groupIdsNotSeen, List<Group> groupsChanged)
        {
            _logger.Info(groupsChanged.Count + " groups to synchronize with a total of " +
                         groupsChanged.Where(x => x.Members != null)
                                      .SelectMany(x => x.Members)
                                      .Count() + " memberships");

            for (int i = 0; i < groupsChanged.Count; i++)
            {
                var group = groupsChanged[i];


                if (databaseGroupIds.Contains(group.Id))
                {
                    // Marking the group as seen happens before the removed check, so a group
                    // reported as removed is not also handled by the final removal pass.
                    groupIdsNotSeen.Remove(group.Id);
                    // A delta entry carrying @removed means the group left the directory. All its
                    // memberships are deleted and no further update is made.
                    if (group.Removed != null)
                    {
                        _logger.Info($"Group removed {group.Id} reason '{group.Removed.Reason}'");
                        RemoveGroupMemberships(group.Id);
                        continue;
                    }

                    _logger.Info("Updating group: " + group.DisplayName);

                    if (group.Members != null)
                    {
                        // Nested groups are not expanded by the delta feed, so when any direct
                        // member is a group, the transitive member list is fetched and its users
                        // are upserted as members of this group.
                        if (group.Members.Any(x => x.IsGroup))
                        {
                            try
                            {
                                _logger.Info("Fetching transient members");

                                // Only ids are requested; the @odata.type of each entry still
                                // tells users from groups in UpdateGroupMembersInDatabase.
                                var url = $"https://graph.microsoft.com/v1.0/groups/{group.Id}/transitiveMembers?$select=id";
                                var transitiveMembersJsonSerializer = new JsonSerializer();



                                var transitiveMembers = new List<Member>();
                                GetUserTransientResult transitiveMembersResult;
                                var wc = _adClientFactory.GetWebClient("https://graph.microsoft.com");
                                do
                                {
                                    using (var sr = new StreamReader(wc.OpenRead(url)))
                                    {
                                        using (JsonReader reader = new JsonTextReader(sr))
                                        {
                                            transitiveMembersResult = transitiveMembersJsonSerializer.Deserialize<GetUserTransientResult>(reader);

                                            transitiveMembers.AddRange(transitiveMembersResult.Value);
                                        }
                                    }


                                    // Same paging rule as the group feed: the loop continues while
                                    // a next-page link exists.
                                    url = transitiveMembersResult.DeltaLink ?? transitiveMembersResult.NextLink;

                                    _logger.Info("Checking  " + transitiveMembers.Count() + " transient memberships");
                                    // Passes the group's position in the page as groupIndex, which
                                    // becomes part of each SQL parameter name.
                                    UpdateGroupMembersInDatabase(i, group, transitiveMembers.ToArray());
                                    transitiveMembers.Clear();
                                }
                                while (!string.IsNullOrWhiteSpace(transitiveMembersResult.NextLink));
                            }
                            catch (WebException webEx)
                                when ((webEx.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
                            {
                                // A 404 while expanding nested members skips the rest of this
                                // group, including its direct memberships and property update.
                                _logger.Warn("Group not found when fetching transient members", webEx);
                                continue;
                            }

                        }

                        // Direct members are applied even after the transitive pass, so removals
                        // reported in the delta are processed; nested group entries are logged and
                        // ignored.
                        _logger.Info("Checking  " + group.Members.Count() + " direct memberships");
                        UpdateGroupMembersInDatabase(i, group, group.Members);
                    }

                    UpdateGroupProperties(group);
                    _logger.Info("Group " + group.DisplayName + " succesfully updated");
                }
            }
            _logger.Info("Groups synchronized");
        }

        /// <summary>
        /// Deletes every PrincipalGrouping row whose group side is the principal with this Graph
        /// id; the member principals themselves are left untouched.
        /// </summary>
        private void RemoveGroupMemberships(Guid groupId)
        {
            _logger.Info("Unsynchronizing all group memberships for " + groupId);
            var sql = new StringBuilder();
            var sqlParameters = new List<SqlParameter>();

            sql.AppendLine(
                            @"
                DELETE [PrincipalGrouping]
                FROM [PrincipalGrouping]                    
                    JOIN [Principal] on [Principal].PrincipalID = [PrincipalGrouping].Groups_PrincipalID
                WHERE [Principal].ADId = @Group_ADId");

            // The Guid is passed as a parameter and compared with the ADId column.
            sqlParameters.Add(new SqlParameter("Group_ADId", groupId));


            if (sqlParameters.Any())
                _unitOfWork.SqlCommand(sql.ToString(), sqlParameters.ToArray());
        }

        private void UpdateGroupProperties(Group group)
        {
            var sql = new StringBuilder();
            var sqlParameters = new List<SqlParameter>();

            // Rows are matched on GroupId and ADId is set to the same value, so later membership
            // queries that join on ADId can find the group. ISNULL keeps the stored name when
            // Graph sends none.
            sql.AppendLine(
                            @"
                    UPDATE [Principal]
                    SET [DisplayName] = ISNULL(@DisplayName, [DisplayName])
                        ,[LastSync] = GETDATE()                      
                        ,[ADId] = @ADId
                    WHERE [GroupId] = @ADId");

            sqlParameters.Add(new SqlParameter("DisplayName", (object)group.DisplayName ?? DBNull.Value));
            sqlParameters.Add(new SqlParameter("ADId", group.Id));

            if (sqlParameters.Any())
                _unitOfWork.SqlCommand(sql.ToString(), sqlParameters.ToArray());
        }

        private void UpdateGroupMembersInDatabase(int groupIndex, Group group, Member[] members)
        {
            var sql = new StringBuilder();
            var sqlParameters = new List<SqlParameter>();

            for (int i = 0; i < members.Length; i++)
            {
                var member = members[i];

                if (member.IsUser)
                {
                    // A member marked @removed deletes only the link between this user and this
                    // group.
                    if (member.Removed != null)
                    {
                        _logger.Info($"Removing member {member.Id} reason '{member.Removed.Reason}'");
                        sql.AppendLine(
                            $@"
                            DELETE [PrincipalGrouping]
                            FROM [PrincipalGrouping]
                                JOIN [Principal] as pUser on pUser.PrincipalID = [PrincipalGrouping].Members_PrincipalID
                                JOIN [Principal] as pGroup on pGroup.PrincipalID = [PrincipalGrouping].Groups_PrincipalID
	                        WHERE pUser.ADId = @Members_PrincipalID{groupIndex}_{i} AND pGroup.ADId = @Groups_PrincipalID{groupIndex}_{i}");

                        sqlParameters.Add(new SqlParameter($"Groups_PrincipalID{groupIndex}_{i}", group.Id));
                        sqlParameters.Add(new SqlParameter($"Members_PrincipalID{groupIndex}_{i}", member.Id));


                        continue;
                    }


                    _logger.Info($"Adding member {member.Id}");

                    // Inserts the link only when it does not exist yet, so replaying the same
                    // delta is harmless. If either principal has no matching ADId, the SELECT
                    // yields no row and nothing is inserted.
                    sql.AppendLine(
                        $@"
                                    IF NOT EXISTS(
	                                    SELECT 1
                                        FROM [PrincipalGrouping]
	                                    JOIN [Principal] as pUser on pUser.PrincipalID = [PrincipalGrouping].Members_PrincipalID
	                                    JOIN [Principal] as pGroup on pGroup.PrincipalID = [PrincipalGrouping].Groups_PrincipalID
	                                    WHERE pGroup.ADId = @Groups_PrincipalID{groupIndex}_{i} AND pUser.ADId = @Members_PrincipalID{groupIndex}_{i}
                                    )
                                    BEGIN
	                                    INSERT INTO [PrincipalGrouping] ([Groups_PrincipalID], [Members_PrincipalID])
	                                    SELECT pGroup.PrincipalID, pUser.PrincipalID
	                                    FROM [Principal] pGroup, [Principal] pUser
	                                    WHERE pGroup.ADId = @Groups_PrincipalID{groupIndex}_{i} AND pUser.ADId = @Members_PrincipalID{groupIndex}_{i}
                                    END");

                    sqlParameters.Add(new SqlParameter($"Groups_PrincipalID{groupIndex}_{i}", group.Id));
                    sqlParameters.Add(new SqlParameter($"Members_PrincipalID{groupIndex}_{i}", member.Id));
                }
                else if (member.IsGroup)
                {
                    _logger.Info($"Ignoring group member {member.Id}");
                }


                // The batch is flushed at every index that is a positive multiple of 50. Example:
                // 120 members run indexes 0 to 50 in one command, 51 to 100 in the next, and 101
                // to 119 in the final flush below. Indexes that add no parameters, such as group
                // members, add no SQL either.
                if (i % 50 == 0 && i > 0 && sqlParameters.Any())
                {
                    _unitOfWork.SqlCommand(sql.ToString(), sqlParameters.ToArray());
                    sql.Clear();
                    sqlParameters.Clear();
                }
            }


            // Sends whatever is left after the last full chunk; nothing is sent when no member
            // produced a statement.
            if (sqlParameters.Any())
                _unitOfWork.SqlCommand(sql.ToString(), sqlParameters.ToArray());
        }

        /// <summary>
        /// One entry of a members list. Only the id, the removal marker and the OData type are
        /// read.
        /// </summary>
        public class Member
        {
            public Guid Id { get; set; }

            [JsonProperty("@removed")]
            public RemoveReason Removed { get; set; }

            [JsonProperty("@odata.type")]
            public string Type { get; set; }

            /// <summary>
            /// The type is compared with exact OData strings; an entry of any other type is neither
            /// a user nor a group and is skipped silently.
            /// </summary>
            public bool IsUser => Type == "#microsoft.graph.user";
            public bool IsGroup => Type == "#microsoft.graph.group";
        }

        public class RemoveReason
        {
            public string Reason { get; set; }
        }

        public class Group
        {
            public Guid Id { get; set; }
            public string DisplayName { get; set; }
            /// <summary>
            /// The delta feed reports member changes under members@delta; the property is null when
            /// a group entry carries no member changes.
            /// </summary>
            [JsonProperty("members@delta")]
            public Member[] Members { get; set; }

            [JsonProperty("@removed")]
            public RemoveReason Removed { get; set; }
        }

        /// <summary>
        /// One page of the groups delta feed. NextLink is set while more pages follow; DeltaLink
        /// appears on the last page.
        /// </summary>
        public class GetGroupDeltaResult
        {
            public Group[] Value { get; set; }

            [JsonProperty("@odata.nextLink")]
            public string NextLink { get; set; }

            [JsonProperty("@odata.deltaLink")]
            public string DeltaLink { get; set; }
        }

        /// <summary>
        /// One page of the transitive members response, read with the same paging links as the
        /// delta page.
        /// </summary>
        public class GetUserTransientResult
        {
            public Member[] Value { get; set; }

            [JsonProperty("@odata.nextLink")]
            public string NextLink { get; set; }

            [JsonProperty("@odata.deltaLink")]
            public string DeltaLink { get; set; }
        }
    }
}
