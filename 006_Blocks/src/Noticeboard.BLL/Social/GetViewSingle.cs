/*
 * Reads the current principal, loads the view through ViewManager and, if the view exists, asks
 * GetAllowedSelectedChannels by view id and stores the ids it returns in SelectedChannelIds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Noticeboard.BLL.Managers;
using Noticeboard.BLL.Objects;
using Noticeboard.BLL.SqlImplementations;

namespace Noticeboard.BLL.Social
{
    // A view in one call: the view with the channels of its set that the current user has selected and may read; null if none.
    public class GetViewSingle
    {
        private readonly ViewManager _viewManager;
        private readonly ChannelSetManager _channelSetManager;
        private readonly GetAllowedSelectedChannels _getAllowedSelectedChannels;

        public GetViewSingle(ViewManager viewManager, ChannelSetManager channelSetManager, GetAllowedSelectedChannels getAllowedSelectedChannels)
        {
            _viewManager = viewManager;
            _channelSetManager = channelSetManager;
            _getAllowedSelectedChannels = getAllowedSelectedChannels;
        }

        public async Task<ViewDto> GetById(Guid viewId)
        {
            // The principal is read even when the view turns out not to exist.
            var principalId = _channelSetManager.CurrentPrincipalId();
            var view = _viewManager.GetView(viewId);
            // A null view is returned as is, and no channel query runs.
            if (view != null)
            {
                // ChannelSetId stays null, so the SQL resolves the set from the view.
                var selected = await _getAllowedSelectedChannels.Get(new GetAllowedSelectedChannels.Query { ViewId = viewId, PrincipalID = principalId });
                // The ids arrive in ascending order from Get.
                view.SelectedChannelIds = selected.ChannelIds.ToList();
            }

            return view;
        }
    }
}
