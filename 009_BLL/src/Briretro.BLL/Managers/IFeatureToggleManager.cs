/*
 * Contract for asking whether a named feature toggle is active.
 */
namespace Briretro.BLL.Managers
{
    public interface IFeatureToggleManager
    {
        bool IsActive(string name);
    }
}
