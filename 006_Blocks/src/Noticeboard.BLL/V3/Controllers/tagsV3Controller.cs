/*
 * Returns the terms of one term set as Tag objects. It hands a client context from the injected
 * factory, together with the termSetId from the route, to the static GetAllTags.GetByTermSetId
 * helper.
 */
using Noticeboard.BLL.V3.Features;
using Noticeboard.BLL.V3.Models;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.WebApiFilters;

namespace Noticeboard.BLL.V3.Controllers
{
    [RoutePrefix("api/meldevia/noticeboard/v3/tags")]
    [Description("Noticeboard tagsController")]
    [APIVersion("Noticeboard", "3.0.0.0")]
    public class TagsV3Controller : ApiController
    {
        private readonly Briretro.BLL.Factories.ISharepointContextFactory _sharepointContextFactory;
        private readonly ICacheManager _cacheManager;

        public TagsV3Controller(Briretro.BLL.Factories.ISharepointContextFactory sharepointContextFactory, ICacheManager cacheManager)
        {
            _sharepointContextFactory = sharepointContextFactory;
            _cacheManager = cacheManager;
        }


        [HttpGet]
        [Route("{termSetId}")]
        [EnableSelectExpand(ResponseType = typeof(Tag))]
        public List<Tag> GetFlattenedTermsWithLabelsByTermSetId(string termSetId)
        {
            // A client context is obtained on each request and handed straight to the helper with
            // the raw route value.
            return GetAllTags.GetByTermSetId(_sharepointContextFactory.GetClientContext(), termSetId);
        }
    }
}
