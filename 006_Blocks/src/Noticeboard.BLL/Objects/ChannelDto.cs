using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Noticeboard.BLL.Objects
{
    // A node of the channel tree as ChannelManager.GetChannels gives it: the user's rights on it and, for the channel set
    // of a view, whether it is in the set, limited, visible to the user and selected by (mandatory or suggested for) them.
    public class ChannelDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? ParentId { get; set; }
        public List<ChannelDto> Childs { get; set; } = new List<ChannelDto>();
        public bool CanContainItems { get; set; }
        public int RightsLevel { get; set; }
        public bool CanRead { get; set; }
        public bool CanWrite { get; set; }
        public bool EditorsCanOnlyEditOwn { get; set; }
        public bool InChannelSet { get; set; }
        public bool IsLimited { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsSelected { get; set; }
        public bool IsMandatory { get; set; }
        public bool IsSuggested { get; set; }
        public List<PrincipalDto> MandatoryPrincipals { get; set; }
        public List<PrincipalDto> SuggestedPrincipals { get; set; }
        public IEnumerable<ContentTypeDto> ContentTypes { get; set; } = new List<ContentTypeDto>();
    }
}
