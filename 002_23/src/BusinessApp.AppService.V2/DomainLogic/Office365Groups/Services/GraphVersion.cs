/*
 * Enumerates two Graph version choices, Beta and V1_0; Beta has the default value zero.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
    public enum GraphVersion
    {
        Beta,
        V1_0
    }
}
