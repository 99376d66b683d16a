/*
 * Mirrors an oEmbed response for one URL: title, description, author and provider with their URLs,
 * thumbnail, embeddable markup and LinkType.
 */
namespace Briretro.BLL.Objects.Social
{
    // What an oEmbed provider tells about a link.
    public class LinkMetadataDto
    {
        public string Url { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public string AuthorUrl { get; set; }
        public string Provider { get; set; }
        public string ProviderUrl { get; set; }
        public string ThumbnailUrl { get; set; }
        public string EmbedContent { get; set; }
        /// <summary>
        /// Link, the enum's zero value, is what an unset Type holds.
        /// </summary>
        public LinkType Type { get; set; }
    }
}
