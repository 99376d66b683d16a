/*
 * Runs scheduled jobs over HTTP and exposes job information and settings through the injected
 * timer job repository. RunAll checks each runner's ShouldRunNow and either runs due jobs inline
 * or fires a request at this controller's per-job run route, so each job then runs in its own
 * request. GetAll adds to each job's information a run link built from the current request URL,
 * and GetSingle filters that list.
 */
using System;
using System.Web;
using System.Web.Http;
using Briretro.BLL.Constants;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.Timerjobs;
using Briretro.BLL.Extensions;
using System.Linq;
using System.Net;
using Briretro.BLL.Attributes;
using System.Collections.Generic;

namespace Briretro.BLL.Controllers
{
    [RoutePrefix("api/meldevia/365/timerjob")]
    public class TimerJobController : ApiController
    {
        private readonly IMeldeviaTimerJobRepository _timerJobRepository;

        public TimerJobController(IMeldeviaTimerJobRepository timerJobRepository)
        {
            _timerJobRepository = timerJobRepository;
        }

        [HttpGet]
        [Route("{jobName}/run")]
        [DisableValidateTokenCheck]
        public IHttpActionResult Run(string jobName)
        {
            var timerJobRunner = _timerJobRepository.GetTimerjobRunnerByName(jobName);

            if (timerJobRunner == null)
            {
                return NotFound();
            }

            timerJobRunner.Execute();

            return Ok();
        }

        [HttpGet]
        [Route("")]
        [DisableValidateTokenCheck]
        public IHttpActionResult RunAll()
        {
            var tjRunners = _timerJobRepository.GetAllJobRunners(); 
            // Both switches are read on every call through the IoC container. A non-empty
            // ClientSigningCertificatePath setting alone marks a development machine. Either
            // switch forces inline, one-after-another execution.
            bool DoNotRunTimerjobsAsync = IoC.Ioc.Resolve<IFeatureToggleManager>().IsActive("DoNotRunTimerjobsAsync");
            bool IsDevelopmentMachine =
                !string.IsNullOrEmpty(IoC.Ioc.Resolve<IAppSettingsManager>()
                    .GetAppSetting("ClientSigningCertificatePath"));

            foreach (var tjRunner in tjRunners)
            {
                if (tjRunner.ShouldRunNow())
                {
                    var baseUrl = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + "/";

                    if (DoNotRunTimerjobsAsync || IsDevelopmentMachine)
                    {
                        tjRunner.Execute();
                    }
                    else
                    {
                        string url = $"{baseUrl}api/meldevia/365/timerjob/{tjRunner.Name}/run";
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        // The request is not awaited. The continuation only disposes the response,
                        // taking it from the WebException when the call failed, so a job's outcome
                        // does not change RunAll's 200.
                        HttpWebRequest.Create(url).GetResponseAsync().ContinueWith(t => (t.IsFaulted ? (t.Exception.InnerException as WebException)?.Response : t.Result)?.Dispose());                        
                    }
                }
            }



            return Ok();
        }

        [HttpGet]
        [Route("{jobName}")]
        public MeldeviaTimerjobDto GetSingle(string jobName)
        {
            // Returns null when no job matches and throws if several jobs share the name.
            return GetAll().SingleOrDefault(x => x.Name == jobName);
        }

        [HttpGet]
        [Route("all")]
        public IEnumerable<MeldeviaTimerjobDto> GetAll()
        {
            var infos = _timerJobRepository.GetInformations();

            foreach (var info in infos)
            {
                info.InvokeJobLink = GenerateJobPath(info.Name);
            }
            return infos;
        }

        private string GenerateJobPath(string jobName)
        {
            // From GET .../timerjob/all, job nightly becomes .../timerjob/nightly/run. From
            // GetSingle's URL .../timerjob/nightly there is no /all to replace, so every link
            // becomes .../timerjob/nightly/run, which is right only for the job GetSingle returns.
            return HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Path).Replace("/all", $"/{jobName}") + "/run";
        }

        [HttpPut]
        [Route("{jobName}")]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin, MeldeviaRole.Admin_Timerjob_Admin)]
        public void Update(string jobName, MeldeviaTimerJobRepository.MeldeviaTimerjobUpdateCommand command)
        {
            _timerJobRepository.UpdateJobInformation(jobName, command);
        }
    }
}
