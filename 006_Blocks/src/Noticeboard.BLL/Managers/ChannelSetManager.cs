/*
 * Every public operation opens its own MeldeviaContainer, resolves the current principal where
 * needed, and saves once at the end. GetStates computes what each channel of a set means for one
 * user, and both ChangeSelection and ChannelManager build on it. Admin edits of a set's channels
 * run through ChangeSet, which checks admin rights, set membership and principal existence before
 * applying the edit. User selection changes all end in ChangeSelection, which checks every channel
 * before it writes anything. CreateChannelSet and SetChannels take the caller's context, so
 * ViewManager can create or refill a view's set inside its own work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Noticeboard.BLL.Objects;
using Noticeboard.BLL.Objects.V1;
using Noticeboard.BLL.V3.Features;

namespace Noticeboard.BLL.Managers
{
    // Channel sets: their channels, the principals (users, groups, Everybody) a channel is mandatory or suggested for, limited
    // channels (seen only by those principals) and the users' own selections. Changing a set is for noticeboard admins; a
    // user selects and deselects channels of a set that they may read and see, but never deselects a mandatory one.
    public class ChannelSetManager
    {
        /// <summary>
        /// Supplies the current principal, a principal's groups and the default principal id that
        /// PrincipalIds adds.
        /// </summary>
        private readonly IPrincipalManager _principalManager;
        /// <summary>
        /// Asked by RequireAdmin whether the current user is a noticeboard admin.
        /// </summary>
        private readonly GetIsUserNoticeboardAdmin _getIsUserNoticeboardAdmin;
        /// <summary>
        /// Gives the channels a principal may read, which ReadableIds turns into a set of ids.
        /// </summary>
        private readonly GetChannels _getChannels;

        public ChannelSetManager(IPrincipalManager principalManager, GetIsUserNoticeboardAdmin getIsUserNoticeboardAdmin, GetChannels getChannels)
        {
            _principalManager = principalManager;
            _getIsUserNoticeboardAdmin = getIsUserNoticeboardAdmin;
            _getChannels = getChannels;
        }

        // What a channel of a set is for one user.
        internal class ChannelState
        {
            /// <summary>
            /// Mandatory and Suggested hold when any of the user's principals (user, groups,
            /// default) has a row; Denied and Personal come only from rows of the user's own
            /// principal id.
            /// </summary>
            public bool IsLimited, Mandatory, Suggested, Denied, Personal;
            /// <summary>
            /// A limited channel is hidden unless it is mandatory or suggested for the user; for
            /// example, a limited channel suggested only for another group gives Visible false.
            /// </summary>
            public bool Visible => !IsLimited || Mandatory || Suggested;
            /// <summary>
            /// A visible channel that is suggested and not denied counts as selected, and so does
            /// one with a personal row. Once a deny row exists, the suggested channel is selected
            /// only through a personal row.
            /// </summary>
            public bool Selected => Visible && (Mandatory || (Suggested && !Denied) || Personal);
        }

        /// <summary>
        /// Resolves the view's set first, so an unknown view throws ArgumentException before any
        /// selection is checked.
        /// </summary>
        public void AddPersonalSelection(Guid viewId, int channelId) => ChangeSelection(ChannelSetIdOfView(viewId), new[] { channelId }, new int[0]);

        public void RemovePersonalSelection(Guid viewId, int channelId) => ChangeSelection(ChannelSetIdOfView(viewId), new int[0], new[] { channelId });

        public void AddPersonalSelection(int channelSetId, int channelId) => ChangeSelection(channelSetId, new[] { channelId }, new int[0]);

        public void RemovePersonalSelection(int channelSetId, int channelId) => ChangeSelection(channelSetId, new int[0], new[] { channelId });

        // The selection becomes the given channels, with the mandatory ones.
        public void UpdatePersonalSelection(Guid viewId, List<int> channelIds)
        {
            var setId = ChannelSetIdOfView(viewId);
            // A null list counts as empty, so every readable, selected, non-mandatory channel gets
            // deselected.
            var wanted = channelIds ?? new List<int>();
            var principalId = CurrentPrincipalId();
            List<int> deselect;
            using (var db = new MeldeviaContainer())
            {
                var readable = ReadableIds(db, principalId);
                // Only readable channels go into deselect, because ChangeSelection throws for
                // unreadable ones. Invisible channels are never Selected, so they never appear
                // here.
                deselect = GetStates(db, setId, principalId, PrincipalIds(principalId))
                    .Where(s => s.Value.Selected && !s.Value.Mandatory && readable.Contains(s.Key) && !wanted.Contains(s.Key)).Select(s => s.Key).ToList();
            }

            // Wanted channels go through ChangeSelection's select path, so a wanted id outside the
            // set throws. Wanted mandatory or already personal channels are accepted there without
            // a second personal row.
            ChangeSelection(setId, wanted, deselect);
        }

        public ChannelSetDtoV1 CreateChannelSet(string name, List<int> channelIds)
        {
            // Checked before any database work, so a non-admin changes nothing.
            RequireAdmin();
            using (var db = new MeldeviaContainer())
            {
                // GetChannelSet reads the new set back in its own context, after the internal
                // create has committed.
                return GetChannelSet(CreateChannelSet(db, name, channelIds ?? new List<int>()));
            }
        }

        public List<ChannelSetDtoV1> GetChannelSets()
        {
            using (var db = new MeldeviaContainer())
            {
                // All set-channel rows are loaded once and grouped per set in memory; a set with
                // no channels gets an empty ChannelIds.
                var channels = db.NB_ChannelSet_Channel.ToList();
                return db.NB_ChannelSet.OrderBy(s => s.ChannelSetID).ToList().Select(s => new ChannelSetDtoV1
                {
                    Id = s.ChannelSetID,
                    Name = s.Name,
                    ChannelIds = channels.Where(c => c.ChannelSetID == s.ChannelSetID).Select(c => c.ChannelID).OrderBy(c => c).ToList()
                }).ToList();
            }
        }

        // A set with its channels, their limited flag and the principals they are mandatory or suggested for; null if none.
        public ChannelSetDtoV1 GetChannelSet(int channelSetId)
        {
            using (var db = new MeldeviaContainer())
            {
                var set = db.NB_ChannelSet.Find(channelSetId);
                if (set == null)
                {
                    return null;
                }

                var channels = (from csc in db.NB_ChannelSet_Channel
                                join c in db.NB_Channel on csc.ChannelID equals c.ChannelID
                                where csc.ChannelSetID == channelSetId
                                orderby c.ChannelID
                                select new { c, csc.IsLimited }).ToList()
                    .Select(x => new ChannelDto { Id = x.c.ChannelID, Name = x.c.Name, ParentId = x.c.ParentChannelID, CanContainItems = x.c.CanContainItems, InChannelSet = true, IsLimited = x.IsLimited })
                    .ToList();
                // Adds the mandatory and suggested principals of each channel, since every channel
                // here has InChannelSet set.
                FillPrincipals(db, channelSetId, channels);
                return new ChannelSetDtoV1 { Id = set.ChannelSetID, Name = set.Name, ChannelIds = channels.Select(c => c.Id).ToList(), Channels = channels };
            }
        }

        public void AddMandatoryPrincipal(int channelSetId, int channelId, int principalId)
        {
            // The done check makes the add idempotent: adding the same mandatory principal twice
            // leaves one row.
            ChangeSet(channelSetId, channelId, principalId, db => db.NB_Mandatory.Add(new NB_Mandatory { ChannelSetID = channelSetId, ChannelID = channelId, PrincipalID = principalId }),
                db => db.NB_Mandatory.Any(m => m.ChannelSetID == channelSetId && m.ChannelID == channelId && m.PrincipalID == principalId));
        }

        public void RemoveMandatoryPrincipal(int channelSetId, int channelId, int principalId)
        {
            // No principal id is passed to ChangeSet, so the principal need not exist. Removing
            // one that has no row saves nothing new.
            ChangeSet(channelSetId, channelId, null, db => db.NB_Mandatory.RemoveRange(db.NB_Mandatory.Where(m => m.ChannelSetID == channelSetId && m.ChannelID == channelId && m.PrincipalID == principalId)));
        }

        public void AddSuggestedPrincipal(int channelSetId, int channelId, int principalId)
        {
            ChangeSet(channelSetId, channelId, principalId, db => db.NB_Suggested.Add(new NB_Suggested { ChannelSetID = channelSetId, ChannelID = channelId, PrincipalID = principalId }),
                db => db.NB_Suggested.Any(m => m.ChannelSetID == channelSetId && m.ChannelID == channelId && m.PrincipalID == principalId));
        }

        public void RemoveSuggestedPrincipal(int channelSetId, int channelId, int principalId)
        {
            ChangeSet(channelSetId, channelId, null, db => db.NB_Suggested.RemoveRange(db.NB_Suggested.Where(m => m.ChannelSetID == channelSetId && m.ChannelID == channelId && m.PrincipalID == principalId)));
        }

        public void SetLimited(int channelSetId, int channelId, bool limited)
        {
            // ChangeSet has checked that the set-channel row exists before this runs, so Find
            // returns it.
            ChangeSet(channelSetId, channelId, null, db => db.NB_ChannelSet_Channel.Find(channelSetId, channelId).IsLimited = limited);
        }

        // A principal by its id, or else by its login name.
        public int FindPrincipalId(int id, string loginName)
        {
            using (var db = new MeldeviaContainer())
            {
                // A positive id wins and the login name is then ignored; only an id of 0 or less
                // looks up by login name.
                var principal = id > 0 ? db.Principal.Find(id) : db.Principal.FirstOrDefault(p => p.LoginName == loginName);
                return principal?.PrincipalID ?? throw new ArgumentException("There is no principal " + (id > 0 ? id.ToString() : loginName));
            }
        }

        public int ChannelSetIdOfView(Guid viewId)
        {
            using (var db = new MeldeviaContainer())
            {
                // The cast to int? lets a missing view give null, and so the exception, instead of
                // a set id of 0.
                return db.NB_View.Where(v => v.ViewID == viewId).Select(v => (int?)v.ChannelSetID).FirstOrDefault() ?? throw new ArgumentException("There is no view " + viewId);
            }
        }

        internal int CreateChannelSet(MeldeviaContainer db, string name, List<int> channelIds)
        {
            // SaveChanges runs twice inside this transaction. If SetChannels throws, for example
            // for an unknown channel, the transaction is disposed without Commit and the new set
            // row is rolled back.
            using (var transaction = db.Database.BeginTransaction())
            {
                // The name check runs while the entity is built, so a blank name throws before
                // anything is added.
                var set = db.NB_ChannelSet.Add(new NB_ChannelSet { Name = string.IsNullOrWhiteSpace(name) ? throw new ArgumentException("A channel set needs a name") : name });
                // Saving here gives the new set its ChannelSetID, which SetChannels needs.
                db.SaveChanges();
                SetChannels(db, set.ChannelSetID, channelIds);
                transaction.Commit();
                return set.ChannelSetID;
            }
        }

        // The set's channels become the given ones; those it keeps keep their limited flag.
        internal void SetChannels(MeldeviaContainer db, int channelSetId, List<int> channelIds)
        {
            // Duplicates are dropped, so [3, 3, 7] is handled as [3, 7].
            var ids = channelIds.Distinct().ToList();
            // Any id with no channel row is reported: with [3, 7] and no channel 7, the message
            // names 7 and nothing is changed.
            var missing = ids.Except(db.NB_Channel.Where(c => ids.Contains(c.ChannelID)).Select(c => c.ChannelID).ToList()).ToList();
            if (missing.Any())
            {
                throw new ArgumentException("There is no channel " + string.Join(", ", missing));
            }

            var current = db.NB_ChannelSet_Channel.Where(c => c.ChannelSetID == channelSetId).ToList();
            // Rows for channels not in the list are removed, so an empty list empties the set.
            db.NB_ChannelSet_Channel.RemoveRange(current.Where(c => !ids.Contains(c.ChannelID)));
            // Only channels not yet in the set get new rows, which take the entity's default
            // IsLimited; kept rows stay untouched.
            db.NB_ChannelSet_Channel.AddRange(ids.Where(id => current.All(c => c.ChannelID != id)).Select(id => new NB_ChannelSet_Channel { ChannelSetID = channelSetId, ChannelID = id }));
            db.SaveChanges();
        }

        internal static Dictionary<int, ChannelState> GetStates(MeldeviaContainer db, int channelSetId, int principalId, List<int> principalIds)
        {
            // Mandatory and suggested rows match any id in principalIds. The user's groups and the
            // default principal therefore count as well as the user.
            var mandatory = db.NB_Mandatory.Where(m => m.ChannelSetID == channelSetId && principalIds.Contains(m.PrincipalID)).Select(m => m.ChannelID).ToList();
            var suggested = db.NB_Suggested.Where(m => m.ChannelSetID == channelSetId && principalIds.Contains(m.PrincipalID)).Select(m => m.ChannelID).ToList();
            // Deny and personal rows match only the user's own id, so they are personal to that
            // user.
            var denied = db.NB_SuggestedDeny.Where(d => d.NB_ChannelSetID == channelSetId && d.PrincipalID == principalId).Select(d => d.NB_ChannelId).ToList();
            var personal = db.NB_Personal.Where(p => p.ChannelSetID == channelSetId && p.PrincipalID == principalId).Select(p => p.ChannelID).ToList();
            // Every channel of the set gets a state, so ContainsKey on the result tells whether a
            // channel belongs to the set.
            return db.NB_ChannelSet_Channel.Where(c => c.ChannelSetID == channelSetId).ToList().ToDictionary(c => c.ChannelID, c => new ChannelState
            {
                IsLimited = c.IsLimited,
                Mandatory = mandatory.Contains(c.ChannelID),
                Suggested = suggested.Contains(c.ChannelID),
                Denied = denied.Contains(c.ChannelID),
                Personal = personal.Contains(c.ChannelID)
            });
        }

        internal static void FillPrincipals(MeldeviaContainer db, int channelSetId, IEnumerable<ChannelDto> channels)
        {
            // Two queries load every mandatory and suggested row of the set with its principal;
            // each channel is then filled from these lists in memory.
            var mandatory = (from m in db.NB_Mandatory join p in db.Principal on m.PrincipalID equals p.PrincipalID where m.ChannelSetID == channelSetId select new { m.ChannelID, p }).ToList();
            var suggested = (from m in db.NB_Suggested join p in db.Principal on m.PrincipalID equals p.PrincipalID where m.ChannelSetID == channelSetId select new { m.ChannelID, p }).ToList();
            // Channels outside the set keep their principal lists as they are.
            foreach (var channel in channels.Where(c => c.InChannelSet))
            {
                channel.MandatoryPrincipals = mandatory.Where(m => m.ChannelID == channel.Id).Select(m => new PrincipalDto(m.p)).ToList();
                channel.SuggestedPrincipals = suggested.Where(m => m.ChannelID == channel.Id).Select(m => new PrincipalDto(m.p)).ToList();
            }
        }

        // The user, their groups and Everybody.
        internal List<int> PrincipalIds(int principalId)
        {
            // The user, their groups and the default principal, each once: user 12 in groups 4 and
            // 9 gives 4, 9, 12 and the default id.
            return _principalManager.GetUserGroups(principalId).Select(g => g.PrincipalID).Concat(new[] { principalId, _principalManager.DefaultPrincipalId }).Distinct().ToList();
        }

        internal HashSet<int> ReadableIds(MeldeviaContainer db, int principalId)
        {
            // The async lookup is waited on synchronously, because the callers are synchronous.
            return new HashSet<int>(_getChannels.GetReadableChannelsAsync(db, principalId).GetAwaiter().GetResult().Select(c => c.Id));
        }

        internal int CurrentPrincipalId()
        {
            // A current user unknown as a principal ends the call with
            // UnauthorizedAccessException.
            return _principalManager.GetCurrentPrincipal()?.PrincipalID ?? throw new UnauthorizedAccessException("The current user is not a known principal");
        }

        internal void RequireAdmin()
        {
            // Called for its exception only, so an unknown user fails with that message before the
            // admin check runs.
            CurrentPrincipalId();
            if (!_getIsUserNoticeboardAdmin.ExecuteAsync().GetAwaiter().GetResult())
            {
                throw new UnauthorizedAccessException("Only noticeboard administrators may change views and channel sets");
            }
        }

        private void ChangeSelection(int channelSetId, IEnumerable<int> select, IEnumerable<int> deselect)
        {
            var principalId = CurrentPrincipalId();
            using (var db = new MeldeviaContainer())
            {
                // States and readable channels are read once, before any change, and all checks
                // use this snapshot.
                var states = GetStates(db, channelSetId, principalId, PrincipalIds(principalId));
                var readable = ReadableIds(db, principalId);
                // All ids are checked before anything is written, so one channel outside the set,
                // unreadable or hidden aborts the whole call.
                foreach (var channelId in select.Concat(deselect).Distinct())
                {
                    if (!states.ContainsKey(channelId))
                    {
                        throw new ArgumentException("Channel " + channelId + " is not in channel set " + channelSetId);
                    }

                    if (!readable.Contains(channelId) || !states[channelId].Visible)
                    {
                        throw new UnauthorizedAccessException("The user may not select channel " + channelId);
                    }
                }

                // Selecting clears the user's deny row for the channel and adds a personal row
                // unless one exists. A suggested channel deselected earlier is therefore selected
                // again.
                foreach (var channelId in select.Distinct())
                {
                    db.NB_SuggestedDeny.RemoveRange(db.NB_SuggestedDeny.Where(d => d.NB_ChannelSetID == channelSetId && d.NB_ChannelId == channelId && d.PrincipalID == principalId));
                    if (!states[channelId].Personal)
                    {
                        db.NB_Personal.Add(new NB_Personal { ChannelSetID = channelSetId, ChannelID = channelId, PrincipalID = principalId });
                    }
                }

                // A mandatory channel among these throws here, before SaveChanges, so none of the
                // queued selections are saved either.
                foreach (var channelId in deselect.Distinct())
                {
                    var state = states[channelId];
                    if (state.Mandatory)
                    {
                        throw new InvalidOperationException("Channel " + channelId + " is mandatory for the user");
                    }

                    // Deselecting removes the personal row. For a suggested channel not yet
                    // denied, it also adds a deny row, because the suggestion alone would keep it
                    // Selected.
                    db.NB_Personal.RemoveRange(db.NB_Personal.Where(p => p.ChannelSetID == channelSetId && p.ChannelID == channelId && p.PrincipalID == principalId));
                    if (state.Suggested && !state.Denied)
                    {
                        db.NB_SuggestedDeny.Add(new NB_SuggestedDeny { NB_ChannelSetID = channelSetId, NB_ChannelId = channelId, PrincipalID = principalId });
                    }
                }

                // The one SaveChanges writes every queued select and deselect together.
                db.SaveChanges();
            }
        }

        // An admin's change of one channel of a set (for a principal that must exist), unless it is made already.
        private void ChangeSet(int channelSetId, int channelId, int? principalId, Action<MeldeviaContainer> change, Func<MeldeviaContainer, bool> done = null)
        {
            // Admin rights are checked before the context is opened.
            RequireAdmin();
            using (var db = new MeldeviaContainer())
            {
                // The channel must already belong to the set; principals and the limited flag can
                // only be set on such a channel.
                if (!db.NB_ChannelSet_Channel.Any(c => c.ChannelSetID == channelSetId && c.ChannelID == channelId))
                {
                    throw new ArgumentException("Channel " + channelId + " is not in channel set " + channelSetId);
                }

                // Only adds pass a principal id, so only they require the principal to exist.
                if (principalId.HasValue && db.Principal.Find(principalId.Value) == null)
                {
                    throw new ArgumentException("There is no principal " + principalId);
                }

                // With no done check, the change always runs; with one, a change already made is
                // skipped without saving.
                if (done == null || !done(db))
                {
                    change(db);
                    db.SaveChanges();
                }
            }
        }
    }
}
