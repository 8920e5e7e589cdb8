using System;

namespace RaldaVo.SiteLicensing
{
    /// <summary>
    /// Used by the licensing code to signal that an error has occurred.
    /// </summary>
    [Serializable]
    class LicensingException : Exception
    {
        /// <summary>
        /// Every constructor without an error code leaves this at the enum's default value, so
        /// callers cannot tell a missing code apart from the member with that default value. It is
        /// protected so derived exceptions can set it.
        /// </summary>
        protected Response.ERROR_CODE m_ErrorCode;
        /// <summary>
        /// Gets the ErrorCode property. Used to retrieve the error code associated with this exception.
        /// </summary>
        public Response.ERROR_CODE ErrorCode { get { return m_ErrorCode; } }

        #region ctors
        /// <summary>
        /// Creates an instance of LicensingException.
        /// </summary>
        public LicensingException() { }
        /// <summary>
        /// Creates an instance of LicensingException.
        /// </summary>
        /// <param name="Message">The message of this exception.</param>
        public LicensingException(string Message) : base(Message) { }

        /// <summary>
        /// Creates an instance of LicensingException.
        /// </summary>
        /// <param name="Message">The exception message.</param>
        /// <param name="ErrorCode">Error code.</param>
        public LicensingException(string Message, Response.ERROR_CODE ErrorCode) : base(Message)
        {
            // Only this constructor and the one that also takes an inner exception store a code.
            // The message goes to the base class unchanged.
            m_ErrorCode = ErrorCode;
        }

        /// <summary>
        /// Creates an instance of LicensingException.
        /// </summary>
        /// <param name="Message">The exception message.</param>
        /// <param name="Inner">The inner exception.</param>
        public LicensingException(string Message, Exception Inner) : base(Message, Inner) { }

        /// <summary>
        /// Creates an instance of LicensingException.
        /// </summary>
        /// <param name="Message">The exception message.</param>
        /// <param name="ErrorCode">Error code.</param>
        /// <param name="Inner">The inner exception.</param>
        public LicensingException(string Message, Response.ERROR_CODE ErrorCode, Exception Inner) : base(Message, Inner)
        {
            // Both the licensing error code and the underlying cause are kept, so callers can see
            // why the check failed and what triggered it.
            m_ErrorCode = ErrorCode;
        }

        /// <summary>
        /// Creates an instance of LicensingException.
        /// </summary>
        /// <param name="Info">Serialization info.</param>
        /// <param name="Context">Streaming context.</param>
        protected LicensingException(System.Runtime.Serialization.SerializationInfo Info, System.Runtime.Serialization.StreamingContext Context) : base(Info, Context) { }
        #endregion
    }
}
