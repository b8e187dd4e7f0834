using System.Windows;
using System.Windows.Controls;

namespace TaskCanvas
{
	/// <summary>
	/// Restore button in a tab header; CodeBlockState lets its style react to the current tile
	/// state.
	/// </summary>
	public class RestoreTabButton : Button
	{
		public static readonly DependencyProperty IsGroupFocusedProperty =
			TabsControlsHelper.AddPropertyOwner(CanvasControl.IsGroupFocusedProperty, typeof(RestoreTabButton));

		public static readonly DependencyProperty CodeBlockStateProperty =
			TabsControlsHelper.AddPropertyOwner(CodeBlockControl.CodeBlockStateProperty, typeof(RestoreTabButton));

		public static readonly DependencyProperty IsTabSelectedProperty =
			TabsControlsHelper.AddPropertyOwner(Tab.IsTabSelectedProperty, typeof(RestoreTabButton));		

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

		public WindowState CodeBlockState
		{
			get { return (WindowState)GetValue(CodeBlockStateProperty); }
			set { SetValue(CodeBlockStateProperty, value); }
		}

		public RestoreTabButton()
		{
			// Not focusable, so clicks leave keyboard focus in the editor.
			this.Focusable = false;
		}
	}
}
