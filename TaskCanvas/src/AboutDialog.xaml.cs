/*
 * Shows the registration status and lets subscribers to StartRegistration carry out registration
 * with this window as owner. The dialog closes with a true result only when that handler returns
 * true.
 */
using System.Windows;

namespace TaskCanvas
{
	public partial class AboutDialog : Window
	{
		public delegate bool StartRegistrationEventHandler( Window owner );
		public event StartRegistrationEventHandler StartRegistration;

		public AboutDialog( string registrationStatus, bool enableRegistration )
		{
			InitializeComponent();

			registeredLabel.Content = registrationStatus;
			// When registration is disabled, the registration link is collapsed, so it takes no
			// space in the layout.
			if ( !enableRegistration )
			{
				registrationLink.Visibility = Visibility.Collapsed;
			}
			logo.Source = MiscHelpers.ResourceImage( "logo32.png" );
		}

		private void OnRegistration( object sender, RoutedEventArgs args )
		{
			try
			{
				// With no subscriber, the click does nothing. A false return leaves the dialog
				// open.
				if ( StartRegistration != null )
				{
					if ( StartRegistration( this ) )
					{
						DialogResult = true;
					}
				}
			}
			catch ( System.Exception ex )
			{
				ExceptionHandler.UnhandledException( ex );
			}
		}

		private void OnSiteLink( object sender, RoutedEventArgs args )
		{
			try
			{
				// Any failure to launch goes to the shared exception handler instead of escaping
				// the click handler.
				MiscHelpers.StartShellCommand( "https://vendor.example/task-canvas/" );
			}
			catch ( System.Exception ex )
			{
				ExceptionHandler.UnhandledException( ex );
			}
		}
	}
}
