using System.Net.Http;
using Briretro.BLL.Managers;
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph.Apps;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
    public class GraphServiceApps
    {
        private IGraphAuthenticatedHttpClientFactory _graphAuthenticatedHttpClientFactory;
        private readonly ILogger _logger;


        public GraphServiceApps(IGraphAuthenticatedHttpClientFactory graphAuthenticatedHttpClientFactory, ILogger logger)
        {
            _graphAuthenticatedHttpClientFactory = graphAuthenticatedHttpClientFactory;
            _logger = logger;
        }
    }
}
