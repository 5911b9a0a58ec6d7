using Microsoft.Xaml.Behaviors;
using Obnodex.WellAssignments.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Obnodex.WellAssignments.Helpers
{
    /// <summary>
    /// Mouse handling for the plates area: Shift+wheel scrolls sideways, Ctrl+wheel zooms, a click
    /// on empty space clears the selection, and a drag draws a box that selects the wells it
    /// touches.
    /// </summary>
    public class WellAssignmentsMouseBehaviors : Behavior<FrameworkElement>
    {
        #region Variables
        /// <summary>
        /// Static, so every instance of this behaviour shares it. It is looked up on the first
        /// press of a drag and reset to null when OnPreviewMouseUp ends the drag.
        /// </summary>
        public static Canvas MouseDragCanvas { get; private set; }
        private int _leftMouseDownTimeStamp;
        private int _leftMouseUpTimeStamp;
        /// <summary>
        /// Set by a left press that does not start on a Rectangle. Cleared on left release or on a
        /// move with the button up.
        /// </summary>
        private bool _leftMouseDrag = false;
        #endregion

        #region PrivateProperties
        /// <summary>
        /// Canvas coordinates of the press; the box keeps this corner fixed while dragging.
        /// </summary>
        private Point _startPoint;
        private Rectangle _rectangleHighlight;
        #endregion

        #region Code
        /// <summary>
        /// Hook up the handlers once loaded.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            // Preview events tunnel down from this element, so these handlers run before child
            // elements see the mouse.
            AssociatedObject.PreviewMouseWheel += new MouseWheelEventHandler(OnMouseMouseWheel);
            AssociatedObject.PreviewMouseUp += new MouseButtonEventHandler(OnMouseClick);
            AssociatedObject.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(OnPreviewMouseUp);
            AssociatedObject.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(OnPreviewMouseLeftButtonDown);
            AssociatedObject.PreviewMouseMove += new MouseEventHandler(OnMouseMove);
            AssociatedObject.MouseLeave += new MouseEventHandler(OnMouseLeave);
        }

        /// <summary>
        /// Remove the handlers.
        /// </summary>
        protected override void OnDetaching()
        {
            // New delegate instances still unhook, because delegates compare equal by target and
            // method.
            AssociatedObject.PreviewMouseWheel -= new MouseWheelEventHandler(OnMouseMouseWheel);
            AssociatedObject.PreviewMouseUp -= new MouseButtonEventHandler(OnMouseClick);
            AssociatedObject.PreviewMouseLeftButtonUp -= new MouseButtonEventHandler(OnPreviewMouseUp);
            AssociatedObject.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(OnPreviewMouseLeftButtonDown);
            AssociatedObject.PreviewMouseMove -= new MouseEventHandler(OnMouseMove);
            AssociatedObject.MouseLeave -= new MouseEventHandler(OnMouseLeave);
            base.OnDetaching();
        }

        /// <summary>
        /// This is called when the mouse wheel is moved.
        /// Shift scrolls the plates horizontally, control zooms the plates.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMouseMouseWheel(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement fE)
            {
                // This behaviour may be attached to several elements; only the scroll viewer with
                // this name scrolls or zooms.
                if (fE.Name == "PlatesViewScrollViewer")
                {
                    ScrollViewer sv = sender as ScrollViewer;
                    MouseWheelEventArgs w = e as MouseWheelEventArgs;
                    if (sv != null)
                    {
                        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                        {
                            // A positive delta moves right by 40 units per wheel event. Negative
                            // and zero deltas move left.
                            if (w.Delta > 0)
                            {
                                sv.ScrollToHorizontalOffset(sv.HorizontalOffset + 40);
                            }
                            else
                            {
                                sv.ScrollToHorizontalOffset(sv.HorizontalOffset - 40);
                            }
                            // Handled stops the ScrollViewer's own vertical scroll for this event.
                            e.Handled = true;
                        }
                        else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                        {
                            #region Ctrl+MouseWheel - Zoom
                            // The scroll viewer's DataContext must be a WellAssignmentsViewModel.
                            // The raw delta is passed on, commonly ±120 per notch.
                            WellAssignmentsViewModel vm = sv.DataContext as WellAssignmentsViewModel;
                            System.Diagnostics.Trace.WriteLine("MouseWheel Control Modified - Zoom");
                            vm.MouseWheelZoomCommand.Execute(w.Delta);
                            e.Handled = true;
                            #endregion
                        }
                        else
                        {
                            // Left unhandled, so the ScrollViewer scrolls vertically as normal.
                            System.Diagnostics.Trace.WriteLine("MouseWheel - Vertical Scroll");
                        }
                    }
                }
                else
                {
                    // Over the data grids the wheel is only traced and their own scrolling
                    // proceeds.
                    if (fE.Name == "EditableDataGrid" || fE.Name == "PlateAssignmentGroupsDataGrid")
                    {
                        System.Diagnostics.Trace.WriteLine("SCrolling Over EditableDataGrid");
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("We SHouldn't be reaching this point in mousewheel event");
                    }
                }
            }
        }

        /// <summary>
        /// A left mouse click on the plates area clears the highlighted wells,
        /// unless ctrl or shift is pressed while clicking the scrollviewer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMouseClick(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement fERight)
            {
                // Only the plates scroll viewer reacts to a click; all other senders return at
                // once.
                if (fERight.Name == "PlatesViewScrollViewer")
                {
                    fERight.Focus();
                }
                else
                {
                    return;
                }
            }

            MouseButtonEventArgs args = e as MouseButtonEventArgs;

            // Only the left button clears; right and middle clicks pass through.
            if (args.ChangedButton == MouseButton.Left)
            {

                FrameworkElement _source = args.OriginalSource as FrameworkElement;

                if (_source != null)
                {

                    // Only elements whose DataContext is the WellAssignmentsViewModel itself act
                    // here. Elements bound to a well or plate fall through.
                    WellAssignmentsViewModel vm = _source.DataContext as WellAssignmentsViewModel;

                    //if we clicked on the well plate control which is a scrollviewer
                    if (_source.GetType() == typeof(ScrollViewer))
                    {
                        #region Left Mouse Down Clear Highlighted items
                        // With Shift or Ctrl held, an empty-area click is left alone so the
                        // existing selection survives. A null argument is the clear request.
                        if (vm != null)
                        {
                            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift) &&
                                !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
                            {
                                e.Handled = true;
                                //Get the binding to the LeftButtonDownCommand using the DataContext of the ScrollViewerObject
                                vm.LeftButtonDownCommand.Execute(null);
                            }
                        }
                        #endregion
                    }
                    else if (_source.GetType() == typeof(System.Windows.Controls.Grid))
                    {
                        #region Left Mouse Down Clear Highlighted items on ClickeD PlateDetails
                        // On a Grid, the click clears the selection whatever modifiers are held.
                        if (vm != null)
                        {
                            e.Handled = true;
                            //Get the binding to the LeftButtonDownCommand using the DataContext of the ScrollViewerObject
                            vm.LeftButtonDownCommand.Execute(null);
                        }
                        #endregion
                    }
                }
            }
        }

        /// <summary>
        /// Capture the current LeftMouseDown location so we can use it in OnMouseMove and OnMouseUp events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fE)
            {
                if (fE.Name == "PlatesViewScrollViewer")
                {
                    fE.Focus();
                }
                else
                {
                    return;
                }
            }

            // Recorded on every accepted press, including presses that start no drag.
            _leftMouseDownTimeStamp = e.Timestamp;

            //Check that the originaSource is not a well and if its not then track the mouse down start position.
            FrameworkElement _source = e.OriginalSource as FrameworkElement;

            if (_source != null)
            {
                // A press whose original source is a Rectangle starts no drag box.
                if (_source.GetType() == typeof(Rectangle))
                {
                    return;
                }
            }

            if (e.ButtonState == MouseButtonState.Pressed && e.ChangedButton == MouseButton.Left)
            {
                _leftMouseDrag = true;
            }
            else
            {
                _leftMouseDrag = false;
            }

            if (!_leftMouseDrag)
                return;

            //Find and assign MouseDragCanvas etc and add it to the canvas
            if (MouseDragCanvas == null)
            {
                // Looked up by name below the nearest parent Grid. The code after this assumes it
                // is found.
                MouseDragCanvas = ((DependencyObject)sender).FindParent<Grid>().FindControl<Canvas>(typeof(Canvas), "MouseDragCanvas");
            }

            // Taken relative to the canvas so it matches the coordinates OnMouseMove and
            // HighlightedItems use.
            _startPoint = e.MouseDevice.GetPosition(MouseDragCanvas);

            // Not hit-testable, so the box never becomes the OriginalSource of later mouse events.
            _rectangleHighlight = new Rectangle()
            {
                Fill = new SolidColorBrush(Colors.LightBlue),
                Stroke = Brushes.CadetBlue,
                StrokeThickness = 1,
                Opacity = 0.65,
                IsHitTestVisible = false,
            };

            MouseDragCanvas.Children.Add(_rectangleHighlight);

        }

        /// <summary>
        /// Ends the drag on left mouse up, selects the wells covered by the
        /// highlight rectangle and removes the rectangle from the canvas.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Cleared before the grid check, so a release over ExtendedDataGrid still ends the
            // drag state.
            if (e.ChangedButton == MouseButton.Left)
            {
                _leftMouseDrag = false;
            }

            // A release whose sender is ExtendedDataGrid leaves the canvas and its box untouched.
            if (sender is ExtendedDataGrid)
            {
                return;
            }

            //This is the entire canvas that we added the rectagle to that we use as our highlight tool
            if (MouseDragCanvas != null)
            {
                // Selection runs before the box is removed, because it reads the box's position
                // and size.
                HighlightedItems(sender, e);

                if (MouseDragCanvas.Children != null)
                {
                    //Removed the rectangle after use
                    MouseDragCanvas.Children.Clear();

                    // Reset so the next press looks the canvas up again.
                    MouseDragCanvas = null;
                }
            }
        }

        /// <summary>
        /// Track the mouse drag at the current position and update the rectangle accordingly with the startPoint being 
        /// the point when the leftmousedown was captured.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_leftMouseDrag)
                return;

            //If the mouse button has been released then we want to stop the rectancle as well.
            if (e.LeftButton == MouseButtonState.Released)
            {
                // Handles a drag whose release never reached OnPreviewMouseUp: the first move with
                // the button up selects and removes the box. MouseDragCanvas stays set on this
                // path.
                _leftMouseDrag = false;

                if (MouseDragCanvas != null)
                {
                    HighlightedItems(sender, e);
                    //Removed the rectangle after use
                    if (MouseDragCanvas.Children != null)
                    {
                        MouseDragCanvas.Children.Clear();
                        return;
                    }
                }
            }

            if (MouseDragCanvas != null)
            {
                Point pMouse = e.MouseDevice.GetPosition(MouseDragCanvas);

                // Left and top take the smaller coordinate and the sizes take absolute
                // differences, so dragging up or left still gives a valid box. Start (100,50),
                // mouse (60,80) gives left 60, top 50, width 40, height 30.
                _rectangleHighlight.SetValue(Canvas.LeftProperty, Math.Min(pMouse.X, _startPoint.X));
                _rectangleHighlight.SetValue(Canvas.TopProperty, Math.Min(pMouse.Y, _startPoint.Y));
                _rectangleHighlight.Width = Math.Abs(pMouse.X - _startPoint.X);
                _rectangleHighlight.Height = Math.Abs(pMouse.Y - _startPoint.Y);
            }
        }

        /// <summary>
        /// Nothing is done when the mouse leaves the control.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void HighlightedItems(object sender, MouseEventArgs e)
        {
            // No box means no drag was started, so there is nothing to select.
            if (_rectangleHighlight == null) return;

            //Last Rect Point
            Point recTopLeft = _rectangleHighlight.TranslatePoint(new Point(), MouseDragCanvas);

            // The box's top-left must lie strictly inside the canvas. A box starting at X or Y of
            // 0 selects nothing and leaves the event unhandled.
            if (recTopLeft.X > 0 && recTopLeft.Y > 0)
            {
                e.Handled = true;

                // The corners use ActualWidth and ActualHeight, the size from the last layout
                // pass.
                Point _pointTopLeft, _pointTopRight = new Point(), _pointBottomLeft = new Point(), _pointBottomRight = new Point();

                _pointTopLeft = recTopLeft;

                _pointTopRight.X = _pointTopLeft.X + _rectangleHighlight.ActualWidth;
                _pointTopRight.Y = _pointTopLeft.Y;

                _pointBottomLeft.X = _pointTopLeft.X;
                _pointBottomLeft.Y = _pointTopLeft.Y + _rectangleHighlight.ActualHeight;

                _pointBottomRight.X = _pointTopRight.X;
                _pointBottomRight.Y = _pointBottomLeft.Y;

                ScrollViewer scroll = sender as ScrollViewer;

                if (scroll != null)
                {
                    if (scroll.Name == "PlatesViewScrollViewer")
                    {

                        // Content must be an ItemsControl whose LayoutTransform is a
                        // ScaleTransform. Its scale is the current zoom.
                        ItemsControl c = scroll.Content as ItemsControl;
                        ScaleTransform layoutTransformCX = c.LayoutTransform as ScaleTransform;

                        double currentZoom = layoutTransformCX.ScaleX;
                        double currentZoomY = layoutTransformCX.ScaleY;

                        #region Visual Tree aquisition
                        //Each plate is ItemControl.itemsource{collection of WellViewModels}
                        //THe WellsControlTemplate has InsideGrid in it with x{num of wells} with a
                        //"WellGridInside + _wellIndex" name which we will use to find the
                        //the Ellipse in and use for our userActionsWellTrackingMatrix {collection of WellViewModels}

                        List<Ellipse> ellipses = new List<Ellipse>();

                        //DataTemplate
                        int num = c.Items.Count;

                        for (int i = 0; i < num; i++)
                        {
                            // Each plate container is searched for Ellipses whose name contains
                            // "Ellipse". Only those ellipses can be selected.
                            var currentElipses = c.ItemContainerGenerator.ContainerFromIndex(i).FindVisualChildren<Ellipse>().Where(c => { return (c.Name.Contains("Ellipse")); });
                            ellipses.AddRange(currentElipses);
                        }

                        #endregion Visual Tree aquisition

                        List<WellViewModel> SelectedWells = new List<WellViewModel>();

                        foreach (Ellipse e1 in ellipses)
                        {
                            // TranslatePoint already includes the zoom, but Width and Height do
                            // not, so they are scaled here. Width 20 at zoom 1.5 gives 30, and the
                            // centre sits 15 in from the top-left.
                            Point p1 = e1.TranslatePoint(new Point(), MouseDragCanvas);

                            double width = e1.Width * (currentZoom);
                            double height = e1.Height * (currentZoomY);

                            p1.Offset(width / 2, height / 2);

                            List<Point> points = new List<Point>();

                            // 13 rim points from 0° to 360° in 30° steps; 360° repeats 0°. The
                            // radius uses the width only, so each well is treated as a circle.
                            for (int i = 0; i <= 360; i += 30)
                            {
                                Point pointAdd = PointOfEllipse(p1, (width / 2), i);
                                points.Add(pointAdd);
                            }

                            // One rim point inside the box is enough; the box need not reach the
                            // well's centre.
                            if (PointInRectangle(recTopLeft, _pointTopRight, _pointBottomLeft, _pointBottomRight, points))
                            {
                                // The Ellipse's Tag must be a WellViewModel, or this cast throws.
                                SelectedWells.Add((WellViewModel)e1.Tag);
                            }
                        }

                        // A box that touches no wells runs no command, so the current selection is
                        // kept.
                        if (SelectedWells.Count > 0)
                        {
                            SelectWells(scroll, SelectedWells);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Bounds come from the four corners and are inclusive. The test is true as soon as any
        /// point lies on or inside them.
        /// </summary>
        private bool PointInRectangle(Point x1, Point x2, Point y1, Point y2, List<Point> m)
        {
            double xmax = Math.Min(Math.Min(x1.X, x2.X), Math.Min(y1.X, y2.X));
            double xmin = Math.Max(Math.Max(x1.X, x2.X), Math.Max(y1.X, y2.X));
            double ymin = Math.Min(Math.Min(x1.Y, x2.Y), Math.Min(y1.Y, y2.Y));
            double ymax = Math.Max(Math.Max(x1.Y, x2.Y), Math.Max(y1.Y, y2.Y));

            // compare the min and max covered area to see if the point is inside that area
            foreach (Point p in m)
            {
                if (p.X >= xmax && p.X <= xmin && p.Y >= ymin && p.Y <= ymax)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sin gives X and Cos gives Y, so 0° is directly below the centre on screen. The order of
        /// points does not matter, because every point is tested.
        /// </summary>
        private Point PointOfEllipse(Point center, double radius, double angleDegrees)
        {
            var phi = angleDegrees * (Math.PI / 180);
            return new Point(
                center.X + (radius * Math.Sin(phi)),
                center.Y + (radius * Math.Cos(phi))
            );
        }

        /// <summary>
        /// Same modifier precedence as a single click: Shift, then Ctrl, then plain. Each command
        /// receives the list of wells.
        /// </summary>
        private void SelectWells(ScrollViewer dO, List<WellViewModel> SelectedWells)
        {
            WellAssignmentsViewModel vm = dO.DataContext as WellAssignmentsViewModel;

            if (vm != null)
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    vm.ShiftModifiedLeftButtonDownCommand.Execute(SelectedWells);
                    return;
                }

                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    vm.ControlModifiedLeftButtonDownCommand.Execute(SelectedWells);
                    return;
                }

                vm.LeftButtonDownCommand.Execute(SelectedWells);
            }
        }
        #endregion
    }
}
