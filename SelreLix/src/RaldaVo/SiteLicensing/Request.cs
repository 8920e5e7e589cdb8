namespace RaldaVo.SiteLicensing
{
	using System;

	/// <SUMMARY>
	/// Request
	/// This is base class for all the requests from RaldaVo Utility and Powerview. 
	///
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>


	internal abstract class Request : BaseCommand
	{
		/// <SUMMARY>
		///   m_SiteLicense - Site License
		/// </SUMMARY>
		protected string m_SiteLicense;

		/// <SUMMARY>
		/// SiteLicense
		/// 
		/// This property is GET-ONLY.
		/// <RETURNS> m_SiteLicense </RETURNS>
		/// <SEE></SEE>
		/// </SUMMARY>
		public string SiteLicense
		{
			get
			{
				return m_SiteLicense;
			}
		}	//	public string SiteLicense

		/// <SUMMARY>
		///		m_TimeInSec - In Seconds
		/// </SUMMARY>
		protected string m_TimeInSec;
		
		public string TimeInSec
		{
			get
			{
				return m_TimeInSec;
			}
		}	//	public string TimeInSec

		/// <SUMMARY>
		///    m_Params -Parameters
		/// </SUMMARY>
		protected string[] m_Params;

		/// <SUMMARY>
		/// Request  (string Code, string Params)
		///
		/// Constructs a new Request object from the given command Code and parameter String as sent by
		/// the RaldaVo module.
		/// </SUMMARY>
		/// <PARAM name="Code"> command Code</PARAM>
		/// <PARAM name="Params"> Parameter String</PARAM>
		/// <VALUE> Request</VALUE>
		/// <REMARKS>
		/// Command parameters are seperated by a standard tab char (i.e. 0x09).
		/// This constructor builds a base request with the common parameters two (2) parameters.
		/// 
		/// Param: SiteLicense - Site License
		/// Param: TimeInSeconds - Time in seconds
		/// 
		/// </REMARKS>
		public Request(string Code, string Params) : base(Code)
		{
			// The first two tab fields are always SiteLicense and TimeInSec. Derived requests read
			// their own fields from index 2 on, so this order must not change.
			m_Params = Params.Split(SEPERATOR_CHAR);
			// Fewer than two fields, for example a string with no tab at all, throws
			// ArgumentException before any derived constructor runs.
			if(m_Params.Length > 1)
			{				
				m_SiteLicense = m_Params[0];
				m_TimeInSec = m_Params[1];
				
			}
			else
				throw new ArgumentException();
		}	//	public Request(string Code, string Params)

		/// <SUMMARY>
		/// Request (Code, SiteLicense, TimeInSec)	
		///		
		/// Constructs a new Request object from the given command Code, SiteLicense, TimeInSeconds.
		/// </SUMMARY>
		/// <PARAM name="Code"></PARAM>
		/// <PARAM name="SiteLicense"></PARAM>
		/// <PARAM name="TimeInSec"></PARAM>
		/// <VALUE></VALUE>
		/// <REMARKS>
		/// 
		/// </REMARKS>
		///  
		public Request(string Code, string SiteLicense, string TimeInSec ) : base(Code)
		{
			m_SiteLicense = SiteLicense;
			m_TimeInSec = TimeInSec;
			// Keeps m_Params in step with the two fields so that GetAsString writes the same
			// layout that the parsing constructor reads.
			m_Params = new string[] {SiteLicense, TimeInSec};
		}	//	public Request(string Code, string SiteLicense, string TimeInSec )

		/// <summary>
		/// The code is glued straight to the first parameter, with tabs only between parameters.
		/// For example "LSA", "abc" and "123" give "LSAabc\t123".
		/// </summary>
		public virtual string GetAsString()
		{
			int iCount = m_Params.Length;
			string sParam;
			string sResult = m_Code;
			
			for(int i = 0; i <  iCount ; i++)
			{
				sParam = m_Params[i];
				if(i == 0)
				{
					sResult += sParam;
				}
				else
				{
					sResult += SEPERATOR_CHAR + sParam;
				}
				
			}	//	for(int i = 0; i <  iCount ; i++)
			return sResult;
		
		}	//	public virtual string GetAsString() 
		public virtual byte[] GetBytes()
		{
			// ASCII encoding turns any character above 127 into '?', so non-ASCII values do not
			// survive the round trip.
			return System.Text.Encoding.ASCII.GetBytes(GetAsString());
		}

	}	//	internal abstract class Request : BaseCommand
}	//	namespace RaldaVo.SiteLicensing
