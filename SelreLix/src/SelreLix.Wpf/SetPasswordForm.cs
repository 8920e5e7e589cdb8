using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelreLix
{
	//=================================================================================================
	/// <summary>
	/// Asks for a new password twice. OK is accepted only when both entries match and
	/// GetPasswordDeficiency finds nothing wrong with it (returns null); NewPassword then holds it.
	/// After Cancel NewPassword stays null.
	/// </summary>
	//=================================================================================================
	public class SetPasswordForm : Form
	{
		/// <summary>
		/// Given a password, returns why it is not acceptable, or null when it is.
		/// </summary>
		public Func<string, string>		GetPasswordDeficiency;

		private TextBox		m_Password_TextBox;
		private TextBox		m_Confirm_TextBox;

		//------------------------------------------------------------------------------------------------
		public SetPasswordForm()
		{
			Label passwordLabel = new Label { Text = "New password:", Location = new Point(12, 15), AutoSize = true };
			m_Password_TextBox = new TextBox { UseSystemPasswordChar = true, Location = new Point(130, 12), Width = 200 };
			Label confirmLabel = new Label { Text = "Confirm password:", Location = new Point(12, 45), AutoSize = true };
			m_Confirm_TextBox = new TextBox { UseSystemPasswordChar = true, Location = new Point(130, 42), Width = 200 };
			Button okButton = new Button { Text = "OK", Location = new Point(174, 80), Width = 75 };
			okButton.Click += OK_Button_Click;
			Button cancelButton = new Button { Text = "Cancel", Location = new Point(255, 80), Width = 75, DialogResult = DialogResult.Cancel };

			Controls.AddRange(new Control[] { passwordLabel, m_Password_TextBox, confirmLabel, m_Confirm_TextBox, okButton, cancelButton });
			AcceptButton = okButton;
			CancelButton = cancelButton;
			Text = "Set Password";
			ClientSize = new Size(344, 116);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = false;
			MaximizeBox = false;
		}

		//------------------------------------------------------------------------------------------------
		/// <summary>
		/// The accepted password; null until OK succeeds.
		/// </summary>
		public string NewPassword { get; private set; }

		//------------------------------------------------------------------------------------------------
		private void OK_Button_Click(object sender, EventArgs e)
		{
			string message;
			if (m_Password_TextBox.Text != m_Confirm_TextBox.Text)
				message = "The passwords do not match!";
			else
				message = GetPasswordDeficiency(m_Password_TextBox.Text);

			if (message != null) {
				MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				m_Password_TextBox.Focus();
				return;
			}

			NewPassword = m_Password_TextBox.Text;
			DialogResult = DialogResult.OK;
		}
	}
}
