/*
 * Maps Task Canvas document tabs onto Visual Studio windows through the DTE automation model and
 * the shell's window-frame enumeration. Tabs store a solution-relative path, an absolute path, a
 * logical view GUID and a caret position. GetAbsolutePath turns the stored paths back into a file
 * to open, preferring a file that exists under the current solution directory. GetPosition records
 * a caret line together with a hash of that line's text. When a file is reopened, AdjustLine uses
 * that hash to find the same text even if lines have been added or removed above it.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft;
using Microsoft.VisualStudio.Editor.Internal;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace TaskCanvas
{
    /// <summary>
    /// Manages documents, tabs and files.
    /// </summary>
    /// 
    internal class VSDocumentServices
    {
        VSServices vs;
        Solution solution;

        public VSDocumentServices(VSServices vs, Solution solution)
        {
            this.vs = vs;
            this.solution = solution;
        }

        /// <summary>
        /// Return true if two are equal. Unfortunately, this is case-insensitive, ("this string is equal to This String").
        /// We need this to compare files because some file paths are uppercase/lowercase variations of the same path.
        /// </summary>
        public static bool AreFilesEqual(string lhs, string rhs) => System.StringComparer.OrdinalIgnoreCase.Compare(lhs, rhs) == 0;

        #region Tab open/close

        public void OpenTab(DocumentTab t)
        {
            // The solution-relative path wins when the file exists under the solution; otherwise
            // the stored absolute path is used.
            string absolutePath = GetAbsolutePath(t.path, t.absolutePath);
            try
            {
                OpenFile(absolutePath, t.viewKind, t.position);
            }
            catch(ApplicationException ex)
            {
                // Only the ApplicationException that OpenFile raises is caught here; it is written
                // to the General output pane rather than shown as a dialog.
                vs.OutputLine("[Task Canvas] Open tab error: " + ex.Message);
                return;
            }
        }

        public void CloseTab(DocumentTab t)
        {
            foreach (Window w in vs.GetDTE().Windows)
            {
                if (w != null && w.Visible)
                {
                    WindowInfo info = GetWindowInfo(w);
                    // Windows are matched by caption against the tab's name, and only the first
                    // visible match is closed, discarding unsaved changes.
                    if (info != null && info.title == t.name)
                    {
                        w.Close(vsSaveChanges.vsSaveChangesNo);
                        return;
                    }
                }
            }
        }

        #endregion

        #region Documents and Windows

        /// <summary>
        /// excludeTabTitle is the title of a Task Canvas tab to be excluded.
        /// </summary>
        public List<DocumentTab> GetOpenTabs(string excludeTabTitle)
        {
            List<WindowInfo> winfos = GetOpenDocuments(excludeTabTitle);
            if (winfos == null || winfos.Count < 1)
            {
                // An empty result is returned as null, not as an empty list, so callers have to
                // check for null.
                return null;
            }
            List<DocumentTab> res = new List<DocumentTab>();
            foreach (WindowInfo winfo in winfos)
            {
                res.Add(CreateDocumentTabWithLocalPath(winfo.title, winfo.documentPath, winfo.viewKind, winfo.position));
            }
            return res;
        }

        public List<WindowInfo> GetOpenDocuments(string excludeTabTitle)
        {
            List<WindowInfo> res = new List<WindowInfo>();
            foreach (Window w in vs.GetDTE().Windows)
            {
                try
                {
                    // Reading Visible on a window that is going away can throw, so such windows
                    // are skipped rather than ending the scan.
                    if (w == null || !w.Visible)
                        continue;
                }
                catch (Exception)
                {
                    continue;
                }
                WindowInfo info = GetWindowInfo(w);
                // The Task Canvas tab itself and windows with no backing document, such as tool
                // windows, are left out.
                if (info != null && info.title != excludeTabTitle && info.documentPath != null)
                {
                    bool found = false;
                    foreach (WindowInfo i in res)
                    {
                        // Only links to windows with the same document and view type should be added.
                        if (i.documentPath == info.documentPath && i.viewKind == info.viewKind)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                        res.Add(info);
                }
            }
            return res;
        }

        public WindowInfo GetActiveDocument()
        {
            Window w = vs.GetDTE().ActiveWindow;
            if (w == null || !w.Visible)
                return null;
            WindowInfo info = GetWindowInfo(w);
            if (info != null && info.documentPath != null)
            {
                return info;
            }
            return null;
        }

        public bool IsTabAlreadyOpen(DocumentTab tab, List<DocumentTab> openTabs)
        {
            string tabAbsolutePath = GetAbsolutePath(tab.path, tab.absolutePath);
            // A null openTabs list gives false. Paths are resolved the same way as when opening,
            // then compared case-insensitively, while view kinds must match exactly.
            return openTabs?.Find(i => AreFilesEqual(GetAbsolutePath(i.path, i.absolutePath), tabAbsolutePath) && i.viewKind == tab.viewKind) != null;
        }

        string FindSolutionRelativeFile(string relativePath)
        {
            if (!solution.IsSolutionReady())
                return null;
            // Rooted paths are returned by GetAbsolutePath's fallback instead, and a relative path
            // is accepted only if the combined file exists on disk.
            if (relativePath != null && !Path.IsPathRooted(relativePath))
            {
                string absolutePath = Path.Combine(solution.GetSolutionDirectory(), relativePath);
                if (File.Exists(absolutePath))
                {
                    return absolutePath;
                }
            }
            return null;
        }

        WindowInfo GetWindowInfo(Window w)
        {
            if (w == null)
                return null;

            // Most of the time, we're closing the opened tab because it was moved to edit window.
            // The window is closed, but still accessible via DTE.
            // However, if we access it, it will crash. Skip it based on it's type.
            if (w.Type == vsWindowType.vsWindowTypeMainWindow)
                return null;

            WindowInfo info = new WindowInfo();

            try
            {
                // Reading the caption of a disposed window throws ObjectDisposedException, which
                // drops the whole window.
                info.title = w.Caption;
            }
            catch (System.ObjectDisposedException)
            {
                return null;
            }

            try
            {
                info.objectKind = w.ObjectKind;
            }
            catch (Exception) { }

            // The view kind is a GUID string without braces; windows that do not match these
            // suffixes keep a null view kind and open in their default view.
            if (info.title.EndsWith(".cs [Design]") || info.title.EndsWith(".vb [Design]") || info.title.EndsWith(".h [Design]")) // WinForms Designer
                info.viewKind = Microsoft.VisualStudio.VSConstants.LOGVIEWID_Designer.ToString();
            if (info.title.EndsWith(".h")) // C/C++
                info.viewKind = Microsoft.VisualStudio.VSConstants.LOGVIEWID_Code.ToString();

            Document d = null;
            try
            {
                // Some windows throw when their Document is read; they are still returned, but
                // with a null documentPath, which GetOpenDocuments and GetActiveDocument then
                // reject.
                d = w.Document;
            }
            catch (Exception)
            { }
            if (d != null)
            {
                info.documentPath = d.FullName;
                try
                {
                    // Documents whose Selection is not a text selection simply get no position.
                    info.position = GetPosition(d);
                }
                catch (InvalidCastException)
                {
                }
            }

            return info;
        }

        public DocumentTab CreateDocumentTabWithLocalPath(string name, string absolutePath, string viewKind, DocumentPosition position)
        {
            return new DocumentTab(name, GetLocalPath(absolutePath), absolutePath, viewKind, position);
        }

        public string GetLocalPath(string absolutePath)
        {
            string localPath = null;
            if (solution.IsSolutionReady())
            {
                // Returns null when no solution is ready, so a tab can carry only its absolute
                // path.
                localPath = FileUtils.GetLocalPath(solution.GetSolutionDirectory(), absolutePath);
            }
            return localPath;
        }

        public string GetAbsolutePath(string relativePath, string originalAbsolutePath)
        {
            string absolutePath = FindSolutionRelativeFile(relativePath);
            if (absolutePath == null)
            {
                // Example: a relative path "src\a.cs" that is missing under the solution, with a
                // stored absolute path, resolves to that absolute path; with neither available,
                // the relative path itself is tried.
                absolutePath = originalAbsolutePath == null ? relativePath : originalAbsolutePath;
            }
            return absolutePath;
        }

        public void OpenFile(string path, string viewKind, DocumentPosition position)
        {
            try
            {
                // The view kind is stored without braces, and OpenFile expects a braced GUID
                // string; null asks for the default view.
                string view = viewKind == null ? null : ("{" + viewKind + "}");
                    vs.GetDTE().ItemOperations.OpenFile(path, view);
            }
            catch (Exception)
            {
                // Any failure from the automation call is rethrown as ApplicationException, which
                // OpenTab catches and logs.
                throw new ApplicationException("Can't open " + path + ".");
            }
            // The caret is placed in the active document, which is assumed to be the one just
            // opened. A saved column past the end of the line, as after a line fallback, places
            // it at the line's end.
            if (position != null && vs.GetDTE().ActiveDocument != null)
            {
                TextSelection sel = vs.GetDTE().ActiveDocument.Selection as TextSelection;
                if (sel != null)
                {
                    int line = (int)AdjustLine(vs.GetDTE().ActiveDocument, position);
                    // Moving to column 1 first puts the active point on the target line, so
                    // LineLength below measures that line. For example, with a 20-character line
                    // and a saved column of 35, the caret goes to min(35, 21) = 21.
                    sel.MoveToLineAndOffset(line, 1, false);
                    sel.MoveToLineAndOffset(line, Math.Min((int)position.column, sel.ActivePoint.LineLength + 1), false);
                }
            }
        }

        public void OpenFile(string path, int caretPosition)
        {
            try
            {
                   vs.GetDTE().ItemOperations.OpenFile(path, null);
            }
            catch (Exception)
            {
                throw new ApplicationException("Can't open " + path + ".");
            }

            // The caret is set later at background dispatcher priority, after the editor view for
            // the opened file has had a chance to become active.
            VSServices.BackgroundInvoke(() => SetCaretPositionForActiveView(caretPosition));
        }

        void SetCaretPositionForActiveView(int caretPosition)
        {
            try
            {
                IWpfTextView wpfTextView = vs.GetActiveView();
                ITextSnapshot textSnapshot = wpfTextView.TextSnapshot;
                ITextSnapshotLine line = textSnapshot.GetLineFromPosition(caretPosition);

                // Get the SnapshotPoint to move the caret to
                SnapshotPoint point = line.Start.Add(caretPosition - line.Start.Position);
                wpfTextView.Caret.MoveTo(point);
                wpfTextView.Caret.EnsureVisible();
            }
            catch (Exception error)
            {
                // Failures, such as a position past the end of the snapshot, are reported through
                // the shared exception handler instead of propagating.
                ExceptionHandler.UnhandledException(error);
            }
        }

        /// <summary>
        /// Query opened documents (tabs) and their frames.
        /// </summary>
        public List<IVsWindowFrame> GetOpenTabFrames()
        {
            List<IVsWindowFrame> res = new List<IVsWindowFrame>();
            IVsUIShell vsUIShell = (IVsUIShell)vs.GetService(typeof(SVsUIShell));
            IEnumWindowFrames vsEnumWindowFrames;
            if (vsUIShell.GetDocumentWindowEnum(out vsEnumWindowFrames) == VSConstants.S_OK && vsEnumWindowFrames != null)
            {
                if (vsEnumWindowFrames.Reset() != VSConstants.S_OK)
                {
                    return res;
                }
                IVsWindowFrame[] oneFrame = new IVsWindowFrame[1];
                bool docFound = true;
                while (docFound)
                {
                    uint fetched;
                    // Frames are fetched one at a time, and enumeration ends on the first call
                    // that does not return S_OK with exactly one frame.
                    docFound = vsEnumWindowFrames.Next(1, oneFrame, out fetched) == VSConstants.S_OK && fetched == 1;
                    if (docFound && oneFrame[0] != null)
                    {
                        res.Add(oneFrame[0]);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Close all tabs except one window frame.
        /// </summary>
        public void CloseOtherTabs(IVsWindowFrame thisWindow)
        {
            // The frame list is collected before any closing begins, so closing frames does not
            // disturb the enumeration.
            List<IVsWindowFrame> frames = GetOpenTabFrames();
            foreach (IVsWindowFrame frame in frames)
            {
                if (frame != thisWindow)
                {
                    // The user is prompted to save changed documents; any result other than S_OK
                    // stops the loop and leaves the remaining frames open.
                    int hresult = frame.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_PromptSave);
                    if (hresult != VSConstants.S_OK)
                        break;
                }
            }
        }
        #endregion

        #region Document locations
        DocumentPosition GetPosition(Document document)
        {
            TextSelection ts = document.Selection as TextSelection;
            if (ts == null)
                return null;
            if (ts.ActivePoint != null && ts.ActivePoint.Line > 0)
            {
                DocumentPosition position = new DocumentPosition();
                position.line = (uint)ts.ActivePoint.Line;
                // A column of 0 or less is stored as 1, because DTE columns are 1-based.
                position.column = (uint)(ts.ActivePoint.LineCharOffset > 0 ? ts.ActivePoint.LineCharOffset : 1);

                DocumentText dt = new DocumentText(document);
                if (position.line <= dt.LinesCount())
                {
                    // The hash is taken only when the line exists; otherwise lineHash keeps its
                    // default value.
                    position.lineHash = StringHash.Hash(dt.GetLine(position.line));
                }
                return position;
            }
            return null;
        }

        uint AdjustLine(Document doc, DocumentPosition position)
        {
            DocumentText dt = new DocumentText(doc);
            if (dt.LinesCount() == 0 || position.line == 0)
            {
                return 1;
            }
            if (position.line <= dt.LinesCount())
            {
                if (StringHash.Hash(dt.GetLine(position.line)) == position.lineHash)
                {
                    return position.line;
                }
            }
            for (uint i = position.line + 1; i <= dt.LinesCount(); ++i)
            {
                if (StringHash.Hash(dt.GetLine(i)) == position.lineHash)
                {
                    return i;
                }
            }
            // When the saved line is past the end, the forward loop does not run, and this scan
            // starts at the last line; for a 12 in an 8-line document, it scans 8 down to 1.
            for (uint i = Math.Min(position.line - 1, dt.LinesCount()); i > 0; --i)
            {
                if (StringHash.Hash(dt.GetLine(i)) == position.lineHash)
                {
                    return i;
                }
            }
            // Last-ditch effort: use line number as within the limits of the document.
            if (position.line > dt.LinesCount())
                return dt.LinesCount();
            // If the hash is not found anywhere, the saved line is kept when it still lies inside
            // the document.
            return position.line;
        }
        #endregion
    }
}
