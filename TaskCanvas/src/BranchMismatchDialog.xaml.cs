/*
 * Asks the user how to proceed and records which of three buttons was pressed. Each handler stores
 * its Result before setting DialogResult, which closes the window, so GetResult is meaningful only
 * after a true result.
 */
using System.Windows;

namespace TaskCanvas
{
	public partial class BranchMismatchDialog : Window
	{
		public enum Result
		{
			ContinueAnyway,
			SelectTask,
			CreateTask,
		};

		public BranchMismatchDialog( string text, bool enableSelectTask )
		{
			InitializeComponent();
			textBlock.Text = text;
			// With selection disabled, only continue and create remain available.
			buttonSelect.IsEnabled = enableSelectTask;
		}

		public Result GetResult()
		{
			return result;
		}

		private void OnContinue( object sender, RoutedEventArgs a )
		{
			result = Result.ContinueAnyway;
			DialogResult = true;
		}

		private void OnSelect( object sender, RoutedEventArgs a )
		{
			result = Result.SelectTask;
			DialogResult = true;
		}

		private void OnCreate( object sender, RoutedEventArgs a )
		{
			result = Result.CreateTask;
			DialogResult = true;
		}

		private Result result;
	}
}
