/*
 * Calls the PdbSync web API's user-account and sync-reporting operations by POSTing a parameter
 * object to BaseAddress plus "PdbSync/<operation>" and reading a typed reply. Every async method
 * follows the same path: it borrows a client from GetHttpClient, runs PreMethodHandler, and posts
 * in a loop in which ErrorHandler decides whether a non-success status code is retried. It then
 * checks the reply body for a server-side error, runs PostMethodHandler, and hands the client back
 * through ReleaseHttpClient in a finally block. Any failure is captured, reported to ErrorHandler
 * once more with Int32.MaxValue as the count, and rethrown. Older operations read a per-operation
 * output type with _Error and _ReturnValue_, while operations with a 2 in their name read the
 * generic OutputWrapper<T> with Error and Output.
 */
using CmnGeneral;
using CmnWebAPI;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace SelreLix.WebApp.API
{
    public partial class PdbSyncRemotableClient : ClientBase, IPdbSyncRemotable, IDisposable
    {
        /// <summary>
        /// Fetches one user's configuration by GUID from the GetUserDetail operation and returns
        /// the deserialized _ReturnValue_. It returns only after PostMethodHandler has run, and it
        /// throws instead of returning when the transport, the status code, the body's _Error or
        /// any hook fails.
        /// </summary>
        public async Task<PdbUserConfig> GetUserDetailAsync(string userGUID)
        {
            // This input object is what Formatters[0] serializes into the POST body, and the same
            // object is reused on every retry.
            var inParams = new GetUserDetailInputParameters { userGUID = userGUID };

            // The client is taken before the try block, so the finally block below has a client to
            // release even when PreMethodHandler throws.
            var client = GetHttpClient();
            // Holds any failure from the try block so it can be reported and rethrown only after
            // the client has been released.
            Exception errorException = null;
            var outParams = new GetUserDetailOutputParameters();

            try
            {
                // Runs once per call, not once per retry, and receives the operation name. An
                // exception from it skips the request entirely and goes straight to the catch
                // block below.
                if (PreMethodHandler != null) await PreMethodHandler(client, "GetUserDetail");
                // The path segment after "PdbSync/" is the same string passed to both hooks for
                // this operation.
                var fullAddress = BaseAddress.Append("PdbSync/GetUserDetail");
                // Counts only non-success HTTP replies within this one call. It starts at 0, so
                // the first value ErrorHandler receives is 1.
                Int32 errorCount = 0;

                // The loop has no exit condition of its own. It ends with break on a successful,
                // error-free reply or by an exception, so retries continue for as long as
                // ErrorHandler returns normally.
                while (true)
                {
                    HttpResponseMessage response;

                    try
                    {
                        // Only Formatters[0] writes the request, while the whole Formatters list
                        // is offered when reading the reply. The response may therefore come back
                        // in any format one of them can read.
                        response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException exc)
                    {
                        // HttpClient reports its own timeout as a TaskCanceledException. It is
                        // converted here so callers see a TimeoutException, with the cancellation
                        // kept as the inner exception; this throw is not retried.
                        throw new System.TimeoutException("Timed out waiting for web API to respond!", exc);
                    }

                    // Disposing the response on every pass frees it before the next retry or
                    // before the loop is left.
                    using (response)
                    {
                        // IsSuccessStatusCode is true only for 2xx codes. A 2xx reply can still
                        // carry an application error in its body, which is checked next.
                        if (response.IsSuccessStatusCode)
                        {
                            // Replaces the pre-built outParams with the deserialized body. On
                            // success, this object's _ReturnValue_ is what the method returns.
                            outParams = await response.Content.ReadAsAsync<GetUserDetailOutputParameters>(Formatters);

                            // A non-null _Error means the server answered but reported a failure.
                            // Its "Message" entry becomes the exception text, and the whole error
                            // data travels on as a RemoteException inner exception. This throw
                            // leaves the loop without a retry.
                            if (outParams._Error != null)
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

                            break;
                        }
                        else
                        {
                            // Example: with an ErrorHandler set, a 503 followed by a 200 gives one
                            // handler call with errorCount 1; the second attempt then succeeds and
                            // the loop breaks.
                            errorCount++;
                            // The exception is built from the failed response while it is still
                            // undisposed inside the using block.
                            var errorResponseException = new HttpResponseException(response);

                            if (ErrorHandler != null)
                            {
                                // ErrorHandler sets the retry policy. Returning normally sends the
                                // same request again, and throwing aborts the call through the
                                // catch block. Any delay between attempts can only come from this
                                // await. Without a handler, the first failed status code is thrown
                                // at once.
                                await ErrorHandler(client, errorResponseException, errorCount);
                                continue;
                            }
                            else
                                throw errorResponseException;
                        }
                    }
                }

                // Runs only after an error-free reply. A throw from it still makes the call fail,
                // even though the server has already completed the operation.
                if (PostMethodHandler != null) await PostMethodHandler(client, "GetUserDetail");
            }
            catch (Exception exc)
            {
                outParams = new GetUserDetailOutputParameters();

                // Catching every exception type funnels timeouts, status failures, remote errors
                // and hook failures into the single reporting path below.
                errorException = exc;
            }
            finally
            {
                // Runs on success and failure alike, so each client taken from GetHttpClient is
                // handed back once per call.
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                // Int32.MaxValue takes the place of an attempt count and marks this as the final
                // report of a failure about to be rethrown. If ErrorHandler itself threw inside
                // the loop, it is called again here with its own exception.
                if (ErrorHandler != null)
                    await ErrorHandler(client, errorException, Int32.MaxValue);

                // Rethrows the captured exception after reporting. If ErrorHandler throws here
                // instead, its exception reaches the caller in place of this one.
                throw errorException;
            }

            // Reached only when the loop broke on an error-free reply, so outParams is the
            // deserialized body.
            return outParams._ReturnValue_;
        }


        /// <summary>
        /// Follows the same request flow as GetUserDetailAsync against the GetUserDetail2Async
        /// operation, but reads the body as OutputWrapper&lt;PdbUserConfig2&gt; and returns its
        /// Output. The name passed to the hooks includes the Async suffix, matching the path.
        /// </summary>
        public async Task<PdbUserConfig2> GetUserDetail2Async(string userGUID)
        {
            // The only argument, userGUID, is sent unchecked, so a null or unknown GUID is left
            // for the server to reject through Error or a status code.
            var inParams = new GetUserDetail2AsyncInputParameters { userGUID = userGUID };

            var client = GetHttpClient();
            Exception errorException = null;
            // A fresh wrapper lets the catch block assign outParams.Output even when the failure
            // happens before any reply has been read.
            var outParams = new OutputWrapper<PdbUserConfig2>();

            try
            {
                // Hooks that branch on the operation name see "GetUserDetail2Async" here, not
                // "GetUserDetail".
                if (PreMethodHandler != null) await PreMethodHandler(client, "GetUserDetail2Async");
                var fullAddress = BaseAddress.Append("PdbSync/GetUserDetail2Async");
                Int32 errorCount = 0;

                while (true)
                {
                    HttpResponseMessage response;

                    try
                    {
                        response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException exc)
                    {
                        throw new System.TimeoutException("Timed out waiting for web API to respond!", exc);
                    }

                    using (response)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // The generic wrapper carries both the payload, in Output, and any
                            // server error, in Error, so this operation needs no output type of
                            // its own.
                            outParams = await response.Content.ReadAsAsync<OutputWrapper<PdbUserConfig2>>(Formatters);

                            // Error on the wrapper plays the role of _Error in the older output
                            // types. A non-null value ends the call without a retry.
                            if (outParams.Error != null)
                                throw new Exception(outParams.Error["Message"], new RemoteException(outParams.Error));

                            break;
                        }
                        else
                        {
                            errorCount++;
                            var errorResponseException = new HttpResponseException(response);

                            if (ErrorHandler != null)
                            {
                                // As in every method in this file, the count passed here grows by
                                // one for each failed status code within this call only.
                                await ErrorHandler(client, errorResponseException, errorCount);
                                continue;
                            }
                            else
                                throw errorResponseException;
                        }
                    }
                }

                if (PostMethodHandler != null) await PostMethodHandler(client, "GetUserDetail2Async");
            }
            catch (Exception exc)
            {
                // On the failure path, the wrapper variant clears Output instead of replacing the
                // whole object.
                outParams.Output = null;

                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                if (ErrorHandler != null)
                    await ErrorHandler(client, errorException, Int32.MaxValue);

                throw errorException;
            }

            // Returns the payload from the wrapper read in the loop.
            return outParams.Output;
        }


        /// <summary>
        /// Blocks the calling thread until UpdateUserAccountAsync finishes, including any retries
        /// ErrorHandler allows, and returns its configuration.
        /// </summary>
        public PdbUserConfig UpdateUserAccount(string userGUID, PdbUserConfig updatedUser, string newPassword)
        {
            return UpdateUserAccountAsync(userGUID, updatedUser, newPassword).WaitAndUnwrapException();
        }

        /// <summary>
        /// Sends the changed account for the user identified by userGUID, together with
        /// newPassword, to UpdateUserAccount. It returns the PdbUserConfig the server sends back in
        /// _ReturnValue_.
        /// </summary>
        public async Task<PdbUserConfig> UpdateUserAccountAsync(string userGUID, PdbUserConfig updatedUser, string newPassword)
        {
            // No argument is checked here. Whatever values are given, including null, are
            // serialized together into one request body.
            var inParams = new UpdateUserAccountInputParameters
            {
                userGUID = userGUID,
                updatedUser = updatedUser,
                newPassword = newPassword
            };

            var client = GetHttpClient();
            Exception errorException = null;
            var outParams = new UpdateUserAccountOutputParameters();

            try
            {
                // Hooks receive "UpdateUserAccount" here, without the Async suffix the method name
                // carries.
                if (PreMethodHandler != null) await PreMethodHandler(client, "UpdateUserAccount");
                var fullAddress = BaseAddress.Append("PdbSync/UpdateUserAccount");
                Int32 errorCount = 0;

                while (true)
                {
                    HttpResponseMessage response;

                    try
                    {
                        // Each retry posts the same inParams, so the same account data and
                        // password are sent again on every attempt.
                        response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException exc)
                    {
                        throw new System.TimeoutException("Timed out waiting for web API to respond!", exc);
                    }

                    using (response)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // The reply is read into UpdateUserAccountOutputParameters, whose
                            // _ReturnValue_ holds the configuration returned at the end.
                            outParams = await response.Content.ReadAsAsync<UpdateUserAccountOutputParameters>(Formatters);

                            // A server-side rejection of the update arrives here as _Error on a
                            // 2xx reply, not as a failed status code, so ErrorHandler is not asked
                            // about retrying it.
                            if (outParams._Error != null)
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

                            break;
                        }
                        else
                        {
                            errorCount++;
                            var errorResponseException = new HttpResponseException(response);

                            if (ErrorHandler != null)
                            {
                                await ErrorHandler(client, errorResponseException, errorCount);
                                continue;
                            }
                            else
                                throw errorResponseException;
                        }
                    }
                }

                if (PostMethodHandler != null) await PostMethodHandler(client, "UpdateUserAccount");
            }
            catch (Exception exc)
            {
                outParams = new UpdateUserAccountOutputParameters();

                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                if (ErrorHandler != null)
                    await ErrorHandler(client, errorException, Int32.MaxValue);

                throw errorException;
            }

            // Returns the account as the server reported it after the update, not the updatedUser
            // object the caller passed in.
            return outParams._ReturnValue_;
        }


        /// <summary>
        /// The wrapper-based form of the account update. It posts to UpdateUserAccount2Async with a
        /// PdbUserConfig2 and returns the PdbUserConfig2 found in the wrapper's Output.
        /// </summary>
        public async Task<PdbUserConfig2> UpdateUserAccount2Async(string userGUID, PdbUserConfig2 updatedUser, string newPassword)
        {
            // The body has the same three fields as the older update, but updatedUser is the
            // PdbUserConfig2 type.
            var inParams = new UpdateUserAccount2AsyncInputParameters
            {
                userGUID = userGUID,
                updatedUser = updatedUser,
                newPassword = newPassword
            };

            var client = GetHttpClient();
            Exception errorException = null;
            var outParams = new OutputWrapper<PdbUserConfig2>();

            try
            {
                if (PreMethodHandler != null) await PreMethodHandler(client, "UpdateUserAccount2Async");
                var fullAddress = BaseAddress.Append("PdbSync/UpdateUserAccount2Async");
                Int32 errorCount = 0;

                while (true)
                {
                    HttpResponseMessage response;

                    try
                    {
                        response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException exc)
                    {
                        throw new System.TimeoutException("Timed out waiting for web API to respond!", exc);
                    }

                    using (response)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // Deserialized with the same generic wrapper type used by
                            // GetUserDetail2Async and CreateUserAccount2Async.
                            outParams = await response.Content.ReadAsAsync<OutputWrapper<PdbUserConfig2>>(Formatters);

                            if (outParams.Error != null)
                                throw new Exception(outParams.Error["Message"], new RemoteException(outParams.Error));

                            break;
                        }
                        else
                        {
                            errorCount++;
                            var errorResponseException = new HttpResponseException(response);

                            if (ErrorHandler != null)
                            {
                                await ErrorHandler(client, errorResponseException, errorCount);
                                continue;
                            }
                            else
                                throw errorResponseException;
                        }
                    }
                }

                if (PostMethodHandler != null) await PostMethodHandler(client, "UpdateUserAccount2Async");
            }
            catch (Exception exc)
            {
                // The wrapper's Output is cleared before the exception is rethrown below.
                outParams.Output = null;

                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                if (ErrorHandler != null)
                    await ErrorHandler(client, errorException, Int32.MaxValue);

                throw errorException;
            }

            // Returns the Output of the wrapper read from the error-free reply.
            return outParams.Output;
        }

        /// <summary>
        /// Blocks until SetUserPasswordAsync finishes. It has no result, so finishing without an
        /// exception is the only sign that the password was accepted.
        /// </summary>
        public void SetUserPassword(string userGUID, string password)
        {
            SetUserPasswordAsync(userGUID, password).WaitAndUnwrapException();
        }

        /// <summary>
        /// Posts userGUID and password to SetUserPassword. The reply is read only so its _Error can
        /// be checked; nothing from it is returned.
        /// </summary>
        public async Task SetUserPasswordAsync(string userGUID, string password)
        {
            var inParams = new SetUserPasswordInputParameters
            {
                userGUID = userGUID,
                password = password
            };

            // The client is taken outside both try blocks, matching the other methods, so the
            // outer finally always releases it.
            var client = GetHttpClient();
            Exception errorException = null;

            try
            {
                // Declared inside the outer try, since no value from it is needed after the try
                // blocks end.
                var outParams = new SetUserPasswordOutputParameters();

                // The inner try catches every failure into errorException, so the outer try exists
                // only to pair the client release with its finally block.
                try
                {
                    if (PreMethodHandler != null) await PreMethodHandler(client, "SetUserPassword");
                    var fullAddress = BaseAddress.Append("PdbSync/SetUserPassword");
                    Int32 errorCount = 0;

                    while (true)
                    {
                        HttpResponseMessage response;

                        try
                        {
                            response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
                        }
                        catch (System.Threading.Tasks.TaskCanceledException exc)
                        {
                            throw new System.TimeoutException("Timed out waiting for web API to respond!", exc);
                        }

                        using (response)
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                // The body is still deserialized, because _Error inside it is how
                                // the server reports a rejected password change on a 2xx reply.
                                outParams = await response.Content.ReadAsAsync<SetUserPasswordOutputParameters>(Formatters);

                                if (outParams._Error != null)
                                    throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

                                break;
                            }
                            else
                            {
                                errorCount++;
                                var errorResponseException = new HttpResponseException(response);

                                if (ErrorHandler != null)
                                {
                                    await ErrorHandler(client, errorResponseException, errorCount);
                                    // A retry sends the same password again in the same body
                                    // object.
                                    continue;
                                }
                                else
                                    throw errorResponseException;
                            }
                        }
                    }

                    if (PostMethodHandler != null) await PostMethodHandler(client, "SetUserPassword");
                }
                catch (Exception exc)
                {
                    outParams = new SetUserPasswordOutputParameters();

                    errorException = exc;
                }
            }
            finally
            {
                // Releases the client after the inner catch has stored any failure, so release
                // happens before the final report.
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                if (ErrorHandler != null)
                    await ErrorHandler(client, errorException, Int32.MaxValue);

                // When no error was captured, the method simply completes after this block.
                throw errorException;
            }
        }


        /// <summary>
        /// Blocks until CreateUserAccountAsync finishes and returns the created account
        /// configuration.
        /// </summary>
        public PdbUserConfig CreateUserAccount(PdbUserConfig newUser, string password)
        {
            return CreateUserAccountAsync(newUser, password).WaitAndUnwrapException();
        }

        /// <summary>
        /// Sends the new user's configuration and password to CreateUserAccount and returns the
        /// PdbUserConfig from _ReturnValue_. Unlike the update and delete operations, no userGUID
        /// is sent; the body carries only newUser and password.
        /// </summary>
        public async Task<PdbUserConfig> CreateUserAccountAsync(PdbUserConfig newUser, string password)
        {
            var inParams = new CreateUserAccountInputParameters
            {
                newUser = newUser,
                password = password
            };

            var client = GetHttpClient();
            Exception errorException = null;
            var outParams = new CreateUserAccountOutputParameters();

            try
            {
                if (PreMethodHandler != null) await PreMethodHandler(client, "CreateUserAccount");
                var fullAddress = BaseAddress.Append("PdbSync/CreateUserAccount");
                Int32 errorCount = 0;

                while (true)
                {
                    HttpResponseMessage response;

                    try
                    {
                        // Each retry after a failed status code posts the same new-user data
                        // again.
                        response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException exc)
                    {
                        throw new System.TimeoutException("Timed out waiting for web API to respond!", exc);
                    }

                    using (response)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // The reply is read into CreateUserAccountOutputParameters, whose
                            // _ReturnValue_ is the account the server sends back.
                            outParams = await response.Content.ReadAsAsync<CreateUserAccountOutputParameters>(Formatters);

                            if (outParams._Error != null)
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

                            break;
                        }
                        else
                        {
                            errorCount++;
                            var errorResponseException = new HttpResponseException(response);

                            if (ErrorHandler != null)
                            {
                                await ErrorHandler(client, errorResponseException, errorCount);
                                continue;
                            }
                            else
                                throw errorResponseException;
                        }
                    }
                }

                if (PostMethodHandler != null) await PostMethodHandler(client, "CreateUserAccount");
            }
            catch (Exception exc)
            {
                outParams = new CreateUserAccountOutputParameters();

                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                if (ErrorHandler != null)
                    await ErrorHandler(client, errorException, Int32.MaxValue);

                throw errorException;
            }

            // Returns the server's version of the account, which is a different object from the
            // newUser the caller passed in.
            return outParams._ReturnValue_;
        }


        /// <summary>
        /// The wrapper-based form of account creation. It posts a PdbUserConfig2 and password to
        /// CreateUserAccount2Async and returns the PdbUserConfig2 from the wrapper's Output.
        /// </summary>
        public async Task<PdbUserConfig2> CreateUserAccount2Async(PdbUserConfig2 newUser, string password)
        {
            var inParams = new CreateUserAccount2AsyncInputParameters
            {
                newUser = newUser,
                password = password
            };

            var client = GetHttpClient();
            Exception errorException = null;
            var outParams = new OutputWrapper<PdbUserConfig2>();

            try
            {
                // The hook name carries the Async suffix, as with the other wrapper operations.
                if (PreMethodHandler != null) await PreMethodHandler(client, "CreateUserAccount2Async");
                var fullAddress = BaseAddress.Append("PdbSync/CreateUserAccount2Async");
                Int32 errorCount = 0;

                while (true)
                {
                    HttpResponseMessage response;

                    try
                    {
                        response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException exc)
                    {
                        throw new System.TimeoutException("Timed out waiting for web API to respond!", exc);
                    }

                    using (response)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // Read as the same OutputWrapper<PdbUserConfig2> used by the other
                            // version-2 account operations.
                            outParams = await response.Content.ReadAsAsync<OutputWrapper<PdbUserConfig2>>(Formatters);

                            if (outParams.Error != null)
                                throw new Exception(outParams.Error["Message"], new RemoteException(outParams.Error));

                            break;
                        }
                        else
                        {
                            errorCount++;
                            var errorResponseException = new HttpResponseException(response);

                            if (ErrorHandler != null)
                            {
                                await ErrorHandler(client, errorResponseException, errorCount);
                                continue;
                            }
                            else
                                throw errorResponseException;
                        }
                    }
                }

                if (PostMethodHandler != null) await PostMethodHandler(client, "CreateUserAccount2Async");
            }
            catch (Exception exc)
            {
                // Only Output is reset; the method still throws below.
                outParams.Output = null;

                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                if (ErrorHandler != null)
                    await ErrorHandler(client, errorException, Int32.MaxValue);

                throw errorException;
            }

            return outParams.Output;
        }

        /// <summary>
        /// Blocks until DeleteUserAccountAsync finishes and returns its bool.
        /// </summary>
        public bool DeleteUserAccount(string userGUID)
        {
            return DeleteUserAccountAsync(userGUID).WaitAndUnwrapException();
        }

        /// <summary>
        /// Posts userGUID to DeleteUserAccount and returns the bool the server put in
        /// _ReturnValue_. A failed call throws; it never turns an error into false.
        /// </summary>
        public async Task<bool> DeleteUserAccountAsync(string userGUID)
        {
            // The GUID is the only field sent; it is not checked for null or format here.
            var inParams = new DeleteUserAccountInputParameters { userGUID = userGUID };

            var client = GetHttpClient();
            Exception errorException = null;
            var outParams = new DeleteUserAccountOutputParameters();

            try
            {
                if (PreMethodHandler != null) await PreMethodHandler(client, "DeleteUserAccount");
                var fullAddress = BaseAddress.Append("PdbSync/DeleteUserAccount");
                Int32 errorCount = 0;

                while (true)
                {
                    HttpResponseMessage response;

                    try
                    {
                        response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException exc)
                    {
                        throw new System.TimeoutException("Timed out waiting for web API to respond!", exc);
                    }

                    using (response)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // The reply is read into DeleteUserAccountOutputParameters, whose
                            // _ReturnValue_ carries the bool.
                            outParams = await response.Content.ReadAsAsync<DeleteUserAccountOutputParameters>(Formatters);

                            if (outParams._Error != null)
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

                            break;
                        }
                        else
                        {
                            errorCount++;
                            var errorResponseException = new HttpResponseException(response);

                            if (ErrorHandler != null)
                            {
                                await ErrorHandler(client, errorResponseException, errorCount);
                                continue;
                            }
                            else
                                throw errorResponseException;
                        }
                    }
                }

                if (PostMethodHandler != null) await PostMethodHandler(client, "DeleteUserAccount");
            }
            catch (Exception exc)
            {
                outParams = new DeleteUserAccountOutputParameters();

                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                if (ErrorHandler != null)
                    await ErrorHandler(client, errorException, Int32.MaxValue);

                throw errorException;
            }

            // True or false comes only from the server's body. Transport, status and remote errors
            // end in an exception before this line.
            return outParams._ReturnValue_;
        }

        /// <summary>
        /// Blocks until RestoreUserAccountAsync finishes and returns its bool.
        /// </summary>
        public bool RestoreUserAccount(string userGUID)
        {
            return RestoreUserAccountAsync(userGUID).WaitAndUnwrapException();
        }

        /// <summary>
        /// Posts userGUID to RestoreUserAccount and returns the server's bool from _ReturnValue_.
        /// Its request and reply handling mirror DeleteUserAccountAsync, with only the types and
        /// operation name changed.
        /// </summary>
        public async Task<bool> RestoreUserAccountAsync(string userGUID)
        {
            var inParams = new RestoreUserAccountInputParameters { userGUID = userGUID };

            var client = GetHttpClient();
            Exception errorException = null;
            var outParams = new RestoreUserAccountOutputParameters();

            try
            {
                if (PreMethodHandler != null) await PreMethodHandler(client, "RestoreUserAccount");
                var fullAddress = BaseAddress.Append("PdbSync/RestoreUserAccount");
                Int32 errorCount = 0;

                while (true)
                {
                    HttpResponseMessage response;

                    try
                    {
                        response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException exc)
                    {
                        throw new System.TimeoutException("Timed out waiting for web API to respond!", exc);
                    }

                    using (response)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // The reply is read into RestoreUserAccountOutputParameters, whose
                            // _ReturnValue_ carries the bool.
                            outParams = await response.Content.ReadAsAsync<RestoreUserAccountOutputParameters>(Formatters);

                            if (outParams._Error != null)
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

                            break;
                        }
                        else
                        {
                            errorCount++;
                            var errorResponseException = new HttpResponseException(response);

                            if (ErrorHandler != null)
                            {
                                await ErrorHandler(client, errorResponseException, errorCount);
                                continue;
                            }
                            else
                                throw errorResponseException;
                        }
                    }
                }

                if (PostMethodHandler != null) await PostMethodHandler(client, "RestoreUserAccount");
            }
            catch (Exception exc)
            {
                outParams = new RestoreUserAccountOutputParameters();

                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                if (ErrorHandler != null)
                    await ErrorHandler(client, errorException, Int32.MaxValue);

                throw errorException;
            }

            // As with the delete call, false can only come from the server's reply, never from a
            // failure on this side.
            return outParams._ReturnValue_;
        }

        /// <summary>
        /// Blocks until ReportSyncStartedAsync finishes and returns the long the server sent.
        /// </summary>
        public long ReportSyncStarted(string mainAppVersion, string syncClientVersion, string[] selectedRegions)
        {
            return ReportSyncStartedAsync(mainAppVersion, syncClientVersion, selectedRegions).WaitAndUnwrapException();
        }

        /// <summary>
        /// Posts the two version strings and the selected regions to ReportSyncStarted and returns
        /// the long found in _ReturnValue_.
        /// </summary>
        public async Task<long> ReportSyncStartedAsync(string mainAppVersion, string syncClientVersion, string[] selectedRegions)
        {
            // selectedRegions is sent as given; a null or empty array is serialized as it is,
            // without any check on this side.
            var inParams = new ReportSyncStartedInputParameters
            {
                mainAppVersion = mainAppVersion,
                syncClientVersion = syncClientVersion,
                selectedRegions = selectedRegions
            };

            var client = GetHttpClient();
            Exception errorException = null;
            var outParams = new ReportSyncStartedOutputParameters();

            try
            {
                if (PreMethodHandler != null) await PreMethodHandler(client, "ReportSyncStarted");
                var fullAddress = BaseAddress.Append("PdbSync/ReportSyncStarted");
                Int32 errorCount = 0;

                while (true)
                {
                    HttpResponseMessage response;

                    try
                    {
                        response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException exc)
                    {
                        throw new System.TimeoutException("Timed out waiting for web API to respond!", exc);
                    }

                    using (response)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // The long result is read from
                            // ReportSyncStartedOutputParameters._ReturnValue_.
                            outParams = await response.Content.ReadAsAsync<ReportSyncStartedOutputParameters>(Formatters);

                            if (outParams._Error != null)
                                throw new Exception(outParams._Error["Message"], new RemoteException(outParams._Error));

                            break;
                        }
                        else
                        {
                            errorCount++;
                            var errorResponseException = new HttpResponseException(response);

                            if (ErrorHandler != null)
                            {
                                await ErrorHandler(client, errorResponseException, errorCount);
                                continue;
                            }
                            else
                                throw errorResponseException;
                        }
                    }
                }

                if (PostMethodHandler != null) await PostMethodHandler(client, "ReportSyncStarted");
            }
            catch (Exception exc)
            {
                outParams = new ReportSyncStartedOutputParameters();

                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                if (ErrorHandler != null)
                    await ErrorHandler(client, errorException, Int32.MaxValue);

                throw errorException;
            }

            // Returns the server's long unchanged.
            return outParams._ReturnValue_;
        }


        /// <summary>
        /// Extends ReportSyncStartedAsync with sqlEngineVersion and osUser. It posts to
        /// ReportSyncStarted2Async and reads the long from an OutputWrapper&lt;Int64&gt;.
        /// </summary>
        public async Task<long> ReportSyncStarted2Async(string mainAppVersion, string syncClientVersion, string[] selectedRegions, string sqlEngineVersion, string osUser)
        {
            // All five values go into one body object that is reused on every retry.
            var inParams = new ReportSyncStarted2AsyncInputParameters
            {
                mainAppVersion = mainAppVersion,
                syncClientVersion = syncClientVersion,
                selectedRegions = selectedRegions,
                sqlEngineVersion = sqlEngineVersion,
                osUser = osUser
            };

            var client = GetHttpClient();
            Exception errorException = null;
            // The wrapper holds a value type, so its Output reads 0 until a reply has been
            // deserialized.
            var outParams = new OutputWrapper<Int64>();

            try
            {
                if (PreMethodHandler != null) await PreMethodHandler(client, "ReportSyncStarted2Async");
                var fullAddress = BaseAddress.Append("PdbSync/ReportSyncStarted2Async");
                Int32 errorCount = 0;

                while (true)
                {
                    HttpResponseMessage response;

                    try
                    {
                        response = await client.PostAsync(fullAddress, inParams, Formatters[0]);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException exc)
                    {
                        throw new System.TimeoutException("Timed out waiting for web API to respond!", exc);
                    }

                    using (response)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // The same generic wrapper as the account operations, here with a long
                            // payload.
                            outParams = await response.Content.ReadAsAsync<OutputWrapper<Int64>>(Formatters);

                            if (outParams.Error != null)
                                throw new Exception(outParams.Error["Message"], new RemoteException(outParams.Error));

                            break;
                        }
                        else
                        {
                            errorCount++;
                            var errorResponseException = new HttpResponseException(response);

                            if (ErrorHandler != null)
                            {
                                await ErrorHandler(client, errorResponseException, errorCount);
                                continue;
                            }
                            else
                                throw errorResponseException;
                        }
                    }
                }

                if (PostMethodHandler != null) await PostMethodHandler(client, "ReportSyncStarted2Async");
            }
            catch (Exception exc)
            {
                // default(Int64) is 0, so the wrapper holds 0 before the exception below is
                // rethrown.
                outParams.Output = default(Int64);

                errorException = exc;
            }
            finally
            {
                ReleaseHttpClient(client);
            }

            if (errorException != null)
            {
                if (ErrorHandler != null)
                    await ErrorHandler(client, errorException, Int32.MaxValue);

                throw errorException;
            }

            // Returns the long from the error-free reply; 0 here can only come from the server.
            return outParams.Output;
        }


        /// <summary>
        /// Blocks until ReportSyncEndedAsync finishes, passing all four values through unchanged.
        /// It returns nothing, so any failure shows up only as an exception from this wait.
        /// </summary>
        public void ReportSyncEnded(long syncID, string errorMessage, long bytesPushed, long bytesPulled)
        {
            ReportSyncEndedAsync(syncID, errorMessage, bytesPushed, bytesPulled).WaitAndUnwrapException();
        }
    }
}
