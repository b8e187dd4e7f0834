/*
 * Holds the parts of a tab's title, a file name, a method name and a custom name, as plain public
 * fields.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace TaskCanvas
{
    public class TabTitle
    {
        public string fileName;
        public string methodName;
        public string customName;
    }
}
