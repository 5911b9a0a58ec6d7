/*
 * Hosts a collection of run view models inside the Grid named PART_DynamicGrid from the control
 * template, giving each added item its own collapsed ContentPresenter. When ContentViews is set,
 * the control subscribes to the collection's change and item-property events and adds a fixed pool
 * of collapsed GridSplitters. Add and Remove notifications then create or delete presenters, and
 * IsVisible changes decide which ones show. With MultiView off, showing an item collapses every
 * other presenter; with it on, the visible items are placed in order in alternating rows or
 * columns with splitters between them. Every lookup rebuilds an element name from the item's type
 * name and an id kept per RunName in _runsId, so an item's presenter must already exist before its
 * visibility change or removal is handled.
 */
using Obnodex.Core.DataClasses;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obnodex.Wpf.Controls
{
    public class DynamicGridControl : Control
    {
        /// <summary>
        /// Sets the size of the splitter pool: the loops run over odd i below 2*4-1 = 7, so they
        /// create and use splitters 1, 3 and 5, enough to sit between four views.
        /// </summary>
        int _maxViews = 4;
        /// <summary>
        /// Only the RunName handler reads this. It looks this many minus one places ahead of the
        /// renamed item, so with 5 it reads the item four places later.
        /// </summary>
        int _numberOfChildrenViews = 5;
        private Grid _dynamicGrid;
        /// <summary>
        /// Set on each Orientation change and written to the trace; the layout methods read the
        /// Orientation property instead.
        /// </summary>
        private Orientation _orientation;

        /// <summary>
        /// Maps each RunName to a 32-hex-digit id from GenerateID. Presenter names embed the id
        /// rather than the run name, so a renamed run keeps its presenters as long as the id moves
        /// to the new key. The entry is dropped only when no item with that RunName remains.
        /// </summary>
        private Dictionary<string, string> _runsId = new Dictionary<string, string>();

        static DynamicGridControl()
		{
				// The default is null, so no events are hooked and no splitters exist until a
				// collection is bound.
				SetContentViewsProperty = DependencyProperty.Register("ContentViews", typeof(FullyObservableCollection<RunViewModelBase>), typeof(DynamicGridControl), new PropertyMetadata(null, OnContentViewsChanged));
				// Vertical stacks views in rows and Horizontal in columns. MultiView starts off,
				// which gives single-view behaviour.
				SetOrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(DynamicGridControl), new PropertyMetadata(Orientation.Vertical, OnOrientationChanged));
    		SetMultiViewProperty = DependencyProperty.Register("MultiView", typeof(Boolean), typeof(DynamicGridControl), new PropertyMetadata(false, OnMultiViewChanged));
				// Makes WPF look up the default style by this type, and that style supplies the
				// template carrying PART_DynamicGrid.
				DefaultStyleKeyProperty.OverrideMetadata(typeof(DynamicGridControl), new FrameworkPropertyMetadata(typeof(DynamicGridControl)));
		}

        public override void OnApplyTemplate()
        {
            var template = this.Template;
            // The cast leaves _dynamicGrid null if the template has no element of that name or the
            // element is not a Grid. Every other method dereferences this field, so the template
            // must supply this part.
            _dynamicGrid = template.FindName("PART_DynamicGrid", this) as Grid;
            base.OnApplyTemplate();
        }

        #region ContentViews

        public static readonly DependencyProperty SetContentViewsProperty;
        /// <summary>
        /// Setting a new collection moves the event subscriptions to it. Items already in it get no
        /// presenters, because presenters are only created from Add notifications.
        /// </summary>
        public FullyObservableCollection<RunViewModelBase> ContentViews
        {
            get => (FullyObservableCollection<RunViewModelBase>)GetValue(SetContentViewsProperty);
            set => SetValue(SetContentViewsProperty, value);
        }

        private static void OnContentViewsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is DynamicGridControl dynamicGrid))
                return;

            if (e.OldValue is FullyObservableCollection<RunViewModelBase> oldValue)
            {
                // Unhooking the old collection keeps its later changes from reaching this control
                // once it has been replaced.
                oldValue.CollectionChanged -= dynamicGrid.OnCollectionChanged;
                oldValue.ItemPropertyChanged -= dynamicGrid.OnItemPropertyChanged;
            }
            if (e.NewValue is FullyObservableCollection<RunViewModelBase> newValue)
            {
                newValue.CollectionChanged += dynamicGrid.OnCollectionChanged;
                newValue.ItemPropertyChanged += dynamicGrid.OnItemPropertyChanged;
            }

            // Runs after the subscriptions are moved, including when the new value is null; in
            // that case the instance handler does nothing.
            dynamicGrid.OnContentViewsChanged(e);
        }

        private void OnContentViewsChanged(DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is null))
            {
                System.Diagnostics.Trace.WriteLine("Handle Case Where ContentViews Collection reset to new context");
                // Bound before the window shows: the template must give the grid first.
                ApplyTemplate();
                var dynamicGrid = _dynamicGrid;

                // i takes 1, 3 and 5, the odd row or column indices between content slots 0, 2, 4
                // and 6. Each pass adds one splitter of each kind, with i in its name so the
                // layout code can find splitter z by name.
                for (int i = 1; i < (_maxViews * 2) - 1; i += 2)
                {
                    // Fixed width with stretch alignment. Only the horizontal-orientation layout
                    // shows these, placing them in odd columns.
                    GridSplitter horizontalGridSplitter = new GridSplitter
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        ResizeBehavior = GridResizeBehavior.BasedOnAlignment,
                        Width = 5,
                        Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#003366"),
                        Margin = new Thickness(0),
                        BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#003366"),
                        BorderThickness = new Thickness(1),
                        Name = "horizontalGridSplitter" + i,
                        Visibility = Visibility.Collapsed
                    };

                    // Fixed height and stretched across; PreviousAndNext makes a drag resize the
                    // rows on either side. Only the vertical-orientation layout shows these,
                    // placing them in odd rows.
                    GridSplitter verticalGridSplitter = new GridSplitter
                    {
                        VerticalAlignment = VerticalAlignment.Bottom,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                        Height = 5,
                        Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#003366"),
                        Margin = new Thickness(0),
                        BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#003366"),
                        BorderThickness = new Thickness(1),
                        Name = "verticalGridSplitter" + i,
                        Visibility = Visibility.Collapsed
                    };

                    // Both start collapsed. ResetGrid and ClearGridAndMakeSplittersCollapsed
                    // collapse them again, and the layout code shows only the ones needed.
                    dynamicGrid.Children.Add(horizontalGridSplitter);
                    dynamicGrid.Children.Add(verticalGridSplitter);

                }
            }
        }

        /// <summary>
        /// Only the first entry of NewItems or OldItems is acted on, so each Add or Remove
        /// notification is handled as a single item. Replace and Reset leave the grid unchanged.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Deferred query that is only enumerated at the Remove case's ToList. It therefore
            // sees the collection after the removal, which is how it tells whether any other item
            // still has the removed RunName.
            IEnumerable<string> guids = ContentViews.Select(cv => cv.RunName).Distinct();
            var dynamicGrid = _dynamicGrid;

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewItems is null)
                        break;
                    // Adding only creates a collapsed presenter. It appears when the item's
                    // IsVisible changes or when a multi-view relayout finds the item visible.
                    RunViewModelBase newItem = e.NewItems[0] as RunViewModelBase;
                    AddElementToGridChildren(newItem);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    if (e.OldItems is null)
                        break;
                    RunViewModelBase oldItem = e.OldItems[0] as RunViewModelBase;
                    // Must run before the _runsId entry is pruned below, because it needs the id
                    // to rebuild the presenter name.
                    RemoveElementFromGrid(oldItem);
                    // In multi view, the remaining visible views are placed again so that no empty
                    // slot is left. With none visible, the definitions are cleared and the
                    // splitters collapsed.
                    if (MultiView)
                    {
                        if (ContentViews.Count(cv => cv.IsVisible) > 0)
                        {
                            RefreshMultiViewElements();
                        }
                        else
                        {
                            ClearGridAndMakeSplittersCollapsed();
                        }

                    }
                    // Example: removing one of two items named R leaves R in the list, so the id
                    // stays for the other. Removing the last R drops the key, and a later item
                    // named R gets a fresh id.
                    if (guids.ToList().IndexOf(oldItem.RunName) < 0) // no longer keep the id
                    {
                        _runsId.Remove(oldItem.RunName);
                    }

                    break;
                case NotifyCollectionChangedAction.Replace:
                    break;
                case NotifyCollectionChangedAction.Move:
                    // In multi view, grid positions follow collection order, so a move needs a
                    // relayout only when a moved item is visible. In single view the shown
                    // presenter does not depend on order.
                    if (e.OldItems != null && e.NewItems != null)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("Moving Content {0} to {1}", e.OldStartingIndex, e.NewStartingIndex));
                        if (MultiView)
                        {
                            RunViewModelBase oldElement = e.OldItems[0] as RunViewModelBase;
                            RunViewModelBase newElement = e.NewItems[0] as RunViewModelBase;
                            if (oldElement.IsVisible || newElement.IsVisible)
                            {
                                RefreshMultiViewElements();
                            }
                        }
                    }

                    break;
                case NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reacts to two item properties: IsVisible decides which presenters show, and RunName
        /// keeps _runsId keyed by the current name.
        /// </summary>
        private void OnItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsVisible")
            {
                FullyObservableCollection<RunViewModelBase> content = sender as FullyObservableCollection<RunViewModelBase>;
                // CollectionIndex is the position, in the sender collection, of the item that
                // raised the change.
                RunViewModelBase changingElement = content[e.CollectionIndex];
                if (MultiView)
                {
                    if (changingElement.IsVisible)
                    {
                        // Finds another visible view of the same run, if there is one. In multi
                        // view only one view per run stays shown, so that view is swapped out for
                        // the new one.
                        RunViewModelBase currentOtherViewForSameRun = content.Where(c => c.RunName == changingElement.RunName).FirstOrDefault(v => v.IsVisible == true && v != changingElement);

                        // Called while the other view still reports IsVisible true.
                        // MultiViewElementVisibltyHandler takes it out of its own visible list, so
                        // it gets no slot.
                        ModifyGrid(changingElement, currentOtherViewForSameRun);

                        if (currentOtherViewForSameRun != null)
                        {
                            // Clearing the flag raises this handler again for that item. In that
                            // nested call the newly shown view of the same run is still visible,
                            // so the count below is 1 and no second layout runs.
                            currentOtherViewForSameRun.IsVisible = false;
                        }
                    }
                    else
                    {
                        // Lays out again only when the run has no visible view left. Hiding a
                        // swapped-out view was already handled by the call that showed its
                        // replacement.
                        if ((content.Where(c => c.RunName == changingElement.RunName).Where(v => v.IsVisible == true).Count()) == 0)
                        {
                            ModifyGrid(changingElement, null);
                        }
                    }
                }
                else
                {
                    // In single view, showing an item hides all other presenters, while hiding an
                    // item collapses only its own presenter.
                    if (changingElement.IsVisible)
                    {
                        MakeVisibleInGrid(changingElement);
                    }
                    else
                    {
                        MakeInvisibleInGrid(changingElement);
                    }
                }
            }
            else if (e.PropertyName == "RunName")
            {
                FullyObservableCollection<RunViewModelBase> content = sender as FullyObservableCollection<RunViewModelBase>;
                string newName = content[e.CollectionIndex].RunName;
                // Acts only when the renamed item is the sole one carrying the new name, so no
                // earlier item could have registered an id under it.
                if (content.Where(c => c.RunName == newName).Count() == 1)
                {
                    // Reads the item _numberOfChildrenViews - 1 places ahead and takes its RunName
                    // as the name before the change. Example: with 5 and a rename at index 0,
                    // index 4 is read.
                    string oldName = content[e.CollectionIndex + _numberOfChildrenViews - 1].RunName;
                    // Moves the id to the new key only if the new name has no id yet and the old
                    // name has one, so presenter names built from the id keep matching.
                    if (!_runsId.ContainsKey(newName) && _runsId.ContainsKey(oldName))
                    {
                        _runsId.Add(newName, _runsId[oldName]);
                        _runsId.Remove(oldName);
                    }
                }
            }
        }
        #endregion

        #region Orientation

        //Orientation DependencyProperty
        public static readonly DependencyProperty SetOrientationProperty;
        public Orientation Orientation
        {
            get => (Orientation)GetValue(SetOrientationProperty);
            set => SetValue(SetOrientationProperty, value);
        }

        private static void OnOrientationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is DynamicGridControl dynamicGrid))
                return;

            dynamicGrid.OnOrientationChanged(e);
        }

        private void OnOrientationChanged(DependencyPropertyChangedEventArgs e)
        {
            _orientation = (Orientation)e.NewValue;
            System.Diagnostics.Trace.WriteLine($"Orientation is Now:{_orientation.ToString()}");
            // RefreshMultiViewElements does nothing unless MultiView is on, so in single view an
            // orientation change leaves the grid as it is.
            RefreshMultiViewElements();
        }
        #endregion

        #region MultiView

        //MultiView DependencyProperty
        public static readonly DependencyProperty SetMultiViewProperty;
        public Boolean MultiView
        {
            get => (Boolean)GetValue(SetMultiViewProperty);
            set => SetValue(SetMultiViewProperty, value);
        }

        private static void OnMultiViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is DynamicGridControl dynamicGrid))
                return;

            dynamicGrid.OnMultiViewChanged(e);
        }

        private void OnMultiViewChanged(DependencyPropertyChangedEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine($"MultiView is Now:{e.NewValue.ToString()}");
            // Turning MultiView off clears the definitions and collapses the splitters, while
            // presenters keep their current visibility. Turning it on changes nothing until the
            // next relayout.
            if (!(Boolean)e.NewValue)
            {
                ClearGridAndMakeSplittersCollapsed();
            }

        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Clears all row and column definitions and collapses splitters 1, 3 and 5. Both
        /// multi-view layout paths call this before ShapeGridElementDefinitions, so definitions are
        /// rebuilt from zero.
        /// </summary>
        private void ResetGrid()
        {

            var dynamicGrid = _dynamicGrid;
            dynamicGrid.RowDefinitions.Clear();
            dynamicGrid.ColumnDefinitions.Clear();

            for (int i = 1; i < (_maxViews * 2) - 1; i += 2)
            {
                string verticalSplitterName = String.Format("verticalGridSplitter{0}", i);
                (LogicalTreeHelper.FindLogicalNode(dynamicGrid, verticalSplitterName) as UIElement).Visibility = Visibility.Collapsed;

                string horizontalSplitterName = String.Format("horizontalGridSplitter{0}", i);
                (LogicalTreeHelper.FindLogicalNode(dynamicGrid, horizontalSplitterName) as UIElement).Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Has the same effect as ResetGrid but collapses the splitters first. Used when multi view
        /// is turned off or no view stays visible.
        /// </summary>
        private void ClearGridAndMakeSplittersCollapsed()
        {
            var dynamicGrid = _dynamicGrid;
            for (int i = 1; i < (_maxViews * 2) - 1; i += 2)
            {
                string horizontalGridSplitterName = String.Format("horizontalGridSplitter{0}", i);
                string verticalGridSplitterName = String.Format("verticalGridSplitter{0}", i);
                var horizontalGridSplitter = LogicalTreeHelper.FindLogicalNode(dynamicGrid, horizontalGridSplitterName) as GridSplitter;
                var verticalGridSplitter = LogicalTreeHelper.FindLogicalNode(dynamicGrid, verticalGridSplitterName) as GridSplitter;

                horizontalGridSplitter.Visibility = Visibility.Collapsed;
                verticalGridSplitter.Visibility = Visibility.Collapsed;
            }
            dynamicGrid.RowDefinitions.Clear();
            dynamicGrid.ColumnDefinitions.Clear();
        }

        private void MakeVisibleInGrid(RunViewModelBase runView)
        {
            SingleViewElementVisibltyHandler(runView);
        }

        /// <summary>
        /// Finds the presenter by its rebuilt name, so the item's RunName must still have an entry
        /// in _runsId.
        /// </summary>
        private void MakeInvisibleInGrid(RunViewModelBase runView)
        {
            var dynamicGrid = _dynamicGrid;
            string id = _runsId[runView.RunName];
            string name = $"{runView.GetType().Name.ToString()}_{id}";
            UIElement element = LogicalTreeHelper.FindLogicalNode(dynamicGrid, name) as UIElement;
            element.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Names the presenter TypeName_id. Views of different types for one run share the id but
        /// get different names.
        /// </summary>
        private void AddElementToGridChildren(RunViewModelBase runView)
        {
            var dynamicGrid = _dynamicGrid;
            // The id is created once per RunName, so later views of the same run reuse it.
            if (!_runsId.ContainsKey(runView.RunName))
            {
                var uniqueId = GenerateID();
                _runsId.Add(runView.RunName, uniqueId);
            }
            string name = $"{runView.GetType().Name.ToString()}_{_runsId[runView.RunName]}";
            ContentPresenter contentPresenter = new ContentPresenter
            {
                Content = runView,
                Name = name,
                Visibility = Visibility.Collapsed
            };
            dynamicGrid.Children.Add(contentPresenter);
        }

        /// <summary>
        /// Removes the presenter named after the item. The _runsId entry must still exist, which is
        /// why the Remove case calls this before pruning the map.
        /// </summary>
        private void RemoveElementFromGrid(RunViewModelBase runView)
        {
            var dynamicGrid = _dynamicGrid;
            string id = _runsId[runView.RunName];
            string name = $"{runView.GetType().Name.ToString()}_{id}";
            UIElement element = LogicalTreeHelper.FindLogicalNode(dynamicGrid, name) as UIElement;
            dynamicGrid.Children.Remove(element);
        }

        /// <summary>
        /// Entry point for multi-view visibility changes. A null second argument means the grid is
        /// fully reset and reshaped before placement.
        /// </summary>
        private void ModifyGrid(RunViewModelBase runView, RunViewModelBase makeInvisibleRunView)
        {
            MultiViewElementVisibltyHandler(runView, makeInvisibleRunView);
        }

        /// <summary>
        /// Builds row definitions (vertical) or column definitions (horizontal) for the current
        /// visible count v. Even indices get star size for content and odd ones get Auto for
        /// splitters. Both callers clear the definitions first, so the count starts at zero and the
        /// add branch does the work.
        /// </summary>
        private void ShapeGridElementDefinitions()
        {
            var dynamicGrid = _dynamicGrid;
            int visibleViews = ContentViews.Count(cv => cv.IsVisible == true);

            if (Orientation == Orientation.Vertical)
            {
                int rowCount = dynamicGrid.RowDefinitions.Count;
                // With v = 0 the bound 2v - 1 is -1 and the count is 0, so neither branch runs and
                // the grid keeps no definitions.
                if (rowCount <= (visibleViews * 2) - 1)
                {
                    // v = 3 gives max 5, which yields star, Auto, star, Auto, star. v = 1 gives a
                    // single star definition.
                    int max = (visibleViews <= 1) ? visibleViews : ((visibleViews * 2) - 1);
                    for (var i = rowCount; i < max; i++)
                    {
                        GridLength height = GridLength.Auto;
                        if (i % 2 == 0)
                        {
                            height = new GridLength(1, GridUnitType.Star);
                        }

                        dynamicGrid.RowDefinitions.Add(new RowDefinition { Height = height });
                    }

                }
                else if (rowCount > visibleViews)
                {

                    // Trims from the last index downward, leaving v definitions when v is at most
                    // 1 and v + 2 otherwise.
                    int rowFill = rowCount - 1;
                    int end = (visibleViews <= 1) ? visibleViews : (visibleViews + 2);

                    for (var i = rowFill; i >= end; i--)
                    {
                        dynamicGrid.RowDefinitions.RemoveAt(i);
                    }
                }

            }
            else // Orientation == Horizontal
            {
                // Applies the same rules as the vertical branch, but to columns.
                int colCount = dynamicGrid.ColumnDefinitions.Count;
                if (colCount <= (visibleViews * 2) - 1)
                {
                    int max = (visibleViews <= 1) ? visibleViews : ((visibleViews * 2) - 1);
                    for (var i = colCount; i < max; i++)
                    {
                        GridLength width = GridLength.Auto;
                        if (i % 2 == 0)
                        {
                            width = new GridLength(1, GridUnitType.Star);
                        }

                        dynamicGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
                    }
                }
                else if (colCount > visibleViews)
                {

                    int colFill = colCount - 1;

                    int end = (visibleViews <= 1) ? visibleViews : (visibleViews + 2);
                    for (var i = colFill; i >= end; i--)
                    {
                        dynamicGrid.ColumnDefinitions.RemoveAt(i);
                    }
                }
            }

        }
        #endregion

        #region Logic 2

        /// <summary>
        /// Only ContentPresenters are touched; other children, such as the splitters, keep their
        /// visibility. Row and column settings are left unchanged.
        /// </summary>
        private void SingleViewElementVisibltyHandler(RunViewModelBase runView)
        {
            var dynamicGrid = _dynamicGrid;
            string id = _runsId[runView.RunName];
            string name = $"{runView.GetType().Name.ToString()}_{id}";

            // Compares by name rather than by reference, so every presenter built for the same
            // type and run shows or hides together.
            for (int i = 0; i < dynamicGrid.Children.Count; i++)
            {
                if ((dynamicGrid.Children[i] as ContentPresenter) is ContentPresenter contentPresenter)
                {
                    if (contentPresenter.Name == name)
                    {
                        contentPresenter.Visibility = Visibility.Visible;
                        System.Diagnostics.Trace.WriteLine($"Content Given Name: {contentPresenter.Name}");
                    }
                    else
                    {
                        contentPresenter.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Places every visible view in collection order at index 0, 2, 4 and so on, and shows the
        /// splitters between them. When a view is to be hidden, the grid is not reset: that view is
        /// dropped from the slot list, so the count matches the previous layout because one view of
        /// a run replaces another.
        /// </summary>
        private void MultiViewElementVisibltyHandler(RunViewModelBase runView, RunViewModelBase makeInvisibleRunView = null)
        {
            var dynamicGrid = _dynamicGrid;

            string id = _runsId[runView.RunName];
            string name = $"{runView.GetType().Name.ToString()}_{id}";
            // This is the presenter of the item whose visibility changed; it is collapsed further
            // down if the item was hidden.
            UIElement element = LogicalTreeHelper.FindLogicalNode(dynamicGrid, name) as UIElement;
            // Snapshot taken now, so the other view of the same run, whose flag is only cleared
            // after this call returns, stays in it until removed below.
            var visibleViews = ContentViews.Where(cv => cv.IsVisible == true).ToList();
            int visibleViewsCount = visibleViews.Count();

            if (makeInvisibleRunView == null)
            {
                ResetGrid();
                ShapeGridElementDefinitions();
            }
            else
            {
                string idToRemove = _runsId[makeInvisibleRunView.RunName];
                string nameToRemove = $"{makeInvisibleRunView.GetType().Name.ToString()}_{idToRemove}";
                if ((LogicalTreeHelper.FindLogicalNode(dynamicGrid, nameToRemove) as UIElement) is UIElement makeInvisibleElement)
                {
                    makeInvisibleElement.Visibility = Visibility.Collapsed;
                    // Decrements only if that view was actually in the list.
                    if (visibleViews.Remove(makeInvisibleRunView))
                    {
                        --visibleViewsCount;
                    }
                }
            }


            if (Orientation == Orientation.Vertical)
            {
                if (!runView.IsVisible)
                {
                    element.Visibility = Visibility.Collapsed;
                }


                // i advances by 2 only for presenters that are found, so after the loop it is
                // twice the number of views placed.
                int i = 0;
                foreach (var item in visibleViews)
                {
                    name = $"{item.GetType().Name.ToString()}_{_runsId[item.RunName]}";
                    element = LogicalTreeHelper.FindLogicalNode(dynamicGrid, name) as UIElement;
                    if (element != null)
                    {
                        element.Visibility = Visibility.Visible;
                        Grid.SetRow(element, i);
                        i += 2;


                    }

                }

                if (visibleViewsCount > 1)
                {

                    // z runs over the odd slots between placed views. With 3 placed, i = 6 and z =
                    // 1, 3, so verticalGridSplitter1 goes to row 1 and verticalGridSplitter3 to
                    // row 3. Only splitters 1, 3 and 5 exist.
                    for (int z = 1; z < i - 1; z += 2)
                    {
                        string verticalSplitterName = String.Format("verticalGridSplitter{0}", z);

                        UIElement verticalGridSplitter = LogicalTreeHelper.FindLogicalNode(dynamicGrid, verticalSplitterName) as UIElement;
                        verticalGridSplitter.Visibility = Visibility.Visible;
                        Grid.SetRow(verticalGridSplitter, z);
                    }
                }
            }
            else //Orientation == Horizontal
            {
                if (!runView.IsVisible)
                {
                    element.Visibility = Visibility.Collapsed;
                }
                int i = 0;
                foreach (var item in visibleViews)
                {
                    name = $"{item.GetType().Name.ToString()}_{_runsId[item.RunName]}";
                    element = LogicalTreeHelper.FindLogicalNode(dynamicGrid, name) as UIElement;
                    if (element != null)
                    {
                        element.Visibility = Visibility.Visible;
                        // The horizontal orientation uses columns instead of rows and the other
                        // set of splitters.
                        Grid.SetColumn(element, i);
                        i += 2;

                    }
                }

                if (visibleViewsCount > 1)
                {

                    for (int z = 1; z < i - 1; z += 2)
                    {
                        string horizontalGridSplitterName = String.Format("horizontalGridSplitter{0}", z);

                        UIElement horizontalGridSplitter = LogicalTreeHelper.FindLogicalNode(dynamicGrid, horizontalGridSplitterName) as UIElement;
                        horizontalGridSplitter.Visibility = Visibility.Visible;
                        Grid.SetColumn(horizontalGridSplitter, z);
                    }
                }
            }
        }

        /// <summary>
        /// Full relayout used after removals, moves and orientation changes: reset, reshape, then
        /// place the visible views in order. Unlike MultiViewElementVisibltyHandler, it expects
        /// every visible item to have a presenter in the grid.
        /// </summary>
        private void RefreshMultiViewElements()
        {
            if (MultiView)
            {
                ResetGrid();
                ShapeGridElementDefinitions();
                var dynamicGrid = _dynamicGrid;
                string id;
                string name;
                int i = 0;

                // Lazy query, so Count and the foreach below each enumerate ContentViews afresh.
                var visibleViews = ContentViews.Where(cv => cv.IsVisible == true);
                int visibleViewsCount = visibleViews.Count();

                if (Orientation == Orientation.Vertical)
                {
                    foreach (var item in visibleViews)
                    {
                        id = _runsId[item.RunName];
                        name = $"{item.GetType().Name.ToString()}_{id}";
                        UIElement element = LogicalTreeHelper.FindLogicalNode(dynamicGrid, name) as UIElement;
                        element.Visibility = Visibility.Visible;
                        Grid.SetRow(element, i);
                        i = i + 2;

                    }
                    if (visibleViewsCount > 1)
                    {

                        // For example, four visible views leave i at 8, so z takes 1, 3 and 5 and
                        // all three splitters are shown.
                        for (int z = 1; z < i - 1; z += 2)
                        {
                            string verticalSplitterName = String.Format("verticalGridSplitter{0}", z);

                            UIElement verticalGridSplitter = LogicalTreeHelper.FindLogicalNode(dynamicGrid, verticalSplitterName) as UIElement;
                            verticalGridSplitter.Visibility = Visibility.Visible;
                            Grid.SetRow(verticalGridSplitter, z);
                            System.Diagnostics.Trace.WriteLine("Setting {0}", verticalSplitterName);
                        }
                    }
                }
                else //Orientation == Horizontal
                {
                    // Example: two visible views go to columns 0 and 2, the columns are star, Auto
                    // and star, and horizontalGridSplitter1 sits in column 1.
                    foreach (var item in visibleViews)
                    {
                        id = _runsId[item.RunName];
                        name = $"{item.GetType().Name.ToString()}_{id}";
                        UIElement element = LogicalTreeHelper.FindLogicalNode(dynamicGrid, name) as UIElement;
                        element.Visibility = Visibility.Visible;
                        Grid.SetColumn(element, i);
                        i = i + 2;

                    }

                    if (visibleViewsCount > 1)
                    {

                        for (int z = 1; z < i - 1; z += 2)
                        {
                            string horizontalSplitterName = String.Format("horizontalGridSplitter{0}", z);

                            UIElement horizontalGridSplitter = LogicalTreeHelper.FindLogicalNode(dynamicGrid, horizontalSplitterName) as UIElement;
                            horizontalGridSplitter.Visibility = Visibility.Visible;
                            Grid.SetColumn(horizontalGridSplitter, z);
                            System.Diagnostics.Trace.WriteLine("Setting {0}", horizontalSplitterName);
                        }
                    }
                }

            }
        }
        #endregion

        /// <summary>
        /// Format N gives 32 hex digits with no hyphens, so a name built from it contains only
        /// letters, digits and underscores.
        /// </summary>
        private string GenerateID()
        {
            return Guid.NewGuid().ToString("N");
        }

    }
}
