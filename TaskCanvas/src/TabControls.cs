/*
 * Builds a tab header. A Tab hosts a TabInternals dock panel that holds file-name, separator,
 * method-name and custom-name labels, then minimize, restore, maximize and close buttons. Button
 * clicks, a left press and a middle release become parameterless events for the owner to handle.
 * IsGroupFocused and IsTabSelected are inheritable bool properties shared by adding owner types,
 * so a value set higher in the element tree flows down through the Tab and panel to the labels,
 * where styles can react to it. CodeBlockState is shared the same way from CodeBlockControl.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TaskCanvas
{
	class TabsControlsHelper
	{
		/// <summary>
		/// Registers an attached bool that defaults to false, is inherited down the element tree,
		/// and triggers a new measure pass when it changes.
		/// </summary>
		public static DependencyProperty RegisterProperty( string name, System.Type owner_type )
		{
			FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata();
			metadata.DefaultValue = false;
			metadata.AffectsMeasure = true;
			metadata.Inherits = true;
			return DependencyProperty.RegisterAttached( name, typeof( bool ), owner_type, metadata);
		}

		/// <summary>
		/// Adds another owner to an existing property and overrides that owner's metadata so its
		/// instances inherit the value from ancestors.
		/// </summary>
		public static DependencyProperty AddPropertyOwner( DependencyProperty parent_property, System.Type additional_owner_type )
		{
			DependencyProperty new_property = parent_property.AddOwner( additional_owner_type );
			FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata();
			metadata.Inherits = true;
			new_property.OverrideMetadata( additional_owner_type, metadata );
			return new_property;
		}
	}


	public class Tab : TabItem
	{
		public static readonly DependencyProperty IsGroupFocusedProperty;
		public static readonly DependencyProperty IsTabSelectedProperty;
		public static readonly DependencyProperty CodeBlockStateProperty;

		/// <summary>
		/// The events carry no arguments; the owner learns only that the action was requested on
		/// this tab.
		/// </summary>
		public delegate void EventHandler();
		public event EventHandler Maximize;
		public event EventHandler Minimize;
		public event EventHandler Restore;
		public event EventHandler Close;
		public event EventHandler Activate;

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

		/// <summary>
		/// IsTabSelected is registered here. TabInternals and the name labels later add themselves
		/// as owners of this same property.
		/// </summary>
		static Tab()
		{
			IsGroupFocusedProperty = TabsControlsHelper.AddPropertyOwner( CanvasControl.IsGroupFocusedProperty, typeof( Tab ) );
			CodeBlockStateProperty = TabsControlsHelper.AddPropertyOwner( CodeBlockControl.CodeBlockStateProperty, typeof( Tab ) );
			IsTabSelectedProperty = TabsControlsHelper.RegisterProperty( "IsTabSelected", typeof( Tab ) );
		}
		
		public Tab( TabTitle title, string tooltip )
		{
			// The tab does not take keyboard focus; a left press raises Activate instead.
			Focusable = false;

			// The header parts are added in this order, which is the order they appear in the dock
			// panel.
			var internals = new TabInternals();
			Header = internals;

			tabFileName = new TabFileName( title.fileName, tooltip );
			internals.Children.Add( tabFileName );

			// The separator has text only when a method name exists. A null method name leaves
			// both the separator and method labels empty.
			var methodSeparatorString = (title.methodName != null ? " - " : null);
			tabMethodSeparator = new TabMethodSeparator( methodSeparatorString );
			internals.Children.Add( tabMethodSeparator );

			tabMethodName = new TabMethodName( title.methodName );
			internals.Children.Add( tabMethodName );

			tabCustomName = new TabCustomName( title.customName );
			internals.Children.Add( tabCustomName );

			MinimizeTabButton minimizeButton = new MinimizeTabButton();
			minimizeButton.Click += OnMinimizeClick;
			internals.Children.Add( minimizeButton );

			RestoreTabButton restoreButton = new RestoreTabButton();
			restoreButton.Click += OnRestoreClick;
			internals.Children.Add( restoreButton );

			MaximizeTabButton maximizeButton = new MaximizeTabButton();
			maximizeButton.Click += OnMaximizeClick;
			internals.Children.Add( maximizeButton );

			CloseTabButton closeButton = new CloseTabButton();
			closeButton.Click += OnCloseClick;
			internals.Children.Add( closeButton );
		}

		/// <summary>
		/// Blanks the file, separator and method parts so only the custom title shows. The labels
		/// stay in the panel with empty content.
		/// </summary>
		public void UpdateCustomTitle( string newTitle )
		{
			tabFileName.UpdateName( null );
			tabMethodSeparator.UpdateName( null );
			tabMethodName.UpdateName( null );
			tabCustomName.UpdateName( newTitle );
		}

		private void OnCloseClick( object sender, RoutedEventArgs args )
		{
			try
			{
				Close?.Invoke();
			}
			catch ( System.Exception ex )
			{
				ExceptionHandler.UnhandledException( ex );
			}
		}

		private void OnMinimizeClick( object sender, RoutedEventArgs args )
		{
			try
			{
				Minimize?.Invoke();
			}
			catch ( System.Exception ex )
			{
				ExceptionHandler.UnhandledException( ex );
			}
		}

		private void OnRestoreClick( object sender, RoutedEventArgs args )
		{
			try
			{
				Restore?.Invoke();
			}
			catch ( System.Exception ex )
			{
				ExceptionHandler.UnhandledException( ex );
			}
		}

		private void OnMaximizeClick( object sender, RoutedEventArgs args )
		{
			try
			{
				Maximize?.Invoke();
			}
			catch ( System.Exception ex )
			{
				ExceptionHandler.UnhandledException( ex );
			}
		}

		/// <summary>
		/// Base handling runs first. Only a left press raises Activate.
		/// </summary>
		protected override void OnMouseDown( MouseButtonEventArgs args )
		{
			base.OnMouseDown( args );
			try
			{
				if ( args.LeftButton == MouseButtonState.Pressed )
				{
					Activate?.Invoke();
				}
			}
			catch ( System.Exception ex )
			{
				ExceptionHandler.UnhandledException( ex );
			}
		}

		/// <summary>
		/// Releasing the middle button closes the tab, the same as the close button.
		/// </summary>
		protected override void OnMouseUp( MouseButtonEventArgs args )
		{
			base.OnMouseUp( args );
			try
			{
				if ( args.ChangedButton == MouseButton.Middle )
				{
					Close?.Invoke();
				}
			}
			catch ( System.Exception ex )
			{
				ExceptionHandler.UnhandledException( ex );
			}
		}

		/// <summary>
		/// Measures with unlimited width, so the header reports its full natural width instead of
		/// being squeezed. The height limit is passed through unchanged.
		/// </summary>
		protected override Size MeasureOverride( Size availableSize )
		{
			return base.MeasureOverride( new Size( double.PositiveInfinity, availableSize.Height ) );
		}

		TabFileName tabFileName;
		TabMethodName tabMethodName;
		TabCustomName tabCustomName;
		TabMethodSeparator tabMethodSeparator;
	}


	/// <summary>
	/// Dock panel hosting the header parts. It joins both inheritable properties so it receives the
	/// values set on the Tab or higher.
	/// </summary>
	public class TabInternals : DockPanel
	{
		public static readonly DependencyProperty IsGroupFocusedProperty;
		public static readonly DependencyProperty IsTabSelectedProperty;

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

		static TabInternals()
		{
			IsGroupFocusedProperty = TabsControlsHelper.AddPropertyOwner( CanvasControl.IsGroupFocusedProperty, typeof( TabInternals ) );
			IsTabSelectedProperty = TabsControlsHelper.AddPropertyOwner( Tab.IsTabSelectedProperty, typeof( TabInternals ) );
		}
	}


	public class TabName : Label
	{
		/// <summary>
		/// These fields are shared by all TabName subclasses and assigned in each subclass's static
		/// constructor. AddOwner returns the property it is called on, so every assignment stores
		/// the same two properties.
		/// </summary>
		public static DependencyProperty IsGroupFocusedProperty;
		public static DependencyProperty IsTabSelectedProperty;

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

		public TabName( string name )
		{
			SetName( name );
		}

		public void UpdateName( string newName )
		{
			SetName( newName );
		}

		/// <summary>
		/// Each underscore is doubled because a Label treats a single underscore as an access-key
		/// marker. For example, a_b displays as a_b instead of ab. A null name leaves the label
		/// empty.
		/// </summary>
		private void SetName( string name )
		{
			Content = name?.Replace( "_", "__" );
		}
	}


	public class TabFileName : TabName
	{
		/// <summary>
		/// Each subclass adds itself as an owner of both shared properties so its instances inherit
		/// them from the header panel.
		/// </summary>
		static TabFileName()
		{
			TabName.IsGroupFocusedProperty = TabsControlsHelper.AddPropertyOwner( CanvasControl.IsGroupFocusedProperty, typeof( TabFileName ) );
			TabName.IsTabSelectedProperty = TabsControlsHelper.AddPropertyOwner( Tab.IsTabSelectedProperty, typeof( TabFileName ) );
		}

		public TabFileName( string name, string tooltip ) : base ( name )
		{
			// Among the header labels, only the file-name part receives a tooltip.
			ToolTip = tooltip;
		}
	}


	public class TabMethodName : TabName
	{
		static TabMethodName()
		{
			TabName.IsGroupFocusedProperty = TabsControlsHelper.AddPropertyOwner( CanvasControl.IsGroupFocusedProperty, typeof( TabMethodName ) );
			TabName.IsTabSelectedProperty = TabsControlsHelper.AddPropertyOwner( Tab.IsTabSelectedProperty, typeof( TabMethodName ) );
		}

		public TabMethodName( string name ) : base ( name )
		{
		}
	}


	public class TabCustomName : TabName
	{
		static TabCustomName()
		{
			TabName.IsGroupFocusedProperty = TabsControlsHelper.AddPropertyOwner( CanvasControl.IsGroupFocusedProperty, typeof( TabCustomName ) );
			TabName.IsTabSelectedProperty = TabsControlsHelper.AddPropertyOwner( Tab.IsTabSelectedProperty, typeof( TabCustomName ) );
		}

		public TabCustomName( string name ) : base ( name )
		{
		}
	}


	public class TabMethodSeparator : TabName
	{
		static TabMethodSeparator()
		{
			TabName.IsGroupFocusedProperty = TabsControlsHelper.AddPropertyOwner( CanvasControl.IsGroupFocusedProperty, typeof( TabMethodSeparator ) );
			TabName.IsTabSelectedProperty = TabsControlsHelper.AddPropertyOwner( Tab.IsTabSelectedProperty, typeof( TabMethodSeparator ) );
		}

		public TabMethodSeparator( string name ) : base ( name )
		{
		}
	}
}
