/*
 * Declares a synchronous, parameterless boolean query about whether the current user is external.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserExternal
    {
        bool Get();
    }
}
