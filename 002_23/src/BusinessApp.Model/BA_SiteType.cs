/*
 * A type of site within an instance, whether requests for it need approval, and the settings for
 * creating its sites.
 */
namespace BusinessApp.Model
{
    public class BA_SiteType
    {
        public int Id { get; set; }
        public int InstanceId { get; set; }
        public virtual BA_Instance Instance { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool ApprovalEnabled { get; set; }

        // Repository settings: where and how the SharePoint sites of this type are created.
        public string RepositoryUrl { get; set; }
        public string Template { get; set; }
        /// <summary>
        /// A Windows locale id, such as 1033 for English (United States).
        /// </summary>
        public int Lcid { get; set; }
        public string Prefix { get; set; }
        public bool CreateO365Group { get; set; }
        public bool CreateTeam { get; set; }
        public bool IsPrivate { get; set; }
    }
}
