/*
 * Adapts Visual Studio automation events to the events of IVSInterop. The constructor gets the
 * DTE2 from the package, obtains each event source once and subscribes private handlers. Each
 * handler only forwards its arguments to the matching public event. The event sources are kept in
 * fields so they stay reachable as long as this object does.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Runtime.InteropServices;

namespace FenreRix.VSInterop
{
    /// <summary>
    /// As VsInterop class, but EnvDTE assembly is referenced directly 
    /// </summary>
    class VSInterop15 : IVSInterop
    {
        DTE2 dte;
        Events events;
        DocumentEvents documentEvents;
        TextEditorEvents textEditorEvents; // need to keep alive otherwise the .NET garbage collector collects it!
        WindowEvents windowEvents;
        CommandEvents commandEvents;

        /// <summary>
        /// Creates a VSInterop object which can call into Visual Studio automation model.
        /// </summary>
        public VSInterop15(Object package)
        {
            // The package must be an IServiceProvider; otherwise the as cast yields null and
            // GetService throws NullReferenceException.
            dte = (package as IServiceProvider).GetService(typeof(SDTE)) as DTE2;
            events = dte.Events;

            documentEvents = events.get_DocumentEvents();
            documentEvents.DocumentOpened += OnDocumentOpened;
            documentEvents.DocumentClosing += OnDocumentClosing;
            documentEvents.DocumentSaved += OnDocumentSaved;

            textEditorEvents = events.get_TextEditorEvents();
            textEditorEvents.LineChanged += OnLineChanged;

            // A null filter subscribes to activation and closing of all windows, not one
            // particular window.
            windowEvents = events.get_WindowEvents(null);
            windowEvents.WindowActivated += OnWindowActivated;
            windowEvents.WindowClosing += OnWindowClosing;

            commandEvents = events.CommandEvents;
            commandEvents.AfterExecute += OnCommandAfterExecute;
        }

        public event DocumentEventHandler DocumentOpened;
        public event DocumentEventHandler DocumentClosing;
        public event DocumentEventHandler DocumentSaved;
        public event TextEditorLineChangedEventHandler TextEditorLineChanged;
        public event WindowActivatedEventHandler WindowActivated;
        public event WindowEventHandler WindowClosing;
        public event CommandEventHandler CommandAfterExecute;

        /// <summary>
        /// The window must be an EnvDTE Window; any other object makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public IntPtr WindowHWnd(object window)
        {
            return ((Window)window).HWnd;
        }

        #region Events
        private void OnDocumentOpened(Document Document)
        {
            // With no subscribers the notification is dropped, so nothing is raised before a
            // consumer attaches.
            DocumentOpened?.Invoke(Document);
        }

        private void OnDocumentClosing(Document Document)
        {
            DocumentClosing?.Invoke(Document);
        }

        void OnDocumentSaved(Document Document)
        {
            DocumentSaved?.Invoke(Document);
        }

        /// <summary>
        /// StartPoint, EndPoint and Hint are passed through unchanged; this class does not
        /// interpret them.
        /// </summary>
        void OnLineChanged(TextPoint StartPoint, TextPoint EndPoint, int Hint)
        {
            TextEditorLineChanged?.Invoke(StartPoint, EndPoint, Hint); 
        }

        void OnWindowActivated(Window wgot, Window wlost)
        {
            WindowActivated?.Invoke(wgot, wlost);
        }

        void OnWindowClosing(Window w)
        {
            WindowClosing?.Invoke(w);
        }

        /// <summary>
        /// Guid and ID together identify the command that ran, and both custom arguments are
        /// forwarded as received.
        /// </summary>
        void OnCommandAfterExecute(string Guid, int ID, object CustomIn, object CustomOut)
        {
            CommandAfterExecute?.Invoke(Guid, ID, CustomIn, CustomOut);
        }
        #endregion
    }
}
