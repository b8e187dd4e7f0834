/*
 * Converts the model's tasks and selection to and from a plain object holding a task list and an
 * index. FromSerializable hands the model a fresh copy of the list, then selects the task at the
 * stored index, or the first task when the index is -1.
 */
using System.Collections.Generic;

namespace TaskCanvas
{
    public class SerializableModel
    {
        public SerializableTasks tasks;

        public SerializableModel() { }

        public static SerializableModel ToSerializable(Model model)
        {
            SerializableModel result =  new SerializableModel();
            result.tasks = new SerializableTasks();
            result.tasks.tasks.AddRange(model.GetTasks());
            result.tasks.selectedTask = result.tasks.tasks.FindIndex(t => t == model.GetSelectedTask());
            return result;
        }

        public void FromSerializable(Model model)
        {
            List<Task> list = new List<Task>();
            list.AddRange(tasks.tasks);
            model.SetTasks(list);
            model.SelectTask(tasks.selectedTask >= 0 && tasks.selectedTask < list.Count ? list[tasks.selectedTask] : model.GetTasks()[0]);
        }     
    }
}
