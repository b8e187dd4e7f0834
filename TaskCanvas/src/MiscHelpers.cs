/*
 * Small shared helpers: loading an image from the extension's Resources folder by pack URI,
 * launching a shell command while ignoring launch failures, and showing a modal dialog owned by
 * the floating canvas window.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using System.Windows.Interop;
using EnvDTE;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.ComponentModelHost;
using Window = System.Windows.Window;
using Process = System.Diagnostics.Process;

namespace TaskCanvas
{
    class MiscHelpers
    {
        public static BitmapImage ResourceImage(string resource)
        {
            return new BitmapImage(new Uri("pack://application:,,,/TaskCanvas;component/Resources/" + resource));
        }

        public static void StartShellCommand(string command)
        {
            try
            {
                // A Win32Exception, for example when no program handles the command, is swallowed,
                // so the caller gets no sign of failure.
                Process.Start(command);
            }
            catch (Win32Exception)
            {
            }
        }

        public static bool RunDialogCentered(Window dialog, TaskCanvasCodeWindow taskCanvasCodeWindow)
        {
            WindowInteropHelper helper = new WindowInteropHelper(dialog);
            helper.Owner = taskCanvasCodeWindow.FloatingCanvasHWND();
            // When the owner is maximized, the dialog is centred on the screen instead of on the
            // owner; a null or false ShowDialog result returns false.
            dialog.WindowStartupLocation = NativeWindowInterop.IsZoomed(helper.Owner) ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            return dialog.ShowDialog().GetValueOrDefault();
        }
    }
}
