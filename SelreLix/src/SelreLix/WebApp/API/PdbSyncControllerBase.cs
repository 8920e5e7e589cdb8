/*
 * Serves a sync service over HTTP: each action forwards its inputs to one IPdbSyncRemotable built
 * in the constructor and packs the result into a response object. Every action follows the same
 * sequence: await the pre-hook, call the implementation, await the post-hook, then map the
 * outcome. A SecurityException becomes a 401; any other exception goes to ErrorHandler, which the
 * constructor points at HandleException, and the resulting ExceptionInfo travels inside a 200
 * response. The post-hook schedules a kick of the background task engine and a log flush five
 * seconds later, without the response waiting for them. Dispose releases the implementation once
 * and clears the field.
 */
using System;
using System.ServiceModel;
using System.Net.Security;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;

using log4net;
using CmnGeneral;
using CmnWebAPI;
using CmnDatabaseExt;

using SelreLix;
using PdbDataModel;

namespace SelreLix.WebApp.API
{
    /*
    * PdbSyncController is an ASP.NET web controller
    * but it works just like a standard WCF service 
    */
    public class PdbSyncControllerBase : PdbControllerBase, IDisposable
    {
        /// <summary>
        /// Static logger shared by all instances. GetCurrentMethod inside a static field
        /// initializer returns this class's static initializer, so the logger is named after
        /// PdbSyncControllerBase even when a derived controller is running.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Implementation that every action calls. It is protected so derived controllers can reach
        /// it. Dispose(true) sets it to null, and any action called after that would dereference
        /// null inside its try block.
        /// </summary>
        protected IPdbSyncRemotable m_Impl;
        /// <summary>
        /// Runs once per controller instance, and so typically once per request under ASP.NET
        /// Core's controller activation. It creates a fresh PdbSyncRemote and installs the error,
        /// pre and post hooks that the base class exposes and every action invokes.
        /// </summary>
        public PdbSyncControllerBase()
        {
            // The client address is passed as a delegate rather than a string. The request is
            // therefore read only when the implementation invokes it during an action, not here
            // while the controller is still being constructed.
            var impl = new PdbSyncRemote(
                () => Request.HttpContext.Connection.RemoteIpAddress.ToString()
            );
            // The concrete instance is also kept in the local impl. The post-hook closure below
            // reaches BackgroundTaskEngine through that local, not through m_Impl.
            m_Impl = impl;

            /// This is a hook for the base class to process any exceptions generate by
            /// methods called through this controller class.
            this.ErrorHandler = HandleException;


            /// This is a hook for the base class to execute code before any method is called
            /// through the controller.
            this.PreMethodHandler = delegate (string methodName)
            {
                // methodName is the literal route name that each action passes in. For example,
                // "GetLimits" yields the log line Starting method "GetLimits".
                log.DebugFormat("Starting method \"{0}\"", methodName);
                // Copies the ASP.NET Core request user onto Thread.CurrentPrincipal before the
                // implementation call. Code that reads the thread principal then sees this
                // request's caller. Because the hook runs inside each action's try block, a
                // SecurityException raised here is also answered with 401.
                Thread.CurrentPrincipal = User;
                // Returns an already completed task, so the await in each action finishes at once
                // and adds no delay.
                return Task.CompletedTask;
            };

            /// This is a hook for the base class to execute code after every method is called
            /// through this controller.
            this.PostMethodHandler = delegate (string name)
            {
                // after the task completes, wait 5 seconds and then kick the background task engine.
                // We use the delay here so that it has time to update its NextTime field
                // before the kick occurs.
                Task.Delay(5000).ContinueWith((delayTask) =>
                {
                    // This runs on a thread-pool continuation about 5000 ms after the action's
                    // implementation call returned. The continuation task is discarded, so the
                    // HTTP response is not held back, and any exception thrown here never reaches
                    // the client. Each successful action schedules its own kick, so three calls
                    // one second apart produce three kicks, at roughly 5, 6 and 7 seconds.
                    impl.BackgroundTaskEngine.Kick();
                    // Runs in the same delayed step right after the kick. Log entries written
                    // during the action are therefore flushed about five seconds after the action
                    // returned, not when the response is sent.
                    DbLogAppender.FlushLog();
                });

                // Logged as soon as the hook runs, right after the implementation returned, not
                // when the delayed kick fires. A failed call never reaches the post-hook, so it
                // logs no completion line and schedules no kick.
                log.DebugFormat("Method complete");
                // As with the pre-hook, this completed task makes the action's await return at
                // once, so the 5000 ms delay never reaches the caller.
                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// Finalizer path. It passes false, so it never touches m_Impl; only an explicit Dispose()
        /// releases the implementation.
        /// </summary>
        ~PdbSyncControllerBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose of the object. This calls into the object implementation to dispose and
        /// release it.
        /// </summary>
        /// <param name="disposing">True to dispose any referenced objects.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Both conditions must hold. A finalizer call (disposing false) skips the release, and
            // a second Dispose() finds m_Impl already null and does nothing, so the implementation
            // is disposed at most once through this method.
            if (disposing && m_Impl != null)
            {
                // Hands cleanup to the implementation; what it releases is decided there, not in
                // the controller.
                m_Impl.Dispose();
                // Clearing the field is what makes a repeated Dispose a no-op at the null check
                // above.
                m_Impl = null;
            }
        }

        #region IDisposable events
        /// <summary>
        /// Dispose the controller directly. This method calls the Dispose method to do the work.
        /// </summary>
        public void Dispose()
        {
            // Releases the implementation first. GC.SuppressFinalize then keeps the finalizer from
            // running later for an object that is already cleaned up.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion


        /// <summary>
        /// Target of ErrorHandler. It writes the exception to this class's logger through
        /// DebugHelp.StdException, then lets PdbControllerBase.DefaultErrorHandler build the
        /// ExceptionInfo that each action places in its response. It is not reached for
        /// SecurityException, which the actions turn into 401 before this point.
        /// </summary>
        protected Task<ExceptionInfo> HandleException(Exception ex)
        {
            DebugHelp.StdException(log, ex);
            return PdbControllerBase.DefaultErrorHandler(ex);
        }


        /// <summary>
        /// Answers both GET and POST and takes no input. The response has no return field, so a
        /// null _Error is the only sign that the implementation's TestConnection returned without
        /// throwing.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("TestConnection")]
        public async Task<ActionResult> TestConnection()
        {
            // Created up front because there is no return value to assign. On success it is sent
            // as is with _Error cleared, and on failure the catch replaces it with a fresh
            // instance.
            TestConnectionOutputParameters outParams = new TestConnectionOutputParameters();
            Exception ex = null;
            try
            {
                // The pre-hook sits inside the try, so any exception it throws follows the same
                // path as one from the implementation.
                if (PreMethodHandler != null) { await PreMethodHandler("TestConnection"); }
                m_Impl.TestConnection();
                // Reached only when TestConnection returned normally. If it throws, the post-hook
                // and its delayed kick are skipped.
                if (PostMethodHandler != null) { await PostMethodHandler("TestConnection"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new TestConnectionOutputParameters(); ex = e; }

            // A SecurityException has already returned Unauthorized, so only other exceptions get
            // here. The error is carried in the 200 body, not in the HTTP status code.
            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST with no input. This is a command with no result, so the client learns the
        /// outcome only from _Error in a 200 reply, or from a 401.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("UpdateStoredProcedures")]
        public async Task<ActionResult> UpdateStoredProcedures()
        {
            UpdateStoredProceduresOutputParameters outParams = new UpdateStoredProceduresOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("UpdateStoredProcedures"); }
                // Called synchronously on the request thread; only the two hooks are awaited in
                // this action.
                m_Impl.UpdateStoredProcedures();
                if (PostMethodHandler != null) { await PostMethodHandler("UpdateStoredProcedures"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new UpdateStoredProceduresOutputParameters(); ex = e; }

            // Same mapping as every action: null _Error on success, the ExceptionInfo built by
            // HandleException on failure.
            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST. Returns both a value and the task ID that the implementation writes through
        /// its out parameter, taken directly into outParams.taskID.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("CheckForRemoteChanges")]
        public async Task<ActionResult> CheckForRemoteChanges()
        {
            CheckForRemoteChangesOutputParameters outParams = new CheckForRemoteChangesOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("CheckForRemoteChanges"); }
                // The out argument writes straight into the response field. If the implementation
                // throws after setting taskID, the catch replaces outParams, so neither a partial
                // task ID nor a return value is sent.
                outParams._ReturnValue_ = m_Impl.CheckForRemoteChanges(out outParams.taskID);
                if (PostMethodHandler != null) { await PostMethodHandler("CheckForRemoteChanges"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new CheckForRemoteChangesOutputParameters(); ex = e; }

            // On failure, _ReturnValue_ and taskID hold only what a freshly constructed
            // CheckForRemoteChangesOutputParameters holds, so clients must test _Error first.
            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST. Returns the implementation's version requirements in _ReturnValue_.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetVersionRequirements")]
        public async Task<ActionResult> GetVersionRequirements()
        {
            // Declared without new, yet a field is assigned below, so this type must be a value
            // type. It becomes fully assigned only once _Error is also set on either branch before
            // it is returned.
            GetVersionRequirementsOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetVersionRequirements"); }
                // The return value is stored before the post-hook runs. If the hook throws, the
                // catch discards it along with the rest of outParams.
                outParams._ReturnValue_ = m_Impl.GetVersionRequirements();
                if (PostMethodHandler != null) { await PostMethodHandler("GetVersionRequirements"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetVersionRequirementsOutputParameters(); ex = e; }

            // Either branch completes the struct: success sets _Error to null, failure sets it to
            // HandleException's result on a fresh value.
            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only, because it needs an input body. It forwards inParams.requirements to the
        /// implementation and returns only an error field.
        /// </summary>
        [HttpPost]
        [Route("SetVersionRequirements")]
        public async Task<ActionResult> SetVersionRequirements(
             SetVersionRequirementsInputParameters inParams
        )
        {
            SetVersionRequirementsOutputParameters outParams = new SetVersionRequirementsOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("SetVersionRequirements"); }
                // If binding left inParams null, this access throws NullReferenceException inside
                // the try. The client then gets a 200 with _Error filled in, not a 400.
                m_Impl.SetVersionRequirements(inParams.requirements);
                if (PostMethodHandler != null) { await PostMethodHandler("SetVersionRequirements"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new SetVersionRequirementsOutputParameters(); ex = e; }

            // A failed update gives a reply shaped like a successful one, apart from the non-null
            // _Error.
            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It differs from SetVersionRequirements by awaiting the implementation's async
        /// variant and passing inParams.cert along with the requirements.
        /// </summary>
        [HttpPost]
        [Route("SetVersionRequirements2Async")]
        public async Task<ActionResult> SetVersionRequirements2Async(
             SetVersionRequirements2AsyncInputParameters inParams
        )
        {
            // No output object here. The implementation returns no value, so the reply body is
            // just the error information.
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("SetVersionRequirements2Async"); }
                // This is the awaited implementation call. Exceptions surface at the await and are
                // caught below like those from the synchronous variants.
                await m_Impl.SetVersionRequirements2Async(inParams.requirements, inParams.cert);
                if (PostMethodHandler != null) { await PostMethodHandler("SetVersionRequirements2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { ex = e; }

            // The ExceptionInfo itself is the response body. It is null on success, unlike the
            // wrapper objects used by actions that return data.
            ExceptionInfo errorInfo;
            if (ex != null) { errorInfo = await ErrorHandler(ex); }
            else { errorInfo = null; }
            // The client receives Ok with either null or the ExceptionInfo, and never a field
            // named _Error.
            return Ok(errorInfo);
        }


        /// <summary>
        /// GET or POST with no input. Returns the implementation's usage report in _ReturnValue_.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetVersionUsageReport")]
        public async Task<ActionResult> GetVersionUsageReport()
        {
            // This is a value type filled field by field, like GetVersionRequirements. The catch
            // swaps in a fresh value, so a report is never mixed with an error.
            GetVersionUsageReportOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetVersionUsageReport"); }
                // The report is produced synchronously before the post-hook runs.
                outParams._ReturnValue_ = m_Impl.GetVersionUsageReport();
                if (PostMethodHandler != null) { await PostMethodHandler("GetVersionUsageReport"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetVersionUsageReportOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST with no input. Returns the implementation's GetLimits result in
        /// _ReturnValue_.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetLimits")]
        public async Task<ActionResult> GetLimits()
        {
            GetLimitsOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetLimits"); }
                // If this throws, the limits are dropped and the reply carries a fresh output
                // value with only _Error meaningful.
                outParams._ReturnValue_ = m_Impl.GetLimits();
                if (PostMethodHandler != null) { await PostMethodHandler("GetLimits"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetLimitsOutputParameters(); ex = e; }

            // Failure is reported in the 200 body; 401 is reserved for SecurityException.
            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST with no input. Returns GetLoginInfo's result. The pre-hook has already
        /// placed the request user on Thread.CurrentPrincipal, where implementation code reading
        /// the thread principal can see it.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetLoginInfo")]
        public async Task<ActionResult> GetLoginInfo()
        {
            GetLoginInfoOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetLoginInfo"); }
                // This call takes no arguments, so anything user-specific must come from the
                // thread principal set by the pre-hook or from the implementation's own state.
                outParams._ReturnValue_ = m_Impl.GetLoginInfo();
                if (PostMethodHandler != null) { await PostMethodHandler("GetLoginInfo"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetLoginInfoOutputParameters(); ex = e; }

            // As elsewhere, a SecurityException here would have produced 401 instead of this error
            // field.
            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It sends userName and password to the implementation and returns its result
        /// plus the masterConnection that the implementation writes through an out parameter.
        /// </summary>
        [HttpPost]
        [Route("GetLoginClaims")]
        public async Task<ActionResult> GetLoginClaims(
             GetLoginClaimsInputParameters inParams
        )
        {
            // Initialised with new because masterConnection is filled through an out argument.
            // That needs an assignable field on a definitely assigned variable.
            GetLoginClaimsOutputParameters outParams = new GetLoginClaimsOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetLoginClaims"); }
                // The out argument writes straight into outParams.masterConnection. A throw after
                // that write is still safe to report, since the catch replaces the whole object.
                outParams._ReturnValue_ = m_Impl.GetLoginClaims(inParams.userName, inParams.password, out outParams.masterConnection);
                if (PostMethodHandler != null) { await PostMethodHandler("GetLoginClaims"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetLoginClaimsOutputParameters(); ex = e; }

            // On any failure other than a SecurityException, the returned object carries neither
            // claims nor a connection from this call, only _Error.
            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST with no input. Returns the implementation's GetActiveClaims result.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetActiveClaims")]
        public async Task<ActionResult> GetActiveClaims()
        {
            GetActiveClaimsOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetActiveClaims"); }
                // The implementation receives no caller details from this action; the request user
                // reaches it only through the principal set in the pre-hook.
                outParams._ReturnValue_ = m_Impl.GetActiveClaims();
                if (PostMethodHandler != null) { await PostMethodHandler("GetActiveClaims"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetActiveClaimsOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST with no input. Returns the implementation's database configuration in
        /// _ReturnValue_.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetDatabaseConfiguration")]
        public async Task<ActionResult> GetDatabaseConfiguration()
        {
            GetDatabaseConfigurationOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetDatabaseConfiguration"); }
                // Read synchronously. GetDatabaseConfiguration2Async below is the awaited variant,
                // which takes global and local value objects instead.
                outParams._ReturnValue_ = m_Impl.GetDatabaseConfiguration();
                if (PostMethodHandler != null) { await PostMethodHandler("GetDatabaseConfiguration"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetDatabaseConfigurationOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST with no input. All three results come back through out parameters written
        /// into allowedRetrievalRegions, dbConfig and masterName.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetRegionConfiguration")]
        public async Task<ActionResult> GetRegionConfiguration()
        {
            // Initialised up front because the implementation fills three of its fields through
            // out arguments rather than a return value.
            GetRegionConfigurationOutputParameters outParams = new GetRegionConfigurationOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetRegionConfiguration"); }
                // The three out fields are written in the order the implementation assigns them. A
                // throw discards all of them, because the catch replaces outParams.
                m_Impl.GetRegionConfiguration(out outParams.allowedRetrievalRegions, out outParams.dbConfig, out outParams.masterName);
                if (PostMethodHandler != null) { await PostMethodHandler("GetRegionConfiguration"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetRegionConfigurationOutputParameters(); ex = e; }

            // After a failure, the three region and configuration fields come from a fresh object,
            // not from this call.
            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It forwards inParams.dbConfig and returns only an error field.
        /// </summary>
        [HttpPost]
        [Route("SetDatabaseConfiguration")]
        public async Task<ActionResult> SetDatabaseConfiguration(
             SetDatabaseConfigurationInputParameters inParams
        )
        {
            SetDatabaseConfigurationOutputParameters outParams = new SetDatabaseConfigurationOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("SetDatabaseConfiguration"); }
                // The configuration is applied synchronously. A success reply means only that the
                // call returned; the post-hook's background kick comes about five seconds later.
                m_Impl.SetDatabaseConfiguration(inParams.dbConfig);
                if (PostMethodHandler != null) { await PostMethodHandler("SetDatabaseConfiguration"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new SetDatabaseConfigurationOutputParameters(); ex = e; }

            // Errors come back as a 200 with _Error set.
            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }

        /// <summary>
        /// POST only. It awaits the implementation with inParams.globalValues and
        /// inParams.localValues and returns its DatabaseCfgValues inside an OutputWrapper.
        /// </summary>
        [HttpPost]
        [Route("GetDatabaseConfiguration2Async")]
        public async Task<ActionResult> GetDatabaseConfiguration2Async(
             GetDatabaseConfiguration2AsyncInputParameters inParams
        )
        {
            // OutputWrapper is the generic reply used by the async variants. Its fields are Output
            // and Error, not _ReturnValue_ and _Error, so clients parse these routes differently.
            OutputWrapper<DatabaseCfgValues> outParams = new OutputWrapper<DatabaseCfgValues>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetDatabaseConfiguration2Async"); }
                // The awaited result goes into Output. If the await throws, the wrapper is
                // replaced and Output holds only what a new wrapper holds.
                outParams.Output = await m_Impl.GetDatabaseConfiguration2Async(inParams.globalValues, inParams.localValues);
                if (PostMethodHandler != null) { await PostMethodHandler("GetDatabaseConfiguration2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<DatabaseCfgValues>(); ex = e; }

            // Error mirrors the _Error handling of the older routes: null on success,
            // HandleException's ExceptionInfo on failure.
            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }

        /// <summary>
        /// POST only. It applies global and local configuration values through the awaited
        /// implementation and returns the bare ExceptionInfo, null on success.
        /// </summary>
        [HttpPost]
        [Route("SetDatabaseConfiguration2Async")]
        public async Task<ActionResult> SetDatabaseConfiguration2Async(
             SetDatabaseConfiguration2AsyncInputParameters inParams
        )
        {
            // No output object, since the implementation returns nothing; the reply is just error
            // information.
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("SetDatabaseConfiguration2Async"); }
                await m_Impl.SetDatabaseConfiguration2Async(inParams.globalValues, inParams.localValues);
                if (PostMethodHandler != null) { await PostMethodHandler("SetDatabaseConfiguration2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { ex = e; }

            // The body is null after a successful call, or the ExceptionInfo after a failure.
            ExceptionInfo errorInfo;
            if (ex != null) { errorInfo = await ErrorHandler(ex); }
            else { errorInfo = null; }
            return Ok(errorInfo);
        }


        /// <summary>
        /// GET or POST with no input. Returns databaseID, dataSetID and publicKey, all through out
        /// parameters.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetDatabaseInfo")]
        public async Task<ActionResult> GetDatabaseInfo()
        {
            GetDatabaseInfoOutputParameters outParams = new GetDatabaseInfoOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetDatabaseInfo"); }
                // Three out arguments fill the response fields directly. GetDatabaseInfo2 below
                // returns these three and five more.
                m_Impl.GetDatabaseInfo(out outParams.databaseID, out outParams.dataSetID, out outParams.publicKey);
                if (PostMethodHandler != null) { await PostMethodHandler("GetDatabaseInfo"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetDatabaseInfoOutputParameters(); ex = e; }

            // A failure discards all three fields, because the catch replaced outParams before
            // this point.
            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET only, unlike the synchronous info routes, which also accept POST. Returns a
        /// DatabaseInfo inside an OutputWrapper.
        /// </summary>
        [HttpGet]
        [Route("GetSyncDatabaseInfoAsync")]
        public async Task<ActionResult> GetSyncDatabaseInfoAsync()
        {
            OutputWrapper<DatabaseInfo> outParams = new OutputWrapper<DatabaseInfo>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetSyncDatabaseInfoAsync"); }
                // Awaited implementation call. Its DatabaseInfo is stored in Output only if the
                // await completes without throwing.
                outParams.Output = await m_Impl.GetSyncDatabaseInfoAsync();
                if (PostMethodHandler != null) { await PostMethodHandler("GetSyncDatabaseInfoAsync"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<DatabaseInfo>(); ex = e; }

            // On failure, Output is whatever a fresh OutputWrapper<DatabaseInfo> holds, and Error
            // carries the details.
            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST with no input. It extends GetDatabaseInfo with five more out values:
        /// synchGuid, serverSyncLookupKey, serverSyncRegionLookupKey, lockdownSyncFlag and dbIdent.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetDatabaseInfo2")]
        public async Task<ActionResult> GetDatabaseInfo2()
        {
            GetDatabaseInfo2OutputParameters outParams = new GetDatabaseInfo2OutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetDatabaseInfo2"); }
                // Eight out arguments are written straight into the response fields. The argument
                // order must match the implementation's parameter order exactly, since all eight
                // share one call.
                m_Impl.GetDatabaseInfo2(out outParams.databaseID, out outParams.dataSetID, out outParams.publicKey, out outParams.synchGuid, out outParams.serverSyncLookupKey, out outParams.serverSyncRegionLookupKey, out outParams.lockdownSyncFlag, out outParams.dbIdent);
                if (PostMethodHandler != null) { await PostMethodHandler("GetDatabaseInfo2"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetDatabaseInfo2OutputParameters(); ex = e; }

            // If the call throws, none of the eight values survive; the reply is a fresh object
            // plus _Error.
            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST with no input. Returns the implementation's GetAvailableRegions result.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetAvailableRegions")]
        public async Task<ActionResult> GetAvailableRegions()
        {
            GetAvailableRegionsOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetAvailableRegions"); }
                // The regions are read synchronously and stored before the post-hook. A throw from
                // the hook discards them.
                outParams._ReturnValue_ = m_Impl.GetAvailableRegions();
                if (PostMethodHandler != null) { await PostMethodHandler("GetAvailableRegions"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetAvailableRegionsOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST with no input. Returns the implementation's allowed retrieval regions.
        /// GetRegionConfiguration also returns these, as one of its three out values.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetAllowedRetrievalRegions")]
        public async Task<ActionResult> GetAllowedRetrievalRegions()
        {
            GetAllowedRetrievalRegionsOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetAllowedRetrievalRegions"); }
                // Same synchronous call pattern as the other region routes.
                outParams._ReturnValue_ = m_Impl.GetAllowedRetrievalRegions();
                if (PostMethodHandler != null) { await PostMethodHandler("GetAllowedRetrievalRegions"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetAllowedRetrievalRegionsOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST with no input. Returns the implementation's GetOriginalPublishedRegions
        /// result in _ReturnValue_.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetOriginalPublishedRegions")]
        public async Task<ActionResult> GetOriginalPublishedRegions()
        {
            GetOriginalPublishedRegionsOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetOriginalPublishedRegions"); }
                // No arguments are passed, so the result depends only on the implementation's
                // state and the request principal.
                outParams._ReturnValue_ = m_Impl.GetOriginalPublishedRegions();
                if (PostMethodHandler != null) { await PostMethodHandler("GetOriginalPublishedRegions"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetOriginalPublishedRegionsOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST with no input. Returns the implementation's GetActiveRegions result.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetActiveRegions")]
        public async Task<ActionResult> GetActiveRegions()
        {
            GetActiveRegionsOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetActiveRegions"); }
                // The result is set before the post-hook, which schedules the delayed background
                // kick only on success.
                outParams._ReturnValue_ = m_Impl.GetActiveRegions();
                if (PostMethodHandler != null) { await PostMethodHandler("GetActiveRegions"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetActiveRegionsOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It looks up one setting by inParams.name and returns the implementation's
        /// value.
        /// </summary>
        [HttpPost]
        [Route("GetGlobalSetting")]
        public async Task<ActionResult> GetGlobalSetting(
             GetGlobalSettingInputParameters inParams
        )
        {
            GetGlobalSettingOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetGlobalSetting"); }
                // A null inParams or name is handled by whatever happens inside the try. Any
                // resulting exception other than a SecurityException comes back in _Error.
                outParams._ReturnValue_ = m_Impl.GetGlobalSetting(inParams.name);
                if (PostMethodHandler != null) { await PostMethodHandler("GetGlobalSetting"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetGlobalSettingOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes inParams.selectedRegions and returns the implementation's latest
        /// master package result.
        /// </summary>
        [HttpPost]
        [Route("GetLatestMasterPackage")]
        public async Task<ActionResult> GetLatestMasterPackage(
             GetLatestMasterPackageInputParameters inParams
        )
        {
            GetLatestMasterPackageOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetLatestMasterPackage"); }
                // Synchronous variant. GetLatestMasterPackage2Async takes the same input and
                // returns a MasterPackageInfo inside an OutputWrapper.
                outParams._ReturnValue_ = m_Impl.GetLatestMasterPackage(inParams.selectedRegions);
                if (PostMethodHandler != null) { await PostMethodHandler("GetLatestMasterPackage"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetLatestMasterPackageOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It is the awaited counterpart of GetLatestMasterPackage and returns a
        /// MasterPackageInfo in Output.
        /// </summary>
        [HttpPost]
        [Route("GetLatestMasterPackage2Async")]
        public async Task<ActionResult> GetLatestMasterPackage2Async(
             GetLatestMasterPackage2AsyncInputParameters inParams
        )
        {
            OutputWrapper<MasterPackageInfo> outParams = new OutputWrapper<MasterPackageInfo>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetLatestMasterPackage2Async"); }
                // Output is set only after the await completes. An exception here skips the
                // post-hook and lands in the general catch.
                outParams.Output = await m_Impl.GetLatestMasterPackage2Async(inParams.selectedRegions);
                if (PostMethodHandler != null) { await PostMethodHandler("GetLatestMasterPackage2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<MasterPackageInfo>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Forwards latestMasterPackageID and selectedRegions and returns the
        /// implementation's starting point in _ReturnValue_.
        /// </summary>
        [HttpPost]
        [Route("DetermineStartingPoint")]
        public async Task<ActionResult> DetermineStartingPoint(
             DetermineStartingPointInputParameters inParams
        )
        {
            DetermineStartingPointOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("DetermineStartingPoint"); }
                // Both inputs come from the same body object and are passed in this order.
                outParams._ReturnValue_ = m_Impl.DetermineStartingPoint(inParams.latestMasterPackageID, inParams.selectedRegions);
                if (PostMethodHandler != null) { await PostMethodHandler("DetermineStartingPoint"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new DetermineStartingPointOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It is the awaited counterpart of DetermineStartingPoint, with the same two
        /// inputs, and returns a MasterPackageInfo in an OutputWrapper.
        /// </summary>
        [HttpPost]
        [Route("DetermineStartingPoint2Async")]
        public async Task<ActionResult> DetermineStartingPoint2Async(
             DetermineStartingPoint2AsyncInputParameters inParams
        )
        {
            OutputWrapper<MasterPackageInfo> outParams = new OutputWrapper<MasterPackageInfo>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("DetermineStartingPoint2Async"); }
                // If the await throws, Output is discarded along with the wrapper it was meant
                // for.
                outParams.Output = await m_Impl.DetermineStartingPoint2Async(inParams.latestMasterPackageID, inParams.selectedRegions);
                if (PostMethodHandler != null) { await PostMethodHandler("DetermineStartingPoint2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<MasterPackageInfo>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Forwards afterPackageID and selectedRegions and returns the implementation's
        /// master package info.
        /// </summary>
        [HttpPost]
        [Route("GetMasterPackageInfo")]
        public async Task<ActionResult> GetMasterPackageInfo(
             GetMasterPackageInfoInputParameters inParams
        )
        {
            GetMasterPackageInfoOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetMasterPackageInfo"); }
                // Synchronous. The 2Async and 3Async routes below cover the same query, and 3Async
                // adds maxMasterApplyOrder.
                outParams._ReturnValue_ = m_Impl.GetMasterPackageInfo(inParams.afterPackageID, inParams.selectedRegions);
                if (PostMethodHandler != null) { await PostMethodHandler("GetMasterPackageInfo"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetMasterPackageInfoOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It is the awaited variant with the same two inputs as GetMasterPackageInfo,
        /// and it returns a PackageInfo array in Output.
        /// </summary>
        [HttpPost]
        [Route("GetMasterPackageInfo2Async")]
        public async Task<ActionResult> GetMasterPackageInfo2Async(
             GetMasterPackageInfo2AsyncInputParameters inParams
        )
        {
            OutputWrapper<PackageInfo[]> outParams = new OutputWrapper<PackageInfo[]>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetMasterPackageInfo2Async"); }
                // The array is stored only when the await completes.
                outParams.Output = await m_Impl.GetMasterPackageInfo2Async(inParams.afterPackageID, inParams.selectedRegions);
                if (PostMethodHandler != null) { await PostMethodHandler("GetMasterPackageInfo2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PackageInfo[]>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It is the same as GetMasterPackageInfo2Async plus
        /// inParams.maxMasterApplyOrder, which is passed as the third argument.
        /// </summary>
        [HttpPost]
        [Route("GetMasterPackageInfo3Async")]
        public async Task<ActionResult> GetMasterPackageInfo3Async(
             GetMasterPackageInfo3AsyncInputParameters inParams
        )
        {
            OutputWrapper<PackageInfo[]> outParams = new OutputWrapper<PackageInfo[]>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetMasterPackageInfo3Async"); }
                // The third argument is the only difference from the 2Async route, so both routes
                // can be served side by side.
                outParams.Output = await m_Impl.GetMasterPackageInfo3Async(inParams.afterPackageID, inParams.selectedRegions, inParams.maxMasterApplyOrder);
                if (PostMethodHandler != null) { await PostMethodHandler("GetMasterPackageInfo3Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PackageInfo[]>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Forwards afterPackageID and selectedRegions and returns a PackageListInfo in
        /// an OutputWrapper.
        /// </summary>
        [HttpPost]
        [Route("GetMasterPackageListInfoAsync")]
        public async Task<ActionResult> GetMasterPackageListInfoAsync(
             GetMasterPackageListInfoAsyncInputParameters inParams
        )
        {
            OutputWrapper<PackageListInfo> outParams = new OutputWrapper<PackageListInfo>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetMasterPackageListInfoAsync"); }
                // The awaited result goes to Output; a failure replaces the wrapper before Error
                // is set.
                outParams.Output = await m_Impl.GetMasterPackageListInfoAsync(inParams.afterPackageID, inParams.selectedRegions);
                if (PostMethodHandler != null) { await PostMethodHandler("GetMasterPackageListInfoAsync"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PackageListInfo>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Adds maxMasterApplyOrder to the inputs of GetMasterPackageListInfoAsync and
        /// returns the same PackageListInfo wrapper.
        /// </summary>
        [HttpPost]
        [Route("GetMasterPackageListInfo2Async")]
        public async Task<ActionResult> GetMasterPackageListInfo2Async(
             GetMasterPackageListInfo2AsyncInputParameters inParams
        )
        {
            OutputWrapper<PackageListInfo> outParams = new OutputWrapper<PackageListInfo>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetMasterPackageListInfo2Async"); }
                // It is forwarded with the same three inputs as GetMasterPackageListInfo3Async but
                // to a different implementation method, so the two routes may behave differently.
                outParams.Output = await m_Impl.GetMasterPackageListInfo2Async(inParams.afterPackageID, inParams.selectedRegions, inParams.maxMasterApplyOrder);
                if (PostMethodHandler != null) { await PostMethodHandler("GetMasterPackageListInfo2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PackageListInfo>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Has the same inputs and reply shape as GetMasterPackageListInfo2Async and
        /// calls the implementation's 3Async method.
        /// </summary>
        [HttpPost]
        [Route("GetMasterPackageListInfo3Async")]
        public async Task<ActionResult> GetMasterPackageListInfo3Async(
             GetMasterPackageListInfo3AsyncInputParameters inParams
        )
        {
            OutputWrapper<PackageListInfo> outParams = new OutputWrapper<PackageListInfo>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetMasterPackageListInfo3Async"); }
                // Each numbered route maps one to one onto the implementation method with the same
                // name.
                outParams.Output = await m_Impl.GetMasterPackageListInfo3Async(inParams.afterPackageID, inParams.selectedRegions, inParams.maxMasterApplyOrder);
                if (PostMethodHandler != null) { await PostMethodHandler("GetMasterPackageListInfo3Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PackageListInfo>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Forwards only afterPackageID; selectedRegions is not part of this older call.
        /// </summary>
        [HttpPost]
        [Route("GetActivePackageInfo")]
        public async Task<ActionResult> GetActivePackageInfo(
             GetActivePackageInfoInputParameters inParams
        )
        {
            GetActivePackageInfoOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetActivePackageInfo"); }
                // Synchronous call with a single input. GetActivePackageInfo2Async adds
                // selectedRegions.
                outParams._ReturnValue_ = m_Impl.GetActivePackageInfo(inParams.afterPackageID);
                if (PostMethodHandler != null) { await PostMethodHandler("GetActivePackageInfo"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetActivePackageInfoOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It is the awaited variant of GetActivePackageInfo; it also passes
        /// selectedRegions and returns a PackageInfo array in Output.
        /// </summary>
        [HttpPost]
        [Route("GetActivePackageInfo2Async")]
        public async Task<ActionResult> GetActivePackageInfo2Async(
             GetActivePackageInfo2AsyncInputParameters inParams
        )
        {
            OutputWrapper<PackageInfo[]> outParams = new OutputWrapper<PackageInfo[]>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetActivePackageInfo2Async"); }
                // Both inputs come from inParams; the array is stored only when the await
                // completes.
                outParams.Output = await m_Impl.GetActivePackageInfo2Async(inParams.afterPackageID, inParams.selectedRegions);
                if (PostMethodHandler != null) { await PostMethodHandler("GetActivePackageInfo2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PackageInfo[]>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Forwards afterPackageID and selectedRegions and returns a PackageListInfo in
        /// an OutputWrapper.
        /// </summary>
        [HttpPost]
        [Route("GetActivePackageListInfoAsync")]
        public async Task<ActionResult> GetActivePackageListInfoAsync(
             GetActivePackageListInfoAsyncInputParameters inParams
        )
        {
            OutputWrapper<PackageListInfo> outParams = new OutputWrapper<PackageListInfo>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetActivePackageListInfoAsync"); }
                // On failure, the wrapper is replaced and Output holds only what a new wrapper
                // holds.
                outParams.Output = await m_Impl.GetActivePackageListInfoAsync(inParams.afterPackageID, inParams.selectedRegions);
                if (PostMethodHandler != null) { await PostMethodHandler("GetActivePackageListInfoAsync"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PackageListInfo>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Has the same inputs and reply shape as GetActivePackageListInfoAsync but
        /// calls the implementation's 2Async method.
        /// </summary>
        [HttpPost]
        [Route("GetActivePackageListInfo2Async")]
        public async Task<ActionResult> GetActivePackageListInfo2Async(
             GetActivePackageListInfo2AsyncInputParameters inParams
        )
        {
            OutputWrapper<PackageListInfo> outParams = new OutputWrapper<PackageListInfo>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetActivePackageListInfo2Async"); }
                // Same inputs as the previous route but forwarded to a different implementation
                // method.
                outParams.Output = await m_Impl.GetActivePackageListInfo2Async(inParams.afterPackageID, inParams.selectedRegions);
                if (PostMethodHandler != null) { await PostMethodHandler("GetActivePackageListInfo2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PackageListInfo>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Sends the client's activePackages and latestCommonMasterPackageID to the
        /// implementation and returns its filtered result.
        /// </summary>
        [HttpPost]
        [Route("FilterActivePackages")]
        public async Task<ActionResult> FilterActivePackages(
             FilterActivePackagesInputParameters inParams
        )
        {
            FilterActivePackagesOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("FilterActivePackages"); }
                // The list from the request body is passed through unchanged; filtering happens in
                // the implementation.
                outParams._ReturnValue_ = m_Impl.FilterActivePackages(inParams.activePackages, inParams.latestCommonMasterPackageID);
                if (PostMethodHandler != null) { await PostMethodHandler("FilterActivePackages"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new FilterActivePackagesOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Sends checkPackages and the bCheckMasterPackages flag to the implementation
        /// and returns a PackageInfoSet in Output.
        /// </summary>
        [HttpPost]
        [Route("FindExistingPackagesAsync")]
        public async Task<ActionResult> FindExistingPackagesAsync(
             FindExistingPackagesAsyncInputParameters inParams
        )
        {
            OutputWrapper<PackageInfoSet> outParams = new OutputWrapper<PackageInfoSet>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("FindExistingPackagesAsync"); }
                // The flag is forwarded as is, so one route serves both kinds of lookup that the
                // implementation distinguishes by it.
                outParams.Output = await m_Impl.FindExistingPackagesAsync(inParams.checkPackages, inParams.bCheckMasterPackages);
                if (PostMethodHandler != null) { await PostMethodHandler("FindExistingPackagesAsync"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PackageInfoSet>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Reads a slice of a package given packageID, offset and count, and returns the
        /// implementation's result in _ReturnValue_.
        /// </summary>
        [HttpPost]
        [Route("ReadPackageData")]
        public async Task<ActionResult> ReadPackageData(
             ReadPackageDataInputParameters inParams
        )
        {
            ReadPackageDataOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("ReadPackageData"); }
                // offset and count are passed as received, so range checks are left to the
                // implementation. A client reading in 64 KB chunks would send offsets 0, 65536,
                // 131072 and so on.
                outParams._ReturnValue_ = m_Impl.ReadPackageData(inParams.packageID, inParams.offset, inParams.count);
                if (PostMethodHandler != null) { await PostMethodHandler("ReadPackageData"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new ReadPackageDataOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It is the awaited variant of ReadPackageData with the same three inputs, and
        /// it returns the bytes in Output.
        /// </summary>
        [HttpPost]
        [Route("ReadPackageData2Async")]
        public async Task<ActionResult> ReadPackageData2Async(
             ReadPackageData2AsyncInputParameters inParams
        )
        {
            OutputWrapper<byte[]> outParams = new OutputWrapper<byte[]>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("ReadPackageData2Async"); }
                // A failed read yields a wrapper whose Output is what a fresh
                // OutputWrapper<byte[]> holds, never a partial slice from this call.
                outParams.Output = await m_Impl.ReadPackageData2Async(inParams.packageID, inParams.offset, inParams.count);
                if (PostMethodHandler != null) { await PostMethodHandler("ReadPackageData2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<byte[]>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Returns the implementation's signature result for inParams.packageID.
        /// </summary>
        [HttpPost]
        [Route("ReadPackageSignature")]
        public async Task<ActionResult> ReadPackageSignature(
             ReadPackageSignatureInputParameters inParams
        )
        {
            ReadPackageSignatureOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("ReadPackageSignature"); }
                // Synchronous; ReadPackageSignature2Async returns the same data as a string in an
                // OutputWrapper.
                outParams._ReturnValue_ = m_Impl.ReadPackageSignature(inParams.packageID);
                if (PostMethodHandler != null) { await PostMethodHandler("ReadPackageSignature"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new ReadPackageSignatureOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It is the awaited variant of ReadPackageSignature and returns a string in
        /// Output.
        /// </summary>
        [HttpPost]
        [Route("ReadPackageSignature2Async")]
        public async Task<ActionResult> ReadPackageSignature2Async(
             ReadPackageSignature2AsyncInputParameters inParams
        )
        {
            OutputWrapper<System.String> outParams = new OutputWrapper<System.String>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("ReadPackageSignature2Async"); }
                // If the await throws, Output is discarded and Error holds the details.
                outParams.Output = await m_Impl.ReadPackageSignature2Async(inParams.packageID);
                if (PostMethodHandler != null) { await PostMethodHandler("ReadPackageSignature2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<System.String>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST with no input. Starts a session and returns the implementation's result,
        /// which the session routes below take back as sessionID.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("StartSession")]
        public async Task<ActionResult> StartSession()
        {
            StartSessionOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("StartSession"); }
                // Each successful call also schedules the delayed background kick through the
                // post-hook.
                outParams._ReturnValue_ = m_Impl.StartSession();
                if (PostMethodHandler != null) { await PostMethodHandler("StartSession"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new StartSessionOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET only, unlike StartSession, which also accepts POST. Returns the new session ID as an
        /// Int64 in Output.
        /// </summary>
        [HttpGet]
        [Route("StartSession2Async")]
        public async Task<ActionResult> StartSession2Async()
        {
            // On failure, the catch replaces this wrapper, so Output holds only what a fresh
            // OutputWrapper<long> holds, not a session ID; clients must check Error first.
            OutputWrapper<System.Int64> outParams = new OutputWrapper<System.Int64>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("StartSession2Async"); }
                // The ID is stored only after the await completes.
                outParams.Output = await m_Impl.StartSession2Async();
                if (PostMethodHandler != null) { await PostMethodHandler("StartSession2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<System.Int64>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes sessionID, applyOrder, data, packagePosition and signature, in that
        /// order, to the implementation; the reply carries only an error field.
        /// </summary>
        [HttpPost]
        [Route("AddSessionData")]
        public async Task<ActionResult> AddSessionData(
             AddSessionDataInputParameters inParams
        )
        {
            AddSessionDataOutputParameters outParams = new AddSessionDataOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("AddSessionData"); }
                // Five inputs from one body object are forwarded in the implementation's parameter
                // order; swapping applyOrder and packagePosition here would pass each value to the
                // other parameter.
                m_Impl.AddSessionData(inParams.sessionID, inParams.applyOrder, inParams.data, inParams.packagePosition, inParams.signature);
                if (PostMethodHandler != null) { await PostMethodHandler("AddSessionData"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new AddSessionDataOutputParameters(); ex = e; }

            // A failed append is reported in the 200 body, so a client can only tell success from
            // failure through _Error.
            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It is the awaited variant of AddSessionData with the same five inputs, and it
        /// replies with the bare ExceptionInfo.
        /// </summary>
        [HttpPost]
        [Route("AddSessionData2Async")]
        public async Task<ActionResult> AddSessionData2Async(
             AddSessionData2AsyncInputParameters inParams
        )
        {
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("AddSessionData2Async"); }
                // Returns no value, which is why this action has no output object.
                await m_Impl.AddSessionData2Async(inParams.sessionID, inParams.applyOrder, inParams.data, inParams.packagePosition, inParams.signature);
                if (PostMethodHandler != null) { await PostMethodHandler("AddSessionData2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { ex = e; }

            // The body is null after success and the ExceptionInfo after failure, as in the other
            // routes that return nothing.
            ExceptionInfo errorInfo;
            if (ex != null) { errorInfo = await ErrorHandler(ex); }
            else { errorInfo = null; }
            return Ok(errorInfo);
        }


        /// <summary>
        /// POST only. Finalizes inParams.sessionID and returns the implementation's result in
        /// _ReturnValue_.
        /// </summary>
        [HttpPost]
        [Route("FinalizeSession")]
        public async Task<ActionResult> FinalizeSession(
             FinalizeSessionInputParameters inParams
        )
        {
            FinalizeSessionOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("FinalizeSession"); }
                // The post-hook that follows schedules the background kick, so the engine is
                // prompted about five seconds after a session is finalized.
                outParams._ReturnValue_ = m_Impl.FinalizeSession(inParams.sessionID);
                if (PostMethodHandler != null) { await PostMethodHandler("FinalizeSession"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new FinalizeSessionOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It is the awaited variant of FinalizeSession and returns an Int64 in Output.
        /// </summary>
        [HttpPost]
        [Route("FinalizeSession2Async")]
        public async Task<ActionResult> FinalizeSession2Async(
             FinalizeSession2AsyncInputParameters inParams
        )
        {
            OutputWrapper<System.Int64> outParams = new OutputWrapper<System.Int64>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("FinalizeSession2Async"); }
                // On failure, Output holds only what a fresh OutputWrapper<long> holds, so Error
                // must be checked before the number is used.
                outParams.Output = await m_Impl.FinalizeSession2Async(inParams.sessionID);
                if (PostMethodHandler != null) { await PostMethodHandler("FinalizeSession2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<System.Int64>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Lists sessions for inParams.userGUID through the implementation.
        /// </summary>
        [HttpPost]
        [Route("GetSessions")]
        public async Task<ActionResult> GetSessions(
             GetSessionsInputParameters inParams
        )
        {
            GetSessionsOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetSessions"); }
                // The GUID is taken from the request body as is.
                outParams._ReturnValue_ = m_Impl.GetSessions(inParams.userGUID);
                if (PostMethodHandler != null) { await PostMethodHandler("GetSessions"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetSessionsOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Returns userGUID, comments, lastActiveTime and completedTime for one session,
        /// all through out parameters.
        /// </summary>
        [HttpPost]
        [Route("GetSessionInfo")]
        public async Task<ActionResult> GetSessionInfo(
             GetSessionInfoInputParameters inParams
        )
        {
            // Created up front because all four results arrive through out arguments.
            GetSessionInfoOutputParameters outParams = new GetSessionInfoOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetSessionInfo"); }
                // The four out arguments write directly into the response fields; a throw discards
                // them because the catch replaces outParams.
                m_Impl.GetSessionInfo(inParams.sessionID, out outParams.userGUID, out outParams.comments, out outParams.lastActiveTime, out outParams.completedTime);
                if (PostMethodHandler != null) { await PostMethodHandler("GetSessionInfo"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetSessionInfoOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes robotPassword, destination and regionList to the implementation and
        /// returns only an error field.
        /// </summary>
        [HttpPost]
        [Route("PublishRegions")]
        public async Task<ActionResult> PublishRegions(
             PublishRegionsInputParameters inParams
        )
        {
            PublishRegionsOutputParameters outParams = new PublishRegionsOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("PublishRegions"); }
                // All three inputs come from the body. The password travels in the request and is
                // passed to the implementation unchanged.
                m_Impl.PublishRegions(inParams.robotPassword, inParams.destination, inParams.regionList);
                if (PostMethodHandler != null) { await PostMethodHandler("PublishRegions"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new PublishRegionsOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Returns the implementation's published times for inParams.requiredRegions.
        /// </summary>
        [HttpPost]
        [Route("GetPublishedTimes")]
        public async Task<ActionResult> GetPublishedTimes(
             GetPublishedTimesInputParameters inParams
        )
        {
            GetPublishedTimesOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetPublishedTimes"); }
                // Synchronous. GetPublishInfoAsync takes the same input and returns a PublishInfo
                // array instead.
                outParams._ReturnValue_ = m_Impl.GetPublishedTimes(inParams.requiredRegions);
                if (PostMethodHandler != null) { await PostMethodHandler("GetPublishedTimes"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetPublishedTimesOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes requiredRegions and returns a PublishInfo array in Output.
        /// </summary>
        [HttpPost]
        [Route("GetPublishInfoAsync")]
        public async Task<ActionResult> GetPublishInfoAsync(
             GetPublishInfoAsyncInputParameters inParams
        )
        {
            OutputWrapper<PublishInfo[]> outParams = new OutputWrapper<PublishInfo[]>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetPublishInfoAsync"); }
                // Output is set only after the await completes.
                outParams.Output = await m_Impl.GetPublishInfoAsync(inParams.requiredRegions);
                if (PostMethodHandler != null) { await PostMethodHandler("GetPublishInfoAsync"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PublishInfo[]>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Returns the implementation's region list for inParams.publishTime.
        /// </summary>
        [HttpPost]
        [Route("GetPublishedRegionList")]
        public async Task<ActionResult> GetPublishedRegionList(
             GetPublishedRegionListInputParameters inParams
        )
        {
            GetPublishedRegionListOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetPublishedRegionList"); }
                // publishTime is passed as received; matching it to an existing publication is
                // left to the implementation.
                outParams._ReturnValue_ = m_Impl.GetPublishedRegionList(inParams.publishTime);
                if (PostMethodHandler != null) { await PostMethodHandler("GetPublishedRegionList"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetPublishedRegionListOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Returns a PublishApplyFrame for inParams.publishTime in an OutputWrapper.
        /// </summary>
        [HttpPost]
        [Route("GetPublishApplyFrameAsync")]
        public async Task<ActionResult> GetPublishApplyFrameAsync(
             GetPublishApplyFrameAsyncInputParameters inParams
        )
        {
            OutputWrapper<PublishApplyFrame> outParams = new OutputWrapper<PublishApplyFrame>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetPublishApplyFrameAsync"); }
                // A failed await leaves Output as a fresh wrapper holds it, with details in Error.
                outParams.Output = await m_Impl.GetPublishApplyFrameAsync(inParams.publishTime);
                if (PostMethodHandler != null) { await PostMethodHandler("GetPublishApplyFrameAsync"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PublishApplyFrame>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Returns the implementation's data size for publishTime and selectedRegions,
        /// plus the blockSize it writes through an out parameter.
        /// </summary>
        [HttpPost]
        [Route("GetPublishedDataSize")]
        public async Task<ActionResult> GetPublishedDataSize(
             GetPublishedDataSizeInputParameters inParams
        )
        {
            // Initialised with new because blockSize is filled through an out argument.
            GetPublishedDataSizeOutputParameters outParams = new GetPublishedDataSizeOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetPublishedDataSize"); }
                // Both the return value and blockSize go into outParams. A client would then
                // request GetPublishedData piece by piece, using positions derived from these two
                // numbers.
                outParams._ReturnValue_ = m_Impl.GetPublishedDataSize(inParams.publishTime, inParams.selectedRegions, out outParams.blockSize);
                if (PostMethodHandler != null) { await PostMethodHandler("GetPublishedDataSize"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetPublishedDataSizeOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes publishTime, regionGUID, tableName and position to the implementation
        /// and returns its result in _ReturnValue_.
        /// </summary>
        [HttpPost]
        [Route("GetPublishedData")]
        public async Task<ActionResult> GetPublishedData(
             GetPublishedDataInputParameters inParams
        )
        {
            GetPublishedDataOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetPublishedData"); }
                // position is forwarded unchecked, so its range depends on the implementation and
                // on the size values from GetPublishedDataSize.
                outParams._ReturnValue_ = m_Impl.GetPublishedData(inParams.publishTime, inParams.regionGUID, inParams.tableName, inParams.position);
                if (PostMethodHandler != null) { await PostMethodHandler("GetPublishedData"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetPublishedDataOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes taskID and progress to the implementation and returns its result;
        /// taskID comes from routes such as CheckForRemoteChanges.
        /// </summary>
        [HttpPost]
        [Route("MonitorAsyncTask")]
        public async Task<ActionResult> MonitorAsyncTask(
             MonitorAsyncTaskInputParameters inParams
        )
        {
            MonitorAsyncTaskOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("MonitorAsyncTask"); }
                // Polling this route also schedules a background kick about five seconds after
                // each successful poll.
                outParams._ReturnValue_ = m_Impl.MonitorAsyncTask(inParams.taskID, inParams.progress);
                if (PostMethodHandler != null) { await PostMethodHandler("MonitorAsyncTask"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new MonitorAsyncTaskOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Cancels inParams.taskID through the implementation and returns only an error
        /// field.
        /// </summary>
        [HttpPost]
        [Route("CancelAsyncTask")]
        public async Task<ActionResult> CancelAsyncTask(
             CancelAsyncTaskInputParameters inParams
        )
        {
            CancelAsyncTaskOutputParameters outParams = new CancelAsyncTaskOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("CancelAsyncTask"); }
                // A null _Error means only that the implementation's CancelAsyncTask returned
                // without throwing.
                m_Impl.CancelAsyncTask(inParams.taskID);
                if (PostMethodHandler != null) { await PostMethodHandler("CancelAsyncTask"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new CancelAsyncTaskOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes inParams.robotPassword to the implementation; the reply carries only
        /// an error field.
        /// </summary>
        [HttpPost]
        [Route("SetRobotPassword")]
        public async Task<ActionResult> SetRobotPassword(
             SetRobotPasswordInputParameters inParams
        )
        {
            SetRobotPasswordOutputParameters outParams = new SetRobotPasswordOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("SetRobotPassword"); }
                // The password from the body is passed to the implementation unchanged.
                m_Impl.SetRobotPassword(inParams.robotPassword);
                if (PostMethodHandler != null) { await PostMethodHandler("SetRobotPassword"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new SetRobotPasswordOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Stores inParams.destination through the implementation; GetPublishDestination
        /// below reads it back.
        /// </summary>
        [HttpPost]
        [Route("SetPublishDestination")]
        public async Task<ActionResult> SetPublishDestination(
             SetPublishDestinationInputParameters inParams
        )
        {
            SetPublishDestinationOutputParameters outParams = new SetPublishDestinationOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("SetPublishDestination"); }
                // Synchronous call. The reply reports only whether it threw.
                m_Impl.SetPublishDestination(inParams.destination);
                if (PostMethodHandler != null) { await PostMethodHandler("SetPublishDestination"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new SetPublishDestinationOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// GET or POST with no input. Returns the implementation's GetPublishDestination result in
        /// _ReturnValue_.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("GetPublishDestination")]
        public async Task<ActionResult> GetPublishDestination()
        {
            GetPublishDestinationOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetPublishDestination"); }
                // This route reads the value that SetPublishDestination wrote through the
                // implementation.
                outParams._ReturnValue_ = m_Impl.GetPublishDestination();
                if (PostMethodHandler != null) { await PostMethodHandler("GetPublishDestination"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetPublishDestinationOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Searches accounts with inParams.searchTerm and returns the implementation's
        /// result in _ReturnValue_.
        /// </summary>
        [HttpPost]
        [Route("GetUserAccounts")]
        public async Task<ActionResult> GetUserAccounts(
             GetUserAccountsInputParameters inParams
        )
        {
            GetUserAccountsOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetUserAccounts"); }
                // The search term is forwarded as is; matching rules and empty-term behaviour
                // belong to the implementation.
                outParams._ReturnValue_ = m_Impl.GetUserAccounts(inParams.searchTerm);
                if (PostMethodHandler != null) { await PostMethodHandler("GetUserAccounts"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetUserAccountsOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It is the awaited variant of GetUserAccounts and returns a PdbUserConfig2
        /// array in Output.
        /// </summary>
        [HttpPost]
        [Route("GetUserAccounts2Async")]
        public async Task<ActionResult> GetUserAccounts2Async(
             GetUserAccounts2AsyncInputParameters inParams
        )
        {
            OutputWrapper<PdbUserConfig2[]> outParams = new OutputWrapper<PdbUserConfig2[]>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetUserAccounts2Async"); }
                // The array is stored only after the await completes without throwing.
                outParams.Output = await m_Impl.GetUserAccounts2Async(inParams.searchTerm);
                if (PostMethodHandler != null) { await PostMethodHandler("GetUserAccounts2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PdbUserConfig2[]>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Returns the implementation's user info list for inParams.regionGUID.
        /// </summary>
        [HttpPost]
        [Route("GetUserInfoList")]
        public async Task<ActionResult> GetUserInfoList(
             GetUserInfoListInputParameters inParams
        )
        {
            GetUserInfoListOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetUserInfoList"); }
                // Single input from the body, forwarded unchanged.
                outParams._ReturnValue_ = m_Impl.GetUserInfoList(inParams.regionGUID);
                if (PostMethodHandler != null) { await PostMethodHandler("GetUserInfoList"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetUserInfoListOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Returns the implementation's details for inParams.userGUID in _ReturnValue_.
        /// </summary>
        [HttpPost]
        [Route("GetUserDetail")]
        public async Task<ActionResult> GetUserDetail(
             GetUserDetailInputParameters inParams
        )
        {
            GetUserDetailOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetUserDetail"); }
                // Synchronous. GetUserDetail2Async returns the same kind of data typed as
                // PdbUserConfig2.
                outParams._ReturnValue_ = m_Impl.GetUserDetail(inParams.userGUID);
                if (PostMethodHandler != null) { await PostMethodHandler("GetUserDetail"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new GetUserDetailOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. It is the awaited variant of GetUserDetail and returns a PdbUserConfig2 in
        /// Output.
        /// </summary>
        [HttpPost]
        [Route("GetUserDetail2Async")]
        public async Task<ActionResult> GetUserDetail2Async(
             GetUserDetail2AsyncInputParameters inParams
        )
        {
            OutputWrapper<PdbUserConfig2> outParams = new OutputWrapper<PdbUserConfig2>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("GetUserDetail2Async"); }
                // On failure, Output is whatever a fresh wrapper holds.
                outParams.Output = await m_Impl.GetUserDetail2Async(inParams.userGUID);
                if (PostMethodHandler != null) { await PostMethodHandler("GetUserDetail2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PdbUserConfig2>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes userGUID, updatedUser and newPassword to the implementation and
        /// returns its result.
        /// </summary>
        [HttpPost]
        [Route("UpdateUserAccount")]
        public async Task<ActionResult> UpdateUserAccount(
             UpdateUserAccountInputParameters inParams
        )
        {
            UpdateUserAccountOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("UpdateUserAccount"); }
                // All three inputs are forwarded; how a given newPassword value is treated is up
                // to the implementation.
                outParams._ReturnValue_ = m_Impl.UpdateUserAccount(inParams.userGUID, inParams.updatedUser, inParams.newPassword);
                if (PostMethodHandler != null) { await PostMethodHandler("UpdateUserAccount"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new UpdateUserAccountOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }

        /// <summary>
        /// POST only. It is the awaited variant of UpdateUserAccount and returns the PdbUserConfig2
        /// from the implementation in Output.
        /// </summary>
        [HttpPost]
        [Route("UpdateUserAccount2Async")]
        public async Task<ActionResult> UpdateUserAccount2Async(
             UpdateUserAccount2AsyncInputParameters inParams
        )
        {
            OutputWrapper<PdbUserConfig2> outParams = new OutputWrapper<PdbUserConfig2>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("UpdateUserAccount2Async"); }
                // The implementation's returned user is sent back only if the await completes.
                outParams.Output = await m_Impl.UpdateUserAccount2Async(inParams.userGUID, inParams.updatedUser, inParams.newPassword);
                if (PostMethodHandler != null) { await PostMethodHandler("UpdateUserAccount2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PdbUserConfig2>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes userGUID and password to the implementation; the reply carries only an
        /// error field.
        /// </summary>
        [HttpPost]
        [Route("SetUserPassword")]
        public async Task<ActionResult> SetUserPassword(
             SetUserPasswordInputParameters inParams
        )
        {
            SetUserPasswordOutputParameters outParams = new SetUserPasswordOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("SetUserPassword"); }
                // Synchronous call; a null _Error means it returned without throwing.
                m_Impl.SetUserPassword(inParams.userGUID, inParams.password);
                if (PostMethodHandler != null) { await PostMethodHandler("SetUserPassword"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new SetUserPasswordOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes newUser and password to the implementation and returns its result in
        /// _ReturnValue_.
        /// </summary>
        [HttpPost]
        [Route("CreateUserAccount")]
        public async Task<ActionResult> CreateUserAccount(
             CreateUserAccountInputParameters inParams
        )
        {
            CreateUserAccountOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("CreateUserAccount"); }
                // Both inputs come from the body object and are passed in this order.
                outParams._ReturnValue_ = m_Impl.CreateUserAccount(inParams.newUser, inParams.password);
                if (PostMethodHandler != null) { await PostMethodHandler("CreateUserAccount"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new CreateUserAccountOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }

        /// <summary>
        /// POST only. It is the awaited variant of CreateUserAccount and returns the PdbUserConfig2
        /// from the implementation in Output.
        /// </summary>
        [HttpPost]
        [Route("CreateUserAccount2Async")]
        public async Task<ActionResult> CreateUserAccount2Async(
             CreateUserAccount2AsyncInputParameters inParams
        )
        {
            OutputWrapper<PdbUserConfig2> outParams = new OutputWrapper<PdbUserConfig2>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("CreateUserAccount2Async"); }
                // On failure, the wrapper is replaced, so no created-user data from this call is
                // returned.
                outParams.Output = await m_Impl.CreateUserAccount2Async(inParams.newUser, inParams.password);
                if (PostMethodHandler != null) { await PostMethodHandler("CreateUserAccount2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<PdbUserConfig2>(); ex = e; }

            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes inParams.userGUID to the implementation's DeleteUserAccount and
        /// returns its result.
        /// </summary>
        [HttpPost]
        [Route("DeleteUserAccount")]
        public async Task<ActionResult> DeleteUserAccount(
             DeleteUserAccountInputParameters inParams
        )
        {
            DeleteUserAccountOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("DeleteUserAccount"); }
                // RestoreUserAccount below takes the same single GUID input.
                outParams._ReturnValue_ = m_Impl.DeleteUserAccount(inParams.userGUID);
                if (PostMethodHandler != null) { await PostMethodHandler("DeleteUserAccount"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new DeleteUserAccountOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes inParams.userGUID to the implementation's RestoreUserAccount and
        /// returns its result in _ReturnValue_.
        /// </summary>
        [HttpPost]
        [Route("RestoreUserAccount")]
        public async Task<ActionResult> RestoreUserAccount(
             RestoreUserAccountInputParameters inParams
        )
        {
            RestoreUserAccountOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("RestoreUserAccount"); }
                // Same call shape as DeleteUserAccount, going to the implementation's restore
                // method.
                outParams._ReturnValue_ = m_Impl.RestoreUserAccount(inParams.userGUID);
                if (PostMethodHandler != null) { await PostMethodHandler("RestoreUserAccount"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new RestoreUserAccountOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Reports mainAppVersion, syncClientVersion and selectedRegions to the
        /// implementation and returns its result in _ReturnValue_.
        /// </summary>
        [HttpPost]
        [Route("ReportSyncStarted")]
        public async Task<ActionResult> ReportSyncStarted(
             ReportSyncStartedInputParameters inParams
        )
        {
            ReportSyncStartedOutputParameters outParams;
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("ReportSyncStarted"); }
                // Synchronous. ReportSyncStarted2Async also sends sqlEngineVersion and osUser.
                outParams._ReturnValue_ = m_Impl.ReportSyncStarted(inParams.mainAppVersion, inParams.syncClientVersion, inParams.selectedRegions);
                if (PostMethodHandler != null) { await PostMethodHandler("ReportSyncStarted"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new ReportSyncStartedOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Extends ReportSyncStarted with sqlEngineVersion and osUser and returns an
        /// Int64 in Output.
        /// </summary>
        [HttpPost]
        [Route("ReportSyncStarted2Async")]
        public async Task<ActionResult> ReportSyncStarted2Async(
             ReportSyncStarted2AsyncInputParameters inParams
        )
        {
            OutputWrapper<System.Int64> outParams = new OutputWrapper<System.Int64>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("ReportSyncStarted2Async"); }
                // Five inputs are forwarded in the implementation's parameter order. The returned
                // number is stored only if the await completes.
                outParams.Output = await m_Impl.ReportSyncStarted2Async(inParams.mainAppVersion, inParams.syncClientVersion, inParams.selectedRegions, inParams.sqlEngineVersion, inParams.osUser);
                if (PostMethodHandler != null) { await PostMethodHandler("ReportSyncStarted2Async"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<System.Int64>(); ex = e; }

            // On failure, Output holds only what a fresh OutputWrapper<long> holds, so Error must
            // be checked first.
            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes syncID, errorMessage, bytesPushed and bytesPulled to the
        /// implementation; the reply carries only an error field.
        /// </summary>
        [HttpPost]
        [Route("ReportSyncEnded")]
        public async Task<ActionResult> ReportSyncEnded(
             ReportSyncEndedInputParameters inParams
        )
        {
            ReportSyncEndedOutputParameters outParams = new ReportSyncEndedOutputParameters();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("ReportSyncEnded"); }
                // syncID is passed as the client supplies it; the counters and message are
                // forwarded unchanged.
                m_Impl.ReportSyncEnded(inParams.syncID, inParams.errorMessage, inParams.bytesPushed, inParams.bytesPulled);
                if (PostMethodHandler != null) { await PostMethodHandler("ReportSyncEnded"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new ReportSyncEndedOutputParameters(); ex = e; }

            if (ex != null) { outParams._Error = await ErrorHandler(ex); }
            else { outParams._Error = null; }
            return Ok(outParams);
        }


        /// <summary>
        /// POST only. Passes the raw inParams.reqData bytes to the implementation and returns its
        /// byte array in Output.
        /// </summary>
        [HttpPost]
        [Route("HandleSiteLicenseRequestAsync")]
        public async Task<ActionResult> HandleSiteLicenseRequestAsync(
             HandleSiteLicenseRequestAsyncInputParameters inParams
        )
        {
            OutputWrapper<System.Byte[]> outParams = new OutputWrapper<System.Byte[]>();
            Exception ex = null;
            try
            {
                if (PreMethodHandler != null) { await PreMethodHandler("HandleSiteLicenseRequestAsync"); }
                // The request bytes go through unchanged and the response bytes come back
                // unchanged; this action does not parse either.
                outParams.Output = await m_Impl.HandleSiteLicenseRequestAsync(inParams.reqData);
                if (PostMethodHandler != null) { await PostMethodHandler("HandleSiteLicenseRequestAsync"); }
            }
            catch (System.Security.SecurityException) { return Unauthorized(); }
            catch (Exception e) { outParams = new OutputWrapper<System.Byte[]>(); ex = e; }

            // Last action in the class, with the same mapping as every other: Error is null on
            // success or carries HandleException's result, and a SecurityException has already
            // been answered with 401.
            if (ex != null) { outParams.Error = await ErrorHandler(ex); }
            else { outParams.Error = null; }
            return Ok(outParams);
        }

    }
}
