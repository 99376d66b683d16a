/*
 * Saves and reads files as block blobs, choosing the container from the Secure flag at the moment
 * of each call. The flag is mutable state on the instance and starts true, so a caller that needs
 * the public container must set it to false before saving or reading. GetContainer parses the
 * connection string on every call, creates the container if it is missing, and sets its public
 * access level only when it has just created it.
 */
using System.Text;
using Briretro.BLL.Objects;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Briretro.BLL.Managers
{
    // Files in Azure Blob storage (setting "StorageConnectionString"): public files in the container "meldevia",
    // secure ones in the private container "meldevia-secure".
    public class FileStorageManager : IFileStorageManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public FileStorageManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public bool Secure { get; set; } = true;

        public StorageFile SaveFile(string path, string content, string contentType = null)
        {
            // A null text is stored as an empty blob; text is encoded as UTF-8, and GetBytes adds
            // no byte order mark.
            return SaveFile(path, Encoding.UTF8.GetBytes(content ?? string.Empty), contentType);
        }

        public StorageFile SaveFile(string path, byte[] content, string contentType = null)
        {
            var blob = GetContainer().GetBlockBlobReference(path);
            // The content type is set only when one is given; otherwise it is left as the storage
            // client's default.
            if (contentType != null)
            {
                blob.Properties.ContentType = contentType;
            }

            blob.UploadFromByteArray(content, 0, content.Length);
            // The returned Content is the array passed in, not data read back from storage.
            return new StorageFile { Url = blob.Uri.ToString(), Content = content };
        }

        public StorageFile GetFile(string path)
        {
            var blob = GetContainer().GetBlockBlobReference(path);
            // A missing blob gives null instead of an exception; the template reader relies on
            // this to fall back to the disk file.
            if (!blob.Exists())
            {
                return null;
            }

            // Attributes are fetched first so that Properties.Length holds the blob size, which
            // sizes the download buffer.
            blob.FetchAttributes();
            var content = new byte[blob.Properties.Length];
            blob.DownloadToByteArray(content, 0);
            return new StorageFile { Url = blob.Uri.ToString(), Content = content };
        }

        private CloudBlobContainer GetContainer()
        {
            var account = CloudStorageAccount.Parse(_appSettingsManager.GetAppSetting("StorageConnectionString"));
            var container = account.CreateCloudBlobClient().GetContainerReference(Secure ? "meldevia-secure" : "meldevia");
            // Permissions are set only when the container is created here; an existing container
            // keeps whatever access level it already has.
            if (container.CreateIfNotExists())
            {
                container.SetPermissions(new BlobContainerPermissions
                {
                    PublicAccess = Secure ? BlobContainerPublicAccessType.Off : BlobContainerPublicAccessType.Blob
                });
            }

            return container;
        }
    }
}
