/*
 * Lets the user drag one code block's tab onto another code block's tab inside a panel, and
 * reports the pair through DragCompleted. A three-state machine driven by the panel's mouse events
 * goes from Idle to MouseLeftButtonDown when the button is pressed on a tab. It moves to Drag once
 * the pointer travels more than 8 units with the button held, and back to Idle on release or when
 * the button is found up. Only children that are CodeBlockControl count, tested against their
 * tab's bounds, and any rearranging is left to the DragCompleted handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TaskCanvas
{
    class TabsDnD
    {
        public delegate void DragCompletedEventHandler(TabItem source, TabItem target);
        public event DragCompletedEventHandler DragCompleted;

        enum Status
        {
            Idle,
            MouseLeftButtonDown,
            Drag,
        }

        Panel panel;
        Status status;
        Point mouseLeftButtonDownPoint;
        /// <summary>
        /// The tab pressed on, set at button down and kept until the next press; during a drag it
        /// holds mouse capture.
        /// </summary>
        TabItem movingTabItem;

        public TabsDnD(Panel panel)
        {
            this.panel = panel;

            status = Status.Idle;

            // Preview events for button down and up reach the panel before child controls can mark
            // the clicks handled.
            panel.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            panel.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
            panel.MouseMove += OnMouseMove;
        }

        void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            try
            {
                // A drag still active at a new press is ended first, so capture is released before
                // the new press is tracked.
                if (status == Status.Drag)
                    EndDrag();

                TabItem item = FindTabItemUnderMouse(args);

                if (item != null)
                {
                    status = Status.MouseLeftButtonDown;
                    mouseLeftButtonDownPoint = args.GetPosition(panel);

                    movingTabItem = item;
                }
                else
                    status = Status.Idle;
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        void OnMouseMove(object sender, MouseEventArgs args)
        {
            try
            {
                if (status == Status.MouseLeftButtonDown)
                {
                    if (args.LeftButton == MouseButtonState.Pressed)
                    {
                        // The 8-unit threshold keeps a plain click from starting a drag: moving
                        // from (10,10) to (15,15) is about 7.1 and stays a click, while (16,16) is
                        // about 8.5 and starts the drag.
                        if ((args.GetPosition(panel) - mouseLeftButtonDownPoint).Length > 8)
                        {
                            // Capture on the tab keeps moves and the release coming even outside
                            // the panel, and they bubble up to the panel's handlers.
                            movingTabItem.CaptureMouse();
                            status = Status.Drag;
                        }
                    }
                    else
                        status = Status.Idle;
                }

                if (status == Status.Drag)
                {
                    if (args.LeftButton == MouseButtonState.Pressed)
                    {
                        // The cursor shows whether the point is over any tab, including the source
                        // tab itself, where a drop raises nothing.
                        panel.Cursor = FindTabItemUnderMouse(args) != null ? Cursors.UpArrow : Cursors.No;
                    }
                    else
                        EndDrag();
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs args)
        {
            try
            {
                if (status == Status.Drag)
                {
                    // Capture is released before hit-testing, and the target is taken at the
                    // release point; a drop outside any tab or on the source tab raises nothing.
                    EndDrag();

                    var target = FindTabItemUnderMouse(args);
                    if (target != null && movingTabItem != target)
                    {
                        if (DragCompleted != null)
                            DragCompleted(movingTabItem, target);
                    }
                }
                else
                    status = Status.Idle;
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        void EndDrag()
        {
            movingTabItem.ReleaseMouseCapture();
            status = Status.Idle;
            panel.Cursor = Cursors.Arrow;
        }

        TabItem FindTabItemUnderMouse(MouseEventArgs args)
        {
            // Children are checked in order and the first hit wins, so when tabs overlap, the
            // earlier child is chosen.
            foreach (UIElement child in panel.Children)
            {
                if (child is CodeBlockControl)
                {
                    TabItem target = (child as CodeBlockControl).GetTabControl();
                    if (IsMouseOver(target, args))
                        return target;
                }
            }

            return null;
        }

        static bool IsMouseOver(FrameworkElement control, MouseEventArgs e)
        {
            Point p = e.GetPosition(control);

            // Right and bottom edges are excluded: a tab 100 wide accepts X from 0 up to, but not
            // including, 100.
            return p.X >= 0 && p.X < control.ActualWidth && p.Y >= 0 && p.Y < control.ActualHeight;
        }
    }
}
