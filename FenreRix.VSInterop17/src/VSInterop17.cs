/*
 * Wraps the Visual Studio automation object from a package's service provider and re-raises its
 * document, text editor, window and command events as this class's own events, with the arguments
 * unchanged. The constructor does all the wiring at once: it fetches the DTE2 object, takes each
 * event source from it, attaches private handlers that forward to the public events, and registers
 * an assembly resolver. Nothing here detaches these handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio.Shell.Interop;

namespace FenreRix.VSInterop
{
    public class VSInterop17 : IVSInterop
    {
        private EnvDTE80.DTE2 dte;
        /// <summary>
        /// The event source objects are kept in fields, so the references that carry the handlers
        /// are held for as long as this instance lives.
        /// </summary>
        private EnvDTE.Events events;
        private EnvDTE.DocumentEvents documentEvents;
        private EnvDTE.TextEditorEvents textEditorEvents;
        private EnvDTE.WindowEvents windowEvents;
        private EnvDTE.CommandEvents commandEvents;

        public VSInterop17(object package)
        {
            // The package must implement IServiceProvider, or the "as" cast yields null and
            // GetService throws NullReferenceException. A service that is not a DTE2 leaves dte
            // null, so the next line throws.
            dte = (package as IServiceProvider).GetService(typeof(SDTE)) as EnvDTE80.DTE2;
            events = dte.Events;
            documentEvents = events.DocumentEvents;
            textEditorEvents = events.TextEditorEvents;
            windowEvents = events.WindowEvents;
            commandEvents = events.get_CommandEvents("{00000000-0000-0000-0000-000000000000}", 0);

            documentEvents.DocumentOpened +=
                new EnvDTE._dispDocumentEvents_DocumentOpenedEventHandler(OnDocumentOpened);
            documentEvents.DocumentClosing +=
                new EnvDTE._dispDocumentEvents_DocumentClosingEventHandler(OnDocumentClosing);
            documentEvents.DocumentSaved +=
                new EnvDTE._dispDocumentEvents_DocumentSavedEventHandler(OnDocumentSaved);
            textEditorEvents.LineChanged +=
                new EnvDTE._dispTextEditorEvents_LineChangedEventHandler(OnLineChanged);
            windowEvents.WindowActivated +=
                new EnvDTE._dispWindowEvents_WindowActivatedEventHandler(OnWindowActivated);
            windowEvents.WindowClosing +=
                new EnvDTE._dispWindowEvents_WindowClosingEventHandler(OnWindowClosing);
            commandEvents.AfterExecute +=
                new EnvDTE._dispCommandEvents_AfterExecuteEventHandler(OnCommandAfterExecute);
            AppDomain.CurrentDomain.AssemblyResolve +=
                new ResolveEventHandler(OnAssemblyResolve);
        }

        /// <summary>
        /// Subscribers see only the DTE events that arrive after the constructor has attached its
        /// handlers.
        /// </summary>
        public event DocumentEventHandler DocumentOpened;
        public event DocumentEventHandler DocumentClosing;
        public event DocumentEventHandler DocumentSaved;
        public event TextEditorLineChangedEventHandler TextEditorLineChanged;
        public event WindowActivatedEventHandler WindowActivated;
        public event WindowEventHandler WindowClosing;
        public event CommandEventHandler CommandAfterExecute;

        /// <summary>
        /// Throws InvalidCastException when the window is not an EnvDTE.Window.
        /// </summary>
        public IntPtr WindowHWnd(object window)
        {
            return ((EnvDTE.Window)window).HWnd;
        }

        private void OnDocumentOpened(EnvDTE.Document Document)
        {
            // With no subscriber, the "?." skips the call and the DTE event is dropped.
            DocumentOpened?.Invoke(Document);
        }

        private void OnDocumentClosing(EnvDTE.Document Document)
        {
            DocumentClosing?.Invoke(Document);
        }

        private void OnDocumentSaved(EnvDTE.Document Document)
        {
            DocumentSaved?.Invoke(Document);
        }

        private void OnLineChanged(EnvDTE.TextPoint StartPoint, EnvDTE.TextPoint EndPoint, int Hint)
        {
            TextEditorLineChanged?.Invoke(StartPoint, EndPoint, Hint);
        }

        private void OnWindowActivated(EnvDTE.Window wgot, EnvDTE.Window wlost)
        {
            WindowActivated?.Invoke(wgot, wlost);
        }

        private void OnWindowClosing(EnvDTE.Window w)
        {
            WindowClosing?.Invoke(w);
        }

        private void OnCommandAfterExecute(string Guid, int ID, object CustomIn, object CustomOut)
        {
            CommandAfterExecute?.Invoke(Guid, ID, CustomIn, CustomOut);
        }

        /// <summary>
        /// Answers only one exact full assembly name. For example, a host at dir\host.exe gives
        /// dir\PublicAssemblies\envdte.dll, which is loaded only if that file exists.
        /// </summary>
        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                if (args.Name == "EnvDTE, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")
                {
                    string target = Path.Combine(
                        Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName),
                        @"PublicAssemblies\envdte.dll");
                    if (File.Exists(target)) return Assembly.LoadFrom(target);
                }
            }
            catch (Exception)
            {

            }
            // Returning null, including after any caught exception, tells the runtime that this
            // handler did not resolve the assembly.
            return null;
        }
    }
}
