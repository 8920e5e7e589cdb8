/*
 * Two methods send calls to a remote PdbSync web API as HTTP POSTs and share one request pattern:
 * take a client from GetHttpClient, run PreMethodHandler, post the parameters, and repeat the post
 * while ErrorHandler accepts each failed status. A success status is decoded, and a remote error
 * in the body becomes an exception. On any failure the client is released first, then ErrorHandler
 * is told with a count of int.MaxValue, and the exception is rethrown. A bearer-token handler and
 * an error-message contract complete the file.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using System.Net.Http.Formatting;
using System.Security.Cryptography.X509Certificates;
using CmnGeneral;
using PdbSyncInterface;
using CmnWebAPI;
using PdbLoginCommon;
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using PdbDataModel;
using System.ServiceModel.Security;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Defines the interface to the remote proxy.
    /// </summary>
    public partial class PdbSyncRemotableClient : ClientBase, IPdbSyncRemotable, IDisposable
    {
        /// <seealso cref="IPdbSyncRemotable.ReportSyncEndedAsync(long, string, long, long)"/>
        public async Task ReportSyncEndedAsync(long syncID, string errorMessage, long bytesPushed, long bytesPulled)
        {
            // The parameter type is a struct, so it is filled field by field with no constructor,
            // and every field must be set before it can be posted.
            ReportSyncEndedInputParameters inParams;
            inParams.syncID = syncID;
            inParams.errorMessage = errorMessage;
            inParams.bytesPushed = bytesPushed;
            inParams.bytesPulled = bytesPulled;
            // The client must go back through ReleaseHttpClient, which the finally block does on
            // both success and failure.
            HttpClient client = this.GetHttpClient();
            Exception errorException = null;
            ReportSyncEndedOutputParameters result;
            try
            {
                // PreMethodHandler runs once per call, not once per retry.
                if (this.PreMethodHandler != null)
                    await this.PreMethodHandler(client, "ReportSyncEnded");
                Uri fullAddress = this.BaseAddress.Append("PdbSync/ReportSyncEnded");
                int errorCount = 0;
                // The loop ends only on success or on an exception, so an ErrorHandler that
                // returns normally causes another POST of the same parameters.
                for (; ; )
                {
                    HttpResponseMessage httpResult;
                    try
                    {
                        httpResult = await client.PostAsync<ReportSyncEndedInputParameters>(fullAddress, inParams, Formatters[0]);
                    }
                    catch (TaskCanceledException cancelEx)
                    {
                        // A cancelled post is treated as a timeout, and the cancellation is kept
                        // as the inner exception.
                        throw new TimeoutException("Timed out waiting for web API to respond!", cancelEx);
                    }
                    using (httpResult)
                    {
                        if (httpResult.IsSuccessStatusCode)
                        {
                            // A success status can still carry a remote error, whose "Message"
                            // entry becomes the thrown exception's text.
                            result = await httpResult.Content.ReadAsAsync<ReportSyncEndedOutputParameters>(Formatters);
                            if (result._Error != null)
                                throw new Exception(result._Error["Message"], new RemoteException(result._Error));
                            break;
                        }
                        else
                        {
                            // The count starts at 1 for the first failed status and tells
                            // ErrorHandler how many attempts have failed so far.
                            errorCount++;
                            HttpResponseException httpException = new HttpResponseException(httpResult);
                            if (this.ErrorHandler != null)
                                await this.ErrorHandler(client, httpException, errorCount);
                            else
                                throw httpException;
                        }
                    }
                }
                if (this.PostMethodHandler != null)
                    await this.PostMethodHandler(client, "ReportSyncEnded");
            }
            catch (Exception ex)
            {
                // Every exception is caught here, including one thrown by a handler, so the client
                // is released before anything is rethrown.
                result = default;
                errorException = ex;
            }
            finally
            {
                ReleaseHttpClient(client);
            }
            if (errorException != null)
            {
                // int.MaxValue tells ErrorHandler this is the final failure and not a retry.
                if (this.ErrorHandler != null)
                    await this.ErrorHandler(client, errorException, int.MaxValue);
                throw errorException;
            }
        }

        /// <seealso cref="IPdbSyncRemotable.HandleSiteLicenseRequestAsync(byte[])"/>
        public async Task<byte[]> HandleSiteLicenseRequestAsync(byte[] reqData)
        {
            // It starts as default so the catch block can assign its Output field even when no
            // response was read.
            OutputWrapper<byte[]> _ReturnValue_ = default;
            HandleSiteLicenseRequestAsyncInputParameters inParams;
            inParams.reqData = reqData;
            HttpClient client = this.GetHttpClient();
            Exception errorException = null;
            try
            {
                if (this.PreMethodHandler != null)
                    await this.PreMethodHandler(client, "HandleSiteLicenseRequestAsync");
                // The route and the name passed to the handlers both keep the "Async" suffix,
                // unlike "ReportSyncEnded".
                Uri fullAddress = this.BaseAddress.Append("PdbSync/HandleSiteLicenseRequestAsync");
                int errorCount = 0;
                for (; ; )
                {
                    HttpResponseMessage httpResult;
                    try
                    {
                        httpResult = await client.PostAsync<HandleSiteLicenseRequestAsyncInputParameters>(fullAddress, inParams, Formatters[0]);
                    }
                    catch (TaskCanceledException cancelEx)
                    {
                        throw new TimeoutException("Timed out waiting for web API to respond!", cancelEx);
                    }
                    using (httpResult)
                    {
                        if (httpResult.IsSuccessStatusCode)
                        {
                            _ReturnValue_ = await httpResult.Content.ReadAsAsync<OutputWrapper<byte[]>>(Formatters);
                            if (_ReturnValue_.Error != null)
                                throw new Exception(_ReturnValue_.Error["Message"], new RemoteException(_ReturnValue_.Error));
                            break;
                        }
                        else
                        {
                            errorCount++;
                            HttpResponseException httpException = new HttpResponseException(httpResult);
                            if (this.ErrorHandler != null)
                                await this.ErrorHandler(client, httpException, errorCount);
                            else
                                throw httpException;
                        }
                    }
                }
                if (this.PostMethodHandler != null)
                    await this.PostMethodHandler(client, "HandleSiteLicenseRequestAsync");
            }
            catch (Exception ex)
            {
                _ReturnValue_.Output = default;
                errorException = ex;
            }
            finally
            {
                ReleaseHttpClient(client);
            }
            if (errorException != null)
            {
                if (this.ErrorHandler != null)
                    await this.ErrorHandler(client, errorException, int.MaxValue);
                throw errorException;
            }
            // Only the unwrapped Output is returned, since an error was already turned into an
            // exception.
            return _ReturnValue_.Output;
        }
        /// <summary>
        /// It has the same shape as the PreMethodHandler calls: it takes a client and a method name
        /// and returns a Task.
        /// </summary>
        private Task SetBearerTokenHandlerAsync(HttpClient client, string methodName)
        {
            //
            // Check if the authorization header needs to be set!
            //
            if (client.DefaultRequestHeaders.Authorization == null && m_BearerToken != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", m_BearerToken);
            // The header is set only when it is absent and a token exists, so an existing
            // Authorization value is never replaced.
            return Task.CompletedTask;
        }

        //
        // Generic class used to hold an ASP.NET Web API HTTP error response.
        //

        [DataContract]
        protected class ApiErrorMessage
        {
            /// <summary>
            /// Each field is a DataMember, so data-contract serialization matches it to an error
            /// field of the same name.
            /// </summary>
            [DataMember]
            public string Message;
            [DataMember]
            public string ExceptionMessage;
            [DataMember]
            public string ExceptionType;
            [DataMember]
            public string StackTrace;
        }
    }
}
