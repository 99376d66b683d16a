/*
 * A site collection, known only by its URL.
 */
namespace Briretro.BLL.Objects
{
    public class SiteCollectionDto
    {
        public string Url { get; set; }
    }
}
