/*
 * Extends DataGrid to re-raise its template scroll viewer's ScrollChanged as a public event, clear
 * cell selection on Escape, and keep the grids named EditableDataGrid and
 * PlateAssignmentGroupsDataGrid at one vertical offset. Each user scroll becomes a target offset
 * stored in the view model's DataGridScrollValue, and both grids' scroll viewers are moved to it.
 * Before moving its partner, a grid sets the partner's _programaticallyScrolling flag, so the
 * ScrollChanged that move causes is still raised as the public event but not synced back.
 */
using Obnodex.WellAssignments.ViewModels;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Obnodex.WellAssignments.Helpers
{
    public class ExtendedDataGrid : DataGrid
    {
        public event ScrollChangedEventHandler ScrollChanged;

        /// <summary>
        /// Set by the partner grid just before it scrolls this one; the next ScrollChanged here
        /// clears it instead of syncing.
        /// </summary>
        private bool _programaticallyScrolling;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The template must supply a ScrollViewer named DG_ScrollViewer, or the cast and
            // subscription fail.
            var scrollViewer = (ScrollViewer)GetTemplateChild("DG_ScrollViewer");
            scrollViewer.ScrollChanged += OnScrollChanged;
            PreviewKeyDown += PreviewKeyDownEvent;
        }

        protected virtual void OnScrollChanged(ScrollChangedEventArgs e)
        {
            ScrollChanged?.Invoke(this, e);
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            OnScrollChanged(e);
            if (!_programaticallyScrolling)
            {
                OnSyncScrollChanges(sender, e);
            }
            else
            {
                _programaticallyScrolling = false;
            }
        }

        private void OnSyncScrollChanges(object sender, ScrollChangedEventArgs e)
        {
            // Horizontal-only changes need no sync.
            if (e.VerticalChange == 0) return;

            var scrollViewerChanged = sender as ScrollViewer;

            var dataGridChanged = Extensions.FindParent<DataGrid>(scrollViewerChanged);
            var grid = Extensions.FindParent<Grid>(dataGridChanged);

            if (dataGridChanged == null || ((CollectionView)dataGridChanged.Items).Count <= 0) return;

            if (dataGridChanged.Name != "EditableDataGrid" && dataGridChanged.Name != "PlateAssignmentGroupsDataGrid") return;

            var vm = dataGridChanged.DataContext as WellAssignmentsViewModel;
            var otherDataGridName = dataGridChanged.Name == "EditableDataGrid" ? "PlateAssignmentGroupsDataGrid" : "EditableDataGrid";
            // Finds the partner by exact type and name within the nearest enclosing Grid.
            var plateAssignment = Extensions.FindControl<DataGrid>(grid, typeof(ExtendedDataGrid), otherDataGridName);
            var plateAssignmentScrollViewer = Extensions.FindControl<ScrollViewer>(plateAssignment, typeof(ScrollViewer), "DG_ScrollViewer");

            if (plateAssignment == null || vm == null || e == null) return;

            var barHeight = scrollViewerChanged.ScrollableHeight;
            var verticalChange = e.VerticalChange;
            // The other grid swallows its echo of a scroll only when that scroll moves it.
            var otherGrid = plateAssignment as ExtendedDataGrid;

            // A change of at least the full scrollable height, such as a jump to an end, sets both
            // grids straight to the change; with ScrollableHeight 200, a jump by -200 scrolls to
            // -200, which the viewers clamp to 0.
            if (System.Math.Abs(e.VerticalChange) >= barHeight)
            {
                // Flag only when the partner will really move; otherwise no echo arrives and the
                // flag would swallow the next real scroll.
                if (otherGrid != null && plateAssignmentScrollViewer.VerticalOffset != System.Math.Max(0, System.Math.Min(verticalChange, plateAssignmentScrollViewer.ScrollableHeight)))
                {
                    otherGrid._programaticallyScrolling = true;
                }
                scrollViewerChanged.ScrollToVerticalOffset(verticalChange);
                plateAssignmentScrollViewer.ScrollToVerticalOffset(verticalChange);
                vm.DataGridScrollValue = (int)e.VerticalOffset;
                return;
            }


            // Otherwise the change is added to the stored offset, clamped to 0..ScrollableHeight
            // and truncated to int: 150 plus 80 with height 200 gives 200, and 20 minus 30 gives
            // 0.
            if (e.VerticalChange > 0)
            {
                if (vm.DataGridScrollValue + verticalChange > barHeight)
                {
                    vm.DataGridScrollValue = (int)barHeight;
                }
                else
                {
                    vm.DataGridScrollValue += (int)verticalChange;
                }
            }
            else
            {
                if (vm.DataGridScrollValue + verticalChange < 0)
                {
                    vm.DataGridScrollValue = 0;
                }
                else
                {
                    vm.DataGridScrollValue += (int)verticalChange;
                }
            }
            if (otherGrid != null && plateAssignmentScrollViewer.VerticalOffset != System.Math.Min(vm.DataGridScrollValue, plateAssignmentScrollViewer.ScrollableHeight))
            {
                otherGrid._programaticallyScrolling = true;
            }
            scrollViewerChanged.ScrollToVerticalOffset(vm.DataGridScrollValue);
            plateAssignmentScrollViewer.ScrollToVerticalOffset(vm.DataGridScrollValue);
        }

        private void PreviewKeyDownEvent(object sender, KeyEventArgs e)
        {
            // Escape clears the cell selection; the key is not marked handled.
            if (e.Key != Key.Escape) return;

            UnselectAllCells();
        }
    }
}
