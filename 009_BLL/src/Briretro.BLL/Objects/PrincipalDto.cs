/*
 * A principal of some PrincipalType passed between layers, built from raw values or copied from an
 * EF Principal entity. GroupId and Id are both optional Guids. Members holds child principals and
 * is filled by none of the constructors, so it stays null until a caller sets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Objects
{
    public class PrincipalDto
    {
        /// <summary>
        /// Leaves every property at its default.
        /// </summary>
        public PrincipalDto()
        {
        }

        /// <summary>
        /// Email, LanguageTag, SearchQuery, Id and Members stay unset.
        /// </summary>
        public PrincipalDto(int principalId, string loginName, string displayName, Guid? groupId, PrincipalType type)
        {
            PrincipalID = principalId;
            LoginName = loginName;
            DisplayName = displayName;
            GroupId = groupId;
            Type = type;
        }

        /// <summary>
        /// Chains to the five-argument constructor first, then adds the mail.
        /// </summary>
        public PrincipalDto(int principalId, string loginName, string displayName, string email, Guid? groupId, PrincipalType type)
            : this(principalId, loginName, displayName, groupId, type)
        {
            Email = email;
        }

        /// <summary>
        /// Copies the entity's scalar fields, mapping ADId to Id; a null principal throws
        /// NullReferenceException on the first access.
        /// </summary>
        public PrincipalDto(Principal principal)
        {
            PrincipalID = principal.PrincipalID;
            Type = principal.Type;
            DisplayName = principal.DisplayName;
            LoginName = principal.LoginName;
            Email = principal.Email;
            LanguageTag = principal.LanguageTag;
            SearchQuery = principal.SearchQuery;
            GroupId = principal.GroupId;
            Id = principal.ADId;
        }

        public int PrincipalID { get; set; }
        public PrincipalType Type { get; set; }
        public string DisplayName { get; set; }
        public string LoginName { get; set; }
        public string Email { get; set; }
        public string LanguageTag { get; set; }
        public string SearchQuery { get; set; }
        public Guid? GroupId { get; set; }
        public Guid? Id { get; set; }
        public List<PrincipalDto> Members { get; set; }
    }
}
