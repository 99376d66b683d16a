using System.Web.Http.Filters;

namespace Briretro.BLL.Attributes
{
    // Names the module and version of an API; each response says it in the header X-Meldevia-API-Version.
    public class APIVersionAttribute : ActionFilterAttribute
    {
        public APIVersionAttribute(string module, string version, bool deprecated = false, bool preview = false, string description = "", string successor = null)
        {
            Module = module;
            Version = version;
        }

        public string Module { get; }
        public string Version { get; }

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            // Response is null when the action threw; then no header is added.
            actionExecutedContext.Response?.Headers.Add("X-Meldevia-API-Version", $"{Module} {Version}");
        }
    }
}
