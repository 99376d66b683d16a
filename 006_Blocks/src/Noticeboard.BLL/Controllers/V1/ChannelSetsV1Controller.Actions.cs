/*
 * Every action hands its work to Run or RunAsync, which wrap the returned object in a ResultsDtoV1
 * and turn argument, access and invalid-operation exceptions into a failed answer. Reads on a
 * set's channels go through Channels, which filters ChannelManager's flat list down to channels in
 * the set that the user reads and sees. Each change goes to ChannelSetManager first, and the
 * action then returns the changed channel through SetChannel, which reads it from the set itself.
 * GetItems takes its channels from GetAllowedSelectedChannels, while GetChannelItems takes one
 * channel that the user sees.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Objects;
using Briretro.BLL.Objects.V1;
using Noticeboard.BLL.Managers;
using Noticeboard.BLL.Objects;
using Noticeboard.BLL.Objects.V1;
using Noticeboard.BLL.SqlImplementations;

namespace Noticeboard.BLL.Controllers.V1
{
    // The V1 channel set API behind ChannelSetsV1SingleVersionController: a plain class, so that its routes are defined once.
    // A user sees the channels of a set they may read and see, and their items; noticeboard admins change sets. A refused or
    // impossible request answers Success false with the reason.
    public class ChannelSetsV1Controller
    {
        private readonly ChannelSetManager _channelSetManager;
        private readonly ChannelManager _channelManager;
        private readonly ItemManager _itemManager;
        private readonly GetAllowedSelectedChannels _getAllowedSelectedChannels;

        public ChannelSetsV1Controller(ChannelSetManager channelSetManager, ChannelManager channelManager, ItemManager itemManager, GetAllowedSelectedChannels getAllowedSelectedChannels)
        {
            _channelSetManager = channelSetManager;
            _channelManager = channelManager;
            _itemManager = itemManager;
            _getAllowedSelectedChannels = getAllowedSelectedChannels;
        }

        /// <summary>
        /// A null channelset passes a null name and null channel ids on to CreateChannelSet.
        /// </summary>
        public ResultsDtoV1 CreateChannelSet(ChannelSetDtoV1 channelset) => Run(() => _channelSetManager.CreateChannelSet(channelset?.Name, channelset?.ChannelIds));

        public ResultsDtoV1 GetChannelsets() => Run(() => _channelSetManager.GetChannelSets());

        /// <summary>
        /// A missing set becomes an ArgumentException, which RunAsync turns into Success false with
        /// this message.
        /// </summary>
        public ResultsDtoV1 GetChannelset(int channelsetId) => Run(() => _channelSetManager.GetChannelSet(channelsetId) ?? throw new ArgumentException("There is no channel set " + channelsetId));

        // The items of the channels of the set that the user has selected and may read.
        public Task<ResultsDtoV1> GetItems(int channelsetId, string filters, int skip, int take) => RunAsync(async () =>
        {
            // Only ChannelSetId is set, so the query takes this set directly rather than resolving
            // it from a view.
            var selected = await _getAllowedSelectedChannels.Get(new GetAllowedSelectedChannels.Query { ChannelSetId = channelsetId, PrincipalID = _channelSetManager.CurrentPrincipalId() });
            // In GetItemsOfChannels' parameters, take comes before skip.
            return await _itemManager.GetItemsOfChannels(selected.ChannelIds, take, skip, filters);
        });

        public ResultsDtoV1 AllChannelSelections(int channelsetId) => Run(() => Channels(channelsetId));

        public ResultsDtoV1 GetChannel(int channelsetId, int channelId) => Run(() => Channel(channelsetId, channelId));

        /// <summary>
        /// Channel throws unless the user reads and sees the channel in the set, so items are
        /// fetched only after that check passes; unlike GetItems, the user's selection plays no
        /// part here.
        /// </summary>
        public Task<ResultsDtoV1> GetChannelItems(int channelsetId, int channelId, string filters, int skip, int take) => RunAsync(async () =>
            await _itemManager.GetItemsOfChannels(new[] { Channel(channelsetId, channelId).Id }, take, skip, filters));

        /// <summary>
        /// Returns the channel as the user now sees it, so its IsSelected reflects the change just
        /// made.
        /// </summary>
        public ResultsDtoV1 Subscribe(int channelsetId, int channelId, bool isSubscribed) => Run(() =>
        {
            if (isSubscribed)
            {
                _channelSetManager.AddPersonalSelection(channelsetId, channelId);
            }
            else
            {
                _channelSetManager.RemovePersonalSelection(channelsetId, channelId);
            }

            return Channel(channelsetId, channelId);
        });

        public ResultsDtoV1 AddMandatoryPrincipals(int channelsetId, int channelId, PrincipalDtoV1 principal) => Run(() =>
        {
            // A null principal passes id 0 and a null login name to FindPrincipalId.
            _channelSetManager.AddMandatoryPrincipal(channelsetId, channelId, _channelSetManager.FindPrincipalId(principal?.Id ?? 0, principal?.LoginName));
            return SetChannel(channelsetId, channelId);
        });

        public ResultsDtoV1 RemoveMandatoryPrincipal(int channelsetId, int channelId, int principalId) => Run(() =>
        {
            _channelSetManager.RemoveMandatoryPrincipal(channelsetId, channelId, principalId);
            return SetChannel(channelsetId, channelId);
        });

        public ResultsDtoV1 AddSuggestedPrincipal(int channelsetId, int channelId, PrincipalDto principal) => Run(() =>
        {
            // Reads PrincipalDto.PrincipalID, whereas AddMandatoryPrincipals reads
            // PrincipalDtoV1.Id.
            _channelSetManager.AddSuggestedPrincipal(channelsetId, channelId, _channelSetManager.FindPrincipalId(principal?.PrincipalID ?? 0, principal?.LoginName));
            return SetChannel(channelsetId, channelId);
        });

        public ResultsDtoV1 RemoveSuggestedPrincipal(int channelsetId, int channelId, int principalId) => Run(() =>
        {
            _channelSetManager.RemoveSuggestedPrincipal(channelsetId, channelId, principalId);
            return SetChannel(channelsetId, channelId);
        });

        public ResultsDtoV1 SetChannelVisibility(int channelsetId, int channelId, bool value) => Run(() =>
        {
            // value is passed to SetLimited as the channel's limited flag.
            _channelSetManager.SetLimited(channelsetId, channelId, value);
            return SetChannel(channelsetId, channelId);
        });

        // The channels of the set that the user may read and see, with their selection, as a flat list.
        private List<ChannelDto> Channels(int channelsetId)
        {
            // The positional arguments ask for no view, this set, not all channels, rights,
            // selection, visibility and a flat list. Without allChannels the list holds the set's
            // channels plus their ancestors. InChannelSet drops those ancestors, CanRead needs a
            // rights level above 0, and IsVisible is false for a limited channel the user is
            // neither mandatory nor suggested for, unless the user is an admin.
            return _channelManager.GetChannels(null, channelsetId, false, true, false, false, true, true, false, true)
                .Where(c => c.InChannelSet && c.CanRead && c.IsVisible).ToList();
        }

        private ChannelDto Channel(int channelsetId, int channelId)
        {
            // The ArgumentException makes the calling action answer Success false with this
            // message.
            return Channels(channelsetId).FirstOrDefault(c => c.Id == channelId) ?? throw new ArgumentException("Channel " + channelId + " is not one the user sees in channel set " + channelsetId);
        }

        // A channel of the set as admins see it: limited or not, its mandatory and suggested principals.
        private ChannelDto SetChannel(int channelsetId, int channelId)
        {
            // If the set has no such channel, First throws InvalidOperationException, which
            // RunAsync turns into Success false.
            return _channelSetManager.GetChannelSet(channelsetId).Channels.First(c => c.Id == channelId);
        }

        private static ResultsDtoV1 Run(Func<object> action)
        {
            // The action runs synchronously inside Task.FromResult, so the task is already
            // complete and GetResult does not block.
            return RunAsync(() => Task.FromResult(action())).GetAwaiter().GetResult();
        }

        private static async Task<ResultsDtoV1> RunAsync(Func<Task<object>> action)
        {
            try
            {
                var results = await action();
                // TotalCount takes the TotalCount of a PageableResult<ItemDto>, else the Count of
                // a collection (3 for a list of three channels), else null, as for a single
                // ChannelDto.
                return new ResultsDtoV1 { Results = results, TotalCount = (results as PageableResult<ItemDto>)?.TotalCount ?? (results as ICollection)?.Count };
            }
            catch (Exception ex) when (ex is ArgumentException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                // Only these three exception types become a failed answer, and
                // ArgumentNullException counts as an ArgumentException; any other exception
                // propagates to the caller.
                return new ResultsDtoV1 { Success = false, Message = ex.Message };
            }
        }
    }
}
