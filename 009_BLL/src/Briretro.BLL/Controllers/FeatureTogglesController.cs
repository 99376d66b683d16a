/*
 * Answers a POST carrying an array of toggle names. It returns one Flag per name, in input order,
 * with the name and whether the injected feature toggle manager reports that toggle as active.
 */
using System.Collections.Generic;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Controllers
{
    [RoutePrefix("api/meldevia/flags")]
    public class FeatureTogglesController : ApiController
    {
        private readonly IFeatureToggleManager _featureToggleManager;

        public FeatureTogglesController(IFeatureToggleManager featureToggleManager)
        {
            _featureToggleManager = featureToggleManager;
        }
        
        [HttpPost]
        [Route("")]
        public IEnumerable<Flag> get([FromBody]string[] toggles)
        {
            var flags = new List<Flag>();
            // Each name is looked up on its own, so duplicate names give duplicate entries and an
            // empty array gives an empty list.
            foreach (var toggle in toggles)
            {
                flags.Add(new Flag { Name = toggle, IsActive = _featureToggleManager.IsActive(toggle) });
            }
            return flags;
        }

        public class Flag
        {
            public string Name { get; set; }
            public bool IsActive { get; set; }
        }
    }
}
