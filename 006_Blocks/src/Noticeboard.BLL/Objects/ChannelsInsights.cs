/*
 * A channel name paired with an integer Amount.
 */
namespace Noticeboard.BLL.Objects
{
    public class ChannelsInsights
    {
        public string Channel { get; set; }
        public int Amount { get; set; }
    }
}
