/*
 * Describes a site type as offered on the new site form, with approval and readiness flags.
 */
namespace BusinessApp.BLL.Objects
{
    public class NewSiteFormSiteTypeDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool ApprovalEnabled { get; set; }
        public bool IsReadyForCreation { get; set; }
    }
}
