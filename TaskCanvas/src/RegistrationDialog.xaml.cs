/*
 * Collects a name and a license key, checks the key with LicenseRegistration.Verify, and closes
 * with a true result only when both checks pass; the order link opens a web page through
 * MiscHelpers.
 */
using System;
using System.Windows;

namespace TaskCanvas
{
    public partial class RegistrationDialog : Window
    {
        public RegistrationDialog()
        {
            InitializeComponent();
            orderLink.Click += OnOrder;
        }

        /// <summary>
        /// Meaningful only after a true result; after a failed attempt it still holds that
        /// attempt's values.
        /// </summary>
        public RegistrationInformation GetRegistrationInformation()
        {
            return info;
        }

        private void buttonRegister_Click(object sender, RoutedEventArgs a)
        {
            try
            {
                // Both fields are trimmed first, so a name made only of spaces counts as empty.
                info = new RegistrationInformation(textBoxName.Text.Trim(), textBoxKey.Text.Trim());
                if (info.name.Length == 0)
                {
                    MessageBox.Show("Please enter the name.", "Registration", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                // Verification failures are shown to the user and keep the dialog open; any other
                // failure falls through to the outer handler.
                try
                {
                    LicenseRegistration.Verify(info.key);
                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.Message, "Registration", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                DialogResult = true;
            }
            catch (Exception exc)
            {
                ExceptionHandler.UnhandledException(exc);
            }
        }

        private void OnOrder(object sender, RoutedEventArgs args)
        {
            try
            {
                MiscHelpers.StartShellCommand("https://vendor.example/task-canvas/index.html#order");
            }
            catch (Exception exc)
            {
                ExceptionHandler.UnhandledException(exc);
            }
        }

        private RegistrationInformation info;
    }
}
