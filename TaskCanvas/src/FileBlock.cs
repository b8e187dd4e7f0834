/*
 * A code block that refers to a whole file by relative and absolute path plus a window state, and
 * never uses projection.
 */
using System.Windows;

namespace TaskCanvas
{
    public class FileBlock : ICodeBlock
    {
        public FileBlock()
        {
        }

        public FileBlock(string relativePath_, string absolutePath_, WindowState state)
        {
            relativePath = relativePath_;
            absolutePath = absolutePath_;
            this.state = state;
        }

        public override bool UseProjection()
        {
            return false;
        }
    }
}
