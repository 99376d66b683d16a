/*
 * Fills a caller's command with a stored procedure name and one named parameter per argument, then
 * executes it and hands back the reader. The caller keeps ownership of the command, its connection
 * and the reader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Noticeboard.BLL.V3.Features
{
    // Calls of the database's stored procedures (MeldeviaSchema.sql); id lists go as comma separated text.
    public class StoredProcedures
    {
        /// <summary>
        /// The connection of cmd must already be open. Parameters are added, not replaced, so each
        /// call needs a command without them.
        /// </summary>
        public async Task<DbDataReader> NBGetItems(DbCommand cmd, int principalId, bool isNoticeboardAdmin, int take, int skip, int likesToGet, int commentsToGet,
            int maxTotalCount, int? channelSetId, Guid? viewId, int? itemId, bool mine, bool unread, bool news, bool video, bool rss, bool office365video,
            bool corporatenews, DateTimeOffset? minStartDate, DateTimeOffset? maxStartDate, DateTimeOffset? minEndDate, DateTimeOffset? maxEndDate,
            List<int> channelIds, List<int> authorIds, List<string> tagIds, string searchTerm)
        {
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "dbo.NBGetItems";
            // Lists become comma-joined text: [4, 9] gives '4,9', an empty list gives '' and null
            // stays null, so empty and missing lists reach the procedure differently.
            var parameters = new Dictionary<string, object>
            {
                ["principalId"] = principalId, ["isNoticeboardAdmin"] = isNoticeboardAdmin, ["take"] = take, ["skip"] = skip,
                ["likesToGet"] = likesToGet, ["commentsToGet"] = commentsToGet, ["maxTotalCount"] = maxTotalCount,
                ["channelSetId"] = channelSetId, ["viewId"] = viewId, ["itemId"] = itemId, ["mine"] = mine, ["unread"] = unread,
                ["news"] = news, ["video"] = video, ["rss"] = rss, ["office365video"] = office365video, ["corporatenews"] = corporatenews,
                ["minStartDate"] = minStartDate, ["maxStartDate"] = maxStartDate, ["minEndDate"] = minEndDate, ["maxEndDate"] = maxEndDate,
                ["channelIds"] = channelIds == null ? null : string.Join(",", channelIds),
                ["authorIds"] = authorIds == null ? null : string.Join(",", authorIds),
                ["tagIds"] = tagIds == null ? null : string.Join(",", tagIds),
                ["searchTerm"] = searchTerm
            };
            foreach (var parameter in parameters)
            {
                // Null values, such as unset optional dates and ids, are sent as DBNull, and each
                // name gets an '@' prefix, as in @principalId.
                cmd.Parameters.Add(new SqlParameter("@" + parameter.Key, parameter.Value ?? DBNull.Value));
            }

            return await cmd.ExecuteReaderAsync();
        }
    }
}
