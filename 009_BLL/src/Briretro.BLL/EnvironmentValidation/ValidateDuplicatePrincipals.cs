/*
 * Detects user principals (type 1) whose LoginName occurs more than once in the Principal table
 * and, when any exist, offers a merge into each group's lowest PrincipalID. Run queries the
 * duplicated login names, reports a Warning with a count and sometimes the names, and only then
 * assigns FixIssue. Fix runs one T-SQL batch inside a transaction: it repoints references across
 * many tables to the surviving principal, drops rows that would become duplicates, and deletes the
 * extra principals. Both methods open their own MeldeviaContainer and issue commands on its raw
 * connection rather than through Entity Framework queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.DAL.EF.DAL;
using System.Web;
using System.Data.Common;
using System.Data.SqlClient;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateNoDuplicatePrincipalsExists : IEnvironmentValidation
    {
        /// <summary>
        /// Names the database connectivity check as a prerequisite, because both Run and Fix need a
        /// working MeldeviaContainer connection.
        /// </summary>
        public IEnumerable<Type> DependentValidations
        {
            get { return new[] {typeof (ValidateDBMeldeviaContainer)}; }
        }

        public string TestName
        {
            get
            {
                return "Are there any duplicate user principals in the database";
            }
        }

        public bool AnonymousContextAllowed
        {
            get
            {
                return true;
            }
        }

        bool IEnvironmentValidation.ShouldRunInThisContext
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Null until Run finds at least one duplicate, at which point it is pointed at Fix, so the
        /// validation has to run before a repair action exists.
        /// </summary>
        public Func<IssueFixResult> FixIssue { get; private set; }

        /// <summary>
        /// Executes the merge script and reports Success once ExecuteNonQuery returns. An error in
        /// the script surfaces as an exception from ExecuteNonQuery rather than as a failed
        /// IssueFixResult.
        /// </summary>
        private IssueFixResult Fix()
        {
            // Fix opens its own context instead of relying on Run's, which is disposed when Run
            // returns, so Fix can be invoked at any time after Run has assigned it.
            using (var db = new MeldeviaContainer())
            {
                db.Database.Connection.Open();
                // The command is created on the raw ADO.NET connection, so the whole script
                // reaches the server as one batch, with no Entity Framework change tracking
                // involved.
                var cmd = db.Database.Connection.CreateCommand();

                // SET XACT_ABORT ON makes any runtime error abort and roll back the whole
                // transaction, so the tables are either fully merged or left as they were.
                // #Duplets keeps one row per type-1 login that occurs more than once, recording
                // its smallest PrincipalID as the survivor. #DupletFixMap then pairs every other
                // PrincipalID of that login with the survivor. Example: login x held by
                // PrincipalIDs 5, 9 and 12 yields the #Duplets row (x, 5, 3) and the map rows 9→5
                // and 12→5, so 5 is kept and 9 and 12 are merged into it.
                cmd.CommandText = @"
SET XACT_ABORT ON -- vil rollback transaction, hvis der sker en fejl
Begin Transaction

select loginName, min(principalId) PrincipalId, count(*) dupletCount
into #Duplets
from principal
where type = 1 
group by LoginName
having count(*) > 1

select Principal.PrincipalID srcPrincipalId, Duplets.PrincipalId destPrincipalId 
into #DupletFixMap
from Principal
inner join #Duplets duplets on Principal.LoginName = duplets.LoginName and Principal.PrincipalID <> Duplets.PrincipalId

-- Noticeboard
update Comment set AuthorID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = AuthorID)
where AuthorID in (select srcPrincipalId From #DupletFixMap)

update [Like] set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from [Like] as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		[Like].TargetID = existingData.TargetID
)
delete from [Like] Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

update Mentio set ReceiverID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = ReceiverID)
where ReceiverID in (select srcPrincipalId From #DupletFixMap)

update Mentio set SenderID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = SenderID)
where SenderID in (select srcPrincipalId From #DupletFixMap)

update NB_Item set AuthorID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = AuthorID)
where AuthorID in (select srcPrincipalId From #DupletFixMap)

update NB_Item set AlternateAuthorID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = AlternateAuthorID)
where AlternateAuthorID in (select srcPrincipalId From #DupletFixMap)

update NB_Read set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from NB_Read as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		NB_Read.ItemID = existingData.ItemID
)
delete from NB_Read Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

update NB_ChannelRights set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from NB_ChannelRights as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		NB_ChannelRights.ChannelID = existingData.ChannelID				
)
delete from NB_ChannelRights Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

update NB_Mandatory set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from NB_Mandatory as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		NB_Mandatory.ChannelID = existingData.ChannelID		
		and
		NB_Mandatory.ChannelSetID = existingData.ChannelSetID		
)
delete from NB_Mandatory Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

update NB_Personal set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from NB_Personal as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		NB_Personal.ChannelID = existingData.ChannelID		
		and
		NB_Personal.ChannelSetID = existingData.ChannelSetID		
)
delete from NB_Personal Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

update NB_SuggestedDeny set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from NB_SuggestedDeny as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		NB_SuggestedDeny.NB_ChannelId = existingData.NB_ChannelId 
		and NB_SuggestedDeny.NB_ChannelSetID = existingData.NB_ChannelSetID
)
delete from NB_SuggestedDeny Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

update NB_NotificationLog set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from NB_NotificationLog as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		NB_NotificationLog.ItemID = existingData.ItemID
		and NB_NotificationLog.DeviceID = existingData.DeviceID
)
delete from NB_NotificationLog Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

update NB_Personal_PushedEvents set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from NB_Personal_PushedEvents as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		NB_Personal_PushedEvents.PrincipalID = duplets.srcPrincipalId
)
delete from NB_Personal_PushedEvents Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

update NB_Personal_PushedEvent_Defaults set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from NB_Personal_PushedEvent_Defaults as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		NB_Personal_PushedEvent_Defaults.PrincipalID = duplets.srcPrincipalId
)
delete from NB_Personal_PushedEvent_Defaults Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

-- Personal Links
update PL_LinkOrder set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from PL_LinkOrder as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		PL_LinkOrder.ViewID = existingData.ViewID
		and
		PL_LinkOrder.UserCategoryId = existingData.UserCategoryId
)
delete from PL_LinkOrder Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

update PL_ViewLinkDenied set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from PL_ViewLinkDenied as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		PL_ViewLinkDenied.LinkID = existingData.LinkID		
		and
		PL_ViewLinkDenied.ViewID = existingData.ViewID
)
delete from PL_ViewLinkDenied Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

update PL_LinkUserCategories set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from PL_LinkUserCategories as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		PL_LinkUserCategories.LinkID = existingData.LinkID
		and
		PL_LinkUserCategories.UserCategoryId = existingData.UserCategoryId
)
delete from PL_LinkUserCategories Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

update PL_LinkViewers set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from PL_LinkViewers as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		PL_LinkViewers.LinkID = existingData.LinkID		
)
delete from PL_LinkViewers Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

update PL_Link set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from PL_Link as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		PL_Link.LinkID = existingData.LinkID		
)
delete from PL_Link Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

-- Gamification
update GF_Accolade set Reciever_PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = Reciever_PrincipalID)
where Reciever_PrincipalID in (select srcPrincipalId From #DupletFixMap)

update GF_Accolade set Author_PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = Author_PrincipalID)
where Author_PrincipalID in (select srcPrincipalId From #DupletFixMap)

update GF_InternalTeamMember set Principal_PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = Principal_PrincipalID)
where Principal_PrincipalID in (select srcPrincipalId From #DupletFixMap)
and Principal_PrincipalID not in (
	select duplets.srcPrincipalId
	from GF_InternalTeamMember as existingData
	join #DupletFixMap as duplets ON existingData.Principal_PrincipalID = duplets.destPrincipalId
	where 
		GF_InternalTeamMember.GF_InteralTeam_Id = existingData.	GF_InteralTeam_Id	
)
delete from GF_InternalTeamMember Where Principal_PrincipalID in (select SrcPrincipalId from #DupletFixMap)

-- Canteen Menu
update CM_CanteenEditor set Editors_PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = Editors_PrincipalID)
where Editors_PrincipalID in (select srcPrincipalId From #DupletFixMap)
and Editors_PrincipalID not in (
	select duplets.srcPrincipalId
	from CM_CanteenEditor as existingData
	join #DupletFixMap as duplets ON existingData.Editors_PrincipalID = duplets.destPrincipalId
	where 
		CM_CanteenEditor.CM_Canteen_Id = existingData.CM_Canteen_Id
)
delete from CM_CanteenEditor Where Editors_PrincipalID in (select SrcPrincipalId from #DupletFixMap)

-- SharePoint Notifications
update SP_Read set PrincipalID = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = PrincipalID)
where PrincipalID in (select srcPrincipalId From #DupletFixMap)
and PrincipalID not in (
	select duplets.srcPrincipalId
	from SP_Read as existingData
	join #DupletFixMap as duplets ON existingData.PrincipalID = duplets.destPrincipalId
	where 
		SP_Read.TargetID = existingData.TargetID
)
delete from SP_Read Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

-- Business Apps
update BA_InstancePrincipal set Administrators_PrincipalId = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = Administrators_PrincipalId)
where Administrators_PrincipalId in (select srcPrincipalId From #DupletFixMap)
and Administrators_PrincipalId not in (
	select duplets.srcPrincipalId
	from BA_InstancePrincipal as existingData
	join #DupletFixMap as duplets ON existingData.Administrators_PrincipalId = duplets.destPrincipalId
	where 
		BA_InstancePrincipal.BA_Instance_Id = existingData.BA_Instance_Id
)

update BA_PrincipalBA_Site set FavouriteBy_PrincipalId = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = FavouriteBy_PrincipalId)
where FavouriteBy_PrincipalId in (select srcPrincipalId From #DupletFixMap)
and FavouriteBy_PrincipalId not in (
	select duplets.srcPrincipalId
	from BA_PrincipalBA_Site as existingData
	join #DupletFixMap as duplets ON existingData.FavouriteBy_PrincipalId = duplets.destPrincipalId
	where 
		BA_PrincipalBA_Site.BA_Site_Id = existingData.BA_Site_Id
)

update BA_InstanceBA_Principal set SiteCreators_PrincipalId = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = SiteCreators_PrincipalId)
where SiteCreators_PrincipalId in (select srcPrincipalId From #DupletFixMap)
and SiteCreators_PrincipalId not in (
	select duplets.srcPrincipalId
	from BA_InstanceBA_Principal as existingData
	join #DupletFixMap as duplets ON existingData.SiteCreators_PrincipalId = duplets.destPrincipalId
	where 
		BA_InstanceBA_Principal.BA_Instance_Id = existingData.BA_Instance_Id
)

update BA_RoleDefaultPrincipals set DefaultPrincipals_PrincipalId = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = DefaultPrincipals_PrincipalId)
where DefaultPrincipals_PrincipalId in (select srcPrincipalId From #DupletFixMap)
and DefaultPrincipals_PrincipalId not in (
	select duplets.srcPrincipalId
	from BA_RoleDefaultPrincipals as existingData
	join #DupletFixMap as duplets ON existingData.DefaultPrincipals_PrincipalId = duplets.destPrincipalId
	where 
		BA_RoleDefaultPrincipals.BA_Role_RepositoryConfigRoleId = existingData.BA_Role_RepositoryConfigRoleId
)

update BA_SiteRolePrincipals set BA_PrincipalPrincipalId = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = BA_PrincipalPrincipalId)
where BA_PrincipalPrincipalId in (select srcPrincipalId From #DupletFixMap)
and BA_PrincipalPrincipalId not in (
	select duplets.srcPrincipalId
	from BA_SiteRolePrincipals as existingData
	join #DupletFixMap as duplets ON existingData.BA_PrincipalPrincipalId = duplets.destPrincipalId
	where 
		BA_SiteRolePrincipals.BA_SiteRoleId = existingData.BA_SiteRoleId
)
update BA_SiteRolePrincipals set CreatedBy_PrincipalId = (select DestPrincipalId from #DupletFixMap where srcPrincipalId = CreatedBy_PrincipalId)
where CreatedBy_PrincipalId in (select srcPrincipalId From #DupletFixMap)

delete from BA_Principal Where PrincipalID in (select SrcPrincipalId from #DupletFixMap)

-- Principals and Groupings 
delete from PrincipalGrouping where exists (select map.srcPrincipalId from #DupletFixMap map where map.srcPrincipalId = PrincipalGrouping.Members_PrincipalID)
delete from Principal where exists(select map.srcPrincipalId from #DupletFixMap map where map.srcPrincipalId = Principal.PrincipalID)
 
commit transaction

";
                // Executing the batch applies the map table by table. Plain references, such as
                // comment authors, mention senders and receivers, item authors and accolade
                // authors and receivers, are simply repointed. Tables keyed per principal first
                // repoint only those source rows whose survivor has no row with the same key yet,
                // such as a [Like] on the same TargetID or an NB_Mandatory row with the same
                // ChannelID and ChannelSetID; most of them then delete the source rows that
                // remain. Continuing the example, a like by 9 on target T moves to 5, unless 5
                // already liked T, in which case it is deleted.
                cmd.ExecuteNonQuery();

                db.Database.Connection.Close();
                // Success is reported once the batch has committed. Its last steps, after the
                // reference updates above, remove the source principals' PrincipalGrouping
                // memberships and then the source Principal rows.
                return new IssueFixResult(IssueFixResult.IssueFixStatus.Success, "Principal cleanup script completed successfully");
            }
        }

        /// <summary>
        /// Reports Success when no type-1 login name is duplicated and a Warning otherwise; it
        /// never returns Failed, and a database error escapes as an exception.
        /// </summary>
        public EnvironmentValidationResult Run(bool isAnonymousContext)
        {
            using (var db = new MeldeviaContainer())
            {
                // ExecuteReader needs an open connection, and the command is built on the raw
                // connection rather than through Entity Framework.
                db.Database.Connection.Open();
                var cmd = db.Database.Connection.CreateCommand();

                // Lists each type-1 LoginName that appears on more than one Principal row, one row
                // per name, using the same grouping as #Duplets in the Fix script. Only loginName
                // is returned, because the other aggregates are commented out in the query text.
                cmd.CommandText = @"select loginName--, min(principalId) PrincipalId, count(*) dupletCount                    
from principal
where type = 1 
group by LoginName
having count(*) > 1";

                DbDataReader reader = cmd.ExecuteReader();

                var descrepantPrincipals = new List<string>();

                // The names are collected before the connection is closed, because the reader
                // reads through the open connection.
                while (reader.Read())
                {
                    descrepantPrincipals.Add((string) reader["loginName"]);
                }

                // The connection is closed before the message is built, since only the collected
                // names are needed from here on.
                db.Database.Connection.Close();

                // An empty result leaves FixIssue unchanged and reports Success.
                if (!descrepantPrincipals.Any())
                {
                    return new EnvironmentValidationResult(EnvironmentValidationStatus.Success,
                        "No Duplicates found");
                }

                // The repair is offered only after duplicates are confirmed, so the Warning
                // returned below comes with a Fix action attached.
                FixIssue = Fix;

                // Names are withheld in the anonymous context or when there are more than 10 of
                // them, so 11 duplicates give just "11 duplicates found!".
                if (isAnonymousContext || descrepantPrincipals.Count() > 10)
                {
                    return new EnvironmentValidationResult(EnvironmentValidationStatus.Warning,
                        descrepantPrincipals.Count().ToString() + " duplicates found!");    
                }
                // Up to 10 names are joined with commas, so duplicates a, b and c produce "3
                // duplicates found! a, b, c". Aggregate needs a non-empty list, which the earlier
                // Any check guarantees.
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Warning,
                        descrepantPrincipals.Count().ToString() + " duplicates found! " + descrepantPrincipals.Aggregate((a,b) => a + ", " + b));    

                
            }
        }
    }
}
