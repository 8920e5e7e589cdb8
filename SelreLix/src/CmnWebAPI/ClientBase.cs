using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;

namespace CmnWebAPI
{
	/// <summary>
	/// Base of the generated web API clients. It holds the address, the formatters and the hooks a
	/// generated call uses, and hands out the one HttpClient the process shares.
	/// </summary>
	public class ClientBase
	{
		/// <summary>
		/// The HttpClient every client instance uses, made on first use by that instance's
		/// CreateHttpClient. Its default headers (such as Authorization) are therefore shared too.
		/// Guarded by m_ClientLock.
		/// </summary>
		protected static HttpClient m_Client;
		protected static readonly object m_ClientLock = new object();

		/// <summary>
		/// The address the call routes are appended to.
		/// </summary>
		public Uri BaseAddress { get; set; }
		/// <summary>
		/// Request bodies are written with Formatters[0]; replies are read with any of them.
		/// </summary>
		public MediaTypeFormatter[] Formatters { get; set; }
		/// <summary>
		/// Makes the shared HttpClient when there is none yet.
		/// </summary>
		public Func<HttpClient> CreateHttpClient { get; set; }
		/// <summary>
		/// Runs before each call with the client and the call's name.
		/// </summary>
		public Func<HttpClient, string, Task> PreMethodHandler { get; set; }
		/// <summary>
		/// Runs after each successful call with the client and the call's name.
		/// </summary>
		public Func<HttpClient, string, Task> PostMethodHandler { get; set; }
		/// <summary>
		/// Runs for each failed response with the running error count, and once more with
		/// int.MaxValue when a call finally fails. A call retries while it returns normally.
		/// </summary>
		public Func<HttpClient, Exception, int, Task> ErrorHandler { get; set; }
		/// <summary>
		/// The application to tell when the service asks for a new login; may be null.
		/// </summary>
		public ISyncApp SyncApp { get; set; }

		/// <summary>
		/// Returns the shared HttpClient, making it with CreateHttpClient if there is none yet.
		/// </summary>
		protected HttpClient GetHttpClient()
		{
			lock(m_ClientLock)
			{
				if(m_Client == null)
				{
					m_Client = CreateHttpClient();
				}
				return m_Client;
			}
		}

		/// <summary>
		/// Hands a client back after a call. The shared client stays open for later calls, so
		/// nothing is released here.
		/// </summary>
		protected void ReleaseHttpClient(HttpClient client)
		{
		}
	}
}
