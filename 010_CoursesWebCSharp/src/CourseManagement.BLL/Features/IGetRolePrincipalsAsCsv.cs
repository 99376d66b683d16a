/*
 * Contract with one call: a GetRolePrincipalsAsCsv.Query goes in and its Result comes back.
 */
namespace CourseManagement.BLL.Features
{
    public interface IGetRolePrincipalsAsCsv
    {
        GetRolePrincipalsAsCsv.Result Get(GetRolePrincipalsAsCsv.Query query);
    }
}
