/*
 * Checks an incoming item step by step and only then writes it: heading, current principal, dates,
 * content type, channels and rights, alternate author, and, for an existing item, the right to
 * edit. All writes wait for one database transaction, after which the caller's Item object is
 * filled with stored values and returned. Channel rights come from GetChannels,
 * GetIsUserNoticeboardAdmin is asked only on update, and HandleOembedVariations sees the item
 * before its fields are copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Newtonsoft.Json;
using Noticeboard.BLL.V3.Features.Exceptions;
using Noticeboard.BLL.V3.Models;

namespace Noticeboard.BLL.V3.Features
{
    // Saves an item (Id 0: a new one by the current user) in channels that can hold items and that the user may write to,
    // with an active content type; video items get their oEmbed variations. Editing an item is for its authors, admins and
    // writers of its channels who may edit more than their own. Returns the item as saved.
    public class AddOrUpdateItem
    {
        private readonly IPrincipalManager _principalManager;
        private readonly GetIsUserNoticeboardAdmin _getIsUserNoticeboardAdmin;
        /// <summary>
        /// Rights come only from the readable-channel list it returns, so a channel absent from
        /// that list cannot be written to.
        /// </summary>
        private readonly GetChannels _getChannels;
        private readonly HandleOembedVariations _handleOembedVariations;

        public AddOrUpdateItem(IPrincipalManager principalManager, GetIsUserNoticeboardAdmin getIsUserNoticeboardAdmin, GetChannels getChannels, HandleOembedVariations handleOembedVariations)
        {
            _principalManager = principalManager;
            _getIsUserNoticeboardAdmin = getIsUserNoticeboardAdmin;
            _getChannels = getChannels;
            _handleOembedVariations = handleOembedVariations;
        }

        public class Options
        {
            /// <summary>
            /// The item to save; the same object is filled in and returned.
            /// </summary>
            public Item item;
        }

        public async Task<Item> AddOrUpdateItemAsync(Options options)
        {
            var item = options.item ?? throw new ArgumentNullException(nameof(options.item));
            if (string.IsNullOrWhiteSpace(item.Heading))
            {
                throw new ArgumentException("An item needs a heading");
            }

            var principal = _principalManager.GetCurrentPrincipal() ?? throw new InvalidPrincipalException("The current user is not a known principal");
            var now = DateTime.UtcNow;
            // A default Start means now and a default End means DateTime.MaxValue. Given dates are
            // converted to UTC first, so differing offsets cannot skew the check below, and equal
            // start and end pass.
            var start = item.Start == default(DateTimeOffset) ? now : item.Start.UtcDateTime;
            var end = item.End == default(DateTimeOffset) ? DateTime.MaxValue : item.End.UtcDateTime;
            if (end < start)
            {
                throw new ArgumentException("An item cannot end before it starts");
            }

            using (var db = new MeldeviaContainer())
            {
                // A missing content type looks up key 0; unknown and inactive types fail the same
                // way.
                var contentType = db.NB_ContentType.Find(item.ContentType?.Id ?? 0);
                if (contentType == null || !contentType.Active)
                {
                    throw new InvalidContentTypeException("There is no active content type " + item.ContentType?.Id);
                }

                var readable = await _getChannels.GetReadableChannelsAsync(db, principal.PrincipalID);
                // Duplicates collapse, so channels [3, 3, 5] become [3, 5] and one link row is
                // written per channel.
                var channelIds = (item.Channels ?? new List<Channel>()).Select(c => c.Id).Distinct().ToList();
                if (channelIds.Count == 0)
                {
                    throw new ArgumentException("An item needs a channel");
                }

                // Keeps the requested order, with null for each id the user cannot read.
                var channels = channelIds.Select(id => readable.FirstOrDefault(c => c.Id == id)).ToList();
                var folder = channels.FirstOrDefault(c => c != null && !c.CanContainItems);
                if (folder != null)
                {
                    throw new ChannelCannotContainItemsException("Channel " + folder.Name + " cannot contain items");
                }

                // An unreadable channel gives null, which is not Write, so one unreadable or
                // read-only channel in [3, 5] rejects the whole save.
                if (channels.Any(c => c?.RightsLevel != Channel.ChannelRightsLevel.Write))
                {
                    throw new UnauthorizedAccessException("The user may not write to each of the channels " + string.Join(", ", channelIds));
                }

                if (item.AlternateAuthor != null && !db.Principal.Any(p => p.PrincipalID == item.AlternateAuthor.Id))
                {
                    throw new InvalidPrincipalException("There is no principal " + item.AlternateAuthor.Id);
                }

                NB_Item saved;
                if (item.Id > 0)
                {
                    saved = db.NB_Item.Find(item.Id) ?? throw new ArgumentException("There is no item " + item.Id);
                    var current = db.NB_Channel_Item.Where(ci => ci.NB_Item_ItemID == item.Id).ToList();
                    // Editing is allowed for admins, for the stored author or alternate author, or
                    // for a writer in a channel the item is in before this save whose
                    // EditorsCanOnlyEditOwn is false. The requested new channels do not count.
                    if (!(await _getIsUserNoticeboardAdmin.ExecuteAsync()) && saved.AuthorID != principal.PrincipalID && saved.AlternateAuthorID != principal.PrincipalID
                        && !readable.Any(c => current.Any(ci => ci.NB_Channel_ChannelID == c.Id) && c.RightsLevel == Channel.ChannelRightsLevel.Write && !c.EditorsCanOnlyEditOwn))
                    {
                        throw new UnauthorizedAccessException("The user may not edit item " + item.Id);
                    }

                    // Old link, tag and translation rows are only marked for removal here. The
                    // delete runs with the new rows inside the transaction below, so an exception
                    // before then leaves them in place.
                    db.NB_Channel_Item.RemoveRange(current);
                    db.NB_ItemTag.RemoveRange(db.NB_ItemTag.Where(t => t.ItemID == item.Id));
                    db.NB_ItemTranslation.RemoveRange(db.NB_ItemTranslation.Where(t => t.ItemID == item.Id));
                }
                else
                {
                    // A new item takes the current user as author and now as Created; an update
                    // keeps both stored values.
                    saved = db.NB_Item.Add(new NB_Item { AuthorID = principal.PrincipalID, Created = now });
                }

                // The name test ignores case, so 'video' also qualifies.
                if (contentType.Name.Equals("Video", StringComparison.OrdinalIgnoreCase))
                {
                    await _handleOembedVariations.ExecuteAsync(item);
                }

                saved.Heading = item.Heading;
                saved.Summary = item.Summary;
                // Null content is stored as an empty string, and ExtendedProperties as compact
                // JSON text or null.
                saved.Content = item.Content ?? "";
                saved.Startdate = start;
                saved.Enddate = end;
                saved.Modified = now;
                saved.ExtendedProperties = item.ExtendedProperties?.ToString(Formatting.None);
                saved.ExternalId = item.ExternalId;
                saved.AlternateAuthorID = item.AlternateAuthor?.Id;
                saved.ContentTypeID = contentType.ContentTypeID;
                // The first SaveChanges gives a new item its ItemID, which the rows below need. If
                // the second one throws, the transaction is disposed without Commit and the item
                // changes roll back too.
                using (var transaction = db.Database.BeginTransaction())
                {
                    db.SaveChanges();
                    db.NB_Channel_Item.AddRange(channelIds.Select(id => new NB_Channel_Item { NB_Channel_ChannelID = id, NB_Item_ItemID = saved.ItemID }));
                    // Labels are stored as a JSON array, '[]' for a tag without labels.
                    db.NB_ItemTag.AddRange((item.Tags ?? new List<Tag>()).Select(t => new NB_ItemTag { ItemID = saved.ItemID, TermId = t.Id, TermSetId = t.TermSetId, Labels = JsonConvert.SerializeObject(t.Labels ?? new List<TagLabel>()) }));
                    db.NB_ItemTranslation.AddRange((item.Translations ?? new List<Translation>()).Select(t => new NB_ItemTranslation { ItemID = saved.ItemID, LanguageCode = t.LanguageCode, TranslatedValues = JsonConvert.SerializeObject(t.TranslatedValues) }));
                    db.SaveChanges();
                    transaction.Commit();
                }

                // One query loads both authors; when they are the same principal, the single entry
                // serves both lookups.
                var authors = db.Principal.Where(p => p.PrincipalID == saved.AuthorID || p.PrincipalID == saved.AlternateAuthorID).ToList()
                    .ToDictionary(p => p.PrincipalID, p => new User { Id = p.PrincipalID, DisplayName = p.DisplayName, LoginName = p.LoginName });
                // Dates come back with a zero offset, and channels, content type and authors are
                // rebuilt from stored or server-side data rather than echoed from the request.
                item.Id = saved.ItemID;
                item.Start = new DateTimeOffset(saved.Startdate, TimeSpan.Zero);
                item.End = new DateTimeOffset(saved.Enddate, TimeSpan.Zero);
                item.Created = new DateTimeOffset(saved.Created, TimeSpan.Zero);
                item.Modified = new DateTimeOffset(saved.Modified, TimeSpan.Zero);
                item.Author = authors[saved.AuthorID];
                item.AlternateAuthor = saved.AlternateAuthorID.HasValue ? authors[saved.AlternateAuthorID.Value] : null;
                item.ContentType = new ContentType { Id = contentType.ContentTypeID, Name = contentType.Name, MetaData = JsonConvert.DeserializeObject(contentType.ExtendedProperties), Active = contentType.Active };
                item.Channels = channels.Select(c => new Channel { Id = c.Id, Name = c.Name, RightsLevel = c.RightsLevel, EditorsCanOnlyEditOwn = c.EditorsCanOnlyEditOwn }).ToList();
                item.EditAllowedByCurrentUser = true;
                return item;
            }
        }
    }
}
