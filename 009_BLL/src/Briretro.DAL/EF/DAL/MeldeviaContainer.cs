using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace Briretro.DAL.EF.DAL
{
    // The Meldevia database (connection string "MeldeviaContainer"); its tables are created by MeldeviaSchema.sql.
    // Each part's entities are added in a partial file of its own; tables are named as the entity classes, or by their [Table] attribute.
    public partial class MeldeviaContainer : DbContext
    {
        static MeldeviaContainer()
        {
            // With a null initializer EF never creates or migrates this database; the schema must
            // already exist.
            Database.SetInitializer<MeldeviaContainer>(null);
        }

        public MeldeviaContainer()
            : base("name=MeldeviaContainer")
        {
        }

        public virtual DbSet<Principal> Principal { get; set; }
        public virtual DbSet<Language> Language { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this, EF would look for plural table names.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // Both sides of the grouping are principals; the join table's column names must match
            // the schema.
            modelBuilder.Entity<Principal>().HasMany(p => p.Members).WithMany(p => p.Groups)
                .Map(m => m.ToTable("PrincipalGrouping").MapLeftKey("Groups_PrincipalID").MapRightKey("Members_PrincipalID"));
            OnPersonalLinksCreating(modelBuilder);
        }
    }
}
