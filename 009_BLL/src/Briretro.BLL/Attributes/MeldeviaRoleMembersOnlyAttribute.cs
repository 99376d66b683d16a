/*
 * Lets the action run only when the current user is in at least one of the roles given to the
 * attribute. Otherwise it answers 403 Forbidden.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Attributes
{
    public class MeldeviaRoleMembersOnlyAttribute : AuthorizeAttribute
    {
        private readonly MeldeviaRole[] _roles;

        public MeldeviaRoleMembersOnlyAttribute(params MeldeviaRole[] roles)
        {
            _roles = roles;
        }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            // Resolved on each call, since one filter attribute instance serves many requests.
            return Ioc.Resolve<IRightsManager>().IsCurrentUserInAnyMeldeviaRole(_roles);
        }

        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            // Overrides the base class's 401 answer.
            actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Forbidden);
        }
    }
}
