namespace Briretro.DAL.EF.DAL
{
    // What a comment, like or mention is about (1 = noticeboard item, 2 = comment, as the noticeboard's SQL reads them).
    public enum PostType
    {
        /// <summary>
        /// Starts at 1, so the default value 0 names no member.
        /// </summary>
        NBItem = 1,
        Comment = 2,
        CorporateNews = 3,
        ContentPage = 4,
        ManualPage = 5,
        Kanban = 6
    }
}
