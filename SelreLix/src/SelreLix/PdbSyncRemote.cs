/*
 * Stores a database description, a connection string and a site-license service address in static
 * fields that every instance shares; SetDatabase also points the database log appender at that
 * connection and starts a background log flush. The constructor copies these static values, so
 * SetDatabase and SetSiteLicenseServiceAddress need to run before instances are created.
 * Site-license requests are tagged with the client IP from the supplied delegate and passed whole
 * to the site-license handler.
 */
using System;
using System.Data;
using System.Reflection;
using System.Threading.Tasks;

using CmnGeneral;
using CmnDatabaseExt;
using PdbDataModel;
using PdbLoginCommon;
using PdbSyncInterface;

namespace SelreLix
{
	/// <summary>
	/// 
	/// This class seems deprecated. The active code is the one in PdbSyncViaServer.cs.
	/// 
	/// </summary>
	public class PdbSyncRemote : PdbSyncDirect
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		protected static string m_Description;
		public static string RemoteDescription {
			get {
				return m_Description;
			}
		}
		
		protected static string m_SiteLicenseServiceAddress;
		
		protected static SqlConnectionString m_ConnectionString = "";
		public static SqlConnectionString RemoteConnectionString {
			get {
				return m_ConnectionString;
			}
		}
		
		public override bool IsRemoteClient {
			get {
				return true;
			}
		}

		private Func<string> m_GetClientIP;

		private PdbSiteLicenseHandler_Sync m_SiteLicenseHandler;
		
		public static void SetDatabase(string description, SqlConnectionString connectionString = null)
		{
			m_Description = description;
			// With no connection string given, the description itself is converted into the
			// connection string.
			if (connectionString == null)
				m_ConnectionString = m_Description;
			else
				m_ConnectionString = connectionString;

			DbLogAppender.ConnectionString = m_ConnectionString;
			// The flush task is neither awaited nor kept, and each call to SetDatabase starts
			// another one.
			Task.Run(() =>
			{
				DbLogAppender.LogFlushTask(TimeSpan.FromSeconds(10));
			});
		}

		public static void SetSiteLicenseServiceAddress(string serviceAddress)
		{
			m_SiteLicenseServiceAddress = serviceAddress;
		}

		public PdbSyncRemote(Func<string> getClientIP)
		{
			m_Limits = new PdbSyncLimits(); // Remote clients do not have limits.
			ConnectionString = m_ConnectionString;

			m_GetClientIP = getClientIP;

			// The handler's factory calls the inherited CreateSqlProcessor with no transaction,
			// not the static one declared below.
			m_SiteLicenseHandler = new PdbSiteLicenseHandler_Sync(m_SiteLicenseServiceAddress, () => base.CreateSqlProcessor(false));
		}

		public static PdbDataContext CreateContext(bool bTrackChanges = false)
		{
			return new PdbDataContext(m_ConnectionString, null, false, true, false, bTrackChanges);
		}

		public static SqlProcessor CreateSqlProcessor(bool bCreateTransaction = true)
		{
			// We only need 120 s for all remote operations (pretty long already).
			return new SqlProcessor(m_ConnectionString, bCreateTransaction, 120, IsolationLevel.Serializable);
		}
		
        public override Task<byte[]> HandleSiteLicenseRequestAsync(byte[] reqData)
        {
			SetSecurityPrincipal("HandleSiteLicenseRequestAsync");
			PdbUserManagement.RequirePrivilege(PdbUserManagement.PDB_PRIVILEGE_LEVEL.Pdb_View);
			var ip = m_GetClientIP();
			// The whole request buffer is passed, from offset 0 to its full length.
			return Task.FromResult(m_SiteLicenseHandler.HandleRawRequest(ip, reqData, 0, reqData.Length));
        }
	}
}
