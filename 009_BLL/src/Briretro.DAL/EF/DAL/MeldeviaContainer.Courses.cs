using System.Data.Entity;
using BusinessApp.Model;

namespace Briretro.DAL.EF.DAL
{
    // Course management (010): the mail templates of each course instance.
    public partial class MeldeviaContainer
    {
        /// <summary>
        /// The table is named Courses_InstanceConfiguration, as the entity, not pluralized.
        /// </summary>
        public virtual DbSet<Courses_InstanceConfiguration> Courses_InstanceConfiguration { get; set; }
    }
}
