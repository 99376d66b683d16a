/*
 * Contract for the sites of an instance, most of them addressed by the SharePoint web id. It
 * covers listing the sites the user can reach by status, deleting by URL or id, reading and
 * changing role memberships, and reading and setting metadata. applyToWeb defaults to true.
 * GetMetadataForSharePointWebId also returns the site's name, type id and status through out
 * parameters.
 */
using System;
using System.Collections.Generic;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;

namespace BusinessApp.BLL.Managers
{
    public interface ISiteManager
    {
        IEnumerable<SiteDto> GetWhereUserHasAccess(int instanceId, SiteStatus status);
        BA_Site GetSiteById(Guid sharePointSiteId);
        void DeleteByUrl(string url);
        void Delete(int siteId);
        IEnumerable<SiteRoleDto> GetUsers(Guid sharePointSiteId, string spHostUrl);
        void AddUsersToRole(Guid sharePointSiteId, int roleId, SiteRolePrincipalDto principal, bool applyToWeb = true);
        void RemoveUserFromRole(Guid sharePointSiteId, int roleId, SiteRolePrincipalDto principal, bool applyToWeb = true);
        IEnumerable<MetadataDto> GetMetadataForSharePointWebId(Guid sharePointSiteId, out string siteName, out int siteTypeId, out SiteStatus siteStatus);
        IEnumerable<MetadataDefinitionDto> GetMetadataSchema(Guid sharePointSiteId);
        bool AddSiteMetadata(Guid sharePointSiteId, IEnumerable<MetadataDto> metadata);
        void UpdateSiteMetadata(BA_Site site, string metadataInternalName, object value);
    }
}
