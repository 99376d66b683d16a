/*
 * One source-to-target pair of the export/import mappings.
 */
namespace ExportImport.BLL.V1.Objects
{
    public class MappingDto
    {
        public string Source { get; set; }
        public string Target { get; set; }
    }
}
