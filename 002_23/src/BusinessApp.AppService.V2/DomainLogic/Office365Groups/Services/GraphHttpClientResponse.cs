/*
 * Result of a Graph call: a success flag, the status code, error text, an optional async-operation
 * location, and, in the generic form, the parsed body.
 */
using System.Net;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
    public class GraphHttpClientResponse
    {
        /// <summary>
        /// These defaults describe a plain success, so a constructor that omits a value leaves the
        /// error text and location empty rather than null.
        /// </summary>
        public bool Success { get; } = true;
        public string ErrorMessage { get; } = string.Empty;
        public HttpStatusCode StatusCode { get; } = HttpStatusCode.OK;
        public string AsyncOperationLocation { get; } = string.Empty;

        public GraphHttpClientResponse(bool success, HttpStatusCode statusCode)
        {
            Success = success;
            StatusCode = statusCode;
        }

        public GraphHttpClientResponse(bool success, HttpStatusCode statusCode, string errorMessage) : this(success, statusCode)
        {
            this.ErrorMessage = errorMessage;
        }

        public GraphHttpClientResponse(bool success, HttpStatusCode statusCode, string errorMessage, string asyncOperationLocation) : this(success, statusCode)
        {
            this.ErrorMessage = errorMessage;
            this.AsyncOperationLocation = asyncOperationLocation;
        }
    }

    public class GraphHttpClientResponse<T> : GraphHttpClientResponse
    {
        public T Content { get; set; }

        public GraphHttpClientResponse(bool success, HttpStatusCode statusCode, T content) : base(success, statusCode)
        {
            this.Content = content;
        }

        /// <summary>
        /// Failure form: Content is default(T), which is null for reference types, so callers must
        /// check Success before reading it.
        /// </summary>
        public GraphHttpClientResponse(bool success, HttpStatusCode statusCode, string errorMessage) : base(success, statusCode, errorMessage)
        {
            this.Content = default(T);
        }
    }
}
