using System;

namespace PdbSyncClientLib
{
	/// <summary>
	/// How a copy reaches its master: the text stored as the "Master Connection" setting, such as
	/// the master service's address.
	/// </summary>
	public class SyncConnectionSpec
	{
		protected string m_Spec;

		public SyncConnectionSpec(string spec)
		{
			m_Spec = spec;
		}

		public override string ToString()
		{
			return m_Spec;
		}
	}
}
