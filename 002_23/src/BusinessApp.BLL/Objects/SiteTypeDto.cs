/*
 * Carries a site type's fields; UpdateSiteType takes only Name, Description and ApprovalEnabled
 * from it.
 */
namespace BusinessApp.BLL.Objects
{
    public class SiteTypeDto
    {
        public int Id { get; set; }
        public int InstanceId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool ApprovalEnabled { get; set; }
    }
}
