/*
 * The kinds of link a PL_Link stores in its Type column, as these integers.
 */
namespace Briretro.DAL.EF.DAL
{
    public enum PersonalLinkType
    {
        Corporate = 0,
        Personal = 1,
        System = 2,
        Application = 3,
        CorporateList = 4
    }
}
