/*
 * Keeps the Principal and PrincipalGrouping tables in step with directory data fetched through
 * IADManager. Group sync loads groups, users and existing memberships in one batch. For each group
 * it then asks the directory for the members, deletes memberships that are gone, bulk-inserts new
 * ones and refreshes the display name. Groups the directory does not return lose all their
 * memberships at the end. User sync walks user principals, oldest LastSync first, and copies
 * display name, mail and directory id. Two more methods add one login's memberships, either from
 * its directory roles or from a given list of claim groups.
 */
namespace Briretro.BLL.Managers
{
    using System;
    using MoreLinq;
    using Briretro.BLL.Objects;
    using Briretro.BLL.Utilities;
    using Briretro.DAL.EF.DAL;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Threading;

    public class PrincipalSyncronizer
    {
        /// <summary>
        /// One row of the groups query: the database principal key plus the directory group Guid it
        /// is matched on.
        /// </summary>
        private class DBGroup
        {
            public int PrincipalId { get; set; }
            public Guid GroupId { get; set; }
        }
        /// <summary>
        /// One row of the users query; LoginName is what directory members are matched against.
        /// </summary>
        private class DBUser
        {
            public int PrincipalId { get; set; }
            public string LoginName { get; set; }
        }
        /// <summary>
        /// One existing membership, keyed by the group's directory Guid and the member's login
        /// name, with the member's principal key kept for building deletes.
        /// </summary>
        private class DBGrouping
        {
            public Guid Group { get; set; }
            public string User { get; set; }
            public int UserPrincipalId { get; set; }
        }
        private readonly IADManager _adManager;
        private readonly ILogger _logger;
        private readonly IAppSettingsManager _appSettingsManager;

        public PrincipalSyncronizer(IADManager adManager, ILogger logger, IAppSettingsManager appSettingsManager)
        {
            this._adManager = adManager;
            this._logger = logger;
            _appSettingsManager = appSettingsManager;
        }

        /// <summary>
        /// Runs the group sync with no filter, so every group principal that has a GroupId is
        /// processed.
        /// </summary>
        public void SyncronizeAllDbGroups()
        {
            this._logger.Info("SyncronizeAllDbGroups started", source: "PrincipalSyncronizer");
            this.Syncronize();
            this._logger.Info("SyncronizeAllDbGroups done", source: "PrincipalSyncronizer");
        }
        /// <summary>
        /// Passes the Guid down to the SQL filter, so both the loaded groups and the loaded
        /// memberships are limited to that one group.
        /// </summary>
        public void SyncronizeGroup(Guid guid)
        {
            this._logger.Info("SyncronizeGroup " + guid + " started", source: "PrincipalSyncronizer");
            this.Syncronize(guid);
            this._logger.Info("SyncronizeGroup " + guid + " done", source: "PrincipalSyncronizer");
        }

        private void Syncronize(Guid? limitToThisGroup = null)
        {
            // The context's connection is opened by hand so the same open connection serves the
            // reused command and SqlBulkCopy; the cast throws InvalidCastException unless the
            // provider is SQL Server.
            using (var context = new MeldeviaContainer())
            {
                // This single command is reused for every statement, so its CommandText and
                // Parameters are reset between steps; leftover text or parameters would go out
                // with the next statement.
                var cmd = context.Database.Connection.CreateCommand();

                cmd.Connection.Open();

                SqlBulkCopy copy = new SqlBulkCopy((SqlConnection)cmd.Connection);
                copy.DestinationTableName = "PrincipalGrouping";

                // Rows staged here are bulk-written per group; with no ColumnMappings set,
                // SqlBulkCopy maps columns by position, so this column order must match the
                // table's.
                DataTable dt = new DataTable("PrincipalGrouping");
                dt.Columns.Add(new DataColumn("Groups_PrincipalID"));
                dt.Columns.Add(new DataColumn("Members_PrincipalID"));

                List<DBGroup> dbGroups;
                List<DBUser> dbUsers;
                List<DBGrouping> dbGroupings;
                // dbGroups arrives ordered by LastSync descending, and every user principal is
                // loaded regardless of the filter.
                GetDBGroupingInfo(cmd, out dbGroups, out dbUsers, out dbGroupings, limitToThisGroup);

                // Counting down keeps lower indexes valid while RemoveAll drops the current group,
                // and it handles the least recently synced groups first. Groups still in the list
                // after the loop are the ones the directory did not return.
                for (var index = dbGroups.Count - 1; index >= 0; index--)
                {
                    var cDbGroup = dbGroups[index];
                    // One directory request per group; a null result leaves the group in dbGroups,
                    // so the final step deletes its memberships.
                    var adGroup = _adManager.GetGroupUsers(new[] { cDbGroup.GroupId }).FirstOrDefault();
                    if (adGroup != null)
                    {
                        this._logger.Info($"Updating group: '{adGroup.DisplayName}' in DB, {dbGroups.Count} to go", source: "PrincipalSyncronizer");

                        cmd.CommandText = "";

                        // The group is found again by the Id the directory returned, so that Id
                        // must equal the requested GroupId or First throws.
                        var currentDbGroup = dbGroups.First(g => g.GroupId == adGroup.Id);

                        // Existing memberships of this group whose login matches no directory
                        // PrincipalName, ignoring case, projected to the member's principal id.
                        // Example: the database holds alice and bob, the directory returns ALICE
                        // and carol, so only bob is selected. The query is lazy and runs again for
                        // Any and for the delete text.
                        var deletedMemberships = dbGroupings.Where(grouping => grouping.Group == adGroup.Id) // dbGroupings for the group
                            .Where(grouping => !adGroup.Users.Any(u => u.PrincipalName.Equals(grouping.User, StringComparison.InvariantCultureIgnoreCase)) // not present in ad group
                            ).Select(grouping => new // convert to userId
                            {
                                grouping,
                                user = dbUsers.FirstOrDefault(u => u.LoginName.Equals(grouping.User, StringComparison.InvariantCultureIgnoreCase))
                            })
                            .Select(a => a.grouping.UserPrincipalId);

                        if (deletedMemberships.Any())
                        {
                            // The deletes are joined into one batch and only run later, together
                            // with the UPDATE, in a single ExecuteNonQuery.
                            cmd.CommandText += deletedMemberships.Select(userId => $"DELETE FROM principalgrouping where groups_principalid = {currentDbGroup.PrincipalId} and members_principalid = {userId} ")
                                                .Aggregate((a, b) => a + b);
                        }
                        // New memberships: directory users with no existing grouping for this
                        // group, kept only when a database user has the same login. Continuing the
                        // example, carol gets a staged row if she has a Principal row and is
                        // skipped if not.
                        adGroup.Users.Select(adUser =>
                            new
                            {
                                adUser,
                                grouping = dbGroupings.FirstOrDefault(grouping => grouping.Group == adGroup.Id && grouping.User.Equals(adUser.PrincipalName, StringComparison.InvariantCultureIgnoreCase))
                            }
                            )
                            .Where(a => a.grouping == null)
                            .Select(a => new
                            {
                                a.adUser,
                                a.grouping,
                                user = dbUsers.FirstOrDefault(u => u.LoginName.Equals(a.adUser.PrincipalName, StringComparison.InvariantCultureIgnoreCase))
                            })
                            .Where(a => a.user != null)
                            .Select(a => a.user.PrincipalId)
                            .ForEach(userId =>
                            {
                                DataRow row = dt.NewRow();
                                row["Groups_PrincipalID"] = currentDbGroup.PrincipalId;
                                row["Members_PrincipalID"] = userId;
                                dt.Rows.Add(row);
                            });
                        
                        // remove group from dbGroups
                        dbGroups.RemoveAll(g => g.GroupId == adGroup.Id);

                        // Setting LastSync here moves the group to the end of the queue on the
                        // next run, because later runs handle the oldest LastSync first; the
                        // display name is bound as a parameter.
                        cmd.CommandText += $"UPDATE Principal with(updlock) SET DisplayName = @DisplayName, LastSync = GETDATE() WHERE PrincipalID={currentDbGroup.PrincipalId} ";
                        cmd.Parameters.Add(new SqlParameter("DisplayName", System.Data.SqlDbType.NVarChar) { Value = adGroup.DisplayName });

                        // Deletes and the update go in one round trip before the bulk insert of
                        // new rows.
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "";
                        // Clearing stops @DisplayName from being added twice on the next group; it
                        // also drops the filter parameter left over from the initial load.
                        cmd.Parameters.Clear();

                        if (dt.Rows.Count > 0)
                        {
                            copy.WriteToServer(dt);
                            // Rows are cleared after each write so the next group does not insert
                            // them again.
                            dt.Rows.Clear();
                        }

                        // Releases the member list once this group is done, since nothing later
                        // reads it.
                        adGroup.Users.Clear();
                        adGroup.Users = null;

                        // An optional pause in milliseconds between directory queries; if the
                        // setting is absent there is no pause, and a non-numeric value makes
                        // int.Parse throw.
                        if (_appSettingsManager.GetAppSetting("PrincipalSyncronizerDelayBetweenAdQueries") != null)
                        {
                            Thread.Sleep(int.Parse(_appSettingsManager.GetAppSetting("PrincipalSyncronizerDelayBetweenAdQueries") ?? "0"));
                        }
                    }
                }

                cmd.CommandText = "";
                // Only membership rows are deleted for unmatched groups; their Principal rows
                // stay.
                dbGroups.ForEach(g => cmd.CommandText += $"DELETE FROM PrincipalGrouping where Groups_PrincipalID = {g.PrincipalId} ");

                // Executing is skipped when every group was found, because the command text is
                // then empty.
                if (cmd.CommandText.Length > 0)
                {
                    cmd.ExecuteNonQuery();
                }

                cmd.Connection.Close();
                cmd.Dispose();
            }
        }

        /// <summary>
        /// Sends three SELECTs in one batch and reads the result sets in order with NextResult, so
        /// the three reads must keep the same order as the queries.
        /// </summary>
        private static void GetDBGroupingInfo(DbCommand cmd, out List<DBGroup> groups, out List<DBUser> users, out List<DBGrouping> groupings, Guid? limitToThisGroup = null)
        {
            cmd.CommandText = @"-- groups
select PrincipalID, GroupId from Principal where type = 2 and GroupId is not null and (@limitToThisGroup is null or GroupId = @limitToThisGroup) order by LastSync desc

-- users
select PrincipalID, LoginName from Principal where type = 1 and LoginName is not null 

-- groupings
--select * from PrincipalGrouping
select GroupPrincipal.GroupId, MemberPrincipal.LoginName, Members_PrincipalID from PrincipalGrouping 
	inner join Principal MemberPrincipal on Members_PrincipalID = MemberPrincipal.PrincipalID
	inner join Principal GroupPrincipal on Groups_PrincipalID = GroupPrincipal.PrincipalID
where (@limitToThisGroup is null or GroupPrincipal.GroupId = @limitToThisGroup)";
            // The parameter is always added, as DBNull when there is no filter, so the
            // `@limitToThisGroup is null` test in the SQL selects everything.
            if (limitToThisGroup.HasValue)
            {
                cmd.Parameters.Add(new SqlParameter("@limitToThisGroup", limitToThisGroup));
            }
            else
            {
                cmd.Parameters.Add(new SqlParameter("@limitToThisGroup", DBNull.Value));
            }

            // groups
            DbDataReader reader = cmd.ExecuteReader();

            groups = reader.Select(r => new DBGroup
            {
                PrincipalId = r["PrincipalID"].IsNull(0),
                GroupId = r["GroupId"].IsNull(Guid.Empty)
            }).ToList();

            // users
            reader.NextResult();

            users = reader.Select(r => new DBUser
            {
                PrincipalId = r["PrincipalID"].IsNull(0),
                LoginName = r["LoginName"].IsNull(string.Empty)
            }).ToList();

            // groupings
            reader.NextResult();

            groupings = reader.Select(r => new DBGrouping
            {
                Group = r["GroupId"].IsNull(Guid.Empty),
                User = r["LoginName"].IsNull(string.Empty),
                UserPrincipalId = r["Members_PrincipalID"].IsNull(0)
            }).ToList();

            reader.Dispose();
        }
        #region Users functions

        /// <summary>
        /// Selects user principals with PrincipalID above 1, oldest LastSync first. Below 100
        /// percent with more than 50 users, it takes the rounded-up share: 200 users at 25 gives
        /// Ceiling(50) = 50, and 51 users at 10 gives Ceiling(5.1) = 6. With 50 or fewer users the
        /// percentage is ignored, and only users never synced or synced more than twelve hours ago
        /// are taken.
        /// </summary>
        public void SyncronizeAllUsers(int limitInPercent = 100)
        {
            _logger.Info("Start syncronizing percentage: " + limitInPercent + "%");
            using (var context = new MeldeviaContainer())
            {
                var query = context.Principal.Where(user => user.Type == PrincipalType.User && user.PrincipalID > 1).OrderBy(user => user.LastSync);

                if (limitInPercent < 100)
                {
                    int numberOfUsers = query.Count();
                    if (numberOfUsers > 50)
                    {
                        query = query.Take((int)Math.Ceiling(numberOfUsers * (limitInPercent / (decimal)100))).OrderBy(user => user.LastSync);
                    }
                    else
                    {
                        DateTime twelveHoursAgo = DateTime.Now.AddHours(-12);
                        query = query.Where(u => u.LastSync == null || u.LastSync < twelveHoursAgo).OrderBy(user => user.LastSync);
                    }
                }

                // The entities are tracked by the context, so the property changes below are
                // written by SaveChanges.
                var users = query.ToList();
                _logger.Info($"UserCount db: {users.Count}");
                foreach (var dbUser in users)
                {
                    // Each user has its own try block, so one failure is logged and the loop goes
                    // on to the next user.
                    try
                    {
                        _logger.Info("dbUser: " + dbUser.PrincipalID + " - " + dbUser.DisplayName);
                        var adUser = this._adManager.GetUsers(new[] { dbUser.LoginName }).FirstOrDefault();

                        if (adUser != null)
                        {
                            // The display name is only overwritten when the directory supplies a
                            // non-null one.
                            if (adUser.displayName != null && !adUser.displayName.Equals(dbUser.DisplayName))
                            {
                                dbUser.DisplayName = adUser.displayName;
                            }
                            var mail = adUser.mail;
                            // When the primary mail is empty, the first alternative address is
                            // used instead.
                            if (string.IsNullOrEmpty(mail) && adUser.otherMails != null && adUser.otherMails.Length > 0)
                            {
                                mail = adUser.otherMails[0];
                            }
                            // A null stored Email counts as "" here, so a null Email with an empty
                            // directory mail causes no change.
                            if ((dbUser.Email ?? "") != mail)
                            {
                                dbUser.Email = mail;
                            }
                            if (adUser.GetId != dbUser.ADId)
                            {
                                dbUser.ADId = adUser.GetId;
                            }
                        }
                        else
                        {
                            this._logger.Warn("User not found in ad");
                        }

                        // LastSync is stamped even when the user is missing from the directory, so
                        // that user moves to the back of the queue.
                        dbUser.LastSync = DateTime.Now;

                        if (this._appSettingsManager.GetAppSetting("PrincipalSyncronizerDelayBetweenAdQueries") != null)
                        {
                            Thread.Sleep(int.Parse(this._appSettingsManager.GetAppSetting("PrincipalSyncronizerDelayBetweenAdQueries") ?? "0"));
                            // With a delay configured, changes are saved after every user so
                            // progress persists; otherwise the single SaveChanges after the loop
                            // writes them all.
                            context.SaveChanges();
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Failed to update user:" + dbUser.PrincipalID + ": " + dbUser.LoginName, e);
                    }
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Adds memberships between the login and every existing group principal whose GroupID is
        /// one of the user's directory roles. It never deletes memberships or creates group
        /// principals, and the not-exists check skips pairs already present.
        /// </summary>
        public void SyncronizeUsersGroups(string loginName)
        {
            var groups = this._adManager.UserRoles(loginName);
            // Without this guard, Aggregate would throw on an empty role list, because it is
            // called with no seed.
            if (groups.Count() > 0)
            {
                using (var context = new MeldeviaContainer())
                {
                    var cmd = context.Database.Connection.CreateCommand();

                    cmd.Connection.Open();
                    // Roles g1 and g2 give "GroupID = 'g1' OR GroupID = 'g2'".
                    string groupsIn = groups.Select(g => $"GroupID = '{g}'").Aggregate((a, b) => a + " OR " + b);


                    // The login is lower-cased here and compared against lower(LoginName), making
                    // the match case-insensitive on both sides.
                    cmd.Parameters.Add(new SqlParameter("@LoginName", loginName.ToLower()));

                    cmd.CommandText = $@"
                    declare @PrincipalId int
                    select @PrincipalId = PrincipalId from Principal where lower(LoginName) = @LoginName
                    
                    insert into PrincipalGrouping (Groups_PrincipalID, Members_PrincipalID)
                    select PrincipalId, @PrincipalId from Principal where ({groupsIn})
                    and not exists(select * from PrincipalGrouping PG where PG.Groups_PrincipalID = Principal.PrincipalId and PG.Members_PrincipalID = @PrincipalId)";

                    cmd.ExecuteNonQuery();

                    cmd.Connection.Close();
                }
            }
        }

        /// <summary>
        /// Makes the login's memberships match groupsIds exactly. It creates the user principal if
        /// missing, with the login as display name, and creates missing group principals whose
        /// display name is the Guid. It then deletes memberships to groups not in the list and
        /// inserts the missing ones. An empty list yields an empty temp table, so all of the user's
        /// memberships are deleted.
        /// </summary>
        public void EnsureClaimGroups(string fullLoginName, List<Guid> groupsIds)
        {
            using (var context = new MeldeviaContainer())
            {
                var cmd = context.Database.Connection.CreateCommand();

                cmd.Connection.Open();


                cmd.Parameters.Add(new SqlParameter("loginName", fullLoginName));

                // missing groups
                cmd.CommandText = $@"
-- ensure principal
declare @principalId int
select @principalId = PrincipalId FROM Principal WHERE loginName = @LoginName
if(@principalId is null)
begin
	insert into Principal(type,LoginName, DisplayName) values(1, @LoginName, @LoginName)
	select @principalId = @@IDENTITY
end


CREATE TABLE #GroupIds (
    GroupId uniqueidentifier
);

{groupsIds.Select(id => string.Format("INSERT INTO #GroupIds(GroupId) values('{0}') ", id)).Aggregate(string.Empty, (a, b) => a + b)}

--INSERT INTO #GroupIds(GroupId) values('ad2c26d2-be54-447f-8b0d-6f05d6f8ddcf')
--INSERT INTO #GroupIds(GroupId) values('78ea0f90-64c3-41b2-a40f-33ab634a70df')

-- ensure groups
INSERT INTO Principal (Type, DisplayName, GroupId)
SELECT 2, #GroupIds.GroupId,#GroupIds.GroupId 
	FROM #GroupIds left outer join principal on principal.groupId = #groupids.groupId 
	WHERE PrincipalId is null

-- find groupPrincipalIds
SELECT PrincipalId 
INTO #GroupPrincipalIds
FROM Principal inner join #GroupIds on Principal.GroupId = #GroupIds.GroupId

-- remove extra groups, we dont have access to anymore
DELETE
FROM PrincipalGrouping 
WHERE 
	Members_PrincipalID = @principalId AND
	Groups_PrincipalID NOT IN (select * from #GroupPrincipalIds)

-- add new groups
INSERT INTO PrincipalGrouping (Groups_PrincipalID, Members_PrincipalID)
SELECT PrincipalId as Groups_PrincipalID, @principalId
	FROM #GroupPrincipalIds
	WHERE NOT EXISTS(select * from PrincipalGrouping PG where PG.Groups_PrincipalID = #GroupPrincipalIds.PrincipalID AND PG.Members_PrincipalID = @principalId)
";

                cmd.ExecuteNonQuery();

                cmd.Connection.Close();
            }
        }
        #endregion
    }
}
