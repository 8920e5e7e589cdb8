using System;

namespace PdbSyncClientLib
{
	/// <summary>
	/// A user account as listed for clients: the names and contact fields in clear text and the
	/// account flags as plain values.
	/// </summary>
	public class PdbUserInfo
	{
		public string m_UserGUID;
		public string m_RegionGUID;
		public string m_UserName;
		public string m_FullName;
		public string m_Description;
		public string m_DeleteInfo;
		public int m_Privilege;
		public bool m_bDeleted;
		public bool m_bAccountDisabled;
		public bool m_bUserMustChange;
		public bool m_bUserCannotChange;
		public string m_PhoneNo;
		public string m_Email;
		public string m_CustomInfo1;
		public string m_CustomInfo2;
		public string m_CustomInfo3;
		public int? m_FeatureMask;
	}
}
