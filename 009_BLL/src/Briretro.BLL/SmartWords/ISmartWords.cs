namespace Briretro.BLL.SmartWords
{
    // All smart words of the platform at once.
    public interface ISmartWords : ISmartWord
    {
    }
}
