/*
 * Get answers a picture from url or, when accountName is given, from the PictureUrl of that
 * account's profile on the site at spHostUrl. In that case the profile's URL replaces url. The
 * picture is read whole into memory. It is sent with a content type taken from its file extension,
 * and anything not found gives 404.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Factories;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.UserProfiles;

namespace Briretro.BLL.Controllers
{
    // The profile pictures that ProfilePictureManager links to: an account's picture URL is looked up with the app's own
    // access, the picture is read from SharePoint with the caller's.
    [RoutePrefix("api/meldevia/365/profileimage")]
    public class ProfileImageController : ApiController
    {
        private readonly ISharepointContextFactory _sharepointContextFactory;

        public ProfileImageController(ISharepointContextFactory sharepointContextFactory)
        {
            _sharepointContextFactory = sharepointContextFactory;
        }

        [HttpGet]
        [Route("")]
        public HttpResponseMessage Get([FromUri] string url = null, [FromUri] string accountName = null, [FromUri(Name = "SPHostUrl")] string spHostUrl = null)
        {
            // An accountName whose profile has no picture gives 404, even when a url was passed.
            if (accountName != null)
            {
                using (var ctx = _sharepointContextFactory.GetAppOnlyClientContext(spHostUrl))
                {
                    var properties = new PeopleManager(ctx).GetPropertiesFor(accountName);
                    ctx.Load(properties, p => p.PictureUrl);
                    ctx.ExecuteQueryRetry();
                    // ServerObjectIsNull true means no profile object was found for the account.
                    url = properties.ServerObjectIsNull == true ? null : properties.PictureUrl;
                }
            }

            if (string.IsNullOrEmpty(url))
            {
                return Request.CreateResponse(HttpStatusCode.NotFound);
            }

            var pictureUri = new Uri(url);
            using (var ctx = _sharepointContextFactory.GetClientContext(pictureUri.GetLeftPart(UriPartial.Authority)))
            {
                var bytes = new MemoryStream();
                try
                {
                    // AbsolutePath is escaped, so it is unescaped first: /User%20Photos/a.jpg
                    // becomes /User Photos/a.jpg. The stream holds data only after
                    // ExecuteQueryRetry.
                    var stream = ctx.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(pictureUri.AbsolutePath)).OpenBinaryStream();
                    ctx.ExecuteQueryRetry();
                    stream.Value.CopyTo(bytes);
                }
                catch (ServerException)
                {
                    // Any SharePoint error while fetching, such as a missing file or denied
                    // access, gives the same 404.
                    return Request.CreateResponse(HttpStatusCode.NotFound);
                }

                var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes.ToArray()) };
                // For example, .jpg gives image/jpeg; an unknown extension gives
                // application/octet-stream.
                response.Content.Headers.ContentType = new MediaTypeHeaderValue(MimeMapping.GetMimeMapping(pictureUri.AbsolutePath));
                return response;
            }
        }
    }
}
