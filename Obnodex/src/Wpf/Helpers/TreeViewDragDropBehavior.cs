/*
 * Turns a left-button press followed by a move past the system drag distance into a WPF drag of
 * the pressed item's data context. A drop then goes one of two ways: a file list goes to the
 * tree's DataContext, and an item goes to DropCommand together with the item it landed on. The
 * press stores the start point and the candidate item, the move uses them up, and the drop reads
 * the item back from the DataObject.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace Obnodex.Wpf.Helpers.TreeViewDragAndDrop
{
    /// <summary>
    /// Lets the user drag an IDraggableDroppable item of a tree onto another one: DropCommand then
    /// runs with (dragged, target). Files dropped on the tree go to its IFilesDrop DataContext.
    /// </summary>
    public class TreeViewDragDropBehavior : Behavior<TreeView>
    {
        public static readonly DependencyProperty DropCommandProperty =
            DependencyProperty.Register("DropCommand", typeof(ICommand), typeof(TreeViewDragDropBehavior));

        private Point _dragStart;
        /// <summary>
        /// Set on each press to the pressed item, or null when the press misses one; it is cleared
        /// before the drag starts, so one press starts at most one drag.
        /// </summary>
        private IDraggableDroppable _dragged;

        public ICommand DropCommand
        {
            get { return (ICommand)GetValue(DropCommandProperty); }
            set { SetValue(DropCommandProperty, value); }
        }

        protected override void OnAttached()
        {
            AssociatedObject.AllowDrop = true;
            AssociatedObject.PreviewMouseLeftButtonDown += AssociatedObject_PreviewMouseLeftButtonDown;
            AssociatedObject.PreviewMouseMove += AssociatedObject_PreviewMouseMove;
            AssociatedObject.Drop += AssociatedObject_Drop;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.PreviewMouseLeftButtonDown -= AssociatedObject_PreviewMouseLeftButtonDown;
            AssociatedObject.PreviewMouseMove -= AssociatedObject_PreviewMouseMove;
            AssociatedObject.Drop -= AssociatedObject_Drop;
        }

        private void AssociatedObject_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(AssociatedObject);
            _dragged = ItemOf(e.OriginalSource);
        }

        private void AssociatedObject_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragged == null || e.LeftButton != MouseButtonState.Pressed)
                return;

            Vector moved = e.GetPosition(AssociatedObject) - _dragStart;
            // The move is skipped only while both offsets stay under the system minimums: with a
            // minimum of 4, a move 5 pixels sideways starts the drag even with no vertical motion.
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            var dragged = _dragged;
            _dragged = null;
            // DoDragDrop blocks until the drop ends; the item is keyed by the interface type,
            // which Drop reads back with the same key.
            DragDrop.DoDragDrop(AssociatedObject, new DataObject(typeof(IDraggableDroppable), dragged), DragDropEffects.Move);
        }

        private void AssociatedObject_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                (AssociatedObject.DataContext as IFilesDrop)?.OnFilesDrop((string[])e.Data.GetData(DataFormats.FileDrop));
            }
            else if (e.Data.GetData(typeof(IDraggableDroppable)) is IDraggableDroppable dragged && ItemOf(e.OriginalSource) is IDraggableDroppable target)
            {
                // DropCommand receives the dragged item first and the target second; dropping an
                // item onto itself passes the same object twice.
                var draggedOnto = Tuple.Create<object, object>(dragged, target);
                if (DropCommand != null && DropCommand.CanExecute(draggedOnto))
                    DropCommand.Execute(draggedOnto);
            }
        }

        private static IDraggableDroppable ItemOf(object source)
        {
            // Elements inside an item's template inherit the item's DataContext, so a press on any
            // part of a row resolves to that row's item.
            return ((source as FrameworkElement)?.DataContext ?? (source as FrameworkContentElement)?.DataContext) as IDraggableDroppable;
        }
    }
}
