namespace Noticeboard.BLL.SqlImplementations
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Threading.Tasks;
    using Briretro.DAL.UnitOfWork;

    // The channels of a view's channel set (or of ChannelSetId) that a principal has selected and may read: GetAllowedChannels'
    // rights over the selection (mandatory for the principal, their groups or Everybody; suggested so and not deselected; or
    // selected by them), limited channels only when mandatory or suggested for them.
    public class GetAllowedSelectedChannels
    {
        private readonly IUnitOfWork _uow;

        public GetAllowedSelectedChannels(IUnitOfWork uow)
        {
            _uow = uow;
        }

        public async Task<Result> Get(Query query)
        {
            var sql = @"
            WITH
            Me AS (
                SELECT @principalId AS PrincipalID UNION SELECT 1
                UNION SELECT Groups_PrincipalID FROM PrincipalGrouping WHERE Members_PrincipalID = @principalId
            ),
            SetChannels AS (
                SELECT csc.ChannelID, csc.IsLimited,
                    CASE WHEN EXISTS (SELECT 1 FROM NB_Mandatory m INNER JOIN Me ON Me.PrincipalID = m.PrincipalID
                        WHERE m.ChannelSetID = csc.ChannelSetID AND m.ChannelID = csc.ChannelID) THEN 1 ELSE 0 END AS Mandatory,
                    CASE WHEN EXISTS (SELECT 1 FROM NB_Suggested s INNER JOIN Me ON Me.PrincipalID = s.PrincipalID
                        WHERE s.ChannelSetID = csc.ChannelSetID AND s.ChannelID = csc.ChannelID) THEN 1 ELSE 0 END AS Suggested,
                    CASE WHEN EXISTS (SELECT 1 FROM NB_SuggestedDeny d WHERE d.NB_ChannelSetID = csc.ChannelSetID
                        AND d.NB_ChannelId = csc.ChannelID AND d.PrincipalID = @principalId) THEN 1 ELSE 0 END AS Denied,
                    CASE WHEN EXISTS (SELECT 1 FROM NB_Personal p WHERE p.ChannelSetID = csc.ChannelSetID
                        AND p.ChannelID = csc.ChannelID AND p.PrincipalID = @principalId) THEN 1 ELSE 0 END AS Personal
                FROM NB_ChannelSet_Channel csc
                WHERE csc.ChannelSetID = COALESCE(@channelSetId, (SELECT NB_View.ChannelSetID FROM NB_View WHERE NB_View.ViewID = @viewId))
            ),
            SelectedChannels AS (
                SELECT NB_Channel.ChannelID, NB_Channel.ParentChannelID, NB_Channel.BreakRightsInherit
                FROM NB_Channel INNER JOIN SetChannels ON SetChannels.ChannelID = NB_Channel.ChannelID
                WHERE (SetChannels.IsLimited = 0 OR SetChannels.Mandatory = 1 OR SetChannels.Suggested = 1)
                    AND (SetChannels.Mandatory = 1 OR (SetChannels.Suggested = 1 AND SetChannels.Denied = 0) OR SetChannels.Personal = 1)
            ),
            ContainerParents AS (
                SELECT ChannelID, ParentChannelID, BreakRightsInherit
                FROM SelectedChannels
                WHERE BreakRightsInherit = 0
                UNION ALL
                SELECT parent.ChannelID, parent.ParentChannelID, parent.BreakRightsInherit
                FROM NB_Channel parent
                INNER JOIN ContainerParents child ON child.ParentChannelID = parent.ChannelID
                WHERE child.BreakRightsInherit = 0
            ),
            AllowedChannelsRoots AS (
                SELECT SelectedChannels.ChannelID, SelectedChannels.ParentChannelID
                FROM SelectedChannels
                LEFT OUTER JOIN NB_ChannelRights ON SelectedChannels.ChannelID = NB_ChannelRights.ChannelID
                LEFT OUTER JOIN PrincipalGrouping AS rightsPrincipal ON NB_ChannelRights.PrincipalID = rightsPrincipal.Groups_PrincipalID
                WHERE NB_ChannelRights.PrincipalID = @principalId OR rightsPrincipal.Members_PrincipalID = @principalId OR NB_ChannelRights.PrincipalID = 1
                UNION ALL
                SELECT ChannelID, ParentChannelID FROM NB_Channel WHERE NB_Channel.ChannelID = 1
                UNION ALL
                SELECT DISTINCT ContainerParents.ChannelID, ContainerParents.ParentChannelID
                FROM ContainerParents
                LEFT OUTER JOIN NB_ChannelRights ON ContainerParents.ChannelID = NB_ChannelRights.ChannelID
                LEFT OUTER JOIN PrincipalGrouping AS rightsPrincipal ON NB_ChannelRights.PrincipalID = rightsPrincipal.Groups_PrincipalID
                WHERE ContainerParents.BreakRightsInherit = 1
                    AND (NB_ChannelRights.PrincipalID = @principalId OR rightsPrincipal.Members_PrincipalID = @principalId OR NB_ChannelRights.PrincipalID = 1)
            ),
            AllowedChannelTree AS (
                SELECT ChannelID, ParentChannelID
                FROM NB_Channel
                WHERE EXISTS (SELECT * FROM AllowedChannelsRoots WHERE NB_Channel.ChannelID = AllowedChannelsRoots.ChannelID)
                UNION ALL
                SELECT child.ChannelID, child.ParentChannelID
                FROM AllowedChannelTree parent
                INNER JOIN NB_Channel child ON child.ParentChannelID = parent.ChannelID
                WHERE child.BreakRightsInherit = 0
            )
            SELECT DISTINCT AllowedChannelTree.ChannelID FROM AllowedChannelTree
            INNER JOIN SelectedChannels ON AllowedChannelTree.ChannelID = SelectedChannels.ChannelID
            ";
            var values = await _uow.SqlQueryAsync<QueryResult>(sql, new SqlParameter("@principalId", query.PrincipalID),
                new SqlParameter("@channelSetId", (object)query.ChannelSetId ?? DBNull.Value), new SqlParameter("@viewId", query.ViewId));
            return new Result { ChannelIds = values.Select(x => x.ChannelID).OrderBy(x => x).ToList() };
        }

        private class QueryResult
        {
            public int ChannelID { get; set; }
        }

        public class Query
        {
            public Guid ViewId { get; set; }
            public int PrincipalID { get; set; }
            public int? ChannelSetId { get; set; }
        }

        public class Result
        {
            public IEnumerable<int> ChannelIds { get; set; } = new List<int>();
        }
    }
}
