/*
 * One site's stored value of one metadata definition, kept as text whatever the field's type.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BusinessApp.Model
{
    public class BA_SiteMetadata
    {
        public int Id { get; set; }

        [Column("Site_Id")]
        public int SiteId { get; set; }

        [Column("MetadataDefinition_Id")]
        public int MetadataDefinitionId { get; set; }
        public string Value { get; set; }
    }
}
