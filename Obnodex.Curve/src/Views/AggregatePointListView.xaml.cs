/*
 * Code-behind for a tree-list grid of aggregate points. It scrolls a lone selected row into view
 * whenever the bound selection changes. It also follows whichever view model is set as
 * DataContext, both to receive clipboard-copy requests and to pause or resume grid updates from
 * the view model's visibility flag. Copying builds tab-separated text from the visible columns,
 * taken either from the top-level nodes or from their child nodes.
 */
using Obnodex.Core.DataClasses;
using Obnodex.Curve.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using DevExpress.Xpf.Grid;
using System.Windows.Documents;

namespace Obnodex.Curve.Views
{
	/// <summary>
	/// Interaction logic for AggregatePointListView.xaml
	/// </summary>
	public partial class AggregatePointListView : UserControl
	{
		
		
		public AggregatePointListView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Raised for bindings that notify on target update; the property-name check limits
		/// scrolling to the SelectedItem binding.
		/// </summary>
		private void _dataGrid1_TargetUpdated(object sender, DataTransferEventArgs e)
		{
			if (e.Property.Name == "SelectedItem")
			{
				ScrollSelectedItemIntoView();
			}
		}

		private void ScrollSelectedItemIntoView()
		{
			// Scrolls only when exactly one item is selected, so an empty selection or a
			// multi-selection leaves the view where it is.
			if (_treeListControl1.SelectedItems != null && _treeListControl1.SelectedItems.Count == 1)
			{
				
				_treeListView1.ScrollIntoView(_treeListControl1.SelectedItem);
			}
		}


		/// <summary>
		/// Detaches from the old view model before attaching to the new one, so a replaced view
		/// model no longer triggers copies here. The casts expect the DataContext to be an
		/// AggregatePointListViewModel or null.
		/// </summary>
		private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			//unsub from old vm
			if (e.OldValue != null)
			{
				((AggregatePointListViewModel)e.OldValue).CopyRowsToClipboardRequested -=
					AggregatePointListView_CopyRowsToClipboardRequested;
				((AggregatePointListViewModel)e.OldValue).PropertyChanged -=
					AggregatePointListView_PropertyChanged;
			}


			//sub to new vm
			if (e.NewValue != null)
			{
				((AggregatePointListViewModel)e.NewValue).CopyRowsToClipboardRequested +=
					AggregatePointListView_CopyRowsToClipboardRequested;
				((AggregatePointListViewModel)e.NewValue).PropertyChanged +=
					AggregatePointListView_PropertyChanged;

				// A visible view model resumes grid refreshing with EndDataUpdate; otherwise
				// BeginDataUpdate suspends it.
				if (((AggregatePointListViewModel) this.DataContext).IsVisible)
				{
					this._treeListControl1.EndDataUpdate();
				}
				else
				{
					this._treeListControl1.BeginDataUpdate();
				}
			}
		}

		private void AggregatePointListView_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
		}
		/// <summary>
		/// True copies the child (replicate) rows; false copies the top-level rows.
		/// </summary>
		private void AggregatePointListView_CopyRowsToClipboardRequested(bool isReplicates)
		{
			CopyRowsToClipboard(isReplicates);
		}




		/// <summary>
		/// Writes the header line, then one line per row, with cells separated by tabs and lines
		/// ending in CRLF. For example, columns "A" and "B" with one row "1","2" give
		/// "A\tB\r\n1\t2\r\n".
		/// </summary>
		private void CopyRowsToClipboard(bool replicates, bool includeHeader = true)
		{
			string clipboardString = string.Empty;
			//add header row


			if (includeHeader)
			{
				for (int col = 0; col < this._treeListView1.VisibleColumns.Count; col++)
				{
					String headerCaption =
						this._treeListView1.VisibleColumns[col].HeaderCaption?.ToString();
					// A null caption leaves that header cell empty, but its tab is still added so
					// the columns stay aligned.
					if (headerCaption != null)
					{
						clipboardString += headerCaption;
					}

					if (col != (this._treeListView1.VisibleColumns.Count - 1))
					{
						clipboardString += "\t";
					}
				}

				clipboardString += "\r\n";
			}

			//copy rows

			var allRows = new List<TreeListNode>();
			// In replicate mode each top-level node is replaced by its direct children, so a
			// parent with no children adds nothing.
			foreach (var n in this._treeListControl1.View.Nodes)
			{
				if (replicates)
				{
					foreach (var rep in n.Nodes)
					{
						allRows.Add(rep);
					}
				}
				else
				{
					allRows.Add(n);
				}
				
			}

			for (int row = 0; row < allRows.Count(); row++)
			{
				for (int col = 0; col < this._treeListView1.VisibleColumns.Count; col++)
				{
					// Takes the text as displayed in the grid, looked up by row handle and column
					// field name.
					clipboardString += this._treeListControl1.GetCellDisplayText(allRows[row].RowHandle,
						this._treeListView1.VisibleColumns[col].FieldName);
					if (col != (this._treeListView1.VisibleColumns.Count - 1))
					{
						clipboardString += "\t";
					}
				}

				clipboardString += "\r\n";
			}

			Clipboard.SetDataObject(clipboardString);
		}
	}
}
