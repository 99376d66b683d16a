namespace Noticeboard.BLL.V3.Models
{
    // A channel with its place in the channel tree and the number of its items that match the request's item filters.
    public class ChannelDetailed : Channel
    {
        public int? ParentId { get; set; }
        public bool CanContainItems { get; set; }
        public int ItemCount { get; set; }
    }
}
