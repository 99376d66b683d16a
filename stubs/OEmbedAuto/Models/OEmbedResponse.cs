// Stand-in for OEmbedAuto.Models.OEmbedResponse (outside oEmbed library): the oEmbed 1.0 response fields
namespace OEmbedAuto.Models
{
    /// <summary>oEmbed response; property names match the snake_case JSON keys case-insensitively.</summary>
    public class OEmbedResponse
    {
        public string Type { get; set; }
        public string Version { get; set; }
        public string Title { get; set; }
        public string Author_name { get; set; }
        public string Author_url { get; set; }
        public string Provider_name { get; set; }
        public string Provider_url { get; set; }
        public int? Cache_age { get; set; }
        public string Thumbnail_url { get; set; }
        public int? Thumbnail_width { get; set; }
        public int? Thumbnail_height { get; set; }
        public string Url { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public string Html { get; set; }
    }
}
