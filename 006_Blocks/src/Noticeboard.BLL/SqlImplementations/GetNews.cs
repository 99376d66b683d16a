/*
 * Builds an Entity Framework query over NB_Item, filtered by channel membership and time windows
 * and then optionally by read marks and authorship. From the ordered query it counts the matches,
 * takes the first ids and loads one page. ToItemDtos then loads the page's channels, authors, read
 * marks and content types in a few bulk queries and assembles the DTOs in memory.
 */
namespace Noticeboard.BLL.SqlImplementations
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;
    using System.Threading.Tasks;
    using Briretro.DAL.EF.DAL;
    using Newtonsoft.Json.Linq;
    using Noticeboard.BLL.Objects;
    using Noticeboard.BLL.V3.Models;

    // The items of the given channels (the caller has checked the principal may read them), newest first: future (starting
    // later), current and archived (ended) ones as asked, current ones when none is asked; the unread ones or the principal's
    // own when asked. A page of them, their count and the ids of the first MaxPageableIds.
    public class GetNews
    {
        public async Task<Result> Get(Query query)
        {
            using (var db = new MeldeviaContainer())
            {
                // Captured once, so every window compares against the same instant.
                var now = DateTime.UtcNow;
                // With all three flags false, current becomes true. With only IncludeArchivedItems
                // true, current is false, so only ended items match.
                bool future = query.IncludeFutureItems, archived = query.IncludeArchivedItems, current = query.IncludeCurrentItems || !(future || archived);
                // A null ChannelIds becomes an empty list, which matches no item and gives
                // TotalCount 0.
                var channelIds = query.ChannelIds ?? new List<int>();
                var principalId = query.PrincipalID;
                // An item matches if it sits in any of the channels; Any counts it once even when
                // it is in two of them. The windows are: future when Startdate > now, current when
                // Startdate <= now <= Enddate, archived when Enddate < now.
                var items = db.NB_Item.Where(i => db.NB_Channel_Item.Any(ci => ci.NB_Item_ItemID == i.ItemID && channelIds.Contains(ci.NB_Channel_ChannelID))
                    && ((future && i.Startdate > now) || (current && i.Startdate <= now && i.Enddate >= now) || (archived && i.Enddate < now)));
                if (query.ExcludeRead)
                {
                    // Only this principal's read marks exclude an item.
                    items = items.Where(i => !db.NB_Read.Any(r => r.ItemID == i.ItemID && r.PrincipalID == principalId));
                }

                if (query.ShowOnlyMine)
                {
                    // Either the author or the alternate author counts as the principal's own
                    // item.
                    items = items.Where(i => i.AuthorID == principalId || i.AlternateAuthorID == principalId);
                }

                // ItemID descending breaks ties between equal start dates, so pages keep a fixed
                // order.
                var ordered = items.OrderByDescending(i => i.Startdate).ThenByDescending(i => i.ItemID);
                // TotalCount counts every filtered item before paging. PageableIds are the first
                // MaxPageableIds ids in page order, and a negative value gives none. Skip and Take
                // are echoed back as given.
                var result = new Result
                {
                    TotalCount = await items.CountAsync(),
                    PageableIds = await ordered.Select(i => i.ItemID).Take(Math.Max(query.MaxPageableIds, 0)).ToListAsync(),
                    Skip = query.Skip,
                    Take = query.Take
                };
                // Skip and Take are clamped to at least 0; skip 20 with take 10 yields items 21 to
                // 30 of the order, and take 0 yields none.
                result.Items = ToItemDtos(db, await ordered.Skip(Math.Max(query.Skip, 0)).Take(Math.Max(query.Take, 0)).ToListAsync(), channelIds, principalId);
                return result;
            }
        }

        // Items with their author, read flag and those of their channels that are among channelIds (channels the user reads).
        internal static List<ItemDto> ToItemDtos(MeldeviaContainer db, List<NB_Item> items, ICollection<int> channelIds, int principalId)
        {
            var ids = items.Select(i => i.ItemID).ToList();
            var authorIds = items.Select(i => i.AuthorID).ToList();
            // The join is loaded first and then filtered in memory against channelIds, so only the
            // given channels are attached to items.
            var channels = (from ci in db.NB_Channel_Item
                            join c in db.NB_Channel on ci.NB_Channel_ChannelID equals c.ChannelID
                            where ids.Contains(ci.NB_Item_ItemID)
                            select new { ci.NB_Item_ItemID, c }).ToList().Where(x => channelIds.Contains(x.c.ChannelID)).ToList();
            // Authors are looked up by AuthorID only; AlternateAuthorID is not used here.
            var authors = db.Principal.Where(p => authorIds.Contains(p.PrincipalID)).ToList();
            var read = db.NB_Read.Where(r => r.PrincipalID == principalId && ids.Contains(r.ItemID)).Select(r => r.ItemID).ToList();
            var contentTypes = db.NB_ContentType.ToList();
            // Dates are marked as UTC without conversion, and an empty ExtendedProperties becomes
            // null while others go through JToken.Parse. Author is null when no principal matches.
            // Each channel is marked readable at level 1 without consulting rights.
            return items.Select(i => new ItemDto
            {
                Id = i.ItemID,
                Heading = i.Heading,
                Summary = i.Summary,
                Content = i.Content,
                Start = DateTime.SpecifyKind(i.Startdate, DateTimeKind.Utc),
                End = DateTime.SpecifyKind(i.Enddate, DateTimeKind.Utc),
                Created = DateTime.SpecifyKind(i.Created, DateTimeKind.Utc),
                Modified = DateTime.SpecifyKind(i.Modified, DateTimeKind.Utc),
                ExtendedProperties = string.IsNullOrEmpty(i.ExtendedProperties) ? null : JToken.Parse(i.ExtendedProperties),
                ContentType = contentTypes.FirstOrDefault(ct => ct.ContentTypeID == i.ContentTypeID)?.Name,
                Author = authors.Where(a => a.PrincipalID == i.AuthorID).Select(a => new User { Id = a.PrincipalID, DisplayName = a.DisplayName, LoginName = a.LoginName }).FirstOrDefault(),
                IsRead = read.Contains(i.ItemID),
                Channels = channels.Where(x => x.NB_Item_ItemID == i.ItemID)
                    .Select(x => new ChannelDto { Id = x.c.ChannelID, Name = x.c.Name, ParentId = x.c.ParentChannelID, CanContainItems = x.c.CanContainItems, RightsLevel = 1, CanRead = true }).ToList()
            }).ToList();
        }

        /// <summary>
        /// A negative Skip, Take or MaxPageableIds acts as 0.
        /// </summary>
        public class Query
        {
            public List<int> ChannelIds { get; set; }
            public int PrincipalID { get; set; }
            public int Skip { get; set; }
            public int Take { get; set; }
            public bool IncludeFutureItems { get; set; }
            public bool IncludeCurrentItems { get; set; }
            public bool IncludeArchivedItems { get; set; }
            public bool ExcludeRead { get; set; }
            public bool ShowOnlyMine { get; set; }
            public int MaxPageableIds { get; set; }
        }

        /// <summary>
        /// Items holds one page, TotalCount all matches and PageableIds at most MaxPageableIds ids.
        /// </summary>
        public class Result
        {
            public List<ItemDto> Items { get; set; } = new List<ItemDto>();
            public int TotalCount { get; set; }
            public int Skip { get; set; }
            public int Take { get; set; }
            public List<int> PageableIds { get; set; } = new List<int>();
        }
    }
}
