using System.Data.Entity;

namespace Briretro.DAL.EF.DAL
{
    // The Meldevia database (connection string "MeldeviaContainer"); its tables are created by MeldeviaSchema.sql.
    public class MeldeviaContainer : DbContext
    {
        static MeldeviaContainer()
        {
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
            modelBuilder.Entity<Principal>().ToTable("Principal");
            modelBuilder.Entity<Principal>().HasMany(p => p.Members).WithMany(p => p.Groups)
                .Map(m => m.ToTable("PrincipalGrouping").MapLeftKey("Groups_PrincipalID").MapRightKey("Members_PrincipalID"));
            modelBuilder.Entity<Language>().ToTable("Language");
        }
    }
}
