using PdbDataModel;
using System;

namespace SelreLix
{
    /// <summary>
    /// Holds search criteria. These are an optional time window, a description, a user GUID and
    /// regions, two search flags, and a list of table, field and value conditions joined according
    /// to Mode.
    /// </summary>
    public class PackageCriteria
    {
        public enum CombineMode
        {
            Any,
            All
        }
        public class TableValue
        {
            /// <summary>
            /// The table may be left null, so a condition can name only a field and a value.
            /// </summary>
            public PdbDataContext.TABLE_ID? TableID { get; set; }
            public string FieldName { get; set; }
            public string FieldValue { get; set; }
        }
        /// <summary>
        /// Both bounds are nullable, so either end of the time range can be left open.
        /// </summary>
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string Description { get; set; }
        public string UserGUID { get; set; }
        public string[] RegionList { get; set; }
        public bool SearchContents { get; set; }
        public bool SearchUnappliedData { get; set; }
        public CombineMode Mode { get; set; }
        public TableValue[] ValueList { get; set; }
    }
}
