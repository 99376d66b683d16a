/*
 * A title and ID with an integer Amount and a channel name.
 */
namespace Noticeboard.BLL.Objects
{
    public class NewsInsights
    {
        public string Title { get; set; }
        public int ID { get; set; }
        public int Amount { get; set; }
        public string Channel { get; set; }
    }
}
