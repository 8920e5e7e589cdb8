namespace RaldaVo.SiteLicensing
{
	using System;
	/// <SUMMARY>
	/// InvalidResponse
	///  This class represents Invalid command. An invalid command implies requested command 
	///  is not understood by the Site Licensing Engine. 
	///  (e.g. this happens when a newer client connects to an older version of the site license engine).
	///  If the IERROR code is non zero then there is a specific problem that the Utility should alert the user of.
	///  
	///  This class has 2 constructors the one that takes nothing will assume no IERROR, and the other 
	///  construcutor takes an ERROR_CODE.
	///  
	///
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>
	internal class InvalidResponse :  Response 
	{
		/// <SUMMARY> Error code </SUMMARY>
		protected ERROR_CODE m_ErrorCode;

		/// <SUMMARY>Error code</SUMMARY>
		public ERROR_CODE ErrorCode
		{
			get
			{
				return m_ErrorCode;
			}
		}	//	public ERROR_CODE ErrorCode

		/// <SUMMARY>
		/// InvalidResponse ()
		///
		/// Constructs a new InvalidResponse object
		/// </SUMMARY>
		/// <VALUE />
		/// <REMARKS>
		/// </REMARKS>
		/// 
		public InvalidResponse() : base(RESPONSE_INVALID)
		{
		}

		/// <SUMMARY></SUMMARY>
		/// <PARAM name="ErrorCode"></PARAM>
		public InvalidResponse(ERROR_CODE ErrorCode) : base(RESPONSE_INVALID)
		{
			m_ErrorCode = ErrorCode;
		}

		/// <SUMMARY>
		/// InvalidResponse FromParams (Params)
		///
		/// Constructs a new InvalidResponse object triggered from a request.
		/// </SUMMARY>
		/// <PARAM name="Params"></PARAM>
		/// <VALUE />
		/// <REMARKS>
		/// </REMARKS>
		/// 
		public static InvalidResponse FromParams(string Params)
		{
			string sIErrorCode;
			string[] sArray = SplitParams(Params);
			InvalidResponse response;
			int iErrorCode; 

			// At least two fields are required, but only the first one, the error code, is read.
			if(sArray.Length > 1 )
			{
				sIErrorCode=sArray[0];
				
				// Enum.Parse throws on a name it does not know; a number outside the defined
				// values is still accepted.
				iErrorCode = (int) Enum.Parse(typeof(ERROR_CODE), sIErrorCode);

				response = new InvalidResponse((InvalidResponse.ERROR_CODE) iErrorCode);
			}
			else
				throw new ArgumentException();
			return response;
		}	//	public static InvalidResponse FromParams(string Params)
	
		

		/// <SUMMARY>
		///  GetAsString ()
		///  This method is used to retrieve the object from the request class. This will
		///  be the identifying string "INV" followed by the ERROR code, when there is one.
		///  
		/// </SUMMARY>
		/// <VALUE>string</VALUE>
		/// <REMARKS>
		/// </REMARKS>
		/// 
		public override string GetAsString()
		{
			string sResult = Code;

			// With no error, only "INV" is sent; otherwise the code is padded to three digits, for
			// example "INV003".
			if(m_ErrorCode != ERROR_CODE.NO_ERROR)
			{
				int iErrorCode;
				string sErrorCode;

				iErrorCode = (int)m_ErrorCode;
				sErrorCode = iErrorCode.ToString("000");
				sResult += sErrorCode;
			}
			
			return sResult;
		
		}	//	public override string GetAsString()		
		
	}	//	class InvalidResponse : Response
}	//	namespace RaldaVo.SiteLicensing
