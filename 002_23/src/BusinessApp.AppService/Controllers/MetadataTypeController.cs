/*
 * Serves a fixed list of ten metadata field type names, built in code rather than read from
 * storage.
 */
using System.Collections.Generic;
using System.Web.Http;

namespace BusinessApp.AppService.Controllers
{
    [RoutePrefix("api/meldevia/BusinessApp/MetadataTypes")]
    public class MetadataTypeController : ApiController
    {
        [Route]
        [HttpGet]
        public IEnumerable<string> Get()
        {
            return new[] { "text", "textarea", "checkbox", "imagepicker", "datetime", "email", "number", "radio", "select", "taxonomy" };
        }
    }
}
