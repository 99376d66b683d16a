/*
 * A metadata field definition as read by the site query, with per-form hide flags;
 * MetadataResultItem carries it and MetadataDefinitionResult copies part of it.
 */
namespace BusinessApp.BLL.Queries.Sites
{
    public class MetadataDefinitionQueryItem
    {
        public int Id { get; set; }
        public string Definition { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public bool Required { get; set; }
        public bool HideOnDisplayForm { get; set; }
        public bool HideOnEditForm { get; set; }
        public bool HideOnNewForm { get; set; }
    }
}
