/*
 * A tree-list user control that takes its commands from the view model in its DataContext. Each
 * time the DataContext changes, it moves its subscriptions for copy requests, expand/collapse
 * requests and property changes from the old model to the new one. It also suspends or resumes
 * data updates on the tree list to follow the model's IsVisible flag. Copy requests turn the
 * visible columns into tab-separated text and put it on the clipboard. Clicking empty grid space
 * clears the selection and the current item.
 */
using DevExpress.Xpf.Grid;
using Obnodex.Results.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Obnodex.Results.Views
{
    public partial class MultiAnalytePointListView : UserControl
    {
        public MultiAnalytePointListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Unsubscribes from the old model before subscribing to the new one, so a replaced model
        /// no longer drives this view. Both values are cast directly, so any non-null DataContext
        /// must be a MultiAnalytePointListViewModel.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != null)
            {
                ((MultiAnalytePointListViewModel)e.OldValue).CopyRowsToClipboardRequested -= AggregatePointListView_CopyRowsToClipboardRequested;
                ((MultiAnalytePointListViewModel)e.OldValue).ExpandCollapseAllRowsRequested -= AggregatePointListView_ExpandCollapseAllRowsRequested;
                ((MultiAnalytePointListViewModel)e.OldValue).PropertyChanged -= MultiAnalytePointListView_PropertyChanged;
            }
            if (e.NewValue != null)
            {
                ((MultiAnalytePointListViewModel)e.NewValue).CopyRowsToClipboardRequested += AggregatePointListView_CopyRowsToClipboardRequested;
                ((MultiAnalytePointListViewModel)e.NewValue).ExpandCollapseAllRowsRequested += AggregatePointListView_ExpandCollapseAllRowsRequested;
                ((MultiAnalytePointListViewModel)e.NewValue).PropertyChanged += MultiAnalytePointListView_PropertyChanged;

                // Applies the new model's current visibility at once, because no IsVisible change
                // event will arrive for a value the model already holds.
                if (((MultiAnalytePointListViewModel)this.DataContext).IsVisible)
                {
                    this._treeListControl1.EndDataUpdate();
                }
                else
                {
                    this._treeListControl1.BeginDataUpdate();
                }
            }
        }

        /// <summary>
        /// Only IsVisible changes matter here: hidden suspends grid updates with BeginDataUpdate,
        /// and visible resumes them with EndDataUpdate.
        /// </summary>
        private void MultiAnalytePointListView_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MultiAnalytePointListViewModel.IsVisible))
            {
                if (((MultiAnalytePointListViewModel)this.DataContext).IsVisible)
                {
                    this._treeListControl1.EndDataUpdate();
                }
                else
                {
                    this._treeListControl1.BeginDataUpdate();
                }
            }
        }

        private void AggregatePointListView_CopyRowsToClipboardRequested(bool isReplicates)
        {
            CopyRowsToClipboard(isReplicates);
        }

        /// <summary>
        /// Builds one line per row, with cells joined by tabs and every line, header included,
        /// ending in CRLF. For example, visible columns "A" and "B" and one row give "A\tB\r\n"
        /// followed by that row's two display texts in the same form.
        /// </summary>
        private void CopyRowsToClipboard(bool replicates, bool includeHeader = true)
        {
            var clipboardText = string.Empty;

            if (includeHeader)
            {
                for (var i = 0; i < this._treeListView1.VisibleColumns.Count; i++)
                {
                    clipboardText += this._treeListView1.VisibleColumns[i].HeaderCaption?.ToString();
                    if (i != this._treeListView1.VisibleColumns.Count - 1)
                    {
                        clipboardText += "\t";
                    }
                }

                clipboardText += "\r\n";
            }

            var nodesToIterate = new List<TreeListNode>();
            // With replicates set, only the direct children of each node in View.Nodes are copied
            // and the parents are left out. Otherwise those nodes are copied without their
            // children.
            foreach (TreeListNode row in this._treeListControl1.View.Nodes)
            {
                if (replicates)
                {
                    foreach (TreeListNode childRow in row.Nodes)
                    {
                        nodesToIterate.Add(childRow);
                    }
                }
                else
                {
                    nodesToIterate.Add(row);
                }
            }

            foreach (TreeListNode row in nodesToIterate)
            {
                for (var i = 0; i < this._treeListView1.VisibleColumns.Count; i++)
                {
                    // Copies display text, so values appear as formatted in the grid rather than
                    // as raw field values.
                    clipboardText += this._treeListControl1.GetCellDisplayText(row.RowHandle, this._treeListView1.VisibleColumns[i].FieldName);
                    if (i != this._treeListView1.VisibleColumns.Count - 1)
                    {
                        clipboardText += "\t";
                    }
                }

                clipboardText += "\r\n";
            }
            
            System.Windows.Clipboard.SetDataObject(clipboardText);
        }

        private void AggregatePointListView_ExpandCollapseAllRowsRequested(bool expand)
        {
            if (expand)
            {
                this._treeListView1.ExpandAllNodes();
            }
            else
            {
                this._treeListView1.CollapseAllNodes();
            }
        }

        private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Hit-tests the click position measured relative to the tree-list view.
            var hi = this._treeListView1.CalcHitInfo(e.GetPosition(this._treeListView1));
            if (hi != null)
            {
                // Only clicks on empty space below the rows or to the right of the columns clear
                // the selection. Marking the event handled keeps the grid from processing that
                // click any further.
                if (hi.HitTest == DevExpress.Xpf.Grid.TreeList.TreeListViewHitTest.EmptyArea || hi.HitTest == DevExpress.Xpf.Grid.TreeList.TreeListViewHitTest.EmptySpaceAtTheRight)
                {
                    if (this._treeListControl1.SelectedItems != null)
                    {
                        this._treeListControl1.SelectedItems.Clear();
                    }

                    this._treeListControl1.CurrentItem = null;

                    e.Handled = true;
                }
            }
        }
    }
}
