using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using PdbDataModel;

namespace SelreLix
{
	//=================================================================================================
	/// <summary>
	/// Progress window for a long operation. It is the operation's progress manager: its Cancel
	/// button cancels CancelToken, and Marshaller / ProgressMarshaller show reports from any thread
	/// on the form's thread. Given a task, the form runs it once shown; without one (null) the caller
	/// does the work and sets IsComplete when done. Closing is possible only once complete.
	/// </summary>
	//=================================================================================================
	public class StatusForm : Form, IProgressManager
	{
		static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private Func<IProgressManager, Task>		m_Task;
		private CancellationTokenSource				m_CancelSource = new CancellationTokenSource();
		private TaskCompletionSource<bool>			m_Closed = new TaskCompletionSource<bool>();
		private Dictionary<TaskProgress, int>		m_PrintedMessages = new Dictionary<TaskProgress, int>();
		private bool								m_bComplete;

		private Label			m_Status_Label;
		private ProgressBar		m_ProgressBar;
		private TextBox			m_Output_TextBox;
		private Button			m_Button;

		//------------------------------------------------------------------------------------------------
		public StatusForm(Func<IProgressManager, Task> task)
		{
			m_Task = task;

			m_Output_TextBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
			m_Status_Label = new Label { AutoEllipsis = true, Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
			m_ProgressBar = new ProgressBar { Dock = DockStyle.Top, Height = 20, Minimum = 0, Maximum = 100 };
			m_Button = new Button { Text = "Cancel", Width = 80, Dock = DockStyle.Right };
			m_Button.Click += Button_Click;
			Panel buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(0, 8, 0, 0) };
			buttonPanel.Controls.Add(m_Button);

			// Docking runs from the last control added, so the fill box goes in first.
			Controls.Add(m_Output_TextBox);
			Controls.Add(m_ProgressBar);
			Controls.Add(m_Status_Label);
			Controls.Add(buttonPanel);
			Padding = new Padding(8);
			ClientSize = new Size(400, 260);
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = false;
			MaximizeBox = false;

			// Created after the base constructor so the reports go to this thread's
			// synchronization context.
			Marshaller = new Progress<TaskProgress>(ShowTaskProgress);
			ProgressMarshaller = new Progress<OperationProgress>(ShowOperationProgress);
		}

		//-- IProgressManager ----------------------------------------------------------------------------

		public CancellationToken CancelToken { get { return m_CancelSource.Token; } }
		public IProgress<TaskProgress> Marshaller { get; private set; }

		//------------------------------------------------------------------------------------------------
		/// <summary>
		/// Reports of a background task's progress, shown on the form's thread.
		/// </summary>
		public IProgress<OperationProgress> ProgressMarshaller { get; private set; }

		//------------------------------------------------------------------------------------------------
		/// <summary>
		/// True once the work has ended, successfully or not: the Cancel button becomes Close.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsComplete
		{
			get { return m_bComplete; }
			set {
				m_bComplete = value;
				m_Button.Text = value ? "Close" : "Cancel";
				m_Button.Enabled = true;
			}
		}

		//------------------------------------------------------------------------------------------------
		/// <summary>
		/// Adds a line to the output box.
		/// </summary>
		public void PrintLine(string text)
		{
			m_Output_TextBox.AppendText(text + Environment.NewLine);
		}

		//------------------------------------------------------------------------------------------------
		/// <summary>
		/// Completes when the form has been closed.
		/// </summary>
		public Task WaitForUserClose()
		{
			return m_Closed.Task;
		}

		//-- Form Events ---------------------------------------------------------------------------------

		//------------------------------------------------------------------------------------------------
		protected override async void OnShown(EventArgs e)
		{
			base.OnShown(e);
			if (m_Task == null)
				return;

			try {
				await m_Task(this);
			}
			catch (Exception exc) {
				log.ErrorFormat("Caught exception: {0}", exc);
				PrintLine(exc.Message);
			}
			IsComplete = true;
		}

		//------------------------------------------------------------------------------------------------
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Until the work has ended, closing asks it to cancel instead.
			if (!m_bComplete) {
				e.Cancel = true;
				CancelWork();
			}
			base.OnFormClosing(e);
		}

		//------------------------------------------------------------------------------------------------
		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			base.OnFormClosed(e);
			m_Closed.TrySetResult(true);
		}

		//------------------------------------------------------------------------------------------------
		private void Button_Click(object sender, EventArgs e)
		{
			if (m_bComplete)
				Close();
			else
				CancelWork();
		}

		//-- Helpers -------------------------------------------------------------------------------------

		//------------------------------------------------------------------------------------------------
		private void CancelWork()
		{
			m_Button.Enabled = false;
			m_Status_Label.Text = "Cancelling...";
			m_CancelSource.Cancel();
		}

		//------------------------------------------------------------------------------------------------
		private void ShowTaskProgress(TaskProgress progress)
		{
			m_Status_Label.Text = progress.Title;
			if (progress.TotalOperations > 0)
				SetProgress(progress.CompletedOperations, progress.TotalOperations);

			// The same object is reported again as it advances, so only its new messages are printed.
			int printed;
			m_PrintedMessages.TryGetValue(progress, out printed);
			int count = 0;
			foreach (string message in progress.Messages) {
				if (count++ >= printed)
					PrintLine(message);
			}
			m_PrintedMessages[progress] = count;
		}

		//------------------------------------------------------------------------------------------------
		private void ShowOperationProgress(OperationProgress progress)
		{
			m_Status_Label.Text = string.IsNullOrEmpty(progress.SubtaskDescription) ? progress.TaskDescription : $"{progress.TaskDescription} ({progress.SubtaskDescription})";
			if (progress.TotalOperations > 0)
				SetProgress(progress.CompletedOperations ?? 0, progress.TotalOperations.Value);
			if (progress.ErrorMsg != null)
				PrintLine(progress.ErrorMsg);
		}

		//------------------------------------------------------------------------------------------------
		private void SetProgress(long completed, long total)
		{
			m_ProgressBar.Value = (int)(Math.Min(Math.Max(completed, 0), total) * 100 / total);
		}
	}
}
