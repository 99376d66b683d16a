/*
 * Authorizes a Web API request when the lifecycle manager reports the database is not the current
 * application's, or otherwise when the caller passes the base check for the single given role.
 */
using System.Web.Http.Controllers;
using Briretro.BLL.Attributes;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace ExportImport.BLL.Controllers.Attributes
{
    public class MeldeviaAdminsOnlyOrMergedDatabaseAttribute : MeldeviaRoleMembersOnlyAttribute
    {
        public MeldeviaAdminsOnlyOrMergedDatabaseAttribute(MeldeviaRole role)
            : base(new[] { role })
        {
        }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            // Because || short-circuits, the role check runs only when the database belongs to the
            // current application.
            return !Ioc.Resolve<IAppLifeCycleManager>().DatabaseBelongsToCurrentMeldeviaApplication() || base.IsAuthorized(actionContext);
        }
    }
}
