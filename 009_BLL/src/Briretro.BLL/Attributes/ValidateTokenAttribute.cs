/*
 * Runs as an authorization filter before the action. The opt-out attribute is looked up on the
 * action and on its controller, so marking a controller exempts all its actions.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;

namespace Briretro.BLL.Attributes
{
    // Global filter: a call needs a signed-in user unless its action or controller has [DisableValidateTokenCheck].
    public class ValidateTokenAttribute : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            if (actionContext.ActionDescriptor.GetCustomAttributes<DisableValidateTokenCheckAttribute>().Any()
                || actionContext.ControllerContext.ControllerDescriptor.GetCustomAttributes<DisableValidateTokenCheckAttribute>().Any())
            {
                return;
            }

            // A null or empty login name counts as no signed-in user.
            if (string.IsNullOrEmpty(Ioc.Resolve<IUserInfo>().LoginName))
            {
                // Setting Response stops the pipeline, so the action never runs.
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized);
            }
        }
    }
}
