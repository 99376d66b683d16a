using System;

namespace BusinessApp.BLL.Queries.Sites
{
    // A row of a site's role principal: the site (Id), the role, the principal and who added it (CreatedBy*).
    public class RoleQueryItem
    {
        public int Id { get; set; }
        public int RepositoryConfigRoleId { get; set; }
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public int PrincipalID { get; set; }
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public Guid? GroupId { get; set; }
        public int Type { get; set; }
        public Guid? CreatedByGroupId { get; set; }
        public int CreatedByPrincipalID { get; set; }
        public string CreatedByDisplayName { get; set; }
        public string CreatedByLoginName { get; set; }
        public int CreatedByType { get; set; }
        public string CreatedByEmail { get; set; }
    }
}
