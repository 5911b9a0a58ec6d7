/*
 * Drives a tree-list grid of multi-analyte sample rows. Assigning Analytes builds the column
 * descriptors (seven fixed columns, then one per analyte) and a fresh aggregate row collection.
 * Analyte property changes then update their columns in place and set a flag, so the next time
 * IsVisible turns true the columns are rebuilt. User edits such as expanding a row, toggling a
 * row's Included cell or double-clicking an analyte cell first raise PropertyChanging with a
 * "ResultsHistoryModel~" name carrying a JSON snapshot, then apply the change and ask the affected
 * analytes to recalculate. An analyte column is tied to an analyte only by position: the n-th
 * column that has a BindingPath belongs to Analytes[n].
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Jaldevan.Core;
using DevExpress.Xpf.Grid.TreeList;
using Obnodex.Core.DataClasses;
using Obnodex.Results.Models;

namespace Obnodex.Results.ViewModels;

using ConcentrationCvLimitEnum = Jaldevan.Core.Curve.ConcentrationCvLimitEnum;
using RecoveryRangeEnum = Jaldevan.Core.Curve.RecoveryRangeEnum;

public class MultiAnalytePointListViewModel : ViewModelBase, IChildrenDisposableViewModel
{
    #region Constructors and Destructors
    
    /// <summary>
    /// Double-clicks go to RowDoubleClicked, and cell edits from the grid go to
    /// AggregatePointListChangingValue.
    /// </summary>
    public MultiAnalytePointListViewModel()
    {
        this.RowDoubleClickedCommand = new RelayCommand(this.RowDoubleClicked);
        this.AggregatePointListChangingValueCommand = new RelayCommand(this.AggregatePointListChangingValue);
    }
    
    #endregion

    #region fields definition
    
    private MultiAnalyteAggregateCollection _aggregatePoints;
    private MultiAnalytePoint _selectedItem;
    private ColumnInfo _plateIdColumn;
    private bool _runHasMultiplePlates;
    /// <summary>
    /// Set by Analytes_ItemPropertyChanged on any analyte property change and cleared by
    /// RefreshColumns; IsVisible reads it to decide whether a rebuild is pending.
    /// </summary>
    private bool _analyteDisplayUpdateRequest;
    /// <summary>
    /// Number of fixed columns RefreshColumns adds before the analyte columns (Assay Set, Sample,
    /// Use, Plate, Well(s), n, Included, at indices 0 to 6). Analyte i therefore sits at Columns[7
    /// + i], so this value must change whenever a fixed column is added or removed.
    /// </summary>
    private const int FIRSTANALYTECOLUMNINDEX = 7;
    private bool _isVisible;
    private FullyObservableCollection<AnalyteModel> _analytes;
    private ObservableCollection<ColumnInfo> _columns = new ObservableCollection<ColumnInfo>();
    #endregion

    #region Properties

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible != value)
            {
                _isVisible = value;
                // Columns are rebuilt only on becoming visible, and only if an analyte changed
                // since the last rebuild.
                if (_isVisible && _analyteDisplayUpdateRequest)
                {
                    this.RefreshColumns();
                }
                // Concentration CV and recovery range flags are recomputed each time the view
                // becomes visible, whether or not the columns were rebuilt.
                if (value) { this.UpdateConcCVAndRecoveryRangeCheck(); }
                this.NotifyOnPropertyChanged("IsVisible");
            }
        }

    }

    public ObservableCollection<ColumnInfo> Columns
    {
        get => _columns;
        private set
        {
            if (_columns != value)
            {
                _columns = value;
                this.NotifyOnPropertyChanged("Columns");
            }
        }
    }

    public FullyObservableCollection<AnalyteModel> Analytes
    {
        get => _analytes;
        set
        {
            if (_analytes != value)
            {
                // The handler is detached from the old collection first, so its later changes no
                // longer touch this view model's columns.
                if (this.Analytes != null)
                {
                    this.Analytes.ItemPropertyChanged -= this.Analytes_ItemPropertyChanged;
                }

                _analytes = value;
                
                if (this.Analytes != null)
                {
                    this.Analytes.ItemPropertyChanged += this.Analytes_ItemPropertyChanged;
                    // Columns are rebuilt before the points. Setting Analytes to null leaves the
                    // existing Columns and AggregatePoints in place.
                    this.RefreshColumns();
                    this.RefreshPoints();
                }

                this.NotifyOnPropertyChanged("Analytes");
            }
        }
    }

    public MultiAnalytePoint SelectedItem
    {
        get => _selectedItem;
        set
        {
            // There is no equality check, so a change notification is raised even when the same
            // item is assigned again.
            _selectedItem = value;
            this.NotifyOnPropertyChanged("SelectedItem");
        }
    }

    public MultiAnalyteAggregateCollection AggregatePoints
    {
        get => _aggregatePoints;
        private set
        {
            if (_aggregatePoints != value)
            {
                // Listeners get PropertyChanging before the handler is moved and the field is
                // swapped, and PropertyChanged after.
                this.NotifyOnPropertyChanging("AggregatePoints");
                if (_aggregatePoints != null)
                {
                    this.AggregatePoints.ItemPropertyChanging -= this.AggregatePoints_ItemPropertyChanging;
                }
                
                _aggregatePoints = value;
                if (_aggregatePoints != null)
                {
                    this.AggregatePoints.ItemPropertyChanging += this.AggregatePoints_ItemPropertyChanging;
                }
                this.NotifyOnPropertyChanged("AggregatePoints");
            }
        }
    }
    
    
    private void AggregatePoints_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
    {
        Trace.WriteLine($"Sender: {sender.GetType()} -- AggregatePoints_ItemPropertyChanged: {e.PropertyName}");
        MultiAnalytePoint itemAnalyte = (sender as MultiAnalyteAggregateCollection)[e.CollectionIndex];

        if (e.PropertyName == "Included" || e.PropertyName.Contains("AnalytePointsIncluded"))
        {
        }
        else if (e.PropertyName == "IsExpanded")
        {
            // expand/collapse properties do not need to be saved on every change
        }
    }


    /// <summary>
    /// Only IsExpanded changes are recorded. The snapshot is built while the row still holds its
    /// old expanded state, because this is the "changing" event.
    /// </summary>
    private void AggregatePoints_ItemPropertyChanging(object sender, ItemPropertyChangingEventArgs e)
    {
        MultiAnalytePoint fromCollection = (sender as MultiAnalyteAggregateCollection)[e.CollectionIndex];
        if (e.PropertyName == "IsExpanded")
        {
            Trace.WriteLine($"Sender: {sender.GetType()} --AggregatePoints_ItemPropertyChanging: {e.PropertyName}");
            var rhm = new ResultsHistoryModel(fromCollection);
            rhm.HistoryType = ResultsHistoryModel.ResultsHistoryModelType.Expanded;
            this.NotifyOnPropertyChanging($"ResultsHistoryModel~{rhm.ToJson()}");
        }
    }
    

   


    #endregion

    public ICommand RowDoubleClickedCommand { get; set; }
    public ICommand IncludedCheckboxClickedCommand { get; set; }
    public ICommand AggregatePointListChangingValueCommand { get; set; }
    public event Action<bool> CopyRowsToClipboardRequested = null;


    #region Methods

    public bool RunHasMultiplePlates
    {
        get => _runHasMultiplePlates;
        // The stored plate column is toggled directly, and RefreshColumns also reads this value as
        // the plate column's starting visibility.
        set
        {
            if (_runHasMultiplePlates != value)
            {
                _runHasMultiplePlates = value;
                if (_plateIdColumn != null)
                {
                    _plateIdColumn.Visible = value;
                }

                this.NotifyOnPropertyChanged("RunHasMultiplePlates");
            }
        }
    }
    public event Action<bool> ExpandCollapseAllRowsRequested = null;
    
    /// <summary>
    /// Forwards the request to whatever subscribed; with no subscriber nothing happens.
    /// </summary>
    public void CopyRowsToClipboard(bool isReplicates)
    {
        if (this.CopyRowsToClipboardRequested != null)
            this.CopyRowsToClipboardRequested(isReplicates);
    }


    /// <summary>
    /// The changing/changed pair around the event marks the bulk expand or collapse as a single
    /// operation for listeners. Nothing is raised when there is no subscriber.
    /// </summary>
    public void ExpandCollapseAllRows(bool expand)
    {
        if (this.ExpandCollapseAllRowsRequested != null)
        {
            this.NotifyOnPropertyChanging("ExpandCollapseAllRows");
            this.ExpandCollapseAllRowsRequested(expand);
            this.NotifyOnPropertyChanged("ExpandCollapseAllRows");
        }
    }

    /// <summary>
    /// Rebuilds every column from scratch and clears the pending-update flag. It reads
    /// Analytes.Count, so Analytes must be non-null when this runs.
    /// </summary>
    private void RefreshColumns()
    {
        _analyteDisplayUpdateRequest = false;
        this.Columns.Clear();
        _plateIdColumn = null;

        var column = new ColumnInfo
        {
            Header = "Assay Set",
            FieldName = "AssaySet",
            SortedAscending = true,
            Width = 55,
            Visible = true,
            VisibleIndex = 0,
        };
        this.Columns.Add(column);

        column = new ColumnInfo()
        {
            Header = "Sample",
            FieldName = "SampleName",
            Width = 100,
            Visible = true,
            VisibleIndex = 1
        };
        this.Columns.Add(column);

        column = new ColumnInfo()
        {
            Header = "Use",
            FieldName = "SampleUse",
            SortFieldName = "SampleUseSortValue",
            SortedAscending = true,
            Width = 100,
            Visible = true,
            VisibleIndex = 2
        };
        this.Columns.Add(column);

        column = new ColumnInfo()
        {
            Header = "Plate",
            FieldName = "PlateId",
            Width = 60,
            Visible = this.RunHasMultiplePlates
        };
        this.Columns.Add(column);
        // The plate column is kept so RunHasMultiplePlates can show or hide it later without a
        // rebuild.
        column.VisibleIndex = 3;
        _plateIdColumn = column;
        
        column = new ColumnInfo()
        {
            Header = "Well(s)",
            FieldName = "WellName",
            SortFieldName = "WellNumber",
            Width = 60,
            Visible = true,
            VisibleIndex = 4
        };
        this.Columns.Add(column);

        column = new ColumnInfo()
        {
            Header = "n",
            FieldName = "IncludedCount",
            Width = 40,
            Visible = true,
            VisibleIndex = 5
        };
        this.Columns.Add(column);

        column = new ColumnInfo()
                     {
                         Header = "Included",
                         FieldName = "Included",
                         Width = 60,
                         AllowEditing = true,
                         Visible = true,
                         VisibleIndex = 6
                     };
        this.Columns.Add(column);

        // Each analyte column binds through the row's point list. For i = 2 the path is
        // "AnalytePoints[2].ActiveFieldValue". Tag holds the bead region id that RowDoubleClicked
        // matches against its parameter, and visibility follows the analyte's Included flag.
        for (int i = 0; i < this.Analytes.Count; i++)
        {
            AnalyteModel analyte = this.Analytes[i];
            column = new ColumnInfo();
            if (string.IsNullOrEmpty(analyte.AnalyteName))
            {
                column.Header = "";
            }
            else
            {
                column.Header = analyte.AnalyteName;
            }

            column.BindingPath = $"{nameof(MultiAnalytePoint.AnalytePoints)}[{i}].{nameof(AnalytePoint.ActiveFieldValue)}";
            column.DisplayFormat = "0.00";
            column.Width = 100;
            column.Visible = analyte.Included;
            column.Tag = analyte.BeadRegionId;
            this.Columns.Add(column);
        }

        // A second pass sets display order from DisplayIndex, leaving the Columns order untouched.
        // For example, if Analytes[0] has DisplayIndex 2, Columns[7] gets VisibleIndex 9.
        for (int i = 0; i < this.Analytes.Count; i++)
        {
            AnalyteModel analyte = this.Analytes[i];
            this.Columns[MultiAnalytePointListViewModel.FIRSTANALYTECOLUMNINDEX + i].VisibleIndex = MultiAnalytePointListViewModel.FIRSTANALYTECOLUMNINDEX + analyte.DisplayIndex;
        }
    }

    /// <summary>
    /// Empties the old collection and creates a new one from the analytes through the property
    /// setter, so change notifications fire. With no analytes the field stays null.
    /// </summary>
    private void RefreshPoints()
    {
        if (this._aggregatePoints != null)
        {
            this._aggregatePoints.Clear();
        }
        this._aggregatePoints = null;

        if (this.Analytes != null && this.Analytes.Count > 0)
        {
            this.AggregatePoints = new MultiAnalyteAggregateCollection(this.Analytes);
        }
    }

    /// <summary>
    /// Goes through each aggregate row and each analyte in order, pairing analyte position i with
    /// AnalytePoints[i]. i advances even when no curve data matches the row's assay set string.
    /// Replicates get only the recovery flag, not the CV flag.
    /// </summary>
    private void UpdateConcCVAndRecoveryRangeCheck()
    {
        if (this.AggregatePoints == null) { return; }
        foreach (MultiAnalytePoint aggregate in this.AggregatePoints)
        {
            int i = 0;
            foreach (AnalyteModel analyte in Analytes)
            {
                var curveModel = analyte.CurveData.Find(cd => cd.AssaySet == aggregate.AssaySet.ToString());
                var ap = aggregate.AnalytePoints[i];
                if (curveModel != null && ap != null)
                {
                    int c = (int)curveModel.ConcentrationCvLimit;
                    // The CV is in range unless a limit is set and the CV percent exceeds the
                    // limit's integer value.
                    ap.ConcCVInRange = curveModel.ConcentrationCvLimit == ConcentrationCvLimitEnum.none ? true : !(ap.ConcentrationCvPercent > c);

                    // The range runs symmetrically around 100 percent. If the enum's integer value
                    // were 20, the floor would be 80 and the ceiling 120, so 85 is in range and
                    // 125 is not.
                    int recoveryFloor = 100 - (int)curveModel.RecoveryRange.Value;
                    int recoveryCeiling = 100 + (int)curveModel.RecoveryRange.Value;
                    ap.RecoveryInRange = curveModel.RecoveryRange.Value == RecoveryRangeEnum.None ? true : ap.RecoveryPercent >= recoveryFloor && ap.RecoveryPercent <= recoveryCeiling;
                    foreach (AnalytePoint apReplicate in ap.Replicates)
                    {
                        apReplicate.RecoveryInRange = curveModel.RecoveryRange.Value == RecoveryRangeEnum.None ? true : apReplicate.RecoveryPercent >= recoveryFloor && apReplicate.RecoveryPercent <= recoveryCeiling;
                    }
                }
                i++;
            }
        }
    }

    /// <summary>
    /// Grid cell edits arrive here. The history snapshot is raised first, then the editor is
    /// closed, then IncludedCheckboxHandler spreads the row's Included value.
    /// </summary>
    public void AggregatePointListChangingValue(object obj)
    {
        if (obj is TreeListCellValueChangedEventArgs e)
        {
            if (e.Row is MultiAnalytePoint map)
            {
                var rhm = new ResultsHistoryModel(map) { HistoryType = ResultsHistoryModel.ResultsHistoryModelType.MultiAnalyteIncluded };
                this.NotifyOnPropertyChanging($"ResultsHistoryModel~{rhm.ToJson()}");
                (e.Source as DevExpress.Xpf.Grid.TreeListView).CloseEditor();
                this.IncludedCheckboxHandler(map);
            }
        }
    }


    /// <summary>
    /// A replicate row applies its value to its own analyte points and recalculates. An aggregate
    /// row applies its value to every replicate without recalculating each one, then recalculates
    /// all analytes once, but only for Unknown or Standard rows. A null Included (indeterminate)
    /// does nothing.
    /// </summary>
    public void IncludedCheckboxHandler(object currentItem)
    {
        if (currentItem == null) { return; }

        MultiAnalytePoint map = (MultiAnalytePoint)currentItem;
        if (!map.IsAggregate)
        {
            if (!map.Included.HasValue) { return; }
            bool value = map.Included.Value;
            this.UpdateIncludedOnMultiAnalytePointReplicate(map, value, true);
        }
        else
        {
            if (!map.Included.HasValue) { return; }
            bool value = map.Included.Value;
            foreach (MultiAnalytePoint item in map.Replicates)
            {
                this.UpdateIncludedOnMultiAnalytePointReplicate(item, value, false);
            }
            if (map.SampleUse == SampleUseEnum.Unknown || map.SampleUse == SampleUseEnum.Standard)
            {
                foreach (AnalyteModel a in Analytes)
                {
                    a.PerformCalculations(true);
                }
            }
        }
    }

    /// <summary>
    /// On an aggregate row, a double-click toggles expansion, which the collection reports through
    /// ItemPropertyChanging. On a replicate row, the parameter is treated as a bead region id and
    /// matched against the analyte column tags.
    /// </summary>
    private void RowDoubleClicked(object parameter)
    {
        if (parameter == null) { return; }

        if (this.SelectedItem == null)
        {
            return;
        }

        MultiAnalytePoint map = SelectedItem;
        if (map.IsAggregate)
        {
            map.IsExpanded = !map.IsExpanded;
        }
        else
        {
            Trace.WriteLine("RowDoubleClicked");
            int bioplexIndex = (int)parameter;
            bool needsRefresh = false;
            int analyteIndex = 0;
            foreach (ColumnInfo item in this.Columns)
            {
                if (item.BindingPath != null)
                {
                    if (item.Tag == bioplexIndex)
                    {
                        needsRefresh = true;
                        break;
                    }

                    // Only analyte columns are counted, so analyteIndex becomes the matching
                    // analyte's position. For example, a tag match on the third analyte column
                    // gives index 2. With no match, nothing is changed.
                    analyteIndex++;
                }
            }

            if (needsRefresh)
            {
                var rhm = new ResultsHistoryModel(map) { HistoryType = ResultsHistoryModel.ResultsHistoryModelType.AnalyteIncluded, AnalyteChangeIndex = analyteIndex };
                this.NotifyOnPropertyChanging($"ResultsHistoryModel~{rhm.ToJson()}");
                this.AnalyteLevelMultiAnalytePointIncludeHandler(map, analyteIndex);
            }
        }
    }

    /// <summary>
    /// A null Included becomes true. Only Unknown and Standard rows trigger recalculation, and only
    /// for the one analyte at that index. Standard rows also need background recalculation.
    /// </summary>
    public void AnalyteLevelMultiAnalytePointIncludeHandler(MultiAnalytePoint map, int analyteIndex)
    {
        int index = analyteIndex;

        // Toggle value
        map.AnalytePoints[index].Included = map.AnalytePoints[index].Included.HasValue ? !map.AnalytePoints[index].Included.Value : true;

        if (map.SampleUse == SampleUseEnum.Unknown || map.SampleUse == SampleUseEnum.Standard)
        {
            AnalyteModel analyte = Analytes[index];
            if (map.SampleUse == SampleUseEnum.Standard)
            {
                analyte.NeedsBackgroundCalculation = true;
            }

            analyte.NeedsCurveAndLoqCalculation = true;
            analyte.PerformCalculations(true);
        }
    }

    /// <summary>
    /// Points and analytes are paired by position. An analyte is flagged for recalculation only
    /// when its point's value actually changes, and a null Included counts as changed.
    /// </summary>
    private void UpdateIncludedOnMultiAnalytePointReplicate(MultiAnalytePoint map, bool newValue, bool performCalculations)
    {
        int analyteIndex = 0;
        foreach (AnalytePoint ap in map.AnalytePoints)
        {
            if (map.SampleUse == SampleUseEnum.Unknown || map.SampleUse == SampleUseEnum.Standard)
            {
                if (ap.Included != newValue)
                {
                    AnalyteModel analyte = Analytes[analyteIndex];
                    if (map.SampleUse == SampleUseEnum.Standard)
                    {
                        analyte.NeedsBackgroundCalculation = true;
                    }

                    analyte.NeedsCurveAndLoqCalculation = true;
                }
            }

            ap.Included = newValue;
            analyteIndex++;
        }

        // The aggregate path passes false here, so recalculation runs once after all replicates
        // are updated rather than once per replicate.
        if (performCalculations)
        {
            if (map.SampleUse == SampleUseEnum.Unknown || map.SampleUse == SampleUseEnum.Standard)
            {
                foreach (AnalyteModel a in Analytes)
                {
                    a.PerformCalculations(true);
                }
            }
        }
    }

    /// <summary>
    /// Any analyte property change marks the columns as stale. The four handled names are also
    /// applied straight to the matching column so the grid updates before any rebuild. The event
    /// args are cast to ItemPropertyChangedEventArgs to get the collection index.
    /// </summary>
    private void Analytes_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _analyteDisplayUpdateRequest = true; // will be set to false in RefreshColumns method
        
        if (e.PropertyName == "AnalyteName")
        {
            AnalyteModel changedAnalyte = this.Analytes[((ItemPropertyChangedEventArgs)e).CollectionIndex];
            ColumnInfo columnInfo = this.FindColumn(changedAnalyte);
            if (columnInfo != null)
            {
                if (string.IsNullOrEmpty(changedAnalyte.AnalyteName))
                {
                    columnInfo.Header = "";
                }
                else
                {
                    columnInfo.Header = changedAnalyte.AnalyteName;
                }
            }
        }
        else if (e.PropertyName == "Included")
        {
            AnalyteModel changedAnalyte = this.Analytes[((ItemPropertyChangedEventArgs)e).CollectionIndex];
            ColumnInfo columnInfo = this.FindColumn(changedAnalyte);
            if (columnInfo != null)
            {
                columnInfo.Visible = changedAnalyte.Included;
            }
        }
        else if (e.PropertyName == "DisplayIndex")
        {
            AnalyteModel changedAnalyte = this.Analytes[((ItemPropertyChangedEventArgs)e).CollectionIndex];
            ColumnInfo columnInfo = this.FindColumn(changedAnalyte);
            if (columnInfo != null)
            {
                columnInfo.VisibleIndex = MultiAnalytePointListViewModel.FIRSTANALYTECOLUMNINDEX + changedAnalyte.DisplayIndex;
            }
        }
        else if (e.PropertyName == "BeadRegionId")
        {
            AnalyteModel changedAnalyte = this.Analytes[((ItemPropertyChangedEventArgs)e).CollectionIndex];
            ColumnInfo columnInfo = this.FindColumn(changedAnalyte);
            if (columnInfo != null)
            {
                columnInfo.Tag = changedAnalyte.BeadRegionId;
            }
        }
    }

    /// <summary>
    /// Finds the analyte's position by reference, then returns the column that many analyte columns
    /// in, counted in Columns order rather than by VisibleIndex. Returns null if the analyte is not
    /// in the collection or there are too few analyte columns.
    /// </summary>
    private ColumnInfo FindColumn(AnalyteModel changedAnalyte)
    {
        int i = -1;
        int analyteIndex = -1;
        foreach (AnalyteModel a in Analytes)
        {
            i++;
            if (a == changedAnalyte)
            {
                analyteIndex = i;
                break;
            }
        }

        if (analyteIndex >= 0)
        {
            i = -1;
            foreach (ColumnInfo column in Columns)
            {
                if (column.BindingPath != null)
                {
                    i++;
                    if (i == analyteIndex)
                    {
                        return column;
                    }
                }
            }
        }

        return null;
    }


    #endregion

    /// <summary>
    /// Detaches only the analyte handler; Analytes must be non-null here.
    /// </summary>
    public void CleanUp()
    {
        this.Analytes.ItemPropertyChanged -= this.Analytes_ItemPropertyChanged;
    }
}
