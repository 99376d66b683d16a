/*
 * A noticeboard item as sent to and from clients, with comments and likes as pages carrying total
 * counts. When saved through AddOrUpdateItem, Id 0 means a new item, a default Start or End means
 * now or no end, and both come back in UTC.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Noticeboard.BLL.V3.Models
{
    public class Item
    {
        public int Id { get; set; }
        public string Heading { get; set; }
        public string Summary { get; set; }
        public string Content { get; set; }
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset End { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset Modified { get; set; }
        /// <summary>
        /// Saved as compact JSON text.
        /// </summary>
        public JObject ExtendedProperties { get; set; }
        public string ExternalId { get; set; }
        public bool ReadByCurrentUser { get; set; }
        public User Author { get; set; }
        public User AlternateAuthor { get; set; }
        public PartialCollection<Comment> Comments { get; set; }
        public List<Channel> Channels { get; set; }
        public List<Tag> Tags { get; set; }
        public ContentType ContentType { get; set; }
        public bool LikedByCurrentUser { get; set; }
        public PartialCollection<Like> Likes { get; set; }
        /// <summary>
        /// Set to true in the result of a successful save.
        /// </summary>
        public bool EditAllowedByCurrentUser { get; set; }
        public List<Translation> Translations { get; set; }
        public string CurrentLanguage { get; set; }
        public List<string> AvailableLanguages { get; set; }
    }
}
