/*
 * Static holder that shares the current selection span and code block across the app domain. The
 * last write wins, and both values are null until first set.
 */
namespace TaskCanvas
{
  internal class ProjectionMediator
  {
    private static SelectionSpan span;
    private static ICodeBlock codeBlock;

    public static SelectionSpan GetCurrentSelectionSpan()
    {
      return span;
    }

    public static void SetCurrentSelectionSpan(SelectionSpan newSpan)
    {
      span = newSpan;
    }

    public static ICodeBlock GetCurrentCodeBlock()
    {
      return codeBlock;
    }

    public static void SetCurrentCodeBlock(ICodeBlock newCodeBlock)
    {
      codeBlock = newCodeBlock;
    }
  }
}
