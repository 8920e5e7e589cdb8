/*
 * Serves the synchronization interface straight from a SQL Server database: region and package
 * lists, chunked package reads, upload sessions, published region data, user accounts, settings
 * and version checks. Most public methods follow one pattern: SetSecurityPrincipal, a
 * RequirePrivilege check, a PdbDataContext or SqlProcessor opened for the call, and a try block
 * that commits on success and logs, rolls back and rethrows on failure. Synchronous members mostly
 * run their async counterpart on the thread pool and block on the result. Longer jobs such as
 * applying sessions, packaging and publishing are queued on the background task engine, and their
 * progress is polled through MonitorAsyncTask. The publish destination and the table checker are
 * kept in static fields that every instance shares under one lock.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Data.Entity;
using System.Xml.Linq;
using System.Text;
using System.Collections.Generic;
using log4net;
using System.IO;
using System.Diagnostics;
using System.Data;
using System.Windows.Input;
using System.Data.SqlClient;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CmnGeneral;
using CmnDatabaseExt;
using PdbDataModel;
using PdbDataModel.Entities;
using PdbDataModel.Entities.Schema177;
using SelreLix.WebApp;
using PdbLoginCommon;
using PdbSyncCommon;
using Entities = PdbDataModel.Entities;
using PdbSyncInterface;
using PdbSyncClientLib;

namespace SelreLix
{
  using PDB_DB_TYPE = PdbLoginCommon.PdbSettings.PDB_DB_TYPE;
  using PDB_PRIVILEGE_LEVEL = PdbLoginCommon.PdbUserManagement.PDB_PRIVILEGE_LEVEL;
  using PdbClaims = PdbLoginCommon.PdbUserManagement.PdbClaims;
  using ConfigDataValue = KeyValuePair<string, string>;
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;
  using PdbSyncClientLib;
  using PublishInfo = PdbSyncInterface.PublishInfo;
  using IProgressManager = SelreLix.WebApp.IProgressManager;

  public abstract partial class PdbSyncDirect: IPdbSync, IPdbSyncRemotable, IDisposable
  {
    /// <summary>
    /// One logger for the whole class, named after the declaring type and shared by all instances
    /// and all derived classes.
    /// </summary>
    static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Starts as null in the constructor; Limits and GetLimits return it as it stands, and
    /// GetMasterPackageInfo3Async and GetActivePackageInfo read MaxPackageInfoCount from it when
    /// building their TOP clause.
    /// </summary>
    protected PdbSyncLimits m_Limits;

    /// <summary>
    /// Chooses the context and SQL processor settings in CreateContext, CreateSqlProcessor and the
    /// explicit PdbDataContext constructions below.
    /// </summary>
    public abstract bool IsRemoteClient { get; }

    /// <summary>
    /// Leaves the limits, connection string and description empty; a derived class has to set
    /// ConnectionString before any database method is called, because every context and processor
    /// is built from it.
    /// </summary>
    public PdbSyncDirect()
    {
      m_Limits = null;
      ConnectionString = null;
      Description = null;
    }

    /// <summary>
    /// Finalizer half of the standard dispose pattern: it passes false, so an override must not
    /// touch other managed objects on this path.
    /// </summary>
    ~PdbSyncDirect()
    {
      Dispose(false);
    }

    /// <summary>
    /// Passing true lets Dispose(bool) release managed resources; suppressing finalization stops
    /// the finalizer from running the same cleanup a second time.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Does nothing here; derived classes override it to release what they own and can tell an
    /// explicit Dispose (true) from finalization (false).
    /// </summary>
    protected virtual void Dispose(bool bDisposing)
    {
    }

    /// <summary>
    /// Every call returns a new context that the caller must dispose. IsRemoteClient and its
    /// negation go to two separate constructor arguments, and change tracking stays off unless
    /// bTrackChanges is set; SetVersionRequirements2Async is the only caller here that turns it on.
    /// </summary>
    protected PdbDataContext CreateContext(bool bTrackChanges = false)
    {
      return new PdbDataContext(ConnectionString, null, false, IsRemoteClient, !IsRemoteClient, bTrackChanges);
    }

    protected SqlProcessor CreateSqlProcessor(bool bCreateTransaction = true)
    {
      // With bCreateTransaction true, the caller must call Commit or the work is not kept. Remote
      // clients pass 120 and local ones 86400 for the third argument, and every processor uses
      // Serializable isolation.
      return new SqlProcessor(ConnectionString, bCreateTransaction, IsRemoteClient ? 120 : 86400, IsolationLevel.Serializable);
    }

    /// <summary>
    /// Called at the top of nearly every public method. It first gives the background task engine a
    /// chance to queue automatic tasks and run, then settles who the caller is: stored ActiveClaims
    /// are activated when present, otherwise an already authenticated thread identity is used,
    /// otherwise only the Windows domain and user name is taken, and that name serves just for the
    /// log line.
    /// </summary>
    protected void SetSecurityPrincipal([CallerMemberName] string caller=null)
    {
      // The engine is looked up once from the connection string and reused for both calls below.
      CmnWebAppExt.TaskEngine te = BackgroundTaskEngine;
      BackgroundTasks.HandleAutomaticTasks(te);
      te.Kick();

      string user;

      // ActiveClaims is set by AuthenticateAsAdministrator or by a derived class; activating it
      // here is what makes the later RequirePrivilege checks see that user.
      if( ActiveClaims != null )
      {
        ActiveClaims.ActivateClaims();
        user = ActiveClaims.UserName;
      }
      else if( PdbClaims.IsAuthenticated )
      {
        user = PdbClaims.ActiveUserName;
      }
      else
      {
        user = String.Format("{0}\\{1}", Environment.UserDomainName, Environment.UserName);
      }

      // caller is filled in by CallerMemberName, so the log names the public method that triggered
      // this, for example "TestConnection".
      log.InfoFormat("SetSecurityPrincipal from \"{0}\" for user \"{1}\"", caller, user);
    }

    /// <summary>
    /// Returns the same object as GetLimits but skips SetSecurityPrincipal, so internal SQL
    /// builders can read MaxPackageInfoCount without triggering task handling again.
    /// </summary>
    public virtual PdbSyncLimits Limits
    {
      get
      {
        return m_Limits;
      }
    }

    /// <summary>
    /// Opens a processor without a transaction and reads one row; First throws when PdbConfig_Local
    /// is empty, so an empty configuration table also counts as a failed test.
    /// </summary>
    public void TestConnection()
    {
      SetSecurityPrincipal();
      using (SqlProcessor sp = CreateSqlProcessor(false))
      {
        try
        {
          // Perform an actual database operation, just to make sure we can read the database and it's really responsive
          sp.SqlQuery<string>("SELECT TOP(1) Name FROM PdbConfig_Local").First();
          log.Debug("Successfully read a configuration option from the database.");
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          throw;
        }
      }
    }

    /// <summary>
    /// Administrator only. It reads the stored schema numbers, picks the schema object for the main
    /// schema, updates the stored procedures with a flag telling whether this is the master
    /// database, and then records PdbSchema.CurrentProcSchema as the procedure schema while keeping
    /// the main and sync numbers. The whole thing commits in one transaction.
    /// </summary>
    public void UpdateStoredProcedures()
    {
      SetSecurityPrincipal();
      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);
      using (SqlProcessor sp = CreateSqlProcessor())
      {
        try
        {
          int mainSchema, syncSchema, procSchema;
          PdbSettings.GetSchema(sp, out mainSchema, out syncSchema, out procSchema);
          IPdbSchema db = PdbSchema.GetSchemaObject(mainSchema);
          // The local "This DB Is Type" setting holds the enum's integer value as text; int.Parse
          // throws when it is absent or not numeric, which aborts the update before anything is
          // written.
          PDB_DB_TYPE dbType = (PDB_DB_TYPE)int.Parse(PdbSettings.GetLocalSetting(sp, "This DB Is Type"));
          PdbDataContext.DDL.UpdateProcedures(sp, db, dbType == PDB_DB_TYPE.MASTER);
          PdbSettings.SetSchema(sp, mainSchema, syncSchema, PdbSchema.CurrentProcSchema);
          sp.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          throw;
        }
      }
    }

    /// <summary>
    /// taskID is always returned as -1 because no task is started here; the result only says
    /// whether _ChangeLog has at least one row.
    /// </summary>
    public bool CheckForRemoteChanges (out Int64 taskID)
    {
      SetSecurityPrincipal();
      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      bool bAnyChanges;
      taskID = -1;

      using (SqlProcessor sp = CreateSqlProcessor(false))
      {
        // READ UNCOMMITTED lets this EXISTS check run without waiting on open transactions that
        // write _ChangeLog, so it can report rows that are later rolled back.
        bAnyChanges = sp.SqlQuery<Boolean>(
@"
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
SELECT CASE WHEN EXISTS(SELECT * FROM _ChangeLog) THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END;
"
        ).Single();
      }
      return bAnyChanges;
    }

    /// <summary>
    /// Shared by GetVersionRequirements and ReportSyncStarted2Async. An absent or empty "Version
    /// Requirements" setting gives a default object; otherwise the stored JSON is deserialized.
    /// ServerVersion is always replaced with this assembly's version, so a stored value never
    /// reaches the caller.
    /// </summary>
    protected VersionRequirements _GetVersionRequirements(PdbDataContext db)
    {
      VersionRequirements info;

      string requirements = db.GetGlobalSetting("Version Requirements");

      if (string.IsNullOrEmpty(requirements))
      {
        info = new VersionRequirements();
      }
      else
      {
        info = JObject.Parse(requirements).ToObject<VersionRequirements>();
      }

      info.ServerVersion = typeof(PdbSyncDirect).Assembly.GetName().Version.ToString();
      return info;
    }

    /// <summary>
    /// Any user may read the requirements. The context is rolled back even on success, since
    /// nothing is written.
    /// </summary>
    public VersionRequirements GetVersionRequirements()
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          VersionRequirements info = _GetVersionRequirements(db);
          db.Rollback();
          return info;
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }

    /// <summary>
    /// Blocking wrapper that passes no certificate, so Sign receives null for it when
    /// PublishedUpdates is present.
    /// </summary>
    public void SetVersionRequirements(VersionRequirements requirements)
    {
      Task.Run(async () => await SetVersionRequirements2Async(requirements, null)).Wait();
    }

    /// <summary>
    /// Administrator only. The work runs synchronously and a completed task is returned. The
    /// package lock is taken before the global setting is rewritten.
    /// </summary>
    public Task SetVersionRequirements2Async(VersionRequirements requirements, byte[] cert)
    {
      SetSecurityPrincipal();
      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);

      using (PdbDataContext db = CreateContext(true))
      {
        // ServerVersion is blanked so it is not stored in the JSON (the reader fills it from the
        // assembly anyway) and put back in finally, so the caller's object looks unchanged whether
        // the save succeeds or throws.
        string saveVersion = requirements.ServerVersion;

        try
        {
          db.AcquirePackageLock();

          requirements.ServerVersion = null;

          if (requirements.PublishedUpdates != null)
          {
            // Signing uses the local "Private key" setting together with the optional certificate;
            // it changes PublishedUpdates in place before serialization, so the stored JSON
            // carries the signature.
            requirements.PublishedUpdates.Sign(db.GetLocalSetting("Private key"), cert);
          }

          string json = JObject.FromObject(requirements).ToString();
          db.SetGlobalSetting("Version Requirements", json);
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
        finally
        {
          requirements.ServerVersion = saveVersion;
        }
      }

      return Task.CompletedTask;
    }

    /// <summary>
    /// Administrator only. It builds a text report from _SyncStatistics rows started in the last
    /// seven days of UTC time, counting attempts per client version.
    /// </summary>
    public string GetVersionUsageReport()
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);

      StringBuilder report = new StringBuilder();

      using (SqlProcessor sp = CreateSqlProcessor(false))
      {
        try
        {
          // The query selects whole statistics rows and the projection to ClientVersion runs in
          // memory on the materialized entries.
          var clientVersionSet = sp.SqlQueryEx<PdbDataModel.Entities._SyncStatisticsEntry>(
@"
SELECT {ALL}
FROM {TABLE}
WHERE StartTime >= @oldestStart;
",
            DbExtensions.MakeSqlParameter("@oldestStart", DateTime.UtcNow - TimeSpan.FromDays(7))
          ).Select(s => s.VersionInfo.ClientVersion);

          int totalAttempts = 0;
          Dictionary<string, int> clientVersionInfo = new Dictionary<string, int>();

          // Counts per version: TryGetValue leaves attempts at 0 for a new key, so the first
          // occurrence stores 1. A null ClientVersion would make the dictionary throw
          // ArgumentNullException.
          foreach (var clientVersion in clientVersionSet)
          { 
            int attempts;
            clientVersionInfo.TryGetValue(clientVersion, out attempts);
            clientVersionInfo[clientVersion] = ++attempts;
            totalAttempts++;
          }

          if (totalAttempts == 0)
          {
            report.AppendLine("No synchronizations were attempted.");
          }
          else
          {
            report.AppendLine("Synchronization attempts by client version:");
            report.AppendLine();

            // Most used versions come first. For example, 3 of 4 attempts on version "2.1" prints
            // "3 synchronizations (75 percent)"; the {3,1} item sets a minimum field width, not a
            // number of decimals.
            foreach (var versionInfo in clientVersionInfo.OrderByDescending(e => e.Value))
            {
              report.AppendLine(string.Format("Client version \"{0}\": {1} synchronization{2} ({3,1} percent)",
                versionInfo.Key, versionInfo.Value, versionInfo.Value == 1 ? "" : "s", (float)versionInfo.Value * 100 / (float)totalAttempts
                ));
            }
          }
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          throw;
        }
      }

      return report.ToString();
    }

    /// <summary>
    /// Unlike the Limits property, this runs SetSecurityPrincipal first, but it checks no privilege
    /// level.
    /// </summary>
    public virtual PdbSyncLimits GetLimits()
    {
      SetSecurityPrincipal();
      return m_Limits;
    }
    
    /// <summary>
    /// No SetSecurityPrincipal and no privilege check, so this works before any login; it only
    /// returns the local "Master Connection" setting.
    /// </summary>
    public PdbLoginInfo GetLoginInfo()
    {
      PdbLoginInfo loginInfo = new PdbLoginInfo();

      using (SqlProcessor sp = CreateSqlProcessor(false))
      {
        loginInfo.MasterURL = PdbSettings.GetLocalSetting(sp, "Master Connection");
      }

      return loginInfo;
    }

    /// <summary>
    /// Based on the supplied credentials, gets the user's claims, douing
    /// the actual account lookup without impersonating that user. If the account cannot
    /// be found, *masterConnection is returned as the connection specification for the master,
    /// otherwise it is returned as null (for all remote clients).
    /// 
    /// If login fails, the method will sleep for three seconds before returning.  This also occurs for both remote
    /// clients and the master server.
    /// 
    /// This method does not access an external login provider.
    /// </summary>
    public PdbClaims GetLoginClaims(string userName, string password, out string masterConnection)
    {
      // The lookup runs without impersonating the user. loginClaims is null when the account is
      // not found or when claims cannot be built for password login under the current admin
      // options.
      PdbClaims loginClaims;

      using (SqlProcessor sp = CreateSqlProcessor(false))
      {
        PdbUserAccount acct = PdbUserManagement.LookupAccountBySecureCredentials(sp, userName, password);
        loginClaims = acct == null ? null : PdbUserManagement.GetAccountClaimsForPasswordLogin(PdbSettings.ReadAdminOptions(sp), acct);
        if (loginClaims == null) // If authentication failed, direct the user to the master ...
        {
          masterConnection = PdbSettings.GetLocalSetting(sp, "Master Connection");
        }
        else
        {
          masterConnection = null;
        }
      }

      if (loginClaims == null)
      {
        Thread.Sleep(3000);
      }
      else
      {
        // On success SignatureKey is blanked on the claims object before it is returned.
        loginClaims.SignatureKey = "";
      }

      return loginClaims;
    }

    /// <summary>
    /// Returns a clone of the current authentication claims. This method is normally only
    /// called by other methods in this class and does not have to be called to establish
    /// the claims for the current invocation - that happens automatically.
    /// </summary>
    public PdbClaims GetActiveClaims()
    {
      // The returned object has its SignatureKey blanked, the same way GetLoginClaims does.
      SetSecurityPrincipal();
      PdbClaims activeClaims = PdbClaims.GetActiveClaims();
      activeClaims.SignatureKey = "";
      return activeClaims;
    }

    /// <summary>
    /// Any user may read the admin options. The context is built inline with false where
    /// CreateContext would pass IsRemoteClient.
    /// </summary>
    public PdbAdminOptions GetDatabaseConfiguration()
    {
      SetSecurityPrincipal();
      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      PdbAdminOptions adminOptions;

      using (PdbDataContext db = new PdbDataContext(ConnectionString, null, false, false, !IsRemoteClient, false))
      {
        try
        {
          adminOptions = db.AdminOptions;
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return adminOptions;
    }

    /// <summary>
    /// Administrator only, and only on the master database; other database types throw before any
    /// lock is taken.
    /// </summary>
    public void SetDatabaseConfiguration(PdbAdminOptions dbConfig)
    {
      SetSecurityPrincipal();
      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          if (db.DatabaseType != PDB_DB_TYPE.MASTER)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Database options must be updated directly on the master!");

          // Order matters: the package lock is taken, then a change description is set and change
          // tracking is turned on, so the options write is recorded under "Database options
          // update". Tracking is turned off and the description cleared before committing.
          db.AcquirePackageLock();
          db.AddChangeDescription("Database options update");
          db.EnableChangeTracking(true);
          db.AdminOptions = dbConfig;

          db.EnableChangeTracking(false);
          db.AddChangeDescription(null);
          db.Commit();
        }
        catch( Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }

    /// <summary>
    /// Reads just the named global and local settings through a SQL processor wrapped around the
    /// context, then commits.
    /// </summary>
    public Task<DatabaseCfgValues> GetDatabaseConfiguration2Async(string[] globalValues, string[] localValues)
    {
      SetSecurityPrincipal();
      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      DatabaseCfgValues values;

      using (PdbDataContext db = new PdbDataContext(ConnectionString, null, false, false, !IsRemoteClient, false))
      {
        try
        {
          using (var sp = db.AsSqlProcessor())
          {
            values = PdbDataContext.ReadDatabaseSettings(sp, globalValues, localValues);
          }
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return Task.FromResult(values);
    }

    public Task SetDatabaseConfiguration2Async(ConfigDataValue[] globalValues, ConfigDataValue[] localValues)
    {
      SetSecurityPrincipal();

      // Empty arrays become null so that an empty global list does not count as a global write.
      // For example, globalValues = [] and localValues with one entry leaves globals null, so only
      // User privilege is demanded.
      if (globalValues != null && !globalValues.Any())
        globalValues = null;
      if (localValues != null && !localValues.Any())
        localValues = null;

      // Writing any global setting requires Administrator; local-only writes need just User.
      if (globalValues != null)
        PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);
      else
        PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          // Takes the package lock and tracks changes under "Database options update" exactly as
          // SetDatabaseConfiguration does, with tracking turned off before Commit.
          db.AcquirePackageLock();
          db.AddChangeDescription("Database options update");
          db.EnableChangeTracking(true);

          using (var sp = db.AsSqlProcessor())
          {
            PdbDataContext.WriteDatabaseSettings(sp, globalValues, localValues);
          }

          db.EnableChangeTracking(false);
          db.AddChangeDescription(null);
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return Task.FromResult(0);
    }

    /// <summary>
    /// Blocking wrapper that returns three fields of GetSyncDatabaseInfoAsync and drops the schema
    /// information.
    /// </summary>
    public void GetDatabaseInfo(out Guid databaseID, out Guid dataSetID, out string publicKey)
    {
      DatabaseInfo dbInfo = Task.Run(async () =>
        await GetSyncDatabaseInfoAsync()
      ).Result;

      databaseID = dbInfo.DatabaseID;
      dataSetID = dbInfo.DataSetID;
      publicKey = dbInfo.PublicKey;
    }

    public Task<DatabaseInfo> GetSyncDatabaseInfoAsync()
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      DatabaseInfo dbInfo = new DatabaseInfo();

      using (PdbDataContext db = new PdbDataContext(ConnectionString, null, false, false, !IsRemoteClient, false))
      {
        try
        {
          dbInfo.DatabaseID = db.GetDatabaseID();
          // Guid.Parse throws when "Sync dataset ID" is absent or malformed; the catch then logs,
          // rolls back and rethrows.
          dbInfo.DataSetID = Guid.Parse(db.GetLocalSetting("Sync dataset ID"));
          dbInfo.PublicKey = db.GetLocalSetting("Public key");

          // The three schema numbers come from the database settings, not from the compiled
          // PdbSchema constants.
          int mainSchema, syncSchema, procSchema;
          db.GetSchema(out mainSchema, out syncSchema, out procSchema);
          dbInfo.Schema = new SchemaInfo()
          {
            MainSchema = mainSchema,
            SyncSchema = syncSchema,
            ProcSchema = procSchema,
          };

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return Task.FromResult(dbInfo);
    }

    /// <summary>
    /// Reads the database identity plus extra local settings in one transaction; the SLLK, SRLLK,
    /// LDSF and "Db Ident" settings are returned as stored and may be null.
    /// </summary>
    public void GetDatabaseInfo2(out Guid databaseID, out Guid dataSetID, out string publicKey,
      out string synchGuid, out string serverSyncLookupKey, out string serverSyncRegionLookupKey, out string lockdownSyncFlag, out string dbIdent
      )
    {
      SetSecurityPrincipal();
      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (PdbDataContext db = new PdbDataContext(ConnectionString, null, false, false, !IsRemoteClient, false))
      {
        try
        {
          databaseID = db.GetDatabaseID();
          dataSetID = Guid.Parse(db.GetLocalSetting("Sync dataset ID"));
          publicKey = db.GetLocalSetting("Public key");

          synchGuid = db.GetLocalSetting("SynchGuid");
          
          serverSyncLookupKey = db.GetLocalSetting("SLLK");
          serverSyncRegionLookupKey = db.GetLocalSetting("SRLLK");
          lockdownSyncFlag = db.GetLocalSetting("LDSF");
          dbIdent = db.GetLocalSetting("Db Ident");

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }

    public void GetRegionConfiguration(out PdbDataContext.RegionInfo[] allowedRetrievalRegions, out PdbAdminOptions dbConfig, out string masterName)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          allowedRetrievalRegions = db.GetAllowedRetrievalRegions();
          dbConfig = db.AdminOptions;
          // DB_NAME() returns the name of the current database; a name ending in ".mdf" loses that
          // suffix only when something precedes it. For example, "Sales.mdf" becomes "Sales",
          // while ".mdf" alone stays as it is.
          masterName = db.Database.SqlQuery<string>("SELECT DB_NAME()").Single();
          if (masterName.Length > 4 && masterName.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase))
            masterName = masterName.Substring(0, masterName.Length - 4);

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }

    /// <summary>
    /// Returns every region the context reports as available, as opposed to
    /// GetAllowedRetrievalRegions, which returns only those this database may retrieve.
    /// </summary>
    public PdbDataContext.RegionInfo[] GetAvailableRegions()
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      PdbDataContext.RegionInfo[] regions;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          regions = db.GetAvailableRegions();
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return regions;
    }

    public PdbDataContext.RegionInfo[] GetAllowedRetrievalRegions()
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      PdbDataContext.RegionInfo[] regions;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          regions = db.GetAllowedRetrievalRegions();
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return regions;
    }

    public string[] GetOriginalPublishedRegions()
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      string[] originalRegionList;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          originalRegionList = db.GetOriginalPublishedRegions();
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return originalRegionList;
    }

    public string[] GetActiveRegions()
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      string[] regions;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          regions = db.GetActiveRegions();
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return regions;
    }

    /// <summary>
    /// Needs the Master privilege level, not just User, to read an arbitrary global setting by
    /// name.
    /// </summary>
    public string GetGlobalSetting(string name)
    {
      SetSecurityPrincipal();
      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Master);

      string value;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          value = db.GetGlobalSetting(name);
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return value;
    }

    /// <summary>
    /// Blocking wrapper that keeps only the package ID; it throws whenever the async version
    /// throws, including when no package is found.
    /// </summary>
    public Guid GetLatestMasterPackage(string[] selectedRegions = null)
    {
      return Task.Run(async () =>
      {
        return await GetLatestMasterPackage2Async(selectedRegions);
      }
      ).Result.ID;
    }

    public async Task<MasterPackageInfo> GetLatestMasterPackage2Async(string[] selectedRegions = null)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      MasterPackageInfo package;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          // A null region list is passed through as is; the error message then reads "any region".
          _PackageHistoryEntry pkgEntry = await db.GetLatestMasterPackageAsync(selectedRegions);

          if (pkgEntry == null)
          {
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Unable to determine latest master package for {0}!",
                                                      selectedRegions == null
                                                      ? "any region"
                                                      : String.Join(", ", selectedRegions)
                                                      );
          }

          package = new MasterPackageInfo()
          {
            ID = pkgEntry.PackageID,
            SignatureTime = pkgEntry.SignatureTime,
          };

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return package;
    }

    public Guid DetermineStartingPoint(Guid latestMasterPackageID, string[] selectedRegions)
    {
      return Task.Run(async () =>
      {
        return await DetermineStartingPoint2Async(latestMasterPackageID, selectedRegions);
      }
      ).Result.ID;
    }

    /// <summary>
    /// Given the latest master package a client knows, this returns that package when it exists
    /// here; otherwise it falls back to the latest master package for the selected regions and
    /// throws only if even that cannot be found.
    /// </summary>
    public async Task<MasterPackageInfo> DetermineStartingPoint2Async(Guid latestMasterPackageID, string[] selectedRegions)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      _PackageHistoryEntry pkgEntry;
      MasterPackageInfo package;
      log.DebugFormat("DetermineStartingPoint2Async - Creating context");
      using (PdbDataContext db = CreateContext())
      {
        try
        {
          log.DebugFormat("DetermineStartingPoint2Async - getting specified package record");
          // SingleOrDefault yields null for an ID that is not in _PackageHistory, which triggers
          // the fallback below instead of an exception.
          pkgEntry = await db._PackageHistory.AsNoTracking().Where(p => p.PackageID == latestMasterPackageID).SingleOrDefaultAsync();
          if (pkgEntry == null)
          {
            log.DebugFormat("DetermineStartingPoint2Async - package not found - getting latest package");
            pkgEntry = await db.GetLatestMasterPackageAsync(selectedRegions);
            if (pkgEntry == null)
              throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Unable to determine latest master package for {0}!",
                                                        selectedRegions == null ? "any region" : String.Join(", ", selectedRegions));
          }
          log.DebugFormat("DetermineStartingPoint2Async - returning results ({0})", pkgEntry.PackageID);
          package = new MasterPackageInfo()
          {
            ID = pkgEntry.PackageID,
            SignatureTime = pkgEntry.SignatureTime,
          };

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      log.DebugFormat("DetermineStartingPoint2Async - done");
      return package;
    }

    public PackageInfo[] GetMasterPackageInfo(Guid afterPackageID, string[] selectedRegions)
    {
      return Task.Run(async () =>
      {
        return await GetMasterPackageInfo2Async(afterPackageID, selectedRegions);
      }
      ).Result;
    }

    /// <summary>
    /// Passing 0 as maxMasterApplyOrder means no upper bound.
    /// </summary>
    public Task<PackageInfo[]> GetMasterPackageInfo2Async(Guid afterPackageID, string[] selectedRegions)
    {
      return GetMasterPackageInfo3Async(afterPackageID, selectedRegions, 0);
    }

    /// <summary>
    /// Lists master packages strictly after afterPackageID, limited to the selected regions plus
    /// "REGION_CRS_____", in ApplyOrder order and capped at Limits.MaxPackageInfoCount rows, so a
    /// caller pages by passing the last returned ID back in.
    /// </summary>
    public async Task<PackageInfo[]> GetMasterPackageInfo3Async(Guid afterPackageID, string[] selectedRegions, long maxMasterApplyOrder)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      PackageInfo[] infoSet;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          // SingleAsync throws when afterPackageID is not in _PackageHistory, so the starting
          // package must still be present in the history.
          long applyOrder = await db._PackageHistory.AsNoTracking().Where(p => p.PackageID == afterPackageID).Select(p => p.ApplyOrder).SingleAsync();
          // null or any list containing "*" means every active region of this database.
          if (selectedRegions == null || selectedRegions.Contains("*"))
            selectedRegions = db.GetActiveRegions();

          // Union also removes duplicates before the list is sent as a table-valued parameter,
          // whose TypeName must match the user-defined table type on the server.
          var regionList = selectedRegions.Union(new string[] { "REGION_CRS_____" }).Select(
            r => new PdbDataContext.DDL.DbStringList() { Value = r }
          );

          SqlParameter regionParam = DbExtensions.MakeSqlParameter("@regionList", DbExtensions.CreateDataTable(regionList));
          regionParam.TypeName = "[dbo].[_pdbtype_DbStringList]";

          string sql = @"
SELECT TOP({MaxPackageInfoCount}) PackageID AS ID, CAST(DATALENGTH(PackageData) AS INT) AS Length
FROM _PackageHistory
WHERE ({ApplyOrderCondition}) AND (AffectedRegion IN (SELECT [Value] FROM @regionList))
ORDER BY ApplyOrder;
";

          // The apply-order values are numbers formatted straight into the SQL. For example,
          // applyOrder 40 and maxMasterApplyOrder 45 give "(ApplyOrder > 40) AND (ApplyOrder <=
          // 45)", while a max of 0 gives just "ApplyOrder > 40".
          infoSet = await db.Database.SqlQuery<PackageInfo>(
            StringEx.Format(sql,
              new
              {
                MaxPackageInfoCount = Limits.MaxPackageInfoCount,
                ApplyOrderCondition = maxMasterApplyOrder > 0
                ? String.Format("(ApplyOrder > {0}) AND (ApplyOrder <= {1})", applyOrder, maxMasterApplyOrder)
                : String.Format("ApplyOrder > {0}", applyOrder),
              }),
            regionParam
          ).ToArrayAsync();

          // An empty page is returned as null, which tells the caller there are no further
          // packages.
          if (!infoSet.Any())
            infoSet = null;

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
      return infoSet;
    }

    public Task<PackageListInfo> GetMasterPackageListInfoAsync(Guid afterPackageID,
                                                               string[] selectedRegions)
    {
      return GetMasterPackageListInfo2Async(afterPackageID, selectedRegions, 0);
    }

    /// <summary>
    /// Returns null at once, without a security principal or a privilege check, while the local
    /// "Main Schema Upgraded" setting holds any non-empty value; otherwise it defers to
    /// GetMasterPackageListInfo3Async.
    /// </summary>
    public async Task<PackageListInfo> GetMasterPackageListInfo2Async(
      Guid afterPackageID,
      string[] selectedRegions,
      long maxMasterApplyOrder
    )
    {
      PackageListInfo lInfo;
      bool upgrading;

      using (var sp = CreateSqlProcessor(false))
      {
        upgrading = !String.IsNullOrEmpty(PdbSettings.GetLocalSetting(sp, "Main Schema Upgraded"));
      }

      if (upgrading)
      {
        lInfo = null;
      }
      else
      {
        lInfo = await GetMasterPackageListInfo3Async(
          afterPackageID,
          selectedRegions,
          maxMasterApplyOrder
        );
      }

      return lInfo;
    }

    /// <summary>
    /// Uses the same package window and region filter as GetMasterPackageInfo3Async, but instead of
    /// listing rows it returns the total byte size and the ID of the last package in one round trip
    /// through output parameters.
    /// </summary>
    public async Task<PackageListInfo> GetMasterPackageListInfo3Async(
      Guid            afterPackageID,
      string[]        selectedRegions,
      long            maxMasterApplyOrder
    )
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      PackageListInfo lInfo;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          long applyOrder = await db._PackageHistory.AsNoTracking().Where(p => p.PackageID == afterPackageID).Select(p => p.ApplyOrder).SingleAsync();
          if (selectedRegions == null || selectedRegions.Contains("*"))
            selectedRegions = db.GetActiveRegions();

          var regionList = selectedRegions.Union(new string[] { "REGION_CRS_____" }).Select(
            r => new PdbDataContext.DDL.DbStringList() { Value = r }
          );

          SqlParameter regionParam = DbExtensions.MakeSqlParameter("@regionList", DbExtensions.CreateDataTable(regionList));
          regionParam.TypeName = "[dbo].[_pdbtype_DbStringList]";

          SqlParameter totalSizeParam = DbExtensions.MakeSqlParameter("@totalSize", (long)0, ParameterDirection.Output);
          SqlParameter lastIDParam = DbExtensions.MakeSqlParameter("@lastID", (Guid?)null, ParameterDirection.Output);
          
          // Both statements use the same condition. ISNULL turns the sum into 0 when nothing
          // matches, and @lastID is reset to NULL so it stays NULL on an empty set.
          string sql = @"
SELECT @totalSize = ISNULL(SUM(CAST(DATALENGTH(PackageData) AS BIGINT)), 0)
FROM _PackageHistory
WHERE ({ApplyOrderCondition}) AND (AffectedRegion IN (SELECT [Value] FROM @regionList));

SET @lastID = NULL;
SELECT TOP(1) @lastID = PackageID
FROM _PackageHistory
WHERE ({ApplyOrderCondition}) AND (AffectedRegion IN (SELECT [Value] FROM @regionList))
ORDER BY ApplyOrder DESC;
";

          await db.Database.ExecuteSqlCommandAsync(
            StringEx.Format(sql,
              new
              {
                ApplyOrderCondition = maxMasterApplyOrder > 0
                ? String.Format("(ApplyOrder > {0}) AND (ApplyOrder <= {1})", applyOrder, maxMasterApplyOrder)
                : String.Format("ApplyOrder > {0}", applyOrder),
              }),
            regionParam,
            totalSizeParam,
            lastIDParam
          );

          long totalSize = totalSizeParam.GetParamValue<long>();
          Guid? lastID = lastIDParam.GetParamValue<Guid?>();

          // A zero total gives null, even when matching packages exist but all have empty data;
          // for a positive total the cast of lastID assumes the second query found a row.
          if (totalSize > 0)
          {
            lInfo = new PackageListInfo()
            {
              TotalSize = totalSize,
              LastID = (Guid)lastID,
            };
          }
          else
          {
            lInfo = null;
          }

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return lInfo;
    }

    /// <summary>
    /// Pages through _ActivePackages the same way GetMasterPackageInfo3Async pages through the
    /// history, but without any region filter. A null afterPackageID starts from the first package.
    /// </summary>
    public PackageInfo[] GetActivePackageInfo(Guid? afterPackageID)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      PackageInfo[] infoSet;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          string applyOrderCond;

          if (afterPackageID == null)
          {
            applyOrderCond = "";          // No criteria - get from the beginning ...
          }
          else
          {
            // Single throws when afterPackageID is not among the active packages.
            int applyOrder = db._ActivePackages.AsNoTracking().Where(p => p.PackageID == (Guid)afterPackageID).Select(
              p => p.ApplyOrder
            ).Single();

            applyOrderCond = String.Format("WHERE (ApplyOrder > {0})", applyOrder);
          }

          string sql =
@"
SELECT TOP({MaxPackageInfoCount}) PackageID AS ID, CAST(DATALENGTH(PackageData) AS INT) AS Length
FROM _ActivePackages
{SqlCondition}
ORDER BY ApplyOrder";

          infoSet = db.Database.SqlQuery<PackageInfo>(StringEx.Format(sql,
            new
            {
              MaxPackageInfoCount = Limits.MaxPackageInfoCount,
              SqlCondition = applyOrderCond,
            })).ToArray();

          if (!infoSet.Any())
            infoSet = null;

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return infoSet;
    }

    /// <summary>
    /// Only afterPackageID is passed on; selectedRegions does not affect the result.
    /// </summary>
    public Task<PackageInfo[]> GetActivePackageInfo2Async(Guid? afterPackageID, string[] selectedRegions)
    {
      return Task.FromResult(GetActivePackageInfo(afterPackageID));
    }
    
    /// <summary>
    /// Returns null while the "Main Schema Upgraded" setting is non-empty, as
    /// GetMasterPackageListInfo2Async does.
    /// </summary>
    public async Task<PackageListInfo> GetActivePackageListInfoAsync(
      Guid?           afterPackageID,
      string[]        selectedRegions
    )
    {
      PackageListInfo lInfo;
      bool upgrading;

      using (var sp = CreateSqlProcessor(false))
      {
        upgrading = !String.IsNullOrEmpty(PdbSettings.GetLocalSetting(sp, "Main Schema Upgraded"));
      }

      if (upgrading)
      {
        lInfo = null;
      }
      else
      {
        lInfo = await GetActivePackageListInfo2Async(afterPackageID, selectedRegions);
      }

      return lInfo;
    }

    /// <summary>
    /// Totals the size of every active package and finds the last one by ApplyOrder;
    /// selectedRegions plays no part in the query.
    /// </summary>
    public async Task<PackageListInfo> GetActivePackageListInfo2Async(
      Guid?           afterPackageID,
      string[]        selectedRegions
    )
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      PackageListInfo lInfo;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          SqlParameter totalSizeParam = DbExtensions.MakeSqlParameter("@totalSize", (long)0, ParameterDirection.Output);
          SqlParameter lastIDParam = DbExtensions.MakeSqlParameter("@lastID", (Guid?)null, ParameterDirection.Output);

          string sql =
@"
SELECT @totalSize = ISNULL(SUM(CAST(DATALENGTH(PackageData) AS BIGINT)), 0)
FROM _ActivePackages;

SET @lastID = NULL;
SELECT TOP(1) @lastID = PackageID
FROM _ActivePackages
ORDER BY ApplyOrder DESC;
";

          await db.Database.ExecuteSqlCommandAsync(sql,
            totalSizeParam,
            lastIDParam);

          long totalSize = totalSizeParam.GetParamValue<long>();
          Guid? lastID = lastIDParam.GetParamValue<Guid?>();

          if (totalSize > 0)
          {
            lInfo = new PackageListInfo()
            {
              TotalSize = totalSize,
              LastID = (Guid)lastID,
            };
          }
          else
          {
            lInfo = null;
          }

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return lInfo;
    }

    /// <summary>
    /// Drops from activePackages every entry whose ID appears in the history after
    /// latestCommonMasterPackageID. For example, if history packages B and C follow common package
    /// A and the input is [B, X], the result is [X]. An empty result is returned as null.
    /// </summary>
    public PackageInfo[] FilterActivePackages(PackageInfo[] activePackages, Guid latestCommonMasterPackageID)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      PackageInfo[] infoSet;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          // Single throws when the common master package is not in _PackageHistory.
          var applyOrder = db._PackageHistory.AsNoTracking().Where(p => p.PackageID == latestCommonMasterPackageID).Select(p => p.ApplyOrder).Single();
          var relevantMasterPackages = db._PackageHistory.AsNoTracking().Where(p => p.ApplyOrder > applyOrder).Select(p => p.PackageID);

          // relevantMasterPackages is still a database query, so the Contains check for each
          // element is evaluated against it rather than against an in-memory list.
          infoSet = activePackages.Where(p => !relevantMasterPackages.Contains(p.ID)).ToArray();
          if (!infoSet.Any())
            infoSet = null;

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return infoSet;
    }

    /// <summary>
    /// Reports which of the given package IDs exist, with their lengths. The package lock keeps the
    /// history and the active set still between the two lookups. MasterPackages keeps its default
    /// value when bCheckMasterPackages is false.
    /// </summary>
    public async Task<PackageInfoSet> FindExistingPackagesAsync(Guid[] checkPackages, bool bCheckMasterPackages)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      PackageInfoSet infoSet;
      infoSet = default(PackageInfoSet);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.AcquirePackageLock();        // Make sure to block commits while important
          var packageTableData = checkPackages.Select(id => new PdbDataContext.DDL.DbGuidList() { Value = id });

          if (bCheckMasterPackages)
          {
            SqlParameter packageTableParam = DbExtensions.MakeSqlParameter("@packageList", DbExtensions.CreateDataTable(packageTableData));
            packageTableParam.TypeName = "[dbo].[_pdbtype_DbGuidList]";
            string sql =
@"
SELECT PackageID AS ID, CAST(DATALENGTH(PackageData) AS INT) AS Length
FROM _PackageHistory
WHERE PackageID IN (SELECT Value FROM @packageList);
";
            infoSet.MasterPackages = await db.Database.SqlQuery<PackageInfo>(sql,
              packageTableParam
              ).ToArrayAsync();
          }

          // A new parameter is built for the second query because a SqlParameter object can belong
          // to only one command's parameter collection at a time.
          SqlParameter packageTableParamA = DbExtensions.MakeSqlParameter("@packageList", DbExtensions.CreateDataTable(packageTableData));
          packageTableParamA.TypeName = "[dbo].[_pdbtype_DbGuidList]";
          string sqlA =
@"
SELECT PackageID AS ID, CAST(DATALENGTH(PackageData) AS INT) AS Length
FROM _ActivePackages
WHERE PackageID IN (SELECT Value FROM @packageList);
";
          infoSet.ActivePackages = await db.Database.SqlQuery<PackageInfo>(sqlA,
            packageTableParamA
            ).ToArrayAsync();

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return infoSet;
    }

    /// <summary>
    /// Returns count bytes of a package starting at the zero-based offset, or null once the offset
    /// is past the end. The history is read first without a transaction; only a miss takes the
    /// package lock and also searches _ActivePackages.
    /// </summary>
    public byte[] ReadPackageData(
      Guid packageID,
      int offset,
      int count
    )
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);
      
      byte[] data;
      using (var sp = CreateSqlProcessor(false))
      {
        string sql =
@"
SET NOCOUNT ON;

DECLARE @data VARBINARY(MAX);

SELECT SUBSTRING(PackageData, {Offset}, {Count}) AS Data
FROM _PackageHistory
WHERE (PackageID = @packageID);
";
        // SQL SUBSTRING is 1-based, so offset 0 and count 4096 become SUBSTRING(PackageData, 1,
        // 4096).
        sql = StringEx.Format(sql, new { Offset = 1 + offset, Count = count });
        data = sp.SqlQuery<byte[]>(sql,
          DbExtensions.MakeSqlParameter("@packageID", packageID)
        ).SingleOrDefault();
      }

      // null here means no _PackageHistory row matched; a row that exists but is read past its end
      // gives an empty array, not null.
      if (data == null)
      {
        log.InfoFormat("Master package {0} not found in package history", packageID);

        using (PdbDataContext db = CreateContext())
        {
          try
          {
            // The history is read a second time under the lock in case the package moved there
            // meanwhile, then _ActivePackages is tried; a package in neither throws.
            db.AcquirePackageLock();        // Make sure to block commits while important
            string sql =
@"
SET NOCOUNT ON;

DECLARE @data VARBINARY(MAX);

SELECT @data = SUBSTRING(PackageData, {Offset}, {Count})
FROM _PackageHistory
WHERE (PackageID = @packageID);

IF( @data IS NULL )
SELECT @data = SUBSTRING(PackageData, {Offset}, {Count})
FROM _ActivePackages
WHERE (PackageID = @packageID);

SELECT @data AS Data;
";
            sql = StringEx.Format(sql, new { Offset = 1 + offset, Count = count });
            data = db.Database.SqlQuery<byte[]>(sql,
              DbExtensions.MakeSqlParameter("@packageID", packageID)
            ).SingleOrDefault();

            if (data == null)
            {
              throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Package {0} not found!", packageID);
            }

            db.Commit();
          }
          catch (Exception ex)
          {
            log.SqlException(ex);
            db.Rollback();
            throw;
          }
        }
      }

      // An empty block, which comes from reading past the end of the data, is returned as null so
      // callers can stop reading.
      if (data != null && !data.Any())
        data = null;

      return data;
    }

    public Task<byte[]> ReadPackageData2Async(Guid packageID, int offset, int count)
    {
      return Task.FromResult(ReadPackageData(packageID, offset, count));
    }

    /// <summary>
    /// Works like ReadPackageData with the same two passes, but a package found nowhere returns
    /// null instead of throwing.
    /// </summary>
    public string ReadPackageSignature(Guid packageID)
    {
      SetSecurityPrincipal();
      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);
      string sig;
      using (var sp = CreateSqlProcessor(false))
      {
        string sql =
@"
SET NOCOUNT ON;

SELECT Signature
FROM _PackageHistory
WHERE (PackageID = @packageID);
";
        sig = sp.SqlQuery<string>(sql,
          DbExtensions.MakeSqlParameter("@packageID", packageID)
        ).SingleOrDefault();
      }
      if (sig == null)
      {
        log.InfoFormat("Master package {0} not found in package history", packageID);
        using (PdbDataContext db = CreateContext())
        {
          try
          {
            db.AcquirePackageLock();        // Make sure to block commits while important
            string sql =
@"
SET NOCOUNT ON;

DECLARE @sig NVARCHAR(MAX);

SELECT @sig = Signature
FROM _PackageHistory
WHERE (PackageID = @packageID);

IF( @sig IS NULL )
SELECT @sig = Signature
FROM _ActivePackages
WHERE (PackageID = @packageID);

SELECT @sig AS Signature;
";
            sig = db.Database.SqlQuery<string>(sql,
              DbExtensions.MakeSqlParameter("@packageID", packageID)
            ).SingleOrDefault();
            db.Commit();
          }
          catch (Exception ex)
          {
            log.SqlException(ex);
            db.Rollback();
            throw;
          }
        }
      }

      return sig;
    }

    public Task<string> ReadPackageSignature2Async(Guid packageID)
    {
      return Task.FromResult(ReadPackageSignature(packageID));
    }

    public long StartSession()
    {
      return Task.Run(async() => { return await StartSession2Async(); }).Result;
    }

    /// <summary>
    /// Database maintenance runs before the session is created, so inactive sessions and old
    /// history are cleaned out first; the session is then started under the package lock.
    /// </summary>
    public async Task<long> StartSession2Async()
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      await PerformDatabaseMaintenanceAsync();

      long sessionID;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.AcquirePackageLock();        // Make sure to block commits while important
          sessionID = db.StartSession();
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return sessionID;
    }

    /// <summary>
    /// Writes one chunk of an uploaded package into a session. The session must exist, must not be
    /// completed and must belong to the calling user. The chunk is then written in its own
    /// serializable transaction.
    /// </summary>
    public void AddSessionData(long sessionID, Int32 applyOrder, byte[] data, Int32 packagePosition, string signature)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (var sp = CreateSqlProcessor(false))
      {
        // This check runs on a processor without a transaction, separate from the write below.
        var sess = sp.SqlQueryEx<PdbDataModel.Entities._ActiveSessionEntry>(
            "SELECT {ALL} FROM {TABLE} WHERE SessionID = @sessionID",
          DbExtensions.MakeSqlParameter("@sessionID", sessionID)).SingleOrDefault();
        if (sess == null)
        {
          throw CmnGeneral.DebugHelp.NEW_EXCEPTION("No session with ID {0} exists!", sessionID.ToString());
        }
        if (sess.CompletedTime != null)
        {
          throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Session with ID {0} has already completed!", sessionID.ToString());
        }
        if (!sess.UserGUID.Equals(PdbClaims.ActiveUserGUID))
        {
          throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Session with ID {0} was created by another user!", sessionID.ToString());
        }
      }

      using (SqlProcessor sp = CreateSqlProcessor())
      {
        try
        {
          // The XLOCK on the existence check holds the row for this transaction, so two chunks for
          // the same session and ApplyOrder cannot both insert. A new row starts with empty data
          // and an empty signature when @signature is null; an existing signature changes only
          // when a new one is given. With @data null only the row, the signature and the activity
          // time are touched.
          string sql =
@"
IF( EXISTS(SELECT * FROM _ActiveSessionData WITH (XLOCK)
           WHERE (SessionID = @sessionID) AND (ApplyOrder = @applyOrder)) )
BEGIN
  --
  -- Update the signature on the existing record if necessary
  --
  IF( @signature IS NOT NULL )
  BEGIN
    UPDATE _ActiveSessionData
    SET Signature = @signature
    WHERE (SessionID = @sessionID) AND (ApplyOrder = @applyOrder);
  END;
END
ELSE
BEGIN
  --
  -- Insert a new record
  --
  INSERT INTO _ActiveSessionData(SessionID, ApplyOrder, PackageData, Signature)
  VALUES (@sessionID, @applyOrder, 0x, ISNULL(@signature, N''));
END;

IF( @data IS NOT NULL )
BEGIN
  --
  -- SQL Server won't automatically add fill space if the portion we are writing is past the end,
  -- so we have to do this explicitly in case a packet arrives out of order.
  --
  DECLARE @currentSize BIGINT;
  SELECT @currentSize = DATALENGTH(PackageData)
  FROM _ActiveSessionData
  WHERE (SessionID = @sessionID) AND (ApplyOrder = @applyOrder);

  IF( @position > @currentSize )
  BEGIN
    UPDATE _ActiveSessionData
    SET PackageData .WRITE(CAST(REPLICATE(CAST(0x00 AS VARBINARY(MAX)), @position - @currentSize) AS VARBINARY(MAX)), @currentSize, @position - @currentSize)
    WHERE (SessionID = @sessionID) AND (ApplyOrder = @applyOrder);
  END;

  --
  -- Set the data
  --
  UPDATE _ActiveSessionData
  SET PackageData .WRITE(@data, @position, DATALENGTH(@data))
  WHERE (SessionID = @sessionID) AND (ApplyOrder = @applyOrder);
END;

--
-- Update the last active time
--
UPDATE _ActiveSessions
SET LastActiveTime = GETUTCDATE()
WHERE SessionID = @sessionID;
";
          // .WRITE takes a 0-based offset. If the stored data is 1000 bytes and packagePosition is
          // 3000, the script first appends 2000 zero bytes at offset 1000 and then writes the
          // chunk at 3000, so chunks that arrive out of order still land at their positions.
          sp.ExecuteSqlWithAbort(sql,
            DbExtensions.MakeSqlParameter("@sessionID", sessionID),
            DbExtensions.MakeSqlParameter("@applyOrder", applyOrder),
            DbExtensions.MakeSqlParameter("@data", data),
            DbExtensions.MakeSqlParameter("@position", packagePosition),
            DbExtensions.MakeSqlParameter("@signature", signature));
          sp.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          sp.Rollback();
          throw;
        }
      }
    }

    public Task AddSessionData2Async(long sessionID, Int32 applyOrder, byte[] data, Int32 packagePosition, string signature)
    {
      AddSessionData(sessionID, applyOrder, data, packagePosition, signature);
      return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the session inside a short transaction, then queues the apply step on the background
    /// task engine with false as the last argument and returns the resulting task ID; the data is
    /// applied by that task, not before this returns.
    /// </summary>
    public long FinalizeSession(long sessionID)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.CheckSession(sessionID);

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return BackgroundTasks.ApplySessionData(BackgroundTaskEngine, sessionID, false);
    }

    public Task<long> FinalizeSession2Async(long sessionID)
    {
      return Task.FromResult(FinalizeSession(sessionID));
    }

    public long[] GetSessions(string userGUID=null)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      // The open (not yet finalized) sessions, of userGUID when given.
      using (PdbDataContext db = CreateContext())
        return db.GetOpenSessions(userGUID);
    }

    /// <summary>
    /// Throws when the session ID does not exist; completedTime stays null for sessions that are
    /// still open.
    /// </summary>
    public void GetSessionInfo(long sessionID, out string userGUID, out string comments, out DateTime lastActiveTime, out DateTime? completedTime)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          var session = db._ActiveSessions.Where(s => s.SessionID == sessionID).AsNoTracking().SingleOrDefault();

          if (session == null)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Session {0} not found!", sessionID);

          userGUID = session.UserGUID;
          comments = session.Comments;
          lastActiveTime = session.LastActiveTime;
          completedTime = session.CompletedTime;

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }

    /// <summary>
    /// Records one tracking row for "REGION_CRS_____" with both times converted to UTC, keyed by
    /// the local SynchGuid (empty text when that setting is absent), and then runs database
    /// maintenance synchronously before returning.
    /// </summary>
    public void AddSyncTrack(DateTime startTime, DateTime endTime)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      string synchGuid;

      using (var sp = CreateSqlProcessor())
      {
        try
        {
          synchGuid = PdbSettings.GetLocalSetting(sp, "SynchGuid");
          if (synchGuid == null)
            synchGuid = "";

          PdbSynchTrack rec = new PdbSynchTrack()
          {
            SynchGUID = synchGuid,
            RegionGUID = "REGION_CRS_____",
            Date = startTime.ToUniversalTime(),
            EndDate = endTime.ToUniversalTime(),
            UserGUID = PdbClaims.ActiveUserGUID,
          };

          sp.UpsertNow(rec);
          sp.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          throw;
        }
      }

      Task.Run(async () =>
      {
        await PerformDatabaseMaintenanceAsync();
      }).Wait();
    }

    /// <summary>
    /// No security principal and no privilege check. An account marked deleted (bIsDel not null and
    /// not 0) counts as not existing.
    /// </summary>
    public Task<bool> DoesUserExistAsync(string userGUID)
    {
      bool bExists;
      using (SqlProcessor sp = CreateSqlProcessor(false))
      {
        try
        {
          string sql =
@"
SELECT CASE WHEN(EXISTS
(
  SELECT * FROM PdbUserAccount
  WHERE (UserGUID = @userGUID)
    AND ((bIsDel IS NULL) OR (bIsDel = 0))
)) THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END;
";
          bExists = sp.SqlQuery<bool>(sql,
            DbExtensions.MakeSqlParameter("@userGUID", userGUID)
          ).Single();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          throw;
        }
      }

      return Task.FromResult(bExists);
    }

    /// <summary>
    /// Needs the Master privilege level. On a master database nothing is written and the call only
    /// commits; elsewhere the account with this UserGUID is updated or created from userConfig and
    /// upserted, so the local copy mirrors the master's record.
    /// </summary>
    public Task UpdateLocalUserRecordAsync(PdbUserConfig2 userConfig)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Master);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.AcquirePackageLock();        // Make sure to block commits while important

          if (db.DatabaseType != PDB_DB_TYPE.MASTER)
          {
            using (var sp = db.AsSqlProcessor())
            {
              PdbUserAccount acct = sp.SqlQueryEx<PdbUserAccount>(
                "SELECT {ALL} FROM {TABLE} WHERE UserGUID = @p0", userConfig.UserGUID).SingleOrDefault();
              if (acct == null)
              {
                acct = new PdbUserAccount();
                acct.UserGUID = userConfig.UserGUID;
              }
              acct.UserNameClearText = userConfig.UserNameClearText;
              acct.bUserMustChange = userConfig.bUserMustChange;
              acct.bUserCannotChange = userConfig.bUserCannotChange;
              acct.bAccountDisabled = userConfig.bAccountDisabled;
              acct.DateCreated = userConfig.DateCreated;
              acct.CreatorGuid = userConfig.CreatorGuid;
              acct.RegionDate = userConfig.RegionDate;
              acct.FeatureMask = userConfig.FeatureMask;
              acct.DateModified = userConfig.DateModified;
              acct.LastModBy = userConfig.LastModBy;
              acct.Privilege = userConfig.Privilege;
              acct.RegionGuid = userConfig.RegionGuid;
              acct.PermissionsInfoStr = userConfig.PermissionsInfoStr;
              acct.FullNameClearText = userConfig.FullNameClearText;
              acct.DescriptionClearText = userConfig.DescriptionClearText;
              acct.PhoneNoClearText = userConfig.PhoneNoClearText;
              acct.EmailClearText = userConfig.EmailClearText;
              acct.CustomInfo1ClearText = userConfig.CustomInfo1ClearText;
              acct.CustomInfo2ClearText = userConfig.CustomInfo2ClearText;
              acct.CustomInfo3ClearText = userConfig.CustomInfo3ClearText;
              sp.UpsertNow(acct);
            }
          }

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return Task.CompletedTask;
    }

    /// <summary>
    /// Three argument patterns are supported. Without robotPassword the caller must be an
    /// Administrator. With robotPassword but no destination, the stored robot password hash is
    /// checked instead and the "robot" identity is used. Passing destination always demands
    /// Administrator.
    /// </summary>
    public void PublishRegions(string robotPassword = null, string destination = null, string[] regionList = null)
    {
      if (robotPassword == null || destination != null)
      {
        SetSecurityPrincipal();

        PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);
      }

      // The database block is skipped only when robotPassword is null and both destination and
      // regionList are given. For example, robotPassword "x", destination null and regionList null
      // runs the hash check, reads "Region pub dest" and expands to every available region.
      if (robotPassword != null || destination == null || regionList == null)
      {
        if (robotPassword != null)
        {
          // Make sure that the "robot" account for verifying the public key can read the region configuration
          using (SqlProcessor sp = CreateSqlProcessor(false))
          {
            // Activating the "robot" account before the context is created gives the reads below
            // that account's identity.
            PdbUserAccount acct = PdbUserManagement.LookupAccountByGuid(sp, "robot", true);
            PdbUserManagement.ActivateIdentity(acct);
          }
        }

        using (PdbDataContext db = CreateContext())
        {
          try
          {
            if (robotPassword != null)
            {
              var hashData = db.GetLocalSetting("Robot password hash");

              byte[] savedHash = null;
              if (hashData != null)
              {
                // SetRobotPassword stores the hash as a T-SQL constant; parsing it back yields the
                // byte array that is compared with the hash of the given password.
                savedHash = (byte[])DbExtensions.TSQL_Parse(hashData);
              }

              byte[] givenHash = CmnGeneral.HashCalculator.QuickHash(robotPassword);
              // An unset hash rejects every robot password, as does a mismatch.
              if (savedHash == null || !givenHash.SequenceEqual(savedHash))
              {
                throw new System.Security.SecurityException("Invalid robot password!");
              }
            }

            if (destination == null)
            {
              destination = db.GetLocalSetting("Region pub dest");
              if (destination == null)
                throw CmnGeneral.DebugHelp.NEW_EXCEPTION("No region publishing destination has been configured!");
            }

            if (regionList == null || regionList.Contains("*"))
              regionList = db.GetAvailableRegions().Select(r => r.GUID).Union(new string[] { "REGION_CRS_____" }).ToArray(); // Make sure to include the "filter" region ...

            db.Commit();
          }
          catch (Exception ex)
          {
            log.SqlException(ex);
            db.Rollback();
            throw;
          }
        }
      }

      // One UTC timestamp identifies this publish run; the actual publishing happens in the queued
      // background task.
      DateTime publishTime = DateTime.UtcNow;

      BackgroundTasks.PublishRegions(BackgroundTaskEngine, regionList, destination, publishTime);
    }

    /// <summary>
    /// Returns an empty array while "Main Schema Upgraded" is set; otherwise only the PublishTime
    /// of each publish entry.
    /// </summary>
    public DateTime[] GetPublishedTimes(string[] requiredRegions = null)
    {
      bool upgrading;
      using (var sp = CreateSqlProcessor(false))
      {
        upgrading = !String.IsNullOrEmpty(PdbSettings.GetLocalSetting(sp, "Main Schema Upgraded"));
      }

      if (upgrading)
      {
        return new DateTime[0];
      }
      else
      {
        return Task.Run(async () => await GetPublishInfoAsync(requiredRegions)).Result.Select(
          info => info.PublishTime).ToArray();
      }
    }

    /// <summary>
    /// Reads publish entries from the configured destination and throws when none is configured.
    /// Entries whose schema has MainSchema 0 get this database's main schema and the compiled sync
    /// and procedure schema numbers, and are written back through the publisher, so the change
    /// persists.
    /// </summary>
    public Task<PublishInfo[]> GetPublishInfoAsync(string[] requiredRegions = null)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      PublishInfo[] infoSet;
      
      using (PdbDataContext db = CreateContext())
      {
        try
        {
          string sDest = db.GetLocalSetting("Region pub dest");
          if (sDest == null)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("No published data available!");

          var dest = PublishDestination.Parse(sDest);
          using (IPublisher publisher = dest.CreatePublisher())
          {
            infoSet = publisher.GetPublishInfo(requiredRegions);
            foreach (var info in infoSet)
            {
              var schema = info.Schema;
              if (schema.MainSchema == 0)
              {
                info.Schema = new SchemaInfo()
                {
                  MainSchema = db.Schema.MainSchema,
                  SyncSchema = PdbSchema.CurrentSyncSchema,
                  ProcSchema = PdbSchema.CurrentProcSchema,
                };
                publisher.SetPublishInfo(info);
              }
            }
          }

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return Task.FromResult(infoSet);
    }

    /// <summary>
    /// The database is only used to read the destination; the region list for publishTime comes
    /// from the publisher, outside any transaction.
    /// </summary>
    public string[] GetPublishedRegionList(DateTime publishTime)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      string[] regions;

      string sDest;
      using (PdbDataContext db = CreateContext())
      {
        try
        {
          sDest = db.GetLocalSetting("Region pub dest");
          if (sDest == null)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("No published data available!");

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      try
      {
        var dest = PublishDestination.Parse(sDest);
        using (IPublisher publisher = dest.CreatePublisher())
        {
          regions = publisher.GetRegionList(publishTime);
        }
      }
      catch (Exception ex)
      {
        log.SqlException(ex);
        throw;
      }

      return regions;
    }
    
    public Task<PublishApplyFrame> GetPublishApplyFrameAsync(DateTime publishTime)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      PublishApplyFrame applyFrame = new PublishApplyFrame();

      string sDest;
      using (PdbDataContext db = CreateContext())
      {
        try
        {
          sDest = db.GetLocalSetting("Region pub dest");
          if (sDest == null)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("No published data available!");

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      try
      {
        var dest = PublishDestination.Parse(sDest);
        using (IPublisher publisher = dest.CreatePublisher())
        {
          // Publish times are compared after converting both sides to UTC, so a local-time
          // argument still matches; SingleOrDefault throws if two entries share the same time.
          var pi = publisher.GetPublishInfo(null).Where(info => info.PublishTime.ToUniversalTime().Equals(publishTime.ToUniversalTime())).SingleOrDefault();
          if (pi == null)
          {
            throw new Exception($"No information available for publish at time {publishTime.ToUniversalTime()}!");
          }
          applyFrame.StartingApplyOrder = pi.StartingApplyOrder;
          applyFrame.EndingApplyOrder = pi.EndingApplyOrder;
        }
      }
      catch (Exception ex)
      {
        log.SqlException(ex);
        throw;
      }

      return Task.FromResult(applyFrame);
    }

    /// <summary>
    /// Besides returning the size, this stores the destination in the static cache under the full
    /// connection string, so a later GetPublishedData call can skip the settings lookup.
    /// </summary>
    public long GetPublishedDataSize(DateTime publishTime, string[] selectedRegions, out int blockSize)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      long size;

      string sDest;
      using (PdbDataContext db = CreateContext())
      {
        try
        {
          sDest = db.GetLocalSetting("Region pub dest");
          if (sDest == null)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("No published data available!");

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      try
      {
        lock (m_PublishDestinationCache)
        {
          m_PublishDestinationCache[ConnectionString.Full] = sDest;
        }
        var dest = PublishDestination.Parse(sDest);
        using (IPublisher publisher = dest.CreatePublisher())
        {
          blockSize = publisher.GetBlockSize();
          size = publisher.GetDataSize(publishTime, selectedRegions);
        }
      }
      catch (Exception ex)
      {
        log.SqlException(ex);
        throw;
      }

      return size;
    }

    /// <summary>
    /// Maps a full connection string to its "Region pub dest" value; every instance shares it. The
    /// lock on this dictionary also guards m_PublishTableChecker.
    /// </summary>
    static Dictionary<string, string> m_PublishDestinationCache = new Dictionary<string, string>();
    /// <summary>
    /// Built once from the private key and schema of the first database that needs it, then used
    /// for all connection strings.
    /// </summary>
    static PublishTableChecker m_PublishTableChecker = null;

    public byte[] GetPublishedData(DateTime publishTime, string regionGUID, string tableName, long position)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      byte[] data;

      try
      {
        string sDest;
        PublishTableChecker checker;
        // Both static fields are read under one lock; the database lookups below happen outside it
        // so the lock is never held during I/O.
        lock (m_PublishDestinationCache)
        {
          if (!m_PublishDestinationCache.TryGetValue(ConnectionString.Full, out sDest))
            sDest = null;
          checker = m_PublishTableChecker;
        }

        if (sDest == null)
        {
          using (PdbDataContext db = CreateContext())
          {
            try
            {
              sDest = db.GetLocalSetting("Region pub dest");
              if (sDest == null)
                throw CmnGeneral.DebugHelp.NEW_EXCEPTION("No published data available!");

              db.Commit();
            }
            catch
            {
              db.Rollback();
              throw;
            }
          }

          lock (m_PublishDestinationCache)
          {
            m_PublishDestinationCache[ConnectionString.Full] = sDest;
          }
        }

        if (checker == null)
        {
          string privateKey;
          IPdbSchema schema;

          using (PdbDataContext db = CreateContext())
          {
            try
            {
              privateKey = db.GetLocalSetting("Private key");
              if (privateKey == null)
                throw CmnGeneral.DebugHelp.NEW_EXCEPTION("The private key is missing!");

              schema = db.Schema;
              db.Commit();
            }
            catch
            {
              db.Rollback();
              throw;
            }
          }

          // Double check under the lock: if two calls both found no checker, only the first to get
          // here creates one and the other takes that instance.
          lock (m_PublishDestinationCache)
          {
            if (m_PublishTableChecker == null)
            {
              m_PublishTableChecker = new PublishTableChecker(privateKey, schema);
            }
            checker = m_PublishTableChecker;
          }
        }

        // Known tables are read from the publisher block by block. For any other table name,
        // position 0 returns the checker's empty-table data and any later position returns null,
        // which ends the client's read loop.
        if (checker.IsValidTableName(tableName))
        {
          var dest = PublishDestination.Parse(sDest);
          using (IPublisher publisher = dest.CreatePublisher())
          {
            data = publisher.GetDataBlock(publishTime, regionGUID, tableName, position);
          }
        }
        else
        {
          // If a client asks for a table we don't publish, just return an empty table ...
          if (position == 0)
          {
            data = checker.GetEmptyTableData(tableName);
          }
          else
          {
            data = null;
          }
        }


      }
      catch (Exception ex)
      {
        log.SqlException(ex);
        throw;
      }

      return data;

    }

    /// <summary>
    /// The instance method checks the caller and uses this database's task engine; the static
    /// overload does the actual reading of progress.
    /// </summary>
    public OperationProgress MonitorAsyncTask(long taskID, OperationProgress progress)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      MonitorAsyncTask(BackgroundTaskEngine, taskID, ref progress);

      return progress;
    }

    /// <summary>
    /// Fills progress from the task's status XML. The status root may itself be the Progress
    /// element or contain one as a child. Only values present in the XML overwrite the caller's
    /// progress, apart from the two descriptions, which are cleared first. TotalOperations -1 marks
    /// a finished task, and an ErrorMsg alongside it marks a failure.
    /// </summary>
    public static void MonitorAsyncTask(CmnWebAppExt.TaskEngine taskEngine, long taskID, ref OperationProgress progress)
    {
      progress.TaskDescription = null;
      progress.SubtaskDescription = null;

      var taskData = taskEngine.GetTaskData(taskID, true);

      XElement progressData;

      if (taskData.UserStatus.Name.ToString().Equals("Progress", StringComparison.Ordinal))
      {
        progressData = taskData.UserStatus;
      }
      else
      {
        progressData = taskData.UserStatus.Element("Progress");
      }

      if (progressData != null)
      {
        OperationProgress xp = progressData.ToObject<OperationProgress>();
        if (xp.TotalOperations.HasValue)
          progress.TotalOperations = xp.TotalOperations;
        if (xp.CompletedOperations.HasValue)
          progress.CompletedOperations = xp.CompletedOperations;
        if (xp.TaskDescription != null)
          progress.TaskDescription = xp.TaskDescription;
        if (xp.SubtaskDescription != null)
          progress.SubtaskDescription = xp.SubtaskDescription;
        if (xp.ErrorMsg != null)
          progress.ErrorMsg = xp.ErrorMsg;
      }
      else
      {
        // Without progress data the task reads as 0 of 1 done, which still counts as unfinished to
        // CompleteAsyncTask unless the status below overrides it.
        DebugHelp.TRACE("MonitorAsyncTask: No task progress is available\n");
        progress.TotalOperations = 1;
        progress.CompletedOperations = 0;
      }

      if (taskData.Status == CmnWebAppExt._WebApp_BackgroundTask.STATUS.ERROR)
      {
        log.Error(taskData.ErrorDetail);
        progress.TotalOperations = -1;
        progress.ErrorMsg = taskData.ErrorMsg;
      }
      else if (taskData.Status == CmnWebAppExt._WebApp_BackgroundTask.STATUS.COMPLETED)
      {
        progress.TotalOperations = -1;
      }
    }

    /// <summary>
    /// An unknown task ID is ignored. The task's owner, taken from its stored base settings, needs
    /// only User privilege to cancel it; anyone else needs Administrator.
    /// </summary>
    public void CancelAsyncTask(long taskID)
    {
      SetSecurityPrincipal();

      var taskEngine = BackgroundTaskEngine;

      var taskData = taskEngine.GetTaskData(taskID, false);
      if (taskData != null)
      {
        PdbUserManagement.RequirePrivilege(
          PdbSettings.GuidsAreEqual(BackgroundTasks.GetBaseSettings(taskData.UserSettings).ActiveClaims.UserGUID, PdbClaims.ActiveUserGUID)
          ? PDB_PRIVILEGE_LEVEL.User
          : PDB_PRIVILEGE_LEVEL.Administrator
          );

        taskEngine.CancelTask(taskID);
      }
    }

    /// <summary>
    /// Stores the quick hash of the password as a T-SQL constant string in a local setting;
    /// PublishRegions reads it back to check a robot password.
    /// </summary>
    public void SetRobotPassword(string robotPassword)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          byte[] hash = CmnGeneral.HashCalculator.QuickHash(robotPassword);

          string hashConst = CmnDatabaseExt.DbExtensions.TSQL_ToConstant(hash);

          db.SetLocalSetting("Robot password hash", hashConst);
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }


    /// <summary>
    /// Administrator only; the value is stored as given, and PublishDestination.Parse is only
    /// applied when it is later used.
    /// </summary>
    public void SetPublishDestination(string destination)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.SetLocalSetting("Region pub dest", destination);
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }

    public string GetPublishDestination()
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);

      string destination;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          destination = db.GetLocalSetting("Region pub dest");
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return destination;
    }

    /// <summary>
    /// Maps an account entity to the transfer object field by field; a null account gives null,
    /// which is how lookups that found nothing return null to callers.
    /// </summary>
    public static PdbUserConfig2 GetUserConfigFromAccount(PdbUserAccount userAcct)
    {
      PdbUserConfig2 cfg;

      if (userAcct == null)
      {
        cfg = null;
      }
      else
      {
        cfg = new PdbUserConfig2();
        cfg.UserGUID = userAcct.UserGUID;
        cfg.UserName = userAcct.UserName;
        cfg.FullName = userAcct.FullName;
        cfg.Description = userAcct.Description;
        cfg.Privilege = userAcct.Privilege;
        cfg.bUserMustChange = userAcct.bUserMustChange;
        cfg.bUserCannotChange = userAcct.bUserCannotChange;
        cfg.bAccountDisabled = userAcct.bAccountDisabled;
        cfg.RegionGuid = userAcct.RegionGuid;
        cfg.RegionDate = userAcct.RegionDate;
        cfg.PhoneNo = userAcct.PhoneNo;
        cfg.Email = userAcct.Email;
        cfg.CustomInfo1 = userAcct.CustomInfo1;
        cfg.CustomInfo2 = userAcct.CustomInfo2;
        cfg.CustomInfo3 = userAcct.CustomInfo3;
        cfg.FeatureMask = userAcct.FeatureMask;
        cfg.LoggingLevel = userAcct.LoggingLevel;
        cfg.PermissionsInfoStr = userAcct.PermissionsInfoStr;
        cfg.DateModified = userAcct.DateModified;
        cfg.DateCreated = userAcct.DateCreated;
        cfg.bIsDel = userAcct.bIsDel;
        cfg.DeleteInfo = userAcct.DeleteInfo;
        cfg.LastModBy = userAcct.LastModBy;
        cfg.CreatorGuid = userAcct.CreatorGuid;
        cfg.StatFlg = userAcct.StatFlg;
        cfg.ExternalLogins = userAcct.GetExternalLogins().ToArray();
      }

      return cfg;
    }

    public PdbUserConfig[] GetUserAccounts(string searchTerm = null)
    {
      return Task.Run(async () =>
      {
        return await GetUserAccounts2Async(searchTerm);
      }).Result;
    }

    /// <summary>
    /// Administrator only. Deleted accounts are always excluded. With searchTerm, an account
    /// matches when its user name, full name or email contains the term, using a case-sensitive
    /// comparison.
    /// </summary>
    public Task<PdbUserConfig2[]> GetUserAccounts2Async(string searchTerm = null)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);

      PdbUserConfig2[] accounts;

      using (Profiler profiler = new Profiler("GetUserAccounts"))
      {
        using (PdbDataContext db = CreateContext())
        {
          try
          {
            // AsEnumerable moves filtering into memory: every account row is loaded, and the
            // clear-text properties are read on the client side.
            accounts = db.PdbUserAccounts.AsNoTracking().AsEnumerable().Where(
              u =>
              {
                if (u.bIsDel.GetValueOrDefault() != 0)
                {
                  return false;
                }
                else if (searchTerm != null)
                {
                  // Each field is checked for null in its stored form before its clear-text value
                  // is searched.
                  if (u.UserName != null && u.UserNameClearText.Contains(searchTerm))
                    return true;
                  if (u.FullName != null && u.FullNameClearText.Contains(searchTerm))
                    return true;
                  if (u.Email != null && u.EmailClearText.Contains(searchTerm))
                    return true;
                  return false;
                }
                else
                {
                  return true;
                }
              }
            ).Select(u => GetUserConfigFromAccount(u)).ToArray();

            db.Commit();
          }
          catch (Exception ex)
          {
            log.SqlException(ex);
            db.Rollback();
            throw;
          }
        }
      }

      return Task.FromResult(accounts);
    }

    /// <summary>
    /// Includes deleted accounts. Callers below the user-administration level, which is Manager
    /// when ManagerCanAdministerUserAccounts is set and Administrator otherwise, see only their own
    /// record; regionGUID narrows the list further when given.
    /// </summary>
    public PdbUserInfo[] GetUserInfoList(string regionGUID=null)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      PdbUserInfo[] infoSet;
      string userGUID;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          var priv =
            db.AdminOptions.ManagerCanAdministerUserAccounts
            ? PDB_PRIVILEGE_LEVEL.Manager
            : PDB_PRIVILEGE_LEVEL.Administrator;

          userGUID = PdbClaims.ActivePrivilegeLevel >= priv ? null : PdbClaims.ActiveUserGUID;

          // A deleted account with empty DeleteInfo is shown as "name->name" in the same form
          // DeleteUserAccount and CreateUserAccount2Async write, so RestoreUserAccount-style
          // parsing still finds the name.
          infoSet = db.PdbUserAccounts.AsNoTracking().AsEnumerable().Where(
            u => (regionGUID == null
                    || (u.RegionGuid != null && PdbSettings.GuidsAreEqual(u.RegionGuid, regionGUID)))
                && (userGUID == null || PdbSettings.GuidsAreEqual(u.UserGUID, userGUID))
          ).Select(
            u => new PdbUserInfo()
            {
              m_UserGUID = u.UserGUID,
              m_RegionGUID = u.RegionGuid,
              m_UserName = u.UserNameClearText,
              m_FullName = u.FullNameClearText,
              m_Description = u.DescriptionClearText,
              m_DeleteInfo = (u.bIsDel ?? 0) != 0 && String.IsNullOrEmpty(u.DeleteInfo)
                           ? String.Format("{0}->{0}", u.UserNameClearText)
                           : u.DeleteInfo,
              m_Privilege = (int)u.Privilege,
              m_bDeleted = (u.bIsDel ?? 0) != 0,
              m_bAccountDisabled = (u.bAccountDisabled ?? 0) != 0,
              m_bUserMustChange = u.UserMustChangePassword,
              m_bUserCannotChange = u.UserCannotChangePassword,
              m_PhoneNo = u.PhoneNoClearText,
              m_Email = u.EmailClearText,
              m_CustomInfo1 = u.CustomInfo1ClearText,
              m_CustomInfo2 = u.CustomInfo2ClearText,
              m_CustomInfo3 = u.CustomInfo3ClearText,
              m_FeatureMask = u.FeatureMask,
            }
          ).ToArray();

          // The transaction is rolled back even on success; the method writes nothing.
          db.Rollback();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return infoSet;
    }

    public PdbUserConfig GetUserDetail(string userGUID)
    {
      return Task.Run(async () =>
      {
        return await GetUserDetail2Async(userGUID);
      }
      ).Result;
    }

    /// <summary>
    /// Reading one's own details needs only the Master level, while another user's details need
    /// Administrator. An unknown GUID returns null.
    /// </summary>
    public async Task<PdbUserConfig2> GetUserDetail2Async(string userGUID)
    {
      SetSecurityPrincipal();

      if (PdbSettings.GuidsAreEqual(userGUID, PdbClaims.ActiveUserGUID))
        PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Master);
      else
        PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);

      PdbUserAccount userAcct;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          userAcct = await db.PdbUserAccounts.AsNoTracking().Where(u => u.UserGUID == userGUID).SingleOrDefaultAsync();

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return GetUserConfigFromAccount(userAcct);
    }

    public PdbUserConfig UpdateUserAccount(string userGUID, PdbUserConfig updatedUser, string newPassword = null)
    {
      PdbUserConfig2 updatedUser2 = updatedUser is PdbUserConfig2 
        ? (PdbUserConfig2)updatedUser 
        : new PdbUserConfig2(updatedUser);

      return Task.Run(async () =>
      {
        return await UpdateUserAccount2Async(userGUID, updatedUser2, newPassword);
      }).Result;
    }

    /// <summary>
    /// Updates an account on the master. Users can always change their own contact fields, logging
    /// level and password; identity, region and flag fields need the user-administration level, and
    /// privilege, disabled state, feature mask and permissions can never be changed on one's own
    /// account. An unknown GUID changes nothing and returns null.
    /// </summary>
    public async Task<PdbUserConfig2> UpdateUserAccount2Async(string userGUID, PdbUserConfig2 updatedUser, string newPassword = null)
    {
      SetSecurityPrincipal();

      bool isActiveUser = PdbSettings.GuidsAreEqual(userGUID, PdbClaims.ActiveUserGUID);

      if (isActiveUser)
        PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);
      else
        PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Manager);

      PdbUserAccount userAcct;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.AcquirePackageLock();        // Make sure to block commits while important

          var priv =
            db.AdminOptions.ManagerCanAdministerUserAccounts
            ? PDB_PRIVILEGE_LEVEL.Manager
            : PDB_PRIVILEGE_LEVEL.Administrator;

          // The Manager check above is a first gate; this one raises the bar to Administrator when
          // managers may not administer accounts.
          if (!isActiveUser)
          {
            PdbUserManagement.RequirePrivilege(priv);
          }

          if (db.DatabaseType != PDB_DB_TYPE.MASTER)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("User accounts must be updated directly on the master!");

          userAcct = await db.PdbUserAccounts.Where(u => u.UserGUID == userGUID).SingleOrDefaultAsync();

          if (userAcct != null)
          {
            db.AddChangeDescription("User account update");
            db.EnableChangeTracking(true);

            DateTime utcNow = DateTime.UtcNow;
            userAcct.DateModified = utcNow;
            userAcct.LastModBy = PdbClaims.ActiveUserGUID;

            userAcct.PhoneNo = updatedUser.PhoneNo;
            userAcct.Email = updatedUser.Email;
            userAcct.CustomInfo1 = updatedUser.CustomInfo1;
            userAcct.CustomInfo2 = updatedUser.CustomInfo2;
            userAcct.CustomInfo3 = updatedUser.CustomInfo3;

            // LoggingLevelSetTime changes only when the level actually differs.
            if (userAcct.LoggingLevel != updatedUser.LoggingLevel)
            {
              userAcct.LoggingLevel = updatedUser.LoggingLevel;
              userAcct.LoggingLevelSetTime = utcNow;
            }

            if (newPassword != null)
            {
              string pwdFailure = db.GetPasswordDeficiencyIfConfigured(userAcct, newPassword, isActiveUser);
              if (pwdFailure != null)
                throw CmnGeneral.DebugHelp.NEW_EXCEPTION("{0}", pwdFailure);
              // SetLocalAccountPassword may change bUserMustChange, so the old value is restored
              // when someone else sets the password; for a self-change whatever that call leaves
              // is kept. Either value can still be overwritten further down by an administering
              // caller.
              var changeMustChange = userAcct.bUserMustChange;
              userAcct.SetLocalAccountPassword(newPassword, db.AdminOptions.WeakSecurityCompatible);
              if (!isActiveUser)
                userAcct.bUserMustChange = changeMustChange;
            }

            if ((int)PdbClaims.ActivePrivilegeLevel >= (int)priv)
            {
              userAcct.FullName = updatedUser.FullName;
              userAcct.Description = updatedUser.Description;

              // Renaming compares names case-insensitively. The active user cannot rename their
              // own account, and a rename requires a new password in the same call.
              if (!userAcct.UserNameClearText.Equals(updatedUser.UserNameClearText, StringComparison.OrdinalIgnoreCase))
              {
                if (isActiveUser)
                  throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Username can only be changed from a different account!");
                if (newPassword == null)
                  throw CmnGeneral.DebugHelp.NEW_EXCEPTION("A new password must be set when the username is changed!");

                // The conflict search loads all accounts into memory. A deleted account holding
                // the wanted name is freed by storing "old->old" in DeleteInfo and replacing its
                // name with its GUID; a live holder makes the call throw.
                PdbUserAccount existingUser = ((IEnumerable<PdbUserAccount>)db.PdbUserAccounts).Where(u => u.UserNameClearText.Equals(updatedUser.UserNameClearText, StringComparison.OrdinalIgnoreCase)).SingleOrDefault();
                if (existingUser != null)
                {
                  if (!existingUser.bIsDel.HasValue || existingUser.bIsDel.Value == 0)
                    throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Username is already in use!");
                  existingUser.DeleteInfo = string.Format("{0}->{0}", existingUser.UserNameClearText);
                  existingUser.UserNameClearText = existingUser.UserGUID;
                }
                userAcct.UserName = updatedUser.UserName;
              }

              if (!isActiveUser)
              {
                userAcct.Privilege = updatedUser.Privilege;
                userAcct.bAccountDisabled = updatedUser.bAccountDisabled;
                userAcct.FeatureMask = updatedUser.FeatureMask;
                userAcct.PermissionsInfoStr = updatedUser.PermissionsInfoStr;
              }
              userAcct.bUserMustChange = updatedUser.bUserMustChange;
              userAcct.bUserCannotChange = updatedUser.bUserCannotChange;
              userAcct.RegionGuid = updatedUser.RegionGuid;
              userAcct.RegionDate = updatedUser.RegionDate?.ToUniversalTime();

              if (updatedUser.ExternalLogins != null)
              {
                userAcct.SetExternalLogins(updatedUser.ExternalLogins);
              }
            }

            // SaveChanges runs while tracking is still on, so the changes are recorded under "User
            // account update" before tracking is turned off.
            db.SaveChanges();
            db.EnableChangeTracking(false);
            db.AddChangeDescription(null);
          }

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return GetUserConfigFromAccount(userAcct);
    }

    /// <summary>
    /// Changing one's own password needs the Master level, setting another's needs Manager, and
    /// Administrator when managers may not administer accounts. Deleted accounts are refused, and
    /// users flagged as cannot-change may not change their own password.
    /// </summary>
    public void SetUserPassword(string userGUID, string password)
    {
      SetSecurityPrincipal();

      bool bSelfUpdate = PdbSettings.GuidsAreEqual(userGUID, PdbClaims.ActiveUserGUID);
      if (bSelfUpdate)
        PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Master);
      else
        PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Manager);

      PdbUserAccount userAcct;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.AcquirePackageLock();        // Make sure to block commits while important

          if (!bSelfUpdate && !db.AdminOptions.ManagerCanAdministerUserAccounts)
          {
            PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);
          }

          if (db.DatabaseType != PDB_DB_TYPE.MASTER)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("User accounts must be updated directly on the master!");

          userAcct = db.PdbUserAccounts.Where(u => u.UserGUID == userGUID).SingleOrDefault();

          if (userAcct == null)
          {
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("User not found! ({0})", userGUID);
          }

          // Tracking is turned on before the deleted-user check, but a throw there rolls back the
          // whole transaction.
          db.AddChangeDescription("Set user password");
          db.EnableChangeTracking(true);

          if (userAcct.bIsDel != null && userAcct.bIsDel != 0)
          {
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("The password cannot be set for a deleted user!");
          }

          DateTime utcNow = DateTime.UtcNow;

          if (bSelfUpdate && userAcct.bUserCannotChange != null && userAcct.bUserCannotChange != 0)
          {
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("The password for this user cannot be changed.  See your administrator for assistance.");
          }

          string pwdFailure = db.GetPasswordDeficiencyIfConfigured(userAcct, password, bSelfUpdate);
          if (pwdFailure != null)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("{0}", pwdFailure);

          userAcct.LastModBy = PdbClaims.ActiveUserGUID;
          userAcct.DateModified = utcNow;
          // Same restore as in UpdateUserAccount2Async: an administrator reset keeps the account's
          // must-change flag as it was.
          var changeMustChange = userAcct.bUserMustChange;
          userAcct.SetLocalAccountPassword(password, db.AdminOptions.WeakSecurityCompatible);
          if (!bSelfUpdate)
            userAcct.bUserMustChange = changeMustChange;

          db.SaveChanges();
          db.EnableChangeTracking(false);
          db.AddChangeDescription(null);
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }

    public PdbUserConfig CreateUserAccount(PdbUserConfig newUser, string password)
    {
      PdbUserConfig2 newUser2 = newUser is PdbUserConfig2 
        ? (PdbUserConfig2)newUser 
        : new PdbUserConfig2(newUser);

      return Task.Run(async () =>
      {
        return await CreateUserAccount2Async(newUser2, password);
      }).Result;
    }

    /// <summary>
    /// Creates an account on the master database after a case-insensitive username check over every
    /// account; a deleted account holding the name is freed first. Null optional fields get
    /// defaults: flags and feature mask 0, region "REGION_CRS_____", region date now, logging level
    /// log4net Info, and empty text for the contact fields.
    /// </summary>
    public async Task<PdbUserConfig2> CreateUserAccount2Async(PdbUserConfig2 newUser, string password )
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Manager);

      PdbUserAccount user;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          DateTime utcNow = DateTime.UtcNow;

          db.AcquirePackageLock();        // Make sure to block commits while important

          if (!db.AdminOptions.ManagerCanAdministerUserAccounts)
          {
            PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);
          }

          if (db.DatabaseType != PDB_DB_TYPE.MASTER)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("User accounts must be updated directly on the master!");

          user = null;
          foreach (PdbUserAccount eUser in db.PdbUserAccounts)
          {
            if (eUser.UserNameClearText.Equals(newUser.UserNameClearText, StringComparison.OrdinalIgnoreCase))
            {
              user = eUser;
              break;
            }
          }

          if (user != null)
          {
            if (user.bIsDel == null || user.bIsDel == 0)//if bIsDel == 0 --> exist user
            {
              throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Username is already in use!");
            }
            else
            {
              user.DeleteInfo = string.Format("{0}->{0}", user.UserNameClearText);

              user.UserNameClearText = user.UserGUID; // This user is deleted, so reuse of it's username should be globally allowed ...
            }
          }
          
          // Privilege is the only required field; a null value throws before anything is tracked.
          if (newUser.Privilege == null)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Privilege level must be specified!");
          if (newUser.bUserMustChange == null)
            newUser.bUserMustChange = 0;
          if (newUser.bUserCannotChange == null)
            newUser.bUserCannotChange = 0;
          if (newUser.bAccountDisabled == null)
            newUser.bAccountDisabled = 0;
          if (string.IsNullOrEmpty(newUser.RegionGuid))
            newUser.RegionGuid = "REGION_CRS_____";
          if (newUser.RegionDate == null)
            newUser.RegionDate = utcNow;
          if (newUser.FeatureMask == null)
            newUser.FeatureMask = 0;
          if (newUser.LoggingLevel == null)
            newUser.LoggingLevel = log4net.Core.Level.Info.Value;

          db.AddChangeDescription("Create user account");
          db.EnableChangeTracking(true);

          // The entity gets a fresh GUID and is added to the context before its fields are filled,
          // and all of that happens inside change tracking.
          user = new PdbUserAccount();
          user.UserGUID = PdbSettings.MakeGuid();
          user.UpdateSecurityInfo();
          db.PdbUserAccounts.Add(user);

          user.UserName = newUser.UserName;
          user.FullName = newUser.FullName ?? "";
          user.Description = newUser.Description ?? "";
          user.Privilege = newUser.Privilege;
          user.bUserCannotChange = newUser.bUserCannotChange;
          user.bAccountDisabled = newUser.bAccountDisabled;
          user.DateModified = utcNow;
          user.DateCreated = utcNow;
          user.RegionGuid = newUser.RegionGuid;
          user.RegionDate = ((DateTime)newUser.RegionDate).ToUniversalTime();
          user.PhoneNo = newUser.PhoneNo ?? "";
          user.Email = newUser.Email ?? "";
          user.CustomInfo1 = newUser.CustomInfo1 ?? ""; 
          user.CustomInfo2 = newUser.CustomInfo2 ?? "";
          user.CustomInfo3 = newUser.CustomInfo3 ?? ""; 
          user.LastModBy = PdbClaims.ActiveUserGUID;
          user.CreatorGuid = user.LastModBy;
          user.FeatureMask = newUser.FeatureMask;
          user.LoggingLevel = newUser.LoggingLevel;
          user.LoggingLevelSetTime = utcNow;
          user.PermissionsInfoStr = newUser.PermissionsInfoStr;
          
          // The deficiency check passes true as its last argument for new accounts, just as a
          // self-update does.
          string pwdFailure = db.GetPasswordDeficiencyIfConfigured(user, password, true);
          if (pwdFailure != null)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("{0}", pwdFailure);
          user.SetLocalAccountPassword(password, db.AdminOptions.WeakSecurityCompatible);

          if (newUser.ExternalLogins != null)
          {
            user.SetExternalLogins(newUser.ExternalLogins);
          }

          // Assigned after SetLocalAccountPassword so that the requested must-change value wins
          // over anything that call sets.
          user.bUserMustChange = newUser.bUserMustChange;

          await db.SaveChangesAsync();

          db.EnableChangeTracking(false);
          db.AddChangeDescription(null);
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return GetUserConfigFromAccount(user);
    }

    /// <summary>
    /// Soft delete on the master: bIsDel becomes 1, DeleteInfo records "actor-&gt;username" and the
    /// name is replaced by the GUID so it can be reused. Users cannot delete themselves, and an
    /// already deleted or unknown account throws. The return value is true whenever the call does
    /// not throw.
    /// </summary>
    public bool DeleteUserAccount(string userGUID)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Manager);

      if (PdbSettings.GuidsAreEqual(userGUID, PdbClaims.ActiveUserGUID))
        throw CmnGeneral.DebugHelp.NEW_EXCEPTION("A user cannot delete their own account!");

      PdbUserAccount userAcct;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.AcquirePackageLock();        // Make sure to block commits while important

          if (!db.AdminOptions.ManagerCanAdministerUserAccounts)
          {
            PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);
          }

          if (db.DatabaseType != PDB_DB_TYPE.MASTER)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("User accounts must be updated directly on the master!");

          userAcct = db.PdbUserAccounts.Where(
            u => (u.bIsDel == null || u.bIsDel == 0) && u.UserGUID == userGUID
          ).SingleOrDefault();

          if (userAcct == null)
          {
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("User account not found!");
          }

          db.AddChangeDescription("Delete user account");
          db.EnableChangeTracking(true);

          userAcct.bIsDel = 1;
          userAcct.DeleteInfo = string.Format("{0}->{1}", PdbClaims.ActiveUserName, userAcct.UserNameClearText);
          userAcct.UserNameClearText = userAcct.UserGUID; // This user account is deleted, so reuse of it's name should be globally allowed ...

          db.SaveChanges();
          db.EnableChangeTracking(false);
          db.AddChangeDescription(null);
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return userAcct != null;
    }

    /// <summary>
    /// Reverses DeleteUserAccount. The name is taken from whatever follows the first "-&gt;" in
    /// DeleteInfo; for example, "admin-&gt;u1" restores "u1" and "u1-&gt;u1" also restores "u1". An
    /// empty DeleteInfo leaves the GUID as the name.
    /// </summary>
    public bool RestoreUserAccount(string userGUID)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Manager);

      if (PdbSettings.GuidsAreEqual(userGUID, PdbClaims.ActiveUserGUID))
        throw CmnGeneral.DebugHelp.NEW_EXCEPTION("A user cannot restore their own account!");

      PdbUserAccount userAcct;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.AcquirePackageLock();        // Make sure to block commits while important

          if (!db.AdminOptions.ManagerCanAdministerUserAccounts)
          {
            PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.Administrator);
          }

          if (db.DatabaseType != PDB_DB_TYPE.MASTER)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("User accounts must be updated directly on the master!");

          userAcct = db.PdbUserAccounts.Where(
            u => u.bIsDel != null && u.bIsDel != 0 && u.UserGUID == userGUID
          ).SingleOrDefault();

          if (userAcct == null)
          {
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("User account not found!");
          }

          db.AddChangeDescription("Restore user account");
          db.EnableChangeTracking(true);

          if (!String.IsNullOrEmpty(userAcct.DeleteInfo))
          {
            int i = userAcct.DeleteInfo.IndexOf("->");
            if (i >= 0)
              userAcct.UserNameClearText = userAcct.DeleteInfo.Substring(i + 2);
          }

          userAcct.bIsDel = 0;
          userAcct.DeleteInfo = "";

          db.SaveChanges();
          db.EnableChangeTracking(false);
          db.AddChangeDescription(null);
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return userAcct != null;
    }

    /// <summary>
    /// Blocking wrapper that passes null for the SQL engine version and the OS user.
    /// </summary>
    public long ReportSyncStarted(string mainAppVersion, string syncClientVersion, string[] selectedRegions)
    {
      return Task.Run(async () => await ReportSyncStarted2Async(mainAppVersion, syncClientVersion, selectedRegions, null, null)).Result;
    }

    /// <summary>
    /// Rejects clients whose version breaks the stored requirements, then records a statistics row
    /// and returns its SyncID. The Version constructor throws on a malformed string, both for the
    /// client's version and for stored bounds.
    /// </summary>
    public async Task<long> ReportSyncStarted2Async(string mainAppVersion, string syncClientVersion, string[] selectedRegions,
                                              string sqlEngineVersion, string osUser)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      Version syncClientVersionObj = new System.Version(syncClientVersion);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.AcquirePackageLock();        // Make sure to block commits while important

          var versionRequirements = _GetVersionRequirements(db);
          if (versionRequirements.AllowedClientVersions != null)
          {
            // When a list of allowed versions exists, only exact matches pass, so "2.1" does not
            // match "2.1.0".
            var allowedClientVersions = versionRequirements.AllowedClientVersions.Select(v => new Version(v)).ToArray();
            if (!allowedClientVersions.Contains(syncClientVersionObj))
              throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Sync client version {0} is not supported by the remote database!", syncClientVersion);
          }

          if (versionRequirements.MinimumVersion != null && syncClientVersionObj < new Version(versionRequirements.MinimumVersion))
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("The remote database requires at least client version {0}!", versionRequirements.MinimumVersion);

          if (versionRequirements.MaximumVersion != null && syncClientVersionObj > new Version(versionRequirements.MaximumVersion))
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("The remote database requires client versions no later than {0}!", versionRequirements.MaximumVersion);

          // The upgrade rule only applies once its deadline has passed. For example, with
          // Upgrade.Version "2.0", a 1.5 client is still accepted before UpgradeBy and rejected at
          // or after it.
          if (versionRequirements.Upgrade != null && !string.IsNullOrEmpty(versionRequirements.Upgrade.Version) && syncClientVersionObj < new Version(versionRequirements.Upgrade.Version) && DateTime.UtcNow >= versionRequirements.Upgrade.UpgradeBy)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("The remote database requires at least client version {0}!", versionRequirements.Upgrade.Version);

          var versionInfo = new _SyncStatisticsEntry.VersionInfoData()
          {
            ServerVersion = typeof(PdbSyncDirect).Assembly.GetName().Version.ToString(),
            ClientVersion = syncClientVersion,
            MainAppVersion = mainAppVersion,
            SqlEngineVersion = sqlEngineVersion,
            OsUser = osUser,
          };

          var syncStats = new PdbDataModel.Entities._SyncStatisticsEntry()
          {
            VersionInfo = versionInfo,
            UserGUID = PdbClaims.ActiveUserGUID,
            SelectedRegions = PdbDataContext.MakeSelectedRegionString(selectedRegions),
            StartTime = DateTime.UtcNow,
          };

          db._SyncStatistics.Add(syncStats);
          // SaveChangesAsync fills in the database-generated SyncID that is returned below.
          await db.SaveChangesAsync();

          db.Commit();

          return syncStats.SyncID;
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }

    /// <summary>
    /// Closes a statistics row once: it must exist, belong to the calling user and not already have
    /// an EndTime.
    /// </summary>
    public void ReportSyncEnded(long syncID, string errorMessage, long bytesPushed, long bytesPulled)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          var syncStats = db._SyncStatistics.Where(stats => stats.SyncID == syncID).SingleOrDefault();
          if (syncStats == null)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("No sync stats exist with the given ID!");
          if (!PdbSettings.GuidsAreEqual(syncStats.UserGUID, PdbClaims.ActiveUserGUID))
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("This user cannot update synchronization statistics for another user!");
          if (syncStats.EndTime != null)
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("The statistics record for this synchronization is closed!");

          syncStats.EndTime = DateTime.UtcNow;
          syncStats.ErrorMessage = errorMessage;
          syncStats.BytesPushed = bytesPushed;
          syncStats.BytesPulled = bytesPulled;

          db.SaveChanges();

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }

    /// <summary>
    /// The base class returns null; derived classes override this to answer license requests.
    /// </summary>
    public virtual Task<byte[]> HandleSiteLicenseRequestAsync(byte[] reqData)
    {
      return Task.FromResult<byte[]>(null);
    }
    
    public bool AnyUnpackagedChanges()
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      bool bAnyChanges;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          bAnyChanges = db.AnyUnpackagedChanges();
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return bAnyChanges;
    }

    /// <summary>
    /// Only queues the packaging on the background task engine and returns what PackageLocalChanges
    /// returns, without waiting for the work.
    /// </summary>
    public long PackageLocalChanges(string description = null)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      return BackgroundTasks.PackageLocalChanges( BackgroundTaskEngine, description );
    }

    public bool AnyIdlePackages()
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      bool bAnyIdles;

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          bAnyIdles = db.AnyIdlePackages();
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return bAnyIdles;
    }

    /// <summary>
    /// Same checks as FinalizeSession, but passes true to ApplySessionData.
    /// </summary>
    public Task<long> FinalizeSessionWithRollbackAsync(long sessionID)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.CheckSession(sessionID);

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }

      return Task.FromResult( BackgroundTasks.ApplySessionData(BackgroundTaskEngine, sessionID, true) );
    }

    public void ImportTableData(PdbDataContext.TABLE_ID eTableID, string dataFilePath, string signature, Action<int> reportProgress, System.Threading.CancellationToken cancellationToken)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.AcquirePackageLock();        // Make sure to block commits while important

          db.ImportTableData(eTableID, dataFilePath, signature, reportProgress, cancellationToken);
          db.Commit();
        }
        catch(Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }

    /// <summary>
    /// Stream variant of ImportTableData; it passes null as the signature.
    /// </summary>
    public void ImportTableData(PdbDataContext.TABLE_ID eTableID, Stream fileStream, Action<int> reportProgress, System.Threading.CancellationToken cancellationToken)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.AcquirePackageLock();        // Make sure to block commits while important

          db.ImportTableData(eTableID, fileStream, null, reportProgress, cancellationToken);
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }

    /// <summary>
    /// Walks the tables in sync order. Enabling turns triggers on before validating constraints;
    /// disabling turns constraints off before triggers. All of it runs in one transaction that
    /// commits at the end.
    /// </summary>
    public void EnableTableConstraints(bool bEnable = true)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (PdbDataContext db = CreateContext())
      using (SqlProcessor sp = db.AsSqlProcessor())
      {
        try
        {
          foreach (PdbDataContext.TABLE_ID dt in db.Schema.TableSyncOrder)
          {
            string tableName = db.Schema.GetEntityType(dt).GetTableName();
            if (bEnable)
            {
              sp.EnableTriggers(tableName, "dbo"); // Must enable triggers first in order for constraints to be re-enabled
              sp.ValidateConstraints(tableName, "dbo");
            }
            else
            {
              sp.DisableConstraints(tableName, "dbo");
              sp.DisableTriggers(tableName, "dbo");
            }
          }
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          throw;
        }
      }
    }

    public void ImportRegionPackage(string dataFilePath, string signature)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.AcquirePackageLock();        // Make sure to block commits while important

          db.ImportRegionPackage(dataFilePath, signature);
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }

    /// <summary>
    /// No security principal or privilege check; it refuses a database that already has user
    /// accounts or package history. In a single transaction it marks the database as master, uses
    /// one new GUID as both database and dataset ID, turns off weak-security compatibility, creates
    /// the key pair and the administrator account, clears the change history and adds the base
    /// package.
    /// </summary>
    public void ConfigureAsMaster(string adminName, string adminPassword)
    {
      using( SqlProcessor sp = CreateSqlProcessor() )
      {
        try
        {
          if (sp.SqlQuery<bool>(
@"
SELECT CASE WHEN
(
  EXISTS (SELECT * FROM PdbUserAccount) OR
  EXISTS (SELECT * FROM _PackageHistory)
)
THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END").Single()
            )
          {
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Database is already configured!");
          }

          string dbID = Guid.NewGuid().ToString();

          PdbSettings.SetLocalSetting(sp, "This DB Is Type", ((int)PDB_DB_TYPE.MASTER).ToString());
          PdbSettings.SetLocalSetting(sp, "Sync database ID", dbID);
          PdbSettings.SetLocalSetting(sp, "Sync dataset ID", dbID);
          PdbSettings.SetGlobalSetting(sp, "Weak Security Compat", "0");
          PdbDataContext.CreateNewMasterKeyPair(sp);
          PdbDataContext.AddDefaultUserAccount(sp, adminName, adminPassword, PDB_PRIVILEGE_LEVEL.Administrator, "Built-in administrator account");
          PdbDataContext.ClearChangeHistory(sp);
          PdbDataContext.AddBasePackage(sp);

          sp.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          throw;
        }
      }
    }

    /// <summary>
    /// Turns an empty database into a copy of a published one in a single transaction: it writes
    /// the identity and link settings, adds tracking rows, adjusts the PdbJob schema and clears the
    /// change history. Like ConfigureAsMaster it refuses a database that already has accounts or
    /// package history.
    /// </summary>
    public void ConfigurePublishedDatabase(
      Guid                          sourceDataSetID,
      SyncConnectionSpec            masterConnection,
      string                        publicKey,
      string[]                      publishedRegions,
      string[]                      activeRegions,
      string                        parentSynchGuid,
      string                        serverSyncLookupKey,
      string                        serverSyncRegionLookupKey,
      string                        lockdownSyncFlag,
      string                        dbIdent,
      PdbSettings.PDB_DB_TYPE       eType
    )
    {
      SetSecurityPrincipal();

      using (SqlProcessor sp = CreateSqlProcessor())
      {
        try
        {
          if (sp.SqlQuery<bool>(
@"
SELECT CASE WHEN
(
  EXISTS (SELECT * FROM PdbUserAccount) OR
  EXISTS (SELECT * FROM _PackageHistory)
)
THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END").Single()
            )
          {
            throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Database is already configured!");
          }

          SimplePair<string, string>[] configurations = 
          {
            new SimplePair<string, string> { A = "This DB Is Type", B = ((int)eType).ToString() },
            new SimplePair<string, string> { A = "Sync database ID", B = Guid.NewGuid().ToString() },
            new SimplePair<string, string> { A = "Sync dataset ID", B = sourceDataSetID.ToString() },
            new SimplePair<string, string> { A = "Master Connection", B = masterConnection.ToString() },
            new SimplePair<string, string> { A = "Public key", B = publicKey },
            new SimplePair<string, string> { A = "Published regions", B = PdbDataContext.MakeSelectedRegionString(publishedRegions) },
            new SimplePair<string, string> { A = "Active regions", B = PdbDataContext.MakeSelectedRegionString(activeRegions) },
            new SimplePair<string, string> { A = "SynchGuid", B = "¥¥¥¥¥¥¥¥¥¥¥¥¥¥¥¥" }, // Mark as invalid until initial sync is completed
            new SimplePair<string, string> { A = "ParentDbGuid", B = parentSynchGuid },
            new SimplePair<string, string> { A = "SLLK", B = serverSyncLookupKey },
            new SimplePair<string, string> { A = "SRLLK", B = serverSyncRegionLookupKey },
            new SimplePair<string, string> { A = "LDSF", B = lockdownSyncFlag },
            new SimplePair<string, string> { A = "Db Ident", B = "¥¥¥¥¥¥¥¥¥¥¥¥¥¥¥¥" }, // Mark as invalid until initial sync is completed
            new SimplePair<string, string> { A = "Parent Ident", B = dbIdent },
          };

          // Settings whose value is null are skipped rather than written, so an absent argument
          // leaves that setting unset.
          foreach (var config in configurations)
          {
            if (config.B != null)
            {
              PdbSettings.SetLocalSetting(sp, config.A, config.B);
            }
          }

          DateTime timeOfSynch = DateTime.UtcNow;

          // Adds fixed config and address tracking rows plus the same pair under the parent
          // SynchGuid, all dated from one second before timeOfSynch to timeOfSynch.
          sp.ExecuteSqlWithAbort(
            StringEx.Format(
@"
INSERT INTO PdbSynchTrack([SynchGUID], [RegionGUID], [Date], [EndDate], [UserGUID])
VALUES (N'{PDBS_PUBLISH_CFG}', N'{PDBS_TRACK_CONFIG_GUID}', @startDate, @endDate, @userGUID),
       (N'{PDBS_PUBLISH_FULLADDR}', N'{PDBS_TRACK_ADDRESS_GUID}', @startDate, @endDate, @userGUID),
       (@parentSynchGUID, N'{PDBS_TRACK_CONFIG_GUID}', @startDate, @endDate, @userGUID),
       (@parentSynchGUID, N'{PDBS_TRACK_ADDRESS_GUID}', @startDate, @endDate, @userGUID);
",
              new
              {
                PDBS_PUBLISH_CFG = "PUBLISH_CFG",
                PDBS_PUBLISH_FULLADDR = "PUBLISH_FULLADDR",
                PDBS_TRACK_CONFIG_GUID = "Config",
                PDBS_TRACK_ADDRESS_GUID = "FullAddress",
              }),
              DbExtensions.MakeSqlParameter("@parentSynchGUID", parentSynchGuid),
              DbExtensions.MakeSqlParameter("@startDate", timeOfSynch - TimeSpan.FromSeconds(1)),
              DbExtensions.MakeSqlParameter("@endDate", timeOfSynch),
              DbExtensions.MakeSqlParameter("@userGUID", PdbClaims.ActiveUserGUID)
          );

          // One extra tracking row per active region under the parent SynchGuid, with the same
          // time window; activeRegions must not be null here.
          foreach (var regionInfo in activeRegions)
          {
            sp.ExecuteSqlWithAbort(
              $@"
INSERT INTO PdbSynchTrack([SynchGUID], [RegionGUID], [Date], [EndDate], [UserGUID])
VALUES (@parentSynchGUID, @regionGUID, @startDate, @endDate, @userGUID);
",
              DbExtensions.MakeSqlParameter("@parentSynchGUID", parentSynchGuid),
              DbExtensions.MakeSqlParameter("@regionGUID", regionInfo),
              DbExtensions.MakeSqlParameter("@startDate", timeOfSynch - TimeSpan.FromSeconds(1)),
              DbExtensions.MakeSqlParameter("@endDate", timeOfSynch),
              DbExtensions.MakeSqlParameter("@userGUID", PdbClaims.ActiveUserGUID)
            );
          }

          // After this foreign key is dropped, the PdbJob delete trigger is redefined: it still
          // clears the other job tables before deleting the PdbJob rows, but leaves
          // PdbJobEquipment rows in place.
          sp.ExecuteSqlWithAbort(
@"
ALTER TABLE [dbo].[PdbJobEquipment] DROP CONSTRAINT [PdbJobEquipment$PdbJobEquipment_fk_1];
");

          sp.ExecuteSqlCommand(
@"
ALTER TRIGGER [dbo].[FK_CASCADE_PdbJob] ON [dbo].[PdbJob]
INSTEAD OF DELETE AS
BEGIN
  SET NOCOUNT ON;

	
  DELETE FROM [dbo].[JobAttribute]
  WHERE [JobGUID] IN
  (
    SELECT [JobGUID] FROM [DELETED]
  );

  DELETE FROM [dbo].[JobUserAccount]
  WHERE [JobGUID] IN
  (
    SELECT [JobGUID] FROM [DELETED]
  );

  DELETE FROM [dbo].[PdbJob_Print_Order]
  WHERE [JobGUID] IN
  (
    SELECT [JobGUID] FROM [DELETED]
  );

--  DELETE FROM [dbo].[PdbJobEquipment]
--  WHERE [JobGUID] IN
--  (
--    SELECT [JobGUID] FROM [DELETED]
--  );

  DELETE FROM [dbo].[PdbJobInfo]
  WHERE [JobGUID] IN
  (
    SELECT [JobGUID] FROM [DELETED]
  );

  DELETE FROM [dbo].[PdbJobArchive]
  WHERE [JobGUID] IN
  (
    SELECT [JobGUID] FROM [DELETED]
  );


	DELETE FROM [dbo].[PdbJob]
	WHERE [JobGUID] IN
	(
	  SELECT [JobGUID] FROM [DELETED]
	);
END;
"
          );

          PdbDataContext.ClearChangeHistory(sp);

          sp.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          throw;
        }
      }
    }

    /// <summary>
    /// No security principal or privilege check. It turns on password use and strong passwords,
    /// then truncates _ChangeLog in the same transaction, which also removes any log rows those
    /// writes produced.
    /// </summary>
    public void SetDefaultSettings()
    {
      using (SqlProcessor sp = CreateSqlProcessor())
      {
        try
        {
          PdbSettings.SetGlobalSetting(sp, "Use Passwords", "1");
          PdbSettings.SetGlobalSetting(sp, "Use Strong Passwords", "1");

          sp.ExecuteSqlWithAbort(
@"TRUNCATE TABLE _ChangeLog;");

          sp.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          throw;
        }
      }
    }

    /// <summary>
    /// Sets the schema-in-progress flag to true for this database's main schema; no security
    /// principal is set.
    /// </summary>
    public void ActivateNewDatabase()
    {
      using (PdbDataContext db = CreateContext())
      using (SqlProcessor sp = db.AsSqlProcessor())
      {
        try
        {
          PdbSettings.SetSchemaInProgressFlag(sp, db.Schema.MainSchema, true);
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          throw;
        }
      }
    }

    public void AddActiveRegions(IEnumerable<string> newRegions)
    {
      SetSecurityPrincipal();

      PdbUserManagement.RequirePrivilege(PDB_PRIVILEGE_LEVEL.User);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.AddActiveRegions(newRegions);
          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          db.Rollback();
          throw;
        }
      }
    }

    /// <summary>
    /// Stores claims for the "ADMINISTRATOR" account in ActiveClaims; they are only activated on
    /// the next SetSecurityPrincipal call, and from then on every call of this instance runs as
    /// that account.
    /// </summary>
    public void AuthenticateAsAdministrator()
    {
      using (SqlProcessor sp = CreateSqlProcessor(false))
      {
        try
        {
          var acct = PdbUserManagement.LookupAccountByUsername(sp, "ADMINISTRATOR");
          ActiveClaims = PdbUserManagement.GetAccountClaims(acct);
        }
        catch (Exception ex)
        {
          log.SqlException(ex);
          throw;
        }
      }
    }

    public string GetSqlEngineVersion()
    {
      string result;
      using (SqlProcessor sp = CreateSqlProcessor(false))
      {
        result = sp.SqlQuery<string>("SELECT @@VERSION;").Single();
      }
      return result;
    }

    // Shared methods ...

    public static void CompleteAsyncTask(CmnWebAppExt.TaskEngine taskEngine, long taskID, IProgressManager progressManager, TaskProgress taskProgress, long operationCount = 0)
    {
      OperationProgress progress = new OperationProgress();
      // Starting at -1 does not end the loop early, because MonitorAsyncTask overwrites
      // TotalOperations on the first poll.
      progress.TotalOperations = -1;
      long saveCompletedOps = taskProgress.CompletedOperations;

      while (true)
      {
        if (progressManager.CancelToken.IsCancellationRequested)
        {
          taskEngine.CancelTask(taskID);
          throw new OperationCanceledException();
        }

        MonitorAsyncTask(taskEngine, taskID, ref progress);

        if (progress.ErrorMsg != null)
          throw new Exception(progress.ErrorMsg);

        // MonitorAsyncTask sets TotalOperations to -1 on completion; errors have already thrown
        // above, so this branch means success and the completed count jumps to its final value.
        if (progress.TotalOperations <= 0)
        {
          taskProgress.CompletedOperations = (operationCount > 0) ? saveCompletedOps + operationCount : taskProgress.TotalOperations;
          break;
        }
        else
        {
          if (operationCount > 0)
          { // Incremental task progress
            taskProgress.CompletedOperations = saveCompletedOps + (((long)progress.CompletedOperations) * operationCount) / (long)progress.TotalOperations;
          }
          else
          {  // Absolute task progress
            taskProgress.CompletedOperations = (long)progress.CompletedOperations;
            taskProgress.TotalOperations = (long)progress.TotalOperations;
          }

          progressManager.Marshaller.Report(taskProgress);
          System.Threading.Thread.Sleep(1000);
        }
      }
    }

    /// <summary>
    /// Cleans up inactive sessions through the task engine, then under the package lock removes
    /// session data. On non-master databases it also trims _PackageHistory and tidies indexes
    /// before committing.
    /// </summary>
    protected async Task PerformDatabaseMaintenanceAsync()
    {
      bool bKeepPackageHistory = false;

      await BackgroundTasks.CleanupInactiveSessionsAsync(BackgroundTaskEngine);

      using (PdbDataContext db = CreateContext())
      {
        try
        {
          db.AcquirePackageLock();        // Make sure to block commits while important

          db.CleanupSessionData();
          if (db.DatabaseType != PDB_DB_TYPE.MASTER)
          {
            using (var sp = db.AsSqlProcessor())
            {
              if (bKeepPackageHistory)
              {
                sp.ExecuteSqlCommand(
@"
DECLARE @oldestApplyOrder BIGINT;

WITH list(ApplyOrder) AS
(
  SELECT TOP(50) ApplyOrder FROM _PackageHistory
  ORDER BY ApplyOrder DESC
)
SELECT @oldestApplyOrder = MIN(ApplyOrder)
FROM list;

DELETE FROM _PackageHistory
WHERE (ApplyOrder < @oldestApplyOrder)
  AND (SignatureTime < @oldestPackage);
",
                  DbExtensions.MakeSqlParameter("@oldestPackage", DateTime.UtcNow.Subtract(TimeSpan.FromDays(14))));
              }
              else
              {
                // Keeps only the package with the highest ApplyOrder; with an empty history MAX is
                // NULL, so the comparison matches nothing and no rows are deleted.
                sp.ExecuteSqlCommand(
@"
DECLARE @lastApplyOrder BIGINT;

SELECT @lastApplyOrder = MAX(ApplyOrder)
FROM _PackageHistory;

DELETE FROM _PackageHistory
WHERE (ApplyOrder < @lastApplyOrder);
");
              }

              sp.IndexCleanup(
                "",
                15, // Fragmentation percent at which to reorganize (minimum operation)
                95, // Fragmentation percent at which to rebuild (maximum operation)
                SqlMaintenance.IndexStatisticsScanMode.Limited
              );
            }
          }

          db.Commit();
        }
        catch (Exception ex)
        {
          log.SqlException(ex, "Error performing database maintenance.");
          db.Rollback();
          throw;
        }
      }
    }
  }
}
