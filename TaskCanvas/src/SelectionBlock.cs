/*
 * Code block built from a relative and absolute path, a first and last line, and a window state;
 * the empty constructor leaves all of them at defaults.
 */
namespace TaskCanvas
{
    public class SelectionBlock : ICodeBlock
    {

        public SelectionBlock() { }

        public SelectionBlock(string relativePath_, string absolutePath_, int first_, int last_, System.Windows.WindowState state)
        {
            relativePath = relativePath_;
            absolutePath = absolutePath_;
            first = first_;
            last = last_;
            this.state = state;
        }
    }
}
