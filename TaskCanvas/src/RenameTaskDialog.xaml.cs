/*
 * Edits a task name starting from its current value and keeps Save disabled while the box is
 * empty; the caller reads GetName only after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TaskCanvas
{
    public partial class RenameTaskDialog : Window
    {
        public RenameTaskDialog(string originalName)
        {
            InitializeComponent();
            nameBox.Text = originalName;
            nameBox.TextChanged +=
                (object o, TextChangedEventArgs e) =>
                {
                    RefreshSaveButtonStatus();
                };
            // The handler was attached after the text was set, so this call sets the initial
            // button state.
            RefreshSaveButtonStatus();
        }

        public string GetName()
        {
            return name;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Stored as typed, without trimming, so a name made only of spaces passes.
            name = nameBox.Text;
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
    }
}
