/*
 * Test endpoints: one holds the request for a given number of seconds, and one always fails. A
 * third reads HTML templates from the template manager, writes each into file storage under a
 * MeldeviaTemplates prefix and reports timings. Only that copy action uses the two injected
 * managers.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Http;
using NLog;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using System.Net.Mail;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Briretro.BLL.Controllers
{
    [RoutePrefix("api/meldevia/test")]
    public class TestController : ApiController
    {
        private readonly IHtmlTemplateManager _htmlTemplateManager;
        private readonly IFileStorageManager _fileStorageManager;

        public TestController(IHtmlTemplateManager htmlTemplateManager, IFileStorageManager fileStorageManager)
        {
            _htmlTemplateManager = htmlTemplateManager;
            _fileStorageManager = fileStorageManager;
        }

        [HttpPost, HttpGet]
        [Route("slow/{delay}")]
        public void slow(int delay)
        {
            // The delay is in seconds, so a value of 3 blocks the request thread for 3000 ms.
            System.Threading.Thread.Sleep(delay * 1000);
        }

        public class SlowObj
        {
            public int Delay { get; set; }
        }
       
        [HttpPost]
        [Route("error")]
        public int error(JObject obj)
        {
            int x = 0;
            // Dividing by the zero local throws DivideByZeroException, so every call ends in an
            // error response.
            return 5 / x;
        }

        [HttpGet]
        [DisableValidateTokenCheck]
        [Route("copytemplatestoblob")]
        public IHttpActionResult copytemplatestoblob()
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            List<HtmlTemplate> templates = _htmlTemplateManager.GetTemplates(false, "",true,false);
            string status = string.Format( "lap1 ({0} files): {1} - ", templates.Count, sw.ElapsedMilliseconds.ToString());
            

            foreach (var template in templates)
            {
                
                status += template.Path + " - ";

                // Secure is set on the shared storage manager before each save. A template Path of
                // a/b.html is stored as MeldeviaTemplates/a/b.html.
                _fileStorageManager.Secure=false;
                _fileStorageManager.SaveFile(string.Format("MeldeviaTemplates/{0}", template.Path), template.Content, null);
            }

            status += "Execution time (ms) " + sw.ElapsedMilliseconds.ToString();            

            return Ok(status);
        }
    }
}
