/*
 * An item's kind; MetaData holds the type's parsed extended properties.
 */
namespace Noticeboard.BLL.V3.Models
{
    public class ContentType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public object MetaData { get; set; }
        public bool Active { get; set; }
    }
}
