/*
 * Implements the master-package and global-setting calls of a client for a remote PdbSync web API.
 * Each async method fills a request struct, POSTs it to BaseAddress plus "PdbSync/<operation>",
 * reads a typed reply and returns its value. Every call follows one pattern: borrow an HttpClient
 * from GetHttpClient, run PreMethodHandler, pass non-success responses to ErrorHandler in a retry
 * loop, run PostMethodHandler, and hand the client back through ReleaseHttpClient in a finally
 * block. Errors reported in a reply body are raised as an Exception wrapping a RemoteException.
 * Any failure goes once more to ErrorHandler with Int32.MaxValue before being thrown, and the
 * synchronous methods wait on their async counterparts.
 */
using CmnGeneral;
using CmnWebAPI;
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace SelreLix.WebApp.API
{
public partial class PdbSyncRemotableClient : ClientBase, IPdbSyncRemotable
{
	/// <summary>
	/// Fetches a named global setting string from the server; the name is posted as given, with no
	/// local check for null or empty.
	/// </summary>
	public async Task<string> GetGlobalSettingAsync(string name)
	{
		#region body
		// inParams is a struct filled field by field, so it needs no constructor call; outParams
		// is assigned either from the reply or in the catch, which keeps it definitely assigned at
		// the return.
		GetGlobalSettingInputParameters inParams;
		GetGlobalSettingOutputParameters outParams;

		// The borrowed client must reach ReleaseHttpClient in the finally below on every path,
		// including timeouts, HTTP failures and remote errors.
		HttpClient client = GetHttpClient();

		Exception errorException = null;
		try
		{
			// The hook receives the operation name, which is the same text as the route segment
			// appended next, so one handler can tell the calls apart.
			if ( PreMethodHandler != null )
				await PreMethodHandler(client, "GetGlobalSetting");

			Uri fullAddress = BaseAddress.Append("PdbSync/GetGlobalSetting");

			inParams.name = name;

			// errorCount counts non-success responses within this call only and starts at zero
			// each time. The loop ends only on an error-free successful reply or when something
			// throws, so an ErrorHandler that always returns without throwing keeps the request
			// repeating.
			int errorCount = 0;
			while ( true )
			{
				HttpResponseMessage response ;
				try
				{
					// The request body is serialized with the first formatter only, while the
					// whole Formatters list is offered when reading the reply.
					response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
				}
				catch ( TaskCanceledException e )
				{
					// HttpClient reports its own timeout as a TaskCanceledException; it is
					// rethrown as TimeoutException, which leaves the loop without a retry and
					// lands in the outer catch.
					throw new TimeoutException("Timed out waiting for web API to respond!", e);
				}

				// Disposing the response after each attempt releases it before a retry sends the
				// next request; this also happens on continue and on throw.
				using ( response )
				{
					// Only statuses 200 through 299 count as success; any other status takes the
					// retry branch.
					if ( response.IsSuccessStatusCode )
					{
						outParams = await response.Content.ReadAsAsync<GetGlobalSettingOutputParameters>(Formatters);

						// A successful status can still carry a server-side error in _Error; its
						// "Message" entry becomes the exception text and the whole _Error travels
						// in the RemoteException inner exception.
						if ( outParams._Error != null )
							throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

						break;
					}
					else
					{
						// Example: two failing responses followed by a good one call ErrorHandler
						// with 1 and then 2, and the third attempt returns normally.
						errorCount++;
						HttpResponseException exception = new HttpResponseException(response);

						if ( ErrorHandler != null )
						{
							await ErrorHandler(client, exception, errorCount);
							// Whether to retry is up to ErrorHandler; to stop, it must throw,
							// which sends control to the outer catch.
							continue ;
						}
						else
							throw exception;
					}
				}

			}

			// Runs only after an error-free reply; if this hook throws, the call is treated as
			// failed even though the server answered.
			if ( PostMethodHandler != null )
				await PostMethodHandler(client, "GetGlobalSetting");
		}
		catch ( Exception e )
		{
			// Resetting outParams only satisfies definite assignment; it is never returned because
			// errorException is now set.
			outParams = default;
			errorException = e;
		}
		finally
		{
			// Runs on success and failure alike, before the final error notification and rethrow
			// below.
			ReleaseHttpClient(client);
		}

		if ( errorException != null )
		{
			// Int32.MaxValue marks this final notification, distinct from the retry counts that
			// start at 1, so a handler can tell a terminal failure from a retryable response.
			// Unless the handler throws its own exception, the original one is thrown afterwards.
			if ( ErrorHandler != null )
				await ErrorHandler(client, errorException, Int32.MaxValue);

			throw errorException;
		}

		// Only reached when errorException is null, so outParams holds the deserialized reply.
		return outParams._ReturnValue_;
		#endregion
	}
	/// <summary>
	/// Synchronous form that waits on GetLatestMasterPackageAsync through WaitAndUnwrapException,
	/// so it shares that method's hooks, retries and exceptions.
	/// </summary>
	public Guid GetLatestMasterPackage(string[] selectedRegions)
	{
		return GetLatestMasterPackageAsync(selectedRegions).WaitAndUnwrapException();
	}

	/// <summary>
	/// Asks the server for the latest master package for the selected regions and returns its Guid;
	/// the region array is posted as given, null or empty included.
	/// </summary>
	public async Task<Guid> GetLatestMasterPackageAsync(string[] selectedRegions)
	{
		#region body
		GetLatestMasterPackageInputParameters inParams;
		GetLatestMasterPackageOutputParameters outParams;

		HttpClient client = GetHttpClient();

		Exception errorException = null;
		try
		{
			// Hook name and route both use "GetLatestMasterPackage", without the Async suffix of
			// the C# method name.
			if ( PreMethodHandler != null )
				await PreMethodHandler(client, "GetLatestMasterPackage");

			Uri fullAddress = BaseAddress.Append("PdbSync/GetLatestMasterPackage");

			inParams.selectedRegions = selectedRegions;

			int errorCount = 0;
			while ( true )
			{
				HttpResponseMessage response ;
				try
				{
					response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
				}
				catch ( TaskCanceledException e )
				{
					throw new TimeoutException("Timed out waiting for web API to respond!", e);
				}

				using ( response )
				{
					if ( response.IsSuccessStatusCode )
					{
						// The reply type carries _Error and _ReturnValue_; _ReturnValue_ is the
						// Guid returned at the end.
						outParams = await response.Content.ReadAsAsync<GetLatestMasterPackageOutputParameters>(Formatters);

						if ( outParams._Error != null )
							throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

						break;
					}
					else
					{
						errorCount++;
						HttpResponseException exception = new HttpResponseException(response);

						if ( ErrorHandler != null )
						{
							await ErrorHandler(client, exception, errorCount);
							continue ;
						}
						else
							throw exception;
					}
				}

			}

			if ( PostMethodHandler != null )
				await PostMethodHandler(client, "GetLatestMasterPackage");
		}
		catch ( Exception e )
		{
			outParams = default;
			errorException = e;
		}
		finally
		{
			ReleaseHttpClient(client);
		}

		if ( errorException != null )
		{
			if ( ErrorHandler != null )
				await ErrorHandler(client, errorException, Int32.MaxValue);

			throw errorException;
		}

		return outParams._ReturnValue_;
		#endregion
	}

	/// <summary>
	/// Variant of the latest-package query that returns a MasterPackageInfo instead of a bare Guid.
	/// The reply is read as OutputWrapper&lt;MasterPackageInfo&gt;, whose Error and Output take the
	/// place of the _Error and _ReturnValue_ fields used by the other reply types.
	/// </summary>
	public async Task<MasterPackageInfo> GetLatestMasterPackage2Async(string[] selectedRegions)
	{
		#region body
		GetLatestMasterPackage2AsyncInputParameters inParams;

		// _ReturnValue_ here is the whole reply wrapper, starting at default, not only the
		// returned value.
		OutputWrapper<MasterPackageInfo> _ReturnValue_ = default;

		HttpClient client = GetHttpClient();

		Exception errorException = null;
		try
		{
			if ( PreMethodHandler != null )
				await PreMethodHandler(client, "GetLatestMasterPackage2Async");

			Uri fullAddress = BaseAddress.Append("PdbSync/GetLatestMasterPackage2Async");

			inParams.selectedRegions = selectedRegions;

			int errorCount = 0;
			while ( true )
			{
				HttpResponseMessage response ;
				try
				{
					response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
				}
				catch ( TaskCanceledException e )
				{
					throw new TimeoutException("Timed out waiting for web API to respond!", e);
				}

				using ( response )
				{
					if ( response.IsSuccessStatusCode )
					{
						// The deserialized wrapper replaces the default; Error is checked before
						// Output is used.
						_ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<MasterPackageInfo>>(Formatters);

						if ( _ReturnValue_.Error != null )
							throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));

						break;
					}
					else
					{
						errorCount++;
						HttpResponseException exception = new HttpResponseException(response);

						if ( ErrorHandler != null )
						{
							await ErrorHandler(client, exception, errorCount);
							continue ;
						}
						else
							throw exception;
					}
				}

			}

			if ( PostMethodHandler != null )
				await PostMethodHandler(client, "GetLatestMasterPackage2Async");
		}
		catch ( Exception e )
		{
			// Only Output is cleared on failure; nothing is returned on this path because the
			// exception is rethrown below.
			_ReturnValue_.Output = null;
			errorException = e;
		}
		finally
		{
			ReleaseHttpClient(client);
		}

		if ( errorException != null )
		{
			if ( ErrorHandler != null )
				await ErrorHandler(client, errorException, Int32.MaxValue);

			throw errorException;
		}

		// Returns only the payload; a non-null Error was already turned into an exception.
		return _ReturnValue_.Output;
		#endregion
	}
	/// <summary>
	/// Synchronous wrapper that waits on DetermineStartingPointAsync and returns its Guid.
	/// </summary>
	public Guid DetermineStartingPoint(Guid latestMasterPackageID, string[] selectedRegions)
	{
		return DetermineStartingPointAsync(latestMasterPackageID, selectedRegions).WaitAndUnwrapException();
	}

	/// <summary>
	/// Sends the latest master package id together with the selected regions and returns the Guid
	/// from the reply; both values travel in one request body.
	/// </summary>
	public async Task<Guid> DetermineStartingPointAsync(Guid latestMasterPackageID, string[] selectedRegions)
	{
		#region body
		DetermineStartingPointInputParameters inParams;
		DetermineStartingPointOutputParameters outParams;

		HttpClient client = GetHttpClient();

		Exception errorException = null;
		try
		{
			if ( PreMethodHandler != null )
				await PreMethodHandler(client, "DetermineStartingPoint");

			Uri fullAddress = BaseAddress.Append("PdbSync/DetermineStartingPoint");

			// Both fields are set before the loop, and the same inParams is posted unchanged on
			// every retry.
			inParams.latestMasterPackageID = latestMasterPackageID;
			inParams.selectedRegions = selectedRegions;

			int errorCount = 0;
			while ( true )
			{
				HttpResponseMessage response ;
				try
				{
					response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
				}
				catch ( TaskCanceledException e )
				{
					throw new TimeoutException("Timed out waiting for web API to respond!", e);
				}

				using ( response )
				{
					if ( response.IsSuccessStatusCode )
					{
						outParams = await response.Content.ReadAsAsync<DetermineStartingPointOutputParameters>(Formatters);

						if ( outParams._Error != null )
							throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

						break;
					}
					else
					{
						errorCount++;
						HttpResponseException exception = new HttpResponseException(response);

						if ( ErrorHandler != null )
						{
							await ErrorHandler(client, exception, errorCount);
							continue ;
						}
						else
							throw exception;
					}
				}

			}

			if ( PostMethodHandler != null )
				await PostMethodHandler(client, "DetermineStartingPoint");
		}
		catch ( Exception e )
		{
			outParams = default;
			errorException = e;
		}
		finally
		{
			ReleaseHttpClient(client);
		}

		if ( errorException != null )
		{
			if ( ErrorHandler != null )
				await ErrorHandler(client, errorException, Int32.MaxValue);

			throw errorException;
		}

		return outParams._ReturnValue_;
		#endregion
	}

	/// <summary>
	/// MasterPackageInfo variant of DetermineStartingPoint, posting the same two inputs to the
	/// DetermineStartingPoint2Async route and reading an OutputWrapper reply.
	/// </summary>
	public async Task<MasterPackageInfo> DetermineStartingPoint2Async(Guid latestMasterPackageID, string[] selectedRegions)
	{
		#region body
		DetermineStartingPoint2AsyncInputParameters inParams;

		OutputWrapper<MasterPackageInfo> _ReturnValue_ = default;

		HttpClient client = GetHttpClient();

		Exception errorException = null;
		try
		{
			if ( PreMethodHandler != null )
				await PreMethodHandler(client, "DetermineStartingPoint2Async");

			Uri fullAddress = BaseAddress.Append("PdbSync/DetermineStartingPoint2Async");

			inParams.latestMasterPackageID = latestMasterPackageID;
			inParams.selectedRegions = selectedRegions;

			int errorCount = 0;
			while ( true )
			{
				HttpResponseMessage response ;
				try
				{
					response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
				}
				catch ( TaskCanceledException e )
				{
					throw new TimeoutException("Timed out waiting for web API to respond!", e);
				}

				using ( response )
				{
					if ( response.IsSuccessStatusCode )
					{
						// A reply whose Error is set throws, so an Output from that reply is never
						// returned.
						_ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<MasterPackageInfo>>(Formatters);

						if ( _ReturnValue_.Error != null )
							throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));

						break;
					}
					else
					{
						errorCount++;
						HttpResponseException exception = new HttpResponseException(response);

						if ( ErrorHandler != null )
						{
							await ErrorHandler(client, exception, errorCount);
							continue ;
						}
						else
							throw exception;
					}
				}

			}

			if ( PostMethodHandler != null )
				await PostMethodHandler(client, "DetermineStartingPoint2Async");
		}
		catch ( Exception e )
		{
			_ReturnValue_.Output = null;
			errorException = e;
		}
		finally
		{
			ReleaseHttpClient(client);
		}

		if ( errorException != null )
		{
			if ( ErrorHandler != null )
				await ErrorHandler(client, errorException, Int32.MaxValue);

			throw errorException;
		}

		return _ReturnValue_.Output;
		#endregion
	}
	/// <summary>
	/// Synchronous wrapper returning the PackageInfo array from GetMasterPackageInfoAsync.
	/// </summary>
	public PackageInfo[] GetMasterPackageInfo(Guid afterPackageID, string[] selectedRegions)
	{
		return GetMasterPackageInfoAsync(afterPackageID, selectedRegions).WaitAndUnwrapException();
	}

	/// <summary>
	/// Requests package infos for afterPackageID and the selected regions; the array is returned as
	/// deserialized, with no local filtering or sorting.
	/// </summary>
	public async Task<PackageInfo[]> GetMasterPackageInfoAsync(Guid afterPackageID, string[] selectedRegions)
	{
		#region body
		GetMasterPackageInfoInputParameters inParams;
		GetMasterPackageInfoOutputParameters outParams;

		HttpClient client = GetHttpClient();

		Exception errorException = null;
		try
		{
			if ( PreMethodHandler != null )
				await PreMethodHandler(client, "GetMasterPackageInfo");

			Uri fullAddress = BaseAddress.Append("PdbSync/GetMasterPackageInfo");

			// afterPackageID is a non-nullable Guid here, so a value is always sent.
			inParams.afterPackageID = afterPackageID;
			inParams.selectedRegions = selectedRegions;

			int errorCount = 0;
			while ( true )
			{
				HttpResponseMessage response ;
				try
				{
					response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
				}
				catch ( TaskCanceledException e )
				{
					throw new TimeoutException("Timed out waiting for web API to respond!", e);
				}

				using ( response )
				{
					if ( response.IsSuccessStatusCode )
					{
						outParams = await response.Content.ReadAsAsync<GetMasterPackageInfoOutputParameters>(Formatters);

						if ( outParams._Error != null )
							throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

						break;
					}
					else
					{
						errorCount++;
						HttpResponseException exception = new HttpResponseException(response);

						if ( ErrorHandler != null )
						{
							await ErrorHandler(client, exception, errorCount);
							continue ;
						}
						else
							throw exception;
					}
				}

			}

			if ( PostMethodHandler != null )
				await PostMethodHandler(client, "GetMasterPackageInfo");
		}
		catch ( Exception e )
		{
			outParams = default;
			errorException = e;
		}
		finally
		{
			ReleaseHttpClient(client);
		}

		if ( errorException != null )
		{
			if ( ErrorHandler != null )
				await ErrorHandler(client, errorException, Int32.MaxValue);

			throw errorException;
		}

		return outParams._ReturnValue_;
		#endregion
	}

	/// <summary>
	/// Same inputs and route pattern as GetMasterPackageInfoAsync, but the array is read through
	/// OutputWrapper&lt;PackageInfo[]&gt;; on a remote error the wrapper's Error is raised and no
	/// array is returned.
	/// </summary>
	public async Task<PackageInfo[]> GetMasterPackageInfo2Async(Guid afterPackageID, string[] selectedRegions)
	{
		#region body
		GetMasterPackageInfo2AsyncInputParameters inParams;

		OutputWrapper<PackageInfo[]> _ReturnValue_ = default;

		HttpClient client = GetHttpClient();

		Exception errorException = null;
		try
		{
			if ( PreMethodHandler != null )
				await PreMethodHandler(client, "GetMasterPackageInfo2Async");

			Uri fullAddress = BaseAddress.Append("PdbSync/GetMasterPackageInfo2Async");

			inParams.afterPackageID = afterPackageID;
			inParams.selectedRegions = selectedRegions;

			int errorCount = 0;
			while ( true )
			{
				HttpResponseMessage response ;
				try
				{
					response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
				}
				catch ( TaskCanceledException e )
				{
					throw new TimeoutException("Timed out waiting for web API to respond!", e);
				}

				using ( response )
				{
					if ( response.IsSuccessStatusCode )
					{
						_ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<PackageInfo[]>>(Formatters);

						if ( _ReturnValue_.Error != null )
							throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));

						break;
					}
					else
					{
						errorCount++;
						HttpResponseException exception = new HttpResponseException(response);

						if ( ErrorHandler != null )
						{
							await ErrorHandler(client, exception, errorCount);
							continue ;
						}
						else
							throw exception;
					}
				}

			}

			if ( PostMethodHandler != null )
				await PostMethodHandler(client, "GetMasterPackageInfo2Async");
		}
		catch ( Exception e )
		{
			_ReturnValue_.Output = null;
			errorException = e;
		}
		finally
		{
			ReleaseHttpClient(client);
		}

		if ( errorException != null )
		{
			if ( ErrorHandler != null )
				await ErrorHandler(client, errorException, Int32.MaxValue);

			throw errorException;
		}

		return _ReturnValue_.Output;
		#endregion
	}

	/// <summary>
	/// Adds maxMasterApplyOrder to the request; the long is posted unchanged, with no local range
	/// check.
	/// </summary>
	public async Task<PackageInfo[]> GetMasterPackageInfo3Async(Guid afterPackageID, string[] selectedRegions, long maxMasterApplyOrder)
	{
		#region body
		GetMasterPackageInfo3AsyncInputParameters inParams;

		OutputWrapper<PackageInfo[]> _ReturnValue_ = default;

		HttpClient client = GetHttpClient();

		Exception errorException = null;
		try
		{
			if ( PreMethodHandler != null )
				await PreMethodHandler(client, "GetMasterPackageInfo3Async");

			Uri fullAddress = BaseAddress.Append("PdbSync/GetMasterPackageInfo3Async");

			inParams.afterPackageID = afterPackageID;
			inParams.selectedRegions = selectedRegions;
			// All three fields go into the single request body that every retry posts again.
			inParams.maxMasterApplyOrder = maxMasterApplyOrder;

			int errorCount = 0;
			while ( true )
			{
				HttpResponseMessage response ;
				try
				{
					response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
				}
				catch ( TaskCanceledException e )
				{
					throw new TimeoutException("Timed out waiting for web API to respond!", e);
				}

				using ( response )
				{
					if ( response.IsSuccessStatusCode )
					{
						_ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<PackageInfo[]>>(Formatters);

						if ( _ReturnValue_.Error != null )
							throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));

						break;
					}
					else
					{
						errorCount++;
						HttpResponseException exception = new HttpResponseException(response);

						if ( ErrorHandler != null )
						{
							await ErrorHandler(client, exception, errorCount);
							continue ;
						}
						else
							throw exception;
					}
				}

			}

			if ( PostMethodHandler != null )
				await PostMethodHandler(client, "GetMasterPackageInfo3Async");
		}
		catch ( Exception e )
		{
			_ReturnValue_.Output = null;
			errorException = e;
		}
		finally
		{
			ReleaseHttpClient(client);
		}

		if ( errorException != null )
		{
			if ( ErrorHandler != null )
				await ErrorHandler(client, errorException, Int32.MaxValue);

			throw errorException;
		}

		return _ReturnValue_.Output;
		#endregion
	}

	/// <summary>
	/// Returns a PackageListInfo for afterPackageID and the regions instead of a bare array, using
	/// the OutputWrapper&lt;PackageListInfo&gt; reply shape.
	/// </summary>
	public async Task<PackageListInfo> GetMasterPackageListInfoAsync(Guid afterPackageID, string[] selectedRegions)
	{
		#region body
		GetMasterPackageListInfoAsyncInputParameters inParams;

		OutputWrapper<PackageListInfo> _ReturnValue_ = default;

		HttpClient client = GetHttpClient();

		Exception errorException = null;
		try
		{
			if ( PreMethodHandler != null )
				await PreMethodHandler(client, "GetMasterPackageListInfoAsync");

			Uri fullAddress = BaseAddress.Append("PdbSync/GetMasterPackageListInfoAsync");

			inParams.afterPackageID = afterPackageID;
			inParams.selectedRegions = selectedRegions;

			int errorCount = 0;
			while ( true )
			{
				HttpResponseMessage response ;
				try
				{
					response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
				}
				catch ( TaskCanceledException e )
				{
					throw new TimeoutException("Timed out waiting for web API to respond!", e);
				}

				using ( response )
				{
					if ( response.IsSuccessStatusCode )
					{
						_ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<PackageListInfo>>(Formatters);

						if ( _ReturnValue_.Error != null )
							throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));

						break;
					}
					else
					{
						errorCount++;
						HttpResponseException exception = new HttpResponseException(response);

						if ( ErrorHandler != null )
						{
							await ErrorHandler(client, exception, errorCount);
							continue ;
						}
						else
							throw exception;
					}
				}

			}

			if ( PostMethodHandler != null )
				await PostMethodHandler(client, "GetMasterPackageListInfoAsync");
		}
		catch ( Exception e )
		{
			// Clearing Output leaves the wrapper's Error as it was; neither is used once
			// errorException is set.
			_ReturnValue_.Output = null;
			errorException = e;
		}
		finally
		{
			ReleaseHttpClient(client);
		}

		if ( errorException != null )
		{
			if ( ErrorHandler != null )
				await ErrorHandler(client, errorException, Int32.MaxValue);

			throw errorException;
		}

		return _ReturnValue_.Output;
		#endregion
	}

	/// <summary>
	/// PackageListInfo query that also sends maxMasterApplyOrder, posted to the
	/// GetMasterPackageListInfo2Async route.
	/// </summary>
	public async Task<PackageListInfo> GetMasterPackageListInfo2Async(Guid afterPackageID, string[] selectedRegions, long maxMasterApplyOrder)
	{
		#region body
		GetMasterPackageListInfo2AsyncInputParameters inParams;

		OutputWrapper<PackageListInfo> _ReturnValue_ = default;

		HttpClient client = GetHttpClient();

		Exception errorException = null;
		try
		{
			if ( PreMethodHandler != null )
				await PreMethodHandler(client, "GetMasterPackageListInfo2Async");

			Uri fullAddress = BaseAddress.Append("PdbSync/GetMasterPackageListInfo2Async");

			inParams.afterPackageID = afterPackageID;
			inParams.selectedRegions = selectedRegions;
			inParams.maxMasterApplyOrder = maxMasterApplyOrder;

			int errorCount = 0;
			while ( true )
			{
				HttpResponseMessage response ;
				try
				{
					response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
				}
				catch ( TaskCanceledException e )
				{
					throw new TimeoutException("Timed out waiting for web API to respond!", e);
				}

				using ( response )
				{
					if ( response.IsSuccessStatusCode )
					{
						_ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<PackageListInfo>>(Formatters);

						if ( _ReturnValue_.Error != null )
							throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));

						break;
					}
					else
					{
						errorCount++;
						HttpResponseException exception = new HttpResponseException(response);

						if ( ErrorHandler != null )
						{
							await ErrorHandler(client, exception, errorCount);
							continue ;
						}
						else
							throw exception;
					}
				}

			}

			if ( PostMethodHandler != null )
				await PostMethodHandler(client, "GetMasterPackageListInfo2Async");
		}
		catch ( Exception e )
		{
			_ReturnValue_.Output = null;
			errorException = e;
		}
		finally
		{
			ReleaseHttpClient(client);
		}

		if ( errorException != null )
		{
			if ( ErrorHandler != null )
				await ErrorHandler(client, errorException, Int32.MaxValue);

			throw errorException;
		}

		return _ReturnValue_.Output;
		#endregion
	}

	/// <summary>
	/// Takes the same arguments as GetMasterPackageListInfo2Async; in this client the two differ
	/// only in route and hook name.
	/// </summary>
	public async Task<PackageListInfo> GetMasterPackageListInfo3Async(Guid afterPackageID, string[] selectedRegions, long maxMasterApplyOrder)
	{
		#region body
		GetMasterPackageListInfo3AsyncInputParameters inParams;

		OutputWrapper<PackageListInfo> _ReturnValue_ = default;

		HttpClient client = GetHttpClient();

		Exception errorException = null;
		try
		{
			if ( PreMethodHandler != null )
				await PreMethodHandler(client, "GetMasterPackageListInfo3Async");

			Uri fullAddress = BaseAddress.Append("PdbSync/GetMasterPackageListInfo3Async");

			inParams.afterPackageID = afterPackageID;
			inParams.selectedRegions = selectedRegions;
			inParams.maxMasterApplyOrder = maxMasterApplyOrder;

			int errorCount = 0;
			while ( true )
			{
				HttpResponseMessage response ;
				try
				{
					response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
				}
				catch ( TaskCanceledException e )
				{
					throw new TimeoutException("Timed out waiting for web API to respond!", e);
				}

				using ( response )
				{
					if ( response.IsSuccessStatusCode )
					{
						// The reply shape matches the other PackageListInfo calls, so the Error
						// check and Output return follow the same steps.
						_ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<PackageListInfo>>(Formatters);

						if ( _ReturnValue_.Error != null )
							throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));

						break;
					}
					else
					{
						errorCount++;
						HttpResponseException exception = new HttpResponseException(response);

						if ( ErrorHandler != null )
						{
							await ErrorHandler(client, exception, errorCount);
							continue ;
						}
						else
							throw exception;
					}
				}

			}

			if ( PostMethodHandler != null )
				await PostMethodHandler(client, "GetMasterPackageListInfo3Async");
		}
		catch ( Exception e )
		{
			_ReturnValue_.Output = null;
			errorException = e;
		}
		finally
		{
			ReleaseHttpClient(client);
		}

		if ( errorException != null )
		{
			if ( ErrorHandler != null )
				await ErrorHandler(client, errorException, Int32.MaxValue);

			throw errorException;
		}

		return _ReturnValue_.Output;
		#endregion
	}
	/// <summary>
	/// Synchronous wrapper over GetActivePackageInfoAsync; here afterPackageID is nullable and is
	/// passed on unchanged, null included.
	/// </summary>
	public PackageInfo[] GetActivePackageInfo(Guid? afterPackageID)
	{
		return GetActivePackageInfoAsync(afterPackageID).WaitAndUnwrapException();
	}

}
}
