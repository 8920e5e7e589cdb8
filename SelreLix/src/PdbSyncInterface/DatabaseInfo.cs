using System;

namespace PdbSyncInterface
{
	/// <summary>
	/// Identity of a sync database: its own ID, the data set it belongs to, its public key and its
	/// schema levels.
	/// </summary>
	public class DatabaseInfo
	{
		public Guid DatabaseID { get; set; }
		public Guid DataSetID { get; set; }
		public string PublicKey { get; set; }
		public SchemaInfo Schema { get; set; }
	}

	/// <summary>
	/// What a client needs before it logs in: where the master is.
	/// </summary>
	public class PdbLoginInfo
	{
		public string MasterURL { get; set; }
	}

	/// <summary>
	/// Limits a sync database applies to its replies. A new instance sets no limit.
	/// </summary>
	public class PdbSyncLimits
	{
		/// <summary>
		/// The most packages one package listing returns (the TOP of its query); int.MaxValue when
		/// there is no limit.
		/// </summary>
		public int MaxPackageInfoCount { get; set; } = int.MaxValue;
	}
}
