/*
 * A code block with note, name and extension fields that opts out of projection.
 */
using System.Windows;

namespace TaskCanvas
{
    public class NoteBlock : ICodeBlock
    {
        public string note;
        public string name;
        public string extension;

        /// <summary>
        /// Defaults the name to "Note" and the extension to "txt", and leaves note null.
        /// </summary>
        public NoteBlock()
        {
            this.name = "Note";
            this.extension = "txt";
        }

        public NoteBlock(string absolutePath, string name, string extension, WindowState state)
        {
            this.absolutePath = absolutePath;
            this.name = name;
            this.extension = extension;
            this.state = state;
        }

        /// <summary>
        /// Returns false for every note.
        /// </summary>
        override public bool UseProjection()
        {
            return false;
        }
    }
}
