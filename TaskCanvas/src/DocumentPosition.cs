/*
 * Records a document location as a line, a column and a hash of that line's text.
 */
namespace TaskCanvas
{
  public class DocumentPosition
  {
    public uint line;   // 1-based
    public uint column;
    public string lineHash;
  }
}
