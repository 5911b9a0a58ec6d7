/*
 * Turns a TreeList row double-click into a command parameter: the clicked column's Tag if it is
 * set, otherwise the view model's selected item when it is an aggregate, and otherwise null,
 * including when no column was hit.
 */
using DevExpress.Mvvm.UI;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.TreeList;
using Obnodex.Results.ViewModels;

namespace Obnodex.Results.Models
{
    public class CustomEventArgsConverter : EventArgsConverterBase<RowDoubleClickEventArgs>
    {
        protected override object Convert(object sender, RowDoubleClickEventArgs args)
        {
            var hitInfo = args.HitInfo as TreeListViewHitInfo;
            GridColumnBase gridColumnBase= hitInfo.Column;
            if (gridColumnBase == null) return null;
            if (gridColumnBase.Tag!=null) return gridColumnBase.Tag;
            var dc= ((TreeListView)args.Source).DataContext as MultiAnalytePointListViewModel;
            if (dc.SelectedItem.IsAggregate)
                return dc.SelectedItem;
            return null;
        }
    }
}
