/*
 * Calls the remote PdbSync web API, one route per method, and turns each reply into a typed
 * result. Every async method follows the same path: it takes a client from GetHttpClient, runs
 * PreMethodHandler once, and sends its parameters, wrapped in an input object, in a POST request
 * to BaseAddress plus "PdbSync/<name>". StartSession instead sends a GET with no body. A
 * successful reply is decoded, checked for a remote error, then passed through PostMethodHandler.
 * A failed status goes to ErrorHandler, which either throws or returns to let the loop send again.
 * The client is always handed back to ReleaseHttpClient, and the non-Async methods block on their
 * async counterparts.
 */
namespace SelreLix.WebApp.API
{
	using System;
	using System.Net.Http;
	using System.Threading.Tasks;
	using CmnGeneral;
	using CmnWebAPI;
	using System.Net.Http.Formatting;
	using SelreLix;

	/// <summary>
	/// Remotable interface to the proxy class
	/// </summary>
	public partial class PdbSyncRemotableClient : ClientBase,
		IPdbSyncRemotable, IDisposable
	{

		/// <summary>
		/// Generated from method 'PdbSync.GetActivePackageInfo'
		/// </summary>
		public async Task<PackageInfo[]> GetActivePackageInfoAsync( Guid? afterPackageID )
		{
			// Wrap parameters
			var inParams = new GetActivePackageInfoInputParameters
			{
				afterPackageID = afterPackageID
			};
			// The client is taken before the try so that the finally block can hand it back on
			// every exit: normal return, remote error, timeout or a handler's exception.
			var client = GetHttpClient();
			try
			{
				// This runs once per call, outside the retry loop, so a request sent again after a
				// failure does not trigger the pre-handler again.
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "GetActivePackageInfo");

				// web API method action
				var addr = BaseAddress.Append("PdbSync/GetActivePackageInfo");

				// Counts failed HTTP statuses within this one call only. The first failure reports
				// 1 to ErrorHandler, the second 2, and so on.
				int errorCount = 0;
				// The loop ends only by returning or throwing. It goes round again only when a
				// reply has a non-success status and ErrorHandler returns without throwing. The
				// same inParams object is sent again each time.
				while(true)
				{
					HttpResponseMessage response;
					try
					{
						// The body is serialized with the first formatter alone, so Formatters
						// must hold at least one entry.
						response = await client.PostAsync(addr, inParams, Formatters[0]);
					}
					catch (System.Threading.Tasks.TaskCanceledException e)
					{
						// Only cancellation while sending is turned into a TimeoutException. It
						// still passes through the outer catch, so ErrorHandler sees it with
						// int.MaxValue before it reaches the caller.
						throw new TimeoutException("Timed out waiting for web API to respond!", e);
					}

					// Each response is disposed when its iteration ends, before any new attempt is
					// sent. This includes the one carried by an HttpResponseException built from
					// it.
					using (response)
					{
						if (response.IsSuccessStatusCode)
						{
							// Reading the reply uses the whole formatter list, so any listed
							// formatter that accepts the reply's content type can decode it.
							// Routes without an "Async" suffix reply with a per-method type
							// exposing _Error and _ReturnValue_.
							var outParams = await response.Content.ReadAsAsync<GetActivePackageInfoOutputParameters>(Formatters);

							// A success status can still carry a remote failure. Its "Message"
							// entry becomes the thrown message, and the full error is kept as an
							// inner RemoteException. The post-handler is then skipped.
							if (outParams._Error != null)
								throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

							// Reached only after a clean decode with no remote error, so this hook
							// marks a completed call.
							if (PostMethodHandler != null)
								await PostMethodHandler(client, "GetActivePackageInfo");

							return outParams._ReturnValue_;
						}

						// Example: replies of 500, 503 and then 200 make ErrorHandler run with
						// counts 1 and 2 before the third attempt returns its value, provided the
						// handler returns both times.
						errorCount++;
						// The exception wraps the failed response. Because the using block
						// disposes that response on exit, ErrorHandler must read it before
						// returning.
						var exception = new HttpResponseException(response);
						if (ErrorHandler != null)
							await ErrorHandler(client, exception, errorCount);
						else
							throw exception;
					}
				}
			}
			catch (Exception e)
			{
				// int.MaxValue tells the handler this failure is final rather than a single
				// attempt. An exception thrown by ErrorHandler inside the loop also lands here, so
				// one failed status can reach the handler twice: first with its count, then with
				// int.MaxValue.
				if (ErrorHandler != null)
					await ErrorHandler(client, e, int.MaxValue);
				// The original exception is always rethrown with its stack kept, so ErrorHandler
				// can observe a final failure but cannot suppress it.
				throw;
			}
			finally
			{
				// Runs on every exit path, pairing each GetHttpClient with exactly one release.
				ReleaseHttpClient(client);
			}
		}

		/// <summary>
		/// Generated from method 'PdbSync.GetActivePackageInfo2'
		/// </summary>
		public async Task<PackageInfo[]> GetActivePackageInfo2Async( Guid? afterPackageID, String[] selectedRegions )
		{
			// Wrap parameters
			var inParams = new GetActivePackageInfo2AsyncInputParameters
			{
				afterPackageID = afterPackageID,
				selectedRegions = selectedRegions
			};
			// Same flow as above, with selectedRegions sent alongside afterPackageID in one body.
			var client = GetHttpClient();
			try
			{
				// The name given to the hooks matches the route segment exactly, including the
				// "Async" suffix, so handlers can tell the two variants apart.
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "GetActivePackageInfo2Async");

				// web API method action
				var addr = BaseAddress.Append("PdbSync/GetActivePackageInfo2Async");

				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try
					{
						response = await client.PostAsync(addr, inParams, Formatters[0]);
					}
					catch (System.Threading.Tasks.TaskCanceledException e)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", e);
					}

					using (response)
					{
						if (response.IsSuccessStatusCode)
						{
							// Routes ending in "Async" reply with the generic OutputWrapper, whose
							// Error and Output fields replace the per-method _Error and
							// _ReturnValue_ fields.
							var _ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<PackageInfo[]>>(Formatters);

							if (_ReturnValue_.Error != null)
								throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));

							if (PostMethodHandler != null)
								await PostMethodHandler(client, "GetActivePackageInfo2Async");

							// Output is returned as decoded. This client applies no filtering by
							// selectedRegions.
							return _ReturnValue_.Output;
						}

						errorCount++;
						var exception = new HttpResponseException(response);
						if (ErrorHandler != null)
							await ErrorHandler(client, exception, errorCount);
						else
							throw exception;
					}
				}
			}
			catch (Exception e)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, e, int.MaxValue);
				throw;
			}
			finally
			{
				ReleaseHttpClient(client);
			}
		}

		/// <summary>
		/// Generated from method 'PdbSync.GetActivePackageListInfo'
		/// </summary>
		public async Task<PackageListInfo> GetActivePackageListInfoAsync( Guid? afterPackageID, String[] selectedRegions )
		{
			// Wrap parameters
			var inParams = new GetActivePackageListInfoAsyncInputParameters
			{
				afterPackageID = afterPackageID,
				selectedRegions = selectedRegions
			};
			// A PackageListInfo is fetched through the wrapper-style route. The retry and hook
			// rules match the other methods.
			var client = GetHttpClient();
			try
			{
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "GetActivePackageListInfoAsync");

				// web API method action
				var addr = BaseAddress.Append("PdbSync/GetActivePackageListInfoAsync");

				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try
					{
						response = await client.PostAsync(addr, inParams, Formatters[0]);
					}
					catch (System.Threading.Tasks.TaskCanceledException e)
					{
						// A timeout here also ends the call, even if earlier attempts had failed
						// and been retried.
						throw new TimeoutException("Timed out waiting for web API to respond!", e);
					}

					using (response)
					{
						if (response.IsSuccessStatusCode)
						{
							// The wrapper is typed on PackageListInfo. Decoding into the wrong
							// wrapper type would fail inside ReadAsAsync and reach the outer
							// catch.
							var _ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<PackageListInfo>>(Formatters);

							if (_ReturnValue_.Error != null)
								throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));

							if (PostMethodHandler != null)
								await PostMethodHandler(client, "GetActivePackageListInfoAsync");

							return _ReturnValue_.Output;
						}

						errorCount++;
						var exception = new HttpResponseException(response);
						if (ErrorHandler != null)
							await ErrorHandler(client, exception, errorCount);
						else
							throw exception;
					}
				}
			}
			catch (Exception e)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, e, int.MaxValue);
				throw;
			}
			finally
			{
				ReleaseHttpClient(client);
			}
		}

		/// <summary>
		/// Generated from method 'PdbSync.GetActivePackageListInfo2'
		/// </summary>
		public async Task<PackageListInfo> GetActivePackageListInfo2Async( Guid? afterPackageID, String[] selectedRegions )
		{
			// Wrap parameters
			var inParams = new GetActivePackageListInfo2AsyncInputParameters
			{
				afterPackageID = afterPackageID,
				selectedRegions = selectedRegions
			};
			var client = GetHttpClient();
			try
			{
				// Because this hook runs before the address is built, an exception from it still
				// triggers ErrorHandler with int.MaxValue and still releases the client.
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "GetActivePackageListInfo2Async");

				// web API method action
				var addr = BaseAddress.Append("PdbSync/GetActivePackageListInfo2Async");

				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try
					{
						response = await client.PostAsync(addr, inParams, Formatters[0]);
					}
					catch (System.Threading.Tasks.TaskCanceledException e)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", e);
					}

					using (response)
					{
						if (response.IsSuccessStatusCode)
						{
							// The decoding matches the method above. Only the route and the hook
							// name differ.
							var _ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<PackageListInfo>>(Formatters);

							if (_ReturnValue_.Error != null)
								throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));

							if (PostMethodHandler != null)
								await PostMethodHandler(client, "GetActivePackageListInfo2Async");

							return _ReturnValue_.Output;
						}

						errorCount++;
						var exception = new HttpResponseException(response);
						// Without an ErrorHandler, the first failed status throws at once, so no
						// request is ever sent twice.
						if (ErrorHandler != null)
							await ErrorHandler(client, exception, errorCount);
						else
							throw exception;
					}
				}
			}
			catch (Exception e)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, e, int.MaxValue);
				throw;
			}
			finally
			{
				ReleaseHttpClient(client);
			}
		}

		/// <summary>
		/// Generated from method 'PdbSync.FilterActivePackages'
		/// </summary>
		public PackageInfo[] FilterActivePackages( PackageInfo[] activePackages, Guid latestCommonMasterPackageID )
		{
			// Runs the async version to completion and returns its result. The calling thread
			// waits for the whole exchange, including any attempts sent again after failures.
			return FilterActivePackagesAsync(activePackages, latestCommonMasterPackageID).WaitAndUnwrapException();
		}

		/// <summary>
		/// Generated from method 'PdbSync.FilterActivePackages'
		/// </summary>
		public async Task<PackageInfo[]> FilterActivePackagesAsync( PackageInfo[] activePackages, Guid latestCommonMasterPackageID )
		{
			// Wrap parameters
			var inParams = new FilterActivePackagesInputParameters
			{
				activePackages = activePackages,
				latestCommonMasterPackageID = latestCommonMasterPackageID
			};
			// Sends the caller's package array and the master package ID to the server. The
			// filtering itself happens remotely, not in this client.
			var client = GetHttpClient();
			try
			{
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "FilterActivePackages");

				// web API method action
				var addr = BaseAddress.Append("PdbSync/FilterActivePackages");

				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try
					{
						// The whole activePackages array is serialized into the body of every
						// attempt, so a large array is sent again in full on each attempt.
						response = await client.PostAsync(addr, inParams, Formatters[0]);
					}
					catch (System.Threading.Tasks.TaskCanceledException e)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", e);
					}

					using (response)
					{
						if (response.IsSuccessStatusCode)
						{
							var outParams = await response.Content.ReadAsAsync<FilterActivePackagesOutputParameters>(Formatters);

							if (outParams._Error != null)
								throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

							if (PostMethodHandler != null)
								await PostMethodHandler(client, "FilterActivePackages");

							// The value is returned as the server produced it, with no local check
							// against latestCommonMasterPackageID.
							return outParams._ReturnValue_;
						}

						errorCount++;
						var exception = new HttpResponseException(response);
						if (ErrorHandler != null)
							await ErrorHandler(client, exception, errorCount);
						else
							throw exception;
					}
				}
			}
			catch (Exception e)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, e, int.MaxValue);
				throw;
			}
			finally
			{
				ReleaseHttpClient(client);
			}
		}

		/// <summary>
		/// Generated from method 'PdbSync.FindExistingPackages'
		/// </summary>
		public async Task<PackageInfoSet> FindExistingPackagesAsync( Guid[] checkPackages, Boolean bCheckMasterPackages )
		{
			// Wrap parameters
			var inParams = new FindExistingPackagesAsyncInputParameters
			{
				checkPackages = checkPackages,
				bCheckMasterPackages = bCheckMasterPackages
			};
			// bCheckMasterPackages is passed through unchanged. Its effect on the lookup is
			// decided by the server.
			var client = GetHttpClient();
			try
			{
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "FindExistingPackagesAsync");

				// web API method action
				var addr = BaseAddress.Append("PdbSync/FindExistingPackagesAsync");

				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try
					{
						response = await client.PostAsync(addr, inParams, Formatters[0]);
					}
					catch (System.Threading.Tasks.TaskCanceledException e)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", e);
					}

					using (response)
					{
						if (response.IsSuccessStatusCode)
						{
							// The reply is a PackageInfoSet wrapped in OutputWrapper. A remote
							// error stops the call before the post-handler runs.
							var _ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<PackageInfoSet>>(Formatters);

							if (_ReturnValue_.Error != null)
								throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));

							if (PostMethodHandler != null)
								await PostMethodHandler(client, "FindExistingPackagesAsync");

							return _ReturnValue_.Output;
						}

						errorCount++;
						var exception = new HttpResponseException(response);
						if (ErrorHandler != null)
							await ErrorHandler(client, exception, errorCount);
						else
							throw exception;
					}
				}
			}
			catch (Exception e)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, e, int.MaxValue);
				throw;
			}
			finally
			{
				ReleaseHttpClient(client);
			}
		}

		/// <summary>
		/// Generated from method 'PdbSync.ReadPackageData'
		/// </summary>
		public byte[] ReadPackageData( Guid packageID, Int32 offset, Int32 count )
		{
			// Blocking form of ReadPackageDataAsync. Its offset and count go through unchanged.
			return ReadPackageDataAsync(packageID, offset, count).WaitAndUnwrapException();
		}

		/// <summary>
		/// Generated from method 'PdbSync.ReadPackageData'
		/// </summary>
		public async Task<byte[]> ReadPackageDataAsync( Guid packageID, Int32 offset, Int32 count )
		{
			// Wrap parameters
			var inParams = new ReadPackageDataInputParameters
			{
				packageID = packageID,
				offset = offset,
				count = count
			};
			// offset and count are sent as given. No range or sign check happens here, and bounds
			// errors can only come back from the server.
			var client = GetHttpClient();
			try
			{
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "ReadPackageData");

				// web API method action
				var addr = BaseAddress.Append("PdbSync/ReadPackageData");

				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try
					{
						response = await client.PostAsync(addr, inParams, Formatters[0]);
					}
					catch (System.Threading.Tasks.TaskCanceledException e)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", e);
					}

					using (response)
					{
						if (response.IsSuccessStatusCode)
						{
							var outParams = await response.Content.ReadAsAsync<ReadPackageDataOutputParameters>(Formatters);

							if (outParams._Error != null)
								throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

							if (PostMethodHandler != null)
								await PostMethodHandler(client, "ReadPackageData");

							// The returned array is whatever the server decoded into
							// _ReturnValue_. Its length is not compared with count here.
							return outParams._ReturnValue_;
						}

						errorCount++;
						var exception = new HttpResponseException(response);
						if (ErrorHandler != null)
							await ErrorHandler(client, exception, errorCount);
						else
							throw exception;
					}
				}
			}
			catch (Exception e)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, e, int.MaxValue);
				throw;
			}
			finally
			{
				ReleaseHttpClient(client);
			}
		}

		/// <summary>
		/// Generated from method 'PdbSync.ReadPackageData2'
		/// </summary>
		public async Task<byte[]> ReadPackageData2Async( Guid packageID, Int32 offset, Int32 count )
		{
			// Wrap parameters
			var inParams = new ReadPackageData2AsyncInputParameters
			{
				packageID = packageID,
				offset = offset,
				count = count
			};
			// The arguments match ReadPackageData, but this version uses the wrapper-style route
			// and reply.
			var client = GetHttpClient();
			try
			{
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "ReadPackageData2Async");

				// web API method action
				var addr = BaseAddress.Append("PdbSync/ReadPackageData2Async");

				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try
					{
						response = await client.PostAsync(addr, inParams, Formatters[0]);
					}
					catch (System.Threading.Tasks.TaskCanceledException e)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", e);
					}

					using (response)
					{
						if (response.IsSuccessStatusCode)
						{
							// The bytes arrive inside OutputWrapper<byte[]>. The formatter that
							// matches the reply decodes them before Output is returned.
							var _ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<byte[]>>(Formatters);

							if (_ReturnValue_.Error != null)
								throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));

							if (PostMethodHandler != null)
								await PostMethodHandler(client, "ReadPackageData2Async");

							return _ReturnValue_.Output;
						}

						errorCount++;
						var exception = new HttpResponseException(response);
						if (ErrorHandler != null)
							await ErrorHandler(client, exception, errorCount);
						else
							throw exception;
					}
				}
			}
			catch (Exception e)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, e, int.MaxValue);
				throw;
			}
			finally
			{
				ReleaseHttpClient(client);
			}
		}

		/// <summary>
		/// Generated from method 'PdbSync.ReadPackageSignature'
		/// </summary>
		public String ReadPackageSignature( Guid packageID )
		{
			// Blocking form of ReadPackageSignatureAsync. The caller waits through every attempt.
			return ReadPackageSignatureAsync(packageID).WaitAndUnwrapException();
		}

		/// <summary>
		/// Generated from method 'PdbSync.ReadPackageSignature'
		/// </summary>
		public async Task<String> ReadPackageSignatureAsync( Guid packageID )
		{
			// Wrap parameters
			var inParams = new ReadPackageSignatureInputParameters
			{
				packageID = packageID
			};
			// Only the package ID is sent. The reply is decoded into the per-method output type.
			var client = GetHttpClient();
			try
			{
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "ReadPackageSignature");

				// web API method action
				var addr = BaseAddress.Append("PdbSync/ReadPackageSignature");

				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try
					{
						response = await client.PostAsync(addr, inParams, Formatters[0]);
					}
					catch (System.Threading.Tasks.TaskCanceledException e)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", e);
					}

					using (response)
					{
						if (response.IsSuccessStatusCode)
						{
							var outParams = await response.Content.ReadAsAsync<ReadPackageSignatureOutputParameters>(Formatters);

							if (outParams._Error != null)
								throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

							if (PostMethodHandler != null)
								await PostMethodHandler(client, "ReadPackageSignature");

							// The signature string is returned as received. No verification of it
							// happens in this method.
							return outParams._ReturnValue_;
						}

						errorCount++;
						var exception = new HttpResponseException(response);
						if (ErrorHandler != null)
							await ErrorHandler(client, exception, errorCount);
						else
							throw exception;
					}
				}
			}
			catch (Exception e)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, e, int.MaxValue);
				throw;
			}
			finally
			{
				ReleaseHttpClient(client);
			}
		}

		/// <summary>
		/// Generated from method 'PdbSync.ReadPackageSignature2'
		/// </summary>
		public async Task<String> ReadPackageSignature2Async( Guid packageID )
		{
			// Wrap parameters
			var inParams = new ReadPackageSignature2AsyncInputParameters
			{
				packageID = packageID
			};
			// Same request as ReadPackageSignature, sent to the "Async"-suffixed route and decoded
			// through OutputWrapper<String>.
			var client = GetHttpClient();
			try
			{
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "ReadPackageSignature2Async");

				// web API method action
				var addr = BaseAddress.Append("PdbSync/ReadPackageSignature2Async");

				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try
					{
						response = await client.PostAsync(addr, inParams, Formatters[0]);
					}
					catch (System.Threading.Tasks.TaskCanceledException e)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", e);
					}

					using (response)
					{
						if (response.IsSuccessStatusCode)
						{
							var _ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<String>>(Formatters);

							if (_ReturnValue_.Error != null)
								throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));

							if (PostMethodHandler != null)
								await PostMethodHandler(client, "ReadPackageSignature2Async");

							return _ReturnValue_.Output;
						}

						errorCount++;
						var exception = new HttpResponseException(response);
						// A handler that never throws keeps this loop sending the request for as
						// long as the server returns failed statuses.
						if (ErrorHandler != null)
							await ErrorHandler(client, exception, errorCount);
						else
							throw exception;
					}
				}
			}
			catch (Exception e)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, e, int.MaxValue);
				throw;
			}
			finally
			{
				ReleaseHttpClient(client);
			}
		}

		/// <summary>
		/// Generated from method 'PdbSync.StartSession'
		/// </summary>
		public Int64 StartSession(  )
		{
			// Blocking form of StartSessionAsync, returning the 64-bit value the server sends
			// back.
			return StartSessionAsync().WaitAndUnwrapException();
		}

		/// <summary>
		/// Generated from method 'PdbSync.StartSession'
		/// </summary>
		public async Task<Int64> StartSessionAsync(  )
		{
			// No parameter object is built because this route takes no arguments.
			var client = GetHttpClient();
			try
			{
				if (PreMethodHandler != null)
					await PreMethodHandler(client, "StartSession");

				// web API method action
				var addr = BaseAddress.Append("PdbSync/StartSession");

				int errorCount = 0;
				while(true)
				{
					HttpResponseMessage response;
					try
					{
						// The only GET request in this client: nothing is serialized, so
						// Formatters is used only to read the reply.
						response = await client.GetAsync(addr);
					}
					catch (System.Threading.Tasks.TaskCanceledException e)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", e);
					}

					using (response)
					{
						if (response.IsSuccessStatusCode)
						{
							var outParams = await response.Content.ReadAsAsync<StartSessionOutputParameters>(Formatters);

							if (outParams._Error != null)
								throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

							if (PostMethodHandler != null)
								await PostMethodHandler(client, "StartSession");

							// The session value comes from _ReturnValue_ after the remote error
							// check. The client does not store it, so callers must keep it.
							return outParams._ReturnValue_;
						}

						errorCount++;
						var exception = new HttpResponseException(response);
						if (ErrorHandler != null)
							await ErrorHandler(client, exception, errorCount);
						else
							throw exception;
					}
				}
			}
			catch (Exception e)
			{
				if (ErrorHandler != null)
					await ErrorHandler(client, e, int.MaxValue);
				throw;
			}
			finally
			{
				ReleaseHttpClient(client);
			}
		}
	}
}
