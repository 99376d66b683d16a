/*
 * Each method opens its own MeldeviaContainer and relies on ChannelSetManager for admin checks,
 * the current principal and set maintenance. CreateView and UpdateView both end by reading the
 * view back through GetView in a new context. ViewDto.Settings is stored as compact JSON text and
 * parsed back into a JToken. A view's channels are the channels of its set, so changing them
 * changes the set itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.DAL.EF.DAL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Noticeboard.BLL.Objects;

namespace Noticeboard.BLL.Managers
{
    // Noticeboard views: noticeboard admins create and change them; anyone reads them. A view without a device identifier
    // is a web part's ("webpart"); one created without a channel set gets a new set of its ChannelIds.
    public class ViewManager
    {
        private readonly ChannelSetManager _channelSetManager;

        public ViewManager(ChannelSetManager channelSetManager)
        {
            _channelSetManager = channelSetManager;
        }

        public ViewDto CreateView(ViewDto view)
        {
            // A null view fails with ArgumentNullException before the admin check.
            if (view == null)
            {
                throw new ArgumentNullException(nameof(view));
            }

            _channelSetManager.RequireAdmin();
            // An empty ViewId gets a new Guid; any other id is kept, so the caller may choose it.
            var viewId = view.ViewId == Guid.Empty ? Guid.NewGuid() : view.ViewId;
            using (var db = new MeldeviaContainer())
            {
                // An id already in use throws, so creating a view never overwrites another.
                if (db.NB_View.Any(v => v.ViewID == viewId))
                {
                    throw new ArgumentException("There is a view " + viewId + " already");
                }

                // A positive ChannelSetId must name an existing set. Otherwise a new set is made
                // from ChannelIds, named after the view or "View " plus its id.
                var setId = view.ChannelSetId > 0 ? ExistingSet(db, view.ChannelSetId) : _channelSetManager.CreateChannelSet(db, view.Name ?? "View " + viewId, view.ChannelIds ?? new List<int>());
                // The device identifier is trimmed and lowercased; a blank one is stored as
                // "webpart".
                db.NB_View.Add(new NB_View
                {
                    ViewID = viewId,
                    Name = view.Name,
                    DeviceIdentifier = DeviceIdentifier(view.DeviceIdentifier) ?? "webpart",
                    ChannelSetID = setId,
                    Settings = view.Settings?.ToString(Formatting.None),
                    CreatedByID = _channelSetManager.CurrentPrincipalId(),
                    Created = DateTime.UtcNow
                });
                db.SaveChanges();
            }

            return GetView(viewId);
        }

        // The view with the channels of its set; null if there is none.
        public ViewDto GetView(Guid viewId)
        {
            using (var db = new MeldeviaContainer())
            {
                var view = db.NB_View.FirstOrDefault(v => v.ViewID == viewId);
                // Settings text is parsed back into JSON, and null or empty text gives null
                // Settings.
                return view == null ? null : new ViewDto
                {
                    ViewId = view.ViewID,
                    Name = view.Name,
                    DeviceIdentifier = view.DeviceIdentifier,
                    ChannelSetId = view.ChannelSetID,
                    ChannelIds = db.NB_ChannelSet_Channel.Where(c => c.ChannelSetID == view.ChannelSetID).Select(c => c.ChannelID).OrderBy(c => c).ToList(),
                    Settings = string.IsNullOrEmpty(view.Settings) ? null : JToken.Parse(view.Settings)
                };
            }
        }

        // Changes what the view names (name, device, settings, channel set); ChannelIds, when given, become its set's channels.
        public ViewDto UpdateView(ViewDto view)
        {
            if (view == null)
            {
                throw new ArgumentNullException(nameof(view));
            }

            _channelSetManager.RequireAdmin();
            using (var db = new MeldeviaContainer())
            {
                // An unknown view throws ArgumentException.
                var saved = db.NB_View.FirstOrDefault(v => v.ViewID == view.ViewId) ?? throw new ArgumentException("There is no view " + view.ViewId);
                // A null field keeps its saved value, so Name and Settings cannot be cleared
                // through this method.
                saved.Name = view.Name ?? saved.Name;
                saved.DeviceIdentifier = DeviceIdentifier(view.DeviceIdentifier) ?? saved.DeviceIdentifier;
                saved.Settings = view.Settings?.ToString(Formatting.None) ?? saved.Settings;
                // A ChannelSetId of 0 or less keeps the current set.
                saved.ChannelSetID = view.ChannelSetId > 0 ? ExistingSet(db, view.ChannelSetId) : saved.ChannelSetID;
                // The set id is updated first, so given ChannelIds fill the new set. Every view
                // sharing that set sees the change, and an empty list removes all its channels.
                if (view.ChannelIds != null)
                {
                    _channelSetManager.SetChannels(db, saved.ChannelSetID, view.ChannelIds);
                }

                db.SaveChanges();
            }

            return GetView(view.ViewId);
        }

        private static int ExistingSet(MeldeviaContainer db, int channelSetId)
        {
            // Returns the id unchanged when the set exists; otherwise it throws ArgumentException.
            return db.NB_ChannelSet.Any(s => s.ChannelSetID == channelSetId) ? channelSetId : throw new ArgumentException("There is no channel set " + channelSetId);
        }

        private static string DeviceIdentifier(string deviceIdentifier)
        {
            // " iPad " becomes "ipad"; null or whitespace gives null, which the callers replace.
            return string.IsNullOrWhiteSpace(deviceIdentifier) ? null : deviceIdentifier.Trim().ToLowerInvariant();
        }
    }
}
