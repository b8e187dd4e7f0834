/*
 * Plain settings object for the whole extension: startup mode, canvas tab placement and floating
 * position, plus flags for confirming close and for what is saved.
 */
namespace TaskCanvas
{
  public class GlobalSettings
  {
    public enum Startup
    {
      Auto,
      AutoWithTasks,
      Manual
    }

    public enum TabPosition
    {
      Standard,
      Floating
    }

    public WindowPosition floatingCanvasPosition;
    public TabPosition tabPosition = TabPosition.Floating;
    public bool confirmClose = true;
    /// <summary>
    /// Defaults to Auto, the first enum member.
    /// </summary>
    public Startup startup;
    public bool saveStartupProjects;
    public bool saveOpenDocuments = true;
    public bool saveBranch;
    public bool outsideTaskStore;
    public string style;
  }
}
