using System;
using System.Windows.Forms;

namespace CmnGeneral
{
	//=================================================================================================
	/// <summary>
	/// A window that Windows Forms dialogs can take as their owner, and that runs work on its own UI
	/// thread for callers on other threads.
	/// </summary>
	//=================================================================================================
	public interface IInvokeWindow : IWin32Window
	{
		/// <summary>
		/// Runs the action on the window's thread and returns when it has finished.
		/// </summary>
		void ExecWindowThread(Action action);
	}
}
