/*
 * Hosts a toolbar above a ProportionalCanvasPanel and manages the CodeBlockControl blocks in that
 * panel, each wrapping one ProjectionEditor. Callers add, select, unload, reload, reorder and
 * remove blocks by editor, and each lookup scans the panel's children for a matching editor or
 * header tab. Header clicks on a block reach this control as close or activate requests. State
 * changes re-measure the panel, and finished tab drags become panel moves.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using System.Windows.Input;

namespace TaskCanvas
{
    class CanvasControl : UserControl
	{
		public delegate void BlockEventHandler(ICodeBlock b);
		public event BlockEventHandler CloseBlock;
		public event BlockEventHandler ActivateBlock;

		public delegate void EventHandler();
		public event EventHandler PanelGotKeyboardFocus;

		/// <summary>
		/// Registered through TabsControlsHelper; the close, maximize, minimize and restore buttons
		/// add themselves as owners of this same property.
		/// </summary>
		public static readonly DependencyProperty IsGroupFocusedProperty =
			TabsControlsHelper.RegisterProperty("IsGroupFocused", typeof(CanvasControl));

		public bool IsGroupFocused
		{
			get { return (bool)GetValue(IsGroupFocusedProperty); }
			set { SetValue(IsGroupFocusedProperty, value); }
		}

		public CanvasControl(Toolbar toolbar)
		{
			Grid content = new Grid();
			content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			content.RowDefinitions.Add(new RowDefinition());

			Grid.SetRow(toolbar, 0);
			content.Children.Add(toolbar);

			// Blocks are laid out no smaller than 200 wide and 120 high, and one column is allowed
			// per full 900 of width, so a width of 2000 gives two columns.
			panel = new ProportionalCanvasPanel(new ProportionalCanvasPanel.Settings(
				minElementHeight: 120,
				minElementWidth: 200,
				verticalPadding: 10,
				horizontalPadding: 10,
				minRequiredColumnWidth: 900));
			// A panel is not focusable by default; without this it would never raise
			// GotKeyboardFocus, and PanelGotKeyboardFocus would never fire.
			panel.Focusable = true;
			panel.GotKeyboardFocus += OnPanelGotKeyboardFocus;

			Grid.SetRow(panel, 1);
			content.Children.Add(panel);

			this.Content = content;

			tabsDnD = new TabsDnD(panel);
			tabsDnD.DragCompleted += OnTabDragCompleted;
		}

		public void AddEditor(ICodeBlock b, ProjectionEditor editor, TabTitle tabTitle, string tabTooltip)
		{
			var control = new CodeBlockControl(tabTitle, tabTooltip, editor, b.state);
			control.Close += () => OnCloseBlock(b, control);
			control.Activate += () => OnActivateBlock(b);
			// A block's state also decides the heights of the other blocks in its column, so the
			// whole panel is re-measured.
			control.StateChanged += () => panel.InvalidateMeasure();
			panel.Add(control);
		}

		public void CloseAll()
		{
			panel.Clear();
		}

		public void SelectEditor(ProjectionEditor editor)
		{
			// The flag is set on every block, so only the matching block ends up selected; if no
			// block matches, all are cleared.
			foreach (var child in panel.Children)
			{
				var block = child as CodeBlockControl;
				if (block != null)
					block.SetSelected(block.GetEditor() == editor);
			}
		}

		public void RemoveEditor(ProjectionEditor editor)
		{
			CodeBlockControl control = FindCodeBlockControl(editor);
			if (control != null)
				panel.Remove(control);
		}

		public void UnloadEditor(ProjectionEditor editor)
		{
			FindCodeBlockControl(editor)?.UnloadEditor();
		}

		public void ReloadEditor(ProjectionEditor editor)
		{
			FindCodeBlockControl(editor)?.ReloadEditor();
		}

		/// <summary>
		/// Returns a negative, zero or positive value from the blocks' row-by-row reading order in
		/// the panel.
		/// </summary>
		public int CompareEditorPositions(ProjectionEditor lhs, ProjectionEditor rhs)
		{
			return panel.ComparePositions(FindCodeBlockControl(lhs), FindCodeBlockControl(rhs));
		}

		public void MoveEditorToTop(ProjectionEditor editor)
		{
			var control = FindCodeBlockControl(editor);
			if (control == null)
				return;

			panel.MoveToTop(control);
		}

		public WindowState GetBlockState(ProjectionEditor editor)
		{
			return FindCodeBlockControl(editor).GetState();
		}

		public void UpdateCustomBlockTitle(ProjectionEditor editor, string newTitle)
		{
			FindCodeBlockControl(editor).UpdateCustomTitle(newTitle);
		}

		private void OnTabDragCompleted(TabItem source, TabItem target)
		{
			// Both tabs are mapped back to their blocks; a drag that involves a tab which is not a
			// block header does nothing.
			var sourceBlock = FindCodeBlockControl(source);
			var targetBlock = FindCodeBlockControl(target);
			if (sourceBlock == null || targetBlock == null)
				return;

            panel.Move(sourceBlock, targetBlock);
		}

        private void OnPanelGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
        {
			try
			{
				// An exception from a subscriber is passed to ExceptionHandler instead of escaping
				// the WPF focus handler.
				PanelGotKeyboardFocus?.Invoke();
			}
			catch (Exception e)
			{
				ExceptionHandler.UnhandledException(e);
			}
		}

		private CodeBlockControl FindCodeBlockControl(ProjectionEditor editor)
		{
			foreach (var child in panel.Children)
			{
				if (child is CodeBlockControl control && control.GetEditor() == editor)
					return control;
			}
			return null;
		}

		private CodeBlockControl FindCodeBlockControl(TabItem tab)
		{
			foreach (var child in panel.Children)
			{
				if (child is CodeBlockControl control && control.GetTabControl() == tab)
					return control;
			}
			return null;
		}

		private void OnCloseBlock(ICodeBlock b, CodeBlockControl control)
		{
			// Closing a note asks for confirmation first; answering no leaves the block in place
			// and raises no event. Other block kinds close without asking.
			if (b is NoteBlock && !VSServices.PromptYesNo("Do you want to delete the note " + (b as NoteBlock).name + "?", "Task Canvas"))
				return;
			// The block leaves the panel before CloseBlock fires, so subscribers already see the
			// panel without it.
			panel.Remove(control);
			CloseBlock?.Invoke(b);
		}

		private void OnActivateBlock(ICodeBlock b)
		{
			ActivateBlock?.Invoke(b);
		}

		private ProportionalCanvasPanel panel;
		private TabsDnD tabsDnD;
	}
}
