/*
 * Holds the connection string, description and stored claims that PdbSyncDirect works against. The
 * background task engine is looked up again from the connection string each time it is read.
 */
using PdbDataModel;
using CmnDatabaseExt;
using SelreLix.WebApp;
using PdbSyncCommon;
using PdbSyncInterface;
using PdbSyncClientLib;
using PdbLoginCommon;
using PdbDataModel.Entities;

namespace SelreLix
{
  public partial class PdbSyncDirect : IPdbSyncRemotable
  {
    public CmnDatabaseExt.SqlConnectionString ConnectionString { get; protected set; }
    public string Description { get; protected set; }
    public PdbLoginCommon.PdbUserManagement.PdbClaims ActiveClaims { get; protected set; }
    public CmnWebAppExt.TaskEngine BackgroundTaskEngine { get { return BackgroundTasks.GetTaskEngine(ConnectionString); } }
  }
}
