using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Linq;

namespace CmnWebAppExt
{
	//=================================================================================================
	/// <summary>
	/// One row of _WebApp_BackgroundTask: a task of the TaskEngine. UserSettings is what the task
	/// was queued with (the queuer's format, e.g. JSON); UserStatus is the progress XML the task
	/// body reports; ErrorMsg/ErrorDetail are the message and the full text of the exception that
	/// ended it.
	/// </summary>
	//=================================================================================================
	[Table("_WebApp_BackgroundTask")]
	public class _WebApp_BackgroundTask
	{
		/// <summary>
		/// QUEUED until an engine starts it, RUNNING while its body runs, then COMPLETED or ERROR. A
		/// cancelled task ends as ERROR with the message CancelledMessage.
		/// </summary>
		public enum STATUS
		{
			QUEUED = 0,
			RUNNING = 1,
			COMPLETED = 2,
			ERROR = 3,
		}

		public const string CancelledMessage = "The task was cancelled.";

		[Key]
		public long TaskID { get; set; }
		public string TaskType { get; set; }
		public string UserGUID { get; set; }
		[Column("Status")]
		public int StatusValue { get; set; }
		[Column("UserStatus")]
		public string UserStatusXml { get; set; }
		public string UserSettings { get; set; }
		public string ErrorMsg { get; set; }
		public string ErrorDetail { get; set; }
		public DateTime CreateTime { get; set; }
		public DateTime UpdateTime { get; set; }

		[NotMapped]
		public STATUS Status
		{
			get { return (STATUS)StatusValue; }
		}

		/// <summary>
		/// Filled by TaskEngine.GetTaskData when asked for: the body's last report, or an empty
		/// &lt;Status/&gt; element before the first.
		/// </summary>
		[NotMapped]
		public XElement UserStatus { get; set; }
	}
}
