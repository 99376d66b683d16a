/*
 * A row count paired with data of any shape.
 */
namespace Noticeboard.BLL.Objects
{
    public class InsightsResult
    {
        public int NumberOfRows { get; set; }
        public object Data { get; set; }
    }
}
