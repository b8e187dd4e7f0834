/*
 * Finds the method that the code at a text-buffer position refers to, using Roslyn's syntax tree
 * and semantic model, and returns it as a code block. GetDefinition first tries the nearest
 * identifier and then an object creation, so both method calls and constructor calls can resolve.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.VisualStudio.Text;
using Microsoft.CodeAnalysis.Text;

namespace TaskCanvas
{
    partial class Roslyn
    {
        public static ICodeBlock GetDefinition(SnapshotPoint p)
        {
            var definition = GetMethodDefinition<IdentifierNameSyntax>(p);
            if (definition == null)
                definition = GetMethodDefinition<ObjectCreationExpressionSyntax>(p);

            return definition;
        }

        static ICodeBlock GetMethodDefinition<T>(SnapshotPoint p) where T : SyntaxNode
        {
            Document document = p.Snapshot.GetOpenDocumentInCurrentContextWithChanges();
            if (document == null)
                return null;

            // Both async Roslyn calls are awaited with .Result, so this method blocks the calling
            // thread until parsing and binding finish.
            SyntaxTree syntaxTree = document.GetSyntaxRootAsync().Result.SyntaxTree;
            SyntaxNode root = syntaxTree.GetRoot();
            SyntaxToken token = root.FindToken((int)p);
            var ancestors = token.Parent.AncestorsAndSelf();
            // The nearest node of type T at or above the token is taken; a symbol that is not a
            // method becomes null through the as cast before ToCodeBlock.
            T element = ancestors.OfType<T>().FirstOrDefault();
            if (element != null)
                return ToCodeBlock(document.GetSemanticModelAsync().Result.GetSymbolInfo(element).Symbol as IMethodSymbol);

            return null;
        }
    }
}
