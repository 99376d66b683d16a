/*
 * Works out which channel IDs a principal may see and caches them as one comma-joined string per
 * principal. Get builds the cache key, and on a miss it runs a recursive SQL query through the
 * unit of work and joins the returned IDs into that string. It then splits the string and parses
 * it back into integers. Query carries the input, QueryResult maps each SQL row, and Result
 * returns the IDs.
 */
namespace Noticeboard.BLL.SqlImplementations
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Threading.Tasks;
    using Briretro.BLL.Managers;
    using Briretro.DAL.UnitOfWork;

    public class GetAllowedChannels
    {
        private readonly IUnitOfWork _uow;
        private readonly ICacheManager _cacheManager;

        public GetAllowedChannels(IUnitOfWork uow, ICacheManager cacheManager)
        {
            _uow = uow;
            _cacheManager = cacheManager;
        }

        public async Task<Result> Get(Query query)
        {
            var result = new Result();

            // The key holds only PrincipalID, so queries that differ only in ViewId share one
            // cached entry.
            var key = "NB.AllowedChannelIds." + query.PrincipalID;
            var ids = await _cacheManager.ExecuteCachedAsync(async () =>
            {
                // Roots are channels with a rights row for the principal, for a group the
                // principal is a member of, or for principal 1. Channel 1 is always a root.
                // ContainerParents climbs from each channel that does not break inheritance to its
                // parents, and its inheritance-breaking entries that carry a matching right are
                // also roots. AllowedChannelTree then walks down from the roots only through
                // children with BreakRightsInherit = 0, so a child that breaks inheritance is
                // included only if it is itself a root. DISTINCT removes IDs reached by more than
                // one path.
                var sql = @"
            
            BEGIN

            -- All principals
            With 
            SelectedChannels as (
	            SELECT NB_Channel.ChannelID, NB_Channel.ParentChannelID, BreakRightsInherit
	            FROM NB_Channel 
            ),
			ContainerParents AS
			(
				SELECT ChannelID, ParentChannelID, BreakRightsInherit
				FROM SelectedChannels
				WHERE BreakRightsInherit = 0
				UNION ALL
				SELECT parent.ChannelID, parent.ParentChannelID, parent.BreakRightsInherit
				FROM NB_Channel parent
				INNER JOIN ContainerParents child ON child.ParentChannelID = parent.ChannelID
				WHERE child.BreakRightsInherit = 0
			),
            AllowedChannelsRoots as (
	            SELECT SelectedChannels.ChannelID, SelectedChannels.ParentChannelID
	            FROM SelectedChannels 	
	            LEFT OUTER JOIN NB_ChannelRights ON SelectedChannels.ChannelID = NB_ChannelRights.ChannelID
	            LEFT OUTER JOIN PrincipalGrouping as rightsPrincipal ON NB_ChannelRights.PrincipalID = rightsPrincipal.Groups_PrincipalID
	            WHERE 			
	            NB_ChannelRights.PrincipalID = @currentPrincipalId OR rightsPrincipal.Members_PrincipalID = @currentPrincipalId OR NB_ChannelRights.PrincipalID = 1
	            UNION ALL
	            SELECT ChannelID, ParentChannelID FROM NB_Channel WHERE NB_Channel.ChannelID = 1
				UNION ALL 
				SELECT DISTINCT ContainerParents.ChannelID, ContainerParents.ParentChannelID 
				FROM ContainerParents
					LEFT OUTER JOIN NB_ChannelRights ON ContainerParents.ChannelID = NB_ChannelRights.ChannelID
		            LEFT OUTER JOIN PrincipalGrouping as rightsPrincipal ON NB_ChannelRights.PrincipalID = rightsPrincipal.Groups_PrincipalID
	            WHERE 
					ContainerParents.BreakRightsInherit = 1			
					AND (NB_ChannelRights.PrincipalID = @currentPrincipalId OR rightsPrincipal.Members_PrincipalID = @currentPrincipalId OR NB_ChannelRights.PrincipalID = 1)
            ),
            AllowedChannelTree as (
	            SELECT ChannelID, ParentChannelID
	            FROM NB_Channel
	            WHERE EXISTS (SELECT * FROM AllowedChannelsRoots WHERE NB_Channel.ChannelID = AllowedChannelsRoots.ChannelID)		

	            UNION ALL

	            SELECT child.ChannelID, child.ParentChannelID
	            FROM AllowedChannelTree parent
	            INNER JOIN NB_Channel child ON child.ParentChannelID = parent.ChannelID
	            WHERE child.BreakRightsInherit = 0
            ),
            AllowedSelectedChannelIds as (
	            SELECT AllowedChannelTree.ChannelID FROM AllowedChannelTree
	            INNER JOIN SelectedChannels ON AllowedChannelTree.ChannelID = SelectedChannels.ChannelID
            )

            SELECT DISTINCT ChannelID FROM AllowedSelectedChannelIds
            END
            ";
                var values =
                    await _uow.SqlQueryAsync<QueryResult>(sql, new SqlParameter("@currentPrincipalId", query.PrincipalID));

                // Aggregate without a seed throws on an empty sequence, so rows are joined only
                // when some exist; for rows 3 and 7 the cached string is "3,7".
                if (values != null && values.Any())
                {
                    return values.Select(x => x.ChannelID.ToString()).Aggregate((a, b) => a + "," + b);
                }

                // An empty result is cached as an empty string; RemoveEmptyEntries below turns it
                // into an empty sequence.
                return "";
            }, CacheDuration.Long, CacheDuration.Short, key);

            // A null cache value falls back to an empty list. The Select is deferred, so int.Parse
            // runs each time ChannelIds is enumerated.
            result.ChannelIds = ids?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x)) ?? new List<int>();
            return result;
        }

        [Serializable]
        private class QueryResult
        {
            /// <summary>
            /// Its name matches the ChannelID column that the final SELECT returns.
            /// </summary>
            public int ChannelID { get; set; }
        }

        public class Query
        {
            public Guid ViewId { get; set; }
            public int PrincipalID { get; set; }

            public Query()
            {

            }
        }

        public class Result
        {
            /// <summary>
            /// Starts as an empty list, so callers never see null when nothing was assigned.
            /// </summary>
            public IEnumerable<int> ChannelIds { get; set; } = new List<int>();
        }
    }
}
