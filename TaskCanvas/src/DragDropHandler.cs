/*
 * Delegate type for handlers receiving a source index and target index.
 */
namespace TaskCanvas
{
    public delegate void DragDropHandler(int sourceIndex, int targetIndex); 
}
