using EnvDTE;

namespace TaskCanvas
{
    /// <summary>
    /// Holds information about a window in VS (found in RDT). This includes file/project the window is associated with,
    /// the caption, etc.
    /// </summary>
    public class WindowInfo
    {
        /// <summary>
        /// Caption as shown on the tab, possibly with a trailing "*" when modified. CloseTab
        /// matches on this.
        /// </summary>
        public string title = null; // window title e.g. "DependencyGraphStage.cs*"
        public string documentPath = null; // path to document e.g "c:\\MyDocs\\TaskCanvas\\Task Canvas\\DependencyGraphStage.cs"
        /// <summary>
        /// Set only for recognised designer or .h captions. Null means the default view.
        /// </summary>
        public string viewKind = null; // type of window (view kind), e.g. code view, design view
        public string objectKind = null; // object kind GUID, e.g. {8E2CE1F8-92AB-40d8-96AC-38ED884B96C4}
        public DocumentPosition position = null; // current document position (line, column, scroll position, etc.)

        public WindowInfo() { }
    }
}
