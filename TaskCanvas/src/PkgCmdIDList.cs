/*
 * Command identifiers for the extension's menu and toolbar commands. MenuManager pairs each one
 * with GuidList.CommandSet to build a CommandID, so every value must be unique within that set.
 * The ids form two consecutive runs: one for menu commands and one for toolbar commands.
 */
namespace TaskCanvas
{
  internal class PkgCmdIDList
  {
    public const int CommandIdAddSelection = 0x0100;
    public const int CommandIdAddMethod = 0x0101;
    public const int CommandIdAddFile = 0x0102;
    public const int CommandIdAddDefinition = 0x0103;
    public const int CommandIdOpenTaskCanvasWindow = 0x0104;
    public const int CommandIdCopyToOtherTask = 0x0105;
    public const int CommandIdGoToAssociatedTask = 0x0106;
    public const int CommandIdMoveToOtherTask = 0x0107;
    public const int CommandIdAddOutlining = 0x0108;

    public const int CommandIdToolbarAddTask = 0x0110;
    public const int CommandIdToolbarOrganizeTasks = 0x0111;
    public const int CommandIdToolbarExportTask = 0x0112;
    public const int CommandIdToolbarImportTask = 0x0113;
    public const int CommandIdToolbarAddNote = 0x0114;
    public const int CommandIdToolbarRenameCodeBlock = 0x0115;
    public const int CommandIdToolbarGoToSourceDocument = 0x0116;
    public const int CommandIdToolbarWriteToSupport = 0x0117;
    public const int CommandIdToolbarAbout = 0x0118;
  }
}
