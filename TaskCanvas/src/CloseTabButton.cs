/*
 * A header button that takes on the group-focus and tab-selection properties of CanvasControl and
 * Tab, so both values can be read and set on the button itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace TaskCanvas
{
	public class CloseTabButton : Button
	{
		public static readonly DependencyProperty IsGroupFocusedProperty =
			TabsControlsHelper.AddPropertyOwner(CanvasControl.IsGroupFocusedProperty, typeof(CloseTabButton));

		public static readonly DependencyProperty IsTabSelectedProperty =
			TabsControlsHelper.AddPropertyOwner(Tab.IsTabSelectedProperty, typeof(CloseTabButton));

		public bool IsGroupFocused
		{
			get { return (bool)GetValue(IsGroupFocusedProperty); }
			set { SetValue(IsGroupFocusedProperty, value); }
		}

		public bool IsTabSelected
		{
			get { return (bool)GetValue(IsTabSelectedProperty); }
			set { SetValue(IsTabSelectedProperty, value); }
		}

		public CloseTabButton()
		{
			// Clicking the button leaves keyboard focus wherever it was.
			this.Focusable = false;
		}
	}
}
