/*
 * Asks for a new task name and whether to close existing items first; the caller reads GetName and
 * IsCloseDocuments only after ShowDialog returns true, since both keep their defaults otherwise.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TaskCanvas
{
    public partial class NewTaskDialog : Window
    {
        public NewTaskDialog(bool showCloseDocumentsOption)
        {
            InitializeComponent();
            // The flag only changes the check box wording; the returned choice is the check box
            // state either way.
            closeDocumentsCheckBox.Content = "Close all " + (showCloseDocumentsOption ? "documents" : "code blocks") +
                " before creating this task";
            nameBox.TextChanged += delegate(object o, TextChangedEventArgs e)
            {
                RefreshSaveButtonStatus();
            };
            // Run once here so Save starts disabled while the box is still empty.
            RefreshSaveButtonStatus();
        }

        public string GetName()
        {
            return name;
        }

        public bool IsCloseDocuments()
        {
            return close;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            name = nameBox.Text;
            close = closeDocumentsCheckBox.IsChecked.Value;
            DialogResult = true;
        }

        private void RefreshSaveButtonStatus()
        {
            try
            {
                saveButton.IsEnabled = nameBox.Text.Length > 0;
            }
            catch (Exception exc)
            {
                ExceptionHandler.UnhandledException(exc);
            }
        }

        private string name;
        private bool close;
    }
}
