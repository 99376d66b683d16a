namespace BusinessApp.AppService.V2.Features.Sites
{
    // Holds the command type of ISiteMetadataUpdate (no implementation: nothing calls it).
    public class SiteMetadataUpdate
    {
        /// <summary>
        /// Carries no fields.
        /// </summary>
        public class Command
        {
        }
    }
}
