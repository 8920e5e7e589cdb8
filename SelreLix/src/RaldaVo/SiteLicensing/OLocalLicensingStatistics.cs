namespace RaldaVo.SiteLicensing
{
 	using System;
	using System.Text;


	///  <summary>
	/// OLocalLicensingStatistics
	/// Singleton Class to hold local licensing Service Statistics.
	///  </summary>
	///  <REMARKS></REMARKS>
	
	//SL-803 include count of site key validation failures (additional counter)
	internal class OLocalLicensingStatistics
	{
		///  <summary> singleton instance</summary>
		private static OLocalLicensingStatistics m_Instance = new OLocalLicensingStatistics();

		///  <summary> instance accessor</summary>
		public static OLocalLicensingStatistics Instance
		{
			get
			{
				return m_Instance;
			}
		}	//	public static OLocalLicensingStatistics Instance

		///  <summary> time the service started</summary>
		private DateTime m_StartTime;
		///  <summary> time of last successful connection</summary>
		private DateTime m_LastSuccessfullConnectionTime;
		///  <summary> time of last request</summary>
		private DateTime m_LastRequestTime;
		///  <summary> # of requests that failed server side</summary>
		private int m_ErrorCount;
		///  <summary> # of successful requests</summary>
		private int m_SuccessCount;
		///  <summary> # of failure from ((Both Invalid Site License and Fail Login) </summary>
		private int m_FailedLoginCount;
		///  <summary># of failures on validations - SL-803</summary>
		private int m_FailedValidationCount;

		#region public properties ///////////////////////////////////////////////////

		///  <summary> accessor for Start Time</summary>
		public DateTime StartTime
		{
			get
			{
				return m_StartTime;
			}
		}	//	public DateTime StartTime


		///  <summary> accessor for Date Time of last Successful interaction</summary>
		public DateTime LastSuccessfulConnectionTime
		{
			get
			{
				return m_LastSuccessfullConnectionTime;
			}
		}	//	public DateTime LastSuccessfulConnectionTime

		///  <summary> accessor for Date Time of last request</summary>
		public DateTime LastRequestTime
		{
			get
			{
				return m_LastRequestTime;
			}
		}	//	public DateTime LastRequestTime

		///  <summary> accessor for number of failed server requests</summary>
		public int ErrorCount
		{
			get
			{
				return m_ErrorCount;
			}
		}	//	public int ErrorCount

		///  <summary> accessor for number of successful requests</summary>
		public int SuccessCount
		{
			get
			{
				return m_SuccessCount;
			}
		}	//	public int SuccessCount

		///  <summary> accessor for number of failed logins</summary>
		public int FailedLoginCount
		{
			get
			{
				return m_FailedLoginCount;
			}
		}	//	public int FailedLoginCount

		//SL-803 support site key validation failure counter
		///  <summary> accessor for number of site key validation failures</summary>
		public int SiteKeyValidationFailureCount
		{
			get
			{
				return m_FailedValidationCount;
			}
		}	//	public int SiteKeyValidationFailureCount

		#endregion	//	public properties /////////////////////////////////////////////////

        /// <summary>
        /// Counters change only under this lock, but readers and ToString read the fields without
        /// taking it.
        /// </summary>
        private Object m_LockObj = new Object();
		private OLocalLicensingStatistics() 
		{
			m_ErrorCount = 0;
			m_SuccessCount = 0;
			m_FailedLoginCount = 0;
			//SL-803 add site key validation failure counter
			m_FailedValidationCount = 0;
			// This is set again by ServiceStarted; until that runs, it holds the time the instance
			// was created.
			m_StartTime = DateTime.Now;
		}

		public void ServiceStarted() {
            lock (m_LockObj) {
                m_StartTime = DateTime.Now;
            }
		}	//	public void ServiceStarted() 

		public void Error()
		{
            lock (m_LockObj) {
                ++m_ErrorCount;
            }
		}	//	public void Error()

		public void Success()
		{
            lock (m_LockObj) {
                ++m_SuccessCount;
                // The time is updated together with the counter, under the same lock, so the two
                // stay in step.
                m_LastSuccessfullConnectionTime = DateTime.Now;
            }
		}	//	public void Success()

		public void LoginFailed()
		{
            lock (m_LockObj) {
                ++m_FailedLoginCount;
            }
		}	//	public void LoginFailed()

		//SL-803 Mark site key validation failure counter
		public void SiteKeyValidationFailed()
		{
            lock (m_LockObj) {
                ++m_FailedValidationCount;
            }
		}	//	public void SiteKeyValidationFailed()

		public void RequestReceived()
		{
			// This is written without the lock, unlike the counters.
			m_LastRequestTime = DateTime.Now;
		}	//	public void RequestReceived() 

		/// <summary>
		/// ToString
		/// </summary>
		/// <returns> string representation of statistics for transport to client app</returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			// Times are sent as raw tick counts, so Parse rebuilds them exactly; a time never set
			// is sent as 0.
			sb.Append(m_StartTime.Ticks);
			sb.Append(",");
			sb.Append(m_LastSuccessfullConnectionTime.Ticks);
			sb.Append(",");
			sb.Append(m_LastRequestTime.Ticks);
			sb.Append(",");
			sb.Append(m_ErrorCount).Append(",")
				.Append(m_SuccessCount).Append(",")
				.Append(m_FailedLoginCount).Append(",")
				//SL-803 include site key validation failures
				.Append(m_FailedValidationCount);
			// Seven comma-separated values; Parse requires exactly this count and order.
			return sb.ToString();
		}	//	public override string ToString()

		/// <summary>
		/// Parse
		/// </summary>
		/// <param name="StringValue">.ToString() output from another object</param>
		/// <returns>Object with members set from a string rep</returns>
		public static OLocalLicensingStatistics Parse(string StringValue)
		{
			OLocalLicensingStatistics r = null;
			string[] vals = StringValue.Split(',');
			//SL-803 added one attribute for site key validation failure count
			if(vals.Length == 7)
			{
				r = new OLocalLicensingStatistics();

				long temp;
				// A field that fails to parse keeps the default from the constructor; for the
				// start time that is the time of parsing.
				if(Int64.TryParse(vals[0], out temp))
				{
					r.m_StartTime = new DateTime(temp);
				}
				if(Int64.TryParse(vals[1], out temp))
				{
					r.m_LastSuccessfullConnectionTime = new DateTime(temp);
				}
				if(Int64.TryParse(vals[2], out temp))
				{
					r.m_LastRequestTime = new DateTime(temp);
				}
				// TryParse sets the counter to 0 when the text is not a number.
				Int32.TryParse(vals[3], out r.m_ErrorCount);
				Int32.TryParse(vals[4], out r.m_SuccessCount);
				Int32.TryParse(vals[5], out r.m_FailedLoginCount);
				//SL-803 acquire site key validation failure count
				Int32.TryParse(vals[6], out r.m_FailedValidationCount);
			}
			return r;
		}	//	public static OLocalLicensingStatistics Parse(string StringValue)
	
	}	//	internal class OLocalLicensingStatistics
}	//	namespace RaldaVo.SiteLicensing
