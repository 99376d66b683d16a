/*
 * Exposes the version-1 channelset HTTP API as a thin forwarding layer. Each action takes its
 * route and body values and hands them unchanged to the matching method of an injected
 * ChannelSetsV1Controller, returning that method's ResultsDtoV1. This class does no validation,
 * paging limits or error handling of its own. The only state is the single delegate instance set
 * in the constructor, so every request to this class goes through that one object.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.ComponentModel;
using System.Web.Http;
using Noticeboard.BLL.Helpers;
using Noticeboard.BLL.Managers;
using Noticeboard.BLL.Objects;
using Noticeboard.BLL.Objects.V1;

namespace Noticeboard.BLL.Controllers.V1
{
    /// <summary>
    /// The version number sits in the fixed URL prefix, so each route below resolves only under the
    /// "/1/" path segment.
    /// </summary>
    [RoutePrefix("api/meldevia/noticeboard/1/channelsets")]
    [Description("Noticeboard ChannelsetController")]
    public class ChannelSetsV1SingleVersionController : ApiController
    {
        /// <summary>
        /// Every action delegates to this instance; it is set once in the constructor and never
        /// replaced.
        /// </summary>
        private ChannelSetsV1Controller _channelsetController;

        public ChannelSetsV1SingleVersionController(ChannelSetsV1Controller channelsetController)
        {
            _channelsetController = channelsetController;
        }
        [HttpPost]
        [Route]
        [Description("Noticeboard Create channelset")]
        public ResultsDtoV1 CreateChannelSet([FromBody]ChannelSetDtoV1 channelset)
        {
            return _channelsetController.CreateChannelSet(channelset);
        }

        [HttpGet]
        [Route]
        public ResultsDtoV1 GetChannelsets()
        {
            return _channelsetController.GetChannelsets();
        }

        [HttpGet]
        [Route("{channelsetId}")]
        public ResultsDtoV1 GetChannelset(int channelsetId) 
        {
            return _channelsetController.GetChannelset(channelsetId);
        }

        /// <summary>
        /// The catch-all {*filters} segment takes the rest of the path after "items/", slashes
        /// included, as one string. It may be null when nothing follows.
        /// </summary>
        [HttpGet]
        [Route("{channelsetId}/items/{*filters}")]
        public async Task<ResultsDtoV1> GetItems(int channelsetId, string filters, [FromUri(Name = "$skip")] int skip = 0, [FromUri(Name = "$take")] int take = 100)
        {
            return await _channelsetController.GetItems(channelsetId, filters, skip, take);
        }

        [HttpGet]
        [Route("{channelsetId}/channels")]
        public ResultsDtoV1 AllChannelSelections(int channelsetId) 
        {
            return _channelsetController.AllChannelSelections(channelsetId);
        }

        [HttpGet]
        [Route("{channelsetId}/channels/{channelId}")]
        public  ResultsDtoV1 GetChannel(int channelsetId, int channelId) 
        {
            return _channelsetController.GetChannel(channelsetId, channelId);
        }

        [HttpGet]
        [Route("{channelsetId}/channels/{channelId}/items/{*filters}")]
        public async Task<ResultsDtoV1> GetChannelItems(int channelsetId, int channelId, string filters, [FromUri(Name = "$skip")] int skip = 0, [FromUri(Name = "$take")] int take = 100) 
        {
            return await _channelsetController.GetChannelItems(channelsetId, channelId, filters, skip, take);
        }

        /// <summary>
        /// The subscription flag is read from the request body as a bare JSON boolean, not from the
        /// URL.
        /// </summary>
        [HttpPut]
        [Route("{channelsetId}/channels/{channelId}/actions/setsubscribed")]
        public ResultsDtoV1 Subscribe(int channelsetId, int channelId, [FromBody]bool isSubscribed)
        {
            return _channelsetController.Subscribe(channelsetId, channelId, isSubscribed);
        }

         /// <summary>
         /// This route's body binds to PrincipalDtoV1, while the suggested-principal route below
         /// binds to PrincipalDto. The two endpoints therefore accept different body shapes.
         /// </summary>
         [HttpPost]
        [Route("{channelsetId}/channels/{channelId}/mandatoryprincipals")]
        public ResultsDtoV1 AddMandatoryPrincipals(int channelsetId, int channelId, [FromBody] Briretro.BLL.Objects.V1.PrincipalDtoV1 principal)
        {
            return _channelsetController.AddMandatoryPrincipals(channelsetId, channelId, principal);
        }


        [HttpDelete]
        [Route("{channelsetId}/channels/{channelId}/mandatoryprincipals/{principalId}")]
        public ResultsDtoV1 RemoveMandatoryPrincipal(int channelsetId, int channelId, int principalId)
        {
            return _channelsetController.RemoveMandatoryPrincipal(channelsetId, channelId, principalId);
        }

        [HttpPost]
        [Route("{channelsetId}/channels/{channelId}/suggestedprincipals")]
        public ResultsDtoV1 AddSuggestedPrincipal(int channelsetId, int channelId, [FromBody] Briretro.BLL.Objects.PrincipalDto principal)
        {
            return _channelsetController.AddSuggestedPrincipal(channelsetId, channelId, principal);
        }
        
        [HttpDelete]
        [Route("{channelsetId}/channels/{channelId}/suggestedprincipals/{principalId}")]
        public ResultsDtoV1 RemoveSuggestedPrincipal(int channelsetId, int channelId, int principalId)
        {
            return _channelsetController.RemoveSuggestedPrincipal(channelsetId, channelId, principalId);
        }

        /// <summary>
        /// The parameter is spelled channelSetId while the template says {channelsetId`}`. Web API
        /// route values are matched without regard to case, so the id still binds.
        /// </summary>
        [HttpPut]
        [Route("{channelsetId}/channels/{channelId}/actions/setlimited")]
        public ResultsDtoV1 SetChannelVisibility(int channelSetId, int channelId, [FromBody]bool value)
        {
            return _channelsetController.SetChannelVisibility(channelSetId, channelId, value);
        }
    }
}
