/*
 * Pairs a Task with an ICodeBlock, holding both as public fields.
 */
namespace TaskCanvas
{
    class AssociatedTask
    {
        public Task task;
        public ICodeBlock codeBlock;
        
        public AssociatedTask(Task task, ICodeBlock codeBlock)
        {
            this.task = task;
            this.codeBlock = codeBlock;
        }
    }
}
