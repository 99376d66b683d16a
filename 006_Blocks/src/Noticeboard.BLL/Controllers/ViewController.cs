/*
 * Serves view-scoped noticeboard endpoints, with each request keyed by a view Guid. Channel-tree
 * actions load the view's channels from ChannelManager and filter them by rights and visibility.
 * They then drop the single parentless root and return its children as the top level. Item
 * listings go through ItemManager or the SQL GetNews query. The second path first resolves which
 * channels the current principal may see in the view, then narrows to one channel if requested.
 * Personal channel selections go to ChannelSetManager, and view create, read and update go to
 * ViewManager or GetViewSingle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using Noticeboard.BLL.Managers;
using Noticeboard.BLL.Objects;
using Noticeboard.BLL.V3.Features;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.Controllers
{
    [RoutePrefix("api/meldevia/noticeboard/views")]
    public class ViewController : ApiController
    {
        private readonly ChannelManager channelManager;
        private readonly ItemManager itemManager;
        private readonly ChannelSetManager channelSetManager;
        private readonly ViewManager viewManager;
        /// <summary>
        /// Used only by GetViewAsync on the "ny/" route.
        /// </summary>
        private Social.GetViewSingle getView;
        /// <summary>
        /// Used only by GetItems2 to run the paged item query.
        /// </summary>
        private SqlImplementations.GetNews getNews;
        private Briretro.BLL.Managers.PrincipalManager principalManager;
        private SqlImplementations.GetAllowedSelectedChannels getAllowedSelectedChannelIdsForView;
        /// <summary>
        /// Used in GetItemAsync only to check that the item exists before the view-specific load.
        /// </summary>
        private readonly V3.Features.GetItems v3GetItems;

        public ViewController(
            ChannelManager channelManager,
            ItemManager itemManager,
            ChannelSetManager channelSetManager,
            ViewManager viewManager,
            Social.GetViewSingle getView,
            SqlImplementations.GetNews getNews,
            Briretro.BLL.Managers.PrincipalManager principalManager,
            SqlImplementations.GetAllowedSelectedChannels getAllowedSelectedChannelIdsForView,
            GetItems v3GetItems)
        {
            this.channelManager = channelManager;
            this.itemManager = itemManager;
            this.channelSetManager = channelSetManager;
            this.viewManager = viewManager;
            this.getView = getView;
            this.getNews = getNews;
            this.principalManager = principalManager;
            this.getAllowedSelectedChannelIdsForView = getAllowedSelectedChannelIdsForView;
            this.v3GetItems = v3GetItems;
        }


        [HttpGet]
        [Route("{viewId}/AllAvailableChannelsWithContentTypes")]
        public IHttpActionResult AllAvailableChannelsWithContentTypes(Guid viewId)
        {
            List<ContentTypeDto> contenttypes = new List<ContentTypeDto>();
            List<ChannelDto> channels = new List<ChannelDto>();

            // Write-rights filtering runs on the whole tree here, so the result keeps the nodes
            // the caller may both read and write.
            var allChannels = channelManager.GetChannels(viewId, null, true, true, false, false, true, true, true).FilterChannelsByReadRights().FilterChannelsByWriteRights()
                .FilterChannelsByVisibility();

            //since we need to know which channels a user can write to, we 
            //cannot set writeableonly = true in the above method. This means
            // the structure contains more nodes than we need. The user will
            // never be able to write to the root node, so i set it to null.
            if (allChannels.Count > 0)
            {
                // The parentless root's children become the returned top level. Their ParentId is
                // then cleared so clients treat them as roots.
                channels = allChannels.FirstOrDefault(c => !c.ParentId.HasValue).Childs.ToList();
                channels.ForEach(t => t.ParentId = null);

                // Traverse walks the whole subtree through Childs. Active content types are
                // gathered only from channels that can hold items.
                channels.Traverse(t => t.Childs)
                .Where(t => t.CanContainItems)
                .ToList()
                .ForEach(t =>
                {
                    contenttypes.AddRange(t.ContentTypes.Where(ct => ct.IsActive));
                });
            }

            // Several channels can share a content type, so duplicates are removed by Id and the
            // first occurrence is kept.
            contenttypes = contenttypes.DistinctBy(x => x.Id).ToList();
            return Ok(new { contentTypes = contenttypes, channels = channels });
        }

        [HttpGet]
        [Route("{viewId}/allChannelSelections")]
        public IHttpActionResult AllChannelSelections(Guid viewId)
        {
            // Only read rights are applied, so channels the caller cannot write to are kept. The
            // visibility filter is not applied here either.
            var allChannels = channelManager.GetChannels(viewId, null, true, true, false, true, true, false, false).FilterChannelsByReadRights();

            if (allChannels.Any())
            {
                // SingleOrDefault throws if more than one channel has no parent, so the loaded
                // tree must have exactly one root.
                allChannels = allChannels.SingleOrDefault(c => !c.ParentId.HasValue).Childs;
                allChannels.ToList().ForEach(t => t.ParentId = null);
            }

            return Ok(allChannels);
        }

        [HttpPost]
        [Route]
        public IHttpActionResult CreateView(ViewDto view)
        {
            view?.DeviceIdentifier?.Equals("webpart", StringComparison.InvariantCulture);
            return Ok(viewManager.CreateView(view));
        }

        [HttpGet]
        [Route("{viewId}/items/{itemId:int}")]
        public async Task<IHttpActionResult> GetItemAsync(Guid viewId, int itemId)
        {
            // Comments and likes are requested as zero because the result is used only to test
            // whether the item exists.
            var v3Item = await v3GetItems.GetItemByIdAsync(itemId, new GetItems.SingleItemOptions { commentsToGet = 0, likesToGet = 0 });

            // A missing item still answers 200 OK, with a notfound flag in the body rather than an
            // HTTP 404.
            if (v3Item == null) {
                return Ok(new { notfound = true });
            }

            var item = await itemManager.GetItemAsync(viewId, itemId);

            // An item the view exposes through no channel is reported as notfound, the same as a
            // missing item.
            if(item.Channels.Any()) {
                return Ok(new { item, allowed = true });
            }

            return Ok(new { notfound = true });
        }

        [HttpGet]
        [Route("{viewId}/items/{*filters}")]
        public async Task<PageableResult<ItemDto>> GetItems(Guid viewId, string filters, [FromUri(Name = "$skip")] int skip = 0,
            [FromUri(Name = "$take")] int take = 100)
        {
            // Take is capped at 100, but skip is passed through without a bound.
            if (take > 100)
                take = 100;
            filters = filters ?? "";

            // Each flag is a case-insensitive substring test on the whole filter path. For
            // example, "Current/Unread" sets includeCurrentItems and excludeRead and leaves the
            // other three false.
            bool includeFutureItems = filters.ToLower().Contains("future"),
                includeCurrentItems = filters.ToLower().Contains("current"),
                includeArchivedItems = filters.ToLower().Contains("archived"),
                excludeRead = filters.ToLower().Contains("unread"),
                showOnlyMine = filters.ToLower().Contains("mine");

            return await itemManager.GetItems(viewId, take, skip, includeFutureItems, includeCurrentItems, includeArchivedItems, excludeRead, showOnlyMine);
        }

        /// <summary>
        /// Adds a name-to-long Timing map to the GetNews result. It is initialised empty, so it is
        /// never null on a new instance.
        /// </summary>
        public class TimedResult : SqlImplementations.GetNews.Result
        {
            public Dictionary<string, long> Timing { get; set; } = new Dictionary<string, long>();
        }

        [HttpGet]
        [Route("{viewId}/items2/{*filters}")]
        public async Task<SqlImplementations.GetNews.Result> GetItems2(Guid viewId, string filters, [FromUri(Name = "$skip")] int skip = 0,
            [FromUri(Name = "$take")] int take = 100, [FromUri(Name = "$maxPageableIds")] int maxPageableIds = 200, [FromUri(Name = "$channelId")] int channelId = 0)
        {            
            if (take > 100)
                take = 100;
            filters = filters ?? "";

            var principalID = principalManager.GetCurrentPrincipal().PrincipalID;
            
            // Resolves the channels this principal has selected and may see in the view. These
            // bound every query below.
            var allowedSelectedChannels = await getAllowedSelectedChannelIdsForView.Get(new SqlImplementations.GetAllowedSelectedChannels.Query { PrincipalID = principalID, ViewId = viewId });
            // The result is a nullable bool. It is true only when a positive channelId appears in
            // the allowed list, and null when the lookup or its ChannelIds is null.
            var channelIdIsSelected = channelId > 0 ? allowedSelectedChannels?.ChannelIds?.ToList()?.Contains(channelId) : false;

            return await getNews.Get(new SqlImplementations.GetNews.Query
            {
                // channel filter                
                ChannelIds = channelIdIsSelected == true ? new List<int> { channelId } : allowedSelectedChannels?.ChannelIds?.ToList() ?? new List<int>(),

                // permissions
                PrincipalID = principalID,

                // paging
                Skip = skip,
                Take = take,

                // more filters
                IncludeFutureItems = filters.ToLower().Contains("future"),
                IncludeCurrentItems = filters.ToLower().Contains("current"),
                IncludeArchivedItems = filters.ToLower().Contains("archived"),
                ExcludeRead = filters.ToLower().Contains("unread"),
                ShowOnlyMine = filters.ToLower().Contains("mine"),
                MaxPageableIds = maxPageableIds,
            });
        }


        /// <summary>
        /// Web API attribute routing ranks literal segments ahead of catch-all parameters, so
        /// "items/unread" reaches this action rather than GetItems.
        /// </summary>
        [HttpGet]
        [Route("{viewId}/items/unread")]
        public IHttpActionResult GetUnreadItems(Guid viewId)
        {
            var items = itemManager.GetUnreadItems(viewId);
            return Ok(items);
        }

        [HttpGet]
        [Route("{viewId}")]
        public IHttpActionResult GetView(Guid viewId)
        {
            var view = viewManager.GetView(viewId);
            return Ok(view);
        }

        /// <summary>
        /// Loads the view through GetViewSingle asynchronously instead of through ViewManager as
        /// GetView does.
        /// </summary>
        [HttpGet]
        [Route("ny/{viewId}")]
        public async Task<IHttpActionResult> GetViewAsync(Guid viewId)
        {
            var view = await getView.GetById(viewId);
            return Ok(view);
        }

        [HttpGet]
        [Route("{viewId}/MyChannelSelection")]
        public IHttpActionResult MyChannelsSelection(Guid viewId)
        {
            // Read rights and visibility are applied but write rights are not, so this returns
            // every visible channel the caller can read.
            var allChannels = channelManager.GetChannels(viewId, null, false, true, false, false, true, true, false).FilterChannelsByReadRights()
                .FilterChannelsByVisibility();
            if (allChannels.Any())
            {
                allChannels = allChannels.SingleOrDefault(c => !c.ParentId.HasValue).Childs;
                allChannels.ToList().ForEach(t => t.ParentId = null);
            }
            return Ok(allChannels);
        }

        [HttpDelete]
        [Route("{viewId}/MyChannelSelection")]
        public IHttpActionResult RemoveMyChannelSelection(Guid viewId, int channelId)
        {
            channelSetManager.RemovePersonalSelection(viewId, channelId);
            return Ok(true);
        }

        [HttpPost]
        [Route("{viewId}/MyChannelSelection")]
        public IHttpActionResult SetMyChannelSelection(Guid viewId, int channelId)
        {
            channelSetManager.AddPersonalSelection(viewId, channelId);
            return Ok(true);
        }

        [HttpPost]
        [Route("{viewId}/MyChannelSelection")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IHttpActionResult UpdateMyChannelSelection(Guid viewId, List<int> channelIds)
        {
            channelSetManager.UpdatePersonalSelection(viewId, channelIds);
            return Ok();
        }

        [HttpPut]
        [Route]
        public IHttpActionResult UpdateView(ViewDto view)
        {
            view?.DeviceIdentifier?.ToLower().Equals("webpart", StringComparison.InvariantCulture);
            return Ok(viewManager.UpdateView(view));
        }
    }
}
