namespace CmnDatabaseExt
{
	/// <summary>
	/// Settings for index maintenance (SqlProcessor.IndexCleanup).
	/// </summary>
	public static class SqlMaintenance
	{
		/// <summary>
		/// How thoroughly sys.dm_db_index_physical_stats scans the indexes to measure fragmentation.
		/// </summary>
		public enum IndexStatisticsScanMode
		{
			Limited,
			Sampled,
			Detailed,
		}
	}
}
