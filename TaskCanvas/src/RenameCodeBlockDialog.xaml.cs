/*
 * Asks for a new code block name, prefilled with the current one and with the caret at its end;
 * GetName returns the untrimmed text after a true result and null otherwise.
 */
using System.Windows;
using System.Windows.Controls;

namespace TaskCanvas
{
    public partial class RenameCodeBlockDialog : Window
    {
        public RenameCodeBlockDialog(string name)
        {
            InitializeComponent();
            nameBox.Text = name;
            nameBox.CaretIndex = name.Length;
        }

        public string GetName()
        {
            return name;
        }

        private void OnRename(object sender, RoutedEventArgs e)
        {
            name = nameBox.Text;
            DialogResult = true;
        }

        private string name;
    }
}
