/*
 * A page of sites with the roles, principals and metadata definitions they refer to kept in
 * separate lists, plus the time spent in SQL and in restructuring and a total count.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace BusinessApp.BLL.Queries.Sites
{
    public class SitesResult
    {
        public List<SiteResult> Sites { get; set; } = new List<SiteResult>();
        public List<RoleResult> Roles { get; set; } = new List<RoleResult>();
        public List<PrincipalDto> Principals { get; set; } = new List<PrincipalDto>();
        public List<MetadataDefinitionResult> MetadataDefinitions { get; set; } = new List<MetadataDefinitionResult>();
        public TimeSpan SqlExecutionTime { get; set; }
        public TimeSpan RestructuringExecutionTime { get; set; }
        public int TotalCount { get; set; }
    }
}
