/*
 * Runs before the action. The toggle manager is resolved from the container on every call.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;

namespace Briretro.BLL.Attributes
{
    // Refuses the call unless custom modules are switched on (feature toggle "CustomModules").
    public class CustomModulesOnlyAttribute : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            if (!Ioc.Resolve<IFeatureToggleManager>().IsActive("CustomModules"))
            {
                // Setting Response stops the pipeline, so the action never runs and the caller
                // gets 403 with no body.
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Forbidden);
            }
        }
    }
}
