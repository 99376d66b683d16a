/*
 * Turns the license information returned by MeldeviaLicenseManager into a validation result: Valid
 * and Stale count as Success, ThirtyDaysToExpire as Warning, and every other status as Failed. The
 * message always carries the status, and adds AppUrl, company name and expiry date only outside
 * the anonymous context.
 */
using Briretro.BLL.Managers;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Azure.Services.AppAuthentication;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;
using NLog;
using HttpMethod = System.Net.Http.HttpMethod;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateLicense : IEnvironmentValidation
    {
        private readonly MeldeviaLicenseManager _meldeviaLicenseManager;       

        public ValidateLicense(MeldeviaLicenseManager meldeviaLicenseManager)
        {
            _meldeviaLicenseManager = meldeviaLicenseManager;
        }

        /// <summary>
        /// Names ValidateBlobstorageConnection as the validation this one depends on.
        /// </summary>
        public IEnumerable<Type> DependentValidations =>  new[] {typeof(ValidateBlobstorageConnection)};

        public string TestName
        {
            get
            {
                return "Is the license valid";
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

        /// <summary>
        /// Never assigned, so no automatic repair is offered for a license problem.
        /// </summary>
        public Func<IssueFixResult> FixIssue { get; }

        public EnvironmentValidationResult Run(bool isAnonymousContext)
        {
            Objects.MeldeviaLicense license = _meldeviaLicenseManager.GetMeldeviaLicenseInformation();

            string message = "Status: " + license.LicenseStatus;
            if (!isAnonymousContext)
            {
                message += "<br />AppUrl: " + license.AppUrl;
                message += "<br />CompanyName: " + license.CompanyName;
                // ToShortDateString follows the current culture, so the date format depends on the
                // server's culture settings.
                message += "<br />ExpiryDate: " + license.ExpiryDate.ToShortDateString();
            }

           
            // Stale is grouped with Valid, so it reports Success rather than a Warning.
            if(license.LicenseStatus == Objects.LicenseStatus.Valid || license.LicenseStatus == Objects.LicenseStatus.Stale)
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Success, message);
            }

            if (license.LicenseStatus == Objects.LicenseStatus.ThirtyDaysToExpire)
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Warning, message);
            }
            
            // Any LicenseStatus value not matched above falls through to Failed.
            return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed, message);
        }
    }
}
