using System;

namespace SelreLix
{
	//#################################################################################################################
	/// <summary>
	/// A publish destination: stores region snapshots, each a set of tables written in blocks, under a publish time,
	/// together with the published region list and the publish info. PublishDestination.CreatePublisher builds one.
	/// PublishInfo is PdbSyncInterface.PublishInfo.
	/// </summary>
	public interface IPublisher : IDisposable
	{
		int GetBlockSize();

		void SetRegionList(DateTime publishTime, string[] regionList);
		string[] GetRegionList(DateTime publishTime);

		void SetPublishInfo(PublishInfo info);
		/// <summary>
		/// Publishes newest first. "*" in requiredRegions, like null, requires every region of the publish's
		/// region list to be complete.
		/// </summary>
		PublishInfo[] GetPublishInfo(string[] requiredRegions = null);

		/// <summary>
		/// Stores data[offset .. offset+count) (count -1: to the end of data) as the block of the table
		/// starting at position.
		/// </summary>
		void SetDataBlock(DateTime publishTime, string regionGUID, string tableName,
			long position, byte[] data, int offset = 0, int count = -1);
		/// <summary>
		/// At most one block from position on; null at or past the end of the table.
		/// </summary>
		byte[] GetDataBlock(DateTime publishTime, string regionGUID, string tableName, long position);

		/// <summary>
		/// Marks the region as completely written; totalSize is what GetDataSize adds up.
		/// </summary>
		void CloseRegion(DateTime publishTime, string regionGUID, long totalSize);
		/// <summary>
		/// Keeps the newest maxCount publishes and deletes the others.
		/// </summary>
		void RemoveOldFiles(int maxCount, DateTime firstPublishTime);
		long GetDataSize(DateTime publishTime, string[] selectedRegions);
	}
}
