/*
 * Forwards PdbSync configuration, database-info and region queries to a web API over HTTP, with
 * one endpoint per method under the "PdbSync/" route of BaseAddress. Each async method takes an
 * HttpClient from GetHttpClient, awaits the optional PreMethodHandler, then sends a GET when it
 * has no inputs or a POST of an input-parameter struct when it does. It repeats the request after
 * each non-success status for as long as ErrorHandler returns without throwing. A success body is
 * decoded with Formatters, and an error record inside that body becomes an Exception wrapping a
 * RemoteException. Any failure is first handed back through ReleaseHttpClient, then reported once
 * more to ErrorHandler with a count of Int32.MaxValue and rethrown, while the synchronous methods
 * block on their async counterparts and copy the results into return values or out parameters.
 */
namespace SelreLix.WebApp.API
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using PdbSyncInterface;
    using System.Threading.Tasks;
    using PdbLoginCommon;
    using CmnWebAPI;
    using CmnGeneral;
    using PdbDataModel;
    using static PdbDataModel.PdbDataContext;

    public partial class PdbSyncRemotableClient : ClientBase, PdbSyncInterface.IPdbSyncRemotable, System.IDisposable
    {
        /// <summary>
        /// Fetches the PdbAdminOptions with a GET to "PdbSync/GetDatabaseConfiguration" and returns
        /// only the _ReturnValue_ member of the decoded record. The steps here are the same in
        /// every async method below: pre handler, request loop, post handler on success, client
        /// release in finally, then a final error report before rethrowing.
        /// </summary>
        public async Task<PdbAdminOptions> GetDatabaseConfigurationAsync()
        {
            // Taken before the try so that the finally can hand this same instance to
            // ReleaseHttpClient on the success path and on every failure path.
            System.Net.Http.HttpClient client = this.GetHttpClient();
            // Carries a failure past the finally block, so the client is released before the error
            // handler is awaited and the exception rethrown. It is set to null only when the whole
            // try body completes.
            Exception errorException;
            GetDatabaseConfigurationOutputParameters outParams;
            try
            {
                // pre-method handler:
                Func<System.Net.Http.HttpClient, string, Task> preHandler = this.PreMethodHandler;
                if (preHandler != null)
                {
                    await preHandler(client, "GetDatabaseConfiguration");
                }

                // Built once, outside the loop, so every retry goes to the same address.
                Uri fullAddress = this.BaseAddress.Append("PdbSync/GetDatabaseConfiguration");

                // Counts non-success responses for this call only and is passed to ErrorHandler.
                // The first failed response is reported as 1, the second as 2, and so on.
                int errorCount = 0;
                // Leaves only through break, after a decoded success, or through an exception. A
                // non-success response repeats the same request whenever ErrorHandler returns
                // normally. For example, responses 503, 503, 200 produce handler calls with counts
                // 1 and 2, then the body is decoded and the loop ends.
                while (true)
                {
                    // make method call:
                    System.Net.Http.HttpResponseMessage response;
                    // HttpClient reports its own timeout as a TaskCanceledException, and every
                    // such exception is rethrown here as a TimeoutException with the original as
                    // its inner exception. Any other exception from the request, such as a failed
                    // connection, skips the retry logic and goes straight to the outer catch.
                    try
                    {
                        response = await client.GetAsync(fullAddress);
                    }
                    catch (TaskCanceledException tcex)
                    {
                        throw new TimeoutException(@"Timed out waiting for web API to respond!", tcex);
                    }

                    // Disposes the response on every exit from this block, including the break and
                    // each throw, so it is freed before the next attempt or the return.
                    using (response)
                    {
                        // check for success:
                        if (response.IsSuccessStatusCode)
                        {
                            // ReadAsAsync chooses among this.Formatters by the response content
                            // type. A 2xx status does not by itself mean success, because the
                            // server can report a failure inside the body through _Error.
                            outParams = await response.Content.ReadAsAsync<GetDatabaseConfigurationOutputParameters>(this.Formatters);

                            // This throw is inside the try but is not retried, because the catch
                            // that receives it sits outside the loop; that catch reports it with
                            // Int32.MaxValue and rethrows it. The "Message" entry becomes the
                            // exception message, and the whole record travels along in the
                            // RemoteException.
                            if (outParams._Error != null)
                            {
                                // exception report:
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));
                            }

                            break;
                        }
                        else
                        {
                            // Incremented before the handler runs, so the count it receives
                            // includes this response.
                            ++errorCount;
                            // Built from the failed response. It reaches the caller only if there
                            // is no handler or if the handler chooses to throw it.
                            HttpResponseException responseException = new HttpResponseException(response);

                            // error handler:
                            Func<System.Net.Http.HttpClient, Exception, int, Task> errorHandler = this.ErrorHandler;
                            // With a handler, returning means try again and throwing ends the
                            // call, because the thrown exception reaches the outer catch. Without
                            // a handler, the first non-success response ends the call.
                            if (errorHandler != null)
                            {
                                await errorHandler(client, responseException, errorCount);
                            }
                            else
                            {
                                throw responseException;
                            }
                        }
                    }
                }

                // post-method handler:
                Func<System.Net.Http.HttpClient, string, Task> postHandler = this.PostMethodHandler;
                // Reached only after the loop ends through break, so this handler runs only after
                // a successful response.
                if (postHandler != null)
                {
                    await postHandler(client, "GetDatabaseConfiguration");
                }

                // Reaching this assignment marks the call as successful; the check after the
                // finally relies on the null value.
                errorException = null;
            }
            catch (Exception exc)
            {
                // Gives outParams a value on this path so the compiler sees it assigned at the
                // return. The value is never returned, because errorException is non-null and is
                // rethrown below.
                outParams = default(GetDatabaseConfigurationOutputParameters);
                errorException = exc;
            }
            finally
            {
                // Runs before the final error report, so by the time ErrorHandler is awaited with
                // Int32.MaxValue, this client has already gone through ReleaseHttpClient.
                ReleaseHttpClient(client);
            }

            // Every failure from the try passes through here: a timeout, a server _Error, a
            // non-success response without a handler, or an exception thrown by the pre, post or
            // error handlers.
            if (errorException != null)
            {
                // service exception handler:
                Func<System.Net.Http.HttpClient, Exception, int, Task> errorExceptionHandler = this.ErrorHandler;
                if (errorExceptionHandler != null)
                {
                    // Int32.MaxValue marks this as the final report for the call rather than a
                    // retry count. A handler that threw at count 2 is therefore called again here
                    // with its own exception.
                    await errorExceptionHandler(client, errorException, Int32.MaxValue);
                }

                // If the awaited handler throws, its exception propagates instead and this rethrow
                // is never reached.
                throw errorException;
            }

            // Unwraps the result from the decoded record; _Error is known to be null on this path.
            return outParams._ReturnValue_;
        }

        /// <summary>
        /// Blocks on GetRegionConfigurationAsync through WaitAndUnwrapException and spreads its
        /// three fields into the out parameters. If the call fails, the exception leaves the method
        /// before any out parameter is assigned.
        /// </summary>
        public void GetRegionConfiguration(out PdbDataModel.PdbDataContext.RegionInfo[] allowedRetrievalRegions, out PdbAdminOptions dbConfig, out String masterName)
        {
            GetRegionConfigurationOutputParameters outParamsSet = GetRegionConfigurationAsync().WaitAndUnwrapException();
            allowedRetrievalRegions = outParamsSet.allowedRetrievalRegions;
            dbConfig = outParamsSet.dbConfig;
            masterName = outParamsSet.masterName;
        }
        
        /// <summary>
        /// Runs the same GET flow as GetDatabaseConfigurationAsync against
        /// "PdbSync/GetRegionConfiguration". It returns the whole record so that the synchronous
        /// wrapper can read allowedRetrievalRegions, dbConfig and masterName from it.
        /// </summary>
        public async Task<GetRegionConfigurationOutputParameters> GetRegionConfigurationAsync()
        {
            System.Net.Http.HttpClient client = this.GetHttpClient();
            Exception errorException;
            GetRegionConfigurationOutputParameters outParams;
            try
            {
                // pre-method handler:
                Func<System.Net.Http.HttpClient, string, Task> preHandler = this.PreMethodHandler;
                if (preHandler != null)
                {
                    // The endpoint name passed here matches the route tail, so a handler can
                    // correlate it with the address built below.
                    await preHandler(client, "GetRegionConfiguration");
                }

                Uri fullAddress = this.BaseAddress.Append("PdbSync/GetRegionConfiguration");

                int errorCount = 0;
                while (true)
                {
                    // make method call:
                    System.Net.Http.HttpResponseMessage response;
                    try
                    {
                        // The same request is repeated unchanged on each pass; nothing in the loop
                        // alters the address or the client between attempts.
                        response = await client.GetAsync(fullAddress);
                    }
                    catch (TaskCanceledException tcex)
                    {
                        throw new TimeoutException(@"Timed out waiting for web API to respond!", tcex);
                    }

                    using (response)
                    {
                        // check for success:
                        if (response.IsSuccessStatusCode)
                        {
                            // The record carries both the three results and _Error, and it reaches
                            // the caller only after _Error has been found null.
                            outParams = await response.Content.ReadAsAsync<GetRegionConfigurationOutputParameters>(this.Formatters);

                            if (outParams._Error != null)
                            {
                                // exception report:
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));
                            }

                            break;
                        }
                        else
                        {
                            ++errorCount;
                            HttpResponseException responseException = new HttpResponseException(response);

                            // error handler:
                            Func<System.Net.Http.HttpClient, Exception, int, Task> errorHandler = this.ErrorHandler;
                            if (errorHandler != null)
                            {
                                await errorHandler(client, responseException, errorCount);
                            }
                            else
                            {
                                // Without an ErrorHandler, this exception is caught just below,
                                // reported to no one, and rethrown to the caller.
                                throw responseException;
                            }
                        }
                    }
                }

                // post-method handler:
                Func<System.Net.Http.HttpClient, string, Task> postHandler = this.PostMethodHandler;
                if (postHandler != null)
                {
                    // Runs after the response has been disposed but before the client is released,
                    // so the handler still gets a client that has not gone through
                    // ReleaseHttpClient.
                    await postHandler(client, "GetRegionConfiguration");
                }

                errorException = null;
            }
            catch (Exception exc)
            {
                // Resets the record so the compiler sees outParams assigned at the return; this
                // path always ends in the rethrow below.
                outParams = default(GetRegionConfigurationOutputParameters);
                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                // service exception handler:
                Func<System.Net.Http.HttpClient, Exception, int, Task> errorExceptionHandler = this.ErrorHandler;
                if (errorExceptionHandler != null)
                {
                    await errorExceptionHandler(client, errorException, Int32.MaxValue);
                }

                throw errorException;
            }

            // Returned whole, including its _Error member, which is null here.
            return outParams;
        }

        /// <summary>
        /// Blocks until SetDatabaseConfigurationAsync finishes. Because nothing is returned, the
        /// caller knows the call succeeded only because no exception was thrown.
        /// </summary>
        public void SetDatabaseConfiguration(PdbAdminOptions dbConfig)
        {
            SetDatabaseConfigurationAsync(dbConfig).WaitAndUnwrapException();
        }
        
        /// <summary>
        /// Sends dbConfig as the body of a POST to "PdbSync/SetDatabaseConfiguration". The reply is
        /// read only to see whether it carries an error.
        /// </summary>
        public async Task SetDatabaseConfigurationAsync(PdbAdminOptions dbConfig)
        {
            // This compiles without new only because the type is a struct and all of its fields
            // are assigned before the value is used. Adding a field to the input type means
            // assigning it here as well.
            SetDatabaseConfigurationInputParameters inParams;
            inParams.dbConfig = dbConfig;

            System.Net.Http.HttpClient client = this.GetHttpClient();
            Exception errorException;
            try
            {
                // pre-method handler:
                Func<System.Net.Http.HttpClient, string, Task> preHandler = this.PreMethodHandler;
                if (preHandler != null)
                {
                    await preHandler(client, "SetDatabaseConfiguration");
                }

                Uri fullAddress = this.BaseAddress.Append("PdbSync/SetDatabaseConfiguration");

                int errorCount = 0;
                while (true)
                {
                    // make method call:
                    System.Net.Http.HttpResponseMessage response;
                    try
                    {
                        // Serializes inParams with the first formatter only, while replies are
                        // read with the whole Formatters list. The same inParams value is posted
                        // again on each retry.
                        response = await client.PostAsync(fullAddress, inParams, this.Formatters[0]);
                    }
                    catch (TaskCanceledException tcex)
                    {
                        throw new TimeoutException(@"Timed out waiting for web API to respond!", tcex);
                    }

                    using (response)
                    {
                        // check for success:
                        if (response.IsSuccessStatusCode)
                        {
                            // Decoded only to check _Error; this call has no return value to pass
                            // on.
                            SetDatabaseConfigurationOutputParameters outParams = await response.Content.ReadAsAsync<SetDatabaseConfigurationOutputParameters>(this.Formatters);

                            if (outParams._Error != null)
                            {
                                // exception report:
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));
                            }

                            break;
                        }
                        else
                        {
                            ++errorCount;
                            // Once created, the exception is either handed to the handler with the
                            // current count or thrown when no handler is set.
                            HttpResponseException responseException = new HttpResponseException(response);

                            // error handler:
                            Func<System.Net.Http.HttpClient, Exception, int, Task> errorHandler = this.ErrorHandler;
                            if (errorHandler != null)
                            {
                                await errorHandler(client, responseException, errorCount);
                            }
                            else
                            {
                                throw responseException;
                            }
                        }
                    }
                }

                // post-method handler:
                Func<System.Net.Http.HttpClient, string, Task> postHandler = this.PostMethodHandler;
                if (postHandler != null)
                {
                    // The name passed matches the one given to the pre handler, so a handler pair
                    // can match its start and end for this call.
                    await postHandler(client, "SetDatabaseConfiguration");
                }

                errorException = null;
            }
            catch (Exception exc)
            {
                // There is no result to reset here, because the output record exists only inside
                // the loop.
                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                // service exception handler:
                Func<System.Net.Http.HttpClient, Exception, int, Task> errorExceptionHandler = this.ErrorHandler;
                if (errorExceptionHandler != null)
                {
                    // Here too the final report uses Int32.MaxValue, even when the failure was a
                    // non-success response already counted inside the loop.
                    await errorExceptionHandler(client, errorException, Int32.MaxValue);
                }

                throw errorException;
            }
        }
        
        /// <summary>
        /// Posts the two name arrays to "PdbSync/GetDatabaseConfiguration2Async" and returns the
        /// DatabaseCfgValues inside an OutputWrapper. The wrapper's Error member plays the part
        /// that _Error plays in the other records.
        /// </summary>
        public async Task<PdbDataModel.DatabaseCfgValues> GetDatabaseConfiguration2Async(String[] globalValues, String[] localValues)
        {
            // Declared before the try so that the catch, which clears its Output, and the final
            // return can both reach it.
            OutputWrapper<PdbDataModel.DatabaseCfgValues> _ReturnValue_ = default(OutputWrapper<PdbDataModel.DatabaseCfgValues>);

            GetDatabaseConfiguration2AsyncInputParameters inParams;
            inParams.globalValues = globalValues;
            inParams.localValues = localValues;

            System.Net.Http.HttpClient client = this.GetHttpClient();
            Exception errorException;
            try
            {
                // pre-method handler:
                Func<System.Net.Http.HttpClient, string, Task> preHandler = this.PreMethodHandler;
                if (preHandler != null)
                {
                    // The name given to the handlers includes "Async", matching the route string
                    // below rather than the pattern of the older endpoints.
                    await preHandler(client, "GetDatabaseConfiguration2Async");
                }

                Uri fullAddress = this.BaseAddress.Append("PdbSync/GetDatabaseConfiguration2Async");

                int errorCount = 0;
                while (true)
                {
                    // make method call:
                    System.Net.Http.HttpResponseMessage response;
                    try
                    {
                        // Both arrays go in one POST body. When there is no failure, nothing here
                        // modifies them before they are sent again.
                        response = await client.PostAsync(fullAddress, inParams, this.Formatters[0]);
                    }
                    catch (TaskCanceledException tcex)
                    {
                        throw new TimeoutException(@"Timed out waiting for web API to respond!", tcex);
                    }

                    using (response)
                    {
                        // check for success:
                        if (response.IsSuccessStatusCode)
                        {
                            // Error and Output arrive together in one decoded wrapper, and Output
                            // is returned only when Error is null.
                            _ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<PdbDataModel.DatabaseCfgValues>>(this.Formatters);
                            
                            // Thrown inside the try like the other server errors, so it is not
                            // retried, and ErrorHandler sees it only once, with Int32.MaxValue.
                            if (_ReturnValue_.Error != null)
                            {
                                // exception report:
                                throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));
                            }

                            break;
                        }
                        else
                        {
                            ++errorCount;
                            HttpResponseException responseException = new HttpResponseException(response);

                            // error handler:
                            Func<System.Net.Http.HttpClient, Exception, int, Task> errorHandler = this.ErrorHandler;
                            if (errorHandler != null)
                            {
                                await errorHandler(client, responseException, errorCount);
                            }
                            else
                            {
                                throw responseException;
                            }
                        }
                    }
                }

                // post-method handler:
                Func<System.Net.Http.HttpClient, string, Task> postHandler = this.PostMethodHandler;
                if (postHandler != null)
                {
                    await postHandler(client, "GetDatabaseConfiguration2Async");
                }

                errorException = null;
            }
            catch (Exception exc)
            {
                // Clears Output on the failure path. That value is never returned, because the
                // rethrow below always follows.
                _ReturnValue_.Output = default(PdbDataModel.DatabaseCfgValues);
                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                // service exception handler:
                Func<System.Net.Http.HttpClient, Exception, int, Task> errorExceptionHandler = this.ErrorHandler;
                if (errorExceptionHandler != null)
                {
                    await errorExceptionHandler(client, errorException, Int32.MaxValue);
                }

                throw errorException;
            }

            // Only the Output member goes to the caller; the wrapper itself is not exposed.
            return _ReturnValue_.Output;
        }
        
        /// <summary>
        /// Posts the global and local key/value pairs to "PdbSync/SetDatabaseConfiguration2Async".
        /// Unlike the other calls, it decodes the success body as an ExceptionInfo itself rather
        /// than as a record holding an error member.
        /// </summary>
        public async Task SetDatabaseConfiguration2Async(KeyValuePair<String, String>[] globalValues, KeyValuePair<String, String>[] localValues)
        {
            // Both fields of the input struct must be assigned before it is posted, or the later
            // use of inParams does not compile.
            SetDatabaseConfiguration2AsyncInputParameters inParams;
            inParams.globalValues = globalValues;
            inParams.localValues = localValues;

            System.Net.Http.HttpClient client = this.GetHttpClient();
            Exception errorException;
            try
            {
                // pre-method handler:
                Func<System.Net.Http.HttpClient, string, Task> preHandler = this.PreMethodHandler;
                if (preHandler != null)
                {
                    await preHandler(client, "SetDatabaseConfiguration2Async");
                }

                Uri fullAddress = this.BaseAddress.Append("PdbSync/SetDatabaseConfiguration2Async");

                int errorCount = 0;
                while (true)
                {
                    // make method call:
                    System.Net.Http.HttpResponseMessage response;
                    try
                    {
                        response = await client.PostAsync(fullAddress, inParams, this.Formatters[0]);
                    }
                    catch (TaskCanceledException tcex)
                    {
                        throw new TimeoutException(@"Timed out waiting for web API to respond!", tcex);
                    }

                    using (response)
                    {
                        // check for success:
                        if (response.IsSuccessStatusCode)
                        {
                            // A null result means the settings were accepted, and any non-null
                            // ExceptionInfo is treated as the server's error report. Its "Message"
                            // entry becomes the message of the thrown exception.
                            ExceptionInfo outParams = await response.Content.ReadAsAsync<ExceptionInfo>(this.Formatters);
                            
                            if (outParams != null)
                            {
                                // exception report:
                                throw new Exception(outParams["Message"], new RemoteException(outParams));
                            }

                            break;
                        }
                        else
                        {
                            ++errorCount;
                            HttpResponseException responseException = new HttpResponseException(response);

                            // error handler:
                            Func<System.Net.Http.HttpClient, Exception, int, Task> errorHandler = this.ErrorHandler;
                            if (errorHandler != null)
                            {
                                // The count lets a handler decide how many attempts to allow
                                // before throwing. Since this call posts settings, each retry
                                // sends the same pairs again.
                                await errorHandler(client, responseException, errorCount);
                            }
                            else
                            {
                                throw responseException;
                            }
                        }
                    }
                }

                // post-method handler:
                Func<System.Net.Http.HttpClient, string, Task> postHandler = this.PostMethodHandler;
                if (postHandler != null)
                {
                    await postHandler(client, "SetDatabaseConfiguration2Async");
                }

                errorException = null;
            }
            catch (Exception exc)
            {
                // Holds any failure, including one raised by a handler, until the client has been
                // released in the finally.
                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                // service exception handler:
                Func<System.Net.Http.HttpClient, Exception, int, Task> errorExceptionHandler = this.ErrorHandler;
                if (errorExceptionHandler != null)
                {
                    await errorExceptionHandler(client, errorException, Int32.MaxValue);
                }

                throw errorException;
            }
        }

        /// <summary>
        /// Blocks on GetDatabaseInfoAsync and copies the two Guids and the key string into the out
        /// parameters; on failure none of them is assigned.
        /// </summary>
        public void GetDatabaseInfo(out System.Guid databaseID, out System.Guid dataSetID, out String publicKey)
        {
            GetDatabaseInfoOutputParameters outParamsSet = GetDatabaseInfoAsync().WaitAndUnwrapException();
            databaseID = outParamsSet.databaseID;
            dataSetID = outParamsSet.dataSetID;
            publicKey = outParamsSet.publicKey;
        }
        
        /// <summary>
        /// Runs a GET to "PdbSync/GetDatabaseInfo" and returns the whole record, like
        /// GetRegionConfigurationAsync, so the synchronous wrapper can read its three fields.
        /// </summary>
        public async Task<GetDatabaseInfoOutputParameters> GetDatabaseInfoAsync()
        {
            System.Net.Http.HttpClient client = this.GetHttpClient();
            Exception errorException;
            GetDatabaseInfoOutputParameters outParams;
            try
            {
                // pre-method handler:
                Func<System.Net.Http.HttpClient, string, Task> preHandler = this.PreMethodHandler;
                if (preHandler != null)
                {
                    await preHandler(client, "GetDatabaseInfo");
                }

                Uri fullAddress = this.BaseAddress.Append("PdbSync/GetDatabaseInfo");

                int errorCount = 0;
                while (true)
                {
                    // make method call:
                    System.Net.Http.HttpResponseMessage response;
                    try
                    {
                        // No body is sent; this endpoint takes no input, so a GET carries the
                        // whole request.
                        response = await client.GetAsync(fullAddress);
                    }
                    catch (TaskCanceledException tcex)
                    {
                        throw new TimeoutException(@"Timed out waiting for web API to respond!", tcex);
                    }

                    using (response)
                    {
                        // check for success:
                        if (response.IsSuccessStatusCode)
                        {
                            // The Guids and key are read from this record only after _Error has
                            // been found null.
                            outParams = await response.Content.ReadAsAsync<GetDatabaseInfoOutputParameters>(this.Formatters);

                            if (outParams._Error != null)
                            {
                                // exception report:
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));
                            }

                            break;
                        }
                        else
                        {
                            ++errorCount;
                            HttpResponseException responseException = new HttpResponseException(response);

                            // error handler:
                            Func<System.Net.Http.HttpClient, Exception, int, Task> errorHandler = this.ErrorHandler;
                            if (errorHandler != null)
                            {
                                await errorHandler(client, responseException, errorCount);
                            }
                            else
                            {
                                throw responseException;
                            }
                        }
                    }
                }

                // post-method handler:
                Func<System.Net.Http.HttpClient, string, Task> postHandler = this.PostMethodHandler;
                if (postHandler != null)
                {
                    await postHandler(client, "GetDatabaseInfo");
                }

                errorException = null;
            }
            catch (Exception exc)
            {
                // Assigned only so that the return below compiles; the exception path never
                // returns it.
                outParams = default(GetDatabaseInfoOutputParameters);
                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                // service exception handler:
                Func<System.Net.Http.HttpClient, Exception, int, Task> errorExceptionHandler = this.ErrorHandler;
                if (errorExceptionHandler != null)
                {
                    await errorExceptionHandler(client, errorException, Int32.MaxValue);
                }

                throw errorException;
            }

            return outParams;
        }
        
        /// <summary>
        /// Runs a GET to "PdbSync/GetSyncDatabaseInfoAsync" and returns the DatabaseInfo from an
        /// OutputWrapper. It has the same reply shape as GetDatabaseConfiguration2Async, but sends
        /// no input.
        /// </summary>
        public async Task<DatabaseInfo> GetSyncDatabaseInfoAsync()
        {
            // Declared before the try so the catch can clear its Output and the return can read
            // it.
            OutputWrapper<DatabaseInfo> _ReturnValue_ = default(OutputWrapper<DatabaseInfo>);

            System.Net.Http.HttpClient client = this.GetHttpClient();
            Exception errorException;
            try
            {
                // pre-method handler:
                Func<System.Net.Http.HttpClient, string, Task> preHandler = this.PreMethodHandler;
                if (preHandler != null)
                {
                    await preHandler(client, "GetSyncDatabaseInfoAsync");
                }

                Uri fullAddress = this.BaseAddress.Append("PdbSync/GetSyncDatabaseInfoAsync");

                int errorCount = 0;
                while (true)
                {
                    // make method call:
                    System.Net.Http.HttpResponseMessage response;
                    try
                    {
                        response = await client.GetAsync(fullAddress);
                    }
                    catch (TaskCanceledException tcex)
                    {
                        throw new TimeoutException(@"Timed out waiting for web API to respond!", tcex);
                    }

                    using (response)
                    {
                        // check for success:
                        if (response.IsSuccessStatusCode)
                        {
                            // A non-null Error turns into an exception that skips the retry loop;
                            // otherwise Output holds the result.
                            _ReturnValue_ = await response.Content.ReadAsAsync<OutputWrapper<DatabaseInfo>>(this.Formatters);
                            
                            if (_ReturnValue_.Error != null)
                            {
                                // exception report:
                                throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));
                            }

                            break;
                        }
                        else
                        {
                            ++errorCount;
                            HttpResponseException responseException = new HttpResponseException(response);

                            // error handler:
                            Func<System.Net.Http.HttpClient, Exception, int, Task> errorHandler = this.ErrorHandler;
                            if (errorHandler != null)
                            {
                                await errorHandler(client, responseException, errorCount);
                            }
                            else
                            {
                                throw responseException;
                            }
                        }
                    }
                }

                // post-method handler:
                Func<System.Net.Http.HttpClient, string, Task> postHandler = this.PostMethodHandler;
                if (postHandler != null)
                {
                    await postHandler(client, "GetSyncDatabaseInfoAsync");
                }

                errorException = null;
            }
            catch (Exception exc)
            {
                // Clears Output on failure; the rethrow below always follows, so this value does
                // not reach the caller.
                _ReturnValue_.Output = default(DatabaseInfo);
                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                // service exception handler:
                Func<System.Net.Http.HttpClient, Exception, int, Task> errorExceptionHandler = this.ErrorHandler;
                if (errorExceptionHandler != null)
                {
                    await errorExceptionHandler(client, errorException, Int32.MaxValue);
                }

                throw errorException;
            }

            return _ReturnValue_.Output;
        }

        /// <summary>
        /// Blocks on GetDatabaseInfo2Async and copies all eight fields. The first three match
        /// GetDatabaseInfo, and the remaining five are further strings from the same response.
        /// </summary>
        public void GetDatabaseInfo2(out System.Guid databaseID, out System.Guid dataSetID, out String publicKey, out String synchGuid, out String serverSyncLookupKey, out String serverSyncRegionLookupKey, out String lockdownSyncFlag, out String dbIdent)
        {
            GetDatabaseInfo2OutputParameters outParamsSet = GetDatabaseInfo2Async().WaitAndUnwrapException();
            databaseID = outParamsSet.databaseID;
            dataSetID = outParamsSet.dataSetID;
            publicKey = outParamsSet.publicKey;
            synchGuid = outParamsSet.synchGuid;
            serverSyncLookupKey = outParamsSet.serverSyncLookupKey;
            serverSyncRegionLookupKey = outParamsSet.serverSyncRegionLookupKey;
            lockdownSyncFlag = outParamsSet.lockdownSyncFlag;
            dbIdent = outParamsSet.dbIdent;
        }
        
        /// <summary>
        /// Runs a GET to "PdbSync/GetDatabaseInfo2" and returns the whole record, with the same
        /// error flow as GetDatabaseInfoAsync.
        /// </summary>
        public async Task<GetDatabaseInfo2OutputParameters> GetDatabaseInfo2Async()
        {
            System.Net.Http.HttpClient client = this.GetHttpClient();
            Exception errorException;
            GetDatabaseInfo2OutputParameters outParams;
            try
            {
                // pre-method handler:
                Func<System.Net.Http.HttpClient, string, Task> preHandler = this.PreMethodHandler;
                if (preHandler != null)
                {
                    await preHandler(client, "GetDatabaseInfo2");
                }

                Uri fullAddress = this.BaseAddress.Append("PdbSync/GetDatabaseInfo2");

                int errorCount = 0;
                while (true)
                {
                    // make method call:
                    System.Net.Http.HttpResponseMessage response;
                    try
                    {
                        response = await client.GetAsync(fullAddress);
                    }
                    catch (TaskCanceledException tcex)
                    {
                        throw new TimeoutException(@"Timed out waiting for web API to respond!", tcex);
                    }

                    using (response)
                    {
                        // check for success:
                        if (response.IsSuccessStatusCode)
                        {
                            // One response fills all eight fields, so the wrapper needs only one
                            // round trip for the whole set.
                            outParams = await response.Content.ReadAsAsync<GetDatabaseInfo2OutputParameters>(this.Formatters);

                            if (outParams._Error != null)
                            {
                                // exception report:
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));
                            }

                            break;
                        }
                        else
                        {
                            ++errorCount;
                            HttpResponseException responseException = new HttpResponseException(response);

                            // error handler:
                            Func<System.Net.Http.HttpClient, Exception, int, Task> errorHandler = this.ErrorHandler;
                            if (errorHandler != null)
                            {
                                await errorHandler(client, responseException, errorCount);
                            }
                            else
                            {
                                throw responseException;
                            }
                        }
                    }
                }

                // post-method handler:
                Func<System.Net.Http.HttpClient, string, Task> postHandler = this.PostMethodHandler;
                if (postHandler != null)
                {
                    await postHandler(client, "GetDatabaseInfo2");
                }

                errorException = null;
            }
            catch (Exception exc)
            {
                // This reset covers every failure path, including a throw from the pre handler
                // before any request was sent.
                outParams = default(GetDatabaseInfo2OutputParameters);
                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                // service exception handler:
                Func<System.Net.Http.HttpClient, Exception, int, Task> errorExceptionHandler = this.ErrorHandler;
                if (errorExceptionHandler != null)
                {
                    await errorExceptionHandler(client, errorException, Int32.MaxValue);
                }

                throw errorException;
            }

            return outParams;
        }

        /// <summary>
        /// Blocks on GetAvailableRegionsAsync through WaitAndUnwrapException and returns its array.
        /// </summary>
        public PdbDataModel.PdbDataContext.RegionInfo[] GetAvailableRegions()
        {
            return GetAvailableRegionsAsync().WaitAndUnwrapException();
        }
        
        /// <summary>
        /// Runs a GET to "PdbSync/GetAvailableRegions" and returns only the RegionInfo array held
        /// in _ReturnValue_.
        /// </summary>
        public async Task<PdbDataModel.PdbDataContext.RegionInfo[]> GetAvailableRegionsAsync()
        {
            System.Net.Http.HttpClient client = this.GetHttpClient();
            Exception errorException;
            GetAvailableRegionsOutputParameters outParams;
            try
            {
                // pre-method handler:
                Func<System.Net.Http.HttpClient, string, Task> preHandler = this.PreMethodHandler;
                if (preHandler != null)
                {
                    await preHandler(client, "GetAvailableRegions");
                }

                Uri fullAddress = this.BaseAddress.Append("PdbSync/GetAvailableRegions");

                int errorCount = 0;
                while (true)
                {
                    // make method call:
                    System.Net.Http.HttpResponseMessage response;
                    try
                    {
                        response = await client.GetAsync(fullAddress);
                    }
                    catch (TaskCanceledException tcex)
                    {
                        throw new TimeoutException(@"Timed out waiting for web API to respond!", tcex);
                    }

                    using (response)
                    {
                        // check for success:
                        if (response.IsSuccessStatusCode)
                        {
                            // The array is read out of this record only after the _Error check
                            // below.
                            outParams = await response.Content.ReadAsAsync<GetAvailableRegionsOutputParameters>(this.Formatters);

                            if (outParams._Error != null)
                            {
                                // exception report:
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));
                            }

                            break;
                        }
                        else
                        {
                            ++errorCount;
                            HttpResponseException responseException = new HttpResponseException(response);

                            // error handler:
                            Func<System.Net.Http.HttpClient, Exception, int, Task> errorHandler = this.ErrorHandler;
                            if (errorHandler != null)
                            {
                                await errorHandler(client, responseException, errorCount);
                            }
                            else
                            {
                                throw responseException;
                            }
                        }
                    }
                }

                // post-method handler:
                Func<System.Net.Http.HttpClient, string, Task> postHandler = this.PostMethodHandler;
                if (postHandler != null)
                {
                    await postHandler(client, "GetAvailableRegions");
                }

                errorException = null;
            }
            catch (Exception exc)
            {
                outParams = default(GetAvailableRegionsOutputParameters);
                errorException = exc;
            }
            finally
            {
                // Called exactly once per call, whether the loop ended in success or in an
                // exception.
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                // service exception handler:
                Func<System.Net.Http.HttpClient, Exception, int, Task> errorExceptionHandler = this.ErrorHandler;
                if (errorExceptionHandler != null)
                {
                    await errorExceptionHandler(client, errorException, Int32.MaxValue);
                }

                throw errorException;
            }

            // Returns the array member as decoded, with no copy made here.
            return outParams._ReturnValue_;
        }

        /// <summary>
        /// Blocks on GetAllowedRetrievalRegionsAsync and returns its array.
        /// </summary>
        public PdbDataModel.PdbDataContext.RegionInfo[] GetAllowedRetrievalRegions()
        {
            return GetAllowedRetrievalRegionsAsync().WaitAndUnwrapException();
        }
        
        /// <summary>
        /// Runs a GET to "PdbSync/GetAllowedRetrievalRegions" and returns the RegionInfo array from
        /// _ReturnValue_; GetRegionConfigurationAsync returns an array of the same type inside a
        /// larger record.
        /// </summary>
        public async Task<PdbDataModel.PdbDataContext.RegionInfo[]> GetAllowedRetrievalRegionsAsync()
        {
            System.Net.Http.HttpClient client = this.GetHttpClient();
            Exception errorException;
            GetAllowedRetrievalRegionsOutputParameters outParams;
            try
            {
                // pre-method handler:
                Func<System.Net.Http.HttpClient, string, Task> preHandler = this.PreMethodHandler;
                if (preHandler != null)
                {
                    await preHandler(client, "GetAllowedRetrievalRegions");
                }

                Uri fullAddress = this.BaseAddress.Append("PdbSync/GetAllowedRetrievalRegions");

                int errorCount = 0;
                while (true)
                {
                    // make method call:
                    System.Net.Http.HttpResponseMessage response;
                    try
                    {
                        // A timeout during this request is turned into a TimeoutException and is
                        // not retried, because the conversion happens before the status check.
                        response = await client.GetAsync(fullAddress);
                    }
                    catch (TaskCanceledException tcex)
                    {
                        throw new TimeoutException(@"Timed out waiting for web API to respond!", tcex);
                    }

                    using (response)
                    {
                        // check for success:
                        if (response.IsSuccessStatusCode)
                        {
                            outParams = await response.Content.ReadAsAsync<GetAllowedRetrievalRegionsOutputParameters>(this.Formatters);

                            if (outParams._Error != null)
                            {
                                // exception report:
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));
                            }

                            break;
                        }
                        else
                        {
                            ++errorCount;
                            HttpResponseException responseException = new HttpResponseException(response);

                            // error handler:
                            Func<System.Net.Http.HttpClient, Exception, int, Task> errorHandler = this.ErrorHandler;
                            if (errorHandler != null)
                            {
                                // A handler that returns normally sends control back to the top of
                                // the loop for another GET to the same address.
                                await errorHandler(client, responseException, errorCount);
                            }
                            else
                            {
                                throw responseException;
                            }
                        }
                    }
                }

                // post-method handler:
                Func<System.Net.Http.HttpClient, string, Task> postHandler = this.PostMethodHandler;
                if (postHandler != null)
                {
                    await postHandler(client, "GetAllowedRetrievalRegions");
                }

                errorException = null;
            }
            catch (Exception exc)
            {
                outParams = default(GetAllowedRetrievalRegionsOutputParameters);
                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                // service exception handler:
                Func<System.Net.Http.HttpClient, Exception, int, Task> errorExceptionHandler = this.ErrorHandler;
                if (errorExceptionHandler != null)
                {
                    await errorExceptionHandler(client, errorException, Int32.MaxValue);
                }

                throw errorException;
            }

            // Only the array is passed on; _Error is null on this path.
            return outParams._ReturnValue_;
        }

        /// <summary>
        /// Blocks on GetOriginalPublishedRegionsAsync and returns its string array.
        /// </summary>
        public String[] GetOriginalPublishedRegions()
        {
            return GetOriginalPublishedRegionsAsync().WaitAndUnwrapException();
        }
        
        /// <summary>
        /// Runs a GET to "PdbSync/GetOriginalPublishedRegions" and returns the string array from
        /// _ReturnValue_, rather than RegionInfo records.
        /// </summary>
        public async Task<String[]> GetOriginalPublishedRegionsAsync()
        {
            System.Net.Http.HttpClient client = this.GetHttpClient();
            Exception errorException;
            GetOriginalPublishedRegionsOutputParameters outParams;
            try
            {
                // pre-method handler:
                Func<System.Net.Http.HttpClient, string, Task> preHandler = this.PreMethodHandler;
                if (preHandler != null)
                {
                    await preHandler(client, "GetOriginalPublishedRegions");
                }

                Uri fullAddress = this.BaseAddress.Append("PdbSync/GetOriginalPublishedRegions");

                int errorCount = 0;
                while (true)
                {
                    // make method call:
                    System.Net.Http.HttpResponseMessage response;
                    try
                    {
                        response = await client.GetAsync(fullAddress);
                    }
                    catch (TaskCanceledException tcex)
                    {
                        throw new TimeoutException(@"Timed out waiting for web API to respond!", tcex);
                    }

                    using (response)
                    {
                        // check for success:
                        if (response.IsSuccessStatusCode)
                        {
                            outParams = await response.Content.ReadAsAsync<GetOriginalPublishedRegionsOutputParameters>(this.Formatters);

                            // A server-side failure shows up here even though the HTTP status was
                            // a success, and it ends the call without another attempt.
                            if (outParams._Error != null)
                            {
                                // exception report:
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));
                            }

                            break;
                        }
                        else
                        {
                            ++errorCount;
                            HttpResponseException responseException = new HttpResponseException(response);

                            // error handler:
                            Func<System.Net.Http.HttpClient, Exception, int, Task> errorHandler = this.ErrorHandler;
                            if (errorHandler != null)
                            {
                                await errorHandler(client, responseException, errorCount);
                            }
                            else
                            {
                                throw responseException;
                            }
                        }
                    }
                }

                // post-method handler:
                Func<System.Net.Http.HttpClient, string, Task> postHandler = this.PostMethodHandler;
                if (postHandler != null)
                {
                    await postHandler(client, "GetOriginalPublishedRegions");
                }

                errorException = null;
            }
            catch (Exception exc)
            {
                outParams = default(GetOriginalPublishedRegionsOutputParameters);
                errorException = exc;
            }
            finally
            {
                // Releases the client before the final error report, so ErrorHandler receives a
                // client that has already gone through ReleaseHttpClient.
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                // service exception handler:
                Func<System.Net.Http.HttpClient, Exception, int, Task> errorExceptionHandler = this.ErrorHandler;
                if (errorExceptionHandler != null)
                {
                    await errorExceptionHandler(client, errorException, Int32.MaxValue);
                }

                // Reached only when ErrorHandler is absent or returned normally; a handler cannot
                // turn a failure into a success.
                throw errorException;
            }

            return outParams._ReturnValue_;
        }

        /// <summary>
        /// Blocks on GetActiveRegionsAsync and returns its string array.
        /// </summary>
        public String[] GetActiveRegions()
        {
            return GetActiveRegionsAsync().WaitAndUnwrapException();
        }
        
        /// <summary>
        /// Runs a GET to "PdbSync/GetActiveRegions" and returns the string array from
        /// _ReturnValue_, with the same flow as GetOriginalPublishedRegionsAsync.
        /// </summary>
        public async Task<String[]> GetActiveRegionsAsync()
        {
            System.Net.Http.HttpClient client = this.GetHttpClient();
            Exception errorException;
            GetActiveRegionsOutputParameters outParams;
            try
            {
                // pre-method handler:
                Func<System.Net.Http.HttpClient, string, Task> preHandler = this.PreMethodHandler;
                if (preHandler != null)
                {
                    await preHandler(client, "GetActiveRegions");
                }

                Uri fullAddress = this.BaseAddress.Append("PdbSync/GetActiveRegions");

                int errorCount = 0;
                while (true)
                {
                    // make method call:
                    System.Net.Http.HttpResponseMessage response;
                    try
                    {
                        response = await client.GetAsync(fullAddress);
                    }
                    catch (TaskCanceledException tcex)
                    {
                        throw new TimeoutException(@"Timed out waiting for web API to respond!", tcex);
                    }

                    using (response)
                    {
                        // check for success:
                        if (response.IsSuccessStatusCode)
                        {
                            outParams = await response.Content.ReadAsAsync<GetActiveRegionsOutputParameters>(this.Formatters);

                            if (outParams._Error != null)
                            {
                                // exception report:
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));
                            }

                            break;
                        }
                        else
                        {
                            // Counts this failed response before the handler sees it, so three
                            // failures in a row reach the handler as 1, 2 and 3.
                            ++errorCount;
                            HttpResponseException responseException = new HttpResponseException(response);

                            // error handler:
                            Func<System.Net.Http.HttpClient, Exception, int, Task> errorHandler = this.ErrorHandler;
                            if (errorHandler != null)
                            {
                                await errorHandler(client, responseException, errorCount);
                            }
                            else
                            {
                                throw responseException;
                            }
                        }
                    }
                }

                // post-method handler:
                Func<System.Net.Http.HttpClient, string, Task> postHandler = this.PostMethodHandler;
                if (postHandler != null)
                {
                    // The post handler sees only a completed call and runs before the client is
                    // released.
                    await postHandler(client, "GetActiveRegions");
                }

                errorException = null;
            }
            catch (Exception exc)
            {
                outParams = default(GetActiveRegionsOutputParameters);
                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                // service exception handler:
                Func<System.Net.Http.HttpClient, Exception, int, Task> errorExceptionHandler = this.ErrorHandler;
                if (errorExceptionHandler != null)
                {
                    await errorExceptionHandler(client, errorException, Int32.MaxValue);
                }

                // Rethrows the stored exception unchanged, so the caller sees the timeout,
                // HttpResponseException or server error raised in the try.
                throw errorException;
            }

            // Returns the decoded array; _Error was null.
            return outParams._ReturnValue_;
        }

        /// <summary>
        /// Blocks on GetGlobalSettingAsync with the given name through WaitAndUnwrapException and
        /// returns the resulting string.
        /// </summary>
        public String GetGlobalSetting(String name)
        {
            return GetGlobalSettingAsync(name).WaitAndUnwrapException();
        }
    }
}
