using System;

namespace BusinessApp.BLL.Queries.Sites
{
    // A principal of a site's role (SitesResult.Principals by PrincipalId), when and by whom added.
    public class RolePrincipalReferenceResult
    {
        public RolePrincipalReferenceResult(RolePrincipalQueryItem item)
        {
            PrincipalId = item.Principal.PrincipalID;
            AddedByPrincipalId = item.AddedBy.PrincipalID;
            Added = item.Added;
        }

        public int PrincipalId { get; set; }
        public int AddedByPrincipalId { get; set; }
        public DateTime Added { get; set; }
    }
}
