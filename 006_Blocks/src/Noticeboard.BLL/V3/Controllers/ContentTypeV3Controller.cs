/*
 * Serves read-only content type endpoints by handing each GET request to the injected
 * GetContentTypes feature and returning its result unchanged. The list route turns the
 * includeInactive query flag, false when omitted, into a GetContentTypes.Options object. The
 * single route passes the route id straight through.
 */
using Noticeboard.BLL.V3.Features;
using Noticeboard.BLL.V3.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.WebApiFilters;

namespace Noticeboard.BLL.V3.Controllers
{
    [RoutePrefix("api/meldevia/noticeboard/v3/contenttypes")]
    [Description("Noticeboard ContenttypeController")]
    [APIVersion("Noticeboard", "3.0.0.0")]
    public class ContentTypeV3Controller : ApiController
    {

        /// <summary>
        /// Feature object that does every lookup; the controller only builds its input.
        /// </summary>
        private readonly GetContentTypes getContentTypes;


        public ContentTypeV3Controller(GetContentTypes getContentTypes)
        {
            this.getContentTypes = getContentTypes;
        }

        [HttpGet]
        [Route()]
        [EnableSelectExpand(ResponseType = typeof(ContentType))]
        public async Task<List<ContentType>> GetContentTypes([FromUriAttribute(Name = "includeInactive")] bool includeInactive = false, [FromUriAttribute(Name = "select")] string select = null, [FromUriAttribute(Name = "expand")] string expand = null)
        {

            var options = new GetContentTypes.Options
            {
                includeInactive = includeInactive
            };
            return await this.getContentTypes.GetContentTypesAsync(options);
        }

        [HttpGet]
        [Route("{id}")]
        [EnableSelectExpand(ResponseType = typeof(ContentType))]
        public async Task<ContentType> GetContentType(int id, [FromUriAttribute(Name = "select")] string select = null, [FromUriAttribute(Name = "expand")] string expand = null)
        {
            // The route id is passed as-is, with no range check here, unlike the item update
            // endpoint.
            return await this.getContentTypes.GetContentTypeAsync(id);
        }
    }
}
