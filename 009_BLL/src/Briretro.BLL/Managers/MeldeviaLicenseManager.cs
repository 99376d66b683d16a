using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    // The Meldevia licence: a token issued and renewed by the licence portal (setting "LicensePortalUrl"), kept as a file in
    // secure blob storage. No licence ships and none is made here. The portal signs its licences with a key the program does
    // not hold, so a stored licence is read for its details but never found valid.
    public class MeldeviaLicenseManager
    {
        /// <summary>
        /// Blob path of the licence in secure storage; StoreLicense writes it and
        /// GetMeldeviaLicenseFile reads it.
        /// </summary>
        public const string LicenseFilePath = "License/meldevia.license";
        private const string CacheKey = "MeldeviaLicenseFile";

        private readonly IFileStorageManager _fileStorageManager;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ICacheManager _cacheManager;
        private readonly ILogger _logger;

        public MeldeviaLicenseManager(IFileStorageManager fileStorageManager, IAppSettingsManager appSettingsManager, ICacheManager cacheManager, ILogger logger)
        {
            _fileStorageManager = fileStorageManager;
            _appSettingsManager = appSettingsManager;
            _cacheManager = cacheManager;
            _logger = logger;
        }

        public enum httpMethod
        {
            GET,
            POST
        }

        // The stored licence file, or null when there is none; refresh reads blob storage again instead of the cache.
        public string GetMeldeviaLicenseFile(bool refresh)
        {
            // With the entry removed first, ExecuteCached has to load from blob storage again.
            if (refresh)
            {
                _cacheManager.Remove(CacheKey);
            }

            return _cacheManager.ExecuteCached(() =>
            {
                // Set on every load because other readers, such as the template manager, set it to
                // false on the storage manager.
                _fileStorageManager.Secure = true;
                var file = _fileStorageManager.GetFile(LicenseFilePath);
                // The stored bytes are read as UTF-8 text.
                return file == null ? null : System.Text.Encoding.UTF8.GetString(file.Content);
            }, CacheDuration.Long, CacheKey);
        }

        public MeldeviaLicense GetMeldeviaLicenseInformation()
        {
            var file = GetMeldeviaLicenseFile(false);
            // ReadToken gives null both when there is no file and when the text is not a token;
            // the file then tells Missing from Invalid.
            var token = ReadToken(file);
            if (token == null)
            {
                return new MeldeviaLicense { LicenseStatus = file == null ? LicenseStatus.Missing : LicenseStatus.Invalid };
            }

            return new MeldeviaLicense
            {
                AppUrl = token.Claims.FirstOrDefault(c => c.Type == "AppUrl")?.Value,
                CompanyName = token.Claims.FirstOrDefault(c => c.Type == "CompanyName")?.Value,
                ExpiryDate = token.ValidTo,
                // The portal's signature cannot be checked without its key: an unexpired licence counts as invalid.
                LicenseStatus = token.ValidTo < DateTime.UtcNow ? LicenseStatus.Expired : LicenseStatus.Invalid
            };
        }

        // Stores a licence the portal returned; false when it is not a licence token.
        public bool StoreLicense(string license)
        {
            // Only checks that the text parses as a token. Nothing is stored when it does not.
            if (ReadToken(license) == null)
            {
                _logger.Error("The licence portal returned something that is not a licence", "License");
                return false;
            }

            _fileStorageManager.Secure = true;
            // Stored trimmed, the same way ReadToken parses it.
            _fileStorageManager.SaveFile(LicenseFilePath, license.Trim());
            // Dropping the cached file makes the next read pick up the new licence.
            _cacheManager.Remove(CacheKey);
            return true;
        }

        // Calls the licence portal; its answer, or null (logged) when it refuses.
        public string CallLicensePortalUrl(string relativeUrl, httpMethod method, HttpContent content)
        {
            // A trailing slash on the setting is dropped, so relativeUrl should start with "/";
            // "base/" and "/renew" give "base/renew".
            var url = _appSettingsManager.GetAppSetting("LicensePortalUrl").TrimEnd('/') + relativeUrl;
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            using (var request = new HttpRequestMessage(method == httpMethod.POST ? HttpMethod.Post : HttpMethod.Get, url))
            {
                // Content is sent only with POST; a GET never carries a body.
                request.Content = method == httpMethod.POST ? content : null;
                // Waits on the async calls. The body is read before the status check so that a
                // refusal can be logged together with it.
                var response = client.SendAsync(request).Result;
                var body = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Error($"The licence portal answered {(int)response.StatusCode} to {relativeUrl}: {body}", "License");
                    return null;
                }

                return body;
            }
        }

        /// <summary>
        /// Only parses the token; its signature and expiry are not checked here. Blank text gives
        /// null, and so does text that ReadJwtToken rejects with an ArgumentException.
        /// </summary>
        private static JwtSecurityToken ReadToken(string license)
        {
            try
            {
                return string.IsNullOrWhiteSpace(license) ? null : new JwtSecurityTokenHandler().ReadJwtToken(license.Trim());
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
