/*
 * Named roles for admin sections, modules and content; values follow declaration order from 0, so
 * inserting a member renumbers every later one.
 */
namespace Briretro.BLL.Objects
{
    public enum MeldeviaRole
    {
        Admin,
        MeldeviaAdmin,
        Admin_Global_Admin,
        Admin_Languages_Admin,
        Admin_ForgetUser_Admin,
        Admin_Audience_Admin,
        Admin_Timerjob_Admin,
        Modules_Global_Admin,
        FullControl,
        Developer,
        Sponsor,
        CategoryAdministrator,
        InstanceAdministrator,
        ManualEditorialProcessor
    }
}
