namespace SelreLix.WebApp.API
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using CmnGeneral;
    using CmnWebAPI;


    /// <summary>
    /// Strongly typed class representing a client proxy for PdbSyncRemotable
    /// </summary>
    public partial class PdbSyncRemotableClient : CmnWebAPI.ClientBase, IPdbSyncRemotable, IDisposable
    {
        /// <summary>
        /// Call the remoted method StartSession2Async
        /// </summary>
        public async System.Threading.Tasks.Task<long> StartSession2Async()
        {
            // Declare return object
            CmnWebAPI.OutputWrapper<long> _ReturnValue_ = default;

            // Prep the HttpClient object for calling the Web API
            HttpClient client = GetHttpClient();

            // Declare a variable to store a possible error, if the task fails
            Exception errorException;

            // Any exception from the handlers, the transport, decoding or a remote error is caught
            // below and rethrown only after the client has been released and the ErrorHandler has
            // run a final time.
            try
            {
                // If a preMethodHandler is configured, await it
                if ( PreMethodHandler != null )
                {
                    // PreMethodHandler runs once per call, before the first attempt, and is not
                    // repeated on retries. It gets the same name string as the route segment.
                    await PreMethodHandler( client, "StartSession2Async" );
                }

                // Build the fully qualified URI
                Uri fullAddress = BaseAddress.Append( "PdbSync/StartSession2Async" );

                // Create a place to store the number of attempts in case the call fails
                int errorCount = 0;

                // This loop ends only by the break after a successful, error-free response or by
                // an exception. When ErrorHandler returns normally after a non-success status, the
                // same request is sent again, so a handler that never throws retries without
                // limit.
                do
                {
                    // Call the method
                    HttpResponseMessage response;
                    try
                    {
                        // A GET with no body, since StartSession2Async takes no inputs.
                        response = await client.GetAsync( fullAddress );
                    }
                    catch ( System.Threading.Tasks.TaskCanceledException ex )
                    {
                        // Catch the case where the timeout was the issue
                        throw new TimeoutException( "Timed out waiting for web API to respond!", ex );
                    }

                    // Each attempt's response is disposed before the next attempt starts, so no
                    // response outlives its iteration.
                    using ( response )
                    {
                        // Test the response of the call to the Web API
                        if ( response.IsSuccessStatusCode )
                        {
                            // The service wraps the value and any error in one object, so a 2xx
                            // status alone does not mean the remote call succeeded.
                            _ReturnValue_ = await response.Content.ReadAsAsync<CmnWebAPI.OutputWrapper<long>>( Formatters );

                            // A remote error is thrown at once and is never retried, even when
                            // ErrorHandler is set. Only non-success HTTP statuses reach the retry
                            // path.
                            if ( _ReturnValue_.Error != null )
                            {
                                // The outer message is the remote "Message" entry, and the full
                                // error info is kept in the inner RemoteException.
                                throw new Exception( _ReturnValue_.Error[ "Message" ], new CmnWebAPI.RemoteException( _ReturnValue_.Error ) );
                            }

                            // Exit the loop if successful
                            break;
                        }
                        else
                        {
                            // Increment the error count and throw a HttpResponseException with the
                            //  HttpResponseMessage inside...
                            errorCount++;
                            // errorCount is 1 on the first failed attempt, 2 on the second, and so
                            // on. It starts at zero on every call.
                            HttpResponseException respEx = new CmnWebAPI.HttpResponseException( response );
                            if ( ErrorHandler != null )
                            {
                                // The handler decides whether to retry: returning continues the
                                // loop, throwing ends the call through the catch below.
                                await ErrorHandler( client, respEx, errorCount );
                            }
                            else
                            {
                                // With no ErrorHandler, the first non-success status fails the
                                // call and there is no retry.
                                throw respEx;
                            }
                        }
                    }
                }
                while ( true );

                // If a postMethodHandler is configured, await it
                if ( PostMethodHandler != null )
                {
                    // PostMethodHandler runs only after a successful attempt. If it throws, the
                    // call still fails through the catch below.
                    await PostMethodHandler( client, "StartSession2Async" );
                }

                // A null value here is the only way the method returns normally.
                errorException = null;
            }
            catch ( Exception ex )
            {
                // This value is never returned, because the error is rethrown below.
                _ReturnValue_.Output = (long)0;
                errorException = ex;
            }
            finally
            {
                // Runs on success and on failure alike, before the final ErrorHandler call and
                // before the result is returned.
                ReleaseHttpClient( client );
            }

            // ErrorHandler can therefore run twice for one failure: once with the attempt count
            // inside the loop, and once here.
            if ( errorException != null )
            {
                // If an errorHandler is configured, await it
                if ( ErrorHandler != null )
                {
                    // int.MaxValue as the count marks this final notification, not a numbered
                    // attempt. Anything that reaches here, including a timeout, gets this call.
                    await ErrorHandler( client, errorException, int.MaxValue );
                }
                // The original exception is rethrown unless the handler throws its own.
                throw errorException;
            }
            return _ReturnValue_.Output;
        }

        /// <summary>
        /// Call the remoted method AddSessionData
        /// </summary>
        public void AddSessionData( long sessionID, int applyOrder, byte[]? data, int packagePosition, string? signature )
        {
            // Delegates to AddSessionDataAsync, so retries, handlers and exceptions behave the
            // same.
            AddSessionDataAsync( sessionID, applyOrder, data, packagePosition, signature ).WaitAndUnwrapException();
        }

        /// <summary>
        /// Call the remoted method AddSessionData
        /// </summary>
        public async System.Threading.Tasks.Task AddSessionDataAsync( long sessionID, int applyOrder, byte[]? data, int packagePosition, string? signature )
        {
            // Build a struct to contain the inputs
            AddSessionDataInputParameters inParams;
            // The whole struct is serialized as the request body. The same values are resent on
            // every retry.
            inParams.sessionID = sessionID;
            inParams.applyOrder = applyOrder;
            inParams.data = data;
            inParams.packagePosition = packagePosition;
            inParams.signature = signature;

            // Prep the HttpClient object for calling the Web API
            HttpClient client = GetHttpClient();

            // Declare a variable to store a possible error, if the task fails
            Exception errorException;

            // The outer try exists only so the finally releases the client. The inner try turns
            // failures into errorException.
            try
            {
                // Declare return objects
                AddSessionDataOutputParameters outParams;

                // Failures here, including those from the handlers, are stored and rethrown after
                // the client is released.
                try
                {
                    // If a preMethodHandler is configured, await it
                    if ( PreMethodHandler != null )
                    {
                        // Runs once before any attempt. Retries do not call it again.
                        await PreMethodHandler( client, "AddSessionData" );
                    }

                    // Build the fully qualified URI
                    Uri fullAddress = BaseAddress.Append( "PdbSync/AddSessionData" );

                    // Create a place to store the number of attempts in case the call fails
                    int errorCount = 0;

                    // Repeats until a successful, error-free response or until an exception is
                    // thrown. ErrorHandler returning normally means the same body is posted again.
                    do
                    {
                        // Call the method
                        HttpResponseMessage response;
                        try
                        {
                            // Formatters[0] serializes the request, while the whole list is
                            // offered for reading the reply, so the list needs at least one entry.
                            response = await client.PostAsync<AddSessionDataInputParameters>( fullAddress, inParams, Formatters[ 0 ] );
                        }
                        catch ( System.Threading.Tasks.TaskCanceledException ex )
                        {
                            // Catch the case where the timeout was the issue
                            throw new TimeoutException( "Timed out waiting for web API to respond!", ex );
                        }

                        // Disposed at the end of each attempt, before a retry starts.
                        using ( response )
                        {
                            // Test the response of the call to the Web API
                            if ( response.IsSuccessStatusCode )
                            {
                                // Only the error part of the reply is checked. The method returns
                                // no value.
                                outParams = await response.Content.ReadAsAsync<AddSessionDataOutputParameters>( Formatters );

                                // A remote error fails the call even with a success status, and it
                                // is not retried.
                                if ( outParams._Error != null )
                                {
                                    throw new Exception( outParams._Error[ "Message" ], new CmnWebAPI.RemoteException( outParams._Error ) );
                                }

                                // Exit the loop if successful
                                break;
                            }
                            else
                            {
                                // Increment the error count and throw a HttpResponseException with the
                                //  HttpResponseMessage inside...
                                errorCount++;
                                // errorCount counts only failed HTTP statuses in this call,
                                // starting at 1.
                                HttpResponseException respEx = new CmnWebAPI.HttpResponseException( response );
                                if ( ErrorHandler != null )
                                {
                                    // Returning from the handler leads to another attempt.
                                    // Throwing ends the call.
                                    await ErrorHandler( client, respEx, errorCount );
                                }
                                else
                                {
                                    // With no ErrorHandler, a non-success status fails the call on
                                    // the first attempt.
                                    throw respEx;
                                }
                            }
                        }
                    }
                    while ( true );

                    // If a postMethodHandler is configured, await it
                    if ( PostMethodHandler != null )
                    {
                        // Runs only after success. An exception from it still fails the call.
                        await PostMethodHandler( client, "AddSessionData" );
                    }

                    errorException = null;
                }
                catch ( Exception ex )
                {
                    // Assigned only so the struct is definitely assigned. It is never read after a
                    // failure.
                    outParams = default;
                    errorException = ex;
                }
            }
            finally
            {
                // Runs before the final ErrorHandler call below.
                ReleaseHttpClient( client );
            }

            if ( errorException != null )
            {
                // If an errorHandler is configured, await it
                if ( ErrorHandler != null )
                {
                    // The second notification for the same failure. int.MaxValue marks it as
                    // final.
                    await ErrorHandler( client, errorException, int.MaxValue );
                }
                throw errorException;
            }
        }

        /// <summary>
        /// Call the remoted method AddSessionData2Async
        /// </summary>
        public async System.Threading.Tasks.Task AddSessionData2Async( long sessionID, int applyOrder, byte[]? data, int packagePosition, string? signature )
        {
            // Build a struct to contain the inputs
            AddSessionData2AsyncInputParameters inParams;
            // Sent unchanged on every retry attempt.
            inParams.sessionID = sessionID;
            inParams.applyOrder = applyOrder;
            inParams.data = data;
            inParams.packagePosition = packagePosition;
            inParams.signature = signature;

            // Prep the HttpClient object for calling the Web API
            HttpClient client = GetHttpClient();

            // Declare a variable to store a possible error, if the task fails
            Exception errorException;

            try
            {
                // If a preMethodHandler is configured, await it
                if ( PreMethodHandler != null )
                {
                    await PreMethodHandler( client, "AddSessionData2Async" );
                }

                // Build the fully qualified URI
                Uri fullAddress = BaseAddress.Append( "PdbSync/AddSessionData2Async" );

                // Create a place to store the number of attempts in case the call fails
                int errorCount = 0;

                do
                {
                    // Call the method
                    HttpResponseMessage response;
                    try
                    {
                        // Uses the first formatter for the body, like the other POST calls.
                        response = await client.PostAsync<AddSessionData2AsyncInputParameters>( fullAddress, inParams, Formatters[ 0 ] );
                    }
                    catch ( System.Threading.Tasks.TaskCanceledException ex )
                    {
                        // Catch the case where the timeout was the issue
                        throw new TimeoutException( "Timed out waiting for web API to respond!", ex );
                    }

                    using ( response )
                    {
                        // Test the response of the call to the Web API
                        if ( response.IsSuccessStatusCode )
                        {
                            // This endpoint replies with only an error object. A null body means
                            // success.
                            CmnWebAPI.ExceptionInfo? ret;
                            ret = await response.Content.ReadAsAsync<CmnWebAPI.ExceptionInfo>( Formatters );
                            // A non-null error info fails the call even with a 2xx status, and it
                            // is not retried.
                            if ( ret != null )
                            {
                                // The "Message" entry becomes the outer message, and the full info
                                // is kept in the inner RemoteException.
                                throw new Exception( ret[ "Message" ], new CmnWebAPI.RemoteException( ret ) );
                            }

                            // Exit the loop if successful
                            break;
                        }
                        else
                        {
                            // Increment the error count and throw a HttpResponseException with the
                            //  HttpResponseMessage inside...
                            errorCount++;
                            // The count starts at 1 for the first non-success status of this call.
                            HttpResponseException respEx = new CmnWebAPI.HttpResponseException( response );
                            if ( ErrorHandler != null )
                            {
                                // The handler returning normally causes another POST with the same
                                // payload.
                                await ErrorHandler( client, respEx, errorCount );
                            }
                            else
                            {
                                // With no ErrorHandler, the first non-success status fails the
                                // call.
                                throw respEx;
                            }
                        }
                    }
                }
                while ( true );

                // If a postMethodHandler is configured, await it
                if ( PostMethodHandler != null )
                {
                    await PostMethodHandler( client, "AddSessionData2Async" );
                }

                errorException = null;
            }
            catch ( Exception ex )
            {
                // There is no output to reset here; only the exception is kept for rethrowing.
                errorException = ex;
            }
            finally
            {
                ReleaseHttpClient( client );
            }

            if ( errorException != null )
            {
                // If an errorHandler is configured, await it
                if ( ErrorHandler != null )
                {
                    // A final call with int.MaxValue, made after the per-attempt calls in the
                    // loop.
                    await ErrorHandler( client, errorException, int.MaxValue );
                }
                throw errorException;
            }
        }

        /// <summary>
        /// Call the remoted method FinalizeSession
        /// </summary>
        public long FinalizeSession( long sessionID )
        {
            // Delegates to FinalizeSessionAsync and returns its value. All retry and handler
            // behaviour comes from there.
            return FinalizeSessionAsync( sessionID ).WaitAndUnwrapException();
        }

        /// <summary>
        /// Call the remoted method FinalizeSession
        /// </summary>
        public async System.Threading.Tasks.Task<long> FinalizeSessionAsync( long sessionID )
        {
            // Build a struct to contain the inputs
            FinalizeSessionInputParameters inParams;
            inParams.sessionID = sessionID;

            // Prep the HttpClient object for calling the Web API
            HttpClient client = GetHttpClient();

            // Declare a variable to store a possible error, if the task fails
            Exception errorException;

            // Declared outside the try so the return statement can read it after the finally.
            FinalizeSessionOutputParameters outParams;

            try
            {

                // If a preMethodHandler is configured, await it
                if ( PreMethodHandler != null )
                {
                    // The handler name is "FinalizeSession", not the Async method name, so
                    // handlers see the same name for both forms.
                    await PreMethodHandler( client, "FinalizeSession" );
                }

                // Build the fully qualified URI
                Uri fullAddress = BaseAddress.Append( "PdbSync/FinalizeSession" );

                // Create a place to store the number of attempts in case the call fails
                int errorCount = 0;

                // Loops until a successful, error-free reply or an exception. Each retry reposts
                // the same session ID.
                do
                {
                    // Call the method
                    HttpResponseMessage response;
                    try
                    {
                        response = await client.PostAsync<FinalizeSessionInputParameters>( fullAddress, inParams, Formatters[ 0 ] );
                    }
                    catch ( System.Threading.Tasks.TaskCanceledException ex )
                    {
                        // Catch the case where the timeout was the issue
                        throw new TimeoutException( "Timed out waiting for web API to respond!", ex );
                    }

                    using ( response )
                    {
                        // Test the response of the call to the Web API
                        if ( response.IsSuccessStatusCode )
                        {
                            // A 2xx reply can still carry a remote error in _Error, checked next.
                            outParams = await response.Content.ReadAsAsync<FinalizeSessionOutputParameters>( Formatters );

                            if ( outParams._Error != null )
                            {
                                // A remote error is not retried. It goes straight to the final
                                // error handling.
                                throw new Exception( outParams._Error[ "Message" ], new CmnWebAPI.RemoteException( outParams._Error ) );
                            }

                            // Exit the loop if successful
                            break;
                        }
                        else
                        {
                            // Increment the error count and throw a HttpResponseException with the
                            //  HttpResponseMessage inside...
                            errorCount++;
                            // errorCount is the number of failed statuses so far in this call,
                            // beginning at 1.
                            HttpResponseException respEx = new CmnWebAPI.HttpResponseException( response );
                            if ( ErrorHandler != null )
                            {
                                // Returning from the handler means retry, and throwing means give
                                // up.
                                await ErrorHandler( client, respEx, errorCount );
                            }
                            else
                            {
                                throw respEx;
                            }
                        }
                    }
                }
                while ( true );

                // If a postMethodHandler is configured, await it
                if ( PostMethodHandler != null )
                {
                    await PostMethodHandler( client, "FinalizeSession" );
                }

                errorException = null;
            }
            catch ( Exception ex )
            {
                // Definite-assignment only. The method throws below, so this value is never
                // returned.
                outParams = default;
                errorException = ex;
            }
            finally
            {
                ReleaseHttpClient( client );
            }

            if ( errorException != null )
            {
                // If an errorHandler is configured, await it
                if ( ErrorHandler != null )
                {
                    // int.MaxValue marks the final notification after the client has been
                    // released.
                    await ErrorHandler( client, errorException, int.MaxValue );
                }
                throw errorException;
            }
            // Reached only when errorException is null, so outParams holds the decoded reply.
            return outParams._ReturnValue_;
        }

        /// <summary>
        /// Call the remoted method FinalizeSession2Async
        /// </summary>
        public async System.Threading.Tasks.Task<long> FinalizeSession2Async( long sessionID )
        {
            // Declare return object
            CmnWebAPI.OutputWrapper<long> _ReturnValue_ = default;

            // Build a struct to contain the inputs
            FinalizeSession2AsyncInputParameters inParams;
            // The session ID is posted as the body on every attempt.
            inParams.sessionID = sessionID;

            // Prep the HttpClient object for calling the Web API
            HttpClient client = GetHttpClient();

            // Declare a variable to store a possible error, if the task fails
            Exception errorException;

            try
            {
                // If a preMethodHandler is configured, await it
                if ( PreMethodHandler != null )
                {
                    // Unlike FinalizeSession, the handler name and the route both use the
                    // Async-suffixed name.
                    await PreMethodHandler( client, "FinalizeSession2Async" );
                }

                // Build the fully qualified URI
                Uri fullAddress = BaseAddress.Append( "PdbSync/FinalizeSession2Async" );

                // Create a place to store the number of attempts in case the call fails
                int errorCount = 0;

                // Same retry rule as the other calls: it repeats only while ErrorHandler returns
                // normally after a non-success status.
                do
                {
                    // Call the method
                    HttpResponseMessage response;
                    try
                    {
                        response = await client.PostAsync<FinalizeSession2AsyncInputParameters>( fullAddress, inParams, Formatters[ 0 ] );
                    }
                    catch ( System.Threading.Tasks.TaskCanceledException ex )
                    {
                        // Catch the case where the timeout was the issue
                        throw new TimeoutException( "Timed out waiting for web API to respond!", ex );
                    }

                    using ( response )
                    {
                        // Test the response of the call to the Web API
                        if ( response.IsSuccessStatusCode )
                        {
                            // The reply is an OutputWrapper, not an output-parameter struct, so
                            // the value is read from Output.
                            _ReturnValue_ = await response.Content.ReadAsAsync<CmnWebAPI.OutputWrapper<long>>( Formatters );

                            if ( _ReturnValue_.Error != null )
                            {
                                // A remote error fails the call without any retry.
                                throw new Exception( _ReturnValue_.Error[ "Message" ], new CmnWebAPI.RemoteException( _ReturnValue_.Error ) );
                            }

                            // Exit the loop if successful
                            break;
                        }
                        else
                        {
                            // Increment the error count and throw a HttpResponseException with the
                            //  HttpResponseMessage inside...
                            errorCount++;
                            // The count starts at 1 and grows with each failed status in this
                            // call.
                            HttpResponseException respEx = new CmnWebAPI.HttpResponseException( response );
                            if ( ErrorHandler != null )
                            {
                                // Returning from the handler leads to another attempt.
                                await ErrorHandler( client, respEx, errorCount );
                            }
                            else
                            {
                                // With no ErrorHandler, a single non-success status ends the call.
                                throw respEx;
                            }
                        }
                    }
                }
                while ( true );

                // If a postMethodHandler is configured, await it
                if ( PostMethodHandler != null )
                {
                    await PostMethodHandler( client, "FinalizeSession2Async" );
                }

                errorException = null;
            }
            catch ( Exception ex )
            {
                // Never returned, because the error is rethrown below.
                _ReturnValue_.Output = (long)0;
                errorException = ex;
            }
            finally
            {
                ReleaseHttpClient( client );
            }

            if ( errorException != null )
            {
                // If an errorHandler is configured, await it
                if ( ErrorHandler != null )
                {
                    // Final notification, with int.MaxValue as the count.
                    await ErrorHandler( client, errorException, int.MaxValue );
                }
                throw errorException;
            }
            return _ReturnValue_.Output;
        }

        /// <summary>
        /// Call the remoted method GetSessions
        /// </summary>
        public long[] GetSessions( string userGUID )
        {
            // Delegates to GetSessionsAsync. The result array is whatever the reply decodes to.
            return GetSessionsAsync( userGUID ).WaitAndUnwrapException();
        }

        /// <summary>
        /// Call the remoted method GetSessions
        /// </summary>
        public async System.Threading.Tasks.Task<long[]> GetSessionsAsync( string userGUID )
        {
            // Build a struct to contain the inputs
            GetSessionsInputParameters inParams;
            // userGUID is posted as given. This method does not check it.
            inParams.userGUID = userGUID;

            // Prep the HttpClient object for calling the Web API
            HttpClient client = GetHttpClient();

            // Declare a variable to store a possible error, if the task fails
            Exception errorException;

            GetSessionsOutputParameters outParams;

            try
            {

                // If a preMethodHandler is configured, await it
                if ( PreMethodHandler != null )
                {
                    // Runs once before the first attempt.
                    await PreMethodHandler( client, "GetSessions" );
                }

                // Build the fully qualified URI
                Uri fullAddress = BaseAddress.Append( "PdbSync/GetSessions" );

                // Create a place to store the number of attempts in case the call fails
                int errorCount = 0;

                // Repeats the same POST while ErrorHandler returns normally after non-success
                // statuses.
                do
                {
                    // Call the method
                    HttpResponseMessage response;
                    try
                    {
                        // Formatters[0] writes the body. The full list is used for reading the
                        // reply.
                        response = await client.PostAsync<GetSessionsInputParameters>( fullAddress, inParams, Formatters[ 0 ] );
                    }
                    catch ( System.Threading.Tasks.TaskCanceledException ex )
                    {
                        // Catch the case where the timeout was the issue
                        throw new TimeoutException( "Timed out waiting for web API to respond!", ex );
                    }

                    using ( response )
                    {
                        // Test the response of the call to the Web API
                        if ( response.IsSuccessStatusCode )
                        {
                            // A success status alone is not enough; _Error is checked next.
                            outParams = await response.Content.ReadAsAsync<GetSessionsOutputParameters>( Formatters );

                            if ( outParams._Error != null )
                            {
                                // A remote error is not retried.
                                throw new Exception( outParams._Error[ "Message" ], new CmnWebAPI.RemoteException( outParams._Error ) );
                            }

                            // Exit the loop if successful
                            break;
                        }
                        else
                        {
                            // Increment the error count and throw a HttpResponseException with the
                            //  HttpResponseMessage inside...
                            errorCount++;
                            // errorCount is 1 for the first failed status of this call.
                            HttpResponseException respEx = new CmnWebAPI.HttpResponseException( response );
                            if ( ErrorHandler != null )
                            {
                                // The handler returning normally causes a retry.
                                await ErrorHandler( client, respEx, errorCount );
                            }
                            else
                            {
                                // With no ErrorHandler, the first failure ends the call.
                                throw respEx;
                            }
                        }
                    }
                }
                while ( true );

                // If a postMethodHandler is configured, await it
                if ( PostMethodHandler != null )
                {
                    await PostMethodHandler( client, "GetSessions" );
                }

                errorException = null;
            }
            catch ( Exception ex )
            {
                // Needed only for definite assignment before the return below, which is skipped on
                // failure.
                outParams = default;
                errorException = ex;
            }
            finally
            {
                ReleaseHttpClient( client );
            }

            if ( errorException != null )
            {
                // If an errorHandler is configured, await it
                if ( ErrorHandler != null )
                {
                    // The final ErrorHandler call for this failure, after the client has been
                    // released.
                    await ErrorHandler( client, errorException, int.MaxValue );
                }
                throw errorException;
            }
            // Reached only after a successful, error-free reply.
            return outParams._ReturnValue_;
        }

        /// <summary>
        /// Call the remoted method GetSessionInfo
        /// </summary>
        public void GetSessionInfo( long sessionID, out string? userGUID, out string comments, out DateTime lastActiveTime, out DateTime? completedTime )
        {
            // Call async function as if it were sync (even though it's not)
            GetSessionInfoOutputParameters outParams = GetSessionInfoAsync( sessionID ).WaitAndUnwrapException();
            // The four out values are copied from the decoded reply. If the async call throws,
            // none of them are assigned and the exception propagates.
            userGUID = outParams.userGUID;
            comments = outParams.comments;
            lastActiveTime = outParams.lastActiveTime;
            completedTime = outParams.completedTime;
        }

        /// <summary>
        /// Call the remoted method GetSessionInfo
        /// </summary>
        public async System.Threading.Tasks.Task<GetSessionInfoOutputParameters> GetSessionInfoAsync( long sessionID )
        {
            // Build a struct to contain the inputs
            GetSessionInfoInputParameters inParams;
            // Only the session ID is sent. The reply carries all the session details.
            inParams.sessionID = sessionID;

            // Prep the HttpClient object for calling the Web API
            HttpClient client = GetHttpClient();

            // Declare a variable to store a possible error, if the task fails
            Exception errorException;

            GetSessionInfoOutputParameters outParams;

            try
            {

                // If a preMethodHandler is configured, await it
                if ( PreMethodHandler != null )
                {
                    // Runs once per call, not on each retry.
                    await PreMethodHandler( client, "GetSessionInfo" );
                }

                // Build the fully qualified URI
                Uri fullAddress = BaseAddress.Append( "PdbSync/GetSessionInfo" );

                // Create a place to store the number of attempts in case the call fails
                int errorCount = 0;

                // Loops until success or an exception. ErrorHandler returning normally means the
                // same POST is sent again.
                do
                {
                    // Call the method
                    HttpResponseMessage response;
                    try
                    {
                        // The request body is serialized with the first formatter.
                        response = await client.PostAsync<GetSessionInfoInputParameters>( fullAddress, inParams, Formatters[ 0 ] );
                    }
                    catch ( System.Threading.Tasks.TaskCanceledException ex )
                    {
                        // Catch the case where the timeout was the issue
                        throw new TimeoutException( "Timed out waiting for web API to respond!", ex );
                    }

                    using ( response )
                    {
                        // Test the response of the call to the Web API
                        if ( response.IsSuccessStatusCode )
                        {
                            // The whole struct is returned to the caller, including its _Error
                            // field, which is null on success.
                            outParams = await response.Content.ReadAsAsync<GetSessionInfoOutputParameters>( Formatters );

                            if ( outParams._Error != null )
                            {
                                // A remote error is thrown and not retried.
                                throw new Exception( outParams._Error[ "Message" ], new CmnWebAPI.RemoteException( outParams._Error ) );
                            }

                            // Exit the loop if successful
                            break;
                        }
                        else
                        {
                            // Increment the error count and throw a HttpResponseException with the
                            //  HttpResponseMessage inside...
                            errorCount++;
                            // The count starts at 1 for the first non-success status.
                            HttpResponseException respEx = new CmnWebAPI.HttpResponseException( response );
                            if ( ErrorHandler != null )
                            {
                                // Returning from the handler leads to another attempt, and
                                // throwing ends the call.
                                await ErrorHandler( client, respEx, errorCount );
                            }
                            else
                            {
                                // With no ErrorHandler, a non-success status fails the call
                                // immediately.
                                throw respEx;
                            }
                        }
                    }
                }
                while ( true );

                // If a postMethodHandler is configured, await it
                if ( PostMethodHandler != null )
                {
                    await PostMethodHandler( client, "GetSessionInfo" );
                }

                errorException = null;
            }
            catch ( Exception ex )
            {
                // Never returned. The error is rethrown below.
                outParams = default;
                errorException = ex;
            }
            finally
            {
                ReleaseHttpClient( client );
            }

            if ( errorException != null )
            {
                // If an errorHandler is configured, await it
                if ( ErrorHandler != null )
                {
                    // int.MaxValue marks the final notification.
                    await ErrorHandler( client, errorException, int.MaxValue );
                }
                throw errorException;
            }
            return outParams;
        }

        /// <summary>
        /// Call the remoted method PublishRegions
        /// </summary>
        public void PublishRegions( string? robotPassword, string destination, string[] regionList )
        {
            // Delegates to PublishRegionsAsync, so it shares its retry and handler rules.
            PublishRegionsAsync( robotPassword, destination, regionList ).WaitAndUnwrapException();
        }

        /// <summary>
        /// Call the remoted method PublishRegions
        /// </summary>
        public async System.Threading.Tasks.Task PublishRegionsAsync( string? robotPassword, string destination, string[] regionList )
        {
            // Build a struct to contain the inputs
            PublishRegionsInputParameters inParams;
            // robotPassword may be null and is posted as given.
            inParams.robotPassword = robotPassword;
            inParams.destination = destination;
            // The array is referenced in the struct and serialized on each attempt, so changes
            // made during a retry would be sent.
            inParams.regionList = regionList;

            // Prep the HttpClient object for calling the Web API
            HttpClient client = GetHttpClient();

            // Declare a variable to store a possible error, if the task fails
            Exception errorException;

            try
            {
                // Declare return objects
                PublishRegionsOutputParameters outParams;

                // The inner try captures failures, and the outer finally releases the client.
                try
                {
                    // If a preMethodHandler is configured, await it
                    if ( PreMethodHandler != null )
                    {
                        // Runs once before any publish attempt.
                        await PreMethodHandler( client, "PublishRegions" );
                    }

                    // Build the fully qualified URI
                    Uri fullAddress = BaseAddress.Append( "PdbSync/PublishRegions" );

                    // Create a place to store the number of attempts in case the call fails
                    int errorCount = 0;

                    // A retry reposts the same region list. The loop only ends on success or an
                    // exception.
                    do
                    {
                        // Call the method
                        HttpResponseMessage response;
                        try
                        {
                            // Formatters[0] serializes the request body.
                            response = await client.PostAsync<PublishRegionsInputParameters>( fullAddress, inParams, Formatters[ 0 ] );
                        }
                        catch ( System.Threading.Tasks.TaskCanceledException ex )
                        {
                            // Catch the case where the timeout was the issue
                            throw new TimeoutException( "Timed out waiting for web API to respond!", ex );
                        }

                        using ( response )
                        {
                            // Test the response of the call to the Web API
                            if ( response.IsSuccessStatusCode )
                            {
                                outParams = await response.Content.ReadAsAsync<PublishRegionsOutputParameters>( Formatters );

                                // A remote error fails the publish even with a 2xx status and is
                                // not retried.
                                if ( outParams._Error != null )
                                {
                                    throw new Exception( outParams._Error[ "Message" ], new CmnWebAPI.RemoteException( outParams._Error ) );
                                }

                                // Exit the loop if successful
                                break;
                            }
                            else
                            {
                                // Increment the error count and throw a HttpResponseException with the
                                //  HttpResponseMessage inside...
                                errorCount++;
                                // The count starts at 1 for this call's first failed status.
                                HttpResponseException respEx = new CmnWebAPI.HttpResponseException( response );
                                if ( ErrorHandler != null )
                                {
                                    // The handler returning normally means the publish is
                                    // attempted again.
                                    await ErrorHandler( client, respEx, errorCount );
                                }
                                else
                                {
                                    // With no ErrorHandler, there is no retry.
                                    throw respEx;
                                }
                            }
                        }
                    }
                    while ( true );

                    // If a postMethodHandler is configured, await it
                    if ( PostMethodHandler != null )
                    {
                        await PostMethodHandler( client, "PublishRegions" );
                    }

                    errorException = null;
                }
                catch ( Exception ex )
                {
                    // Definite-assignment only. The method returns nothing.
                    outParams = default;
                    errorException = ex;
                }
            }
            finally
            {
                ReleaseHttpClient( client );
            }

            if ( errorException != null )
            {
                // If an errorHandler is configured, await it
                if ( ErrorHandler != null )
                {
                    // A final call with int.MaxValue after the per-attempt calls.
                    await ErrorHandler( client, errorException, int.MaxValue );
                }
                throw errorException;
            }
        }

        /// <summary>
        /// Call the remoted method GetPublishedTimes
        /// </summary>
        public DateTime[] GetPublishedTimes( string[]? requiredRegions )
        {
            // Delegates to GetPublishedTimesAsync.
            return GetPublishedTimesAsync( requiredRegions ).WaitAndUnwrapException();
        }

        /// <summary>
        /// Call the remoted method GetPublishedTimes
        /// </summary>
        public async System.Threading.Tasks.Task<DateTime[]> GetPublishedTimesAsync( string[]? requiredRegions )
        {
            // Build a struct to contain the inputs
            GetPublishedTimesInputParameters inParams;
            // Null is allowed here and is posted as given.
            inParams.requiredRegions = requiredRegions;

            // Prep the HttpClient object for calling the Web API
            HttpClient client = GetHttpClient();

            // Declare a variable to store a possible error, if the task fails
            Exception errorException;

            GetPublishedTimesOutputParameters outParams;

            try
            {

                // If a preMethodHandler is configured, await it
                if ( PreMethodHandler != null )
                {
                    // Runs once before the first attempt.
                    await PreMethodHandler( client, "GetPublishedTimes" );
                }

                // Build the fully qualified URI
                Uri fullAddress = BaseAddress.Append( "PdbSync/GetPublishedTimes" );

                // Create a place to store the number of attempts in case the call fails
                int errorCount = 0;

                // Retries the same POST while ErrorHandler returns normally after non-success
                // statuses.
                do
                {
                    // Call the method
                    HttpResponseMessage response;
                    try
                    {
                        response = await client.PostAsync<GetPublishedTimesInputParameters>( fullAddress, inParams, Formatters[ 0 ] );
                    }
                    catch ( System.Threading.Tasks.TaskCanceledException ex )
                    {
                        // Catch the case where the timeout was the issue
                        throw new TimeoutException( "Timed out waiting for web API to respond!", ex );
                    }

                    using ( response )
                    {
                        // Test the response of the call to the Web API
                        if ( response.IsSuccessStatusCode )
                        {
                            // The _Error field is checked before the result is used.
                            outParams = await response.Content.ReadAsAsync<GetPublishedTimesOutputParameters>( Formatters );

                            if ( outParams._Error != null )
                            {
                                // A remote error is thrown straight away, with no retry.
                                throw new Exception( outParams._Error[ "Message" ], new CmnWebAPI.RemoteException( outParams._Error ) );
                            }

                            // Exit the loop if successful
                            break;
                        }
                        else
                        {
                            // Increment the error count and throw a HttpResponseException with the
                            //  HttpResponseMessage inside...
                            errorCount++;
                            // errorCount is 1 on the first failure.
                            HttpResponseException respEx = new CmnWebAPI.HttpResponseException( response );
                            if ( ErrorHandler != null )
                            {
                                // Returning from the handler means retry.
                                await ErrorHandler( client, respEx, errorCount );
                            }
                            else
                            {
                                // With no ErrorHandler, the first non-success status ends the
                                // call.
                                throw respEx;
                            }
                        }
                    }
                }
                while ( true );

                // If a postMethodHandler is configured, await it
                if ( PostMethodHandler != null )
                {
                    await PostMethodHandler( client, "GetPublishedTimes" );
                }

                errorException = null;
            }
            catch ( Exception ex )
            {
                // Never returned after a failure.
                outParams = default;
                errorException = ex;
            }
            finally
            {
                ReleaseHttpClient( client );
            }

            if ( errorException != null )
            {
                // If an errorHandler is configured, await it
                if ( ErrorHandler != null )
                {
                    // int.MaxValue marks the last notification, after the client has been
                    // released.
                    await ErrorHandler( client, errorException, int.MaxValue );
                }
                throw errorException;
            }
            return outParams._ReturnValue_;
        }

        /// <summary>
        /// Call the remoted method GetPublishInfoAsync
        /// </summary>
        public async System.Threading.Tasks.Task<PublishInfo[]?> GetPublishInfoAsync( string[]? requiredRegions )
        {
            // Declare return object
            CmnWebAPI.OutputWrapper<PublishInfo[]?> _ReturnValue_ = default;

            // Build a struct to contain the inputs
            GetPublishInfoAsyncInputParameters inParams;
            // Null is posted as given. The result may be null too, according to the return type.
            inParams.requiredRegions = requiredRegions;

            // Prep the HttpClient object for calling the Web API
            HttpClient client = GetHttpClient();

            // Declare a variable to store a possible error, if the task fails
            Exception errorException;

            try
            {
                // If a preMethodHandler is configured, await it
                if ( PreMethodHandler != null )
                {
                    // The handler name matches the route segment, which keeps the Async suffix.
                    await PreMethodHandler( client, "GetPublishInfoAsync" );
                }

                // Build the fully qualified URI
                Uri fullAddress = BaseAddress.Append( "PdbSync/GetPublishInfoAsync" );

                // Create a place to store the number of attempts in case the call fails
                int errorCount = 0;

                // Loops until a successful reply without a remote error, or until something
                // throws.
                do
                {
                    // Call the method
                    HttpResponseMessage response;
                    try
                    {
                        response = await client.PostAsync<GetPublishInfoAsyncInputParameters>( fullAddress, inParams, Formatters[ 0 ] );
                    }
                    catch ( System.Threading.Tasks.TaskCanceledException ex )
                    {
                        // Catch the case where the timeout was the issue
                        throw new TimeoutException( "Timed out waiting for web API to respond!", ex );
                    }

                    using ( response )
                    {
                        // Test the response of the call to the Web API
                        if ( response.IsSuccessStatusCode )
                        {
                            // The reply is read through OutputWrapper, so the result comes from
                            // Output, not from an output struct.
                            _ReturnValue_ = await response.Content.ReadAsAsync<CmnWebAPI.OutputWrapper<PublishInfo[]?>>( Formatters );

                            if ( _ReturnValue_.Error != null )
                            {
                                // A remote error is not retried.
                                throw new Exception( _ReturnValue_.Error[ "Message" ], new CmnWebAPI.RemoteException( _ReturnValue_.Error ) );
                            }

                            // Exit the loop if successful
                            break;
                        }
                        else
                        {
                            // Increment the error count and throw a HttpResponseException with the
                            //  HttpResponseMessage inside...
                            errorCount++;
                            // The count starts at 1 for the first failed status.
                            HttpResponseException respEx = new CmnWebAPI.HttpResponseException( response );
                            if ( ErrorHandler != null )
                            {
                                // Returning from the handler sends the request again.
                                await ErrorHandler( client, respEx, errorCount );
                            }
                            else
                            {
                                // With no ErrorHandler, the call fails on the first non-success
                                // status.
                                throw respEx;
                            }
                        }
                    }
                }
                while ( true );

                // If a postMethodHandler is configured, await it
                if ( PostMethodHandler != null )
                {
                    await PostMethodHandler( client, "GetPublishInfoAsync" );
                }

                errorException = null;
            }
            catch ( Exception ex )
            {
                // Not returned, because the exception is rethrown below.
                _ReturnValue_.Output = default;
                errorException = ex;
            }
            finally
            {
                ReleaseHttpClient( client );
            }

            if ( errorException != null )
            {
                // If an errorHandler is configured, await it
                if ( ErrorHandler != null )
                {
                    // Final ErrorHandler call with int.MaxValue.
                    await ErrorHandler( client, errorException, int.MaxValue );
                }
                throw errorException;
            }
            // May be null when the service returns no list.
            return _ReturnValue_.Output;
        }

        /// <summary>
        /// Call the remoted method GetPublishedRegionList
        /// </summary>
        public string[] GetPublishedRegionList( DateTime publishTime )
        {
            // Delegates to GetPublishedRegionListAsync.
            return GetPublishedRegionListAsync( publishTime ).WaitAndUnwrapException();
        }

        /// <summary>
        /// Call the remoted method GetPublishedRegionList
        /// </summary>
        public async System.Threading.Tasks.Task<string[]> GetPublishedRegionListAsync( DateTime publishTime )
        {
            // Build a struct to contain the inputs
            GetPublishedRegionListInputParameters inParams;
            // The DateTime is serialized by Formatters[0]. How its kind or offset is written
            // depends on that formatter.
            inParams.publishTime = publishTime;

            // Prep the HttpClient object for calling the Web API
            HttpClient client = GetHttpClient();

            // Declare a variable to store a possible error, if the task fails
            Exception errorException;

            GetPublishedRegionListOutputParameters outParams;

            try
            {

                // If a preMethodHandler is configured, await it
                if ( PreMethodHandler != null )
                {
                    // Runs once before any attempt.
                    await PreMethodHandler( client, "GetPublishedRegionList" );
                }

                // Build the fully qualified URI
                Uri fullAddress = BaseAddress.Append( "PdbSync/GetPublishedRegionList" );

                // Create a place to store the number of attempts in case the call fails
                int errorCount = 0;

                // The same POST is repeated while ErrorHandler returns normally after non-success
                // statuses.
                do
                {
                    // Call the method
                    HttpResponseMessage response;
                    try
                    {
                        response = await client.PostAsync<GetPublishedRegionListInputParameters>( fullAddress, inParams, Formatters[ 0 ] );
                    }
                    catch ( System.Threading.Tasks.TaskCanceledException ex )
                    {
                        // Catch the case where the timeout was the issue
                        throw new TimeoutException( "Timed out waiting for web API to respond!", ex );
                    }

                    using ( response )
                    {
                        // Test the response of the call to the Web API
                        if ( response.IsSuccessStatusCode )
                        {
                            // A success status may still carry _Error, checked next.
                            outParams = await response.Content.ReadAsAsync<GetPublishedRegionListOutputParameters>( Formatters );

                            if ( outParams._Error != null )
                            {
                                // A remote error ends the call without a retry.
                                throw new Exception( outParams._Error[ "Message" ], new CmnWebAPI.RemoteException( outParams._Error ) );
                            }

                            // Exit the loop if successful
                            break;
                        }
                        else
                        {
                            // Increment the error count and throw a HttpResponseException with the
                            //  HttpResponseMessage inside...
                            errorCount++;
                            // errorCount counts failed statuses in this call, starting at 1.
                            HttpResponseException respEx = new CmnWebAPI.HttpResponseException( response );
                            if ( ErrorHandler != null )
                            {
                                // Returning from the handler leads to another attempt.
                                await ErrorHandler( client, respEx, errorCount );
                            }
                            else
                            {
                                // With no ErrorHandler, there is no retry.
                                throw respEx;
                            }
                        }
                    }
                }
                while ( true );

                // If a postMethodHandler is configured, await it
                if ( PostMethodHandler != null )
                {
                    await PostMethodHandler( client, "GetPublishedRegionList" );
                }

                errorException = null;
            }
            catch ( Exception ex )
            {
                // Definite-assignment only. The return below is skipped on failure.
                outParams = default;
                errorException = ex;
            }
            finally
            {
                ReleaseHttpClient( client );
            }

            if ( errorException != null )
            {
                // If an errorHandler is configured, await it
                if ( ErrorHandler != null )
                {
                    // Final notification, with int.MaxValue as the count.
                    await ErrorHandler( client, errorException, int.MaxValue );
                }
                throw errorException;
            }
            // Reached only when every step succeeded.
            return outParams._ReturnValue_;
        }
    }
}
