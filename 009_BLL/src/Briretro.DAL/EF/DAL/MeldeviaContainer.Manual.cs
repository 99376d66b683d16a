/*
 * Exposes the handbook-read rows (Manual) through the shared Meldevia context.
 */
using System.Data.Entity;

namespace Briretro.DAL.EF.DAL
{
    public partial class MeldeviaContainer
    {
        public virtual DbSet<Manual> Manual { get; set; }
    }
}
