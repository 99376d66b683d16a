/*
 * The kinds of principal stored in Principal.Type, as these integers.
 */
namespace Briretro.DAL.EF.DAL
{
    public enum PrincipalType
    {
        User = 1,
        Group = 2,
        Audience = 3,
        CustomAudience = 4,
        HiddenAudience = 5,
        AzureGroup = 6
    }
}
