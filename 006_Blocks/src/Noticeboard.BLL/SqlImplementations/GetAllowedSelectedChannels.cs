/*
 * Runs one SQL query that flags each channel of the set as mandatory, suggested, denied or
 * personally chosen, and keeps the selected ones. It then intersects those ids with the channels
 * GetAllowedChannels gives the principal and sorts them.
 */
namespace Noticeboard.BLL.SqlImplementations
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Threading.Tasks;
    using Briretro.DAL.UnitOfWork;

    // The channels of a view's channel set (or of ChannelSetId) that a principal has selected and may read (GetAllowedChannels).
    // Selected: mandatory for the principal, their groups or Everybody; suggested so and not deselected; or chosen by them.
    // Limited channels count only when mandatory or suggested for them.
    public class GetAllowedSelectedChannels
    {
        private readonly IUnitOfWork _uow;
        private readonly GetAllowedChannels _getAllowedChannels;

        public GetAllowedSelectedChannels(IUnitOfWork uow, GetAllowedChannels getAllowedChannels)
        {
            _uow = uow;
            _getAllowedChannels = getAllowedChannels;
        }

        public async Task<Result> Get(Query query)
        {
            // Me holds the principal, principal 1 and the groups the principal is a direct member
            // of; UNION removes duplicates. Mandatory and Suggested match any principal in Me,
            // while Denied and Personal match only @principalId. An unknown view makes COALESCE
            // null, so no rows come back. In the final filter, a limited channel that is suggested
            // but denied fails the second clause unless Personal is 1. An unlimited channel with
            // only Personal set passes, but a limited one with only Personal set fails the first
            // clause.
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
            )
            SELECT NB_Channel.ChannelID
            FROM NB_Channel INNER JOIN SetChannels ON SetChannels.ChannelID = NB_Channel.ChannelID
            WHERE (SetChannels.IsLimited = 0 OR SetChannels.Mandatory = 1 OR SetChannels.Suggested = 1)
                AND (SetChannels.Mandatory = 1 OR (SetChannels.Suggested = 1 AND SetChannels.Denied = 0) OR SetChannels.Personal = 1)
            ";
            // A null ChannelSetId is sent as DBNull, so COALESCE falls back to the view's set.
            // When a set id is given, ViewId is left as Guid.Empty and is not used.
            var values = await _uow.SqlQueryAsync<QueryResult>(sql, new SqlParameter("@principalId", query.PrincipalID),
                new SqlParameter("@channelSetId", (object)query.ChannelSetId ?? DBNull.Value), new SqlParameter("@viewId", query.ViewId));
            var allowed = (await _getAllowedChannels.Get(new GetAllowedChannels.Query { PrincipalID = query.PrincipalID })).ChannelIds;
            // Intersect also removes duplicates; for example, SQL ids {5, 3} and allowed ids {3,
            // 7} give [3].
            return new Result { ChannelIds = values.Select(x => x.ChannelID).Intersect(allowed).OrderBy(x => x).ToList() };
        }

        /// <summary>
        /// Maps the single ChannelID column of the query.
        /// </summary>
        private class QueryResult
        {
            public int ChannelID { get; set; }
        }

        /// <summary>
        /// ChannelSetId, when set, takes precedence over ViewId.
        /// </summary>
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
