/*
 * Hosts a Visual Studio text editor for one source file. Initialize finds the file's open buffer
 * in the running document table, or creates, locks and loads one. It then wraps the buffer in a
 * code window, takes the primary view and trims its margins and options, and loaded records
 * whether this succeeded. Close and Unload close the view and release the document lock, while
 * Reload runs Initialize again on the same object. The project canonical name is looked up from
 * the lock cookie once and cached. Unload fetches it before unlocking so that it stays available
 * afterwards.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace TaskCanvas
{
  public class ProjectionEditor
  {
    private VSServices vs;
    private Microsoft.VisualStudio.OLE.Interop.IServiceProvider codeWindowServiceProvider;
    private IVsTextLines textLines;
    private IVsCodeWindow codeWindow;
    private IVsTextView textView;
    private IWpfTextViewHost textViewHost;
    private uint docLockCookie;
    /// <summary>
    /// This is true only between a successful Initialize and the next unlock, and it keeps
    /// UnlockDocumentView from unlocking twice.
    /// </summary>
    private bool loaded = false;
    /// <summary>
    /// Null means the name has not been looked up yet. A lookup that returns null is tried again on
    /// the next call.
    /// </summary>
    private string projectCanonicalName = null;
    private IVsUserContext vsUserContext;

    public ProjectionEditor(VSServices vs_, Microsoft.VisualStudio.OLE.Interop.IServiceProvider codeWindowServiceProvider_, string codeFile, bool useProjection)
    {
      vs = vs_;
      codeWindowServiceProvider = codeWindowServiceProvider_;
      Initialize(codeFile, useProjection);
    }

    public void Close()
    {
      UnlockDocumentView();
    }

    public UIElement GetUIControl()
    {
      return VS2019HostControl.GetTopParent(textViewHost.HostControl);
    }

    public IVsTextView GetTextView()
    {
      return textView;
    }

    public IWpfTextView GetWpfTextView()
    {
      return textViewHost.TextView;
    }

    public IVsCodeWindow GetCodeWindow()
    {
      return codeWindow;
    }

    public IVsTextLines GetTextLines()
    {
          return textLines;
        }

    public uint GetDocCookie()
    {
      return docLockCookie;
    }

    public IVsUserContext GetUserContext()
    {
      return vsUserContext;
    }

    public IOleUndoManager GetUndoManager()
    {
      // Returns null instead of throwing when the buffer reports no undo manager.
      if (textLines.GetUndoManager(out var undoManager) == VSConstants.S_OK)
      {
        return undoManager;
      }
      return null;
    }

    public bool IsLoaded()
    {
      return loaded;
    }

    public string GetProjectCanonicalName()
    {
      EnsureProjectCanonicalName();
      return projectCanonicalName;
    }

    public void Unload()
    {
      // The name is fetched while the cookie still refers to a locked document.
      EnsureProjectCanonicalName();
      UnlockDocumentView();
    }

    public void Reload(string codeFile, bool useProjection)
    {
      // Initialize overwrites the buffer, window and cookie fields, so an earlier lock is released
      // only if Unload or Close ran first. The cached project name is kept across reloads.
      Initialize(codeFile, useProjection);
    }

    public Guid GetLanguageServiceID()
    {
      if (textLines.GetLanguageServiceID(out var ls) == VSConstants.S_OK)
      {
        return ls;
      }
      return Guid.Empty;
    }

    public string GetText()
    {
      // Reads from the start of the buffer to the end of its last line, so the result holds all
      // the text. A failing HRESULT throws.
      ErrorHandler.ThrowOnFailure(textLines.GetLastLineIndex(out var line, out var col));
      ErrorHandler.ThrowOnFailure(textLines.GetLineText(0, 0, line, col, out var text));
      return text;
    }

    private void EnsureProjectCanonicalName()
    {
      if (projectCanonicalName == null)
      {
        projectCanonicalName = vs.GetProjectCanonicalName(docLockCookie);
      }
    }

    private void Initialize(string codeFile, bool useProjection)
    {
      var documentOpeningService = vs.GetDocumentOpeningService();
      var rdt = vs.GetRDT();

      // From VSPackage SDK sample CodeMapCS:
      //
      // Try and find a text buffer that matches the code file.
      textLines = documentOpeningService.FindAndLockDocument(rdt, codeFile, out docLockCookie) as IVsTextLines;
      // No buffer found means the file is not open, so a new buffer is created, locked and loaded.
      if (textLines == null)
      {
        // Create a lock on the code file, required for the file manipulation APIs.    
        var map = documentOpeningService.CreateRegistryBasedExtensionMap("Diff\\SupportedContentTypes");
        textLines = documentOpeningService.CreateLockAndLoadBuffer(rdt, vs.GetEditorAdaptersFactoryService(), vs.GetOleServiceProvider(), map, codeFile, false, out docLockCookie);
      }

      // If both lookups fail, loaded stays false and no view is built, and methods that use
      // textLines or textViewHost then fail.
      if (textLines != null)
      {
        loaded = true;

        // Must call before PrimaryViewGuid because of a cyclical dependency problem in VS.
        codeWindow = vs.GetEditorAdaptersFactoryService().CreateVsCodeWindowAdapter(codeWindowServiceProvider);

        // From https://docs.microsoft.com/en-us/visualstudio/extensibility/language-service-and-debugger/projection-buffers/language-service-associate-projections?view=vs-2019
        // Show only one view. Once the code window is created and buffer set, get the primary view.
        DisableSplitterAndDiff(codeWindow);

        ErrorHandler.ThrowOnFailure(codeWindow.SetBuffer(textLines));

        // Get the primary view.
        ErrorHandler.ThrowOnFailure(codeWindow.GetPrimaryView(out textView));

        // Add the role for the additional classification. This needs to be done only once.
        if (useProjection)
        {
          AddProjectionData(textLines);
        }

        textViewHost = vs.GetEditorAdaptersFactoryService().GetWpfTextViewHost(textView);

        // Hides outlining, the glyph margin, the zoom control and both scroll bars, and turns on
        // the find option that is named by a string.
        textViewHost.TextView.Options.SetOptionValue(DefaultTextViewHostOptions.OutliningMarginId, false);
        textViewHost.TextView.Options.SetOptionValue(DefaultTextViewHostOptions.GlyphMarginId, false);
        textViewHost.TextView.Options.SetOptionValue(DefaultTextViewHostOptions.ZoomControlId, false);
        textViewHost.TextView.Options.SetOptionValue(DefaultTextViewHostOptions.HorizontalScrollBarId, false);
        textViewHost.TextView.Options.SetOptionValue(DefaultTextViewHostOptions.VerticalScrollBarId, false);
        textViewHost.TextView.Options.SetOptionValue("Enable Autonomous Find", true);

        DisableOption("TextViewHost/FileHealthIndicator");
        DisableOption("EditingState/RowColMargin");
        DisableOption("EditingState/LineEndingMargin");
        DisableOption("EditingState/IndentationCharacterMargin");
        DisableOption("EditingState/InsertModeMargin");

        // The bottom margin is hidden later, on a background invoke; a host that is not laid out
        // yet, as when the canvas is not the visible tab, has it hidden once it has loaded.
        VSServices.BackgroundInvoke(() =>
        {
          VS2019HostControl.HideBottomMargin(textViewHost.HostControl);
        });

        // Taken last, after the primary view exists. It is null if the code window offers no user
        // context.
        vsUserContext = ObtainUserContext();
      }
    }

    private void DisableOption(string name)
    {
      // Only options the editor defines are set, so a name this Visual Studio version lacks is
      // ignored.
      if (textViewHost.TextView.Options.IsOptionDefined(name, false))
      {
        textViewHost.TextView.Options.SetOptionValue(name, false);
      }
    }

    private void AddProjectionData(IVsTextBuffer vsTextBuffer)
    {
      var factory = vs.GetEditorFactoryService();
      // Starts from every predefined role except Structured, compared ignoring case, then adds one
      // extension-specific role.
      IEnumerable<string> roles = factory.AllPredefinedRoles.Where(i => string.Compare(i, PredefinedTextViewRoles.Structured.ToString(), true) != 0);
      roles = roles.Concat(new string[] { "FenreRixTaskCanvasProjectionRole" });
      var textViewRoles = factory.CreateTextViewRoleSet(roles);
      // The role set is stored in string form in the code window's user data, under the text view
      // roles key.
      Guid memberGuid = VSConstants.VsTextBufferUserDataGuid.VsTextViewRoles_guid;
      ((IVsUserData)codeWindow).SetData(ref memberGuid, textViewRoles.ToString());
    }

    private IVsUserContext ObtainUserContext()
    {
      // This GUID is the key used to query the code window's user data. A failed cast or lookup
      // gives null.
      Guid guidVsTextViewUserContext = new Guid("EF2C3EAF-1963-46BB-A688-0A908AA2B6C1");
      if (codeWindow is IVsUserData ud && ud.GetData(ref guidVsTextViewUserContext, out object value) == VSConstants.S_OK)
      {
        return value as IVsUserContext;
      }
      return null;
    }

    private static void DisableSplitterAndDiff(IVsCodeWindow codeWindow)
    {
      var codeWindowEx = (IVsCodeWindowEx)codeWindow;
      var pInitView = new INITVIEW[1];
      // Initializes the window without a drop-down bar, splitter or diff view, using an empty
      // INITVIEW.
      codeWindowEx.Initialize((uint)(_codewindowbehaviorflags.CWB_DISABLEDROPDOWNBAR | _codewindowbehaviorflags.CWB_DISABLESPLITTER) | (uint)_codewindowbehaviorflags2.CWB_DISABLEDIFF, 0, "", "", 0, pInitView);
    }

    private void UnlockDocumentView()
    {
      // Does nothing when not loaded, so calling Close after Unload does not unlock twice.
      if (IsLoaded())
      {
        textView.CloseView();
        // Releases the edit lock taken when the buffer was found or loaded, with the prompt-save
        // flag set.
        vs.GetRDT().UnlockDocument((uint)(_VSRDTFLAGS.RDT_EditLock | _VSRDTFLAGS.RDT_Unlock_PromptSave), docLockCookie);
        loaded = false;
      }
    }
  }
}
