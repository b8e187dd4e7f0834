/*
 * Lets the user reorder, rename and delete tasks while working only on wrappers, so the real Task
 * objects are untouched until the caller applies the result. Each task is wrapped in a ListItem
 * that holds its own editable Name. Drag and drop and the buttons change the items list, and
 * Items.Refresh redraws after each change because a plain List raises no change notifications.
 * After a true ShowDialog, GetOrganizedTasks gives the remaining tasks in their new order with
 * their new names, and deleted tasks are simply absent. Cancelling discards everything because
 * nothing was written back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

namespace TaskCanvas
{
    /// <summary>
    /// Pairs a task with the name chosen for it in the dialog, which may differ from the task's own
    /// name.
    /// </summary>
    public class OrganizedTask
    {
        public OrganizedTask(Task task_, string name_)
        {
            task = task_;
            name = name_;
        }

        public Task task;
        public string name;
    }

    public partial class OrganizeTasksDialog : Window
    {
        public OrganizeTasksDialog(List<Task> tasks, Task selectedTask)
        {
            selectedModelTask = selectedTask;

            InitializeComponent();

            items = new List<ListItem>();

            foreach (Task t in tasks)
            {
                items.Add(new ListItem(t));
            }

            taskList.ItemsSource = items;
            taskList.SelectionChanged += OnSelectionChanged;

            dragManager = new ListViewDragManager(taskList);
            dragManager.OnDragDrop += OnDragDrop;

            UpdateButtonsStatus();
        }

        /// <summary>
        /// Built fresh from the current items list, so the list order is the user's final order.
        /// </summary>
        public List<OrganizedTask> GetOrganizedTasks()
        {
            List<OrganizedTask> result = new List<OrganizedTask>();
            foreach (ListItem i in items)
            {
                result.Add(new OrganizedTask(i.task, i.Name));
            }
            return result;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            try
            {
                UpdateButtonsStatus();
            }
            catch(Exception exc)
            {
                ExceptionHandler.UnhandledException(exc);
            }
        }

        private void saveButton_Click(object sender, RoutedEventArgs args)
        {
            try
            {
                DialogResult = true;
            }
            catch (Exception exc)
            {
                ExceptionHandler.UnhandledException(exc);
            }
        }

        private void deleteButton_Click(object sender, RoutedEventArgs args)
        {
            try
            {
                // Only removes the wrapper; the button is enabled only when an item is selected
                // and that item is not the selected model task.
                items.Remove(taskList.SelectedItem as ListItem);
                taskList.Items.Refresh();
            }
            catch (Exception exc)
            {
                ExceptionHandler.UnhandledException(exc);
            }
        }

        private void renameButton_Click(object sender, RoutedEventArgs args)
        {
            try
            {
                ListItem item = taskList.SelectedItem as ListItem;

                RenameTaskDialog d = new RenameTaskDialog(item.Name);
                d.Owner = this;
                d.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                // The new name goes only into the ListItem, so a later Cancel still discards it.
                if (d.ShowDialog() == true)
                {
                    item.Name = d.GetName();
                    taskList.Items.Refresh();
                }
            }
            catch (Exception exc)
            {
                ExceptionHandler.UnhandledException(exc);
            }
        }

        private void UpdateButtonsStatus()
        {
            ListItem item = taskList.SelectedItem as ListItem;
            renameButton.IsEnabled = item != null;
            // Tasks compare by reference, so only the very task passed in as selected is protected
            // from deletion.
            deleteButton.IsEnabled = item != null && item.task != selectedModelTask;
        }

        private void OnDragDrop(int sourceIndex, int targetIndex)
        {
            // Remove first, then insert: with items A, B, C and a drag from 0 to 2, removal leaves
            // B, C and inserting at 2 gives B, C, A.
            ListItem movedItem = items[sourceIndex];
            items.RemoveAt(sourceIndex);
            items.Insert(targetIndex, movedItem);
            taskList.Items.Refresh();
        }

        private class ListItem
        {
            public ListItem(Task task_)
            {
                task = task_;
                Name = task.name;
            }

            public override string ToString()
            {
                return Name;
            }

            public Task task;
            public string Name { get; set; }
        }

        private Task selectedModelTask;
        private List<ListItem> items;
        private ListViewDragManager dragManager;
    }
}
