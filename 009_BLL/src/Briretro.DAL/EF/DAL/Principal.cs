/*
 * A user, group or audience, with its identity fields, directory ids and sync and activity times.
 * Members and Groups are the two ends of one many-to-many. OnModelCreating maps them to
 * PrincipalGrouping, with the group as the left key.
 */
using System;
using System.Collections.Generic;

namespace Briretro.DAL.EF.DAL
{
    public class Principal
    {
        public int PrincipalID { get; set; }
        public PrincipalType Type { get; set; }
        public string DisplayName { get; set; }
        public string LoginName { get; set; }
        public string Email { get; set; }
        public string LanguageTag { get; set; }
        public string SearchQuery { get; set; }
        public Guid? ADId { get; set; }
        public Guid? GroupId { get; set; }
        public DateTime? LastSync { get; set; }
        public DateTime? LastActive { get; set; }
        /// <summary>
        /// Both collections start empty, so a new principal can be linked before it is saved.
        /// </summary>
        public virtual ICollection<Principal> Members { get; set; } = new List<Principal>();
        public virtual ICollection<Principal> Groups { get; set; } = new List<Principal>();
    }
}
