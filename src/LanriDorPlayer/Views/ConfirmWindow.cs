/*
 * Dialog asking a question; it closes with true when OK is clicked and false on Cancel.
 */
using Avalonia.Controls;

namespace LanriDor.Player.Views
{
	public partial class ConfirmWindow : Window
	{
		public ConfirmWindow()
		{
			InitializeComponent();
			OkButton.Click += (_, _) => Close(true);
			CancelButton.Click += (_, _) => Close(false);
		}

		public ConfirmWindow(string question) : this()
		{
			// Question exists here only because this() has already run InitializeComponent.
			Question.Text = question;
		}
	}
}
