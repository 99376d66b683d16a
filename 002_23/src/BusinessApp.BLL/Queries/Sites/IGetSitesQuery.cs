using System;
using BusinessApp.Model;

namespace BusinessApp.BLL.Queries.Sites
{
    // The sites of an instance in the V1 result shape (sites, roles, principals and metadata definitions apart).
    public interface IGetSitesQuery
    {
        SitesResult GetSites(int instanceId, SiteStatus status, int principalId, int currentPrincipalId, int siteTypeId, int skip, int take, bool onlyWherePrincipalHasRole);
        SitesResult GetSite(Guid sharePointWebId);
    }
}
