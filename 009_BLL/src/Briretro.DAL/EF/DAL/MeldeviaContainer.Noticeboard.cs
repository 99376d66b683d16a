/*
 * Adds the noticeboard tables to the Meldevia context: channels and their rights, items with their
 * tags and translations, reads, channel sets, and views. It also holds each principal's mandatory,
 * suggested, denied and personal channel choices within a set.
 */
using System.Data.Entity;

namespace Briretro.DAL.EF.DAL
{
    public partial class MeldeviaContainer
    {
        public virtual DbSet<NB_ContentType> NB_ContentType { get; set; }
        public virtual DbSet<NB_Channel> NB_Channel { get; set; }
        public virtual DbSet<NB_ChannelRights> NB_ChannelRights { get; set; }
        public virtual DbSet<NB_Item> NB_Item { get; set; }
        /// <summary>
        /// A join row between a channel and an item. Its two-part key lets an item sit in several
        /// channels, but only once in each.
        /// </summary>
        public virtual DbSet<NB_Channel_Item> NB_Channel_Item { get; set; }
        public virtual DbSet<NB_Read> NB_Read { get; set; }
        public virtual DbSet<NB_ItemTag> NB_ItemTag { get; set; }
        public virtual DbSet<NB_ItemTranslation> NB_ItemTranslation { get; set; }
        public virtual DbSet<NB_ChannelSet> NB_ChannelSet { get; set; }
        public virtual DbSet<NB_ChannelSet_Channel> NB_ChannelSet_Channel { get; set; }
        public virtual DbSet<NB_View> NB_View { get; set; }
        public virtual DbSet<NB_Mandatory> NB_Mandatory { get; set; }
        public virtual DbSet<NB_Suggested> NB_Suggested { get; set; }
        /// <summary>
        /// Its key columns are named NB_ChannelSetID and NB_ChannelId, not ChannelSetID and
        /// ChannelID as in the other choice tables.
        /// </summary>
        public virtual DbSet<NB_SuggestedDeny> NB_SuggestedDeny { get; set; }
        public virtual DbSet<NB_Personal> NB_Personal { get; set; }
    }
}
