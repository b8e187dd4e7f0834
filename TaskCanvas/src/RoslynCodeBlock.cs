using System.Linq;
using System.Windows;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace TaskCanvas
{
    partial class Roslyn
    {
        /// <summary>
        /// A method block of the method's source declaration, starting at its leading comment as
        /// FindMethodWithCodeModel does; null when the method has no source. Only the absolute path
        /// is set.
        /// </summary>
        static ICodeBlock ToCodeBlock(IMethodSymbol method)
        {
            SyntaxNode declaration = method?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
            if (declaration == null)
                return null;

            SyntaxTrivia comment = declaration.GetLeadingTrivia().FirstOrDefault(t =>
                t.IsKind(SyntaxKind.SingleLineCommentTrivia) || t.IsKind(SyntaxKind.MultiLineCommentTrivia) ||
                t.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia) || t.IsKind(SyntaxKind.MultiLineDocumentationCommentTrivia));
            int start = comment.IsKind(SyntaxKind.None) ? declaration.SpanStart : comment.SpanStart;

            SyntaxTree tree = declaration.SyntaxTree;
            int first = tree.GetLineSpan(new TextSpan(start, 0)).StartLinePosition.Line;
            int last = tree.GetLineSpan(declaration.Span).EndLinePosition.Line;
            string name = method.MethodKind == MethodKind.Constructor ? method.ContainingType.Name : method.Name;

            return new MethodBlock(null, tree.FilePath, method.ContainingType.ToDisplayString() + "." + name, name,
                EnvDTE.CodeModelLanguageConstants.vsCMLanguageCSharp, first, last, WindowState.Normal);
        }
    }
}
