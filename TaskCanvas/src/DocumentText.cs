using EnvDTE;

namespace TaskCanvas
{
  internal class DocumentText
  {
    private string[] lines;

    public DocumentText(Document document)
    {
      var doc = document.Object("TextDocument") as TextDocument;
      if (doc != null)
      {
        // The text is split at CRLF, CR or LF, so no line keeps a part of its line break.
        this.lines = doc.StartPoint.CreateEditPoint().GetLines(1, doc.EndPoint.Line + 1).Split(new string[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.None);
      }
      else
      {
        this.lines = new string[0];
      }
    }

    /// <summary>
    /// i is 1-based; 0 underflows to uint.MaxValue and throws.
    /// </summary>
    public string GetLine(uint i)
    {
      return lines[i-1];
    }

    public uint LinesCount()
    {
      return (uint)lines.Length;
    }
  }
}
