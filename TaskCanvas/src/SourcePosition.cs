/*
 * Locates a line in a source file by relative and absolute path.
 */
namespace TaskCanvas
{
    class SourcePosition
    {
        public string relativePath;
        public string absolutePath;
        public int line;
    }
}
