/*
 * Coordinates the Task Canvas window: it owns the task model, opens a ProjectionEditor for each
 * code block of the selected task, and keeps the model, the canvas and Visual Studio in step.
 * Commands arrive from the toolbar, the VS menus and solution events. Most handlers return at once
 * while taskCanvasCodeWindow is null, which is how the code tells that the canvas is not open. On
 * save, SaveTask copies note text, block order, tabs, positions, window states, startup projects
 * and branch from the live editors into the model, and SaveToFile writes it through Storage. On
 * load, Storage fills the model, a retry timer waits for the canvas window to exist, and
 * LoadTaskElements rebuilds tabs, editors and startup projects from the model.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using FenreRix.VSInterop;
using Window = System.Windows.Window;
using Task = TaskCanvas.Task;

namespace TaskCanvas
{
    /// <summary>
    /// Controls the interactions between the model, the VS environment, and the UI.
    /// </summary>
    class Controller
    {
        /// <summary>
        /// Shown when the caret position belongs to more than one task; the user's choice comes
        /// back through OnAssociatedTaskSelected.
        /// </summary>
        private AssociatedTaskSelectionMenu associatedTaskSelectionMenu;
        private GitExt gitExt;
        /// <summary>
        /// Answer from the last AskSwitchBranch: true only when the user chose Yes on a branch
        /// mismatch. It makes OnTaskSelected leave loading to SwitchBranchAsync and makes
        /// GoToAssociatedTask skip activating the block.
        /// </summary>
        private bool switchBranch;
        /// <summary>
        /// Set by OnBeforeCloseSolution and cleared when a branch switch starts, so
        /// SwitchBranchAsync can tell whether the solution was closed while the checkout ran.
        /// </summary>
        private bool solutionClosed;
        private VSServices vs;
        private Solution solution;
        private VSDocumentServices vsDoc;
        /// <summary>
        /// InitModel replaces this with a fresh Model whenever the canvas closes, so references to
        /// the old model or its tasks go stale at that point.
        /// </summary>
        private Model model;
        private CanvasControl canvasControl;
        private MenuManager menuManager;
        /// <summary>
        /// Editor that last got focus, or null when nothing is selected. Callers also check
        /// IsLoaded before using its views.
        /// </summary>
        private ProjectionEditor selectedEditor;
        private IVsSolution vsSolution;
        private SolutionEventsSink solutionEventsSink;
        /// <summary>
        /// Cookie returned by AdviseSolutionEvents; Close passes it back to stop the solution event
        /// callbacks.
        /// </summary>
        private uint sinkCookie;
        private Toolbar toolbar;
        /// <summary>
        /// Maps each open ProjectionEditor to the code block it shows. Editors of an unloaded
        /// project stay here, unloaded, so OnAfterLoadProject can reload the same objects.
        /// FindEditor searches this map by value.
        /// </summary>
        private Dictionary<ProjectionEditor, ICodeBlock> editors;
        /// <summary>
        /// Hosting document window. Null means the canvas is not open, and most command handlers
        /// return early in that case. It becomes non-null only through SetTaskCanvasCodeWindow.
        /// </summary>
        private TaskCanvasCodeWindow taskCanvasCodeWindow;
        /// <summary>
        /// DTE window of the canvas frame. It is compared with the windows reported by
        /// WindowActivated to track whether the canvas group has focus.
        /// </summary>
        private EnvDTE.Window taskCanvasDTEWindow;
        private LicenseManager licenseManager;
        /// <summary>
        /// Target tasks chosen in the last confirmed copy or move dialog, which are passed to the
        /// next such dialog. Null until one has been confirmed.
        /// </summary>
        private List<Task> previousCopyTargetTasks;
        private Startup startup;
        /// <summary>
        /// Calls RetryCreateTaskCanvasWindow after LoadTaskCanvas, and again after each failed
        /// attempt to create the window.
        /// </summary>
        private OneTickTimer createTaskCanvasWindowRetryTimer;
        /// <summary>
        /// Started only when IsBackgroundSolutionLoadAvailable is false. Its tick opens the canvas
        /// in place of the background-load-complete event.
        /// </summary>
        private OneTickTimer afterOpenSolutionDelayTimer;
        /// <summary>
        /// Number of failed window creation attempts since the last LoadTaskCanvas; once it is
        /// above 20 the retries stop.
        /// </summary>
        private uint createTaskCanvasWindowRetryCount;
        private IVSInterop vsInterop;

        /// <summary>
        /// Wires the collaborators together. Toolbar buttons and VS menu commands are routed to the
        /// same handlers, so both paths behave identically. If a solution is already ready when the
        /// controller is built, the canvas is opened at once instead of waiting for a solution
        /// event.
        /// </summary>
        public Controller(Microsoft.VisualStudio.Shell.Package package, IVSInterop vsInterop)
        {
            this.vsInterop = vsInterop;
            vs = new VSServices(package);
            solution = new Solution(vs);
            vsDoc = new VSDocumentServices(vs, solution);
            gitExt = new GitExt(vs);
            licenseManager = new LicenseManager();

            // Must run before the canvas is built, because ApplyStyle below reads the style from
            // the model's global settings.
            InitModel();
            editors = new Dictionary<ProjectionEditor, ICodeBlock>();

            toolbar = new Toolbar();
            toolbar.Add += OnAddTask;
            toolbar.Organize += OnOrganizeTasks;
            toolbar.AddNote += OnAddNote;
            toolbar.RenameCodeBlock += OnRenameCodeBlock;
            toolbar.OpenSource += OnOpenSource;
            toolbar.Support += OnSupport;
            toolbar.About += OnAbout;
            toolbar.TaskSelected += OnTaskSelected;
            toolbar.Export += OnExport;
            toolbar.Import += OnImport;

            canvasControl = new CanvasControl(toolbar);
            canvasControl.PanelGotKeyboardFocus += OnPanelGotKeyboardFocus;
            canvasControl.CloseBlock += OnCloseBlock;
            canvasControl.ActivateBlock += OnActivateBlock;
            ApplyStyle();

            menuManager = new MenuManager(vs);
            menuManager.AddSelection += OnAddSelection;
            menuManager.AddMethod += OnAddMethod;
            menuManager.AddOutlining += OnAddOutlining;
            menuManager.AddFile += OnAddFile;
            menuManager.AddDefinition += OnAddDefinition;
            menuManager.CopyToOtherTask += OnCopyToOtherTask;
            menuManager.MoveToOtherTask += OnMoveToOtherTask;
            menuManager.GoToAssociatedTask += OnGoToAssociatedTask;
            menuManager.OpenTaskCanvasWindow += OnOpenTaskCanvasWindow;
            menuManager.ToolbarAddTask += OnAddTask;
            menuManager.ToolbarOrganizeTasks += OnOrganizeTasks;
            menuManager.ToolbarExportTask += OnExport;
            menuManager.ToolbarImportTask += OnImport;
            menuManager.ToolbarAddNote += OnAddNote;
            menuManager.ToolbarRenameCodeBlock += OnRenameCodeBlock;
            menuManager.ToolbarGoToSourceDocument += OnOpenSource;
            menuManager.ToolbarWriteToSupport += OnSupport;
            menuManager.ToolbarAbout += OnAbout;

            associatedTaskSelectionMenu = new AssociatedTaskSelectionMenu();
            associatedTaskSelectionMenu.TaskSelected += OnAssociatedTaskSelected;

            solutionEventsSink = new SolutionEventsSink();
            solutionEventsSink.BeforeCloseSolution += OnBeforeCloseSolution;
            solutionEventsSink.AfterBackgroundSolutionLoadComplete += OnAfterBackgroundSolutionLoadComplete;
            solutionEventsSink.AfterOpenSolution += OnAfterOpenSolution;
            // Opening a folder goes straight to OpenTaskCanvasForSolution, with no delay and no
            // background-load check.
            solutionEventsSink.AfterOpenFolder += OpenTaskCanvasForSolution;
            solutionEventsSink.BeforeUnloadProject += OnBeforeUnloadProject;
            solutionEventsSink.AfterLoadProject += OnAfterLoadProject;
            vsSolution = vs.GetService(typeof(SVsSolution)) as IVsSolution;
            // Close uses the stored cookie to unadvise.
            vsSolution.AdviseSolutionEvents(solutionEventsSink, out sinkCookie);

            vsInterop.WindowActivated += OnWindowActivated;

            startup = new Startup(vs);
            startup.StartupComplete += OnStartupComplete;

            createTaskCanvasWindowRetryTimer = new OneTickTimer(1000);
            createTaskCanvasWindowRetryTimer.Tick += RetryCreateTaskCanvasWindow;

            afterOpenSolutionDelayTimer = new OneTickTimer(1000);
            afterOpenSolutionDelayTimer.Tick += AfterOpenSolutionTimer;

            if (solution.IsSolutionReady())
                OpenTaskCanvasForSolution();
        }

        /// <summary>
        /// Undoes the constructor's subscriptions and stops both timers, so a pending tick cannot
        /// call back into this controller after shutdown. Nothing is saved here.
        /// </summary>
        public void Close()
        {
            vsSolution.UnadviseSolutionEvents(sinkCookie);
            vsInterop.WindowActivated -= OnWindowActivated;
            startup.StartupComplete -= OnStartupComplete;
            startup.Close();
            createTaskCanvasWindowRetryTimer.Stop();
            afterOpenSolutionDelayTimer.Stop();
        }

        /// <summary>
        /// Returns null when no editor is selected or the selected editor is not loaded. The next
        /// two getters follow the same rule for the code window and the text lines.
        /// </summary>
        public IVsTextView GetCurrentlyFocusedTextView()
        {
            if (selectedEditor == null || !selectedEditor.IsLoaded())
                return null;

            return selectedEditor.GetTextView();
        }

        public IVsCodeWindow GetCurrentlyFocusedCodeWindow()
        {
            if (selectedEditor == null || !selectedEditor.IsLoaded())
                return null;

            return selectedEditor.GetCodeWindow();
        }

        public IVsTextLines GetCurrentlyFocusedTextLines()
        {
            if (selectedEditor == null || !selectedEditor.IsLoaded())
                return null;

            return selectedEditor.GetTextLines();
        }

        /// <summary>
        /// Receives the window that hosts the canvas. Once it is set, TryCreateTaskCanvasWindow
        /// counts the window creation as successful. A null argument only clears the field.
        /// </summary>
        public void SetTaskCanvasCodeWindow(TaskCanvasCodeWindow w)
        {
            taskCanvasCodeWindow = w;
            if (taskCanvasCodeWindow != null)
            {
                taskCanvasCodeWindow.SetContent(canvasControl);
                taskCanvasCodeWindow.BeforeCloseByUser += OnBeforeCloseCodeWindowByUser;
            }
        }

        public GlobalSettings GetGlobalSettings()
        {
            return model.GetGlobalSettings();
        }

        /// <summary>
        /// Stores the settings, restyles the canvas at once and persists them. SaveToFile writes
        /// global settings even when no canvas is open.
        /// </summary>
        public void SetGlobalSettings(GlobalSettings settings)
        {
            model.SetGlobalSettings(settings);
            ApplyStyle();
            SaveToFile();
        }

        public string GetVSVersion()
        {
            return vs.GetVSVersion();
        }

        /// <summary>
        /// CloseAll runs while taskCanvasCodeWindow is still set, so SaveToFile can still write the
        /// task file before the field is cleared.
        /// </summary>
        private void OnBeforeCloseCodeWindowByUser()
        {
            CloseAll();
            taskCanvasCodeWindow = null;
        }

        /// <summary>
        /// Order matters. Saving first captures notes, positions and tabs from the live editors.
        /// Only then are the canvas and editors torn down, and InitModel replaces the model so the
        /// next load starts from storage.
        /// </summary>
        private void CloseAll()
        {
            SaveToFile();
            canvasControl.CloseAll();
            CloseAllEditors();
            InitModel();
        }

        /// <summary>
        /// A failure to load global settings is reported, and the freshly created model is kept as
        /// it is rather than stopping the controller.
        /// </summary>
        private void InitModel()
        {
            model = new Model();
            try
            {
                Storage.LoadGlobalSettings(model);
            }
            catch (ApplicationException e)
            {
                MessageBox.Show(e.ToString(), "[Task Canvas] Load global settings", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Switches the active task. SaveTask runs first, while the old task's editors are still
        /// open, so their state is recorded before CloseAllEditors discards them. If the user
        /// accepted a branch switch, the new task's tabs and blocks are loaded after checkout by
        /// SwitchBranchAsync; otherwise they load at once.
        /// </summary>
        private void OnTaskSelected(Task t)
        {
            if (taskCanvasCodeWindow == null || !AskSwitchBranch(t))
                return;

            SaveTask();
            if (GetGlobalSettings().saveOpenDocuments)
                vsDoc.CloseOtherTabs(taskCanvasCodeWindow.GetFrame());
            canvasControl.CloseAll();
            CloseAllEditors();
            model.SelectTask(t);
            toolbar.Init(model);
            if (switchBranch)
                SwitchBranch(t);
            else
                FinishTaskSelection();
        }

        /// <summary>
        /// Shared tail of task selection, reached either directly or after a branch switch.
        /// </summary>
        private void FinishTaskSelection()
        {
            LoadTaskElements();
            SaveToFile();
        }

        /// <summary>
        /// Iterates over a copy because CloseEditorBlock removes each editor from the dictionary.
        /// </summary>
        private void CloseAllEditors()
        {
            foreach (var pair in new Dictionary<ProjectionEditor, ICodeBlock>(editors))
                CloseEditorBlock(pair.Value, pair.Key);
        }

        /// <summary>
        /// Saves the note's temp backing file through VS, without a prompt, before its editor
        /// closes.
        /// </summary>
        private void SaveNoteBlock(NoteBlock note)
        {
            vs.SilentSaveDocument(note.absolutePath);
        }

        /// <summary>
        /// A note's text is kept in the model by SaveNotes, so its temp file can be deleted.
        /// OpenSelectedTaskBlocks writes a new file when the task is opened again.
        /// </summary>
        private void CloseNoteBlock(NoteBlock note)
        {
            File.Delete(note.absolutePath);
        }

        private void SaveTabs()
        {
            model.SetTabs(vsDoc.GetOpenTabs(TaskCanvasCodeWindow.Title), null);
        }

        /// <summary>
        /// Copies the current position of each loaded editor into its block. Unloaded editors keep
        /// the position recorded when their project was unloaded.
        /// </summary>
        private void UpdateBlockPositions()
        {
            foreach (var pair in editors)
            {
                if (pair.Key.IsLoaded())
                    TextSnapshotUtils.UpdateBlockPosition(pair.Key.GetWpfTextView(), pair.Value);
            }
        }

        /// <summary>
        /// Opens every tab except the selected one first and the selected one last, so the selected
        /// tab is the last opened. A null or empty list does nothing. With a floating canvas, the
        /// main VS window is activated first.
        /// </summary>
        private void OpenTabs()
        {
            List<DocumentTab> tabs = model.GetTabs();
            if (tabs == null || tabs.Count == 0) return;

            if (GetGlobalSettings().tabPosition == GlobalSettings.TabPosition.Floating)
                vs.ActivateMainVSWindow();

            DocumentTab activeTab = model.GetSelectedTab();
            foreach (DocumentTab w in tabs)
            {
                if (w != activeTab)
                    vsDoc.OpenTab(w);
            }
            if (activeTab != null)
                vsDoc.OpenTab(activeTab);
        }

        /// <summary>
        /// SaveTask records the current task's state before AddTaskImpl may close its editors.
        /// </summary>
        private void OnAddTask()
        {
            if (taskCanvasCodeWindow == null || !licenseManager.CanRun()) return;

            SaveTask();
            AddTaskImpl();
        }

        /// <summary>
        /// Runs the new-task dialog and returns whether a task was created; LoadTaskInBranch uses
        /// the result to decide whether to ask again. If documents are kept open, the new task
        /// starts with clones of the current task's blocks, so the two tasks hold separate block
        /// objects. Otherwise the editors are closed first, and with saveOpenDocuments the other
        /// document tabs as well.
        /// </summary>
        private bool AddTaskImpl()
        {
            NewTaskDialog d = new NewTaskDialog(GetGlobalSettings().saveOpenDocuments);
            if (MiscHelpers.RunDialogCentered(d, taskCanvasCodeWindow))
            {
                bool copyBlocks = false;
                Task copyBlocksFromTask = null;
                if (d.IsCloseDocuments())
                {
                    if (GetGlobalSettings().saveOpenDocuments)
                        vsDoc.CloseOtherTabs(taskCanvasCodeWindow.GetFrame());
                    canvasControl.CloseAll();
                    CloseAllEditors();
                }
                else
                {
                    copyBlocks = true;
                    copyBlocksFromTask = model.GetSelectedTask();
                }
                Task t = new Task(d.GetName());
                model.AddTask(t);
                model.SelectTask(t);
                toolbar.Init(model);
                if (copyBlocks)
                {
                    foreach (var b in copyBlocksFromTask.GetBlocks())
                        t.AddBlock(b.Clone());
                    t.SwapBlocks(copyBlocksFromTask);
                }
                SaveToFile();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The dialog returns the tasks in their new order with edited names. The names are written
        /// back into the task objects, and the resulting list is passed to model.SetTasks.
        /// </summary>
        private void OnOrganizeTasks()
        {
            if (taskCanvasCodeWindow == null || !licenseManager.CanRun()) return;

            OrganizeTasksDialog d = new OrganizeTasksDialog(model.GetTasks(), model.GetSelectedTask());
            if (MiscHelpers.RunDialogCentered(d, taskCanvasCodeWindow))
            {
                List<Task> organizedTasks = new List<Task>();
                foreach (var task in d.GetOrganizedTasks())
                {
                    task.task.name = task.name;
                    organizedTasks.Add(task.task);
                }
                model.SetTasks(organizedTasks);
                toolbar.Init(model);
                SaveToFile();
            }
        }

        private void OnSupport()
        {
            MiscHelpers.StartShellCommand("mailto:support@vendor.example?Subject=Task Canvas");
        }

        /// <summary>
        /// Renames the block shown in the focused editor. The dialog starts from the block's
        /// current tab title; the custom title is stored on the block and shown on the canvas.
        /// </summary>
        private void OnRenameCodeBlock()
        {
            if (taskCanvasCodeWindow == null || selectedEditor == null || !selectedEditor.IsLoaded() || !licenseManager.CanRun())
                return;

            ICodeBlock b = editors[selectedEditor];
            RenameCodeBlockDialog d = new RenameCodeBlockDialog(CodeBlockUtils.TabTitleToString(CodeBlockUtils.GetTabTitle(b)));
            if (MiscHelpers.RunDialogCentered(d, taskCanvasCodeWindow))
            {
                b.customTitle = d.GetName();
                canvasControl.UpdateCustomBlockTitle(selectedEditor, b.customTitle);
                SaveToFile();
            }
        }

        /// <summary>
        /// Maps the caret in the projection view to a point in the source buffer, then opens the
        /// source file at that position, so the caret lands on the same code in the real document.
        /// </summary>
        private void OnOpenSource()
        {
            if (taskCanvasCodeWindow == null || selectedEditor == null || !selectedEditor.IsLoaded() || !licenseManager.CanRun())
                return;

            var textView = selectedEditor.GetWpfTextView();
            int sp = TextSnapshotUtils.GetSourcePoint(textView, textView.Caret.Position.BufferPosition).Position;
            ICodeBlock b = editors[selectedEditor];
            if (GetGlobalSettings().tabPosition == GlobalSettings.TabPosition.Floating)
                vs.ActivateMainVSWindow();
            vsDoc.OpenFile(vsDoc.GetAbsolutePath(b.relativePath, b.absolutePath), sp);
        }

        /// <summary>
        /// Creates an empty temp file for the note, adds the block, then opens its editor at the
        /// top of the canvas and focuses it.
        /// </summary>
        private void OnAddNote()
        {
            if (taskCanvasCodeWindow == null || !licenseManager.CanRun()) return;

            AddNoteDialog d = new AddNoteDialog();
            if (MiscHelpers.RunDialogCentered(d, taskCanvasCodeWindow))
            {
                ICodeBlock b = new NoteBlock(CreateNoteFile("", d.GetExtension()), d.GetName(), d.GetExtension(), WindowState.Normal);
                model.AddBlock(b);
                CreateProjectionEditor(b);
                canvasControl.MoveEditorToTop(FindEditor(b));
                ActivateBlock(b);
                SaveToFile();
            }
        }

        /// <summary>
        /// Writes the text to a new file in the temp folder. The GUID keeps notes with equal names
        /// from colliding; with extension "md", the name has the form
        /// TaskCanvasNote_&lt;guid&gt;.md.
        /// </summary>
        private static string CreateNoteFile(string note, string extension)
        {
            var path = Path.GetTempPath() + "TaskCanvasNote_" + Guid.NewGuid().ToString() + "." + extension;
            File.WriteAllText(path, note);
            return path;
        }

        private void OnAbout()
        {
            if (taskCanvasCodeWindow == null) return;

            AboutDialog d = new AboutDialog(licenseManager.RegistrationStatus(), !licenseManager.IsRegistered());
            d.StartRegistration += OnStartLicenseRegistration;
            MiscHelpers.RunDialogCentered(d, taskCanvasCodeWindow);
        }

        /// <summary>
        /// Callback from the About dialog: runs registration and reports whether the product is
        /// registered afterwards.
        /// </summary>
        private bool OnStartLicenseRegistration(Window owner)
        {
            licenseManager.StartRegistration(owner);
            return licenseManager.IsRegistered();
        }

        /// <summary>
        /// Closes the editor first, then removes the block from the model and saves, so the stored
        /// task no longer contains the block.
        /// </summary>
        private void OnCloseBlock(ICodeBlock b)
        {
            CloseEditorBlock(b, FindEditor(b));
            model.RemoveBlock(b);
            SaveToFile();
        }

        /// <summary>
        /// If the closing block is the selected one, every record of the selection is cleared: the
        /// task's selected block, the canvas highlight, the frame document and VS selection, and
        /// selectedEditor. Closing any other block leaves the selection as it is.
        /// </summary>
        private void OnBeforeCloseEditorBlock(ICodeBlock b)
        {
            if (model.GetSelectedTask().GetSelectedBlock() == b)
            {
                model.GetSelectedTask().SelectBlock(null);
                canvasControl.SelectEditor(null);
                ResetFrameDocument();
                selectedEditor = null;
            }
        }

        /// <summary>
        /// Accepts a null editor; then only the selection is cleared and, for a note, its temp file
        /// is deleted. A note's file is saved through VS before its editor closes and deleted
        /// afterwards.
        /// </summary>
        private void CloseEditorBlock(ICodeBlock b, ProjectionEditor editor)
        {
            OnBeforeCloseEditorBlock(b);
            if (editor != null)
            {
                if (b is NoteBlock)
                    SaveNoteBlock(b as NoteBlock);
                editor.Close();
                editors.Remove(editor);
            }
            if (b is NoteBlock)
                CloseNoteBlock(b as NoteBlock);
        }

        /// <summary>
        /// Linear search by value; returns null when the block has no editor.
        /// </summary>
        private ProjectionEditor FindEditor(ICodeBlock b)
        {
            foreach (var editor in editors)
            {
                if (editor.Value == b)
                    return editor.Key;
            }
            return null;
        }

        /// <summary>
        /// Exceptions go to ExceptionHandler rather than escaping to the caller.
        /// </summary>
        private void OnActivateBlock(ICodeBlock b)
        {
            try
            {
                ProjectionEditor editor = FindEditor(b);
                if (editor != null && editor.IsLoaded())
                    editor.GetTextView().SendExplicitFocus();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        /// <summary>
        /// Used when background solution load is available: the canvas opens once loading finishes.
        /// </summary>
        private void OnAfterBackgroundSolutionLoadComplete()
        {
            if (IsBackgroundSolutionLoadAvailable())
                OpenTaskCanvasForSolution();
        }

        /// <summary>
        /// Without background load, the canvas opens one timer tick after the solution opens,
        /// through AfterOpenSolutionTimer.
        /// </summary>
        private void OnAfterOpenSolution()
        {
            if (!IsBackgroundSolutionLoadAvailable())
                afterOpenSolutionDelayTimer.Start();
        }

        private void AfterOpenSolutionTimer()
        {
            OpenTaskCanvasForSolution();
        }

        /// <summary>
        /// True unless the VS version string begins with "17". For those versions, opening waits on
        /// afterOpenSolutionDelayTimer instead of the background-load event.
        /// </summary>
        private bool IsBackgroundSolutionLoadAvailable()
        {
            return GetVSVersion().Substring(0, 2) != "17";
        }

        /// <summary>
        /// Opens the canvas only if it is not open and the solution is ready. The startup setting
        /// must be Auto, or AutoWithTasks with stored solution settings; any other value leaves the
        /// canvas closed until the user opens it.
        /// </summary>
        private void OpenTaskCanvasForSolution()
        {
            if (taskCanvasCodeWindow != null || !solution.IsSolutionReady())
                return;

            if (GetGlobalSettings().startup == GlobalSettings.Startup.Auto ||
                (GetGlobalSettings().startup == GlobalSettings.Startup.AutoWithTasks &&
                    Storage.SolutionSettingsExist(solution, GetGlobalSettings().outsideTaskStore)))
            {
                LoadTaskCanvas();
            }
        }

        /// <summary>
        /// Loads the solution's tasks into the model and then leaves window creation to the retry
        /// timer. On a load error the message is shown and nothing more happens.
        /// </summary>
        private void LoadTaskCanvas()
        {
            if (taskCanvasCodeWindow != null || !solution.IsSolutionReady())
                return;

            try
            {
                Storage.Load(solution, model, GetGlobalSettings().outsideTaskStore);
            }
            catch (ApplicationException e)
            {
                MessageBox.Show(e.ToString(), "[Task Canvas] Load", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Each load starts a fresh retry sequence.
            createTaskCanvasWindowRetryCount = 0;
            createTaskCanvasWindowRetryTimer.Start();
        }

        /// <summary>
        /// Timer tick: tries to create the canvas window, and on failure counts the attempt and
        /// restarts the timer. Because the count starts at 0, attempts run at counts 0 through 20,
        /// which makes 21 attempts before it stops silently. On success the toolbar is filled, and
        /// the selected task is checked against the branch and then loaded.
        /// </summary>
        private void RetryCreateTaskCanvasWindow()
        {
            if (createTaskCanvasWindowRetryCount > 20)
                return;

            if (TryCreateTaskCanvasWindow())
            {
                toolbar.Init(model);
                LoadTaskInBranch();
            }
            else
            {
                createTaskCanvasWindowRetryCount += 1;
                createTaskCanvasWindowRetryTimer.Restart();
            }
        }

        /// <summary>
        /// Restores the selected task in this order: tabs (when saveOpenDocuments is set), then
        /// block editors, then the stored startup projects.
        /// </summary>
        private void LoadTaskElements()
        {
            if (GetGlobalSettings().saveOpenDocuments)
                OpenTabs();
            OpenSelectedTaskBlocks();
            ConfigureStartupProjects();
        }

        // Reloads editors for open documents if the project containing them was unloaded and then loaded again.
        private void OnAfterLoadProject(IVsHierarchy project)
        {
            if (taskCanvasCodeWindow == null || editors.Count == 0)
                return;

            string projectCanonicalName = vs.GetProjectCanonicalName(project);
            foreach (var pair in editors)
            {
                var editor = pair.Key;
                ICodeBlock b = pair.Value;
                // Only editors that OnBeforeUnloadProject unloaded for this project are reloaded.
                // Each reuses its block, whose position was saved before the unload, and
                // InitCreatedEditor restores the caret and attaches the focus handler again.
                if (!editor.IsLoaded() && editor.GetProjectCanonicalName() == projectCanonicalName)
                {
                    // ProjectionMediator receives the block, with the selection span cleared,
                    // before Reload runs.
                    SetMediatorCodeBlock(b);
                    editor.Reload(vsDoc.GetAbsolutePath(b.relativePath, b.absolutePath), b.UseProjection());
                    canvasControl.ReloadEditor(editor);
                    InitCreatedEditor(editor, b);
                }
            }
        }

        // Saves caret position and closes all editors of open documents if they are going to be unloaded.
        private void OnBeforeUnloadProject(IVsHierarchy project)
        {
            if (taskCanvasCodeWindow == null || editors.Count == 0)
                return;

            string projectCanonicalName = vs.GetProjectCanonicalName(project);
            foreach (var pair in editors)
            {
                var editor = pair.Key;
                ICodeBlock b = pair.Value;
                // Editors are unloaded but stay in the dictionary and on the canvas, so the same
                // objects can be reloaded later. The position is stored in the block first because
                // the view is gone afterwards.
                if (editor.IsLoaded() && editor.GetProjectCanonicalName() == projectCanonicalName)
                {
                    TextSnapshotUtils.UpdateBlockPosition(editor.GetWpfTextView(), b);
                    OnBeforeCloseEditorBlock(b);
                    canvasControl.UnloadEditor(editor);
                    editor.Unload();
                }
            }
        }

        /// <summary>
        /// Each note gets a new temp file filled from its saved text before its editor opens, since
        /// the earlier file was deleted when the note closed. After all editors exist, the task's
        /// selected block is focused.
        /// </summary>
        private void OpenSelectedTaskBlocks()
        {
            // Note blocks must be processed first because the code editor needs their paths.
            foreach (var b in model.GetSelectedTask().blocks)
            {
                if (b is NoteBlock)
                {
                    NoteBlock note = b as NoteBlock;
                    note.absolutePath = CreateNoteFile(note.note, note.extension);
                }
                SetMediatorCodeBlock(b);
                CreateProjectionEditor(b);
            }

            ICodeBlock selectedBlock = model.GetSelectedTask().GetSelectedBlock();
            if (selectedBlock != null)
                ActivateBlock(selectedBlock);
        }

        /// <summary>
        /// Focus is requested through VSServices.BackgroundInvoke rather than within the current
        /// call.
        /// </summary>
        private void ActivateBlock(ICodeBlock block)
        {
            VSServices.BackgroundInvoke(() => OnActivateBlock(block));
        }

        /// <summary>
        /// Opens a document through the package's editor factory under a random path. The attempt
        /// counts as successful only if taskCanvasCodeWindow has been set by the time the open call
        /// returns. A floating canvas is made floating before the frame is shown and then given its
        /// saved position in InitFrame.
        /// </summary>
        private bool TryCreateTaskCanvasWindow()
        {
            var path = EditorFactory.RandomFilePath();
            var frame = vs.OpenFactoryDocument(path, GuidList.EditorFactory);
            if (taskCanvasCodeWindow == null)
                return false;

            taskCanvasDTEWindow = vs.GetFrameWindow(frame);
            if (GetGlobalSettings().tabPosition == GlobalSettings.TabPosition.Floating)
                taskCanvasDTEWindow.IsFloating = true;
            frame.Show();  // must be called before restoring the floating window position
            taskCanvasCodeWindow.InitFrame(frame, model.GetGlobalSettings().floatingCanvasPosition, path);
            canvasControl.IsGroupFocused = true;
            return true;
        }

        /// <summary>
        /// Points the canvas frame at the focused editor's document (cookie, absolute path and
        /// hierarchy provider), then updates the VS selection to match.
        /// </summary>
        private void SetFrameDocument(ProjectionEditor editor)
        {
            if (taskCanvasCodeWindow == null || !editor.IsLoaded()) return;

            ICodeBlock b = editors[editor];
            var provider = vs.GetDocumentHierarchyServiceProvider(editor.GetDocCookie());
            taskCanvasCodeWindow.SetFrameDoc(editor.GetDocCookie(), vsDoc.GetAbsolutePath(b.relativePath, b.absolutePath), provider);
            SetCurrentVsSelection(editor);
        }

        /// <summary>
        /// Publishes the editor's user context, undo manager and hierarchy item to the
        /// track-selection service. ResetCurrentVsSelection clears the same three entries.
        /// </summary>
        private void SetCurrentVsSelection(ProjectionEditor editor)
        {
            if (taskCanvasCodeWindow == null || !editor.IsLoaded()) return;

            taskCanvasCodeWindow.GetTrackSelectionService().OnElementValueChange((uint)VSConstants.VSSELELEMID.SEID_UserContext, 0, editor.GetUserContext());
            taskCanvasCodeWindow.GetTrackSelectionService().OnElementValueChange((uint)VSConstants.VSSELELEMID.SEID_UndoManager, 0, editor.GetUndoManager());
            var hierarchyCookie = editor.GetDocCookie();
            uint itemId;
            vs.GetDocumentHierarchy(hierarchyCookie, out var hier, out itemId);
            if (hier != null)
            {
                // OnSelectChangeEx takes a raw COM pointer, so one is obtained for the hierarchy
                // object.
                var hierarchyPtr = Marshal.GetComInterfaceForObject(hier, typeof(IVsHierarchy));
                taskCanvasCodeWindow.GetTrackSelectionService().OnSelectChangeEx(hierarchyPtr, itemId, null, IntPtr.Zero);
                // GetComInterfaceForObject added a reference, which is released here.
                Marshal.Release(hierarchyPtr);
            }
        }

        /// <summary>
        /// Runs when the selected block closes and when the canvas window loses focus.
        /// </summary>
        private void ResetFrameDocument()
        {
            if (taskCanvasCodeWindow == null) return;

            taskCanvasCodeWindow.ResetFrameDoc();
            ResetCurrentVsSelection();
        }

        private void ResetCurrentVsSelection()
        {
            if (taskCanvasCodeWindow == null) return;

            taskCanvasCodeWindow.GetTrackSelectionService().OnElementValueChange((uint)VSConstants.VSSELELEMID.SEID_UserContext, 0, null);
            taskCanvasCodeWindow.GetTrackSelectionService().OnElementValueChange((uint)VSConstants.VSSELELEMID.SEID_UndoManager, 0, null);
            // A null hierarchy with the nil item id clears the selection.
            taskCanvasCodeWindow.GetTrackSelectionService().OnSelectChangeEx(IntPtr.Zero, VSConstants.VSITEMID_NIL, null, IntPtr.Zero);
        }

        /// <summary>
        /// Runs on GotAggregateFocus of a block's view. It keeps selectedEditor, the frame
        /// document, the task's selected block and the canvas highlight in step.
        /// </summary>
        private void OnEditorGotFocus(ProjectionEditor newEditor)
        {
            selectedEditor = newEditor; 
            SetFrameDocument(newEditor);
            model.GetSelectedTask().SelectBlock(editors[newEditor]);
            canvasControl.SelectEditor(newEditor);
        }

        /// <summary>
        /// Timers stop even when no canvas is open, so a pending tick cannot open a canvas for the
        /// closing solution. With a canvas open, solutionClosed tells a running branch switch not
        /// to load its task. The state is saved and torn down before the window is prepared for
        /// closing.
        /// </summary>
        private void OnBeforeCloseSolution()
        {
            createTaskCanvasWindowRetryTimer.Stop();
            afterOpenSolutionDelayTimer.Stop();

            if (taskCanvasCodeWindow == null)
                return;

            solutionClosed = true;
            CloseAll();
            taskCanvasCodeWindow.PrepareForClose();
        }

        /// <summary>
        /// Pulls the current state into the model and writes it out. For a floating canvas, the
        /// host's current position is stored first when the host reports one.
        /// </summary>
        private void SaveToFile()
        {
            SaveTask();

            if (taskCanvasCodeWindow != null && GetGlobalSettings().tabPosition == GlobalSettings.TabPosition.Floating)
            {
                WindowPosition pos = taskCanvasCodeWindow.GetHostPosition();
                if (pos != null)
                    model.SetFloatingCanvasPosition(pos);
            }

            try
            {
                // The task file is written only while the canvas is loaded in a ready solution; the
                // global settings are written always.
                if (taskCanvasCodeWindow != null && solution.IsSolutionReady())
                    Storage.Save(solution, model, GetGlobalSettings().outsideTaskStore);
                Storage.SaveGlobalSettings(model);
            }
            catch (ApplicationException e)
            {
                MessageBox.Show(e.ToString(), "[Task Canvas] Save", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Gathers state from the live editors and VS into the model without writing to disk.
        /// Positions of loaded editors are updated before block states are read. The optional parts
        /// follow the global settings.
        /// </summary>
        private void SaveTask()
        {
            SaveNotes();
            SaveBlocksOrder();
            if (GetGlobalSettings().saveOpenDocuments) 
                SaveTabs();
            UpdateBlockPositions();
            SaveBlocksState();
            if (GetGlobalSettings().saveStartupProjects)
                SaveStartupProjects();
            if (GetGlobalSettings().saveBranch)
                SaveBranch();
        }

        /// <summary>
        /// Copies each note editor's current text into its block, which is where note text is kept
        /// once the temp file is gone.
        /// </summary>
        private void SaveNotes()
        {
            foreach (var pair in editors)
            {
                if (pair.Value is NoteBlock)
                {
                    (pair.Value as NoteBlock).note = pair.Key.GetText();
                }
            }
        }

        /// <summary>
        /// Orders the task's blocks as their editors are laid out on the canvas, so the stored
        /// order follows the canvas layout.
        /// </summary>
        private void SaveBlocksOrder()
        {
            model.SortBlocks(Comparer<ICodeBlock>.Create((lhs, rhs) => 
                canvasControl.CompareEditorPositions(FindEditor(lhs), FindEditor(rhs))));
        }

        /// <summary>
        /// Stores each editor's current canvas window state in its block.
        /// </summary>
        private void SaveBlocksState()
        {
            foreach (var pair in editors)
            {
                pair.Value.state = canvasControl.GetBlockState(pair.Key);
            }
        }

        private void SaveStartupProjects()
        {
            model.SetStartupProjects(vs.GetStartupProjects());
        }

        /// <summary>
        /// Null means no startup projects were stored, and the current VS setting is kept.
        /// </summary>
        private void ConfigureStartupProjects()
        {
            var projects = model.GetStartupProjects();
            if (projects != null)
                vs.SetStartupProjects(projects);
        }

        /// <summary>
        /// Adds the selected lines of the active document as a block. Both ends of the selection
        /// are mapped to the source buffer first, so a selection made inside a projection view
        /// still gives source line numbers. The block keeps both the path from GetLocalPath and the
        /// absolute path.
        /// </summary>
        private void OnAddSelection()
        {
            if (taskCanvasCodeWindow == null || !licenseManager.CanRun()) return;

            var path = vs.GetActiveViewDocumentPath();
            if (path == null)
                return;

            var textView = vs.GetActiveView();
            var begin = TextSnapshotUtils.GetSourcePoint(textView, textView.Selection.Start.Position);
            var end = TextSnapshotUtils.GetSourcePoint(textView, textView.Selection.End.Position);

            ICodeBlock b = new SelectionBlock(vsDoc.GetLocalPath(path), path, 
                begin.GetContainingLine().LineNumber, 
                end.GetContainingLine().LineNumber, 
                WindowState.Normal);
            model.AddBlock(b);

            AddSpan(b, begin.GetContainingLine(), end.GetContainingLine());
            SaveToFile();
        }

        /// <summary>
        /// Prefers the code-model function under the caret and falls back to the innermost
        /// outlining region. If the block's file is the active view's source document, the editor
        /// shows the block's line span. Otherwise the editor is created with the mediator span
        /// cleared.
        /// </summary>
        private void OnAddMethod()
        {
            if (taskCanvasCodeWindow == null || !licenseManager.CanRun()) return;

            ICodeBlock b = FindMethodWithCodeModel();
            if (b == null)
                b = FindOutlining(true);
            if (b != null)
            {
                model.AddBlock(b);
                var textView = vs.GetActiveView();
                var snapshot = TextSnapshotUtils.GetSourceSnapshot(textView);
                if (FileUtils.SamePath(b.absolutePath, vs.GetDocumentPath(snapshot)))
                {
                    AddSpan(b, snapshot.GetLineFromLineNumber(b.first), snapshot.GetLineFromLineNumber(b.last));
                }
                else
                {
                    SetMediatorCodeBlock(b);
                    CreateProjectionEditor(b);
                }
                SaveToFile();
            }
        }

        /// <summary>
        /// Works like OnAddMethod, but always uses the innermost outlining region and stores it as
        /// a selection block with its line span.
        /// </summary>
        private void OnAddOutlining()
        {
            if (taskCanvasCodeWindow == null || !licenseManager.CanRun()) return;

            ICodeBlock b = FindOutlining(false);
            if (b != null)
            {
                model.AddBlock(b);
                var textView = vs.GetActiveView();
                var snapshot = TextSnapshotUtils.GetSourceSnapshot(textView);
                AddSpan(b, snapshot.GetLineFromLineNumber(b.first), snapshot.GetLineFromLineNumber(b.last));
                SaveToFile();
            }
        }

        private ICodeBlock FindMethodWithCodeModel()
        {
            TextSelection selection = vs.GetActiveViewDocumentSelection();
            if (selection == null)
                return null;

            EnvDTE.CodeFunction fun = selection.ActivePoint.get_CodeElement(vsCMElement.vsCMElementFunction) as EnvDTE.CodeFunction;
            if (fun == null)
                return null;

            string docPath = fun.StartPoint.Parent?.Parent?.FullName;
            if (docPath == null)
                return null;

            int first = fun.StartPoint.Line - 1 - CommentLines(fun);
            int last = fun.EndPoint.Line - 1;

            return new MethodBlock(vsDoc.GetLocalPath(docPath), docPath, fun.FullName, fun.Name, fun.Language, first, last, WindowState.Normal);
        }

        /// <summary>
        /// Looks at the outlining regions on the caret's line and returns null without an active
        /// view, with outlining off, with no region or with no document path. The region's first
        /// line, trimmed and cut to 50 characters, becomes the method name. createMethod chooses
        /// between a MethodBlock (with empty full name and language) and a SelectionBlock.
        /// </summary>
        private ICodeBlock FindOutlining(bool createMethod)
        {
            IWpfTextView textView = vs.GetActiveView();
            if (textView == null)
                return null;

            IOutliningManager outliningManager = vs.GetComponentModel().GetService<IOutliningManagerService>().GetOutliningManager(textView);
            if (outliningManager == null || !outliningManager.Enabled)
                return null;

            var line = textView.Caret.Position.BufferPosition.GetContainingLine().LineNumber;
            ICollapsible collapsible = null;
            foreach (ICollapsible c in outliningManager.GetAllRegions(LinesSpan(textView, line, line)))
            {
                collapsible = c;
                // getting the innermost containing region as there may be multiple, the last one is innermost
            }
            if (collapsible == null)
                return null;

            string path = vs.GetActiveViewDocumentPath();
            if (path == null)
                return null;

            string name = collapsible.Extent.GetStartPoint(textView.TextSnapshot).GetContainingLine().GetText().Trim();
            name = name.Substring(0, Math.Min(50, name.Length));  // name is the first line of the collapsible snippet
            int first = collapsible.Extent.GetStartPoint(textView.TextSnapshot).GetContainingLine().LineNumber;
            int last = collapsible.Extent.GetEndPoint(textView.TextSnapshot).GetContainingLine().LineNumber;

            string localPath = vsDoc.GetLocalPath(path);
            if (!createMethod)
                return new SelectionBlock(localPath, path, first, last, WindowState.Normal);
            else
                return new MethodBlock(localPath, path, "", name, "", first, last, WindowState.Normal);
        }

        /// <summary>
        /// Covers the start of the first line through the end of the last line, excluding the last
        /// line's line break.
        /// </summary>
        private SnapshotSpan LinesSpan(IWpfTextView textView, int firstLine, int lastLine) 
        {
            var first = textView.TextSnapshot.GetLineFromLineNumber(firstLine);
            var last = textView.TextSnapshot.GetLineFromLineNumber(lastLine);
            return new SnapshotSpan(first.Start, last.End);
        }

        /// <summary>
        /// Counts the comment lines above a function, by language. For C# it is the newlines in
        /// Comment plus the newlines in DocComment minus one. For C++ only Comment counts, as its
        /// newlines plus one. Any other language gives 0. An empty or null comment always adds 0.
        /// </summary>
        private int CommentLines(EnvDTE.CodeFunction f)
        {
            if (f.Language == CodeModelLanguageConstants.vsCMLanguageCSharp)
            {
                int comment = (f.Comment == null || f.Comment.Length == 0) ? 0 : NewLines(f.Comment);
                int doc = (f.DocComment == null || f.DocComment.Length == 0) ? 0 : NewLines(f.DocComment) - 1;
                return comment + doc;
            }
            else if (f.Language == CodeModelLanguageConstants.vsCMLanguageVB)
            {
                // For Visual Basic and C++, one line is added to the newline count, so a one-line
                // comment with no newline still counts as one line.
                int comment = (f.Comment == null || f.Comment.Length == 0) ? 0 : NewLines(f.Comment) + 1;
                int doc = (f.DocComment == null || f.DocComment.Length == 0) ? 0 : NewLines(f.DocComment) + 1;
                return comment + doc;
            }
            else if (f.Language == CodeModelLanguageConstants.vsCMLanguageVC)
            {
                return (f.Comment == null || f.Comment.Length == 0) ? 0 : NewLines(f.Comment) + 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Adds the whole active file as a block and records the active view's caret position in
        /// it.
        /// </summary>
        private void OnAddFile()
        {
            if (taskCanvasCodeWindow == null || !licenseManager.CanRun()) return;

            var path = vs.GetActiveViewDocumentPath();
            if (path == null)
                return;

            ICodeBlock b = new FileBlock(vsDoc.GetLocalPath(path), path, WindowState.Normal);
            TextSnapshotUtils.UpdateCaretPosition(vs.GetActiveView(), b);
            model.AddBlock(b);
            CreateProjectionEditor(b);
            SaveToFile();
        }

        /// <summary>
        /// Asks Roslyn for the definition at the caret's source point. The block it returns only
        /// has its absolute path set here, so the relative path is filled in. With no Roslyn
        /// result, the Peek Definition route is tried instead.
        /// </summary>
        private void OnAddDefinition()
        {
            if (taskCanvasCodeWindow == null || !licenseManager.CanRun()) return;

            ICodeBlock b = Roslyn.GetDefinition(TextSnapshotUtils.GetSourcePoint(vs.GetActiveView(), vs.GetActiveView().Caret.Position.BufferPosition));
            if (b == null)
            {
                AddDefinitionUsingPeek();
                return;
            }
            b.relativePath = vsDoc.GetLocalPath(b.absolutePath);
            model.AddBlock(b);
            SetMediatorCodeBlock(b);
            CreateProjectionEditor(b);
            SaveToFile();
        }

        // Shows "Peek Definition", finds code block for the definition, selects this code block, and closes the window.
        private void AddDefinitionUsingPeek()
        {
            string peekDefinitionCommand = "Edit.PeekDefinition";
            if (!vs.IsCommandAvailable(peekDefinitionCommand))
                return;
            // The view that was active before the command is remembered; a different active view
            // afterwards means the peek window opened. While polling, DoEvents keeps the UI
            // processing messages, and the method gives up after 3 seconds with no change.
            var oldActiveView = vs.GetActiveView();
            vs.GetDTE().ExecuteCommand(peekDefinitionCommand, "");

            // IsCommandAvailable may be inaccurate for non-C# files. Finding definition of a symbol in a non-C# file may display an information 
            // dialog, which is waited for using the same timeout as for the peek window.
            const int peekWindowAppearanceTimeoutSeconds = 3; 
            var appearanceStart = DateTime.UtcNow;
            while (vs.GetActiveView() == oldActiveView && 
                (DateTime.UtcNow - appearanceStart).TotalSeconds < peekWindowAppearanceTimeoutSeconds)
            {
                System.Windows.Forms.Application.DoEvents(); 
                System.Threading.Thread.Sleep(10);  // reduce processor usage while waiting
            }
            if (vs.GetActiveView() == oldActiveView)
                return;

            // OnAddMethod works on the peek view, which is now the active view;
            // Edit.SelectionCancel is then run when available.
            OnAddMethod();
            var cancelCommand = "Edit.SelectionCancel";
            if (vs.IsCommandAvailable(cancelCommand))
                vs.GetDTE().ExecuteCommand(cancelCommand, "");
        }

        /// <summary>
        /// Shows the existing canvas, or loads it when a solution is ready. Unlike the automatic
        /// path, it ignores the startup setting.
        /// </summary>
        private void OnOpenTaskCanvasWindow()
        {
            if (!licenseManager.CanRun()) return;

            if (taskCanvasCodeWindow != null)
                taskCanvasCodeWindow.Show();
            else if (!solution.IsSolutionReady())
                VSServices.ShowInformation("Please open a solution first.", "[Task Canvas] Load");
            else
                LoadTaskCanvas();
        }

        /// <summary>
        /// Clears any span left by an earlier AddSpan and sets the block for the next
        /// ProjectionEditor that is created.
        /// </summary>
        private void SetMediatorCodeBlock(ICodeBlock b)
        {
            ProjectionMediator.SetCurrentSelectionSpan(null);
            ProjectionMediator.SetCurrentCodeBlock(b);
        }

        /// <summary>
        /// Gives ProjectionMediator the span covering the two lines, then creates the editor.
        /// </summary>
        private void AddSpan(ICodeBlock b, ITextSnapshotLine first, ITextSnapshotLine last)
        {
            ProjectionMediator.SetCurrentSelectionSpan(TextSnapshotUtils.GetLinesSpan(first, last));
            CreateProjectionEditor(b);
        }

        /// <summary>
        /// The editor is added to the dictionary and the canvas even if it did not load.
        /// InitCreatedEditor then waits until OnAfterLoadProject reloads the editor.
        /// </summary>
        private void CreateProjectionEditor(ICodeBlock b)
        {
            ProjectionEditor editor = new ProjectionEditor(vs, taskCanvasCodeWindow.GetServiceProvider(), vsDoc.GetAbsolutePath(b.relativePath, b.absolutePath), b.UseProjection());
            editors.Add(editor, b);
            canvasControl.AddEditor(b, editor, CodeBlockUtils.GetTabTitle(b), GetTabTooltip(b));
            if (editor.IsLoaded())
                InitCreatedEditor(editor, b);
        }

        /// <summary>
        /// Notes live in temp files, so they get no path tooltip.
        /// </summary>
        private static string GetTabTooltip(ICodeBlock b)
        {
            if (b is NoteBlock)
                return null;
            return b.absolutePath;
        }

        /// <summary>
        /// Attaches focus tracking and restores the saved caret and viewport; the last argument is
        /// true for blocks that do not use projection.
        /// </summary>
        private void InitCreatedEditor(ProjectionEditor editor, ICodeBlock b)
        {
            editor.GetWpfTextView().GotAggregateFocus += (object sender, EventArgs i) => OnEditorGotFocus(editor);
            TextSnapshotUtils.SetCaretAndViewport(editor, b.position, !b.UseProjection());
        }

        private void OnWindowActivated(object gotFocus, object lostFocus)
        {
            // Necessary because pressing a toolbar button sometimes doesn't actually focus TextView if it is already focused,
            // see https://stackoverflow.com/q/58288066/3681880.
            try
            {
                if (taskCanvasCodeWindow == null)
                    return;
                // Focus entering or leaving the canvas window switches the group focus flag. On
                // leaving, the frame document and VS selection are also cleared.
                if (gotFocus == taskCanvasDTEWindow)
                    canvasControl.IsGroupFocused = true;
                if (lostFocus == taskCanvasDTEWindow)
                {
                    canvasControl.IsGroupFocused = false;
                    ResetFrameDocument();
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        private void OnStartupComplete()
        {
            // Here, all extensions have been loaded. See https://learn.microsoft.com/en-us/visualstudio/extensibility/loading-vspackages#loading-and-initialization-of-vspackages
            try
            {
                licenseManager.CheckRegistration();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        /// <summary>
        /// When the canvas panel itself takes keyboard focus, focus is passed on to the selected
        /// editor's text view.
        /// </summary>
        private void OnPanelGotKeyboardFocus()
        {
            if (taskCanvasCodeWindow == null || selectedEditor == null || !selectedEditor.IsLoaded()) return;

            selectedEditor.GetTextView().SendExplicitFocus();
        }

        /// <summary>
        /// The file name defaults to the task name. SaveTask runs only after the user confirms, so
        /// the exported task carries the current editor state.
        /// </summary>
        private void OnExport()
        {
            if (taskCanvasCodeWindow == null || !licenseManager.CanRun()) return;

            using (var d = new System.Windows.Forms.SaveFileDialog())
            {
                d.FileName = model.GetSelectedTask().name;
                d.Filter = FileDialogFilter();
                if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    SaveTask();
                    Storage.ExportTask(d.FileName, model.GetSelectedTask());
                }
            }
        }

        /// <summary>
        /// An imported task is added to the model and selected through OnTaskSelected, which may
        /// also ask about a branch switch. A null result from ImportTask adds nothing.
        /// </summary>
        private void OnImport()
        {
            if (taskCanvasCodeWindow == null || !licenseManager.CanRun()) return;

            using (var d = new System.Windows.Forms.OpenFileDialog())
            {
                d.Filter = FileDialogFilter();
                if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Task t = Storage.ImportTask(d.FileName);
                    if (t != null)
                    {
                        model.AddTask(t);
                        OnTaskSelected(t);
                    }
                }
            }
        }

        /// <summary>
        /// Filter shared by the export and import dialogs.
        /// </summary>
        private static string FileDialogFilter()
        {
            return "Task Canvas (*.TaskCanvasST)|*.TaskCanvasST|All files|*.*";
        }

        /// <summary>
        /// Counts only '\n' characters, so "a\r\nb" gives 1 and a string without '\n' gives 0.
        /// </summary>
        private static int NewLines(string s)
        {
            return s.Count(c => c == '\n');
        }

        /// <summary>
        /// Returns null when no document is active. The line is the 0-based source line of the
        /// selection start.
        /// </summary>
        private SourcePosition GetSourcePosition()
        {
            SourcePosition result = new SourcePosition();
            result.absolutePath = vs.GetActiveViewDocumentPath();
            if (result.absolutePath == null)
                return null;
            result.relativePath = vsDoc.GetLocalPath(result.absolutePath);
            var textView = vs.GetActiveView();
            var p = TextSnapshotUtils.GetSourcePoint(textView, textView.Selection.Start.Position);
            result.line = p.GetContainingLine().LineNumber;
            return result;
        }

        /// <summary>
        /// Style errors are shown and swallowed, so the constructor and SetGlobalSettings continue.
        /// </summary>
        private void ApplyStyle()
        {
            try
            {
                Styler.ApplyVSStyle(canvasControl, GetGlobalSettings().style, GetVSVersion());
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "[Task Canvas] Style", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Block positions are refreshed first so the containment test sees edits made since the
        /// last save. No match shows a message. One match either activates the block in the current
        /// task or, after confirmation, switches tasks in a deferred call. Several matches open the
        /// selection menu.
        /// </summary>
        private void OnGoToAssociatedTask()
        {
            if (taskCanvasCodeWindow == null || !licenseManager.CanRun()) return;

            UpdateBlockPositions();
            SourcePosition position = GetSourcePosition();
            if (position == null)
                return;

            List<AssociatedTask> associatedTasks = FindAssociatedTasks(position);
            if (associatedTasks.Count == 0)
            {
                VSServices.ShowInformation("The current code fragment has no associated tasks.", "Go to Associated Task");
                return;
            }
            if (associatedTasks.Count == 1)
            {
                AssociatedTask single = associatedTasks[0];
                if (single.task != model.GetSelectedTask())
                {
                    if (VSServices.PromptYesNo("Do you want to switch to the task " + single.task.name + "?", "Go to Associated Task"))
                        VSServices.BackgroundInvoke(() => GoToAssociatedTask(single));
                }
                else
                    ActivateBlock(single.codeBlock);
                return;
            }
            associatedTaskSelectionMenu.Show(associatedTasks);
        }

        /// <summary>
        /// A block in another task switches tasks; a block in the current task is only focused.
        /// </summary>
        private void OnAssociatedTaskSelected(AssociatedTask task)
        {
            if (task.task != model.GetSelectedTask())
                GoToAssociatedTask(task);
            else
                ActivateBlock(task.codeBlock);
        }

        /// <summary>
        /// When a branch switch was accepted, the task loads only after checkout, so the block
        /// cannot be activated yet.
        /// </summary>
        private void GoToAssociatedTask(AssociatedTask associatedTask)
        {
            OnTaskSelected(associatedTask.task);
            if (!switchBranch)
                ActivateBlock(associatedTask.codeBlock);
        }

        /// <summary>
        /// Gives at most one entry per task: the first of its blocks that contains the position.
        /// </summary>
        private List<AssociatedTask> FindAssociatedTasks(SourcePosition sourcePosition)
        {
            List<AssociatedTask> result = new List<AssociatedTask>();
            foreach (Task task in model.GetTasks())
            {
                foreach (ICodeBlock block in task.GetBlocks())
                {
                    if (CodeBlockUtils.Contains(block, sourcePosition, vsDoc))
                    {
                        result.Add(new AssociatedTask(task, block));
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false only on Cancel, after re-initializing the toolbar from the unchanged
        /// model. Yes sets switchBranch; No continues in the current branch. Without a mismatch no
        /// question is asked and switchBranch stays false.
        /// </summary>
        private bool AskSwitchBranch(Task t)
        {
            switchBranch = false;
            if (BranchMismatch(t))
            {
                MessageBoxResult answer = MessageBox.Show("Do you want to switch to the branch '" + t.GetBranch() + "'?", "Switch to the task " + t.GetName(), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel)
                {
                    toolbar.Init(model);
                    return false;
                }
                if (answer == MessageBoxResult.Yes)
                    switchBranch = true;
            }
            return true;
        }

        /// <summary>
        /// Starts the switch without waiting for it; the task loads when SwitchBranchAsync
        /// finishes.
        /// </summary>
        private void SwitchBranch(Task t)
        {
            SwitchBranchAsync(t);
        }

        /// <summary>
        /// Loads the task after checkout unless the solution closed meanwhile, in which case
        /// OnBeforeCloseSolution has already saved and reset everything.
        /// </summary>
        private async System.Threading.Tasks.Task SwitchBranchAsync(Task t)
        {
            try
            {
                // Cleared before the await, so only a close during this switch stops the loading.
                solutionClosed = false;
                await gitExt.SwitchToBranchAsync(t.GetBranch());
            }
            catch (Exception e)
            {
                // A failed checkout is shown, and the task is then loaded in the current branch.
                MessageBox.Show(e.ToString(), "[Task Canvas] Switch branch", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            if (!solutionClosed)
                FinishTaskSelection();
        }

        private void SaveBranch()
        {
            model.SetBranch(gitExt.GetCurrentBranchName());
        }

        /// <summary>
        /// Runs once the canvas window exists. On a branch mismatch the dialog repeats until the
        /// user continues, closes it, or completes choosing or creating a task; cancelling the task
        /// choice or the new-task dialog shows the question again. Whichever task is then selected
        /// gets loaded.
        /// </summary>
        private void LoadTaskInBranch()
        {
            Task task = model.GetSelectedTask();
            if (BranchMismatch(task))
            {
                bool askAgain = true;
                do
                {
                    List<Task> otherTasks = new List<Task>(model.GetTasks());
                    otherTasks.Remove(model.GetSelectedTask());
                    // Choosing another task is offered only when at least one other task exists.
                    BranchMismatchDialog d = new BranchMismatchDialog("The task '" + task.GetName() + "' is associated with the branch '" + task.GetBranch() +
                        "', but the currently active branch is '" + gitExt.GetCurrentBranchName() + "'.", otherTasks.Count > 0);
                    if (MiscHelpers.RunDialogCentered(d, taskCanvasCodeWindow))
                    {
                        switch (d.GetResult())
                        {
                            case BranchMismatchDialog.Result.ContinueAnyway:
                                askAgain = false;
                                break;
                            case BranchMismatchDialog.Result.SelectTask:
                                askAgain = !SelectTask(otherTasks);
                                break;
                            case BranchMismatchDialog.Result.CreateTask:
                                askAgain = !AddTaskImpl();
                                break;
                        }
                    }
                    else
                        askAgain = false;
                } while (askAgain);
            }
            LoadTaskElements();
        }

        /// <summary>
        /// Returns true once a task was chosen and made current.
        /// </summary>
        private bool SelectTask(List<Task> otherTasks)
        {
            SelectTaskDialog d = new SelectTaskDialog(otherTasks);
            if (MiscHelpers.RunDialogCentered(d, taskCanvasCodeWindow))
            {
                model.SelectTask(d.GetResult());
                toolbar.Init(model);
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when branch saving is on, both branch names are known and they differ. For
        /// example, a task on "feature" while "main" is checked out gives true, and an unknown
        /// current branch gives false.
        /// </summary>
        private bool BranchMismatch(Task t)
        {
            return GetGlobalSettings().saveBranch && t.GetBranch() != null && gitExt.GetCurrentBranchName() != null &&
                t.GetBranch() != gitExt.GetCurrentBranchName();
        }

        /// <summary>
        /// Copies the chosen blocks and tabs to the target tasks, then saves.
        /// </summary>
        private void OnCopyToOtherTask()
        {
            CopyToOtherTaskDialog.Result result = GetCopyToOtherTaskResult("Copy");
            if (result == null)
                return;

            CopyToOtherTask(result);
            SaveToFile();
        }

        /// <summary>
        /// A move is a copy followed by removal from the current task, so the targets receive
        /// clones before the originals are closed.
        /// </summary>
        private void OnMoveToOtherTask()
        {
            CopyToOtherTaskDialog.Result result = GetCopyToOtherTaskResult("Move");
            if (result == null)
                return;

            CopyToOtherTask(result);
            RemoveFromTask(result);
            SaveToFile();
        }

        /// <summary>
        /// Each target gets its own clone of every block, while tabs are added as given. When the
        /// dialog asks for them, startup projects come from the model and the branch from the
        /// current task.
        /// </summary>
        private void CopyToOtherTask(CopyToOtherTaskDialog.Result result)
        {
            foreach (Task target in result.targetTasks)
            {
                foreach (ICodeBlock b in result.codeBlocks)
                    target.AddBlock(b.Clone());
                foreach (DocumentTab tab in result.tabs)
                    target.AddTab(tab);
                if (result.copyStartupProjects)
                    target.SetStartupProjects(model.GetStartupProjects());
                if (result.copyBranchName)
                    target.SetBranch(model.GetSelectedTask().GetBranch());
            }
        }

        /// <summary>
        /// Closes each block's editor, removes it from the canvas and the model, and closes the
        /// chosen document tabs in VS.
        /// </summary>
        private void RemoveFromTask(CopyToOtherTaskDialog.Result result)
        {
            foreach (ICodeBlock b in result.codeBlocks)
            {
                ProjectionEditor editor = FindEditor(b);
                CloseEditorBlock(b, editor);
                canvasControl.RemoveEditor(editor);
                model.RemoveBlock(b);
            }
            foreach (DocumentTab tab in result.tabs)
                vsDoc.CloseTab(tab);
        }

        /// <summary>
        /// Returns null when the canvas is not open, CanRun is false or the dialog is cancelled.
        /// SaveTask runs first so the dialog sees the current blocks, tabs and positions. The
        /// preselected source is the selected block when the canvas has focus, otherwise the active
        /// document. Confirmed targets are remembered for the next dialog.
        /// </summary>
        private CopyToOtherTaskDialog.Result GetCopyToOtherTaskResult(string operationName)
        {
            if (taskCanvasCodeWindow == null || !licenseManager.CanRun())
                return null;

            SaveTask();
            List<Task> otherTasks = new List<Task>(model.GetTasks());
            otherTasks.Remove(model.GetSelectedTask());
            CopyToOtherTaskDialog.PreselectedSource source = new CopyToOtherTaskDialog.PreselectedSource();
            if (canvasControl.IsGroupFocused)
                source.codeBlock = model.GetSelectedTask().GetSelectedBlock();
            else
                source.window = vsDoc.GetActiveDocument();

            CopyToOtherTaskDialog d = new CopyToOtherTaskDialog(operationName, model.GetSelectedTask(), otherTasks,
                GetGlobalSettings().saveStartupProjects, GetGlobalSettings().saveBranch, source, previousCopyTargetTasks);
            if (MiscHelpers.RunDialogCentered(d, taskCanvasCodeWindow))
            {
                previousCopyTargetTasks = d.GetResult().targetTasks;
                return d.GetResult();
            }
            return null;
        }
    }
}
