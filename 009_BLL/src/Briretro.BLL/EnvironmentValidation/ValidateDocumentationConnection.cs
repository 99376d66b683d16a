/*
 * Checks that the URL in the DocumentationHostUrl app setting answers an HTTP GET. A completed
 * download or a 403 Forbidden reply counts as Success, and any other web failure is reported as a
 * Warning rather than as Failed.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Managers;
using System.Net;
using System.Web;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateDocumentationConnection : IEnvironmentValidation
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public ValidateDocumentationConnection(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public IEnumerable<Type> DependentValidations => null;
        
        public string TestName
        {
            get
            {
                return "Is the documentation connection working";
            }
        }

        public bool AnonymousContextAllowed
        {
            get
            {
                return true;
            }
        }

        bool IEnvironmentValidation.ShouldRunInThisContext
        {
            get
            {
                return true;
            }
        }

        public Func<IssueFixResult> FixIssue { get; }

        public EnvironmentValidationResult Run(bool isAnonymousContext)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    // The downloaded body is discarded; only whether the request completes
                    // matters.
                    webClient.DownloadString(_appSettingsManager.GetAppSetting("DocumentationHostUrl"));
                }
            }
            catch (WebException ex)
            {
                // Response is null when no HTTP reply arrived, such as on a DNS failure or a
                // timeout, so those cases also yield a Warning.
                var response = ex.Response as HttpWebResponse;

                // A 403 means the host answered but refused access, which counts as reachable and
                // falls through to Success. Exceptions other than WebException are not caught
                // here.
                if (response == null || response.StatusCode != HttpStatusCode.Forbidden)
                {
                    return new EnvironmentValidationResult(EnvironmentValidationStatus.Warning,
                        "Unable to connect"
                        + (isAnonymousContext ? "" : (" to: " + _appSettingsManager.GetAppSetting("DocumentationHostUrl"))));
                    
                }
            }
           
            return new EnvironmentValidationResult(EnvironmentValidationStatus.Success, "Connection successfull");
        }
    }
}
