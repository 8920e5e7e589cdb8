using System;

namespace PdbSyncInterface
{
	/// <summary>
	/// Schema levels of a database or a publish. A zero MainSchema means "not known".
	/// </summary>
	public struct SchemaInfo
	{
		public int MainSchema { get; set; }
		public int SyncSchema { get; set; }
		public int ProcSchema { get; set; }
	}

	/// <summary>
	/// What a publisher records about one publish: its time, schema and the range of master apply
	/// orders it covers. Kept as JSON beside the published data.
	/// </summary>
	public class PublishInfo
	{
		public DateTime PublishTime { get; set; }
		public SchemaInfo Schema { get; set; }
		public long StartingApplyOrder { get; set; }
		public long EndingApplyOrder { get; set; }
	}

	/// <summary>
	/// The range of master apply orders one publish covers.
	/// </summary>
	public class PublishApplyFrame
	{
		public long StartingApplyOrder { get; set; }
		public long EndingApplyOrder { get; set; }
	}
}
