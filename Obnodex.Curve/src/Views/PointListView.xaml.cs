/*
 * Code-behind for a data grid of points that keeps the selection visible. When the bound
 * SelectedItem updates, a lone selected row is scrolled into view.
 */
using Obnodex.Core.DataClasses;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace Obnodex.Curve.Views
{
	/// <summary>
	/// Interaction logic for PointListView.xaml
	/// </summary>
	public partial class PointListView : UserControl
	{
		
		
		public PointListView()
		{
			InitializeComponent();
		}

		private void _dataGrid1_TargetUpdated(object sender, DataTransferEventArgs e)
		{
			if (e.Property.Name == "SelectedItem")
			{
				ScrollSelectedItemIntoView();
			}
		}

		private void ScrollSelectedItemIntoView()
		{
			// With no rows or several rows selected, no scrolling happens, so a multi-selection
			// does not jump to one item.
			if (_dataGrid1.SelectedItems != null && _dataGrid1.SelectedItems.Count == 1)
			{
				_dataGrid1.ScrollIntoView(_dataGrid1.SelectedItem);
			}
		}
	}
}
