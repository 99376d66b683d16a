/*
 * Checks that the configured AppUrl setting equals the scheme, host and port of the request being
 * served, followed by a slash. It reports Success or Failed, and shows both values only outside
 * the anonymous context.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Briretro.BLL.Managers;
using System.Web;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateAppUrl : IEnvironmentValidation
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public ValidateAppUrl(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public IEnumerable<Type> DependentValidations => null;

        public string TestName
        {
            get
            {
                return "Is AppUrl defined correctly";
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
            string authority = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + "/";
            string appUrl = _appSettingsManager.AppUrl;
           

            // String Equals compares ordinally and case-sensitively, so an AppUrl without the
            // trailing slash, or with different casing, fails.
            if(authority.Equals(appUrl))
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Success, 
                    "AppUrl seems to be in a valid format"
                    + (isAnonymousContext ? "" : "<br />AppUrl:" + appUrl));
            }

            return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed,
                "The current url, does not match the defined appUrl"
                + (isAnonymousContext ? "" : "<br />AppUrl:" + appUrl + "<br />Current url:" + authority));
          
        }
    }
}
