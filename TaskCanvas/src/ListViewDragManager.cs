/*
 * Adds drag-to-reorder to a ListView. A left press records the row under the mouse. Moving past
 * the system drag distance while that row is selected starts a move drag, and dropping on a row
 * records that row as the target. When the drag ends with Move onto a different row, OnDragDrop is
 * raised with the source and target indices. The list is not changed here, so the subscriber must
 * move the item itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TaskCanvas
{
	internal class ListViewDragManager
	{
		private ListView listView;
		/// <summary>
		/// Pressed row index. It is -1 when the press missed every row and after each drag ends.
		/// The drop checks refuse Move while it is -1.
		/// </summary>
		private int clickedIndex;
		private int targetIndex;
		private Point lastMouseDown;
		private double cxdrag;
		private double cydrag;

		public ListViewDragManager( ListView listView_ )
		{
			listView = listView_;

			// Falls back to 4 when the system reports zero or less, so a tiny jitter does not
			// start a drag.
			cxdrag = SystemParameters.MinimumHorizontalDragDistance > 0
				? SystemParameters.MinimumHorizontalDragDistance
				: 4;

			cydrag = SystemParameters.MinimumVerticalDragDistance > 0
				? SystemParameters.MinimumVerticalDragDistance
				: 4;

			listView.AllowDrop = true;
			listView.MouseMove += OnMouseMove;
			listView.DragEnter += OnCheckDropTarget;
			listView.DragLeave += OnCheckDropTarget;
			listView.DragOver += OnCheckDropTarget;
			listView.Drop += OnDrop;
			listView.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;

			clickedIndex = -1;
			targetIndex = -1;
		}

		public event DragDropHandler OnDragDrop;

		private void OnPreviewMouseLeftButtonDown( object sender, MouseButtonEventArgs e )
		{
			clickedIndex = -1;
			targetIndex = -1;

			// Finds the generated row container under the mouse. If containers are not generated
			// yet, no row is recorded and clickedIndex stays -1.
			for ( var i = 0; i < listView.Items.Count; ++i )
			{
				ListViewItem lvi = GetListViewItem( i );
				if ( lvi != null && lvi.IsMouseOver )
				{
					clickedIndex = i;
					lastMouseDown = e.GetPosition( listView );
					return;
				}
			}
		}

		private void OnMouseMove( object sender, MouseEventArgs e )
		{
			// The pressed row must also be the selected one. DoDragDrop drags SelectedItem, so
			// this keeps the dragged item and clickedIndex in agreement.
			if ( e.LeftButton == MouseButtonState.Pressed &&
				clickedIndex >= 0 &&
				listView.SelectedIndex == clickedIndex )
			{
				Point currentPosition = e.GetPosition( listView );
				// Example: with a distance of 4, moving from (10,10) to (13,15) starts a drag,
				// because the vertical change of 5 exceeds 4.
				if ( Math.Abs( currentPosition.X - lastMouseDown.X ) > cxdrag ||
					Math.Abs( currentPosition.Y - lastMouseDown.Y ) > cydrag )
				{
					// Reset before the blocking DoDragDrop call, during which OnDrop may set it,
					// so an old value cannot be mistaken for this drop.
					targetIndex = -1;

					if ( DragDrop.DoDragDrop( listView, listView.SelectedItem, DragDropEffects.Move ) == DragDropEffects.Move &&
						targetIndex >= 0 &&
						clickedIndex != targetIndex )
					{
						OnDragDrop?.Invoke( clickedIndex, targetIndex );
					}

					clickedIndex = -1;
					targetIndex = -1;
				}
			}
		}

		private void OnCheckDropTarget( object sender, DragEventArgs e )
		{
			// Move is offered only while a press is recorded and the pointer is over a row of this
			// list.
			e.Effects = ( clickedIndex >= 0 && FindListViewItem( e.OriginalSource as UIElement ) != null )
				? DragDropEffects.Move
				: DragDropEffects.None;
			e.Handled = true;
		}

		private void OnDrop( object sender, DragEventArgs e )
		{
			bool target = false;
			// The drop row is located by walking up from the element hit, then its index is found
			// by comparing containers.
			ListViewItem lvi = FindListViewItem( e.OriginalSource as UIElement );
			if ( clickedIndex >= 0 && lvi != null )
			{
				for ( var i = 0; i < listView.Items.Count; ++i )
				{
					if ( GetListViewItem( i ) == lvi )
					{
						targetIndex = i;
						target = true;
						break;
					}
				}
			}

			e.Effects = target
				? DragDropEffects.Move
				: DragDropEffects.None;
			e.Handled = true;
		}

		private ListViewItem GetListViewItem( int index )
		{
			// Returns null unless the generator reports its containers as generated.
			if ( listView.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated )
				return null;

			return listView.ItemContainerGenerator.ContainerFromIndex( index ) as ListViewItem;
		}

		private ListViewItem FindListViewItem( UIElement element )
		{
			// Walks up the visual tree, because the event's original source can be a child element
			// inside the row.
			for ( ; element != null; element = VisualTreeHelper.GetParent( element ) as UIElement )
			{
				ListViewItem lvi = element as ListViewItem;
				if ( lvi != null )
				{
					return lvi;
				}
			}

			return null;
		}
	}
}
