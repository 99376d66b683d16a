/*
 * A channel as the current user sees it: id, name, that user's rights level, and whether writers
 * may edit only their own items.
 */
namespace Noticeboard.BLL.V3.Models
{
    public class Channel
    {
        public enum ChannelRightsLevel
        {
            None = 0,
            Read = 1,
            Write = 2
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public ChannelRightsLevel RightsLevel { get; set; }
        public bool EditorsCanOnlyEditOwn { get; set; }
    }
}
