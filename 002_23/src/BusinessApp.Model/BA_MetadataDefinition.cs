using System.ComponentModel.DataAnnotations.Schema;

namespace BusinessApp.Model
{
    // A metadata field of an instance (InstanceId) or of a site type (SiteTypeId); a site type's copy of an
    // instance definition names it in InstanceDefinitionId.
    public class BA_MetadataDefinition
    {
        public int Id { get; set; }

        [Column("Instance_Id")]
        public int? InstanceId { get; set; }

        [Column("SiteType_Id")]
        public int? SiteTypeId { get; set; }

        [Column("InstanceDefinition_Id")]
        public int? InstanceDefinitionId { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public bool Required { get; set; }
        public int SortOrder { get; set; }
        public string Options { get; set; }
    }
}
