/*
 * One metadata value row of the site query, holding a date or an object value and its definition.
 */
using System;

namespace BusinessApp.BLL.Queries.Sites
{
    public class MetadataResultItem
    {
        public int Id { get; set; }
        public DateTimeOffset DateValue { get; set; }
        public object Value { get; set; }
        public MetadataDefinitionQueryItem MetadataDefinition { get; set; }
    }
}
