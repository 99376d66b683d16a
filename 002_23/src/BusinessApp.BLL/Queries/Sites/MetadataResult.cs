/*
 * A site's value of one metadata field, built from a query row; the definition is kept only as its
 * id.
 */
using System;

namespace BusinessApp.BLL.Queries.Sites
{
    // A site's value of a metadata field (MetadataDefinitionResult by DefinitionId).
    public class MetadataResult
    {
        /// <summary>
        /// item.MetadataDefinition must be set, since its Id becomes DefinitionId.
        /// </summary>
        public MetadataResult(MetadataResultItem item)
        {
            Id = item.Id;
            DefinitionId = item.MetadataDefinition.Id;
            Value = item.Value;
            DateValue = item.DateValue;
        }

        public int Id { get; set; }
        public int DefinitionId { get; set; }
        public object Value { get; set; }
        public DateTimeOffset DateValue { get; set; }
    }
}
