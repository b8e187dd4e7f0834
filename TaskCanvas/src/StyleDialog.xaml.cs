/*
 * Edits canvas style text and accepts it only if it applies without error. Validate applies the
 * candidate to a throwaway CanvasControl for the given VS version and then measures it, so
 * problems that surface during layout are caught too. On failure the message is shown and the
 * dialog stays open.
 */
using System;
using System.Windows;

namespace TaskCanvas
{
    public partial class StyleDialog : Window
    {
        public StyleDialog(string style, string vsVersion)
        {
            InitializeComponent();
            textBoxStyle.Text = style;
            this.vsVersion = vsVersion;
        }

        public string GetStyle()
        {
            return style;
        }

        private void OnSave(object sender, RoutedEventArgs a)
        {
            if (Validate(textBoxStyle.Text, vsVersion))
            {
                // GetStyle stays null unless a validated save happened.
                style = textBoxStyle.Text;
                DialogResult = true;
            }
        }

        private bool Validate(string newStyle, string vsVersion)
        {
            try
            {
                CanvasControl c = new CanvasControl(new Toolbar());
                Styler.ApplyVSStyle(c, newStyle, vsVersion);

                c.Measure(new Size(500.0, 500.0));
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "Style validation", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            return true;
        }

        private string style;
        private string vsVersion;
    }
}
