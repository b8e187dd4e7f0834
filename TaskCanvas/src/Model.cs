/*
 * Holds the in-memory task list, the selected task and the global settings. SetTasks leaves the
 * list non-empty: when given null or an empty list, it adds and selects a new task named Misc. The
 * block, tab, startup-project and branch operations forward to the selected task. A task must
 * therefore be selected first, or those calls throw NullReferenceException.
 */
using System.Collections.Generic;

namespace TaskCanvas
{
  public class Model
  {
    private List<Task> tasks;
    private GlobalSettings globalSettings;
    private Task selectedTask;

    public Model()
    {
      globalSettings = new GlobalSettings();
      // Passing null makes a new instance start with a single selected Misc task.
      SetTasks(null);
    }

    public List<Task> GetTasks()
    {
      return tasks;
    }

    public void SetTasks(List<Task> tasks_)
    {
      tasks = tasks_;

      if (tasks == null)
      {
        tasks = new List<Task>();
      }

      // With a non-empty list the selection is left as it was, so callers choose the selected task
      // themselves.
      if (tasks.Count == 0)
      {
        var t = new Task("Misc");
        AddTask(t);
        SelectTask(t);
      }
    }

    public void SelectTask(Task task)
    {
      selectedTask = task;
    }

    public Task GetSelectedTask()
    {
      return selectedTask;
    }

    public void AddTask(Task task)
    {
      // New tasks are inserted at the front, so the most recently added task comes first.
      tasks.Insert(0, task);
    }

    public void AddBlock(ICodeBlock block)
    {
      selectedTask.AddBlock(block);
    }

    public void RemoveBlock(ICodeBlock block)
    {
      selectedTask.RemoveBlock(block);
    }

    public void SortBlocks(IComparer<ICodeBlock> comparer)
    {
      selectedTask.SortBlocks(comparer);
    }

    public void SetFloatingCanvasPosition(WindowPosition p)
    {
      globalSettings.floatingCanvasPosition = p;
    }

    public GlobalSettings GetGlobalSettings()
    {
      return globalSettings;
    }

    public void SetGlobalSettings(GlobalSettings globalSettings_)
    {
      // The whole object is replaced, and a null argument is stored as given.
      globalSettings = globalSettings_;
    }

    public void SetTabs(List<DocumentTab> tabs, DocumentTab selected)
    {
      selectedTask.SetTabs(tabs, selected);
    }

    public void SetStartupProjects(List<string> projects)
    {
      selectedTask.SetStartupProjects(projects);
    }

    public List<string> GetStartupProjects()
    {
      return selectedTask.GetStartupProjects();
    }

    public void SetBranch(string branch)
    {
      selectedTask.SetBranch(branch);
    }

    public List<DocumentTab> GetTabs()
    {
      return selectedTask.GetTabs();
    }

    public DocumentTab GetSelectedTab()
    {
      return selectedTask.GetSelectedTab();
    }
  }
}
