/*
 * Applies a fixed set of settings to one instance, one manager call after another: a metadata
 * definition, a site-creation permission, then repository settings for each of the instance's site
 * types. Every call is synchronous and Init returns an already completed task, so a failing
 * manager call throws straight out of Init instead of through the returned task.
 */
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using BusinessApp.BLL.Managers;
using BusinessApp.BLL.Objects;

namespace ProjectSpace.BLL.SiteTemplateActions
{
    // Sets up a Communities instance: everybody may start a community on a topic, and
    // each community is a public site with an Office 365 group.
    public class CommunitiesInitialization
    {
        private readonly IInstanceManager _instanceManager;
        private readonly ISiteTypeManager _siteTypeManager;
        private readonly IPrincipalManager _principalManager;

        public CommunitiesInitialization(IInstanceManager instanceManager, ISiteTypeManager siteTypeManager, IPrincipalManager principalManager)
        {
            _instanceManager = instanceManager;
            _siteTypeManager = siteTypeManager;
            _principalManager = principalManager;
        }

        public Task Init(int instanceId)
        {
            _instanceManager.UpdateMedataDefnitions(instanceId, new[] { new MetadataDefinitionDto { Name = "Topic", Title = "Topic", Type = "text", Required = true } }, true);
            _instanceManager.SaveSiteCreationPermissions(instanceId, new[] { new PrincipalDto { PrincipalID = _principalManager.DefaultPrincipalId } });
            foreach (var siteType in _siteTypeManager.GetSiteTypesByInstance(instanceId))
            {
                // Each site type's settings are read, changed in two fields and saved back, so its
                // other settings keep their values.
                var settings = _siteTypeManager.GetSitetypeRepositorySettings(instanceId, siteType.Id);
                settings.CreateO365Group = true;
                settings.IsPrivate = false;
                _siteTypeManager.SaveSitetypeRepositorySettings(instanceId, siteType.Id, settings);
            }

            return Task.CompletedTask;
        }
    }
}
