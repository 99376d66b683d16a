using System;
using Briretro.DAL.EF.DAL;

namespace BusinessApp.BLL.Objects
{
    public class SiteRolePrincipalDto
    {
        // The principal's id (Principal.PrincipalID); a new principal is named by LoginName.
        public int Id { get; set; }
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public Guid? GroupId { get; set; }
        public PrincipalType Type { get; set; }
        public DateTime? Added { get; set; }
        public int? AddedByPrincipalId { get; set; }
    }
}
