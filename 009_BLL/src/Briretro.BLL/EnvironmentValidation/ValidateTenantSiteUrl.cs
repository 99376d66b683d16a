/*
 * Checks the TenantSiteUrl app setting in four steps: it must be present, parse as an absolute
 * URI, have nothing after the root path, and end with a slash. The first failing step decides the
 * result, Failed or Warning, and the raw value is echoed back only outside the anonymous context.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Briretro.BLL.Managers;
using System.Web;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateTenantSiteUrl : IEnvironmentValidation
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public ValidateTenantSiteUrl(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public IEnumerable<Type> DependentValidations => null;

        public string TestName
        {
            get
            {
                return "Is TenantSiteUrl defined correctly";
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
            string tenantSiteUrl = _appSettingsManager.GetAppSetting("TenantSiteUrl");

            // Missing, empty or whitespace-only values fail before any parsing.
            if (string.IsNullOrWhiteSpace(tenantSiteUrl))
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed, "TenantSiteUrl is not defined in appSettings");
            }

            try
            {
                // The Uri constructor throws on relative or malformed strings, and the catch below
                // turns that into Failed.
                Uri uriResult = new Uri(tenantSiteUrl);
                
                if(uriResult.PathAndQuery.Length > 1)
                {
                    return new EnvironmentValidationResult(EnvironmentValidationStatus.Warning, 
                        "TenantSiteUrl looks invalid, please consult the installation guide for more information"
                        + (isAnonymousContext ? "" : "<br />TenantSiteUrl: " + tenantSiteUrl));
                }
            }
            catch (Exception)
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed,
                        "Unable to parse TenantSiteUrl as an url, please consult the installation guide for more information"
                        + (isAnonymousContext ? "" : "<br />TenantSiteUrl: " + tenantSiteUrl));
            }

            if (!tenantSiteUrl.EndsWith("/"))
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed, "TenantSiteUrl is a valid url, but must end with a /, and does not. "
                        + (isAnonymousContext ? "" : "<br />TenantSiteUrl: " + tenantSiteUrl));
            }

            return new EnvironmentValidationResult(EnvironmentValidationStatus.Success, "TenantSiteUrl seems to be in a valid format"
                         + (isAnonymousContext ? "" : " <br /> TenantSiteUrl: " + tenantSiteUrl));
        }
    }
}
