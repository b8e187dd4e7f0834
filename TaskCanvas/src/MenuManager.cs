/*
 * Registers every menu and toolbar command with the shell's menu command service and forwards each
 * click to a matching event that other code subscribes to. The constructor does all the
 * registration, so the command service must be available when it runs. Handlers attached later
 * still fire, because each lambda reads its event at click time. Every click runs inside a try
 * block, and any exception is shown in a message box instead of reaching the shell.
 */
using Microsoft.VisualStudio.Shell;
using EnvDTE;
using EnvDTE80;
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio;

namespace TaskCanvas
{
  internal class MenuManager
  {
    private VSServices vsServices;

    /// <summary>
    /// This parameterless delegate hides System.EventHandler inside this class, which is why
    /// CreateMenuCommand names that type in full.
    /// </summary>
    public delegate void EventHandler();

    public event EventHandler AddSelection;
    public event EventHandler AddMethod;
    public event EventHandler AddOutlining;
    public event EventHandler AddFile;
    public event EventHandler AddDefinition;
    public event EventHandler CopyToOtherTask;
    public event EventHandler MoveToOtherTask;
    public event EventHandler GoToAssociatedTask;
    public event EventHandler OpenTaskCanvasWindow;
    public event EventHandler ToolbarAddTask;
    public event EventHandler ToolbarOrganizeTasks;
    public event EventHandler ToolbarExportTask;
    public event EventHandler ToolbarImportTask;
    public event EventHandler ToolbarAddNote;
    public event EventHandler ToolbarRenameCodeBlock;
    public event EventHandler ToolbarGoToSourceDocument;
    public event EventHandler ToolbarWriteToSupport;
    public event EventHandler ToolbarAbout;

    private OleMenuCommandService mcs;

    public MenuManager(VSServices vsServices_)
    {
      vsServices = vsServices_;
      // mcs must be set before the AddCommand calls below, because each of them registers through
      // it.
      mcs = vsServices.GetMCS();

      // The ?. call means a click with no subscriber does nothing instead of throwing.
      AddCommand(() => AddSelection?.Invoke(), PkgCmdIDList.CommandIdAddSelection);
      AddCommand(() => AddMethod?.Invoke(), PkgCmdIDList.CommandIdAddMethod);
      AddCommand(() => AddOutlining?.Invoke(), PkgCmdIDList.CommandIdAddOutlining);
      AddCommand(() => AddFile?.Invoke(), PkgCmdIDList.CommandIdAddFile);
      AddCommand(() => AddDefinition?.Invoke(), PkgCmdIDList.CommandIdAddDefinition);
      AddCommand(() => CopyToOtherTask?.Invoke(), PkgCmdIDList.CommandIdCopyToOtherTask);
      AddCommand(() => MoveToOtherTask?.Invoke(), PkgCmdIDList.CommandIdMoveToOtherTask);
      AddCommand(() => GoToAssociatedTask?.Invoke(), PkgCmdIDList.CommandIdGoToAssociatedTask);
      AddCommand(() => OpenTaskCanvasWindow?.Invoke(), PkgCmdIDList.CommandIdOpenTaskCanvasWindow);
      AddCommand(() => ToolbarAddTask?.Invoke(), PkgCmdIDList.CommandIdToolbarAddTask);
      AddCommand(() => ToolbarOrganizeTasks?.Invoke(), PkgCmdIDList.CommandIdToolbarOrganizeTasks);
      AddCommand(() => ToolbarExportTask?.Invoke(), PkgCmdIDList.CommandIdToolbarExportTask);
      AddCommand(() => ToolbarImportTask?.Invoke(), PkgCmdIDList.CommandIdToolbarImportTask);
      AddCommand(() => ToolbarAddNote?.Invoke(), PkgCmdIDList.CommandIdToolbarAddNote);
      AddCommand(() => ToolbarRenameCodeBlock?.Invoke(), PkgCmdIDList.CommandIdToolbarRenameCodeBlock);
      AddCommand(() => ToolbarGoToSourceDocument?.Invoke(), PkgCmdIDList.CommandIdToolbarGoToSourceDocument);
      AddCommand(() => ToolbarWriteToSupport?.Invoke(), PkgCmdIDList.CommandIdToolbarWriteToSupport);
      AddCommand(() => ToolbarAbout?.Invoke(), PkgCmdIDList.CommandIdToolbarAbout);
    }

    /// <summary>
    /// Registers a menu command that runs the given action and reports any exception.
    /// </summary>
    /// <param name="command">Action to run when the command is executed.</param>
    /// <param name="cmdid">Command id within the command set.</param>
    private void AddCommand(Action command, uint cmdid)
    {
      // The wrapper lambda matches the sender and args signature that MenuCommand expects, and it
      // ignores both arguments.
      mcs.AddCommand(CreateMenuCommand((sender, args) =>
      {
        try
        {
          command();
        }
        catch (Exception e)
        {
          // The exception is reported and swallowed, so one failing handler leaves the command
          // usable for later clicks.
          ExceptionHandler.UnhandledException(e);
        }
      }, cmdid));
    }

    /// <summary>
    /// Creates a menu command in the command set with the given click handler.
    /// </summary>
    /// <param name="onClick">Click handler.</param>
    /// <param name="id">Command id within the command set.</param>
    private MenuCommand CreateMenuCommand(System.EventHandler onClick, uint id)
    {
      // Get the command id
      CommandID menuCommandID = new CommandID(GuidList.CommandSet, (int)id);
      // The id is cast to int for CommandID. Every command pairs its id with the same CommandSet
      // GUID, so the ids must all differ from one another.
      return new MenuCommand(onClick, menuCommandID);
    }
  }
}
