/*
 * Runs an oEmbed lookup for a URL through OEmbedRequester and returns the embed only when its Type
 * is "video". A missing result, or any other type such as a photo, comes back as null. A null or
 * empty url fails with ArgumentNullException before any request is made.
 */
using Noticeboard.BLL.V3.Features;
using Noticeboard.BLL.V3.Models;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Net.Http;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.WebApiFilters;
using OEmbedAuto.Models;
using OEmbedAuto;

namespace Noticeboard.BLL.V3.Controllers
{
    [RoutePrefix("api/meldevia/noticeboard/v3/oembed")]
    [Description("Noticeboard oEmbedController")]
    [APIVersion("Noticeboard", "3.0.0.0")]
    public class OEmbedV3Controller : ApiController
    {

        [HttpGet]
        [Route()]
        [EnableSelectExpand(ResponseType = typeof(OEmbedResponse))]
        public async Task<OEmbedResponse> oembed([FromUriAttribute(Name = "url")] string url, [FromUriAttribute(Name = "maxWidth")] int? maxWidth = null, [FromUriAttribute(Name = "maxHeight")] int? maxHeight = null)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }
            // A new requester is created per call, and maxWidth and maxHeight pass through
            // unchanged, null when omitted.
            var result = await new OEmbedRequester().GetEmbed(url, true, maxWidth, maxHeight);
            if (result == null || result.Type != "video")
            {
                return null;
            }
            return result;

        }
    }
}
