/*
 * Static helpers that build and format a block's tab title and test whether a source position
 * falls inside a block.
 */
namespace TaskCanvas
{
    class CodeBlockUtils
    {
        /// <summary>
        /// A non-null customTitle wins, then a NoteBlock's name; otherwise the title is the file
        /// name from absolutePath, plus the method name for a MethodBlock.
        /// </summary>
        public static TabTitle GetTabTitle(ICodeBlock b)
        {
            TabTitle tabTitle = new TabTitle();
            if (b.customTitle != null)
            {
                tabTitle.customName = b.customTitle;
                return tabTitle;
            }

            if (b is NoteBlock)
            {
                tabTitle.customName = (b as NoteBlock).name;
                return tabTitle;
            }

            tabTitle.fileName = System.IO.Path.GetFileName(b.absolutePath);
            if (b is MethodBlock)
                tabTitle.methodName = (b as MethodBlock).name;

            return tabTitle;
        }

        /// <summary>
        /// Example: fileName "Foo.cs" with methodName "Bar" gives "Foo.cs - Bar".
        /// </summary>
        public static string TabTitleToString(TabTitle tabTitle)
        {
            if (tabTitle.customName != null)
                return tabTitle.customName;

            string title = tabTitle.fileName;
            if (tabTitle.methodName != null)
                title += " - " + tabTitle.methodName;

            return title;
        }

        public static bool Contains(ICodeBlock b, SourcePosition sourcePosition, VSDocumentServices vsDoc)
        {
       
            // vsDoc resolves each path from its relative and absolute forms before the two are
            // compared as files.
            bool containsByAbsolutePath = VSDocumentServices.AreFilesEqual(vsDoc.GetAbsolutePath(b.relativePath, b.absolutePath), vsDoc.GetAbsolutePath(sourcePosition.relativePath, sourcePosition.absolutePath));
            if (containsByAbsolutePath)
            {
                if (b is FileBlock)
                    return true;
                else if(sourcePosition.line >= b.first && sourcePosition.line <= b.last)
                    return true;
            }

            return false;
        }
    }
}
