/*
 * A horizontal WPF strip of a task picker and icon buttons that only report clicks. Each icon
 * raises its parameterless event on mouse-up, and choosing a task raises TaskSelected with the
 * chosen Task. Init fills the picker from the model and must run before a selection can map back
 * to a task, since it keeps the task list used for that lookup. Every handler catches exceptions
 * from subscribers and passes them to ExceptionHandler.UnhandledException rather than letting them
 * escape into WPF event routing.
 */
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TaskCanvas
{
    class Toolbar : StackPanel
    {
        /// <summary>
        /// This delegate type hides System.EventHandler inside the class, so the events below take
        /// no sender or arguments.
        /// </summary>
        public delegate void EventHandler();
        public event EventHandler Add;
        public event EventHandler Organize;
        public event EventHandler AddNote;
        public event EventHandler RenameCodeBlock;
        public event EventHandler OpenSource;
        public event EventHandler Export;
        public event EventHandler Import;
        public event EventHandler Support;
        public event EventHandler About;

        public delegate void TaskEventHandler(Task t);
        public event TaskEventHandler TaskSelected;

        /// <summary>
        /// The combo box lists task names in the same order as tasks, so a selected index is also a
        /// position in that list.
        /// </summary>
        ComboBox tasksComboBox;
        List<Task> tasks;

        const double imageSize = 16.0;

        public Toolbar() {
            Orientation = Orientation.Horizontal;
            tasksComboBox = new ComboBox();
            tasksComboBox.MinWidth = 250;
            tasksComboBox.Focusable = false;
            // A right margin of 10 separates the picker from the icons. The Add note and Write to
            // support icons get a left margin of 10 to start new groups.
            tasksComboBox.Margin = new Thickness(0,0,10,0);
            Children.Add(tasksComboBox);

            CrispImage addImage = CreateImage(KnownMonikers.Add, "Add task");
            addImage.MouseUp += OnAddClick;
            Children.Add(addImage);

            CrispImage organizeImage = CreateImage(KnownMonikers.BuildQueue, "Organize tasks");
            organizeImage.MouseUp += OnOrganizeClick;
            Children.Add(organizeImage);

            CrispImage exportImage = CreateImage(KnownMonikers.ShelvePendingChanges, "Export task");
            exportImage.MouseUp += OnExportClick;
            Children.Add(exportImage);

            CrispImage importImage = CreateImage(KnownMonikers.ImportCatalogPart, "Import task");
            importImage.MouseUp += OnImportClick;
            Children.Add(importImage);

            CrispImage addNoteImage = CreateImage(KnownMonikers.Note, "Add note");
            addNoteImage.MouseUp += OnAddNoteClick;
            Children.Add(addNoteImage);
            addNoteImage.Margin = new Thickness(10,0,0,0);

            CrispImage renameImage = CreateImage(KnownMonikers.Rename, "Rename code block");
            renameImage.MouseUp += OnRenameCodeBlockClick;
            Children.Add(renameImage);

            CrispImage openSourceImage = CreateImage(KnownMonikers.GoToSourceCode, "Go to source document");
            openSourceImage.MouseUp += OnOpenSourceClick;
            Children.Add(openSourceImage);

            CrispImage supportImage = CreateImage(KnownMonikers.EmailAddressViewer, "Write to support");
            supportImage.MouseUp += OnSupportClick;
            Children.Add(supportImage);
            supportImage.Margin = new Thickness(10,0,0,0);

            CrispImage aboutImage = CreateImage(KnownMonikers.Choose, "About");
            aboutImage.MouseUp += OnAboutClick;
            Children.Add(aboutImage);
        }

        /// <summary>
        /// Rebuilds the picker from the model's current tasks and marks the selected one; if no
        /// task matches, nothing is selected.
        /// </summary>
        public void Init(Model model)
        {
            // The handler is detached while items are cleared and refilled, so those changes and
            // the setting of SelectedIndex do not raise TaskSelected. It is reattached at the end.
            tasksComboBox.SelectionChanged -= OnTaskSelectionChanged;
            tasksComboBox.Items.Clear();
            // The list returned by the model is kept, and OnTaskSelectionChanged indexes into it.
            tasks = model.GetTasks();
            int index = 0;
            foreach (Task t in tasks)
            {
                tasksComboBox.Items.Add(t.name);
                if (t == model.GetSelectedTask())
                {
                    tasksComboBox.SelectedIndex = index;
                }
                ++index;
            }
            tasksComboBox.SelectionChanged += OnTaskSelectionChanged;
        }

        /// <summary>
        /// Builds a 16 by 16 icon from a Visual Studio image moniker with a tooltip; callers attach
        /// the click handler.
        /// </summary>
        private CrispImage CreateImage(ImageMoniker image, string tooltip)
        {
            CrispImage crispImage = new CrispImage();
            crispImage.Moniker = image;
            crispImage.Width = imageSize;
            crispImage.Height = imageSize;
            AddToolTip(crispImage, tooltip);
            return crispImage;
        }

        private void AddToolTip(FrameworkElement e, String tooltip)
        {
            ToolTip toolTip = new ToolTip();
            toolTip.Content = tooltip;
            e.ToolTip = toolTip;
        }

        /// <summary>
        /// Maps the combo box index back to the task list kept by Init and raises TaskSelected with
        /// that task.
        /// </summary>
        private void OnTaskSelectionChanged(object sender, SelectionChangedEventArgs a)
        {
            try
            {
                TaskSelected?.Invoke(tasks[tasksComboBox.SelectedIndex]);
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        /// <summary>
        /// Each click handler follows the same pattern: raise the event if anyone subscribed, and
        /// send any exception to ExceptionHandler.
        /// </summary>
        private void OnAddClick(object sender, RoutedEventArgs a)
        {
            try
            {
                Add?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        private void OnOrganizeClick(object sender, RoutedEventArgs a)
        {
            try
            {
                Organize?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        private void OnAddNoteClick(object sender, RoutedEventArgs a)
        {
            try
            {
                AddNote?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        private void OnRenameCodeBlockClick(object sender, RoutedEventArgs a)
        {
            try
            {
                RenameCodeBlock?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        private void OnOpenSourceClick(object sender, RoutedEventArgs a)
        {
            try
            {
                OpenSource?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        /// <summary>
        /// Export and import only raise events; subscribers decide what is written or read.
        /// </summary>
        private void OnExportClick(object sender, RoutedEventArgs a)
        {
            try
            {
                Export?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        private void OnImportClick(object sender, RoutedEventArgs a)
        {
            try
            {
                Import?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        private void OnAboutClick(object sender, RoutedEventArgs a)
        {
            try
            {
                About?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        /// <summary>
        /// Support, like About, only raises its event; the toolbar itself performs no action.
        /// </summary>
        private void OnSupportClick(object sender, RoutedEventArgs a)
        {
            try
            {
                Support?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }
    }
}
