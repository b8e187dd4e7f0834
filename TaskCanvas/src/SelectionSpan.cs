/*
 * Character range in a snapshot; callers take end minus start as its length.
 */
namespace TaskCanvas
{
    public class SelectionSpan
    {
        public int start;
        public int end;

        public SelectionSpan(int start_, int end_)
        {
            start = start_;
            end = end_;
        }
    }
}
