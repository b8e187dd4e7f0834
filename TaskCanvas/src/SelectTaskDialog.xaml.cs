/*
 * Shows the tasks passed in and returns the one the user picks. Each task is wrapped in a
 * TargetListItem whose ToString supplies the list text. Selection changes keep Select enabled only
 * while something is selected, and Select stores the wrapped task before closing with a true
 * result. GetResult is null when the dialog was cancelled.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TaskCanvas
{
    public partial class SelectTaskDialog : Window
    {
        public SelectTaskDialog(List<Task> otherTasks)
        {
            InitializeComponent();

            targetItems = new List<TargetListItem>();

            foreach (Task t in otherTasks)
            {
                targetItems.Add(new TargetListItem(t));
            }

            targetList.ItemsSource = targetItems;
            targetList.SelectionChanged += OnSelectionChanged;
            UpdateButtonsStatus();
        }

        public Task GetResult()
        {
            return selectedTask;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            try
            {
                UpdateButtonsStatus();
            }
            catch (Exception exc)
            {
                ExceptionHandler.UnhandledException(exc);
            }
        }

        private void OnSelectButtonClick(object sender, RoutedEventArgs args)
        {
            try
            {
                // The cast result is not null-checked; the button is enabled only while an item is
                // selected.
                selectedTask = (targetList.SelectedItem as TargetListItem).task;

                DialogResult = true;
            }
            catch (Exception exc)
            {
                ExceptionHandler.UnhandledException(exc);
            }
        }

        private void UpdateButtonsStatus()
        {
            selectButton.IsEnabled = targetList.SelectedItems.Count > 0;
        }

        private class TargetListItem
        {
            public TargetListItem(Task task_)
            {
                task = task_;
                // The name is copied once, so later renames of the task do not show in the list.
                Name = task.name;
            }

            public override string ToString()
            {
                return Name;
            }

            public Task task;
            public string Name { get; set; }
        }

        private List<TargetListItem> targetItems;
        private Task selectedTask;
    }
}
