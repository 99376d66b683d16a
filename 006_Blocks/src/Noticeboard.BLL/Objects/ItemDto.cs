using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Noticeboard.BLL.V3.Models;

namespace Noticeboard.BLL.Objects
{
    // An item as the views list it; Channels are those of its channels that the user reads in the view.
    public class ItemDto
    {
        public int Id { get; set; }
        public string Heading { get; set; }
        public string Summary { get; set; }
        public string Content { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public JToken ExtendedProperties { get; set; }
        public string ContentType { get; set; }
        public User Author { get; set; }
        public bool IsRead { get; set; }
        public IEnumerable<ChannelDto> Channels { get; set; } = new List<ChannelDto>();
    }
}
