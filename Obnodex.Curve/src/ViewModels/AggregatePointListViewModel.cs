/*
 * Backs a tree-list grid of analyte points, wrapping the assigned point list in an
 * AggregateCollection that the grid binds to. The constructor wires the grid's double-click,
 * checkbox, cell-edit, mouse and key events to the handler methods through RelayCommands. When a
 * blank or standard point's inclusion is toggled, the handlers recompute the background (for
 * blanks only) and then the curve and LOQ over the whole Points list. Several handlers raise a
 * changing notification named "AggregateCollection" around edits and expand or collapse actions.
 * Clipboard copying is only forwarded to whoever subscribes to CopyRowsToClipboardRequested.
 */
using Jaldevan.Core;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.TreeList;
using Obnodex.Core.DataClasses;
using Obnodex.Curve.Models;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Obnodex.Curve.ViewModels
{
    public class AggregatePointListViewModel : ViewModelBase
    {
        #region Backing Values	
        /// <summary>
        /// Starts as an empty list, but _aggregatePoints is not built from it, so AggregatePoints
        /// stays null until Points is assigned.
        /// </summary>
        private ObservableCollection<AnalytePoint> _points = new ObservableCollection<AnalytePoint>();
        private CurveModel _curve;
        private AnalytePoint _selectedItem;
        private bool _runHasMultiplePlates = false;
        private bool _isVisible = false;
        private AggregateCollection _aggregatePoints;
        #endregion Backing Values

        #region Properties
        public ObservableCollection<AnalytePoint> Points
        {
            get => _points;

            set
            {
                if (_points != value)
                {
                    // Clear is called on the previous wrapper before the reference is dropped, so
                    // it is emptied before the new list's wrapper replaces it.
                    if (_aggregatePoints != null)
                    {
                        _aggregatePoints.Clear();
                        AggregatePoints = null;
                    }
                    _points = value;
                    if (_points != null)
                    {
                        // Assigning null Points leaves AggregatePoints null, and ExpandAllRows and
                        // CollapseAllRows check for that case.
                        AggregatePoints = new AggregateCollection(_points);
                    }
                    NotifyOnPropertyChanged("Points");
                    // Selection is reset on every list replacement, so a point from the old list
                    // never stays selected.
                    SelectedItem = null;
                }
            }
        }

        public AggregateCollection AggregatePoints
        {
            get => _aggregatePoints;

            private set
            {
                if (_aggregatePoints != value)
                {
                    _aggregatePoints = value;
                    NotifyOnPropertyChanged("AggregatePoints");
                }
            }
        }

        public CurveModel Curve
        {
            get => _curve;

            set
            {
                if (_curve != value)
                {
                    _curve = value;
                    NotifyOnPropertyChanged("Curve");
                }
            }
        }

        public AnalytePoint SelectedItem
        {
            get => _selectedItem;

            // Unlike the other setters, this one has no equality check and raises the notification
            // even when the same point is assigned again.
            set
            {
                _selectedItem = value;
                NotifyOnPropertyChanged("SelectedItem");
            }
        }

        public bool RunHasMultiplePlates
        {
            get => _runHasMultiplePlates;

            set
            {
                if (_runHasMultiplePlates != value)
                {
                    _runHasMultiplePlates = value;
                    NotifyOnPropertyChanged("RunHasMultiplePlates");
                }
            }
        }

        public bool IsVisible
        {
            get => _isVisible;

            set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    NotifyOnPropertyChanged("IsVisible");

                }
            }
        }

        #endregion Properties
        public AggregatePointListViewModel()
        {            
            RowDoubleClickedCommand = new RelayCommand(RowDoubleClicked);
            IncludedCheckboxClickedCommand = new RelayCommand(IncludedCheckboxClicked);
            AggregatePointListChangingValueCommand = new RelayCommand(AggregatePointListChangingValue);

            ExpandAllRowsCommand = new RelayCommand(ExpandAllRows);
            CollapseAllRowsCommand = new RelayCommand(CollapseAllRows);
            PreviewMouseDownCommand = new RelayCommand(PreviewMouseDown);
            PreviewKeyDownCommand = new RelayCommand(PreviewKeyDown);
         }

        #region Commands

        public ICommand RowDoubleClickedCommand { get; set; }
        public ICommand IncludedCheckboxClickedCommand { get; set; }
        public ICommand AggregatePointListChangingValueCommand { get; set; }

        public ICommand ExpandAllRowsCommand { get; set; }
        public ICommand CollapseAllRowsCommand { get; set; }

        public ICommand PreviewMouseDownCommand { get; set; }

        public ICommand PreviewKeyDownCommand { get; set; }

        #endregion Commands
        /// <summary>
        /// The argument carries the isReplicates flag through unchanged, and with no subscribers
        /// the call does nothing.
        /// </summary>
        public event Action<bool> CopyRowsToClipboardRequested;
        public void CopyRowsToClipboard(bool isReplicates)
        {
            CopyRowsToClipboardRequested?.Invoke(isReplicates);
        }
        /// <summary>
        /// After a cell value changes, the editor value is posted to the bound point and the editor
        /// is closed at once, so the edit is committed without the user leaving the cell.
        /// </summary>
        public void AggregatePointListChangingValue(object obj)
        {
            if(obj is TreeListCellValueChangedEventArgs e)
            {
                NotifyOnPropertyChanging("AggregateCollection");

                var grid = e.Source as TreeListView;
                grid.PostEditor();
                grid.HideEditor();
            }

        }

        /// <summary>
        /// Unlike RowDoubleClicked, this does not flip Included itself. It recomputes from whatever
        /// Included value the point already holds when the command runs.
        /// </summary>
        public void IncludedCheckboxClicked(object currentItem)
        {
            if (currentItem == null)
                return;
            AnalytePoint point = (AnalytePoint)currentItem;

            // For example, a Blank point gets background, curve and LOQ recalculated, a Standard
            // point gets curve and LOQ only, and any other sample use only raises the
            // notification.
            if ((point.SampleUse == SampleUseEnum.Blank ||
                        point.SampleUse == SampleUseEnum.Standard))
            {
                if (point.SampleUse == SampleUseEnum.Blank)
                {
                    AnalytePoint.CalculateBackground(Points, true);
                }


                //Recalculating the model with the current fit!
                Curve.CalculateCurve(Points, true);
                Curve.CalculateLoq(Points, true);
            }

            NotifyOnPropertyChanged("AggregateCollection");
        }

        /// <summary>
        /// The changing notification is raised before the point is mutated, and the changed
        /// notification after. An aggregate row only toggles IsExpanded, while a leaf row flips
        /// Included and then follows the same recalculation rules as the checkbox.
        /// </summary>
        public void RowDoubleClicked(object currentItem)
        {
            if (currentItem == null)
                return;
            AnalytePoint point = (AnalytePoint)currentItem;
            NotifyOnPropertyChanging("AggregateCollection");
            if (point.IsAggregate)
            {
                point.IsExpanded = !point.IsExpanded;
            }
            else
            {
                point.Included = !point.Included;

                if ((point.SampleUse == SampleUseEnum.Blank ||
                             point.SampleUse == SampleUseEnum.Standard))
                {
                    if (point.SampleUse == SampleUseEnum.Blank)
                    {
                        AnalytePoint.CalculateBackground(Points, true);
                    }
                    //Recalculating the model with the current fit!
                    Curve.CalculateCurve(Points, true);
                    Curve.CalculateLoq(Points, true);

                }
            }

            NotifyOnPropertyChanged("AggregateCollection");
        }

        /// <summary>
        /// Sets IsExpanded on each point enumerated from AggregatePoints. When no Points list has
        /// been assigned, nothing happens.
        /// </summary>
        public void ExpandAllRows(object obj)
        {


            if (AggregatePoints != null)
            {
                NotifyOnPropertyChanging("ExpandAllRowsCommand");
                foreach (AnalytePoint pt in AggregatePoints)
                {
                    pt.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Mirror of ExpandAllRows that sets IsExpanded to false, and it likewise does nothing
        /// while AggregatePoints is null.
        /// </summary>
        public void CollapseAllRows(object obj)
        {


            if (AggregatePoints != null)
            {
                NotifyOnPropertyChanging("CollapseAllRowsCommand");
                foreach (AnalytePoint pt in AggregatePoints)
                {
                    pt.IsExpanded = false;
                }
            }
        }

        /// <summary>
        /// Reacts only to presses on a node's expand button. The node's point becomes SelectedItem
        /// and the changing notification is raised during the preview phase, ahead of the grid's
        /// own handling of the press.
        /// </summary>
        public void PreviewMouseDown(object obj)
        {
            if (obj != null)
            {
                var d = obj as MouseButtonEventArgs;

                var gridView = d.Source as TreeListView;
                if (gridView != null)
                {
                    var hitInfo = gridView.CalcHitInfo(d.GetPosition(gridView));
                    if (hitInfo.InNodeExpandButton)
                    {
                        AnalytePoint pt = gridView.GetNodeByRowHandle(hitInfo.RowHandle).Content as AnalytePoint;
                        if (pt != null)
                        {
                            SelectedItem = pt;
                            NotifyOnPropertyChanging("AggregateCollection");
                        }

                    }
                }
            }
        }

        /// <summary>
        /// The exact modifier must be Control, so Ctrl+Shift does not qualify. The notification
        /// fires only for Ctrl+Left on an expanded selected item or Ctrl+Right on a collapsed one.
        /// Other keys, or no selection, do nothing.
        /// </summary>
        public void PreviewKeyDown(object obj)
        {
            var d = obj as KeyEventArgs;
            if (d != null && d.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                if (SelectedItem != null)
                {
                    if (d.Key == Key.Left)
                    {

                        if (SelectedItem.IsExpanded)
                        {
                            NotifyOnPropertyChanging("AggregateCollection");
                        }
                    }
                    else
                    {
                        if (d.Key == Key.Right && SelectedItem.IsExpanded == false)
                        {
                            NotifyOnPropertyChanging("AggregateCollection");
                        }
                    }

                }
            }
        }
    }
}
