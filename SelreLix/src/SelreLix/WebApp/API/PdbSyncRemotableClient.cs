/*
 * Calls a remote PdbSync web API through a typed client. Most operations pair an async method,
 * which sends one GET or one BSON POST to a fixed path under the endpoint's "API" address, with a
 * synchronous form that passes that task to WaitAndUnwrapException. Each request-sending async
 * body follows the same path: take a client from GetHttpClient, run PreMethodHandler, repeat the
 * send until a success status or a throw, decode the BSON reply and turn any embedded error into
 * an exception, run PostMethodHandler, release the client, then give any failure to ErrorHandler
 * with int.MaxValue and rethrow it. The bearer token field and the static m_Client's Authorization
 * header work as a pair: SetAuthorization replaces the token and clears the header, so
 * PreMethodHandler can put the new token on that client. HandleHttpErrorAsync decides, for each
 * failed response, whether the loop may send once more after asking the attached SyncApp for a
 * login.
 */
namespace SelreLix.WebApp.API
{
	using log4net;
	using System;
	using System.Net.Http;
	using System.Net.Http.Formatting;
	using System.Net.Http.Headers;
	using System.Reflection;
	using System.Threading.Tasks;
	using CmnGeneral;
	using CmnWebAPI;
	using static PdbLoginCommon.PdbUserManagement;

	public partial class PdbSyncRemotableClient : ClientBase, IPdbSyncRemotable, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Replaces the process-wide ServicePointManager.SecurityProtocol with TLS 1.2 alone,
		/// rather than adding it to the protocols already allowed; it runs once, before the type is
		/// first used.
		/// </summary>
		static PdbSyncRemotableClient()
		{
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
		}

		/// <summary>
		/// Holds the absolute endpoint given to the constructor; BaseAddress is built from it and
		/// Description shows it as text.
		/// </summary>
		protected Uri m_RemoteEndPoint;
		/// <summary>
		/// Set only by SetAuthorization; while it is null, PreMethodHandler adds no Authorization
		/// header.
		/// </summary>
		protected string m_BearerToken;

		protected PdbSyncLimits m_Limits;
		public string Description { get { return m_RemoteEndPoint.ToString(); } }
		/// <summary>
		/// Loaded lazily: the first read calls the blocking GetLimits and caches the reply, so
		/// later reads send nothing. A null reply is not cached, so the next read sends the request
		/// again.
		/// </summary>
		public PdbSyncLimits Limits { get { if(m_Limits == null) { m_Limits = GetLimits(); } return m_Limits; } }

		/// <summary>
		/// GetActiveClaimsAsync returns this value while it holds a valid session and resets it to
		/// null when no valid session remains.
		/// </summary>
		public PdbClaims ActiveClaims { get; set; }

		public PdbSyncRemotableClient(Uri remoteEndPoint)
		{
			// Relative URIs are rejected here with the formatted message. A null argument never
			// reaches that message, because reading IsAbsoluteUri on null throws
			// NullReferenceException.
			if(!remoteEndPoint.IsAbsoluteUri) { throw DebugHelp.NEW_EXCEPTION("Invalid remote endpoint \"{0}\"!", remoteEndPoint); }
			m_RemoteEndPoint = remoteEndPoint;
			// Each operation's address is BaseAddress.Append("PdbSync/<operation>"), so every
			// request path sits under this "API" segment.
			this.BaseAddress = m_RemoteEndPoint.Append("API");
			// BSON is the only formatter. Replies are read with this whole array, and POST bodies
			// are written with Formatters[0], so the position of this entry matters.
			this.Formatters = new System.Net.Http.Formatting.MediaTypeFormatter[] { new BsonMediaTypeFormatter() };
			this.CreateHttpClient = () =>
			{
				HttpClient retVal = new HttpClient();
				// When this five-minute limit runs out, HttpClient cancels the request with
				// TaskCanceledException, which each operation rethrows as TimeoutException.
				retVal.Timeout = TimeSpan.FromMinutes(5);
				return retVal;
			};
			// Runs once per call, before the send loop. It writes the bearer header only when the
			// client has none, so an existing header stays until ClearLoginCredentials removes it.
			// The methodName argument is ignored here.
			this.PreMethodHandler = (client, methodName) =>
			{
				if(client.DefaultRequestHeaders.Authorization == null)
				{
					if(m_BearerToken != null)
					{
						client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.m_BearerToken);
					}
				}
				return Task.CompletedTask;
			};
			// Receives each failed response with its running count, and once more with
			// int.MaxValue after any call has failed.
			this.ErrorHandler = HandleHttpErrorAsync;
		}
		/// <summary>
		/// The finalizer passes false and Dispose() passes true to the same virtual hook, which
		/// releases nothing in this class; a derived class that owns resources overrides it.
		/// </summary>
		~PdbSyncRemotableClient() { Dispose(false); }
		public void Dispose() { Dispose(bDisposing: true); }
		public virtual void Dispose(bool bDisposing)
		{ }

		/// <summary>
		/// The header has to be cleared because PreMethodHandler never overwrites an existing
		/// Authorization header. Passing null leaves later requests on that client with no header,
		/// since a null token is never written back.
		/// </summary>
		public void SetAuthorization(string token)
		{
			m_BearerToken = token;
			ClearLoginCredentials();
		}
		/// <summary>
		/// Static, so under m_ClientLock it clears the header of the one m_Client shared by all
		/// instances. The next call of each instance then adds its own token again through its
		/// PreMethodHandler. If m_Client is null, nothing happens.
		/// </summary>
		public static void ClearLoginCredentials()
		{
			lock(m_ClientLock)
			{
				if(m_Client != null)
				{
					m_Client.DefaultRequestHeaders.Authorization = null;
				}
			}
		}

		/// <summary>
		/// Only a response wrapped around an UnauthorizedAccessException triggers a re-login
		/// request, and only the call's first one: it returns, and the loop sends the request once
		/// more. Every other error is thrown and ends the call.
		/// </summary>
		protected async Task HandleHttpErrorAsync(HttpClient client, Exception error, int errorCount)
		{
			// The call has failed already and throws its own error.
			if(errorCount == int.MaxValue) { return; }
			// User has canceled or invalidated the login session and needs to be re-logged in
			if((error is HttpResponseException) && (((HttpResponseException) error).InnerException is UnauthorizedAccessException))
			{
				// Without an attached SyncApp the re-login request is skipped, and the error ends
				// the call.
				if(this.SyncApp != null && errorCount == 1)
				{
					// The login request is handed to SyncApp.Do as an action rather than run
					// directly. The errorCount == 1 check gives each call at most one login
					// request and one resend.
					this.SyncApp.Do(() => this.SyncApp.SetSyncServiceRequiresLogin(this));
					// Returning lets the send loop go round again. PreMethodHandler is not run
					// again, so the resend carries whatever Authorization header the client has by
					// then.
					return;
				}
			}
			// Example: a call that gets two replies wrapping UnauthorizedAccessException reaches
			// this method with errorCount 1, which asks for a login and returns, then with
			// errorCount 2, which throws here. The caller catches that exception, calls back with
			// int.MaxValue, which returns at once, and rethrows the same exception.
			throw error;
		}

		public void TestConnection() { CmnGeneral.TaskExtensions.WaitAndUnwrapException(TestConnectionAsync()); }
		public async Task TestConnectionAsync()
		{
			// The client goes back through ReleaseHttpClient in the finally block, whether the
			// call succeeds or fails.
			HttpClient client = GetHttpClient();
			// Holds the failure, so the client is released before ErrorHandler sees the failure
			// and before it is rethrown.
			Exception errorException = null;
			try
			{
				if(PreMethodHandler != null) { await PreMethodHandler(client, "TestConnection"); }
				Uri fullAddress = BaseAddress.Append("PdbSync/TestConnection");
				// Counts failed responses in this call only; it starts at 0, so the first failure
				// reaches ErrorHandler as 1.
				int errorCount = 0;
				// The loop ends only on the break after a success or on an exception; each time
				// ErrorHandler returns, the same request is sent again.
				while(true)
				{
					HttpResponseMessage response;
					// A timeout is rethrown as TimeoutException straight to the outer catch, so it
					// never reaches the in-loop ErrorHandler call and is never resent.
					try { response = await client.GetAsync(fullAddress); }
					catch(TaskCanceledException ex) { throw new TimeoutException("Timed out waiting for web API to respond!", ex); }
					// Each response, failed ones included, is disposed before the next attempt
					// starts.
					using(response)
					{
						// IsSuccessStatusCode is true for the whole 2xx range, not only for 200.
						if(response.IsSuccessStatusCode) // Status 200
						{
							TestConnectionOutputParameters outParams = await response.Content.ReadAsAsync<TestConnectionOutputParameters>(Formatters);
							// A success status can still carry a server error in _Error. It
							// becomes an Exception whose message is the "Message" entry, with a
							// RemoteException inside, and it skips the in-loop handler, so no
							// resend follows.
							if(outParams._Error != null) { throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error)); }
							break;
						}

						errorCount++;
						// The response is wrapped with the current count. With no ErrorHandler
						// set, the first failure ends the call.
						HttpResponseException error = new HttpResponseException(response);
						if(ErrorHandler != null) { await ErrorHandler(client, error, errorCount); }
						else { throw error; }
					}
				}
				// Runs only after a successful reply, never after a failure.
				if(PostMethodHandler != null) { await PostMethodHandler(client, "TestConnection"); }
			}
			catch(Exception ex) { errorException = ex; }
			finally { ReleaseHttpClient(client); }

			if(errorException != null)
			{
				// int.MaxValue tells the handler the call is over; HandleHttpErrorAsync returns at
				// once for it. This runs after the finally block, so the client passed in has
				// already been given to ReleaseHttpClient.
				if(ErrorHandler != null) { await ErrorHandler(client, errorException, int.MaxValue); }
				throw errorException;
			}
		}

		public void UpdateStoredProcedures() { CmnGeneral.TaskExtensions.WaitAndUnwrapException(UpdateStoredProceduresAsync()); }
		public async Task UpdateStoredProceduresAsync()
		{
			HttpClient client = GetHttpClient();
			Exception errorException = null;
			try
			{
				if(PreMethodHandler != null) { await PreMethodHandler(client, "UpdateStoredProcedures"); }
				// Same pattern as TestConnectionAsync: a GET with no body whose reply carries
				// nothing but an optional error.
				Uri fullAddress = BaseAddress.Append("PdbSync/UpdateStoredProcedures");
				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try { response = await client.GetAsync(fullAddress); }
					catch(TaskCanceledException ex) { throw new TimeoutException("Timed out waiting for web API to respond!", ex); }
					using(response)
					{
						if(response.IsSuccessStatusCode) // Status 200
						{
							UpdateStoredProceduresOutputParameters outParams = await response.Content.ReadAsAsync<UpdateStoredProceduresOutputParameters>(Formatters);
							if(outParams._Error != null) { throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error)); }
							break;
						}

						errorCount++;
						HttpResponseException error = new HttpResponseException(response);
						if(ErrorHandler != null) { await ErrorHandler(client, error, errorCount); }
						else { throw error; }
					}
				}
				if(PostMethodHandler != null) { await PostMethodHandler(client, "UpdateStoredProcedures"); }
			}
			catch(Exception ex) { errorException = ex; }
			finally { ReleaseHttpClient(client); }

			if(errorException != null)
			{
				if(ErrorHandler != null) { await ErrorHandler(client, errorException, int.MaxValue); }
				throw errorException;
			}
		}

		public bool CheckForRemoteChanges(out long taskID)
		{
			// The async form returns the whole output set; this wrapper splits it into the out
			// taskID and the bool return value.
			CheckForRemoteChangesOutputParameters outParamsSet = CmnGeneral.TaskExtensions.WaitAndUnwrapException(CheckForRemoteChangesAsync());
			taskID = outParamsSet.taskID; return outParamsSet._ReturnValue_;
		}
		public async Task<CheckForRemoteChangesOutputParameters> CheckForRemoteChangesAsync()
		{
			HttpClient client = GetHttpClient();
			Exception errorException = null;
			// Starts as default and is replaced by the decoded reply. It is returned only when no
			// failure was stored, so callers never get the default.
			CheckForRemoteChangesOutputParameters outParams = default(CheckForRemoteChangesOutputParameters);
			try
			{
				if(PreMethodHandler != null) { await PreMethodHandler(client, "CheckForRemoteChanges"); }
				Uri fullAddress = BaseAddress.Append("PdbSync/CheckForRemoteChanges");
				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try { response = await client.GetAsync(fullAddress); }
					catch(TaskCanceledException ex) { throw new TimeoutException("Timed out waiting for web API to respond!", ex); }
					using(response)
					{
						if(response.IsSuccessStatusCode) // Status 200
						{
							outParams = await response.Content.ReadAsAsync<CheckForRemoteChangesOutputParameters>(Formatters);
							if(outParams._Error != null) { throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error)); }
							break;
						}

						errorCount++;
						HttpResponseException error = new HttpResponseException(response);
						if(ErrorHandler != null) { await ErrorHandler(client, error, errorCount); }
						else { throw error; }
					}
				}
				if(PostMethodHandler != null) { await PostMethodHandler(client, "CheckForRemoteChanges"); }
			}
			catch(Exception ex) { errorException = ex; }
			finally { ReleaseHttpClient(client); }

			if(errorException != null)
			{
				if(ErrorHandler != null) { await ErrorHandler(client, errorException, int.MaxValue); }
				throw errorException;
			}
			return outParams;
		}

		public VersionRequirements GetVersionRequirements() { return CmnGeneral.TaskExtensions.WaitAndUnwrapException(GetVersionRequirementsAsync()); }
		public async Task<SelreLix.WebApp.API.VersionRequirements> GetVersionRequirementsAsync()
		{
			HttpClient client = GetHttpClient();
			Exception errorException = null;
			GetVersionRequirementsOutputParameters outParams = default(GetVersionRequirementsOutputParameters);
			try
			{
				if(PreMethodHandler != null) { await PreMethodHandler(client, "GetVersionRequirements"); }
				Uri fullAddress = BaseAddress.Append("PdbSync/GetVersionRequirements");
				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try { response = await client.GetAsync(fullAddress); }
					catch(TaskCanceledException ex) { throw new TimeoutException("Timed out waiting for web API to respond!", ex); }
					using(response)
					{
						if(response.IsSuccessStatusCode) // Status 200
						{
							outParams = await response.Content.ReadAsAsync<GetVersionRequirementsOutputParameters>(Formatters);
							if(outParams._Error != null) { throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error)); }
							break;
						}

						errorCount++;
						HttpResponseException error = new HttpResponseException(response);
						if(ErrorHandler != null) { await ErrorHandler(client, error, errorCount); }
						else { throw error; }
					}
				}
				if(PostMethodHandler != null) { await PostMethodHandler(client, "GetVersionRequirements"); }
			}
			catch(Exception ex) { errorException = ex; }
			finally { ReleaseHttpClient(client); }

			if(errorException != null)
			{
				if(ErrorHandler != null) { await ErrorHandler(client, errorException, int.MaxValue); }
				throw errorException;
			}
			// Only _ReturnValue_ is passed back; the rest of the output set is dropped.
			return outParams._ReturnValue_;
		}

		public void SetVersionRequirements(SelreLix.WebApp.API.VersionRequirements requirements) { CmnGeneral.TaskExtensions.WaitAndUnwrapException(SetVersionRequirementsAsync(requirements)); }
		public async Task SetVersionRequirementsAsync(SelreLix.WebApp.API.VersionRequirements requirements)
		{
			// The argument is packed into one parameter object, which becomes the BSON POST body.
			SetVersionRequirementsInputParameters inParams = new SetVersionRequirementsInputParameters();
			inParams.requirements = requirements;
			HttpClient client = GetHttpClient();
			Exception errorException = null;
			try
			{
				if(PreMethodHandler != null) { await PreMethodHandler(client, "SetVersionRequirements"); }
				Uri fullAddress = BaseAddress.Append("PdbSync/SetVersionRequirements");
				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					// A resend after a re-login posts this same inParams object again.
					try { response = await client.PostAsync<SetVersionRequirementsInputParameters>(fullAddress, inParams, Formatters[0]); }
					catch(TaskCanceledException ex) { throw new TimeoutException("Timed out waiting for web API to respond!", ex); }
					using(response)
					{
						if(response.IsSuccessStatusCode) // Status 200
						{
							SetVersionRequirementsOutputParameters outParams = await response.Content.ReadAsAsync<SetVersionRequirementsOutputParameters>(Formatters);
							if(outParams._Error != null) { throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error)); }
							break;
						}

						errorCount++;
						HttpResponseException error = new HttpResponseException(response);
						if(ErrorHandler != null) { await ErrorHandler(client, error, errorCount); }
						else { throw error; }
					}
				}
				if(PostMethodHandler != null) { await PostMethodHandler(client, "SetVersionRequirements"); }
			}
			catch(Exception ex) { errorException = ex; }
			finally { ReleaseHttpClient(client); }

			if(errorException != null)
			{
				if(ErrorHandler != null) { await ErrorHandler(client, errorException, int.MaxValue); }
				throw errorException;
			}
		}

		/// <summary>
		/// Unlike the other operations, this one has no synchronous form, and its reply body is a
		/// bare ExceptionInfo rather than an output set.
		/// </summary>
		public async Task SetVersionRequirements2Async(SelreLix.WebApp.API.VersionRequirements requirements, byte[] cert)
		{
			var inParams = new SetVersionRequirements2AsyncInputParameters();
			inParams.requirements = requirements;
			inParams.cert = cert;
			HttpClient client = GetHttpClient();
			Exception errorException = null;
			try
			{
				if(PreMethodHandler != null) { await PreMethodHandler(client, "SetVersionRequirements2Async"); }
				Uri fullAddress = BaseAddress.Append("PdbSync/SetVersionRequirements2Async");
				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try { response = await client.PostAsync<SetVersionRequirements2AsyncInputParameters>(fullAddress, inParams, Formatters[0]); }
					catch(TaskCanceledException ex) { throw new TimeoutException("Timed out waiting for web API to respond!", ex); }
					using(response)
					{
						if(response.IsSuccessStatusCode) // Status 200
						{
							ExceptionInfo outParams = await response.Content.ReadAsAsync<ExceptionInfo>(Formatters);
							// A null ExceptionInfo means success; any other reply is turned into
							// an Exception from its "Message" entry, as _Error is in the other
							// operations.
							if(outParams != null) { throw new Exception(outParams["Message"], new RemoteException(outParams)); }
							break;
						}

						errorCount++;
						HttpResponseException error = new HttpResponseException(response);
						if(ErrorHandler != null) { await ErrorHandler(client, error, errorCount); }
						else { throw error; }
					}
				}
				if(PostMethodHandler != null) { await PostMethodHandler(client, "SetVersionRequirements2Async"); }
			}
			catch(Exception ex) { errorException = ex; }
			finally { ReleaseHttpClient(client); }

			if(errorException != null)
			{
				if(ErrorHandler != null) { await ErrorHandler(client, errorException, int.MaxValue); }
				throw errorException;
			}
		}

		public string GetVersionUsageReport() { return CmnGeneral.TaskExtensions.WaitAndUnwrapException(GetVersionUsageReportAsync()); }
		public async Task<string> GetVersionUsageReportAsync()
		{
			HttpClient client = GetHttpClient();
			Exception errorException = null;
			GetVersionUsageReportOutputParameters outParams = default(GetVersionUsageReportOutputParameters);
			try
			{
				if(PreMethodHandler != null) { await PreMethodHandler(client, "GetVersionUsageReport"); }
				Uri fullAddress = BaseAddress.Append("PdbSync/GetVersionUsageReport");
				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try { response = await client.GetAsync(fullAddress); }
					catch(TaskCanceledException ex) { throw new TimeoutException("Timed out waiting for web API to respond!", ex); }
					using(response)
					{
						if(response.IsSuccessStatusCode) // Status 200
						{
							outParams = await response.Content.ReadAsAsync<GetVersionUsageReportOutputParameters>(Formatters);
							if(outParams._Error != null) { throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error)); }
							break;
						}

						errorCount++;
						HttpResponseException error = new HttpResponseException(response);
						if(ErrorHandler != null) { await ErrorHandler(client, error, errorCount); }
						else { throw error; }
					}
				}
				if(PostMethodHandler != null) { await PostMethodHandler(client, "GetVersionUsageReport"); }
			}
			catch(Exception ex) { errorException = ex; }
			finally { ReleaseHttpClient(client); }

			if(errorException != null)
			{
				if(ErrorHandler != null) { await ErrorHandler(client, errorException, int.MaxValue); }
				throw errorException;
			}
			// The report string is read from _ReturnValue_ once the call has not failed.
			return outParams._ReturnValue_;
		}

		/// <summary>
		/// Blocking form called by the Limits getter when no limits are cached.
		/// </summary>
		public PdbSyncLimits GetLimits() { return CmnGeneral.TaskExtensions.WaitAndUnwrapException(GetLimitsAsync()); }
		public async Task<PdbSyncLimits> GetLimitsAsync()
		{
			HttpClient client = GetHttpClient();
			Exception errorException = null;
			GetLimitsOutputParameters outParams = default(GetLimitsOutputParameters);
			try
			{
				if(PreMethodHandler != null) { await PreMethodHandler(client, "GetLimits"); }
				Uri fullAddress = BaseAddress.Append("PdbSync/GetLimits");
				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try { response = await client.GetAsync(fullAddress); }
					catch(TaskCanceledException ex) { throw new TimeoutException("Timed out waiting for web API to respond!", ex); }
					using(response)
					{
						if(response.IsSuccessStatusCode) // Status 200
						{
							outParams = await response.Content.ReadAsAsync<GetLimitsOutputParameters>(Formatters);
							if(outParams._Error != null) { throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error)); }
							break;
						}

						errorCount++;
						HttpResponseException error = new HttpResponseException(response);
						if(ErrorHandler != null) { await ErrorHandler(client, error, errorCount); }
						else { throw error; }
					}
				}
				if(PostMethodHandler != null) { await PostMethodHandler(client, "GetLimits"); }
			}
			catch(Exception ex) { errorException = ex; }
			finally { ReleaseHttpClient(client); }

			if(errorException != null)
			{
				if(ErrorHandler != null) { await ErrorHandler(client, errorException, int.MaxValue); }
				throw errorException;
			}
			return outParams._ReturnValue_;
		}

		public PdbLoginInfo GetLoginInfo() { return CmnGeneral.TaskExtensions.WaitAndUnwrapException(GetLoginInfoAsync()); }
		public async Task<PdbLoginInfo> GetLoginInfoAsync()
		{
			HttpClient client = GetHttpClient();
			Exception errorException = null;
			GetLoginInfoOutputParameters outParams = default(GetLoginInfoOutputParameters);
			try
			{
				if(PreMethodHandler != null) { await PreMethodHandler(client, "GetLoginInfo"); }
				Uri fullAddress = BaseAddress.Append("PdbSync/GetLoginInfo");
				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try { response = await client.GetAsync(fullAddress); }
					catch(TaskCanceledException ex) { throw new TimeoutException("Timed out waiting for web API to respond!", ex); }
					using(response)
					{
						if(response.IsSuccessStatusCode) // Status 200
						{
							outParams = await response.Content.ReadAsAsync<GetLoginInfoOutputParameters>(Formatters);
							if(outParams._Error != null) { throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error)); }
							break;
						}

						errorCount++;
						HttpResponseException error = new HttpResponseException(response);
						if(ErrorHandler != null) { await ErrorHandler(client, error, errorCount); }
						else { throw error; }
					}
				}
				if(PostMethodHandler != null) { await PostMethodHandler(client, "GetLoginInfo"); }
			}
			catch(Exception ex) { errorException = ex; }
			finally { ReleaseHttpClient(client); }

			if(errorException != null)
			{
				if(ErrorHandler != null) { await ErrorHandler(client, errorException, int.MaxValue); }
				throw errorException;
			}
			// The login info is taken from _ReturnValue_; nothing in this method keeps it.
			return outParams._ReturnValue_;
		}

		public PdbClaims GetLoginClaims(string userName, string password, out string masterConnection)
		{
			GetLoginClaimsOutputParameters outParamsSet = CmnGeneral.TaskExtensions.WaitAndUnwrapException(GetLoginClaimsAsync(userName, password));
			// Both values come from the same output set: the claims are returned and
			// masterConnection is passed out separately.
			masterConnection = outParamsSet.masterConnection; return outParamsSet._ReturnValue_;
		}
		public async Task<GetLoginClaimsOutputParameters> GetLoginClaimsAsync(string userName, string password)
		{
			GetLoginClaimsInputParameters inParams = new GetLoginClaimsInputParameters();
			inParams.userName = userName;
			// userName and password travel in the BSON POST body, not in the URL. PreMethodHandler
			// still runs first, so any bearer header the client holds is sent as well.
			inParams.password = password;
			HttpClient client = GetHttpClient();
			Exception errorException = null;
			GetLoginClaimsOutputParameters outParams = default(GetLoginClaimsOutputParameters);
			try
			{
				if(PreMethodHandler != null) { await PreMethodHandler(client, "GetLoginClaims"); }
				Uri fullAddress = BaseAddress.Append("PdbSync/GetLoginClaims");
				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					// With ErrorHandler set to HandleHttpErrorAsync, an unauthorized reply here
					// can also lead to a SyncApp login request and one resend of these
					// credentials.
					try { response = await client.PostAsync<GetLoginClaimsInputParameters>(fullAddress, inParams, Formatters[0]); }
					catch(TaskCanceledException ex) { throw new TimeoutException("Timed out waiting for web API to respond!", ex); }
					using(response)
					{
						if(response.IsSuccessStatusCode) // Status 200
						{
							outParams = await response.Content.ReadAsAsync<GetLoginClaimsOutputParameters>(Formatters);
							if(outParams._Error != null) { throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error)); }
							break;
						}

						errorCount++;
						HttpResponseException error = new HttpResponseException(response);
						if(ErrorHandler != null) { await ErrorHandler(client, error, errorCount); }
						else { throw error; }
					}
				}
				if(PostMethodHandler != null) { await PostMethodHandler(client, "GetLoginClaims"); }
			}
			catch(Exception ex) { errorException = ex; }
			finally { ReleaseHttpClient(client); }

			if(errorException != null)
			{
				if(ErrorHandler != null) { await ErrorHandler(client, errorException, int.MaxValue); }
				throw errorException;
			}
			return outParams;
		}

		public PdbClaims GetActiveClaims() { return CmnGeneral.TaskExtensions.WaitAndUnwrapException(GetActiveClaimsAsync()); }
		/// <summary>
		/// Sends no request through this client. It reuses ActiveClaims while HasValidSession is
		/// true, otherwise replaces them with the claims that ValidateSessionInfoAsync returns, and
		/// returns null when no valid session remains.
		/// </summary>
		public async Task<PdbClaims> GetActiveClaimsAsync()
		{
			if(this.ActiveClaims != null && this.ActiveClaims.HasValidSession) { return this.ActiveClaims; }

			if(this.ActiveClaims != null)
			{
				// If this fails, the exception should be handled upstream and force a login.
				this.ActiveClaims = await this.ActiveClaims.ValidateSessionInfoAsync();
				// Example: cached claims whose HasValidSession is false are replaced by the
				// validated claims. If those are still not valid, control falls through to the
				// reset below.
				if(this.ActiveClaims.HasValidSession) { return this.ActiveClaims; }
			}

			// When there are no cached claims at all, control comes straight here; in every case
			// that ends here, the cache is emptied and null is returned.
			this.ActiveClaims = null;
			return null;
		}

		/// <summary>
		/// Blocking form of GetDatabaseConfigurationAsync; it returns that method's result
		/// unchanged.
		/// </summary>
		public PdbLoginCommon.PdbAdminOptions GetDatabaseConfiguration() { return CmnGeneral.TaskExtensions.WaitAndUnwrapException(GetDatabaseConfigurationAsync()); }
	}
}
