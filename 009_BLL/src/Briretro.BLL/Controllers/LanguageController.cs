/*
 * Serves the list of available languages and lets callers switch a single language on or off by
 * its code. All three operations go to the injected language manager. The two PUT actions carry
 * the MeldeviaRoleMembersOnly attribute with the global and languages admin roles; the listing has
 * no such attribute.
 */
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Controllers
{
    [RoutePrefix("api/meldevia/365/languages")]
    public class LanguagesController : ApiController
    {
        private readonly ILanguageManager _languageManager;

        public LanguagesController(ILanguageManager languageManager)
        {
            _languageManager = languageManager;
        }
        
        [HttpGet]
        [Route("")]
        public IHttpActionResult GetAll()
        {
            return Ok(_languageManager.GetAvailableLanguages());
        }
        
        [HttpPut]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin, MeldeviaRole.Admin_Languages_Admin)]
        [Route("{languageCode}/activate")]
        public IHttpActionResult Activate(string languageCode)
        {
            // Success is an empty 200 response, sent once the manager call returns without
            // throwing.
            _languageManager.ActivateLanguage(languageCode);
            return Ok();
        }

        [HttpPut]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin, MeldeviaRole.Admin_Languages_Admin)]
        [Route("{languageCode}/deactivate")]
        public IHttpActionResult Deactivate(string languageCode)
        {
            _languageManager.DeactivateLanguage(languageCode);
            return Ok();
        }
    }
}
