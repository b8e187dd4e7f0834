using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using MsVsShell = Microsoft.VisualStudio.Shell;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using FenreRix.VSInterop;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MsVsShellInterop = Microsoft.VisualStudio.Shell.Interop;
using MsVsTextMgr = Microsoft.VisualStudio.TextManager.Interop;
using System.Runtime.CompilerServices;
using Task = System.Threading.Tasks.Task;

#pragma warning disable CA1001 // ignore missing disposable fields warning

namespace TaskCanvas
{
    /// This is the class that implements the package exposed by this assembly
    [Guid(GuidList.PackageGuidString)]
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideOptionPage(typeof(OptionsPageGeneral), "Task Canvas", "General", 0, 0, false)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad(UIContextGuids80.NoSolution, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideAutoLoad(UIContextGuids80.SolutionExists, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideEditorExtension(typeof(EditorFactory), EditorFactory.Extension, 50, ProjectGuid = VSConstants.CLSID.MiscellaneousFilesProject_string, TemplateDir = "Templates", NameResourceID = 105, DefaultName = "TaskCanvasWndDocEditor\"\r\n\"DeferUntilIntellisenseIsReady\"=dword:00000000\r\n\"xxx\"=\"xxx")] // Add a value in the registry for the Editor Factory, such that the operating system will map .TaskCanvasWndDoc files to our editor. Use default value.
    [ProvideEditorLogicalView(typeof(EditorFactory), LogicalViewID.TextView)]
    public sealed class TaskCanvasPackage : AsyncPackage
    {
        /// <summary>
        /// Held statically because the static wrappers below forward to it. Each wrapper throws if
        /// called before InitializeAsync has assigned it.
        /// </summary>
        static Controller controller;

        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        protected override async System.Threading.Tasks.Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // The editor factory and the controller use shell services that need the UI thread, so
            // the switch must come before either is created.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // Any failure is passed to the exception handler so that the package still loads, but
            // the controller then stays null.
            try
            {
                // Register editor factory (Task Canvas editor)
                base.RegisterEditorFactory(new EditorFactory());

                // Created only after the editor factory is registered, so the factory is in place
                // by the time the controller starts.
                controller = new Controller(this, Factory.Create(this));
            }
            catch (Exception ex)
            {
                // Swallowing here leaves controller null, so the static forwarding members below
                // would throw when called.
                ExceptionHandler.UnhandledException(ex);
            }
        }

        /// <summary>
        /// Only a disposing call closes the controller. Errors from Close are ignored so that base
        /// disposal always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unadvise all events.
                if (controller != null)
                {
                    try
                    {
                        controller.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Runs after the controller is closed, so the controller is torn down while the
            // package is still sited.
            base.Dispose(disposing);
        }

        #region External services

        /// <summary>
        /// Static entry points for code that holds no package reference. They forward to the single
        /// controller instance.
        /// </summary>
        public static MsVsTextMgr.IVsTextView GetCurrentlyFocusedTextView() => controller.GetCurrentlyFocusedTextView();
        public static MsVsTextMgr.IVsCodeWindow GetCurrentlyFocusedCodeWindow() => controller.GetCurrentlyFocusedCodeWindow();
        public static MsVsTextMgr.IVsTextLines GetCurrentlyFocusedTextLines() => controller.GetCurrentlyFocusedTextLines();
        public static void SetTaskCanvasCodeWindow(TaskCanvasCodeWindow w) => controller.SetTaskCanvasCodeWindow(w);
        public static GlobalSettings GetGlobalSettings() => controller.GetGlobalSettings();
        public static void SetGlobalSettings(GlobalSettings settings) => controller.SetGlobalSettings(settings);
        public static string GetVSVersion() => controller.GetVSVersion();

        #endregion
    }
}

#pragma warning restore CA1001
