/*
 * Checks that the app setting StorageConnectionString parses and reaches Azure blob storage, by
 * listing at most one container with no retries and a ten-second cap. It has no dependencies, runs
 * in every context including anonymous, and offers no fix, since FixIssue is never assigned.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Managers;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateBlobstorageConnection : IEnvironmentValidation
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public ValidateBlobstorageConnection(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public IEnumerable<Type> DependentValidations => null;
        public string TestName => "Is the blob storage connection 'StorageConnectionString' working";
        public bool AnonymousContextAllowed => true;
        bool IEnvironmentValidation.ShouldRunInThisContext => true;
        public Func<IssueFixResult> FixIssue { get; }

        public EnvironmentValidationResult Run(bool isAnonymousContext)
        {
            try
            {
                var client = CloudStorageAccount.Parse(_appSettingsManager.GetAppSetting("StorageConnectionString")).CreateCloudBlobClient();
                // The one-item listing makes a real request, so bad keys or an unreachable
                // endpoint fail here rather than at Parse.
                client.ListContainersSegmented(null, ContainerListingDetails.None, 1, null,
                    new BlobRequestOptions { RetryPolicy = new NoRetry(), MaximumExecutionTime = TimeSpan.FromSeconds(10) }, null);
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Success, "Connection successfull");
            }
            catch (Exception ex) when (ex is StorageException || ex is FormatException || ex is ArgumentException)
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed,
                    "Connection failed" + (isAnonymousContext ? "" : (": " + ex.Message)));
            }
        }
    }
}
