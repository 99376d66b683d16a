/*
 * Implements ISiteSearchManager with a class that declares no members of its own.
 */
namespace BusinessApp.BLL.Managers
{
    public class SiteSearchManager : ISiteSearchManager
    {
    }
}
