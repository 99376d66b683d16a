/*
 * A metadata field definition in the result, built from one site value row by copying that row's
 * definition fields.
 */
namespace BusinessApp.BLL.Queries.Sites
{
    public class MetadataDefinitionResult
    {
        /// <summary>
        /// Copies only id, name, type, required and definition; the hide flags are dropped, and
        /// IsSitetypeMetadata and InstanceId are left at false and 0 here. item and its
        /// MetadataDefinition must not be null.
        /// </summary>
        public MetadataDefinitionResult(MetadataResultItem item)
        {
            Id = item.MetadataDefinition.Id;
            Name = item.MetadataDefinition.Name;
            Type = item.MetadataDefinition.Type;
            Required = item.MetadataDefinition.Required;
            Definition = item.MetadataDefinition.Definition;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool Required { get; set; }
        public string Definition { get; set; }

        // The field is the site type's own, not a copy of an instance field.
        public bool IsSitetypeMetadata { get; set; }
        public int InstanceId { get; set; }
    }
}
