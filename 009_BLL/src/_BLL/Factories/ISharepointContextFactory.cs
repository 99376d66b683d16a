namespace Briretro.BLL.Factories
{
    public interface ISharepointContextFactory
    {
        string GetCurrentUserToken(string resource);
    }
}
