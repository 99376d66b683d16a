/*
 * Accepts a POST whose body is a base64-encoded image string and an optional preferredSize query
 * value. It packs both into UploadImage.Options and returns the ImageLinks produced by the
 * injected UploadImage feature.
 */
using Noticeboard.BLL.V3.Features;
using Noticeboard.BLL.V3.Models;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Briretro.BLL.Attributes;

namespace Noticeboard.BLL.V3.Controllers
{
    [RoutePrefix("api/meldevia/noticeboard/v3/imageupload")]
    [Description("Noticeboard imageUploadController")]
    [APIVersion("Noticeboard", "3.0.0.0")]
    public class ImageV3Controller : ApiController
    {
        private readonly UploadImage uploadImage;

        public ImageV3Controller(UploadImage uploadImage)
        {
            this.uploadImage = uploadImage;
        }

        [HttpPost]
        [Route()]

        public async Task<ImageLinks> Upload([FromBody()] string base64Image, [FromUriAttribute(Name = "preferredSize")] int? preferredSize = null)
        {
            // Checks on the body, including a null or non-base64 string, happen inside
            // UploadImage, which answers those with HTTP 415.
            var options = new UploadImage.Options
            {
                base64Image = base64Image,
                preferredSize = preferredSize
            };
            return await uploadImage.UploadImageAsync(options);

        }
    }
}
