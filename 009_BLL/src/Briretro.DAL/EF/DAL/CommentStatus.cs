/*
 * The states a Comment stores in its Status column, as these integers.
 */
namespace Briretro.DAL.EF.DAL
{
    public enum CommentStatus
    {
        New = 0,
        Edited = 1,
        Deleted = 2
    }
}
