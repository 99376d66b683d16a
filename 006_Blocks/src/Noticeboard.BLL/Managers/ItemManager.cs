/*
 * Every method first resolves the current principal through ChannelSetManager, which throws for an
 * unknown user. GetItemAsync, GetItems and GetUnreadItems take their channels from the view
 * through AllowedSelected. GetItemsOfChannels takes the channel ids from the caller instead. All
 * item reading goes through GetNews, either its Get query or its static ToItemDtos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Briretro.DAL.EF.DAL;
using Noticeboard.BLL.Objects;
using Noticeboard.BLL.SqlImplementations;

namespace Noticeboard.BLL.Managers
{
    // The items of a view: those in the channels of its set that the user has selected and may read (GetAllowedSelectedChannels).
    public class ItemManager
    {
        private readonly ChannelSetManager _channelSetManager;
        private readonly GetAllowedSelectedChannels _getAllowedSelectedChannels;
        private readonly GetNews _getNews;

        public ItemManager(ChannelSetManager channelSetManager, GetAllowedSelectedChannels getAllowedSelectedChannels, GetNews getNews)
        {
            _channelSetManager = channelSetManager;
            _getAllowedSelectedChannels = getAllowedSelectedChannels;
            _getNews = getNews;
        }

        // The item with those of its channels that the user reads in the view; no channels (and nothing else) when none.
        public async Task<ItemDto> GetItemAsync(Guid viewId, int itemId)
        {
            // Resolved before anything else, so an unknown user throws before the view or item is
            // read.
            var principalId = _channelSetManager.CurrentPrincipalId();
            var channelIds = (await AllowedSelected(viewId, principalId)).ToList();
            using (var db = new MeldeviaContainer())
            {
                var item = db.NB_Item.Find(itemId);
                // One item goes in, so Single expects exactly one DTO back; a missing item gives
                // null.
                var dto = item == null ? null : GetNews.ToItemDtos(db, new List<NB_Item> { item }, channelIds, principalId).Single();
                // A missing item and an item in none of the allowed channels both return a DTO
                // with only the Id. The caller cannot tell these two cases apart.
                return dto != null && dto.Channels.Any() ? dto : new ItemDto { Id = itemId };
            }
        }

        public async Task<PageableResult<ItemDto>> GetItems(Guid viewId, int take, int skip, bool includeFutureItems, bool includeCurrentItems, bool includeArchivedItems,
            bool excludeRead, bool showOnlyMine)
        {
            var principalId = _channelSetManager.CurrentPrincipalId();
            var query = new GetNews.Query
            {
                ChannelIds = (await AllowedSelected(viewId, principalId)).ToList(),
                PrincipalID = principalId,
                Skip = skip,
                Take = take,
                IncludeFutureItems = includeFutureItems,
                IncludeCurrentItems = includeCurrentItems,
                IncludeArchivedItems = includeArchivedItems,
                ExcludeRead = excludeRead,
                ShowOnlyMine = showOnlyMine
            };
            var news = await _getNews.Get(query);
            // take and skip are passed and echoed as given, with no cap here.
            return new PageableResult<ItemDto> { Items = news.Items, TotalCount = news.TotalCount, Skip = skip, Take = take };
        }

        // Items of channels the caller has checked, with the filters of the item routes (future, current, archived, unread, mine).
        public async Task<PageableResult<ItemDto>> GetItemsOfChannels(IEnumerable<int> channelIds, int take, int skip, string filters)
        {
            var principalId = _channelSetManager.CurrentPrincipalId();
            // Filters are matched case-insensitively as substrings. "Current,Unread" sets
            // IncludeCurrentItems and ExcludeRead, and null or empty filters set none.
            filters = (filters ?? "").ToLower();
            // Take is capped at 100, and the capped value is what the result reports: 250 becomes
            // 100.
            take = Math.Min(take, 100);
            var news = await _getNews.Get(new GetNews.Query
            {
                ChannelIds = channelIds.ToList(),
                PrincipalID = principalId,
                Skip = skip,
                Take = take,
                IncludeFutureItems = filters.Contains("future"),
                IncludeCurrentItems = filters.Contains("current"),
                IncludeArchivedItems = filters.Contains("archived"),
                ExcludeRead = filters.Contains("unread"),
                ShowOnlyMine = filters.Contains("mine")
            });
            return new PageableResult<ItemDto> { Items = news.Items, TotalCount = news.TotalCount, Skip = skip, Take = take };
        }

        // The current items of the view that the user has not read.
        public object GetUnreadItems(Guid viewId)
        {
            var principalId = _channelSetManager.CurrentPrincipalId();
            // The async query runs on a thread-pool task, and this synchronous method blocks until
            // it finishes.
            return Task.Run(async () =>
            {
                var news = await _getNews.Get(new GetNews.Query
                {
                    ChannelIds = (await AllowedSelected(viewId, principalId)).ToList(),
                    PrincipalID = principalId,
                    IncludeCurrentItems = true,
                    ExcludeRead = true,
                    MaxPageableIds = int.MaxValue
                });
                // MaxPageableIds of int.MaxValue lets ItemIds hold every matching id; Count is the
                // query's total count.
                return new UnreadItemsDto { Count = news.TotalCount, ItemIds = news.PageableIds };
            }).GetAwaiter().GetResult();
        }

        private async Task<IEnumerable<int>> AllowedSelected(Guid viewId, int principalId)
        {
            // The query resolves the view's allowed and selected channels for this principal; only
            // its ChannelIds are used.
            return (await _getAllowedSelectedChannels.Get(new GetAllowedSelectedChannels.Query { ViewId = viewId, PrincipalID = principalId })).ChannelIds;
        }
    }
}
