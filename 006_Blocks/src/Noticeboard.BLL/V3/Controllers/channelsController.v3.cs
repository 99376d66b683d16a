/*
 * Serves channel endpoints by copying query parameters into a GetChannels.Options object and
 * awaiting the injected GetChannels feature. The list route forwards filters, itemSearchTerm and
 * channelSearchTerm. The single-channel route forwards only filters and itemSearchTerm along with
 * the route id, so a channelSearchTerm in its query has no effect. Results come back as
 * ChannelDetailed objects with no further processing in this controller.
 */
using Noticeboard.BLL.V3.Features.Factories;
using Noticeboard.BLL.V3.Features.Helpers;
using Noticeboard.BLL.V3.Features.Permissions;
using Noticeboard.BLL.V3.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.WebApiFilters;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.SharePoint.Client.Search.Query;
using Noticeboard.BLL.V3.Features;

namespace Noticeboard.BLL.V3.Controllers
{
    [RoutePrefix("api/meldevia/noticeboard/v3/channels")]
    [Description("Noticeboard channelsController")]
    [APIVersion("Noticeboard", "3.0.0.0")]
    public class ChannelV3Controller : ApiController
    {
        /// <summary>
        /// Both actions call this one feature; the controller adds nothing beyond building options.
        /// </summary>
        private readonly GetChannels getChannels;

        public ChannelV3Controller(GetChannels getChannels)
        {
            this.getChannels = getChannels;
        }
        [HttpGet]
        [Route()]
        [EnableSelectExpand(ResponseType = typeof(ChannelDetailed))]
        public async Task<List<ChannelDetailed>> GetChannels([FromUriAttribute(Name = "filters")] string filters = null, [FromUriAttribute(Name = "itemSearchTerm")] string itemSearchTerm = null, [FromUriAttribute(Name = "channelSearchTerm")] string channelSearchTerm = null, [FromUriAttribute(Name = "select")] string select = null, [FromUriAttribute(Name = "expand")] string expand = null)
        {

            // Fields left out of the initializer keep their defaults, so absent query parameters
            // arrive as null.
            var options = new GetChannels.Options
            {
                filters = filters,
                itemSearchTerm = itemSearchTerm,
                channelSearchTerm = channelSearchTerm,
            };
            return await this.getChannels.GetChannelsAsync(options);
        }

        [HttpGet]
        [Route("{id}")]
        [EnableSelectExpand(ResponseType = typeof(ChannelDetailed))]
        public async Task<ChannelDetailed> GetChannel(int id, [FromUriAttribute(Name = "filters")] string filters = null, [FromUriAttribute(Name = "itemSearchTerm")] string itemSearchTerm = null, [FromUriAttribute(Name = "select")] string select = null, [FromUriAttribute(Name = "expand")] string expand = null)
        {

            // No channelSearchTerm is set here: the channel is picked by id, and only filters and
            // itemSearchTerm are carried along.
            var options = new GetChannels.Options
            {
                filters = filters,
                itemSearchTerm = itemSearchTerm
            };
            return await this.getChannels.GetChannelAsync(id, options);
        }

    }
}
