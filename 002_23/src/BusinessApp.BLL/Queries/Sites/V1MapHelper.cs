/*
 * Turns one site's reference lists back into full DTOs by looking each id up in the shared lists
 * of the result. Metadata values whose definition is missing are dropped, while a role or
 * principal id with no match makes First throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Briretro.BLL.Objects;
using BusinessApp.BLL.Objects;
using Newtonsoft.Json;

namespace BusinessApp.BLL.Queries.Sites
{
    // The V1 site result as the V1 DTOs: metadata values as text (dates ISO 8601, select values {"name":..,"value":..}),
    // roles with their principals.
    public static class V1MapHelper
    {
        /// <summary>
        /// Each value scans the definitions list, so cost grows with values times definitions; the
        /// output keeps the order of siteMetadata.
        /// </summary>
        public static IEnumerable<MetadataDto> MapToSiteMetadata(List<MetadataResult> siteMetadata, List<MetadataDefinitionResult> definitions)
        {
            return siteMetadata.Select(m => new { Value = m, Definition = definitions.FirstOrDefault(d => d.Id == m.DefinitionId) })
                .Where(m => m.Definition != null)
                .Select(m => new MetadataDto
                {
                    MetadataDefinition = new MetadataDefinitionDto { Id = m.Definition.Id, Name = m.Definition.Name, Type = m.Definition.Type, Required = m.Definition.Required },
                    Value = Text(m.Value, m.Definition.Type)
                }).ToList();
        }

        /// <summary>
        /// Roles keep the order of siteRoles and principals the order of each reference's
        /// RolePrincipals; every id must be present in roles and principals.
        /// </summary>
        public static IEnumerable<SiteRoleDto> MapToSiteRoles(List<RoleReferenceResult> siteRoles, List<RoleResult> roles, List<PrincipalDto> principals)
        {
            return siteRoles.Select(reference => new { Reference = reference, Role = roles.First(r => r.Id == reference.Id) })
                .Select(r => new SiteRoleDto
                {
                    Id = r.Role.Id, Name = r.Role.Name, InternalName = r.Role.InternalName,
                    CanAddToOwnRole = r.Role.CanAddToOwnRole, CanRemoveFromOwnRole = r.Role.CanRemoveFromOwnRole,
                    Principals = r.Reference.RolePrincipals.Select(rp => new { Row = rp, Principal = principals.First(p => p.PrincipalID == rp.PrincipalId) })
                        .Select(p => new SiteRolePrincipalDto
                        {
                            Id = p.Principal.PrincipalID, LoginName = p.Principal.LoginName, DisplayName = p.Principal.DisplayName, Email = p.Principal.Email,
                            GroupId = p.Principal.GroupId, Type = p.Principal.Type, Added = p.Row.Added, AddedByPrincipalId = p.Row.AddedByPrincipalId
                        }).ToList()
                }).ToList();
        }

        /// <summary>
        /// Returns the date in round-trip form when DateValue is above DateTimeOffset.MinValue, so
        /// a value with no date set (the default) falls through to Value.
        /// </summary>
        private static string Text(MetadataResult value, string type)
        {
            if (value.DateValue > DateTimeOffset.MinValue)
            {
                return value.DateValue.ToString("o", CultureInfo.InvariantCulture);
            }

            // IFormattable values such as numbers are written with the invariant culture, so 1.5
            // gives "1.5" and not "1,5"; a null Value gives null.
            var text = value.Value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.Value?.ToString();
            // A select value already in JSON (starting with '{' after leading spaces) passes
            // unchanged, plain text Red becomes {"name":"Red","value":"Red"}, and empty or null
            // text is returned as is.
            return type == "select" && !string.IsNullOrEmpty(text) && !text.TrimStart().StartsWith("{") ? JsonConvert.SerializeObject(new { name = text, value = text }) : text;
        }
    }
}
