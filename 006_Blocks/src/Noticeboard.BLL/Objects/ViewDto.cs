using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Noticeboard.BLL.Objects
{
    // A noticeboard view. Created with ChannelSetId 0, it gets a new channel set of ChannelIds; SelectedChannelIds are the
    // channels of the set the current user has selected and may read (filled by Social.GetViewSingle).
    public class ViewDto
    {
        public Guid ViewId { get; set; }
        public string Name { get; set; }
        public string DeviceIdentifier { get; set; }
        public int ChannelSetId { get; set; }
        public List<int> ChannelIds { get; set; }
        public JToken Settings { get; set; }
        public List<int> SelectedChannelIds { get; set; }
    }
}
