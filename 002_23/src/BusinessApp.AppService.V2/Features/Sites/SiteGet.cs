namespace BusinessApp.AppService.V2.Features.Sites
{
    // Holds the query type of ISiteGet (no implementation: nothing calls it).
    public class SiteGet
    {
        /// <summary>
        /// Carries no fields.
        /// </summary>
        public class Query
        {
        }
    }
}
