/*
 * Shows a popup context menu that lists tasks by name, and raises TaskSelected with the task whose
 * item is clicked. Each Show rebuilds the items from the given list, so the menu only reflects the
 * latest call.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TaskCanvas
{
    class AssociatedTaskSelectionMenu
    {
        public delegate void TaskEventHandler(AssociatedTask t);
        public event TaskEventHandler TaskSelected;

        ContextMenu menu;

        public AssociatedTaskSelectionMenu()
        {
            menu = new ContextMenu();
        }

        public void Show(List<AssociatedTask> tasks)
        {
            menu.Items.Clear();

            foreach (AssociatedTask t in tasks)
            {
                MenuItem item = new MenuItem();
                item.Header = t.task.name;
                // Each lambda captures its own t, because foreach variables are fresh on every
                // pass, so each item reports its own task.
                item.Click += (object o, RoutedEventArgs a) =>
                {
                    OnTaskSelected(t);
                };
                menu.Items.Add(item);
            }

            menu.IsOpen = true;
        }

        void OnTaskSelected(AssociatedTask task)
        {
            try
            {
                if (TaskSelected != null)
                    TaskSelected(task);
            }
            catch (Exception e)
            {
                // Handler errors are reported here instead of propagating out of the menu click.
                ExceptionHandler.UnhandledException(e);
            }
        }
    }
}
