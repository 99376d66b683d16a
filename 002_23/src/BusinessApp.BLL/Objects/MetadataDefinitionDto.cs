/*
 * Describes one metadata field; SiteTypeManager.Validate needs a name and a Type from
 * MetadataTypes, and InstanceDefinitionId links a copy to its instance field.
 */
namespace BusinessApp.BLL.Objects
{
    public class MetadataDefinitionDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public bool Required { get; set; }
        public int SortOrder { get; set; }
        public string Options { get; set; }
        public int? InstanceDefinitionId { get; set; }
    }
}
