/*
 * Lets the user choose items of the selected task and one or more other tasks to copy them to. The
 * source list holds code blocks, document tabs and, optionally, startup-project and branch-name
 * rows. The constructor fills both lists and applies any preselection, then hooks SelectionChanged
 * so the copy button tracks whether both lists have a selection. On the copy click, selected
 * source rows are sorted into a Result by kind and the dialog closes with true; GetResult returns
 * null before that.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TaskCanvas
{
	public partial class CopyToOtherTaskDialog : Window
	{
		/// <summary>
		/// Either field may be null. If both are set, the window match wins, because it is applied
		/// second.
		/// </summary>
		public class PreselectedSource
		{
			public ICodeBlock codeBlock;
			public WindowInfo window;
		};

		/// <summary>
		/// Built only on the copy click. Both source lists and the target list are always created,
		/// possibly empty. Each flag stays false unless its row was selected.
		/// </summary>
		public class Result
		{
			public List<ICodeBlock> codeBlocks;
			public List<DocumentTab> tabs;
			public bool copyStartupProjects;
			public bool copyBranchName;
			public List<Task> targetTasks;
		};

		/// <summary>
		/// One source row, marked by one of codeBlock, tab, startupProjects or branchName. Name is
		/// what the list displays through ToString.
		/// </summary>
		private class SourceListItem
		{
			public SourceListItem( ICodeBlock codeBlock )
			{
				this.codeBlock = codeBlock;
				Name = CodeBlockUtils.TabTitleToString( CodeBlockUtils.GetTabTitle( codeBlock ) );
			}

			public SourceListItem( DocumentTab tab )
			{
				this.tab = tab;
				Name = "Tab: " + tab.name;
			}

			public static SourceListItem CreateWithStartupProjects()
			{
				return new SourceListItem( "Startup projects" ) { startupProjects = true };
			}

			public static SourceListItem CreateWithBranchName()
			{
				return new SourceListItem( "Branch name" ) { branchName = true };
			}

			/// <summary>
			/// Used only by the two factories, which set their flag through an object initializer
			/// after this runs.
			/// </summary>
			private SourceListItem( string name )
			{
				Name = name;
			}

			public string Name { get; set; }
			public ICodeBlock codeBlock;
			public DocumentTab tab;
			public bool startupProjects;
			public bool branchName;

			public override string ToString()
			{
				return Name;
			}
		};

		/// <summary>
		/// One target row wrapping a task and showing its name.
		/// </summary>
		private class TargetListItem
		{
			public TargetListItem( Task task_ )
			{
				task = task_;
				Name = task.name;
			}

			public string Name { get; set; }
			public Task task;

			public override string ToString()
			{
				return Name;
			}
		};

		public CopyToOtherTaskDialog( string operationName, Task selectedTask, List<Task> otherTasks, bool saveStartupProjects, bool saveBranch, PreselectedSource preselectedSource, List<Task> preselectedTarget )
		{
			InitializeComponent();

			Title = operationName + " to Other Task";
			copyButton.Content = operationName;

			sourceItems = new List<SourceListItem>();
			foreach ( ICodeBlock codeBlock in selectedTask.GetBlocks() )
			{
				sourceItems.Add( new SourceListItem( codeBlock ) );
			}
			// GetTabs may return null, in which case no tab rows are added. GetBlocks is iterated
			// without such a check.
			if ( selectedTask.GetTabs() != null )
			{
				foreach ( DocumentTab tab in selectedTask.GetTabs() )
				{
					sourceItems.Add( new SourceListItem( tab ) );
				}
			}
			if (saveStartupProjects)
			{
				sourceItems.Add( SourceListItem.CreateWithStartupProjects() );
			}
			if (saveBranch)
			{
				sourceItems.Add( SourceListItem.CreateWithBranchName() );
			}
			sourceList.ItemsSource = sourceItems;
			// FindSourceIndex returns -1 when nothing matches, which leaves the list with no
			// selection.
			if ( preselectedSource.codeBlock != null )
			{
				sourceList.SelectedIndex = FindSourceIndex( preselectedSource.codeBlock );
			}
			if ( preselectedSource.window != null )
			{
				sourceList.SelectedIndex = FindSourceIndex( preselectedSource.window );
			}
			// Hooked only after preselection, so setting SelectedIndex above does not run the
			// handler. The final UpdateButtonsStatus call sets the initial button state instead.
			sourceList.SelectionChanged += OnSelectionChanged;

			targetItems = new List<TargetListItem>();
			foreach ( Task task in otherTasks )
			{
				targetItems.Add( new TargetListItem( task ) );
			}
			targetList.ItemsSource = targetItems;
			if ( preselectedTarget != null )
			{
				// Rows are matched by task reference, so preselected tasks that are not in
				// otherTasks are ignored.
				foreach ( TargetListItem item in targetList.Items )
				{
					if ( preselectedTarget.Contains( item.task ) )
					{
						targetList.SelectedItems.Add( item );
					}
				}
			}
			targetList.SelectionChanged += OnSelectionChanged;
			UpdateButtonsStatus();
		}

		public Result GetResult()
		{
			return result;
		}

		private int FindSourceIndex( ICodeBlock codeBlock )
		{
			for ( int i = 0; i < sourceItems.Count; ++i )
			{
				if ( sourceItems[i].codeBlock == codeBlock )
				{
					return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// A tab matches when its name, absolute path and view kind equal the window's title,
		/// document path and view kind. Rows without a tab are skipped, and the first match is
		/// returned.
		/// </summary>
		private int FindSourceIndex( WindowInfo window )
		{
			for ( int i = 0; i < sourceItems.Count; ++i )
			{
				if ( sourceItems[i].tab != null )
				{
					DocumentTab tab = sourceItems[i].tab;
					if ( tab.name == window.title && tab.absolutePath == window.documentPath && tab.viewKind == window.viewKind )
					{
						return i;
					}
				}
			}

			return -1;
		}

		private void OnSelectionChanged( object sender, SelectionChangedEventArgs args )
		{
			try
			{
				UpdateButtonsStatus();
			}
			catch ( System.Exception ex )
			{
				ExceptionHandler.UnhandledException( ex );
			}
		}

		private void OnCopyButtonClick( object sender, RoutedEventArgs args )
		{
			try
			{
				result = new Result();
				result.codeBlocks = new List<ICodeBlock>();
				result.tabs = new List<DocumentTab>();
				// Flags are only ever set to true, so any number of selected rows simply leaves
				// them true. A row with neither codeBlock nor tab adds nothing to the lists.
				foreach ( SourceListItem item in sourceList.SelectedItems )
				{
					if ( item.codeBlock != null )
					{
						result.codeBlocks.Add( item.codeBlock );
					}
					if ( item.tab != null )
					{
						result.tabs.Add( item.tab );
					}
					if (item.startupProjects)
					{
						result.copyStartupProjects = true;
					}
					if ( item.branchName )
					{
						result.copyBranchName = true;
					}
				}

				result.targetTasks = new List<Task>();
				foreach ( TargetListItem item in targetList.SelectedItems )
				{
					result.targetTasks.Add( item.task );
				}

				DialogResult = true;
			}
			catch ( System.Exception ex )
			{
				ExceptionHandler.UnhandledException( ex );
			}
		}

		private void UpdateButtonsStatus()
		{
			// Copying needs at least one source row and one target task selected.
			copyButton.IsEnabled = ( sourceList.SelectedItems.Count > 0 && targetList.SelectedItems.Count > 0 );
		}

		private List<SourceListItem> sourceItems;
		private List<TargetListItem> targetItems;
		private Result result;
	}
}
