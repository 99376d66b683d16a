/*
 * Serves a GET endpoint that returns the settings browser-side telemetry needs. It puts the
 * instrumentation key from app settings, the ASP.NET session ID and details of the current user
 * from the injected services into one flat object.
 */
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Briretro.BLL.Managers;
using Newtonsoft.Json.Linq;

namespace Analytics.BLL.Controllers
{
    /// <summary>
    /// Response shape for GetAnalyticsConfig; the user fields stay null when no HTTP context is
    /// present.
    /// </summary>
    public class AnalyticsConfig
    {
        public string meldevia_instrumentationkey { get; set; }
        public string meldevia_session_Id { get; set; }
        public string user_department { get; set; }
        public string user_location { get; set; }
        public string user_displayname { get; set; }
        public string user_loginname { get; set; }
    }

    [RoutePrefix("api/meldevia/analytics")]
    public class AnalyticsController : ApiController
    {
        private readonly IUserInfo _userInfo;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly IPrincipalManager _principalManager;

        public AnalyticsController(IUserInfo userInfo, IAppSettingsManager appSettingsManager, IPrincipalManager principalManager)
        {
            _userInfo = userInfo;
            _appSettingsManager = appSettingsManager;
            _principalManager = principalManager;
        }

        
        [HttpGet]
        [Route("GetAnalyticsConfig")]
        public AnalyticsConfig GetAnalyticsConfig()
        {
            var returnObject = new AnalyticsConfig();

            returnObject.meldevia_instrumentationkey = _appSettingsManager.GetAppSetting("ApplicationInsightsInstrumentationKey") ?? "";
            // Both of these fall back to an empty string, so key and session are never null, even
            // outside a request.
            returnObject.meldevia_session_Id         = HttpContext.Current?.Session?.SessionID   ?? "";

            // Without an HTTP context, only the key and session are filled in.
            if (HttpContext.Current == null) return returnObject;

            // With no current principal the login name is null; the display name is always set to
            // an empty string.
            returnObject.user_loginname = _principalManager.GetCurrentPrincipal()?.PrincipalID.ToString();
            returnObject.user_department = _userInfo?.Department;
            returnObject.user_location = _userInfo?.Location;
            returnObject.user_displayname = "";

            return returnObject; 
        }
    }
}
