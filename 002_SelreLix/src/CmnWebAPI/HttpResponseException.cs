using System;
using System.Net;
using System.Net.Http;

namespace CmnWebAPI
{
	/// <summary>
	/// A web API call answered with a non-success status. A 401 (Unauthorized) carries an
	/// UnauthorizedAccessException as its InnerException, which tells a client to log in again.
	/// Only the status is kept, since the response is disposed as soon as the handler returns.
	/// </summary>
	public class HttpResponseException : Exception
	{
		public HttpStatusCode StatusCode { get; protected set; }
		public string ReasonPhrase { get; protected set; }

		public HttpResponseException(HttpResponseMessage response)
			: base(MakeMessage(response), response.StatusCode == HttpStatusCode.Unauthorized ? new UnauthorizedAccessException(MakeMessage(response)) : null)
		{
			StatusCode = response.StatusCode;
			ReasonPhrase = response.ReasonPhrase;
		}

		private static string MakeMessage(HttpResponseMessage response)
		{
			return string.Format("Web API request {0} failed with status {1} ({2})!", response.RequestMessage?.RequestUri, (int)response.StatusCode, response.ReasonPhrase);
		}
	}
}
