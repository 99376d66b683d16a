/*
 * Loads noticeboard items for the current principal from one stored procedure call that returns
 * several result sets in a fixed order: a total count, the item rows, then comments and likes when
 * they are requested. ExecuteAsync adjusts the paging and filter options, opens a connection and
 * reads each result set in turn. GetItemFromReaderRow builds the items, ParseCommentsFromReader
 * attaches comments to them and returns a map keyed by comment id, and ParseLikesFromReader uses
 * both the items and that map to attach likes. The public methods differ only in which scope
 * argument they pass to ExecuteAsync.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Noticeboard.BLL.V3.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Task = System.Threading.Tasks.Task;
using Comment = Noticeboard.BLL.V3.Models.Comment; using Like = Noticeboard.BLL.V3.Models.Like;

namespace Noticeboard.BLL.V3.Features
{
	public class GetItems
	{
		private readonly Briretro.BLL.Managers.IPrincipalManager _principalManager;
		private readonly GetIsUserNoticeboardAdmin getIsUserNoticeboardAdmin;
		private readonly StoredProcedures storedProcedures;

		/// <summary>
		/// The principal is resolved on first use, and that id is then reused for every row and
		/// every later call on this instance.
		/// </summary>
		private Lazy<int> CurrentPrincipalID;
		public GetItems(IPrincipalManager principalManager, GetIsUserNoticeboardAdmin getIsUserNoticeboardAdmin, StoredProcedures storedProcedures)
		{
			_principalManager = principalManager;
			this.getIsUserNoticeboardAdmin = getIsUserNoticeboardAdmin;
			this.storedProcedures = storedProcedures;

			this.CurrentPrincipalID = new Lazy<int>(() => _principalManager.GetCurrentPrincipal().PrincipalID);
		}
		
		/// <summary>
		/// Each comment row is stored in the map and attached to its item or to its parent comment,
		/// depending on TargetType. A reply can only be attached if its parent row came earlier,
		/// because the map lookup throws KeyNotFoundException otherwise. Rows with any other
		/// TargetType stay in the map but are attached nowhere.
		/// </summary>
		private async Task<Dictionary<int, Comment>> ParseCommentsFromReader(System.Data.Common.DbDataReader reader, PartialCollection<Item> items, bool isNoticeboardAdmin)
		{
			// Only the author may edit; the author or a noticeboard admin may delete. Likes is
			// created with the total LikeCount and filled later by ParseLikesFromReader. A null
			// DateModified or Picture becomes null, and a null ExtendedProperties becomes an empty
			// JObject.
			Func<System.Data.Common.DbDataReader, Comment> RowToComment = (System.Data.Common.DbDataReader r) => {
				return new Comment
				{
					Id = (int)r["CommentID"],
					Content = (string)r["Content"],
					Replies = new PartialCollection<Comment>(),
					Posted = (DateTimeOffset)r["DatePosted"],
					Modified = r["DateModified"] is System.DBNull ? null : (DateTimeOffset?)r["DateModified"],
					Picture = r["Picture"] is System.DBNull ? null : (string)r["Picture"],
					ExtendedProperties = r["ExtendedProperties"] is System.DBNull ? new JObject() : JsonConvert.DeserializeObject<JObject>((string)r["ExtendedProperties"]),
					Status = ((Briretro.DAL.EF.DAL.CommentStatus)(int)r["Status"]).ToString(),
					LikedByCurrentUser = (int)r["LikedByCurrentUser"] > 0,
					Author = new User
					{
						Id = (int)r["PrincipalID"],
						DisplayName = (string)r["DisplayName"],
						LoginName = (string)r["LoginName"]
					},
					Likes = new PartialCollection<Like>((int)r["LikeCount"]),
					CurrentUserCanEdit = (int)r["PrincipalID"] == this.CurrentPrincipalID.Value,
					CurrentUserCanDelete = ((int)r["PrincipalID"] == this.CurrentPrincipalID.Value || isNoticeboardAdmin)
				};
			};

			Dictionary<int, Comment> commentMap = new Dictionary<int, Comment>();
			while (await reader.ReadAsync())
			{
				Comment comment = RowToComment(reader);
				// A duplicate comment id makes Add throw ArgumentException.
				commentMap.Add(comment.Id, comment);
				// TargetID is read as a string and must parse as an integer; it is an item id or a
				// comment id depending on TargetType.
				int targetId = Int32.Parse((string)reader["TargetID"]);
				switch ((int)reader["TargetType"])
				{
					case (int)PostType.NBItem:
						// Single throws unless exactly one loaded item has this id.
						items.Single(i => i.Id == targetId).Comments.Add(comment);
						break;
					case (int)PostType.Comment:
						commentMap[targetId].Replies.Add(comment);
						break;
				}
			}
			return commentMap;
		}

		/// <summary>
		/// Author, alternate author, channels and tags arrive as XML fragments with "row" children,
		/// which the local functions turn into objects.
		/// </summary>
		private Item GetItemFromReaderRow(System.Data.Common.DbDataReader reader, string preferredLanguage, bool isNoticeboardAdmin)
		{


			// Returns the first row's user, or null when the fragment has no row.
			Func<System.Xml.Linq.XElement, User> xElementToUser = (rows) => rows.Elements("row").Select(dbAuthorRow => new User
			{
				Id = Int32.Parse(dbAuthorRow.Element("id").Value),
				DisplayName = dbAuthorRow.Element("DisplayName").Value,
				LoginName = dbAuthorRow.Element("LoginName").Value
			}).FirstOrDefault();

			// A missing RightsLevel counts as 0, and a missing CanOnlyEditItsOwn counts as false;
			// only the text "1" counts as true.
			Func<XElement, List<Channel>> xElementToChannelList = (rows) => rows.Elements("row").Select(dbChannelRow => new Channel
			{
				Id = Int32.Parse(dbChannelRow.Element("id").Value),
				Name = dbChannelRow.Element("name").Value,
				RightsLevel = (Channel.ChannelRightsLevel)Int32.Parse(dbChannelRow.Element("RightsLevel")?.Value ?? "0"),
				EditorsCanOnlyEditOwn = (dbChannelRow.Element("CanOnlyEditItsOwn")?.Value ?? "0") == "1"
			}).ToList();

			// The Labels element holds a JSON array of labels.
			Func<XElement, List<Tag>> xElementToTagList = (rows) => rows.Elements("row").Select(dbTagRow => new Tag
			{
				Id = Guid.Parse(dbTagRow.Element("TermId").Value),
				TermSetId = Guid.Parse(dbTagRow.Element("TermSetId").Value),
				Labels = JsonConvert.DeserializeObject<List<TagLabel>>(dbTagRow.Element("Labels").Value)
			}).ToList();

			// DateParseHandling.None keeps date-like strings in ExtendedProperties as strings. The
			// comment total adds top-level and nested counts.
			Item rtn = new Item
			{
				Id = (int)reader["ItemId"],
				Heading = (string)reader["Heading"],
				Summary = reader["Summary"] is System.DBNull ? null : (string)reader["Summary"],
				Content = (string)reader["Content"],
				Start = (DateTimeOffset)reader["Startdate"],
				End = (DateTimeOffset)reader["Enddate"],
				Created = (DateTimeOffset)reader["Created"],
				Modified = (DateTimeOffset)reader["Modified"],
				ExtendedProperties = reader["ExtendedProperties"] is System.DBNull ? new JObject() : JsonConvert.DeserializeObject<JObject>((string)reader["ExtendedProperties"], new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }),
				ExternalId = reader["ExternalId"] is System.DBNull ? null : (string)reader["ExternalId"],
				ReadByCurrentUser = (int)reader["ReadByUser"] == 1,
				Author = xElementToUser(System.Xml.Linq.XElement.Parse((string)reader["Author"])),
				AlternateAuthor = (reader["AlternateAuthor"] is System.DBNull) ? null : xElementToUser(System.Xml.Linq.XElement.Parse((string)reader["AlternateAuthor"])),
				Comments = new PartialCollection<Comment>((int)reader["CommentTopLevelCount"] + (int)reader["CommentNestedCount"]),
				Channels = xElementToChannelList(System.Xml.Linq.XElement.Parse((string)reader["Channels"])),
				Tags = reader["Tags"] is System.DBNull ? null : xElementToTagList(System.Xml.Linq.XElement.Parse((string)reader["Tags"])),
				ContentType = new ContentType
				{
					Id = (int)reader["ContentTypeID"],
					Name = (string)reader["ContentTypeName"],
					MetaData = JsonConvert.DeserializeObject((string)reader["ContentTypeMetaData"]),
					Active = (bool)reader["ContentTypeIsActive"]
				},
				LikedByCurrentUser = (int)reader["LikedByCurrentUser"] > 0,
				Likes = new PartialCollection<Like>((int)reader["LikeCount"])
			};
			// Edit rights come from any channel granting Write without the own-items restriction,
			// from being the author or alternate author, or from admin status. For example, with
			// one Write channel that has EditorsCanOnlyEditOwn set, a user who is not an author or
			// admin gets false.
			rtn.EditAllowedByCurrentUser = rtn.Channels.Any(c => c.RightsLevel == Channel.ChannelRightsLevel.Write && c.EditorsCanOnlyEditOwn == false) || rtn.Author.Id == this.CurrentPrincipalID.Value || rtn.AlternateAuthor?.Id == this.CurrentPrincipalID.Value || isNoticeboardAdmin;

			rtn.Translations = reader["TranslatedValues"] is System.DBNull ? null : JsonConvert.DeserializeObject<List<Translation>>((string)reader["TranslatedValues"]);
			if (rtn.Translations != null)
			{
				if (!string.IsNullOrWhiteSpace(preferredLanguage))
				{
					// Matching ignores case under the current culture, and the first matching
					// translation wins.
					Translation translation = rtn.Translations.FirstOrDefault(t => t.LanguageCode.Equals(preferredLanguage, StringComparison.CurrentCultureIgnoreCase));
					if (translation != null)
					{
						rtn.CurrentLanguage = translation.LanguageCode;
						// Only keys that are present override a field. A translation holding only
						// "heading" replaces the heading and keeps the original summary and
						// content.
						rtn.Heading = translation.TranslatedValues.ContainsKey("heading") ? (string)translation.TranslatedValues["heading"] : rtn.Heading;
						rtn.Summary = translation.TranslatedValues.ContainsKey("summary") ? (string)translation.TranslatedValues["summary"] : rtn.Summary;
						rtn.Content = translation.TranslatedValues.ContainsKey("content") ? (string)translation.TranslatedValues["content"] : rtn.Content;
						// Every other translated key adds or overwrites an entry in
						// ExtendedProperties.
						translation.TranslatedValues
							.Where(tv => tv.Key != "heading" && tv.Key != "summary" && tv.Key != "content")
							.ToList()
							.ForEach(tv =>
							{
								rtn.ExtendedProperties[tv.Key] = JToken.FromObject(tv.Value);
							});
					}
				}
				// All language codes are listed even when no preferred language was given or
				// matched; in those cases CurrentLanguage stays unset.
				rtn.AvailableLanguages = rtn.Translations.Select(t => t.LanguageCode).ToList();
			}
			return rtn;
		}

		/// <summary>
		/// Reads three consecutive result sets: item likes, then likes on top-level comments, then
		/// likes on replies. The last target found is kept, so consecutive rows for the same target
		/// skip the lookup.
		/// </summary>
		private async Task ParseLikesFromReader(System.Data.Common.DbDataReader reader, Dictionary<int, Comment> commentMap, PartialCollection<Item> items)
		{
			Func<System.Data.Common.DbDataReader, Like> RowToLike = (r) => new Like
			{
				Id = (int)r["LikeID"],
				Author = new User
				{
					Id = (int)r["PrincipalID"],
					DisplayName = (string)r["DisplayName"],
					LoginName = (string)r["LoginName"]
				}
			};

			Item currentNBItem = null;
			while (await reader.ReadAsync())
			{
				int nbItemId = (int)reader["NbItemId"];
				// Single throws if the like refers to an item that was not loaded.
				currentNBItem = currentNBItem != null && currentNBItem.Id == nbItemId ? currentNBItem : items.Single(i => i.Id == nbItemId);
				currentNBItem.Likes.Add(RowToLike(reader));
			}

			Comment currentComment = null;
			await reader.NextResultAsync();
			while (await reader.ReadAsync())
			{
				int topCommentId = (int)reader["TopComment"];
				// currentComment carries over into the reply loop, so a reply like can reuse it
				// when the ids match.
				currentComment = currentComment != null && currentComment.Id == topCommentId ? currentComment : commentMap[(int)reader["TopComment"]];
				currentComment.Likes.Add(RowToLike(reader));
			}

			await reader.NextResultAsync();
			while (await reader.ReadAsync())
			{
				int replyCommentId = (int)reader["ReplyComment"];
				currentComment = currentComment != null && currentComment.Id == replyCommentId ? currentComment : commentMap[(int)reader["ReplyComment"]];
				currentComment.Likes.Add(RowToLike(reader));
			}
		}

		/// <summary>
		/// The options object is changed in place, so the caller sees the adjusted values.
		/// </summary>
		private async Task<PartialCollection<Item>> ExecuteAsync(ListOptions options, int? channelSetId = null, Guid? viewId = null, int? itemId = null)
		{
			// The cap becomes what remains after skipping. For example, maxTotalCount 25 with skip
			// 10 gives 15; take 0 becomes 1; and a take of 20 then raises the cap from 15 to 20.
			options.maxTotalCount = options.maxTotalCount - options.skip;
			options.contentTypes = options.contentTypes?.ToLower();
			if (options.take < 1)
			{
				options.take = 1;
			}
			if (options.maxTotalCount < options.take)
			{
				options.maxTotalCount = options.take;
			}
			// The admin check runs once per call, and its result is passed to both the procedure
			// and the parsers.
			bool isNoticeboardAdmin = await this.getIsUserNoticeboardAdmin.ExecuteAsync();
			using (Briretro.DAL.EF.DAL.MeldeviaContainer db = new Briretro.DAL.EF.DAL.MeldeviaContainer())
			{
				// The command uses the context's own connection, which must be opened before the
				// reader can run.
				var cmd = db.Database.Connection.CreateCommand();
				await cmd.Connection.OpenAsync();
				PartialCollection<Item> rtn = new PartialCollection<Item>();

				// Filters are matched as substrings and can combine. Each matching filter replaces
				// the caller's date bound with the current time, read separately each time.
				if (options.filters?.Contains("archived") ?? false)
				{
					options.maxEndDate = DateTimeOffset.Now;
				}
				if (options.filters?.Contains("current") ?? false)
				{
					options.maxStartDate = DateTimeOffset.Now;
					options.minEndDate = DateTimeOffset.Now;
				}
				if (options.filters?.Contains("future") ?? false)
				{
					options.minStartDate = DateTimeOffset.Now;
				}

				// "news" matches unless "corporate" comes right before it, so "corporatenews"
				// alone does not set the news flag but "news,corporatenews" does; "video" and
				// "office365video" work the same way. Channel and author ids are comma-separated,
				// and each must parse as an integer or FormatException is thrown.
				using (DbDataReader reader = await this.storedProcedures.NBGetItems(cmd, this.CurrentPrincipalID.Value, isNoticeboardAdmin, options.take, options.skip, options.likesToGet, options.commentsToGet, options.maxTotalCount, channelSetId, viewId, itemId, (options.filters?.Contains("mine") ?? false), (options.filters?.Contains("unread") ?? false), (options.contentTypes != null ? Regex.IsMatch(options.contentTypes, @"(?<!corporate)news") : false), (options.contentTypes != null ? Regex.IsMatch(options.contentTypes, @"(?<!office365)video") : false), options.contentTypes?.Contains("rss") ?? false, options.contentTypes?.Contains("office365video") ?? false, options.contentTypes?.Contains("corporatenews") ?? false, options.minStartDate, options.maxStartDate, options.minEndDate, options.maxEndDate, options.channelIds?.Split(',').Select(x => Int32.Parse(x)).ToList(), options.authorIds?.Split(',').Select(x => Int32.Parse(x)).ToList(), options.tagIds?.Split(',').ToList(), options.searchTerm))
				{
					// The first result set has a single row, and skip is added back so the total
					// counts from the start of the list.
					await reader.ReadAsync();
					rtn.TotalCount = (int)reader["TotalCount"] + options.skip;
					await reader.NextResultAsync(); // Total count calc
					while (await reader.ReadAsync())
					{
						rtn.Add(GetItemFromReaderRow(reader, options.preferredLanguage, isNoticeboardAdmin));
					}
					// Comments come before likes, so likes can only be matched to comments after
					// the comment map has been built.
					if (options.commentsToGet > 0)
					{
						await reader.NextResultAsync(); // Comments
						Dictionary<int, Comment> comments = await ParseCommentsFromReader(reader, rtn, isNoticeboardAdmin);
						if (options.likesToGet > 0)
						{
							await reader.NextResultAsync(); // Likes
							await ParseLikesFromReader(reader, comments, rtn);
						}
					}
					else if (options.likesToGet > 0)
					{
						await reader.NextResultAsync(); // Likes
						// Without comments, the map is empty, and only item likes can find a
						// target.
						await ParseLikesFromReader(reader, new Dictionary<int, Comment>(), rtn);
					}
				}
				// The connection is closed before the context is disposed.
				cmd.Connection.Close();
				return rtn;
			}
		}

		public async Task<PartialCollection<Item>> GetItemsAsync(ListOptions options) => await ExecuteAsync(options);

		public async Task<PartialCollection<Item>> GetItemsByChannelSetAsync(int channelSetId, ListOptions options) => await ExecuteAsync(options, channelSetId: channelSetId);

		public async Task<PartialCollection<Item>> GetItemsByViewAsync(Guid viewId, ListOptions options) => await ExecuteAsync(options, viewId: viewId);

		/// <summary>
		/// The single-item options are wrapped with the default paging; the result is null when no
		/// item is returned.
		/// </summary>
		public async Task<Item> GetItemByIdAsync(int itemId, SingleItemOptions options) => (await ExecuteAsync(new ListOptions(options), itemId: itemId)).FirstOrDefault();

		/// <summary>
		/// A count of zero means comments or likes are not read.
		/// </summary>
		public class SingleItemOptions
		{
			public string preferredLanguage;
			public int commentsToGet;
			public int likesToGet;
		}

		/// <summary>
		/// Author, channel and tag ids are comma-separated strings, and take and maxTotalCount both
		/// default to 25.
		/// </summary>
		public class ListOptions : SingleItemOptions
		{
			public int take = 25;
			public int skip;
			public int maxTotalCount = 25;
			public string searchTerm;
			public string filters;
			public string contentTypes;
			public DateTimeOffset? minStartDate;
			public DateTimeOffset? maxStartDate;
			public DateTimeOffset? minEndDate;
			public DateTimeOffset? maxEndDate;
			public string authorIds;
			public string channelIds;
			public string tagIds;

			/// <summary>
			/// Copies only the shared fields; paging and filters keep their defaults.
			/// </summary>
			public ListOptions(SingleItemOptions singleItemOptions)
			{
				this.preferredLanguage = singleItemOptions.preferredLanguage;
				this.commentsToGet = singleItemOptions.commentsToGet;
				this.likesToGet = singleItemOptions.likesToGet;
			}

			public ListOptions() { }
		}
	}
}
