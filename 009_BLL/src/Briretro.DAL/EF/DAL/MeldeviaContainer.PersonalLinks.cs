/*
 * Adds the personal-link tables to the Meldevia context. OnPersonalLinksCreating supplies the two
 * relations that the entity attributes do not express. The main OnModelCreating must call it for
 * these mappings to apply.
 */
using System.Data.Entity;

namespace Briretro.DAL.EF.DAL
{
    // Personal links (014): links, corporate categories, views and each principal's categories and link orders.
    public partial class MeldeviaContainer
    {
        public virtual DbSet<PL_Link> PL_Link { get; set; }
        public virtual DbSet<PL_Category> PL_Category { get; set; }
        public virtual DbSet<PL_LinkViewer> PL_LinkViewer { get; set; }
        public virtual DbSet<PL_LinkOrder> PL_LinkOrder { get; set; }
        public virtual DbSet<PL_ViewLinkDenied> PL_ViewLinkDenied { get; set; }
        public virtual DbSet<PL_LinkUserCategory> PL_LinkUserCategory { get; set; }
        public virtual DbSet<PL_View> PL_View { get; set; }
        public virtual DbSet<PL_UserCategory> PL_UserCategory { get; set; }

        /// <summary>
        /// Static and called only from OnModelCreating. It receives the model builder before the
        /// model is built and cached.
        /// </summary>
        private static void OnPersonalLinksCreating(DbModelBuilder modelBuilder)
        {
            // Maps a one-sided many-to-many: PL_Link.PL_View has no back collection on PL_View.
            // The join rows live in PL_ViewLink, with the link id as the left key and the view id
            // as the right key.
            modelBuilder.Entity<PL_Link>().HasMany(l => l.PL_View).WithMany()
                .Map(m => m.ToTable("PL_ViewLink").MapLeftKey("PL_Link_LinkID").MapRightKey("PL_View_ViewID"));
            // Every PL_LinkOrder must have a PL_UserCategory, found through UserCategoryId. That
            // column is also part of the order's composite key.
            modelBuilder.Entity<PL_UserCategory>().HasMany(c => c.PL_LinkOrder).WithRequired().HasForeignKey(o => o.UserCategoryId);
        }
    }
}
