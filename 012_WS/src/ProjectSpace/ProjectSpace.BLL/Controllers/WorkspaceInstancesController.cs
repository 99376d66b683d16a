/*
 * Handles an admin-only POST that creates a workspace instance. If a site URL is given, it must
 * exist first. The named app is then looked up and created if missing. Next the instance is
 * posted, and its returned Id drives the optional Projects or Communities initialization. These
 * steps must run in this order, because the instance needs its app and initialization needs the
 * instance Id.
 */
using BusinessApp.AppService.V2.Features.Apps;
using ProjectSpace.BLL.SiteTemplateActions;
using BusinessApp.BLL.Managers;
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Objects;
using static BusinessApp.AppService.V2.Features.Apps.AppInstancesPost;

namespace ProjectSpace.BLL.Controllers
{
    [RoutePrefix("api/meldevia/workspaces/v1/workspaceinstances")]
    [APIVersion("Workspaces", "1.0.0.0", false, false, "", null)]
    public class WorkspaceInstancesController : ApiController
    {
        readonly AppGet _appGet;
        readonly AppPost _appPost;
        readonly AppInstancesPost _appInstancesPost;
        readonly ProjectsInitialization _projectsInitialization;
        readonly CommunitiesInitialization _communitiesInitialization;
        readonly ISharePointSiteManager _sharePointSiteManager;

        public WorkspaceInstancesController(
            AppGet appGet,
            AppPost appPost,
            AppInstancesPost appInstancesPost,
            ProjectsInitialization projectsInitialization,
            CommunitiesInitialization communitiesInitialization,
            ISharePointSiteManager sharePointSiteManager)
        {
            _appGet = appGet;
            _appPost = appPost;
            _appInstancesPost = appInstancesPost;
            _projectsInitialization = projectsInitialization;
            _communitiesInitialization = communitiesInitialization;
            _sharePointSiteManager = sharePointSiteManager;
        }

        [Route("")]
        [HttpPost]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Admin)]
        public async Task<IHttpActionResult> CreateWorkspaceInstance(CreateWorkspaceInstanceRequest command)
        {
            // A blank URL skips the check. A non-blank URL with no matching site throws before any
            // app or instance is created.
            if (!string.IsNullOrWhiteSpace(command.Url))
            {
                var doesSiteExist = _sharePointSiteManager.DoesSharePointSiteExist(command.Url);
                if (!doesSiteExist)
                {
                    throw new Exception(string.Format("Site with url '{0}' does not exist", command.Url));
                }
            }

            var appResult = _appGet.Get(new AppGet.Command { Name = command.AppName });
            // An Id of zero or below counts as "app not found", so the app is created before the
            // instance post below. The result of that post is not read.
            if (appResult.Id <= 0)
            {
                // Only the exact, case-sensitive names "Projects" and "Communities" get the
                // collaboration template path. Any other name, including null, gets an empty path.
                _appPost.Post(new AppPost.Command
                {
                    Name = command.AppName,
                    SiteTemplatePath = command.SampleConfiguration.Name == "Projects" || command.SampleConfiguration.Name == "Communities"
                    ? @"ProjectSpace\SiteTemplates\Collaboration\Template.xml"
                    : string.Empty
                });
            }
            var instanceResult = await _appInstancesPost.PostAsync(command.AppName, command);
            // A null or unmatched name reaches default, so only the instance is created.
            switch (command.SampleConfiguration.Name)
            {
                case "Projects":
                    await _projectsInitialization.Init(instanceResult.Id);
                    break;
                case "Communities":
                    await _communitiesInitialization.Init(instanceResult.Id);
                    break;
                default:
                    break;
            }
            return Ok(instanceResult);
        }

        /// <summary>
        /// Derives from AppInstancesPost.Command, which lets the whole request be passed straight
        /// to PostAsync.
        /// </summary>
        public class CreateWorkspaceInstanceRequest : Command
        {
            public string AppName { get; set; }
            /// <summary>
            /// The default instance means a request without a sample configuration still has an
            /// object here, with a null Name.
            /// </summary>
            public SampleConfigurationRequest SampleConfiguration { get; set; } = new SampleConfigurationRequest();

            public class SampleConfigurationRequest
            {
                public string Name { get; set; }
            }
        }
    }
}
