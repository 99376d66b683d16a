namespace BusinessApp.BLL.Managers
{
    // Site search of an instance; SiteController takes it without calling it.
    public interface ISiteSearchManager
    {
    }
}
