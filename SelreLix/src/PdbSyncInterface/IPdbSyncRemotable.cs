/*
 * Declares the calls a sync client makes against a sync database. They cover database and region
 * configuration, listing and downloading master and active packages, upload sessions, published
 * data, background tasks, user accounts, version requirements and sync reporting. Many operations
 * come in a synchronous form and in one or more Task-returning forms with a number in the name,
 * and the numbered forms take extra arguments or return richer types. Several calls exchange long
 * identifiers: StartSession returns one and the session calls take a sessionID, ReportSyncStarted
 * returns one and ReportSyncEnded takes a syncID, and CheckForRemoteChanges outputs a taskID,
 * which is the argument MonitorAsyncTask and CancelAsyncTask take.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdbSyncInterface
{
	using PdbClaims = PdbLoginCommon.PdbUserManagement.PdbClaims;
	using PdbAdminOptions = PdbLoginCommon.PdbAdminOptions;
	using RegionInfo = PdbDataModel.PdbDataContext.RegionInfo;
	using DatabaseCfgValues = PdbDataModel.DatabaseCfgValues;
	using OperationProgress = PdbDataModel.OperationProgress;
	using PdbUserInfo = PdbSyncClientLib.PdbUserInfo;
	using VersionRequirements = SelreLix.WebApp.API.VersionRequirements;

	/// <summary>
	/// The calls a sync client makes on a sync database, whether the database is reached directly
	/// (PdbSyncDirect) or through the web API (PdbSyncRemotableClient, which the controller
	/// serves from a PdbSyncRemote). Only members that both implementations provide are here.
	/// </summary>
	public interface IPdbSyncRemotable : IDisposable
	{
		string Description { get; }
		PdbSyncLimits Limits { get; }
		PdbClaims ActiveClaims { get; }

		void TestConnection();
		void UpdateStoredProcedures();
		bool CheckForRemoteChanges(out long taskID);
		VersionRequirements GetVersionRequirements();
		void SetVersionRequirements(VersionRequirements requirements);
		/// <summary>
		/// Unlike SetVersionRequirements, this form also takes a cert byte array and returns a
		/// Task.
		/// </summary>
		Task SetVersionRequirements2Async(VersionRequirements requirements, byte[] cert);
		string GetVersionUsageReport();
		PdbSyncLimits GetLimits();
		PdbLoginInfo GetLoginInfo();
		PdbClaims GetLoginClaims(string userName, string password, out string masterConnection);
		PdbClaims GetActiveClaims();
		PdbAdminOptions GetDatabaseConfiguration();
		/// <summary>
		/// Returns three results at once through out parameters: the allowed retrieval regions (the
		/// type GetAllowedRetrievalRegions returns), the admin options (the type
		/// GetDatabaseConfiguration returns) and a master name.
		/// </summary>
		void GetRegionConfiguration(out RegionInfo[] allowedRetrievalRegions, out PdbAdminOptions dbConfig, out string masterName);
		void SetDatabaseConfiguration(PdbAdminOptions dbConfig);
		/// <summary>
		/// The numbered configuration pair works with named values split into global and local
		/// sets: the getter takes arrays of names, and the setter takes key/value pairs.
		/// </summary>
		Task<DatabaseCfgValues> GetDatabaseConfiguration2Async(string[] globalValues, string[] localValues);
		Task SetDatabaseConfiguration2Async(KeyValuePair<string,string>[] globalValues, KeyValuePair<string,string>[] localValues);
		void GetDatabaseInfo(out Guid databaseID, out Guid dataSetID, out string publicKey);
		Task<DatabaseInfo> GetSyncDatabaseInfoAsync();
		/// <summary>
		/// Outputs the same three values as GetDatabaseInfo plus five more strings, all as out
		/// parameters, whereas GetSyncDatabaseInfoAsync returns a single DatabaseInfo object.
		/// </summary>
		void GetDatabaseInfo2(out Guid databaseID, out Guid dataSetID, out string publicKey, out string synchGuid, out string serverSyncLookupKey, out string serverSyncRegionLookupKey, out string lockdownSyncFlag, out string dbIdent);
		RegionInfo[] GetAvailableRegions();
		RegionInfo[] GetAllowedRetrievalRegions();
		string[] GetOriginalPublishedRegions();
		string[] GetActiveRegions();
		string GetGlobalSetting(string name);
		Guid GetLatestMasterPackage(string[] selectedRegions);
		Task<MasterPackageInfo> GetLatestMasterPackage2Async(string[] selectedRegions);
		/// <summary>
		/// Its first argument has the Guid type that GetLatestMasterPackage returns, and it takes
		/// the same region selection.
		/// </summary>
		Guid DetermineStartingPoint(Guid latestMasterPackageID, string[] selectedRegions);
		Task<MasterPackageInfo> DetermineStartingPoint2Async(Guid latestMasterPackageID, string[] selectedRegions);
		/// <summary>
		/// Each master listing takes an afterPackageID and a region selection. The 3Async info form
		/// and the 2Async and 3Async list forms add a long maxMasterApplyOrder, and the List forms
		/// return a PackageListInfo instead of an array.
		/// </summary>
		PackageInfo[] GetMasterPackageInfo(Guid afterPackageID, string[] selectedRegions);
		Task<PackageInfo[]> GetMasterPackageInfo2Async(Guid afterPackageID, string[] selectedRegions);
		Task<PackageInfo[]> GetMasterPackageInfo3Async(Guid afterPackageID, string[] selectedRegions, long maxMasterApplyOrder);
		Task<PackageListInfo> GetMasterPackageListInfoAsync(Guid afterPackageID, string[] selectedRegions);
		Task<PackageListInfo> GetMasterPackageListInfo2Async(Guid afterPackageID, string[] selectedRegions, long maxMasterApplyOrder);
		Task<PackageListInfo> GetMasterPackageListInfo3Async(Guid afterPackageID, string[] selectedRegions, long maxMasterApplyOrder);
		/// <summary>
		/// Here afterPackageID is nullable, unlike in the master listings, and this non-numbered
		/// form is the only active listing without a region selection.
		/// </summary>
		PackageInfo[] GetActivePackageInfo(Guid? afterPackageID);
		Task<PackageInfo[]> GetActivePackageInfo2Async(Guid? afterPackageID, string[] selectedRegions);
		Task<PackageListInfo> GetActivePackageListInfoAsync(Guid? afterPackageID, string[] selectedRegions);
		Task<PackageListInfo> GetActivePackageListInfo2Async(Guid? afterPackageID, string[] selectedRegions);
		PackageInfo[] FilterActivePackages(PackageInfo[] activePackages, Guid latestCommonMasterPackageID);
		Task<PackageInfoSet> FindExistingPackagesAsync(Guid[] checkPackages, bool bCheckMasterPackages);
		byte[] ReadPackageData(Guid packageID, int offset, int count);
		Task<byte[]> ReadPackageData2Async(Guid packageID, int offset, int count);
		string ReadPackageSignature(Guid packageID);
		Task<string> ReadPackageSignature2Async(Guid packageID);
		long StartSession();
		Task<long> StartSession2Async();
		void AddSessionData(long sessionID, int applyOrder, byte[] data, int packagePosition, string signature);
		Task AddSessionData2Async(long sessionID, int applyOrder, byte[] data, int packagePosition, string signature);
		long FinalizeSession(long sessionID);
		Task<long> FinalizeSession2Async(long sessionID);
		long[] GetSessions(string userGUID);
		void GetSessionInfo(long sessionID, out string userGUID, out string comments, out DateTime lastActiveTime, out DateTime? completedTime);
		void PublishRegions(string robotPassword, string destination, string[] regionList);
		DateTime[] GetPublishedTimes(string[] requiredRegions);
		Task<PublishInfo[]> GetPublishInfoAsync(string[] requiredRegions);
		string[] GetPublishedRegionList(DateTime publishTime);
		Task<PublishApplyFrame> GetPublishApplyFrameAsync(DateTime publishTime);
		/// <summary>
		/// In the web client, blockSize comes from the same response that carries the size.
		/// GetPublishedData then reads one region and table at a long position.
		/// </summary>
		long GetPublishedDataSize(DateTime publishTime, string[] selectedRegions, out int blockSize);
		byte[] GetPublishedData(DateTime publishTime, string regionGUID, string tableName, long position);
		/// <summary>
		/// Takes an OperationProgress and returns one. The web client posts the given progress and
		/// returns the one decoded from the response.
		/// </summary>
		OperationProgress MonitorAsyncTask(long taskID, OperationProgress progress);
		void CancelAsyncTask(long taskID);
		void SetRobotPassword(string robotPassword);
		void SetPublishDestination(string destination);
		string GetPublishDestination();
		PdbUserConfig[] GetUserAccounts(string searchTerm);
		Task<PdbUserConfig2[]> GetUserAccounts2Async(string searchTerm);
		PdbUserInfo[] GetUserInfoList(string regionGUID);
		PdbUserConfig GetUserDetail(string userGUID);
		Task<PdbUserConfig2> GetUserDetail2Async(string userGUID);
		/// <summary>
		/// The user-account calls come in a PdbUserConfig form and a 2Async PdbUserConfig2 form,
		/// and update and create also take a password string.
		/// </summary>
		PdbUserConfig UpdateUserAccount(string userGUID, PdbUserConfig updatedUser, string newPassword);
		Task<PdbUserConfig2> UpdateUserAccount2Async(string userGUID, PdbUserConfig2 updatedUser, string newPassword);
		void SetUserPassword(string userGUID, string password);
		PdbUserConfig CreateUserAccount(PdbUserConfig newUser, string password);
		Task<PdbUserConfig2> CreateUserAccount2Async(PdbUserConfig2 newUser, string password);
		bool DeleteUserAccount(string userGUID);
		bool RestoreUserAccount(string userGUID);
		long ReportSyncStarted(string mainAppVersion, string syncClientVersion, string[] selectedRegions);
		/// <summary>
		/// This form also reports an SQL engine version and an OS user, which the synchronous form
		/// does not.
		/// </summary>
		Task<long> ReportSyncStarted2Async(string mainAppVersion, string syncClientVersion, string[] selectedRegions, string sqlEngineVersion, string osUser);
		void ReportSyncEnded(long syncID, string errorMessage, long bytesPushed, long bytesPulled);
		Task<byte[]> HandleSiteLicenseRequestAsync(byte[] reqData);
	}
}
