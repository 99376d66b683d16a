/*
 * An instance of an app, with its administrators and site creators held as join rows keyed by
 * instance and principal.
 */
using System;
using System.Collections.Generic;

namespace BusinessApp.Model
{
    public class BA_Instance
    {
        public int Id { get; set; }
        public int AppId { get; set; }
        public virtual BA_App App { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public Guid? SharePointWebId { get; set; }
        public bool IsArchived { get; set; }
        /// <summary>
        /// Initialised so a new instance has empty lists before it is saved or loaded.
        /// </summary>
        public virtual ICollection<BA_InstancePrincipal> Administrators { get; set; } = new List<BA_InstancePrincipal>();
        public virtual ICollection<BA_InstanceBA_Principal> SiteCreators { get; set; } = new List<BA_InstanceBA_Principal>();
    }
}
