using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Noticeboard.BLL.Objects;
using Noticeboard.BLL.V3.Features;

namespace Noticeboard.BLL.Managers
{
    // The channel tree (channel 1 is the root), as the nodes of the roots with their Childs, or flat.
    public class ChannelManager
    {
        private readonly IPrincipalManager _principalManager;
        private readonly GetChannels _getChannels;
        private readonly GetIsUserNoticeboardAdmin _getIsUserNoticeboardAdmin;
        private readonly ChannelSetManager _channelSetManager;

        public ChannelManager(IPrincipalManager principalManager, GetChannels getChannels, GetIsUserNoticeboardAdmin getIsUserNoticeboardAdmin, ChannelSetManager channelSetManager)
        {
            _principalManager = principalManager;
            _getChannels = getChannels;
            _getIsUserNoticeboardAdmin = getIsUserNoticeboardAdmin;
            _channelSetManager = channelSetManager;
        }

        /// <param name="viewId">the view whose channel set counts (or channelSetId); an unknown view gives no channels</param>
        /// <param name="allChannels">every channel, else the channels of the set and the channels above them</param>
        /// <param name="includeRights">the current user's rights (RightsLevel, CanRead, CanWrite, EditorsCanOnlyEditOwn)</param>
        /// <param name="writableOnly">only what the user may write to (and the channels above it)</param>
        /// <param name="includeSetPrincipals">the principals each channel of the set is mandatory or suggested for</param>
        /// <param name="includeSelection">whether the user has selected the channel in the set (IsSelected, IsMandatory, IsSuggested)</param>
        /// <param name="includeVisibility">IsVisible: a limited channel of the set is seen by its mandatory and suggested principals and admins</param>
        /// <param name="includeContentTypes">the content types of channels that can contain items</param>
        /// <param name="flat">a flat list instead of the tree</param>
        /// <param name="canContainItemsOnly">only channels that can contain items (and, in the tree, the channels above them)</param>
        public List<ChannelDto> GetChannels(Guid? viewId, int? channelSetId, bool allChannels, bool includeRights, bool writableOnly, bool includeSetPrincipals,
            bool includeSelection, bool includeVisibility, bool includeContentTypes, bool flat = false, bool canContainItemsOnly = false)
        {
            using (var db = new MeldeviaContainer())
            {
                var setId = channelSetId ?? (viewId.HasValue ? db.NB_View.Where(v => v.ViewID == viewId.Value).Select(v => (int?)v.ChannelSetID).FirstOrDefault() : null);
                if (viewId.HasValue && !setId.HasValue)
                {
                    return new List<ChannelDto>();
                }

                var personal = includeRights || writableOnly || includeSelection || includeVisibility;
                var principalId = personal ? _channelSetManager.CurrentPrincipalId() : 0;
                var isAdmin = personal && _getIsUserNoticeboardAdmin.ExecuteAsync().GetAwaiter().GetResult();
                var states = setId.HasValue
                    ? ChannelSetManager.GetStates(db, setId.Value, principalId, personal ? _channelSetManager.PrincipalIds(principalId) : new List<int>())
                    : new Dictionary<int, ChannelSetManager.ChannelState>();
                var rights = includeRights || writableOnly ? _getChannels.GetReadableChannelsAsync(db, principalId).GetAwaiter().GetResult().ToDictionary(c => c.Id) : null;
                var contentTypes = includeContentTypes
                    ? db.NB_ContentType.OrderBy(ct => ct.ContentTypeID).ToList().Select(ct => new ContentTypeDto { Id = ct.ContentTypeID, Name = ct.Name, IsActive = ct.Active }).ToList()
                    : null;
                var channels = db.NB_Channel.OrderBy(c => c.ChannelID).ToList();

                var included = new HashSet<int>(allChannels ? channels.Select(c => c.ChannelID) : states.Keys);
                foreach (var id in included.ToList())
                {
                    for (var parent = channels.FirstOrDefault(c => c.ChannelID == id)?.ParentChannelID; parent.HasValue && included.Add(parent.Value);)
                    {
                        parent = channels.First(c => c.ChannelID == parent.Value).ParentChannelID;
                    }
                }

                var nodes = channels.Where(c => included.Contains(c.ChannelID)).Select(c =>
                {
                    var node = new ChannelDto { Id = c.ChannelID, Name = c.Name, ParentId = c.ParentChannelID, CanContainItems = c.CanContainItems };
                    if (rights != null && rights.TryGetValue(c.ChannelID, out var right))
                    {
                        node.RightsLevel = (int)right.RightsLevel;
                        node.CanRead = node.RightsLevel > 0;
                        node.CanWrite = node.RightsLevel > 1;
                        node.EditorsCanOnlyEditOwn = right.EditorsCanOnlyEditOwn;
                    }

                    if (states.TryGetValue(c.ChannelID, out var state))
                    {
                        node.InChannelSet = true;
                        node.IsLimited = state.IsLimited;
                        node.IsVisible = !includeVisibility || state.Visible || isAdmin;
                        if (includeSelection)
                        {
                            node.IsSelected = state.Selected;
                            node.IsMandatory = state.Mandatory;
                            node.IsSuggested = state.Suggested;
                        }
                    }

                    if (contentTypes != null && c.CanContainItems)
                    {
                        node.ContentTypes = contentTypes;
                    }

                    return node;
                }).ToList();
                if (includeSetPrincipals && setId.HasValue)
                {
                    ChannelSetManager.FillPrincipals(db, setId.Value, nodes);
                }

                var roots = new List<ChannelDto>();
                foreach (var node in nodes)
                {
                    var parent = nodes.FirstOrDefault(n => n.Id == node.ParentId);
                    (parent == null ? roots : parent.Childs).Add(node);
                }

                if (writableOnly)
                {
                    roots = ChannelExtensions.Prune(roots, c => c.CanWrite);
                }

                if (canContainItemsOnly)
                {
                    roots = ChannelExtensions.Prune(roots, c => c.CanContainItems);
                }

                if (!flat)
                {
                    return roots;
                }

                var list = roots.Traverse(c => c.Childs).ToList();
                list.ForEach(c => c.Childs = new List<ChannelDto>());
                return list.Where(c => (!writableOnly || c.CanWrite) && (!canContainItemsOnly || c.CanContainItems)).ToList();
            }
        }
    }
}
