/*
 * Talks to an external HTTP API whose base URI and key come from app settings, sending every GET
 * through an injected authenticated client. TestConnection builds a checklist of ReachTestResult
 * entries: one per required setting, plus a live-call entry only when both settings are present.
 * GetChannels and GetGroups fetch and deserialize JSON collections. They return null on a failed
 * status or any exception, and log the exception instead of throwing it. Each request first sets
 * the process-wide ServicePointManager protocols to TLS 1.0, 1.1 and 1.2.
 */
using Noticeboard.BLL.V3.Models.Integrations;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net;
using NoticeboardReachSyncEngine.Utility.Interfaces;

namespace Noticeboard.BLL.V3.Features.Integrations
{
    public class ReachManager : IReachManager
    {
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ILogger _logger;

        public ReachManager(IAppSettingsManager appSettingsManager, ILogger logger, IReachAuthenticatedHttpClient reachClient)
        {
            _appSettingsManager = appSettingsManager;
            _logger = logger;
            _reachClient = reachClient; 
        }

        /// <summary>
        /// Setting key with the description and error text for its checklist entry; the error text
        /// is filled in only when the setting is empty.
        /// </summary>
        private const string _reachApiKey = "ReachApiKey";
        private const string _reachApiKeyDesc = "Testing if ReachAPIKey is set in the BrasaLio App settings.";
        private const string _reachApiKeyErrorMsg = "The ReachAPIKey is not defined in the BrasaLio App settings. Please configure this to continue..";

        private const string _reachApiUri = "ReachApiUri";
        private const string _reachApiUriDesc = "Testing if the ReachAPIUri is set in the BrasaLio App settings.";
        private const string _reachApiUriErrorMsg = "The ReachAPIUri is not defined in the BrasaLio App settings. Please configure this to continue..";

        /// <summary>
        /// Texts for the live connection check, which runs only after both settings have passed.
        /// </summary>
        private const string _reachTestConnDesc = "Testing if the integration is working and that we call retrieve data from Reach endpoints.";
        private const string _reachTestConnErrorMsg = "The reach integration cannot retrieve data from the Reach endpoints. Please verify the configuratoin again to continue..";
        private readonly IReachAuthenticatedHttpClient _reachClient; 
        
                  
        /// <summary>
        /// Results are appended in order: key, then URI, then connection. The list has two entries
        /// when either setting is missing and three when both are set, unless an exception stops it
        /// earlier.
        /// </summary>
        public async Task <ICollection<ReachTestResult>> TestConnection()
        {
            List<ReachTestResult> resultsLst = new List<ReachTestResult>();
            try
            {
               
                ReachTestResult reachAPIKeyResult = GetAppSettingTestResult(_reachApiKey, _reachApiKeyDesc, _reachApiKeyErrorMsg);
                resultsLst.Add(reachAPIKeyResult);

                ReachTestResult reachAPIUrlResult = GetAppSettingTestResult(_reachApiUri, _reachApiUriDesc, _reachApiUriErrorMsg);
                resultsLst.Add(reachAPIUrlResult);

                if (reachAPIKeyResult.Succeded && reachAPIUrlResult.Succeded)
                {
                    // Added as failed before the request, so if the call throws, this entry stays
                    // in the list unsuccessful and with no error message.
                    ReachTestResult connectionResult = new ReachTestResult { Description = _reachTestConnDesc, Succeded = false };
                    resultsLst.Add(connectionResult);
                    // SecurityProtocol is static, so this applies to every later connection in the
                    // process, not just this call.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;               
                    using (HttpResponseMessage responseMessage = await _reachClient.Get(_appSettingsManager.GetAppSetting(_reachApiUri).TrimEnd('/') + "/api/v1/subscriptions/current"))
                    {
                        string contentStr = await responseMessage.Content.ReadAsStringAsync();

                        // Only the status code decides the outcome; a non-success status records
                        // the error text.
                        if (responseMessage.IsSuccessStatusCode)
                        {
                            connectionResult.Succeded = true;
                        }
                        else
                        {
                            connectionResult.ErrorMessage = _reachTestConnErrorMsg;
                        }
                    }

                }


            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed; the caller still gets the list built up
                // to that point.
                _logger.Error("An error occured while verifying the Reach Integration and testing the connection. ", ex, null, GetType().FullName);
            }
            return resultsLst;
        }
       
        /// <summary>
        /// Null and empty values both count as missing; Succeded starts false and flips only for a
        /// non-empty value.
        /// </summary>
        private ReachTestResult GetAppSettingTestResult(string key, string description, string errorMessage)
        {

            string appSetting = _appSettingsManager.GetAppSetting(key);
            ReachTestResult appResult = new ReachTestResult() { Description = description, Succeded = false };           

            if (!string.IsNullOrEmpty(appSetting))
            {
                appResult.Succeded = true;
            }
            else
            {
                appResult.ErrorMessage = errorMessage;
            }
            return appResult;
        }
        
        /// <summary>
        /// Gives the deserialized channel list for a success status and null otherwise. If the URI
        /// setting is null, TrimEnd throws inside the try, and that is likewise logged and turned
        /// into null.
        /// </summary>
        public async Task<ICollection<ReachChannel>> GetChannels()
        {
            string reachAPIUriSetting = _appSettingsManager.GetAppSetting("ReachAPIUri");
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
              
                using (HttpResponseMessage responseMessage = await _reachClient.Get(reachAPIUriSetting.TrimEnd('/') + "/api/v1/subscriptions/current/channels"))             
                {
                    if (responseMessage.IsSuccessStatusCode)
                    {
                        string resultsStr = await responseMessage.Content.ReadAsStringAsync();
                        return JsonConvert.DeserializeObject<ICollection<ReachChannel>>(resultsStr);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error retrieving channels from Reach integration.", ex, "", GetType().FullName);
            }
            return null;
        }

        

        /// <summary>
        /// Same pattern against the groups endpoint: a success status gives the deserialized list,
        /// and any other status or exception gives null.
        /// </summary>
        public async Task<ICollection<ReachGroup>> GetGroups()
        {
            string reachAPIKeySetting = _appSettingsManager.GetAppSetting("ReachAPIKey");
            string reachAPIUriSetting = _appSettingsManager.GetAppSetting("ReachAPIUri");

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
               
                using (HttpResponseMessage responseMessage = await _reachClient.Get(reachAPIUriSetting.TrimEnd('/') + "/api/v1/groups"))                
                {
                    if (responseMessage.IsSuccessStatusCode)
                    {
                        string resultsStr = await responseMessage.Content.ReadAsStringAsync();
                        return JsonConvert.DeserializeObject<ICollection<ReachGroup>>(resultsStr);
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error retrieving channels from Reach integration.", ex, "", GetType().FullName);
            }
            return null;

        }
    }
}
