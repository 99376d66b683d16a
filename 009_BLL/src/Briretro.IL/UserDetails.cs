using System;

namespace Briretro.IL
{
    // A user as Microsoft Graph returns it (property names as in its JSON).
    public class UserDetails
    {
        public string id { get; set; }
        public string displayName { get; set; }
        public string mail { get; set; }
        public string userPrincipalName { get; set; }
        public string[] otherMails { get; set; }

        /// <summary>
        /// Null when id is missing or not a GUID, so callers can tell an unusable id apart from a
        /// real one.
        /// </summary>
        public Guid? GetId => Guid.TryParse(id, out var guid) ? guid : (Guid?)null;
    }
}
