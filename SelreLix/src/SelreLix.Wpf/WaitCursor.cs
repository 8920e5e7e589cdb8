using System;
using System.Windows.Input;

namespace CmnGeneral.UserInterfaceExt
{
	//=================================================================================================
	/// <summary>
	/// Shows the wait cursor over the application's WPF windows until it is disposed. The cursor in
	/// effect before is put back, so nested uses unwind in order.
	/// </summary>
	//=================================================================================================
	public class WaitCursor : IDisposable
	{
		private Cursor		m_PreviousCursor;

		//------------------------------------------------------------------------------------------------
		public WaitCursor()
		{
			m_PreviousCursor = Mouse.OverrideCursor;
			Mouse.OverrideCursor = Cursors.Wait;
		}

		//------------------------------------------------------------------------------------------------
		public void Dispose()
		{
			Mouse.OverrideCursor = m_PreviousCursor;
		}
	}
}
