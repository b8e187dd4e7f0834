/*
 * One block on the canvas: a DockPanel with a Tab header docked at the top and, beneath it, a
 * bordered editor view or an UnloadedEditorStub placeholder. Header clicks either set the block's
 * CodeBlockState and raise StateChanged, or are forwarded as Close and Activate, with exceptions
 * from subscribers passed to ExceptionHandler. The panel sizes the block from the state and
 * content height it reads through IProportionalCodeBlock.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TaskCanvas
{
	public class CodeBlockControl : DockPanel, IProportionalCodeBlock
	{
		public delegate void EventHandler();
		public event EventHandler Close;
		public event EventHandler Activate;
		public event EventHandler StateChanged;

		/// <summary>
		/// Inherits lets elements below this block in the tree read the same state, and
		/// AffectsMeasure re-measures the block whenever the state changes.
		/// </summary>
		public static readonly DependencyProperty CodeBlockStateProperty =
			DependencyProperty.RegisterAttached("CodeBlockState", typeof(WindowState), typeof(CodeBlockControl),
			new FrameworkPropertyMetadata
			{
				DefaultValue = WindowState.Normal,
				AffectsMeasure = true,
				Inherits = true
			});

		public WindowState CodeBlockState
		{
			get { return (WindowState)GetValue(CodeBlockStateProperty); }
			set { SetValue(CodeBlockStateProperty, value); }
		}

		public CodeBlockControl(TabTitle title, string tooltip, ProjectionEditor editor_, WindowState state)
		{
			editor = editor_;
			CodeBlockState = state;

			header = new Tab(title, tooltip);
			header.Activate += OnHeaderActivate;
			header.Close += OnHeaderClose;
			header.Maximize += OnHeaderMaximize;
			header.Minimize += OnHeaderMinimize;
			header.Restore += OnHeaderRestore;

			DockPanel.SetDock(header, Dock.Top);
			this.Children.Add(header);

			// The header has to be added first, because ReplaceEditorControl assumes the editor
			// border is child 1.
			AddEditorControl(GetEditorControl());
		}

		public ProjectionEditor GetEditor()
		{
			return editor;
		}

		public void SetSelected(bool selected)
		{
			header.IsTabSelected = selected;
		}

		public void UnloadEditor()
		{
			ReplaceEditorControl(new UnloadedEditorStub());
		}

		public void ReloadEditor()
		{
			ReplaceEditorControl(GetEditorControl());
		}

		public Tab GetTabControl()
		{
			return header;
		}

		/// <summary>
		/// Example: a loaded editor whose text is 300 high reports 350. Once it is unloaded, it
		/// keeps reporting the value from its last call made while loaded, or 0 if there was none.
		/// </summary>
		public double GetContentHeight()
		{
			if (editor.IsLoaded())
				lastKnownContentHeight = TextSnapshotUtils.GetContentHeight(editor) + 50;
			return lastKnownContentHeight;
		}

		public WindowState GetState()
		{
			return CodeBlockState;
		}

		public void UpdateCustomTitle(string newTitle)
		{
			header.UpdateCustomTitle(newTitle);
		}

		private void ReplaceEditorControl(UIElement control)
		{
			// Index 0 is the header, so this drops only the current bordered editor view before
			// the new one is appended.
			Children.RemoveAt(1);
			AddEditorControl(control);
		}

		private void AddEditorControl(UIElement control)
		{
			Border border = new Border
			{
				BorderBrush = new SolidColorBrush(Color.FromArgb(20, 0, 0, 0)),
				BorderThickness = new Thickness(1),
				Child = control
			};
			DockPanel.SetDock(border, Dock.Top);
			Children.Add(border);
		}

		private UIElement GetEditorControl()
		{
			return editor.IsLoaded() ? editor.GetUIControl() : new UnloadedEditorStub();
		}

		private void OnHeaderClose()
		{
			try
			{
				Close?.Invoke();
			}
			catch (System.Exception e)
			{
				ExceptionHandler.UnhandledException(e);
			}
		}

		private void OnHeaderMaximize()
		{
			// The owner listens to StateChanged to lay the panel out again, because this state
			// also changes the heights of the other blocks in the column.
			CodeBlockState = WindowState.Maximized;
			StateChanged?.Invoke();
		}

		private void OnHeaderMinimize()
		{
			CodeBlockState = WindowState.Minimized;
			StateChanged?.Invoke();
		}

		private void OnHeaderRestore()
		{
			CodeBlockState = WindowState.Normal;
			StateChanged?.Invoke();
		}

		private void OnHeaderActivate()
		{
			try
			{
				Activate?.Invoke();
			}
			catch (System.Exception e)
			{
				ExceptionHandler.UnhandledException(e);
			}
		}

		private Tab header;
		private ProjectionEditor editor;

		// Kept so that an unloaded editor still reports its last height.
		private double lastKnownContentHeight; 
	}
}
