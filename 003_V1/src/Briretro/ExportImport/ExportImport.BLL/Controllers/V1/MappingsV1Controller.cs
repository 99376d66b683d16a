/*
 * Exposes the mapping collection over HTTP: GET returns what the injected mappings manager
 * reports, and POST hands the posted collection to that manager and answers 200 OK. The
 * class-level attribute requires the Developer role for both actions unless the database is not
 * the current application's. TreeNode is a plain recursive shape holding a label, a path and a
 * child list.
 */
using ExportImport.BLL.Controllers.Attributes;
using ExportImport.BLL.Managers;
using ExportImport.BLL.V1.Objects;
using System.Collections.Generic;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Objects;

namespace ExportImport.BLL.Controllers.V1
{
    public class TreeNode
    {
        public string Label;

        public string Path;

        public List<TreeNode> Children;
    }

    [MeldeviaAdminsOnlyOrMergedDatabase(MeldeviaRole.Developer)]
    [RoutePrefix("api/meldevia/exportimport/{version}/mappings")]
    [APIVersion("ExportImport", "1.0.0.0")]
    public class MappingsV1Controller : ApiController
    {
        private readonly MappingsManager _mappingsManager;

        public MappingsV1Controller(MappingsManager mappingsManager)
        {
            _mappingsManager = mappingsManager;
        }

        [HttpGet]
        [Route]
        public MappingCollectionDto Get()
        {
            return _mappingsManager.GetMappings();
        }

        [HttpPost]
        [Route]
        public IHttpActionResult Update(MappingCollectionDto updateDto)
        { 
            // An exception thrown by the manager propagates out of the action, so Ok() is reached
            // only after the update returns normally.
            _mappingsManager.UpdateMappings(updateDto);

            return Ok();
        }
    }
}
