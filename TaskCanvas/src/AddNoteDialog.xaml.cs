/*
 * Collects a name and an extension, and enables the Add button only while both boxes hold text. On
 * Add, the values are copied into fields, so GetName and GetExtension return null until the dialog
 * has closed with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TaskCanvas
{
	public partial class AddNoteDialog: Window
	{
		public AddNoteDialog()
		{
			InitializeComponent();

			textBoxName.TextChanged += delegate( object o, TextChangedEventArgs e )
			{
				RefreshAddButtonStatus();
			};

			textBoxExtension.TextChanged += delegate( object o, TextChangedEventArgs e )
			{
				RefreshAddButtonStatus();
			};

			// Sets the button's starting state, because no TextChanged event has fired yet.
			RefreshAddButtonStatus();
		}

		public string GetName()
		{
			return name;
		}

		public string GetExtension()
		{
			return extension;
		}

		private void OnAdd( object sender, RoutedEventArgs a )
		{
			// Captured here because the caller reads the values only after the window has closed.
			name = textBoxName.Text;
			extension = textBoxExtension.Text;

			DialogResult = true;
		}

		private void RefreshAddButtonStatus()
		{
			try
			{
				buttonAdd.IsEnabled = ( textBoxName.Text.Length > 0 && textBoxExtension.Text.Length > 0 );
			}
			catch ( System.Exception ex )
			{
				ExceptionHandler.UnhandledException( ex );
			}
		}

		string name;
		string extension;
	}
}
