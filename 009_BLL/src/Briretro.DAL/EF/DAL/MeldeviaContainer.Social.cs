/*
 * Exposes comments, likes, mentions and page reads. Each of these rows is tied to a target by its
 * TargetID.
 */
using System.Data.Entity;

namespace Briretro.DAL.EF.DAL
{
    public partial class MeldeviaContainer
    {
        public virtual DbSet<Comment> Comment { get; set; }
        public virtual DbSet<Like> Like { get; set; }
        public virtual DbSet<Mentio> Mentio { get; set; }
        public virtual DbSet<SP_Read> SP_Read { get; set; }
    }
}
