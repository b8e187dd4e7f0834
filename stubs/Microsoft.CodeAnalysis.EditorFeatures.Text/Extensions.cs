/*
 * Stand-in for the one member of Roslyn's editor-features text assembly that TaskCanvas calls.
 * Visual Studio ships that assembly, but no registry here serves it. This replacement builds a
 * Roslyn document from the snapshot's text and the path of the buffer's file, in a C# workspace of
 * its own that references the framework's assemblies, so the semantic model resolves the methods
 * declared in that file.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Text;

namespace Microsoft.CodeAnalysis.Text
{
    public static class Extensions
    {
        /// <summary>
        /// A document holding the snapshot's current text; null when the buffer has no file.
        /// </summary>
        public static Document GetOpenDocumentInCurrentContextWithChanges(this ITextSnapshot text)
        {
            if (!text.TextBuffer.Properties.TryGetProperty(typeof(ITextDocument), out ITextDocument textDocument))
                return null;

            string path = textDocument.FilePath;
            var references = new[] { typeof(object), typeof(Uri), typeof(Enumerable) }
                .Select(t => MetadataReference.CreateFromFile(t.Assembly.Location));
            var workspace = new AdhocWorkspace();
            var project = workspace.AddProject(ProjectInfo.Create(ProjectId.CreateNewId(), VersionStamp.Create(),
                Path.GetFileNameWithoutExtension(path), Path.GetFileNameWithoutExtension(path), LanguageNames.CSharp,
                metadataReferences: references));
            return workspace.AddDocument(DocumentInfo.Create(DocumentId.CreateNewId(project.Id), Path.GetFileName(path),
                loader: TextLoader.From(TextAndVersion.Create(SourceText.From(text.GetText()), VersionStamp.Create(), path)),
                filePath: path));
        }
    }
}
