/*
 * Identifies one page version by list, id and version, with its host and web URLs.
 */
namespace Manual.Objects
{
    public class ManualDto
    {
        public string PageListId { get; set; }
        public string PageId { get; set; }
        public string PageVersion { get; set; }
        public string SPHostUrl { get; set; }
        public string WebServerRelativeUrl { get; set; }
    }
}
