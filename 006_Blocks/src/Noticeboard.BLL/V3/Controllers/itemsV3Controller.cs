/*
 * Exposes item endpoints over two injected features: GetItems for reads and AddOrUpdateItem for
 * writes. The list and single-item GET actions copy query parameters into GetItems option objects,
 * renaming maxCommentsToGet and maxLikesToGet to commentsToGet and likesToGet, and return whatever
 * the feature produces. POST and PUT both send the body item through the same AddOrUpdateItemAsync
 * call. The only difference between them is the Id each stamps on the item before that call.
 */
using Noticeboard.BLL.V3.Features;
using Noticeboard.BLL.V3.Models;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.WebApiFilters;

namespace Noticeboard.BLL.V3.Controllers
{
    [RoutePrefix("api/meldevia/noticeboard/v3/items")]
    [Description("Noticeboard itemsController")]
    [APIVersion("Noticeboard", "3.0.0.0")]
    public class ItemsV3Controller : ApiController
    {
        private readonly GetItems getItems;
        /// <summary>
        /// Write-side feature shared by AddItem and UpdateItem.
        /// </summary>
        private readonly AddOrUpdateItem addOrUpdateItem;

        public ItemsV3Controller(GetItems getItems, AddOrUpdateItem addOrUpdateItem)
        {
            this.getItems = getItems;
            this.addOrUpdateItem = addOrUpdateItem;
        }

        /// <summary>
        /// Paged list with defaults of skip 0, take 25 and maxTotalCount 100. Comments and likes
        /// are requested only when their maximums are raised above 0. skip, take and maxTotalCount
        /// are forwarded unchanged, with no checks against each other here.
        /// </summary>
        [HttpGet]
        [Route()]
        [EnableSelectExpand(ResponseType = typeof(Item))]
        public async Task<PartialCollection<Item>> GetItems(
            [FromUriAttribute(Name = "filters")] string filters = null,
            [FromUriAttribute(Name = "skip")] int skip = 0,
            [FromUriAttribute(Name = "take")] int take = 25,
            [FromUriAttribute(Name = "searchTerm")] string searchTerm = null,
            [FromUriAttribute(Name = "maxCommentsToGet")] int maxCommentsToGet = 0,
            [FromUriAttribute(Name = "maxLikesToGet")] int maxLikesToGet = 0,
            [FromUriAttribute(Name = "maxTotalCount")] int maxTotalCount = 100,
            [FromUriAttribute(Name = "preferredLanguage")] string preferredLanguage = "",
            [FromUriAttribute(Name = "contentTypes")] string contentTypes = null,
            [FromUriAttribute(Name = "minStartDate")] DateTimeOffset? minStartDate = null,
            [FromUriAttribute(Name = "maxStartDate")] DateTimeOffset? maxStartDate = null,
            [FromUriAttribute(Name = "minEndDate")] DateTimeOffset? minEndDate = null,
            [FromUriAttribute(Name = "maxEndDate")] DateTimeOffset? maxEndDate = null,
            [FromUriAttribute(Name = "authorIds")] string authorIds = null,
            [FromUriAttribute(Name = "channelIds")] string channelIds = null,
            [FromUriAttribute(Name = "select")] string select = null,
            [FromUriAttribute(Name = "expand")] string expand = null)
        {
            // The four date bounds are nullable and stay null when not given; contentTypes,
            // authorIds and channelIds travel as the raw query strings.
            var options = new GetItems.ListOptions
            {
                filters = filters,
                skip = skip,
                take = take,
                searchTerm = searchTerm,
                commentsToGet = maxCommentsToGet,
                likesToGet = maxLikesToGet,
                maxTotalCount = maxTotalCount,
                preferredLanguage = preferredLanguage,
                contentTypes = contentTypes,
                minStartDate = minStartDate,
                maxStartDate = maxStartDate,
                minEndDate = minEndDate,
                maxEndDate = maxEndDate,
                authorIds = authorIds,
                channelIds = channelIds
            };
            return await this.getItems.GetItemsAsync(options);
        }

        /// <summary>
        /// Single item by route id with its own option type: it shares the comment, like and
        /// language settings of the list endpoint but takes none of its filters.
        /// </summary>
        [HttpGet]
        [Route("{id}")]
        [EnableSelectExpand(ResponseType = typeof(Item))]
        public async Task<Item> GetItem(int id,
            [FromUriAttribute(Name = "maxCommentsToGet")] int maxCommentsToGet = 0,
            [FromUriAttribute(Name = "maxLikesToGet")] int maxLikesToGet = 0,
            [FromUriAttribute(Name = "preferredLanguage")] string preferredLanguage = "",
            [FromUriAttribute(Name = "select")] string select = null,
            [FromUriAttribute(Name = "expand")] string expand = null)
        {
            var options = new GetItems.SingleItemOptions
            {
                commentsToGet = maxCommentsToGet,
                likesToGet = maxLikesToGet,
                preferredLanguage = preferredLanguage
            };
            return await this.getItems.GetItemByIdAsync(id, options);
        }

        [HttpPost]
        [Route()]
        [EnableSelectExpand(ResponseType = typeof(Item))]
        public async Task<Item> AddItem(Item item,
            [FromUriAttribute(Name = "select")] string select = null,
            [FromUriAttribute(Name = "expand")] string expand = null)
        {
            // Forcing Id to 0 means a POST never carries a client-chosen id into
            // AddOrUpdateItemAsync; this Id is all that differs from the PUT path.
            item.Id = 0; // reset id...
            var options = new AddOrUpdateItem.Options
            {
                item = item
            };

            return await this.addOrUpdateItem.AddOrUpdateItemAsync(options);
        }

        [HttpPut]
        [Route("{id}")]
        [EnableSelectExpand(ResponseType = typeof(Item))]
        public async Task<Item> UpdateItem(int id, Item item,
            [FromUriAttribute(Name = "select")] string select = null,
            [FromUriAttribute(Name = "expand")] string expand = null)
        {
            // Ids below 1, such as 0 or -5, are rejected before the item is touched; 0 is the
            // value the POST path uses.
            if (id < 1)
            {
                throw new ArgumentException("id not defined");
            }

            // The route id overwrites whatever Id the body holds, so PUT /items/7 with a body Id
            // of 9 is sent on with Id 7.
            item.Id = id; // ensure we want to the item with the right id...
            var options = new AddOrUpdateItem.Options
            {
                item = item,
            };
            return await this.addOrUpdateItem.AddOrUpdateItemAsync(options);
        }
    }
}
