/*
 * Base data for a code block: its paths, first and last line with their hashes, position, window
 * state and custom title.
 */
using System.Windows;

namespace TaskCanvas
{
  public class ICodeBlock
  {
    public string relativePath;
    public string absolutePath;
    public int first;
    public int last;
    public string firstHash;
    public string lastHash;
    public DocumentPosition position;
    public WindowState state;
    public string customTitle;

    public virtual bool UseProjection()
    {
      return true;
    }

    public virtual ICodeBlock Clone()
    {
      // This is a shallow copy, so the clone shares the same DocumentPosition object as the
      // original.
      return MemberwiseClone() as ICodeBlock;
    }
  }
}
