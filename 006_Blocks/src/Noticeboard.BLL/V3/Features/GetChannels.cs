/*
 * GetChannelsAsync and GetChannelAsync both go through GetWithItemCountsAsync. It takes the
 * signed-in principal and opens one database context. It gets the channels with resolved rights
 * from GetReadableChannelsAsync, then counts each channel's items that pass the item filters.
 * GetChannelsAsync then narrows the list by channel name and channel filters, while
 * GetChannelAsync only picks an id. The context is disposed before the in-memory results are
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Noticeboard.BLL.V3.Models;

namespace Noticeboard.BLL.V3.Features
{
    // The channels the current user may read, with their rights: a channel's own rights rows for the user, their groups
    // or Everybody, or else (unless it breaks inheritance) its parent's; the root channel 1 is readable by all, admins
    // write everywhere. Filters: "writable", "cancontainitems"; item filters for ItemCount as the item feed's
    // ("archived", "current", "future", "mine", "unread") and itemSearchTerm, which also leaves out channels without a match.
    public class GetChannels
    {
        private readonly IPrincipalManager _principalManager;
        private readonly GetIsUserNoticeboardAdmin _getIsUserNoticeboardAdmin;

        public GetChannels(IPrincipalManager principalManager, GetIsUserNoticeboardAdmin getIsUserNoticeboardAdmin)
        {
            _principalManager = principalManager;
            _getIsUserNoticeboardAdmin = getIsUserNoticeboardAdmin;
        }

        public class Options
        {
            public string filters;
            public string itemSearchTerm;
            public string channelSearchTerm;
        }

        public async Task<List<ChannelDetailed>> GetChannelsAsync(Options options)
        {
            // Filters are matched as substrings of the whole string, so any separator works:
            // "writable,current" turns on both.
            var filters = options.filters ?? "";
            // The name search ignores case in the current culture. An item search term keeps only
            // channels whose ItemCount, already narrowed by that term, is above zero.
            return (await GetWithItemCountsAsync(options)).Where(c =>
                (string.IsNullOrEmpty(options.channelSearchTerm) || c.Name.IndexOf(options.channelSearchTerm, StringComparison.CurrentCultureIgnoreCase) >= 0)
                && (!filters.Contains("writable") || c.RightsLevel == Channel.ChannelRightsLevel.Write)
                && (!filters.Contains("cancontainitems") || c.CanContainItems)
                && (string.IsNullOrEmpty(options.itemSearchTerm) || c.ItemCount > 0)).ToList();
        }

        public async Task<ChannelDetailed> GetChannelAsync(int id, Options options)
        {
            // Null when the channel does not exist or the user cannot read it. Name search and
            // channel filters are not applied here, but item filters still shape ItemCount.
            return (await GetWithItemCountsAsync(options)).FirstOrDefault(c => c.Id == id);
        }

        internal async Task<List<ChannelDetailed>> GetReadableChannelsAsync(MeldeviaContainer db, int principalId)
        {
            var isAdmin = await _getIsUserNoticeboardAdmin.ExecuteAsync();
            var principalIds = _principalManager.GetUserGroups(principalId).Select(g => g.PrincipalID)
                .Concat(new[] { principalId, _principalManager.DefaultPrincipalId }).ToList();
            // Per channel, the row with the highest level wins. On a tie, false sorts first, so a
            // row without the only-own limit beats one with it. For example, a group row Write
            // with only-own and a user row Write without it give Write, not limited.
            var own = db.NB_ChannelRights.Where(r => principalIds.Contains(r.PrincipalID)).ToList().GroupBy(r => r.ChannelID)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.RightsLevel).ThenBy(r => r.CanOnlyEditItsOwn).First());
            var channels = db.NB_Channel.OrderBy(c => c.ChannelID).ToList();
            // Admins start with Write everywhere and never the only-own limit. Others start with
            // their row's level, with level 1 on channel 1 when it has no row, or with 0.
            var byId = channels.ToDictionary(c => c.ChannelID, c => new ChannelDetailed
            {
                Id = c.ChannelID,
                Name = c.Name,
                ParentId = c.ParentChannelID,
                CanContainItems = c.CanContainItems,
                RightsLevel = isAdmin ? Channel.ChannelRightsLevel.Write : (Channel.ChannelRightsLevel)(own.TryGetValue(c.ChannelID, out var r) ? r.RightsLevel : c.ChannelID == 1 ? 1 : 0),
                EditorsCanOnlyEditOwn = !isAdmin && own.TryGetValue(c.ChannelID, out var o) && o.CanOnlyEditItsOwn
            });
            // Holds the channels already entered, so each is processed once despite the recursion,
            // and a loop of parents ends.
            var inherited = new HashSet<int>();
            Action<NB_Channel> inherit = null;
            inherit = c =>
            {
                if (!inherited.Add(c.ChannelID) || !c.ParentChannelID.HasValue || c.BreakRightsInherit)
                {
                    return;
                }

                // The parent is resolved first, so a level it inherited passes on too: a
                // grandparent's Write reaches a grandchild through a parent without rows.
                inherit(channels.First(p => p.ChannelID == c.ParentChannelID.Value));
                ChannelDetailed channel = byId[c.ChannelID], parent = byId[c.ParentChannelID.Value];
                // Only a channel without rows of its own inherits, and only a higher level. A
                // child with its own lower row keeps it.
                if (!own.ContainsKey(c.ChannelID) && parent.RightsLevel > channel.RightsLevel)
                {
                    channel.RightsLevel = parent.RightsLevel;
                    channel.EditorsCanOnlyEditOwn = parent.EditorsCanOnlyEditOwn;
                }
            };
            channels.ForEach(inherit);
            return channels.Select(c => byId[c.ChannelID]).Where(c => c.RightsLevel != Channel.ChannelRightsLevel.None).ToList();
        }

        private async Task<List<ChannelDetailed>> GetWithItemCountsAsync(Options options)
        {
            var principalId = _principalManager.GetCurrentPrincipal()?.PrincipalID ?? throw new UnauthorizedAccessException();
            using (var db = new MeldeviaContainer())
            {
                var channels = await GetReadableChannelsAsync(db, principalId);
                var filters = options.filters ?? "";
                var now = DateTime.UtcNow;
                var term = options.itemSearchTerm?.ToLower();
                var items = db.NB_Item.AsQueryable();
                // The filters combine with AND and their bounds are inclusive. So "archived" with
                // "current" keeps only items ending exactly now, and an item starting now counts
                // as both current and future.
                if (filters.Contains("archived"))
                {
                    items = items.Where(i => i.Enddate <= now);
                }

                if (filters.Contains("current"))
                {
                    items = items.Where(i => i.Startdate <= now && i.Enddate >= now);
                }

                if (filters.Contains("future"))
                {
                    items = items.Where(i => i.Startdate >= now);
                }

                if (filters.Contains("mine"))
                {
                    items = items.Where(i => i.AuthorID == principalId || i.AlternateAuthorID == principalId);
                }

                if (filters.Contains("unread"))
                {
                    // Unread means no read row carries this principal's own id.
                    items = items.Where(i => !db.NB_Read.Any(r => r.ItemID == i.ItemID && r.PrincipalID == principalId));
                }

                if (!string.IsNullOrEmpty(term))
                {
                    items = items.Where(i => i.Heading.ToLower().Contains(term) || i.Summary.ToLower().Contains(term) || i.Content.ToLower().Contains(term));
                }

                // Counts the links to filtered items, so an item in three channels adds one to
                // each of them.
                var counts = (from ci in db.NB_Channel_Item
                              join i in items on ci.NB_Item_ItemID equals i.ItemID
                              group ci by ci.NB_Channel_ChannelID into g
                              select new { ChannelID = g.Key, Count = g.Count() }).ToDictionary(x => x.ChannelID, x => x.Count);
                channels.ForEach(c => c.ItemCount = counts.TryGetValue(c.Id, out var count) ? count : 0);
                return channels;
            }
        }
    }
}
