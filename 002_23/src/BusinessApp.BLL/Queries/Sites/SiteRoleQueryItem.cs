/*
 * A role as read for one site, with its display settings and the principals in it; RoleResult and
 * RoleReferenceResult are built from it.
 */
using System.Collections.Generic;

namespace BusinessApp.BLL.Queries.Sites
{
    public class SiteRoleQueryItem
    {
        public SiteRoleQueryItem()
        {
        }

        /// <summary>
        /// Sets the eight given fields only; SortOrder, the two own-role flags and RolePrincipals
        /// keep their defaults of 0, false and null.
        /// </summary>
        public SiteRoleQueryItem(int id, string name, bool allowMultiple, string allowedPrincipalTypes, string internalName, bool hideOnDisplayForm, bool hideOnNewForm, bool hideOnEditForm)
        {
            Id = id;
            Name = name;
            AllowMultiple = allowMultiple;
            AllowedPrincipalTypes = allowedPrincipalTypes;
            InternalName = internalName;
            HideOnDisplayForm = hideOnDisplayForm;
            HideOnNewForm = hideOnNewForm;
            HideOnEditForm = hideOnEditForm;
        }

        public int Id { get; set; }
        public string Name { get; set; }

        // "all", "groups" or "users".
        public string AllowedPrincipalTypes { get; set; }
        public bool AllowMultiple { get; set; }
        public string InternalName { get; set; }
        public bool HideOnDisplayForm { get; set; }
        public bool HideOnEditForm { get; set; }
        public bool HideOnNewForm { get; set; }
        public int SortOrder { get; set; }
        public bool CanAddToOwnRole { get; set; }
        public bool CanRemoveFromOwnRole { get; set; }
        /// <summary>
        /// Not initialised, so it is null unless set; code reading it must allow for that.
        /// </summary>
        public List<RolePrincipalQueryItem> RolePrincipals { get; set; }
    }
}
