using System.Windows;

namespace SelreLix
{
	/// <summary>
	/// Interaction logic for TextEditorWPF.xaml
	/// </summary>
	public partial class TextEditorWPF : Window
	{
		//------------------------------------------------------------------------------------------------
		/// <summary>
		/// The text being edited. It hides Window.Content: set it before ShowDialog and read it back
		/// when ShowDialog returns true.
		/// </summary>
		public new string Content
		{
			get { return Text_TextBox.Text; }
			set { Text_TextBox.Text = value; }
		}

		//------------------------------------------------------------------------------------------------
		public TextEditorWPF()
		{
			InitializeComponent();
		}

		//------------------------------------------------------------------------------------------------
		private void OK_Button_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
