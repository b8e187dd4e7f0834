/*
 * Wraps the package's service provider, DTE automation and editor services in one object, so the
 * rest of the extension can query and change Visual Studio state. DTE and the menu command service
 * are fetched once in the constructor; the other services are looked up on each call. Methods are
 * grouped into editor views, documents in the running document table, commands, startup projects,
 * the General output pane and dispatcher helpers. COM return codes are turned into exceptions with
 * ErrorHandler.ThrowOnFailure in some places, and into null or "" results in others. Callers
 * therefore need to check which behaviour each method uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using MsVsShell = Microsoft.VisualStudio.Shell;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using EnvDTE;
using EnvDTE80;
using System.Windows;
using Microsoft.VisualStudio.Editor.Internal;
using System.Windows.Threading;
using Thread = System.Threading.Thread;

#pragma warning disable CS0612 // ignore deprecation warning
#pragma warning disable CS0618

namespace TaskCanvas
{
    /// <summary>
    /// Visual Studio API adapter. Provides access to common objects and common actions.
    /// </summary>
    /// 
    public class VSServices
    {
        MsVsShell.Package package;
        System.IServiceProvider serviceProvider;
        DTE2 dte;
        OleMenuCommandService mcs;

        public VSServices(MsVsShell.Package package_)
        {
            package = package_;
            // The package itself acts as the service provider for every later GetService call.
            serviceProvider = package;
            dte = serviceProvider.GetService(typeof(SDTE)) as DTE2;
            mcs = (OleMenuCommandService)serviceProvider.GetService(typeof(IMenuCommandService));
        }

        public IOleServiceProvider GetOleServiceProvider() => GetService(typeof(IOleServiceProvider)) as IOleServiceProvider;
        public DTE2 GetDTE() => dte;
        public string GetVSVersion() => dte.Version;
        public MsVsShell.Package GetPackage() => package;
        public object GetService(Type type) => serviceProvider.GetService(type);
        /// <summary>
        /// Represents Visual Studio Running Document Table
        /// </summary>
        public IVsRunningDocumentTable GetRDT() => (IVsRunningDocumentTable)GetService(typeof(SVsRunningDocumentTable));
        public DocumentOpeningService GetDocumentOpeningService()
        {
            // Each call wraps the MEF IVsDocumentOpeningService in a new DocumentOpeningService
            // instance.
            return new DocumentOpeningService(GetComponentModel().GetService<IVsDocumentOpeningService>());
        }
        public ITextEditorFactoryService GetEditorFactoryService() => GetComponentModel().GetService<ITextEditorFactoryService>();
        public OleMenuCommandService GetMCS() => mcs;
        public IVsEditorAdaptersFactoryService GetEditorAdaptersFactoryService() => GetComponentModel().GetService<IVsEditorAdaptersFactoryService>();
        public IComponentModel GetComponentModel() => (IComponentModel)GetService(typeof(SComponentModel));

        public IOleServiceProvider GetOleServiceProviderWithSite()
        {
            ServiceProvider sp = ServiceProvider.GlobalProvider;
            Guid guidService = typeof(IOleServiceProvider).GUID;
            IntPtr pUnkSp;
            ((IObjectWithSite)sp).GetSite(ref guidService, out pUnkSp);
            try
            {
                if (pUnkSp != IntPtr.Zero)
                    return (IOleServiceProvider)Marshal.GetObjectForIUnknown(pUnkSp);
            }
            finally
            {
                if (pUnkSp != IntPtr.Zero)
                    Marshal.Release(pUnkSp);
            }
            return null;
        }

        public IVsWindowFrame OpenFactoryDocument(string file, Guid factoryGuid)
        {
			IVsUIShellOpenDocument vsUIShellOpenDocument = GetService(typeof(IVsUIShellOpenDocument)) as IVsUIShellOpenDocument;
			// DoOpen together with UseEditor opens the file with the editor factory given by
			// factoryGuid instead of the registered default editor.
			const uint flags = (uint)(__VSSPECIFICEDITORFLAGS.VSSPECIFICEDITOR_DoOpen | __VSSPECIFICEDITORFLAGS.VSSPECIFICEDITOR_UseEditor);
			IOleServiceProvider osp = null;
			IVsUIHierarchy ppHier = null;
			uint pItemID = 0;
			IVsWindowFrame vsWindowFrame = null;
			Guid logicalView = VSConstants.LOGVIEWID_Primary;
			// An empty physical view and the primary logical view are requested, and a failing
			// HRESULT is raised as an exception, so a returned frame comes from a successful open.
			ErrorHandler.ThrowOnFailure(vsUIShellOpenDocument.OpenDocumentViaProjectWithSpecific(file, flags, ref factoryGuid, "", ref logicalView, out osp, out ppHier, out pItemID, out vsWindowFrame));
			return vsWindowFrame;
		}

        public void ActivateMainVSWindow()
        {
            System.Windows.Window mainWindow = Application.Current.MainWindow;
            if (mainWindow.WindowState == WindowState.Minimized)
            {
                mainWindow.WindowState = WindowState.Normal;
            }

            //------------------
            // ensure that VS window will be activated (regardless of system restrictions)
            //------------------

            const int NeedActiveCount = 10;
            int activeCount = 0;
            DateTime t0 = DateTime.UtcNow;

            // The loop gives up after 3 seconds even if activation never holds, and any lapse in
            // IsActive resets the count and asks for activation again.
            while ((activeCount < NeedActiveCount) && ((DateTime.UtcNow - t0).TotalSeconds < 3))
            {
                if (mainWindow.IsActive)
                    ++activeCount;
                else
                {
                    activeCount = 0;
                    mainWindow.Activate();
                }
                System.Windows.Forms.Application.DoEvents();

                Thread.Sleep(10);
            }
        }

        #region Editor views

        public IWpfTextView GetActiveView()
        {
            IVsTextManager vsTextManager = (IVsTextManager)GetService(typeof(SVsTextManager));
            IVsTextView vsTextView;
            // The first argument 1 asks only for a view that has focus; the legacy IVsTextView is
            // then converted to its WPF editor view.
            vsTextManager.GetActiveView(1, null, out vsTextView);
            return GetEditorAdaptersFactoryService().GetWpfTextView(vsTextView);
        }

        public EnvDTE.TextSelection GetActiveViewDocumentSelection()
        {
            string openDocumentPath = GetActiveViewDocumentPath();
            if (openDocumentPath == null)
                return null;

            EnvDTE.Document activeDocument = GetDTE().ActiveDocument;
            // The active document is tried first, and paths are compared case-insensitively.
            if (VSDocumentServices.AreFilesEqual(activeDocument.FullName, openDocumentPath))
                return activeDocument.Selection as TextSelection;

            try
            {
                foreach (EnvDTE.Document item in GetDTE().Documents)
                {
                    if (VSDocumentServices.AreFilesEqual(item.FullName, openDocumentPath))
                        return item.Selection as TextSelection;
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // The Documents enumeration might fail for some totally unknown reason
                // and crash the whole extension. The exception may happen if some of 
                // the files in the solution were opened during Windows Update preventing
                // during editing (like Project settings page).
                MessageBox.Show("Please try to close any project properties tabs.", "[Task Canvas] Documents enumeration failed", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            // Null is returned when no text view is active, when no open document matches its
            // path, or after the enumeration error message.
            return null;
        }

        public string GetActiveViewDocumentPath()
        {
            IWpfTextView textView = GetActiveView();
            if (textView == null)
                return null;
            return GetDocumentPath(textView);
        }

        #endregion

        #region Document

        public string GetDocumentPath(IWpfTextView tv) => GetDocumentPath(TextSnapshotUtils.GetSourceSnapshot(tv));
        public string GetDocumentPath(ITextSnapshot ts)
        {
            ITextDocument td;
            // The file path comes from the ITextDocument stored in the buffer's property bag;
            // buffers without one give null.
            if (ts.TextBuffer.Properties.TryGetProperty(typeof(ITextDocument), out td) && td != null)
            {
                return td.FilePath;
            }
            return null;
        }

        /// <summary>
        /// Returns Window associated with the frame. The frame may be supplied by various events.
        /// </summary>
        public EnvDTE.Window GetFrameWindow(IVsWindowFrame frame)
        {
            object p;
            // The frame's ExtWindowObject property holds the DTE automation window; a failed
            // lookup, or an object that is not a Window, gives null.
            if (frame.GetProperty((int)__VSFPROPID.VSFPROPID_ExtWindowObject, out p) != VSConstants.S_OK || p == null)
                return null;

            return p as EnvDTE.Window;
        }

        /// <summary>
        /// Canonical name for the project is a unique string - the path to the corresponding vcproj xml file.
        /// </summary>
        public string GetProjectCanonicalName(IVsHierarchy project)
        {
            string result;
            if (project.GetCanonicalName(VSConstants.VSITEMID_ROOT, out result) == VSConstants.S_OK && result != null)
            {
                return result;
            }
            // Failures give an empty string rather than null, so results can be compared directly.
            return "";
        }

        public string GetProjectCanonicalName(uint docLockCookie)
        {
            uint itemid;
            IVsHierarchy hierarchy;
            GetDocumentHierarchy(docLockCookie, out hierarchy, out itemid);
            if (hierarchy != null)
                return GetProjectCanonicalName(hierarchy);
            return "";
        }

        /// <summary>
        /// Get documents hierarchy (project) and ID using document lock cookie. The document must be already open.
        /// </summary>
        public void GetDocumentHierarchy(uint docLockCookie, out IVsHierarchy h, out uint itemid)
        {
            // The docLockCookie identifies an entry already in the running document table, through
            // which the project hierarchy and item ID are found.
            IVsRunningDocumentTable4 rdt4 = this.GetRDT() as IVsRunningDocumentTable4;
            rdt4.GetDocumentHierarchyItem(docLockCookie, out h, out itemid);
        }

        public IOleServiceProvider GetDocumentHierarchyServiceProvider(uint docLockCookie)
        {
            IVsHierarchy h;
            uint itemid;
            GetDocumentHierarchy(docLockCookie, out h, out itemid);
            if (h != null)
            {
                IOleServiceProvider osp;
                // The hierarchy's site is its OLE service provider; null is returned if there is
                // no hierarchy or GetSite fails.
                if (h.GetSite(out osp) == VSConstants.S_OK)
                    return osp;
            }
            return null;
        }

        /// <summary>
        /// Silently save document if it was opened. So as long as it's not readonly, we won't see
        /// reload dialog box ("has changed outside of Visual Studio. Would you like to reload it?")
        /// </summary>
        public void SilentSaveDocument(string file)
        {
            // RDT_NoLock looks the document up without adding a lock. A document that is not in
            // the running document table gives no data, and nothing is saved.
            ErrorHandler.ThrowOnFailure(GetRDT().FindAndLockDocument((uint)_VSRDTFLAGS.RDT_NoLock,
                file,
                out IVsHierarchy h,
                out uint itemId,
                out IntPtr ptr,
                out uint cookie));
            if (ptr == IntPtr.Zero)
                return;

            // Get IVsPersistDocData interface to save its data.
            try
            {
                IVsPersistDocData doc = (IVsPersistDocData)Marshal.GetObjectForIUnknown(ptr);
                // VSSAVE_SilentSave writes the document to its own file without prompting.
                ErrorHandler.ThrowOnFailure(doc.SaveDocData(VSSAVEFLAGS.VSSAVE_SilentSave, out string _, out int _));
            }
            finally
            {
                // This releases the reference returned in ptr by FindAndLockDocument, whether or
                // not the save succeeded.
                Marshal.Release(ptr);
            }
        }

        #endregion

        #region Commands

        public bool IsCommandAvailable(string commandName)
        {
            Commands2 cmds = GetDTE().Commands as Commands2;
            if (cmds == null)
                return false;
            EnvDTE.Command cmd;
            try
            {
                // An unknown command name makes Item throw ArgumentException, which is reported as
                // not available.
                cmd = cmds.Item(commandName, 0);
            }
            catch (ArgumentException)
            {
                return false;
            }
            if (cmd == null)
                return false;
            return cmd.IsAvailable;
        }

        public void UpdateCommandUI()
        {
            ((IVsUIShell)GetService(typeof(SVsUIShell))).UpdateCommandUI(0);
        }
        #endregion

        #region Build

        public List<string> GetStartupProjects()
        {
            // Null means there is no solution build to query, while an empty list means no startup
            // projects are set.
            if (dte == null || dte.Solution == null || dte.Solution.SolutionBuild == null)
                return null;
            else
            {
                List<string> res = new List<string>();
                Array startupProjects = dte.Solution.SolutionBuild.StartupProjects as Array;
                if (startupProjects != null)
                {
                    foreach (string startupProject in startupProjects)
                    {
                        res.Add(startupProject);
                    }
                }
                return res;
            }
        }

        public void SetStartupProjects(List<string> projects)
        {
            // Nothing is written when the list already matches the current startup projects in the
            // same order.
            if (projects == null || projects.SequenceEqual(GetStartupProjects()))
                return;
            if (dte != null && dte.Solution != null && dte.Solution.SolutionBuild != null)
            {
                // weird Visual Studio API requirements...
                if (projects.Count == 1)
                    dte.Solution.SolutionBuild.StartupProjects = projects[0];
                else
                {
                    Array arr = Array.CreateInstance(typeof(object), projects.Count);
                    for (int i = 0; i < projects.Count; ++i)
                        arr.SetValue(projects[i], i);
                    dte.Solution.SolutionBuild.StartupProjects = arr;
                }
            }
        }
        #endregion

        #region Output window

        public void OutputLine(string msg)
        {
            IVsOutputWindow outWindow = serviceProvider.GetService(typeof(SVsOutputWindow)) as IVsOutputWindow;
            IVsOutputWindowPane pane;
            Guid id = Microsoft.VisualStudio.VSConstants.GUID_OutWindowGeneralPane;
            // If the General pane does not exist yet, it is created visible and cleared with the
            // solution, then fetched again. If it is still missing, the message is dropped.
            if (outWindow.GetPane(ref id, out pane) != Microsoft.VisualStudio.VSConstants.S_OK || pane == null)
            {
                outWindow.CreatePane(ref id, "General", 1, 1);
                if (outWindow.GetPane(ref id, out pane) != Microsoft.VisualStudio.VSConstants.S_OK || pane == null)
                    return;
            }

            pane.OutputString(msg + System.Environment.NewLine);
        }
        #endregion

        #region Utils

        public static void BackgroundInvoke(Action action)
        {
            // The action is queued on the calling thread's dispatcher at Background priority, so
            // it runs after pending input and rendering work. Exceptions from it go to the shared
            // handler instead of the dispatcher.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, AddExceptionHandler(action));
        }

        public static bool PromptYesNo(string message, string title)
        {
            // Returns true only when the user chooses Yes; No and closing the dialog both give
            // false.
            return MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        public static void ShowInformation(string message, string title)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        static private Action AddExceptionHandler(Action action)
        {
            return delegate ()
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    ExceptionHandler.UnhandledException(ex);
                }
            };
        }
		#endregion

	}
}
