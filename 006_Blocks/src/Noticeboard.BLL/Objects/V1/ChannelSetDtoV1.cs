using System.Collections.Generic;

namespace Noticeboard.BLL.Objects.V1
{
    // A channel set: created from Name and ChannelIds; read with its Channels (limited flag, mandatory and suggested principals).
    public class ChannelSetDtoV1
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<int> ChannelIds { get; set; }
        public List<ChannelDto> Channels { get; set; }
    }
}
