/*
 * Wraps an HttpClient so that each Graph call takes a version and a relative path and returns a
 * GraphHttpClientResponse instead of throwing on HTTP errors. Every verb method builds the full
 * URL, sends the request, and hands the response to one of two parsers. The untyped parser keeps
 * the status, error text and any Location header; the typed one also deserializes the success body
 * into T. Callers such as GraphServiceUsers check Success and raise GraphException themselves.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
    public class GraphHttpClient : IDisposable
    {
        /// <summary>
        /// Returns the base URL without a trailing slash; any version other than Beta or V1_0
        /// throws NotImplementedException.
        /// </summary>
        public string GraphApiUrl(GraphVersion graphVersion)
        {
            string graphApiUrl = string.Empty;
            if (graphVersion == GraphVersion.Beta)
                graphApiUrl = "https://graph.microsoft.com/beta";
            else if (graphVersion == GraphVersion.V1_0)
                graphApiUrl = "https://graph.microsoft.com/v1.0";
            else
                throw new NotImplementedException(string.Format("Unknown graph version '{0}'", graphVersion));

            return graphApiUrl;
        }
        
        private HttpClient _httpClient;

        public GraphHttpClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<GraphHttpClientResponse<T>> GetAsync<T>(GraphVersion graphVersion, string requestUri)
        {
            return
                await
                ParseResponseAsync<T>(await _httpClient.GetAsync(GraphApiUrl(graphVersion) + requestUri));
        }

        public async Task<GraphHttpClientResponse> PostAsync(GraphVersion graphVersion, string requestUri, HttpContent content)
        {
            return
                await
                ParseResponseAsync(await _httpClient.PostAsync(GraphApiUrl(graphVersion) + requestUri, content));
        }

        public async Task<GraphHttpClientResponse<T>> PostAsync<T>(GraphVersion graphVersion, string requestUri, HttpContent content)
        {
            return
                await
                ParseResponseAsync<T>(await _httpClient.PostAsync(GraphApiUrl(graphVersion) + requestUri, content));
        }

        /// <summary>
        /// The content object is serialized to JSON by the formatting extension; the reply body is
        /// not read on success.
        /// </summary>
        public async Task<GraphHttpClientResponse> PostAsJsonAsync<T>(GraphVersion graphVersion, string requestUri, T content)
        {
            return
                await
                ParseResponseAsync(await _httpClient.PostAsJsonAsync<T>(GraphApiUrl(graphVersion) + requestUri, content));
        }

        public async Task<GraphHttpClientResponse> PutAsync(GraphVersion graphVersion, string requestUri, HttpContent content)
        {
            return
                await
                ParseResponseAsync(await _httpClient.PutAsync(GraphApiUrl(graphVersion) + requestUri, content));
        }

        public async Task<GraphHttpClientResponse<T>> PutAsync<T>(GraphVersion graphVersion, string requestUri, HttpContent content)
        {
            return
                await
                ParseResponseAsync<T>(await _httpClient.PutAsync(GraphApiUrl(graphVersion) + requestUri, content));
        }

        public async Task<GraphHttpClientResponse> DeleteAsync(GraphVersion graphVersion, string requestUri)
        {
            return
                await
                ParseResponseAsync(await _httpClient.DeleteAsync(GraphApiUrl(graphVersion) + requestUri));
        }

        private static async Task<GraphHttpClientResponse> ParseResponseAsync(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(response);
                // Graph's own error.message is preferred. When the body is empty or unparsable,
                // the HTTP reason phrase (such as 'Forbidden') is used instead.
                return new GraphHttpClientResponse(response.IsSuccessStatusCode, response.StatusCode, error?.error?.message ?? response.ReasonPhrase);
            }

            // On success, a Location header, if present, becomes AsyncOperationLocation with an
            // empty error message; the body itself is ignored.
            if (response.Headers.Location != null)
                return new GraphHttpClientResponse(response.IsSuccessStatusCode, response.StatusCode, "", response.Headers.Location.ToString());
            else
                return new GraphHttpClientResponse(response.IsSuccessStatusCode, response.StatusCode);
        }

        private static async Task<GraphHttpClientResponse<T>> ParseResponseAsync<T>(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(response);
                return new GraphHttpClientResponse<T>(response.IsSuccessStatusCode, response.StatusCode, error?.error?.message ?? response.ReasonPhrase);
            }

            // The body is deserialized only for success codes. A body that is not valid JSON for T
            // throws JsonException here, unlike error bodies, which ReadErrorAsync tolerates.
            T content = JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            return new GraphHttpClientResponse<T>(response.IsSuccessStatusCode, response.StatusCode, content);
        }

        // Graph's error body; null when the body is empty or not Graph's error JSON (e.g. a gateway's own error page).
        private static async Task<GraphEndpointError> ReadErrorAsync(HttpResponseMessage response)
        {
            try
            {
                return JsonConvert.DeserializeObject<GraphEndpointError>(await response.Content.ReadAsStringAsync());
            }
            catch (JsonException)
            {
                return null;
            }
        }

        #region Dispose

        /// <summary>
        /// Disposes the wrapped HttpClient, so this object owns the client given to its
        /// constructor.
        /// </summary>
        public void Dispose()
        {
            _httpClient.Dispose();
        }

        #endregion
    }
}
