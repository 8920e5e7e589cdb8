/*
 * Client-side proxies for a group of sync web API operations: published data, background task
 * monitoring and cancelling, the robot password, the publish destination and user account lists.
 * Each async method packs its arguments into a private input struct and posts it to BaseAddress
 * plus "PdbSync/" and the operation name, or sends a GET when there are no arguments. It then
 * reads either a per-operation output struct or an OutputWrapper and turns an error object in the
 * body into an exception. PreMethodHandler runs before each request and PostMethodHandler after a
 * success, while failed HTTP statuses go to ErrorHandler, which returns to retry or throws to
 * stop. Each synchronous member waits on its async counterpart, and each call takes an HTTP client
 * from the base class and releases it in a finally block.
 */
using System;
using System.Net.Http;
using CmnGeneral;
using SelreLix.WebApp.API;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace SelreLix.WebApp.API
{
	/// <summary>Allows a client to invoke operations defined in the PdbSyncRemotable web service endpoint, and to receive responses.</summary>
	public partial class PdbSyncRemotableClient : CmnWebAPI.ClientBase, IPdbSyncRemotable
	{
		/// <summary>
		/// Request body for GetPublishApplyFrameAsync. The whole struct is passed to PostAsync and
		/// encoded with the first formatter.
		/// </summary>
		private struct GetPublishApplyFrameAsyncInputParameters
		{
			public DateTime publishTime;
		}

		/// <summary>
		/// Reads a generic OutputWrapper instead of an output struct of its own. Its endpoint
		/// segment and the name passed to the handlers keep the Async suffix, matching the method
		/// name.
		/// </summary>
		public async Task<PublishApplyFrame> GetPublishApplyFrameAsync(DateTime publishTime)
		{
			// Starts at default so the catch block can set Output and so the final return reads a
			// definitely assigned value on every path.
			CmnWebAPI.OutputWrapper<PublishApplyFrame> _ReturnValue_ = default;

			GetPublishApplyFrameAsyncInputParameters inParams;
			inParams.publishTime = publishTime;
			// The client is taken before the try so that the finally block releases it in every
			// case: success, a thrown error or a timeout.
			var client = base.GetHttpClient();
			Exception errorException;
			try
			{
				// Copying the handler into a local means the null check and the call use the same
				// delegate, even if the property changes between them.
				var handler = PreMethodHandler;
				if (handler != null) await handler(client, "GetPublishApplyFrameAsync");

				// The endpoint segment and the string given to the handlers are the same operation
				// name, so handlers can tell calls apart by it.
				var fullAddress = this.BaseAddress.Append("PdbSync/GetPublishApplyFrameAsync");
				// Counts failed HTTP statuses for this call only. The first failure reaches
				// ErrorHandler as 1, the second as 2, and so on.
				var errorCount = 0;
				// The loop has no retry limit of its own. It ends on a success status, on an error
				// object in the body, on a timeout, when there is no ErrorHandler, or when the
				// handler throws.
				while (true)
				{
					HttpResponseMessage outResult;
					try
					{
						// The same inParams value is posted on every pass, so a retried request
						// carries identical arguments.
						outResult = await client.PostAsync(fullAddress, inParams, this.Formatters[0]);
					}
					catch (TaskCanceledException ex)
					{
						// HttpClient reports its own timeout as TaskCanceledException, and
						// wrapping it keeps that exception as the inner one. This throw leaves the
						// loop, so a timeout is never retried.
						throw new TimeoutException("Timed out waiting for web API to respond!", ex);
					}

					// Disposing the response here covers every exit from the block, including the
					// continue that starts a retry.
					using (outResult)
					{
						if (outResult.IsSuccessStatusCode)
						{
							// All formatters are offered for reading the reply, while only the
							// first one encodes the request.
							_ReturnValue_ = await outResult.Content.ReadAsAsync<CmnWebAPI.OutputWrapper<PublishApplyFrame>>(this.Formatters);
							// If a success-status reply carries an Error object, its Message
							// becomes the exception text and the full error goes into a
							// RemoteException inner exception. The throw leaves the loop, so these
							// errors are not retried.
							if (_ReturnValue_.Error != null)
								throw new Exception(_ReturnValue_.Error["Message"], new CmnWebAPI.RemoteException(_ReturnValue_.Error));

							break;
						}

						// Built while the response is still open, before the using block disposes
						// it.
						var httpEx = new CmnWebAPI.HttpResponseException(outResult);

						errorCount++;
						var tempErrorHandler = this.ErrorHandler;
						if (tempErrorHandler != null)
						{
							// If the handler returns normally, the request is sent again. To stop
							// retrying it must throw, and its exception then takes the place of
							// httpEx.
							await tempErrorHandler(client, httpEx, errorCount);
							continue;    //Retry if allowed
						}

						// Without an ErrorHandler, the first failed status ends the call.
						throw httpEx;
					}
				}

				// Runs only after a success status with no error object, because every failure
				// path throws past it.
				var postMethodHandler = PostMethodHandler;
				if (postMethodHandler != null) await postMethodHandler(client, "GetPublishApplyFrameAsync");

				errorException = null;
			}
			catch (Exception ex)
			{
				// Any failure in the try is held here and rethrown only after the finally has
				// released the client and ErrorHandler has been told. This includes an exception
				// from a handler or from ErrorHandler during a retry.
				_ReturnValue_.Output = null;
				errorException = ex;
			}
			finally
			{
				base.ReleaseHttpClient(client);
			}

			// ErrorHandler gets a last call with int.MaxValue as the count, which sets it apart
			// from retry calls that pass 1, 2 and so on. It runs after the client is released, and
			// if it throws, its exception replaces the held one.
			if (errorException != null)
			{
				var tempErrorHandler = ErrorHandler;
				if (tempErrorHandler != null) await tempErrorHandler(client, errorException, int.MaxValue);

				throw errorException;
			}

			return _ReturnValue_.Output;
		}

		/// <summary>
		/// Request body for GetPublishedDataSize: the publish time and the selected region list.
		/// </summary>
		private struct GetPublishedDataSizeInputParameters
		{
			public DateTime publishTime;
			public string[] selectedRegions;
		}

		/// <summary>Invokes the operation synchronously, waiting for the response to be received.</summary>
		public long GetPublishedDataSize(DateTime publishTime, string[] selectedRegions, out Int32 blockSize)
		{
			// The size and blockSize come from one response. The async call returns the whole
			// output struct so this wrapper can split it into the return value and the out
			// parameter.
			var outParamsSet = GetPublishedDataSizeAsync(publishTime, selectedRegions).WaitAndUnwrapException();
			blockSize = outParamsSet.blockSize;
			return outParamsSet._ReturnValue_;
		}

		/// <summary>
		///  Asynchronously invokes the operation, immediately returning a task that will be signalled when the operation completes.
		/// </summary>
		public async Task<GetPublishedDataSizeOutputParameters> GetPublishedDataSizeAsync(DateTime publishTime, string[] selectedRegions)
		{
			// Returns the output struct itself rather than just the long, since a Task result has
			// no out parameter and blockSize has to travel in the struct.
			GetPublishedDataSizeInputParameters inParams;
			inParams.publishTime = publishTime;
			inParams.selectedRegions = selectedRegions;
			var client = base.GetHttpClient();
			Exception errorException;
			GetPublishedDataSizeOutputParameters outParams;
			try
			{
				var handler = PreMethodHandler;
				if (handler != null) await handler(client, "GetPublishedDataSize");

				// Older operations like this one use the name without an Async suffix, both in the
				// path and in the handler calls.
				var fullAddress = this.BaseAddress.Append("PdbSync/GetPublishedDataSize");
				var errorCount = 0;
				while (true)
				{
					HttpResponseMessage outResult;
					try
					{
						outResult = await client.PostAsync(fullAddress, inParams, this.Formatters[0]);
					}
					catch (TaskCanceledException ex)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", ex);
					}

					using (outResult)
					{
						if (outResult.IsSuccessStatusCode)
						{
							// Per-operation output structs carry _Error next to the results, which
							// here are _ReturnValue_ and blockSize.
							outParams = await outResult.Content.ReadAsAsync<GetPublishedDataSizeOutputParameters>(this.Formatters);
							if (outParams._Error != null)
								throw new Exception(outParams._Error["Message"], new CmnWebAPI.RemoteException(outParams._Error));

							break;
						}

						var httpEx = new CmnWebAPI.HttpResponseException(outResult);

						errorCount++;
						var tempErrorHandler = this.ErrorHandler;
						if (tempErrorHandler != null)
						{
							await tempErrorHandler(client, httpEx, errorCount);
							continue;    //Retry if allowed
						}

						throw httpEx;
					}
				}

				var postMethodHandler = PostMethodHandler;
				if (postMethodHandler != null) await postMethodHandler(client, "GetPublishedDataSize");
				
				errorException = null;
			}
			catch (Exception ex)
			{
				// This default is never returned, because a held error is always rethrown below.
				outParams = default(GetPublishedDataSizeOutputParameters);
				errorException = ex;
			}
			finally
			{
				base.ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				var tempErrorHandler = ErrorHandler;
				if (tempErrorHandler != null) await tempErrorHandler(client, errorException, int.MaxValue);

				throw errorException;
			}

			return outParams;
		}

		/// <summary>
		/// Request body for one GetPublishedData read: the publish time, one region GUID, one table
		/// name and a long position.
		/// </summary>
		private struct GetPublishedDataInputParameters
		{
			public DateTime publishTime;
			public string regionGUID;
			public string tableName;
			public long position;
		}

		/// <summary>Invokes the operation synchronously, waiting for the response to be received.</summary>
		public byte[] GetPublishedData(DateTime publishTime, string regionGUID, string tableName, long position)
		{
			// Each call returns the bytes for one region, table and position, and the caller
			// chooses the position of every read.
			return GetPublishedDataAsync(publishTime, regionGUID, tableName, position).WaitAndUnwrapException();
		}

		/// <summary>
		///  Asynchronously invokes the operation, immediately returning a task that will be signalled when the operation completes.
		/// </summary>
		public async Task<byte[]> GetPublishedDataAsync(DateTime publishTime, string regionGUID, string tableName, long position)
		{
			GetPublishedDataInputParameters inParams;
			inParams.publishTime = publishTime;
			inParams.regionGUID = regionGUID;
			inParams.tableName = tableName;
			// position is a long, the same type as the size that GetPublishedDataSize returns.
			inParams.position = position;
			var client = base.GetHttpClient();
			Exception errorException;
			GetPublishedDataOutputParameters outParams;
			try
			{
				var handler = PreMethodHandler;
				if (handler != null) await handler(client, "GetPublishedData");

				var fullAddress = this.BaseAddress.Append("PdbSync/GetPublishedData");
				var errorCount = 0;
				while (true)
				{
					HttpResponseMessage outResult;
					try
					{
						outResult = await client.PostAsync(fullAddress, inParams, this.Formatters[0]);
					}
					catch (TaskCanceledException ex)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", ex);
					}

					using (outResult)
					{
						if (outResult.IsSuccessStatusCode)
						{
							outParams = await outResult.Content.ReadAsAsync<GetPublishedDataOutputParameters>(this.Formatters);
							if (outParams._Error != null)
								throw new Exception(outParams._Error["Message"], new CmnWebAPI.RemoteException(outParams._Error));

							break;
						}

						var httpEx = new CmnWebAPI.HttpResponseException(outResult);

						errorCount++;
						var tempErrorHandler = this.ErrorHandler;
						if (tempErrorHandler != null)
						{
							await tempErrorHandler(client, httpEx, errorCount);
							continue;    //Retry if allowed
						}

						throw httpEx;
					}
				}

				var postMethodHandler = PostMethodHandler;
				if (postMethodHandler != null) await postMethodHandler(client, "GetPublishedData");

				errorException = null;
			}
			catch (Exception ex)
			{
				outParams = default(GetPublishedDataOutputParameters);
				errorException = ex;
			}
			finally
			{
				base.ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				var tempErrorHandler = ErrorHandler;
				if (tempErrorHandler != null) await tempErrorHandler(client, errorException, int.MaxValue);

				throw errorException;
			}

			// Only the byte array is passed on, since the error field was already checked inside
			// the loop.
			return outParams._ReturnValue_;
		}

		/// <summary>
		/// MonitorAsyncTask sends both the task ID and the caller's current progress object, and
		/// the reply carries a progress object of the same type.
		/// </summary>
		private struct MonitorAsyncTaskInputParameters
		{
			public long taskID;
			public PdbDataModel.OperationProgress progress;
		}

		/// <summary>Invokes the operation synchronously, waiting for the response to be received.</summary>
		public PdbDataModel.OperationProgress MonitorAsyncTask(long taskID, PdbDataModel.OperationProgress progress)
		{
			return MonitorAsyncTaskAsync(taskID, progress).WaitAndUnwrapException();
		}

		/// <summary>
		///  Asynchronously invokes the operation, immediately returning a task that will be signalled when the operation completes.
		/// </summary>
		public async Task<PdbDataModel.OperationProgress> MonitorAsyncTaskAsync(long taskID, PdbDataModel.OperationProgress progress)
		{
			MonitorAsyncTaskInputParameters inParams;
			inParams.taskID = taskID;
			inParams.progress = progress;
			var client = base.GetHttpClient();
			Exception errorException;
			MonitorAsyncTaskOutputParameters outParams;
			try
			{
				var handler = PreMethodHandler;
				if (handler != null) await handler(client, "MonitorAsyncTask");

				var fullAddress = this.BaseAddress.Append("PdbSync/MonitorAsyncTask");
				var errorCount = 0;
				while (true)
				{
					HttpResponseMessage outResult;
					try
					{
						outResult = await client.PostAsync(fullAddress, inParams, this.Formatters[0]);
					}
					catch (TaskCanceledException ex)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", ex);
					}

					using (outResult)
					{
						if (outResult.IsSuccessStatusCode)
						{
							outParams = await outResult.Content.ReadAsAsync<MonitorAsyncTaskOutputParameters>(this.Formatters);
							if (outParams._Error != null)
								throw new Exception(outParams._Error["Message"], new CmnWebAPI.RemoteException(outParams._Error));

							break;
						}

						var httpEx = new CmnWebAPI.HttpResponseException(outResult);

						errorCount++;
						var tempErrorHandler = this.ErrorHandler;
						if (tempErrorHandler != null)
						{
							await tempErrorHandler(client, httpEx, errorCount);
							continue;    //Retry if allowed
						}

						throw httpEx;
					}
				}

				var postMethodHandler = PostMethodHandler;
				if (postMethodHandler != null) await postMethodHandler(client, "MonitorAsyncTask");

				errorException = null;
			}
			catch (Exception ex)
			{
				outParams = default(MonitorAsyncTaskOutputParameters);
				errorException = ex;
			}
			finally
			{
				base.ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				var tempErrorHandler = ErrorHandler;
				if (tempErrorHandler != null) await tempErrorHandler(client, errorException, int.MaxValue);

				throw errorException;
			}

			// The returned progress is the one decoded from the response, not the progress
			// argument that was sent.
			return outParams._ReturnValue_;
		}

		/// <summary>
		/// Request body for CancelAsyncTask, which holds only the task ID.
		/// </summary>
		private struct CancelAsyncTaskInputParameters
		{
			public long taskID;
		}

		/// <summary>Invokes the operation synchronously, waiting for the response to be received.</summary>
		public void CancelAsyncTask(long taskID)
		{
			CancelAsyncTaskAsync(taskID).WaitAndUnwrapException();
		}

		/// <summary>
		///  Asynchronously invokes the operation, immediately returning a task that will be signalled when the operation completes.
		/// </summary>
		public async Task CancelAsyncTaskAsync(long taskID)
		{
			CancelAsyncTaskInputParameters inParams;
			inParams.taskID = taskID;
			var client = base.GetHttpClient();
			Exception errorException;
			try
			{
				// With no return value, the output struct is read only so its error field can be
				// checked. The catch sits in an inner try and the finally in an outer one, which
				// gives the same order as in the operations that return a value.
				CancelAsyncTaskOutputParameters outParams;
				try
				{
					var handler = PreMethodHandler;
					if (handler != null) await handler(client, "CancelAsyncTask");

					var fullAddress = this.BaseAddress.Append("PdbSync/CancelAsyncTask");
					var errorCount = 0;
					while (true)
					{
						HttpResponseMessage outResult;
						try
						{
							outResult = await client.PostAsync(fullAddress, inParams, this.Formatters[0]);
						}
						catch (TaskCanceledException ex)
						{
							throw new TimeoutException("Timed out waiting for web API to respond!", ex);
						}

						using (outResult)
						{
							if (outResult.IsSuccessStatusCode)
							{
								outParams = await outResult.Content.ReadAsAsync<CancelAsyncTaskOutputParameters>(this.Formatters);
								if (outParams._Error != null)
									throw new Exception(outParams._Error["Message"], new CmnWebAPI.RemoteException(outParams._Error));

								break;
							}

							var httpEx = new CmnWebAPI.HttpResponseException(outResult);

							errorCount++;
							var tempErrorHandler = this.ErrorHandler;
							if (tempErrorHandler != null)
							{
								await tempErrorHandler(client, httpEx, errorCount);
								continue;    //Retry if allowed
							}

							throw httpEx;
						}
					}

					var postMethodHandler = PostMethodHandler;
					if (postMethodHandler != null) await postMethodHandler(client, "CancelAsyncTask");

					errorException = null;
				}
				catch (Exception ex)
				{
					outParams = default(CancelAsyncTaskOutputParameters);
					errorException = ex;
				}
			}
			finally
			{
				base.ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				var tempErrorHandler = ErrorHandler;
				if (tempErrorHandler != null) await tempErrorHandler(client, errorException, int.MaxValue);

				throw errorException;
			}
		}

		/// <summary>
		/// Request body that carries the single robotPassword string.
		/// </summary>
		private struct SetRobotPasswordInputParameters
		{
			public string robotPassword;
		}

		/// <summary>Invokes the operation synchronously, waiting for the response to be received.</summary>
		public void SetRobotPassword(string robotPassword)
		{
			SetRobotPasswordAsync(robotPassword).WaitAndUnwrapException();
		}

		/// <summary>
		///  Asynchronously invokes the operation, immediately returning a task that will be signalled when the operation completes.
		/// </summary>
		public async Task SetRobotPasswordAsync(string robotPassword)
		{
			SetRobotPasswordInputParameters inParams;
			inParams.robotPassword = robotPassword;
			var client = base.GetHttpClient();
			Exception errorException;
			try
			{
				SetRobotPasswordOutputParameters outParams;
				try
				{
					var handler = PreMethodHandler;
					if (handler != null) await handler(client, "SetRobotPassword");

					var fullAddress = this.BaseAddress.Append("PdbSync/SetRobotPassword");
					var errorCount = 0;
					while (true)
					{
						HttpResponseMessage outResult;
						try
						{
							outResult = await client.PostAsync(fullAddress, inParams, this.Formatters[0]);
						}
						catch (TaskCanceledException ex)
						{
							throw new TimeoutException("Timed out waiting for web API to respond!", ex);
						}

						using (outResult)
						{
							if (outResult.IsSuccessStatusCode)
							{
								outParams = await outResult.Content.ReadAsAsync<SetRobotPasswordOutputParameters>(this.Formatters);
								if (outParams._Error != null)
									throw new Exception(outParams._Error["Message"], new CmnWebAPI.RemoteException(outParams._Error));

								break;
							}

							var httpEx = new CmnWebAPI.HttpResponseException(outResult);

							errorCount++;
							var tempErrorHandler = this.ErrorHandler;
							if (tempErrorHandler != null)
							{
								await tempErrorHandler(client, httpEx, errorCount);
								continue;    //Retry if allowed
							}

							throw httpEx;
						}
					}

					var postMethodHandler = PostMethodHandler;
					if (postMethodHandler != null) await postMethodHandler(client, "SetRobotPassword");

					errorException = null;
				}
				catch (Exception ex)
				{
					outParams = default(SetRobotPasswordOutputParameters);
					errorException = ex;
				}
			}
			finally
			{
				base.ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				var tempErrorHandler = ErrorHandler;
				if (tempErrorHandler != null) await tempErrorHandler(client, errorException, int.MaxValue);

				throw errorException;
			}
		}

		/// <summary>
		/// Request body that carries the single destination string. GetPublishDestination reads the
		/// value back.
		/// </summary>
		private struct SetPublishDestinationInputParameters
		{
			public string destination;
		}

		/// <summary>Invokes the operation synchronously, waiting for the response to be received.</summary>
		public void SetPublishDestination(string destination)
		{
			SetPublishDestinationAsync(destination).WaitAndUnwrapException();
		}

		/// <summary>
		///  Asynchronously invokes the operation, immediately returning a task that will be signalled when the operation completes.
		/// </summary>
		public async Task SetPublishDestinationAsync(string destination)
		{
			SetPublishDestinationInputParameters inParams;
			inParams.destination = destination;
			var client = base.GetHttpClient();
			Exception errorException;
			try
			{
				SetPublishDestinationOutputParameters outParams;
				try
				{
					var handler = PreMethodHandler;
					if (handler != null) await handler(client, "SetPublishDestination");

					var fullAddress = this.BaseAddress.Append("PdbSync/SetPublishDestination");
					var errorCount = 0;
					while (true)
					{
						HttpResponseMessage outResult;
						try
						{
							outResult = await client.PostAsync(fullAddress, inParams, this.Formatters[0]);
						}
						catch (TaskCanceledException ex)
						{
							throw new TimeoutException("Timed out waiting for web API to respond!", ex);
						}

						using (outResult)
						{
							if (outResult.IsSuccessStatusCode)
							{
								outParams = await outResult.Content.ReadAsAsync<SetPublishDestinationOutputParameters>(this.Formatters);
								if (outParams._Error != null)
									throw new Exception(outParams._Error["Message"], new CmnWebAPI.RemoteException(outParams._Error));

								break;
							}

							var httpEx = new CmnWebAPI.HttpResponseException(outResult);

							errorCount++;
							var tempErrorHandler = this.ErrorHandler;
							if (tempErrorHandler != null)
							{
								await tempErrorHandler(client, httpEx, errorCount);
								continue;    //Retry if allowed
							}

							throw httpEx;
						}
					}

					var postMethodHandler = PostMethodHandler;
					if (postMethodHandler != null) await postMethodHandler(client, "SetPublishDestination");

					errorException = null;
				}
				catch (Exception ex)
				{
					outParams = default(SetPublishDestinationOutputParameters);
					errorException = ex;
				}
			}
			finally
			{
				base.ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				var tempErrorHandler = ErrorHandler;
				if (tempErrorHandler != null) await tempErrorHandler(client, errorException, int.MaxValue);

				throw errorException;
			}
		}

		/// <summary>Invokes the operation synchronously, waiting for the response to be received.</summary>
		public string GetPublishDestination()
		{
			return GetPublishDestinationAsync().WaitAndUnwrapException();
		}

		/// <summary>
		///  Asynchronously invokes the operation, immediately returning a task that will be signalled when the operation completes.
		/// </summary>
		public async Task<string> GetPublishDestinationAsync()
		{
			// GetPublishDestination takes no arguments, so it has no input struct and sends a GET
			// instead of a POST. A retry repeats the same GET.
			var client = base.GetHttpClient();
			Exception errorException;
			GetPublishDestinationOutputParameters outParams;
			try
			{
				var handler = PreMethodHandler;
				if (handler != null) await handler(client, "GetPublishDestination");

				var fullAddress = this.BaseAddress.Append("PdbSync/GetPublishDestination");
				var errorCount = 0;
				while (true)
				{
					HttpResponseMessage outResult;
					try
					{
						outResult = await client.GetAsync(fullAddress);
					}
					catch (TaskCanceledException ex)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", ex);
					}

					using (outResult)
					{
						if (outResult.IsSuccessStatusCode)
						{
							// A GET reply is still read as an output struct with an _Error field,
							// so a remote failure surfaces the same way as for the POST
							// operations.
							outParams = await outResult.Content.ReadAsAsync<GetPublishDestinationOutputParameters>(this.Formatters);
							if (outParams._Error != null)
								throw new Exception(outParams._Error["Message"], new CmnWebAPI.RemoteException(outParams._Error));

							break;
						}

						var httpEx = new CmnWebAPI.HttpResponseException(outResult);

						errorCount++;
						var tempErrorHandler = this.ErrorHandler;
						if (tempErrorHandler != null)
						{
							await tempErrorHandler(client, httpEx, errorCount);
							continue;    //Retry if allowed
						}

						throw httpEx;
					}
				}

				var postMethodHandler = PostMethodHandler;
				if (postMethodHandler != null) await postMethodHandler(client, "GetPublishDestination");

				errorException = null;
			}
			catch (Exception ex)
			{
				outParams = default(GetPublishDestinationOutputParameters);
				errorException = ex;
			}
			finally
			{
				base.ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				var tempErrorHandler = ErrorHandler;
				if (tempErrorHandler != null) await tempErrorHandler(client, errorException, int.MaxValue);

				throw errorException;
			}

			return outParams._ReturnValue_;
		}

		/// <summary>
		/// Request body for GetUserAccounts, which holds the searchTerm string.
		/// </summary>
		private struct GetUserAccountsInputParameters
		{
			public string searchTerm;
		}

		/// <summary>Invokes the operation synchronously, waiting for the response to be received.</summary>
		public PdbUserConfig[] GetUserAccounts(string searchTerm)
		{
			// Waits on GetUserAccountsAsync. GetUserAccounts2Async has no synchronous form and
			// returns PdbUserConfig2 items instead.
			return GetUserAccountsAsync(searchTerm).WaitAndUnwrapException();
		}

		/// <summary>
		///  Asynchronously invokes the operation, immediately returning a task that will be signalled when the operation completes.
		/// </summary>
		public async Task<PdbUserConfig[]> GetUserAccountsAsync(string searchTerm)
		{
			GetUserAccountsInputParameters inParams;
			inParams.searchTerm = searchTerm;
			var client = base.GetHttpClient();
			Exception errorException;
			GetUserAccountsOutputParameters outParams;
			try
			{
				var handler = PreMethodHandler;
				if (handler != null) await handler(client, "GetUserAccounts");

				var fullAddress = this.BaseAddress.Append("PdbSync/GetUserAccounts");
				var errorCount = 0;
				while (true)
				{
					HttpResponseMessage outResult;
					try
					{
						outResult = await client.PostAsync(fullAddress, inParams, this.Formatters[0]);
					}
					catch (TaskCanceledException ex)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", ex);
					}

					using (outResult)
					{
						if (outResult.IsSuccessStatusCode)
						{
							outParams = await outResult.Content.ReadAsAsync<GetUserAccountsOutputParameters>(this.Formatters);
							if (outParams._Error != null)
								throw new Exception(outParams._Error["Message"], new CmnWebAPI.RemoteException(outParams._Error));

							break;
						}

						var httpEx = new CmnWebAPI.HttpResponseException(outResult);

						errorCount++;
						var tempErrorHandler = this.ErrorHandler;
						if (tempErrorHandler != null)
						{
							await tempErrorHandler(client, httpEx, errorCount);
							continue;    //Retry if allowed
						}

						throw httpEx;
					}
				}

				var postMethodHandler = PostMethodHandler;
				if (postMethodHandler != null) await postMethodHandler(client, "GetUserAccounts");

				errorException = null;
			}
			catch (Exception ex)
			{
				outParams = default(GetUserAccountsOutputParameters);
				errorException = ex;
			}
			finally
			{
				base.ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				var tempErrorHandler = ErrorHandler;
				if (tempErrorHandler != null) await tempErrorHandler(client, errorException, int.MaxValue);

				throw errorException;
			}

			return outParams._ReturnValue_;
		}

		/// <summary>
		/// The same single-field body as GetUserAccounts, posted to the GetUserAccounts2Async
		/// endpoint, whose reply is an OutputWrapper of PdbUserConfig2 items.
		/// </summary>
		private struct GetUserAccounts2AsyncInputParameters
		{
			public string searchTerm;
		}

		/// <summary>
		///  Asynchronously invokes the operation, immediately returning a task that will be signalled when the operation completes.
		/// </summary>
		public async Task<PdbUserConfig2[]> GetUserAccounts2Async(string searchTerm)
		{
			CmnWebAPI.OutputWrapper<PdbUserConfig2[]> _ReturnValue_ = default;

			GetUserAccounts2AsyncInputParameters inParams;
			inParams.searchTerm = searchTerm;
			var client = base.GetHttpClient();
			Exception errorException;
			try
			{
				var handler = PreMethodHandler;
				if (handler != null) await handler(client, "GetUserAccounts2Async");

				var fullAddress = this.BaseAddress.Append("PdbSync/GetUserAccounts2Async");
				var errorCount = 0;
				while (true)
				{
					HttpResponseMessage outResult;
					try
					{
						outResult = await client.PostAsync(fullAddress, inParams, this.Formatters[0]);
					}
					catch (TaskCanceledException ex)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", ex);
					}

					using (outResult)
					{
						if (outResult.IsSuccessStatusCode)
						{
							_ReturnValue_ = await outResult.Content.ReadAsAsync<CmnWebAPI.OutputWrapper<PdbUserConfig2[]>>(this.Formatters);
							if (_ReturnValue_.Error != null)
								throw new Exception(_ReturnValue_.Error["Message"], new CmnWebAPI.RemoteException(_ReturnValue_.Error));

							break;
						}

						var httpEx = new CmnWebAPI.HttpResponseException(outResult);

						errorCount++;
						var tempErrorHandler = this.ErrorHandler;
						if (tempErrorHandler != null)
						{
							await tempErrorHandler(client, httpEx, errorCount);
							continue;    //Retry if allowed
						}

						throw httpEx;
					}
				}

				var postMethodHandler = PostMethodHandler;
				if (postMethodHandler != null) await postMethodHandler(client, "GetUserAccounts2Async");

				errorException = null;
			}
			catch (Exception ex)
			{
				// On failure Output is set to null, though the held error is rethrown below before
				// Output could be returned.
				_ReturnValue_.Output = null;
				errorException = ex;
			}
			finally
			{
				base.ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				var tempErrorHandler = ErrorHandler;
				if (tempErrorHandler != null) await tempErrorHandler(client, errorException, int.MaxValue);

				throw errorException;
			}

			// Unwraps the array from the OutputWrapper. The wrapper's Error was already checked
			// inside the loop.
			return _ReturnValue_.Output;
		}

		/// <summary>
		/// Request body for GetUserInfoList, which holds one region GUID string.
		/// </summary>
		private struct GetUserInfoListInputParameters
		{
			public string regionGUID;
		}

		/// <summary>Invokes the operation synchronously, waiting for the response to be received.</summary>
		public PdbSyncClientLib.PdbUserInfo[] GetUserInfoList(string regionGUID)
		{
			// Waits on GetUserInfoListAsync, whose only argument is the region GUID.
			return GetUserInfoListAsync(regionGUID).WaitAndUnwrapException();
		}

		/// <summary>
		///  Asynchronously invokes the operation, immediately returning a task that will be signalled when the operation completes.
		/// </summary>
		public async Task<PdbSyncClientLib.PdbUserInfo[]> GetUserInfoListAsync(string regionGUID)
		{
			GetUserInfoListInputParameters inParams;
			inParams.regionGUID = regionGUID;
			var client = base.GetHttpClient();
			Exception errorException;
			GetUserInfoListOutputParameters outParams;
			try
			{
				var handler = PreMethodHandler;
				if (handler != null) await handler(client, "GetUserInfoList");

				var fullAddress = this.BaseAddress.Append("PdbSync/GetUserInfoList");
				var errorCount = 0;
				while (true)
				{
					HttpResponseMessage outResult;
					try
					{
						outResult = await client.PostAsync(fullAddress, inParams, this.Formatters[0]);
					}
					catch (TaskCanceledException ex)
					{
						throw new TimeoutException("Timed out waiting for web API to respond!", ex);
					}

					using (outResult)
					{
						if (outResult.IsSuccessStatusCode)
						{
							outParams = await outResult.Content.ReadAsAsync<GetUserInfoListOutputParameters>(this.Formatters);
							if (outParams._Error != null)
								throw new Exception(outParams._Error["Message"], new CmnWebAPI.RemoteException(outParams._Error));

							break;
						}

						var httpEx = new CmnWebAPI.HttpResponseException(outResult);

						errorCount++;
						var tempErrorHandler = this.ErrorHandler;
						if (tempErrorHandler != null)
						{
							await tempErrorHandler(client, httpEx, errorCount);
							continue;    //Retry if allowed
						}

						throw httpEx;
					}
				}

				var postMethodHandler = PostMethodHandler;
				if (postMethodHandler != null) await postMethodHandler(client, "GetUserInfoList");

				errorException = null;
			}
			catch (Exception ex)
			{
				outParams = default(GetUserInfoListOutputParameters);
				errorException = ex;
			}
			finally
			{
				base.ReleaseHttpClient(client);
			}

			if (errorException != null)
			{
				var tempErrorHandler = ErrorHandler;
				if (tempErrorHandler != null) await tempErrorHandler(client, errorException, int.MaxValue);

				throw errorException;
			}

			return outParams._ReturnValue_;
		}

		/// <summary>Invokes the operation synchronously, waiting for the response to be received.</summary>
		public PdbUserConfig GetUserDetail(string userGUID)
		{
			// Waits on GetUserDetailAsync in the same way as the other synchronous members and
			// returns its PdbUserConfig.
			return GetUserDetailAsync(userGUID).WaitAndUnwrapException();
		}
	}
}
