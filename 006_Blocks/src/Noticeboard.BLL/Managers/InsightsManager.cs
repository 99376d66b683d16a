/*
 * Produces noticeboard statistics by running hand-written SQL over the database connection of an
 * Entity Framework container. Each public Get method calls a private Update method, which takes an
 * open command from GetCommand, sets the SQL text and parameters, reads every row into a list of
 * insight objects and closes the reader, which also closes the connection. The Get method then
 * wraps that list and its count in an InsightsResult. Where a channel id is taken, a negative
 * value means all channels. Rows come back ordered by their count, highest first unless
 * GetMostActiveChannels is asked for ascending order.
 */
using Noticeboard.BLL.Objects;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.Managers
{
    public class InsightsManager
    {
        public InsightsManager()
        {
        }
        #region Most active readers

        /// <summary>
        /// NumberOfRows is the number of rows returned, one per reader name, not the total number
        /// of reads; an empty result gives 0 and an empty list.
        /// </summary>
        public InsightsResult GetMostActiveReaders(int channelId, DateTime startdate)
        {
            var list = UpdateMostActiveReaders(channelId, startdate);
            return new InsightsResult() { NumberOfRows = list.Count, Data = list };
        }

        private List<UserInsights> UpdateMostActiveReaders(int channelId, DateTime startdate)
        {
            string SQL = string.Empty;
            List<UserInsights> result = new List<UserInsights>();
            DbCommand command = GetCommand();
            // A negative channelId selects the query without the channel join; zero and above
            // filter on that channel.
            if (channelId < 0)
            {
                // Every NB_Read row counts once for the reader, limited to items whose Startdate
                // is on or after startdate. Grouping is by DisplayName alone, so principals
                // sharing a display name are summed into one row.
                SQL = @"
                                    select Principal.DisplayName as Name, count(NB_Read.ItemID) as Amount 
                                    from NB_Read
                                    inner join Principal
                                    on NB_Read.PrincipalID = Principal.PrincipalID
                                    inner join NB_Item
									on NB_Read.ItemID = NB_Item.ItemID
									where NB_Item.Startdate >= convert(datetime, @startdate)
                                    group by DisplayName
                                    order by Amount desc
                ";
            }
            else
            {
                // The extra join on NB_Channel_Item keeps only reads of items linked to
                // @channelId.
                SQL= @"
                                   select Principal.DisplayName as Name, count(NB_Read.ItemID) as Amount
                                    from NB_Read
                                    inner join Principal
                                    on NB_Read.PrincipalID = Principal.PrincipalID
                                    inner join NB_Channel_Item
                                    on NB_Read.ItemID = NB_Channel_Item.NB_Item_ItemID
                                    inner join NB_Item
									on NB_Read.ItemID = NB_Item.ItemID
                                    where NB_Channel_Item.NB_Channel_ChannelID = @channelId and
                                          NB_Item.Startdate >= convert(datetime, @startdate)
                                    group by Principal.DisplayName
                                    order by Amount desc
                ";
            }
            command.CommandText = SQL;
            // Both parameters are added whichever query was chosen; the all-channels text simply
            // never refers to @channelId.
            command.Parameters.Add(new SqlParameter("startdate", startdate));
            command.Parameters.Add(new SqlParameter("channelId", channelId));

            // CloseConnection ties the connection opened in GetCommand to this reader, so closing
            // the reader below also closes the connection.
            DbDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            // With no rows the empty list made at the start is returned unchanged.
            if (reader.HasRows)
            {
                // ToList reads all rows while the reader is still open; Amount can be cast
                // straight to int because SQL count() returns an int.
                result = (reader.Cast<IDataRecord>().Select(r => { return new UserInsights() { Name = (string)r["Name"], Amount = (int)r["Amount"] }; })).ToList();
            }

            // The guard avoids closing a reader twice; closing here releases the connection.
            if (!reader.IsClosed)
                reader.Close();

            return result;
        }


        #endregion


        #region Most read news

        /// <summary>
        /// Each row is one item per channel together with its read count; NumberOfRows is the row
        /// count of that list.
        /// </summary>
        public InsightsResult GetMostReadNews(int channelId, DateTime startdate)
        {
            var list = UpdateMostReadNews(channelId, startdate);
            return new InsightsResult() { NumberOfRows = list.Count, Data = list };
        }

        /// <summary>
        /// Because NB_Channel_Item is joined, an item linked to several channels yields one row per
        /// channel, each with the full read count. For example, an item in channels A and B with 5
        /// reads gives two rows of 5 when no channel is given.
        /// </summary>
        private List<NewsInsights> UpdateMostReadNews(int channelId, DateTime startdate)
        {
            string SQL = string.Empty;
            List<NewsInsights> result = new List<NewsInsights>();
            DbCommand command = GetCommand();
            // The channel condition is spliced into the text only when channelId is not negative;
            // the value itself still travels as a parameter, never as text.
            SQL = @"
                                    select NB_Item.Heading as Title, NB_Item.ItemID as ID, count(NB_Read.ItemID) as Amount, NB_Channel.Name as ChannelName
                                    from NB_Read
                                    inner join NB_Item
                                    on NB_Read.ItemID = NB_Item.ItemID
                                    inner join NB_Channel_Item
                                    on NB_Read.ItemID = NB_Channel_Item.NB_Item_ItemID
                                    inner join NB_Channel
                                    on NB_Channel_Item.NB_Channel_ChannelID = NB_Channel.ChannelID
                                    where NB_Item.Startdate >= convert(datetime, @startdate)" + (channelId < 0 ? String.Empty : " and  NB_Channel_Item.NB_Channel_ChannelID = @channelId ") + @"
                                    group by NB_Channel.Name, NB_Item.Heading, NB_Item.ItemID
                                    order by Amount desc
                ";
            command.CommandText = SQL;
            command.Parameters.Add(new SqlParameter("startdate", startdate));
            command.Parameters.Add(new SqlParameter("channelId", channelId));

            DbDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            if (reader.HasRows)
            {
                // ID comes from NB_Item.ItemID and Channel from the channel name, matching the
                // column aliases of the query.
                result = (reader.Cast<IDataRecord>().Select(r => { return new NewsInsights() { Title = (string)r["Title"], ID= (int)r["ID"], Amount = (int)r["Amount"], Channel = (string)r["ChannelName"] }; })).ToList();
            }

            if (!reader.IsClosed)
                reader.Close();

            return result;
        }

        #endregion



        #region Most commented news

        /// <summary>
        /// Rows are items with their comment counts, one per linked channel, highest count first.
        /// </summary>
        public InsightsResult GetMostCommentedNews(int channelId, DateTime startdate)
        {
            var list = UpdateMostCommentedNews(channelId, startdate);
            return new InsightsResult() { NumberOfRows = list.Count, Data = list };
        }

        private List<NewsInsights> UpdateMostCommentedNews(int channelId, DateTime startdate)
        {
            string SQL = string.Empty;
            List<NewsInsights> result = new List<NewsInsights>();
            DbCommand command = GetCommand();
            // Comments match an item only when TargetType is 1 and TargetID, compared as text,
            // equals the item id cast to nvarchar. For example, item 42 matches a TargetID of
            // '42'. The inner query groups per item and channel, and the outer query filters on
            // Amount and sorts.
            SQL = @"
                                Select Title, ID, Amount, ChannelName
                                from 
                                (
                                    select nb_item.Heading as Title, NB_Item.ItemID as ID, count(Comment.TargetID) as Amount, NB_Channel.Name as ChannelName
                                    from Comment
                                    inner join NB_Item
                                    on Comment.TargetType = 1 and Comment.TargetID = CAST(NB_Item.ItemID as nvarchar)
                                    inner join NB_Channel_Item
                                    on NB_Item.ItemID = NB_Channel_Item.NB_Item_ItemID
                                    inner join NB_Channel
                                    on NB_Channel_Item.NB_Channel_ChannelID = NB_Channel.ChannelID
                                    where NB_Item.Startdate >= convert(datetime, @startdate)" + (channelId < 0 ? String.Empty : " and  NB_Channel_Item.NB_Channel_ChannelID = @channelId ") + @"
                                   group by NB_Item.Heading, NB_Channel.Name, NB_Item.ItemID
                                ) as MCN
                                where Amount > 0
                                order by Amount desc
                ";
            command.CommandText = SQL;
            command.Parameters.Add(new SqlParameter("startdate", startdate));
            command.Parameters.Add(new SqlParameter("channelId", channelId));


            // As in the other queries, the reader owns the connection and closing it closes both.
            DbDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            if (reader.HasRows)
            {
                result = (reader.Cast<IDataRecord>().Select(r => { return new NewsInsights() { Title = (string)r["Title"], ID = (int)r["ID"], Amount = (int)r["Amount"], Channel = (string)r["ChannelName"] }; })).ToList();
            }

            if (!reader.IsClosed)
                reader.Close();

            return result;
        }

        #endregion






        #region Most Active Channels

        /// <summary>
        /// No channel filter applies here; ascending only changes the sort direction.
        /// </summary>
        public InsightsResult GetMostActiveChannels(DateTime startdate, bool ascending)
        {
            var list = UpdateMostActiveChannels(startdate, ascending);
            return new InsightsResult() { NumberOfRows = list.Count, Data = list };
        }

        private List<ChannelsInsights> UpdateMostActiveChannels(DateTime startdate, bool ascending)
        {
            string SQL = string.Empty;
            List<ChannelsInsights> result = new List<ChannelsInsights>();
            DbCommand command = GetCommand();
            // Counts channel-item links per channel name for items starting on or after startdate.
            // Because of the inner joins, channels without such items do not appear at all. With
            // ascending true the clause ends at "order by amount", which sorts lowest first;
            // otherwise desc is appended.
            SQL = @"
                                    select NB_Channel.Name as ChannelName, count(NB_Channel_Item.NB_Channel_ChannelID) as Amount
                                    from  NB_Channel_Item
                                    inner join NB_Channel
                                    on NB_Channel_Item.NB_Channel_ChannelID = NB_Channel.ChannelID                                   
                                    inner join NB_Item
									on NB_Channel_Item.NB_Item_ItemID = NB_Item.ItemID
                                    where NB_Item.Startdate >= convert(datetime, @startdate)                    
                                    group by NB_Channel.Name
                                    order by amount " + (ascending ? "" : " desc ");
            command.CommandText = SQL;
            // Only @startdate occurs in this query, so no channel parameter is added.
            command.Parameters.Add(new SqlParameter("startdate", startdate));

            DbDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            if (reader.HasRows)
            {
                result = (reader.Cast<IDataRecord>().Select(r => { return new ChannelsInsights() { Channel = (string)r["ChannelName"], Amount = (int)r["Amount"] }; })).ToList();
            }

            if (!reader.IsClosed)
                reader.Close();

            return result;
        }


        #endregion

        #region Most  Active Authors


        /// <summary>
        /// Unlike the reader and news methods, startdate comes before channelId here; the negative
        /// channel rule is the same.
        /// </summary>
        public InsightsResult GetMostActiveAuthorss(DateTime startdate, int channelId)
        {
            var list = UpdateMostActiveAuthors(startdate, channelId);
            return new InsightsResult() { NumberOfRows = list.Count, Data = list };
        }

        private List<UserInsights> UpdateMostActiveAuthors(DateTime startdate, int channelId)
        {
            string SQL = string.Empty;
            List<UserInsights> result = new List<UserInsights>();
            DbCommand command = GetCommand();
            // A negative channelId chooses the query that counts items from every channel.
            if (channelId < 0)
            {
                // Counts items by author display name from Startdate onward, leaving out items
                // whose AuthorID is 1. Authors sharing a display name are merged into one row.
                SQL = @"
                                    select Principal.DisplayName as Name, count(NB_Item.ItemID) as Amount
                                    from NB_Item
                                    inner join Principal
                                    on NB_Item.AuthorID = Principal.PrincipalID
                                    where NB_Item.Startdate >= convert(datetime, @startdate)
                                    and NB_Item.AuthorID <> 1
                                    group by DisplayName
                                    order by Amount desc
                                    ";
            }
            else
            {
                // The join on NB_Channel_Item keeps only items linked to @channelId; the AuthorID
                // 1 exclusion is the same as in the query above.
                SQL = @"
                                    select Principal.DisplayName as Name, count(NB_Item.ItemID) as Amount
                                    from NB_Item
                                    inner join Principal
                                    on NB_Item.AuthorID = Principal.PrincipalID
                                    inner join NB_Channel_Item
                                    on NB_Item.ItemID = NB_Channel_Item.NB_Item_ItemID
                                    where NB_Item.Startdate >= convert(datetime, @startdate) 
                                    and  NB_Channel_Item.NB_Channel_ChannelID = @channelId 
                                    and NB_Item.AuthorID <> 1
                                    group by DisplayName
                                    order by Amount desc
                                    ";
            }
            command.CommandText = SQL;
            command.Parameters.Add(new SqlParameter("startdate", startdate));
            command.Parameters.Add(new SqlParameter("channelId", channelId));

            DbDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            if (reader.HasRows)
            {
                // Name and Amount are filled from the aliased columns, as in the reader query.
                result = (reader.Cast<IDataRecord>().Select(r => { return new UserInsights() { Name = (string)r["Name"], Amount = (int)r["Amount"] }; })).ToList();
            }

            if (!reader.IsClosed)
                reader.Close();

            return result;
        }

        #endregion




        #region Private Section

        /// <summary>
        /// Being static, this one dictionary is shared by every InsightsManager instance, and
        /// ConcurrentDictionary allows access from several threads.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> UpdateLocks = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Each call makes a new MeldeviaContainer and hands back a command on its connection.
        /// Ownership of the open connection passes to the caller, which releases it by closing the
        /// reader made with CloseConnection.
        /// </summary>
        private DbCommand GetCommand()
        {
            MeldeviaContainer context = new MeldeviaContainer();

            DbCommand command = context.Database.Connection.CreateCommand();
            // The connection is opened here because ExecuteReader needs an open connection, and
            // callers run the command directly without opening it.
            command.Connection.Open();
            return command;
        }

        #endregion
    }
}
