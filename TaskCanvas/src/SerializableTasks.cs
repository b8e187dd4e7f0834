/*
 * Serializable holder of a task list, created empty, and the selected task's index.
 */
using System.Collections.Generic;

namespace TaskCanvas
{
    public class SerializableTasks
    {
        public List<Task> tasks;
        public int selectedTask;
        public SerializableTasks()
        {
            tasks = new List<Task>();
        }
    }
}
