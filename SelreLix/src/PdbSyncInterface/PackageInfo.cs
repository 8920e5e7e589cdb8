using System;

namespace PdbSyncInterface
{
	/// <summary>
	/// One package in a listing: its ID and the length of its data in bytes. Listings are read with
	/// Database.SqlQuery&lt;PackageInfo&gt;, which fills properties by column name ("ID", "Length").
	/// </summary>
	public class PackageInfo
	{
		public Guid ID { get; set; }
		public int Length { get; set; }
	}

	/// <summary>
	/// The total size of a package listing and the ID of its last package.
	/// </summary>
	public class PackageListInfo
	{
		public long TotalSize { get; set; }
		public Guid LastID { get; set; }
	}

	/// <summary>
	/// The packages found among master (history) and active packages. A struct, so a default value
	/// can have its members filled one at a time.
	/// </summary>
	public struct PackageInfoSet
	{
		public PackageInfo[] MasterPackages { get; set; }
		public PackageInfo[] ActivePackages { get; set; }
	}

	/// <summary>
	/// A master package and the time it was signed.
	/// </summary>
	public class MasterPackageInfo
	{
		public Guid ID { get; set; }
		public DateTime SignatureTime { get; set; }
	}
}
