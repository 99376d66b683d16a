/*
 * Looks up a department by its name.
 */
namespace Briretro.BLL.SmartWords
{
    public interface IDepartmentManager
    {
        Department GetDepartment(string name);
    }
}
