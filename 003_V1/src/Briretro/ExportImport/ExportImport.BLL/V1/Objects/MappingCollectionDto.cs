using System.Collections.Generic;

namespace ExportImport.BLL.V1.Objects
{
    // The export/import mappings: each source (e.g. a URL or id of the exporting environment) to its target here.
    public class MappingCollectionDto
    {
        public List<MappingDto> Mappings { get; set; } = new List<MappingDto>();
    }
}
