/*
 * Describes one open document tab: its name, path, absolute path, view kind and position. It has
 * an empty constructor and one that sets every field.
 */
namespace TaskCanvas
{
  public class DocumentTab
  {
    public string name;
    public string path;
    public string absolutePath;
    public string viewKind;
    public DocumentPosition position;

    public DocumentTab()
    {
    }

    public DocumentTab(string name_, string path_, string absolutePath_, string viewKind_, DocumentPosition position_)
    {
      name = name_;
      path = path_;
      absolutePath = absolutePath_;
      viewKind = viewKind_;
      position = position_;
    }
  }
}
