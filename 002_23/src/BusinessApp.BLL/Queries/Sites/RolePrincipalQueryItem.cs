/*
 * A principal in a site role, rebuilt from a flat RoleQueryItem row into two principal objects:
 * the member and whoever added it.
 */
using System;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;

namespace BusinessApp.BLL.Queries.Sites
{
    public class RolePrincipalQueryItem
    {
        public RolePrincipalQueryItem(RoleQueryItem row)
        {
            // The integer Type columns are cast straight to PrincipalType, so an unknown number
            // passes as an unnamed enum value.
            Principal = new PrincipalDto(row.PrincipalID, row.LoginName, row.DisplayName, row.Email, row.GroupId, (PrincipalType)row.Type);
            AddedBy = new PrincipalDto(row.CreatedByPrincipalID, row.CreatedByLoginName, row.CreatedByDisplayName, row.CreatedByEmail, row.CreatedByGroupId, (PrincipalType)row.CreatedByType);
            Added = row.Created;
        }

        public PrincipalDto Principal { get; set; }
        public PrincipalDto AddedBy { get; set; }
        public DateTime Added { get; set; }
    }
}
