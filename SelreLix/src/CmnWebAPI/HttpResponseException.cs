using System;
using System.Net;
using System.Net.Http;

namespace CmnWebAPI
{
	/// <summary>
	/// A web API call answered with a non-success status. A 401 (Unauthorized) carries an
	/// UnauthorizedAccessException as its InnerException, which tells a client to log in again.
	/// </summary>
	public class HttpResponseException : Exception
	{
		public HttpResponseException(HttpResponseMessage response)
			: base(MakeMessage(response), response.StatusCode == HttpStatusCode.Unauthorized ? new UnauthorizedAccessException(MakeMessage(response)) : null)
		{
		}

		private static string MakeMessage(HttpResponseMessage response)
		{
			return string.Format("Web API request {0} failed with status {1} ({2})!", response.RequestMessage?.RequestUri, (int)response.StatusCode, response.ReasonPhrase);
		}
	}
}
