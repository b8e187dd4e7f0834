/*
 * A code block for one method, adding its full name, short name and language to the base block
 * fields.
 */
using System.Windows;

namespace TaskCanvas
{
  public class MethodBlock : ICodeBlock
  {
    public string fullName;
    public string name;
    public string language;

    public MethodBlock()
    {
    }

    /// <summary>
    /// Sets the paths, names, language, line range and state. The hashes, position and custom title
    /// keep their defaults.
    /// </summary>
    public MethodBlock(string relativePath_, string absolutePath_, string fullName_, string name_, string language_, int first_, int last_, WindowState state)
    {
      relativePath = relativePath_;
      absolutePath = absolutePath_;
      fullName = fullName_;
      name = name_;
      language = language_;
      first = first_;
      last = last_;
      this.state = state;
    }
  }
}
