namespace RaldaVo.SiteLicensing
{
	using System.Text;
	
	/// <SUMMARY>
	/// Response
	/// This is base class for all responses. 
	///
	/// </SUMMARY>
	/// <REMARKS>
	/// </REMARKS>

	internal abstract class Response : BaseCommand
	{
        /// <SUMMARY>
        /// bEncrypt
        /// 
        /// Not supposed to allow Encrypt to be flippped around...
        /// 
        /// There are some other magic numbers in code where we 'know' that this is set to false.
        /// Setting this more CLEAN would be to make property settable...
        /// </SUMMARY>
        protected bool m_bEncrypt;
		
		public abstract string GetAsString();
		/// <SUMMARY>
		/// Encrypt
		/// 
        /// GET-ONLY
		/// </SUMMARY>

		public bool Encrypt
		{
			get
			{
				return m_bEncrypt;
			}
		}	
		
        /// <summary>possible error(s) prpocessing client requests</summary> 
        public enum ERROR_CODE
		{
			/// <SUMMARY>No error</SUMMARY>
			NO_ERROR = 0,
			/// <SUMMARY>Machine ID exists in the DB</SUMMARY>
			MACHINE_ID_ALREADY_REGISTERED = 1,
			/// <SUMMARY>Machine ID does not exist in the DB</SUMMARY>
			MACHINE_ID_NOT_REGISTERED = 2,
			/// <SUMMARY>Invalid site license</SUMMARY>
			INVALID_SITE_LICENSE = 3,
			/// <SUMMARY>Invalid Site Key</SUMMARY>
			INVALID_SITE_KEY = 4,
			/// <SUMMARY>License quota is full</SUMMARY>
			LICENSE_QUOTA_FULL = 5,
			/// <SUMMARY>Update registration failed</SUMMARY>
			UPDATE_FAILED = 6,
			/// <SUMMARY>Re-registering a partially registered machine ID</SUMMARY>
			RE_REGISTERING_PARTIALLY_REGISTERED_ID  = 7,
			/// <SUMMARY>Invalid user login credential</SUMMARY>
			INVALID_USER_ACCOUNT = 8,    //SL-630
			/// <SUMMARY>Error retrieving site license from local service</SUMMARY>
			SERVER_ERROR_NO_SITE_LICENSE = 9,
			/// <SUMMARY>The number of registered users is approaching limit</SUMMARY>
			LICENSE_QUOTA_OVER_WARN_LIMIT = 10,           //SL-803
			/// <SUMMARY>Master is not at RaldaVo</SUMMARY>
			MASTER_NOT_AT_RALDAVO = 11,
			/// <SUMMARY>Master database is not configured</SUMMARY>
			MASTER_DB_NOT_CONFIGURED = 12
                    }

		/// <SUMMARY>
		///  Response (string Code)
		///
		///  Constructs a new command object based on the provided Code
		///  
		/// </SUMMARY>
		/// <PARAM name="Code">Command Code</PARAM>
		/// <VALUE />
		/// <REMARKS>
		/// </REMARKS>
		/// 
		public Response(string Code):base(Code)
		{
            // Every response starts with encryption on; PassThroughResponse is the only type shown
            // that turns it off.
            m_bEncrypt = true;
		}	//	public Response(string Code)

		/// <summary>
		/// GetBytes
		/// This is the byte representation of the command.
		/// </summary>
		/// <returns> byte[] - Bytes of ASCII encoding of "Code\tParams..." </returns>
		/// <seealso />
		/// <remarks />
		public virtual byte[] GetBytes()
		{
			// Encodes the GetAsString text as ASCII; subclasses that already hold raw bytes
			// override this method.
			return System.Text.Encoding.ASCII.GetBytes(GetAsString());
		}					
	}	//	internal abstract class Response : BaseCommand
}	//	namespace RaldaVo.SiteLicensing
