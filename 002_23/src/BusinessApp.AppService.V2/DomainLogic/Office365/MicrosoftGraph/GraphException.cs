/*
 * Exception carrying a Graph call's HTTP status and error text, built either from a failed
 * GraphHttpClientResponse or from the two values directly.
 */
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using System;
using System.Net;

namespace BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph
{
	/// <summary>
	/// Wrapper to make it easy to handle MsGraph errors.
	/// </summary>
	public class GraphException : Exception
	{
		public HttpStatusCode StatusCode;
		public string ErrorMessage;

		public GraphException(GraphHttpClientResponse response) : this(response.StatusCode, response.ErrorMessage) { }

		/// <summary>
		/// Message reads like 'Forbidden: text', while ErrorMessage keeps only the text.
		/// </summary>
		public GraphException(HttpStatusCode statusCode, string message) 
			: base($"{statusCode.ToString()}: {message}")
		{
			StatusCode = statusCode;
			ErrorMessage = message;
		}
	}
}
