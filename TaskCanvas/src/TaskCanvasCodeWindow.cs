using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace TaskCanvas
{
    /// <summary>
    /// The document window that shows the whole canvas. EditorFactory hands it to Visual Studio as
    /// both document view and document data of a temporary file; as document data it is never dirty
    /// and never saved or reloaded. It hands itself to the controller when it is created, and null
    /// when its pane closes. It holds the canvas in a Border of its own, so a closed pane lets go
    /// of it.
    /// </summary>
    public sealed class TaskCanvasCodeWindow : WindowPane, IVsPersistDocData, IVsWindowFrameNotify3
    {
        public delegate void EventHandler();
        public event EventHandler BeforeCloseByUser;

        /// <summary>
        /// The tab caption; Controller.SaveTabs leaves out the tab with this title.
        /// </summary>
        public const string Title = "Task Canvas";

        private IVsWindowFrame frame;
        private IOleServiceProvider frameServiceProvider;
        private IVsTrackSelectionEx trackSelection;
        private string path;
        private object ownDocCookie;
        private object ownProjectContext;
        private bool closing;
        private readonly Border holder = new Border();

        public TaskCanvasCodeWindow()
        {
            Content = holder;
            TaskCanvasPackage.SetTaskCanvasCodeWindow(this);
        }

        public void SetContent(object content)
        {
            holder.Child = (UIElement)content;
        }

        public void InitFrame(IVsWindowFrame frame_, WindowPosition floatingCanvasPosition, string path_)
        {
            frame = frame_;
            path = path_;
            frame.GetProperty((int)__VSFPROPID.VSFPROPID_SPFrame, out var sp);
            frameServiceProvider = sp as IOleServiceProvider;
            trackSelection = new ServiceProvider(frameServiceProvider).GetService(typeof(SVsTrackSelectionEx)) as IVsTrackSelectionEx;
            frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocCookie, out ownDocCookie);
            frame.GetProperty((int)__VSFPROPID.VSFPROPID_SPProjContext, out ownProjectContext);
            // The frame reports its closing through IVsWindowFrameNotify3 on its view helper.
            frame.SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, this);
            frame.SetProperty((int)__VSFPROPID.VSFPROPID_OwnerCaption, Title);

            if (IsFloating() && floatingCanvasPosition != null)
            {
                Guid relativeTo = Guid.Empty;
                frame.SetFramePos(VSSETFRAMEPOS.SFP_fMove | VSSETFRAMEPOS.SFP_fSize, ref relativeTo,
                    floatingCanvasPosition.left, floatingCanvasPosition.top, floatingCanvasPosition.width, floatingCanvasPosition.height);
            }
        }

        public IVsWindowFrame GetFrame() => frame;
        public IOleServiceProvider GetServiceProvider() => frameServiceProvider;
        public IVsTrackSelectionEx GetTrackSelectionService() => trackSelection;

        public void Show()
        {
            frame?.Show();
        }

        /// <summary>
        /// The bounds of the floating window; null while the frame is docked.
        /// </summary>
        public WindowPosition GetHostPosition()
        {
            if (frame == null || !IsFloating())
                return null;

            var pos = new VSSETFRAMEPOS[1];
            if (frame.GetFramePos(pos, out _, out int x, out int y, out int cx, out int cy) != VSConstants.S_OK)
                return null;
            return new WindowPosition(x, y, cx, cy);
        }

        /// <summary>
        /// The top-level window that holds the canvas: the floating window, else the main window.
        /// </summary>
        public IntPtr FloatingCanvasHWND()
        {
            System.Windows.Window host = Content is DependencyObject content ? System.Windows.Window.GetWindow(content) : null;
            return new WindowInteropHelper(host ?? Application.Current.MainWindow).Handle;
        }

        /// <summary>
        /// Lets the frame stand for a fragment's document, so commands on the active document act on
        /// that file.
        /// </summary>
        public void SetFrameDoc(uint docCookie, string path_, IOleServiceProvider provider)
        {
            SetFrameDocProperties(unchecked((int)docCookie), path_, provider);
        }

        public void ResetFrameDoc()
        {
            SetFrameDocProperties(ownDocCookie, path, ownProjectContext);
        }

        /// <summary>
        /// Closes the frame without asking and without raising BeforeCloseByUser.
        /// </summary>
        public void PrepareForClose()
        {
            closing = true;
            frame?.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_NoSave);
        }

        /// <summary>
        /// Releases the canvas when the pane closes, so the next canvas window can take it, and
        /// lets the controller forget this window.
        /// </summary>
        protected override void OnClose()
        {
            holder.Child = null;
            TaskCanvasPackage.SetTaskCanvasCodeWindow(null);
            base.OnClose();
        }

        private void SetFrameDocProperties(object docCookie, string documentPath, object projectContext)
        {
            if (frame == null)
                return;

            frame.SetProperty((int)__VSFPROPID.VSFPROPID_DocCookie, docCookie);
            frame.SetProperty((int)__VSFPROPID.VSFPROPID_pszMkDocument, documentPath);
            frame.SetProperty((int)__VSFPROPID.VSFPROPID_SPProjContext, projectContext);
            // A new document may rename the tab; it keeps the canvas's title.
            frame.SetProperty((int)__VSFPROPID.VSFPROPID_OwnerCaption, Title);
        }

        private bool IsFloating()
        {
            frame.GetProperty((int)__VSFPROPID.VSFPROPID_FrameMode, out var mode);
            return mode is int m && ((VSFRAMEMODE)m == VSFRAMEMODE.VSFM_Float || (VSFRAMEMODE)m == VSFRAMEMODE.VSFM_FloatOnly);
        }

        #region IVsWindowFrameNotify3

        public int OnClose(ref uint pgrfSaveOptions)
        {
            if (closing)
                return VSConstants.S_OK;

            // A failed result keeps the window open.
            if (TaskCanvasPackage.GetGlobalSettings().confirmClose &&
                MessageBox.Show("Close the Task Canvas window?", "Task Canvas", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return VSConstants.E_ABORT;

            closing = true;
            pgrfSaveOptions = (uint)__FRAMECLOSE.FRAMECLOSE_NoSave;
            BeforeCloseByUser?.Invoke();
            return VSConstants.S_OK;
        }

        public int OnShow(int fShow) => VSConstants.S_OK;
        public int OnMove(int x, int y, int w, int h) => VSConstants.S_OK;
        public int OnSize(int x, int y, int w, int h) => VSConstants.S_OK;
        public int OnDockableChange(int fDockable, int x, int y, int w, int h) => VSConstants.S_OK;

        #endregion

        #region IVsPersistDocData

        public int GetGuidEditorType(out Guid pClassID)
        {
            pClassID = GuidList.EditorFactory;
            return VSConstants.S_OK;
        }

        public int IsDocDataDirty(out int pfDirty)
        {
            pfDirty = 0;
            return VSConstants.S_OK;
        }

        public int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
        {
            pbstrMkDocumentNew = null;
            pfSaveCanceled = 0;
            return VSConstants.S_OK;
        }

        public int IsDocDataReloadable(out int pfReloadable)
        {
            pfReloadable = 0;
            return VSConstants.S_OK;
        }

        public int SetUntitledDocPath(string pszDocDataPath) => VSConstants.S_OK;
        public int LoadDocData(string pszMkDocument) => VSConstants.S_OK;
        public int Close() => VSConstants.S_OK;
        public int OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew) => VSConstants.S_OK;
        public int RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew) => VSConstants.S_OK;
        public int ReloadDocData(uint grfFlags) => VSConstants.S_OK;

        #endregion
    }
}
