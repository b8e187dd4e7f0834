/*
 * Implements the Visual Studio editor factory that opens documents by wrapping each one in a new
 * TaskCanvasCodeWindow. The shell calls SetSite first, which builds the service provider that
 * GetService and Dispose rely on. CreateEditorInstance returns the same window object as both the
 * document view and the document data. MapLogicalView accepts only the primary and text logical
 * views. RandomFilePath makes unique temporary file names that end in the factory's extension.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace TaskCanvas
{
  [Guid(GuidList.EditorFactoryString)]
  public sealed class EditorFactory : IVsEditorFactory, IDisposable
  {
    public const string Extension = ".TaskCanvasWndDoc";

    private ServiceProvider vsServiceProvider;

    public static string RandomFilePath()
    {
      // The result is the temp directory, then a fresh GUID, then the extension, so each call
      // gives a new name. Path.GetTempPath returns a path ending in a separator, so plain
      // concatenation forms a valid path.
      return Path.GetTempPath() + Guid.NewGuid().ToString() + Extension;
    }

    #region Destructor

    public void Dispose()
    {
      if (vsServiceProvider != null)
      {
        vsServiceProvider.Dispose();
      }
    }

    #endregion Destructor

    #region IVsEditorFactory

    public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
    {
      vsServiceProvider = new ServiceProvider(psp);
      return VSConstants.S_OK;
    }

    public object GetService(Type serviceType)
    {
      // Throws NullReferenceException if called before SetSite, because the provider is created
      // only there.
      return vsServiceProvider.GetService(serviceType);
    }

    public int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView)
    {
      pbstrPhysicalView = null;

      // Neither accepted view gets a physical view name, so the shell uses the default physical
      // view for both.
      if ((rguidLogicalView == VSConstants.LOGVIEWID_Primary) ||
          (rguidLogicalView == VSConstants.LOGVIEWID_TextView))
      {
        return VSConstants.S_OK;
      }

      return VSConstants.E_NOTIMPL;
    }

    public int Close()
    {
      return VSConstants.S_OK;
    }

    // From VSPackage SDK sample CodeMapCS:
    //
    // This function creates an instance of the TaskCanvasCodeWindow class. It 
    // reuses the Text Editors logic of responding to the IVs* interfaces.
    [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
    public int CreateEditorInstance(
                    uint grfCreateDoc,
                    string pszMkDocument,
                    string pszPhysicalView,
                    IVsHierarchy pvHier,
                    uint itemid,
                    IntPtr punkDocDataExisting,
                    out IntPtr ppunkDocView,
                    out IntPtr ppunkDocData,
                    out string pbstrEditorCaption,
                    out Guid pguidCmdUI,
                    out int pgrfCDW)
    {
      // Initialize to null
      ppunkDocView = IntPtr.Zero;
      ppunkDocData = IntPtr.Zero;
      // The command UI context is the text editor's, so text editor commands apply to this window.
      pguidCmdUI = Microsoft.VisualStudio.Editor.DefGuidList.CLSID_TextEditorFactory;
      pgrfCDW = 0;
      pbstrEditorCaption = null;

      // Rejects the request unless the open-file flag or the silent flag is set.
      if ((grfCreateDoc & (VSConstants.CEF_OPENFILE | VSConstants.CEF_SILENT)) == 0)
      {
        return VSConstants.E_INVALIDARG;
      }

      // Validate inputs
      if (punkDocDataExisting != IntPtr.Zero)
      {
        // An existing document data object is refused with the incompatible-data code rather than
        // reused, because each call builds its own window.
        return VSConstants.VS_E_INCOMPATIBLEDOCDATA;
      }

      // Create the window frame for the editor.
      var newCodeWindow = new TaskCanvasCodeWindow();

      // Get the IUnknown for the code window
      ppunkDocView = Marshal.GetIUnknownForObject(newCodeWindow);
      // The same object serves as both view and data, so the window must fill both roles. Each
      // GetIUnknownForObject call adds a COM reference that is handed to the shell.
      ppunkDocData = Marshal.GetIUnknownForObject(newCodeWindow);

      // Get editor caption.
      pbstrEditorCaption = "";

      return VSConstants.S_OK;
    }
    #endregion IVsEditorFactory
  }
}
