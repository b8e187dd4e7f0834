/*
 * Holds a window's left and top coordinates with its width and height.
 */
namespace TaskCanvas
{
	public class WindowPosition
	{
		public int left;
		public int top;
		public int width;
		public int height;

		public WindowPosition() { }
		public WindowPosition(int left_, int top_, int width_, int height_)
		{
			this.left = left_;
			this.top = top_;
			this.width = width_;
			this.height = height_;
		}
	}
}
