/*
 * Pairs a metadata field definition with the value given for it.
 */
namespace BusinessApp.BLL.Objects
{
    public class MetadataDto
    {
        public MetadataDefinitionDto MetadataDefinition { get; set; }
        public string Value { get; set; }
    }
}
