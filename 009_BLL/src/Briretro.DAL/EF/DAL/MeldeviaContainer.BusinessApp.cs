/*
 * Adds the BusinessApp tables to the Meldevia context, so their rows share its connection and
 * SaveChanges. Only the set properties are declared here, and the main OnModelCreating configures
 * none of these types. Their mapping therefore comes from the types' own attributes and EF
 * conventions.
 */
using System.Data.Entity;
using BusinessApp.Model;

namespace Briretro.DAL.EF.DAL
{
    // The BusinessApp (002) tables; BusinessApp.Model.BriretroBusinessAppEntities is this model too.
    public partial class MeldeviaContainer
    {
        public virtual DbSet<BA_App> BA_App { get; set; }
        public virtual DbSet<BA_Instance> BA_Instance { get; set; }
        public virtual DbSet<BA_InstancePrincipal> BA_InstancePrincipal { get; set; }
        public virtual DbSet<BA_InstanceBA_Principal> BA_InstanceBA_Principal { get; set; }
        public virtual DbSet<BA_Principal> BA_Principal { get; set; }
        public virtual DbSet<BA_SiteType> BA_SiteType { get; set; }
        public virtual DbSet<BA_Role> BA_Role { get; set; }
        public virtual DbSet<BA_RoleDefaultPrincipals> BA_RoleDefaultPrincipals { get; set; }
        public virtual DbSet<BA_Site> BA_Site { get; set; }
        public virtual DbSet<BA_SiteRole> BA_SiteRole { get; set; }
        /// <summary>
        /// The property name is plural, but EF names the table from the entity type. The table name
        /// therefore comes from BA_SiteRolePrincipal, not from this property.
        /// </summary>
        public virtual DbSet<BA_SiteRolePrincipal> BA_SiteRolePrincipals { get; set; }
        public virtual DbSet<BA_MetadataDefinition> BA_MetadataDefinition { get; set; }
        public virtual DbSet<BA_SiteMetadata> BA_SiteMetadata { get; set; }
    }
}
