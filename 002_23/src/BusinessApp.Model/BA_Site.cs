/*
 * A site entity: its type, name, location, state, creator and role memberships.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace BusinessApp.Model
{
    public class BA_Site
    {
        public int Id { get; set; }

        [Column("SiteType_Id")]
        public int SiteTypeId { get; set; }
        public virtual BA_SiteType SiteType { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Left null by SiteCreationWorker when a site is requested.
        /// </summary>
        public Guid? SharePointWebId { get; set; }
        public SiteStatus Status { get; set; }
        public Guid? O365GroupId { get; set; }
        public DateTime Created { get; set; }

        [Column("CreatedBy_PrincipalId")]
        public int? CreatedByPrincipalId { get; set; }
        public virtual ICollection<BA_SiteRole> SiteRoles { get; set; } = new List<BA_SiteRole>();
    }
}
