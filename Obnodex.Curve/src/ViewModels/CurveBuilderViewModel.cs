/*
 * Coordinates a curve-building screen for a run. It holds one analyte collection and several child
 * view models, and keeps all of them pointed at the points, CurveModel and GraphSetting of the
 * selected analyte and assay set. Selections made in the selector flow into SelectedAnalyte and
 * SelectedAssaySet, and from there into RefreshViewModels, which filters the points by assay set
 * and hands the same collection and curve to every child. User edits are recorded before they take
 * effect: PropertyChanging and request handlers push the prior state, paired with RunName, onto
 * the base-class undo stack. HistoryAction later receives such a state, dispatches on its runtime
 * type, applies it while UndoRedoHistoryPause is raised, and returns the state it replaced in the
 * same form.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Jaldevan.Core;
using Jaldevan.Core.Curve;
using Jaldevan.Core.Wpf.Services;
using DevExpress.Mvvm.Native;
using Obnodex.Core;
using Obnodex.Core.DataClasses;
using Obnodex.Curve.Models;
using Newtonsoft.Json;

namespace Obnodex.Curve.ViewModels
{
    /// <summary>
    /// Data arrives through the base hooks OnSetAnalytes and OnSetRunData and through the
    /// visibility overrides. The constructor only builds the children and wires their events, so
    /// the children show nothing until analytes are set.
    /// </summary>
    public class CurveBuilderViewModel : RunViewModelBase
    {

        /// <summary>
        /// Replaced wholesale by OnSetAnalytes. Each child that holds the collection is reassigned
        /// there as well.
        /// </summary>
        private ObservableCollection<AnalyteModel> _analytes;
        /// <summary>
        /// The analyte whose PropertyChanged is subscribed. RefreshViewModels can also write this
        /// field directly when an assay set is chosen before any analyte.
        /// </summary>
        private AnalyteModel _selectedAnalyte;
        /// <summary>
        /// Held as text and matched against CurveModel.AssaySet and GraphSetting.AssaySet strings.
        /// </summary>
        private string _selectedAssaySet;
        private bool _runHasMultiplePlates;

        /// <summary>
        /// Invoked with the clicked chart item. Only AnalytePoint items are acted on.
        /// </summary>
        public ICommand CurvePointClickedCommand { get; private set; }
        public ICommand UndoLastActionCommand { get; private set; }
        public ICommand RedoLastActionCommand { get; private set; }

        public AnalyteModel SelectedAnalyte
        {
            get { return _selectedAnalyte; }
            set
            {
                // The equality guard ends the loop that starts when RefreshViewModels writes this
                // analyte back to the selector and the selector's change event sets it here again.
                if (_selectedAnalyte != value)
                {
                    // Moving the subscription from the old analyte to the new one means only the
                    // current analyte can retitle the chart through
                    // _selectedAnalyte_PropertyChanged.
                    if (_selectedAnalyte != null)
                        _selectedAnalyte.PropertyChanged -= _selectedAnalyte_PropertyChanged;
                    _selectedAnalyte = value;
                    if (_selectedAnalyte != null)
                        _selectedAnalyte.PropertyChanged += _selectedAnalyte_PropertyChanged;
                    // The refresh runs before the notification, so listeners of SelectedAnalyte
                    // see children that already point at the new analyte's points and curve.
                    RefreshViewModels();
                    NotifyOnPropertyChanged(nameof(CurveBuilderViewModel.SelectedAnalyte));
                }
            }
        }

        public string SelectedAssaySet
        {
            get { return _selectedAssaySet; }
            set
            {
                if (_selectedAssaySet != value)
                {
                    // The setter does not refresh the children.
                    // AnalyteSelectorViewModel_PropertyChanged calls RefreshViewModels right after
                    // assigning this property.
                    _selectedAssaySet = value;
                    // Copying the set into the analyte means a serialized analyte carries its
                    // assay set. HistoryAction's analyte branch restores that value.
                    if (_selectedAnalyte != null)
                        _selectedAnalyte.SelectedAssaySet = _selectedAssaySet;
                    NotifyOnPropertyChanged(nameof(CurveBuilderViewModel.SelectedAssaySet));
                }
            }
        }


        public AnalyteSelectorViewModel AnalyteSelectorViewModel { get; }

        public PointListViewModel PointListViewModel { get; }

        public AggregatePointListViewModel AggregatePointListViewModel { get; }

        public CurveViewModel CurveViewModel { get; }

        public ConfigureViewModel ConfigureViewModel { get; }

        public CurveSettingsViewModel CurveSettingsViewModel { get; }

        public CurveParmsViewModel CurveParmsViewModel { get; }

        public GraphSettingsViewModel GraphSettingsViewModel { get; }

        public TableOptionsViewModel TableOptionsViewModel { get; }

        public bool RunHasMultiplePlates
        {
            get { return _runHasMultiplePlates; }
            set
            {
                if (_runHasMultiplePlates != value)
                {
                    _runHasMultiplePlates = value;
                    // Forwarded to both point lists. OnSetRunData sets it from the run's info.
                    PointListViewModel.RunHasMultiplePlates = value;
                    AggregatePointListViewModel.RunHasMultiplePlates = value;
                    NotifyOnPropertyChanged(nameof(CurveBuilderViewModel.RunHasMultiplePlates));
                }
            }
        }

        /// <summary>
        /// Every child exists before the first RefreshViewModels, which only happens later through
        /// OnSetAnalytes, a visibility change or a selection. The same _analytes instance is handed
        /// to the selector, configure and curve settings children.
        /// </summary>
        public CurveBuilderViewModel()
        {
            CurvePointClickedCommand = new RelayCommand(CurvePointClicked);
            UndoLastActionCommand = new RelayCommand(UndoLastAction);
            RedoLastActionCommand = new RelayCommand(RedoLastAction);

            AnalyteSelectorViewModel = new AnalyteSelectorViewModel();
            // Changing events push undo state before a change; changed events pass the new value
            // on to sibling view models. Both are hooked for the selector.
            AnalyteSelectorViewModel.PropertyChanged += AnalyteSelectorViewModel_PropertyChanged;
            AnalyteSelectorViewModel.PropertyChanging += AnalyteSelectorViewModel_PropertyChanging;

            PointListViewModel = new PointListViewModel();
            AggregatePointListViewModel = new AggregatePointListViewModel();
            // Only PropertyChanging is hooked for the aggregate list. It records selection and
            // expansion before they change.
            AggregatePointListViewModel.PropertyChanging += AggregatePointListViewModel_PropertyChanging;

            CurveViewModel = new CurveViewModel();
            CurveParmsViewModel = new CurveParmsViewModel();

            _analytes = new ObservableCollection<AnalyteModel>();
            _analytes.CollectionChanged += _analytes_CollectionChanged;
            AnalyteSelectorViewModel.Analytes = _analytes;

            ConfigureViewModel = new ConfigureViewModel();
            ConfigureViewModel.Analytes = _analytes;

            CurveSettingsViewModel = new CurveSettingsViewModel();
            CurveSettingsViewModel.PropertyChanging += CurveSettingsViewModel_PropertyChanging;
            CurveSettingsViewModel.PropertyChanged += CurveSettingsViewModel_PropertyChanged;
            CurveSettingsViewModel.Analytes = _analytes;

            GraphSettingsViewModel = new GraphSettingsViewModel();
            // Each apply-to-all request pushes one undo entry that covers every analyte. It then
            // copies the current toggle into each analyte's GraphSetting for the selected assay
            // set.
            GraphSettingsViewModel.PropertyChanged += _graphSettingsViewModel_PropertyChanged;
            GraphSettingsViewModel.PropertyChanging += _graphSettingsViewModel_PropertyChanging;
            GraphSettingsViewModel.CopyChartImageToClipboardRequested += _graphSettingsViewModel_CopyChartImageToClipboardRequested;
            GraphSettingsViewModel.ApplyToAllShowUnknownsRequested += _graphSettingsViewModel_ApplyToAllShowUnknownsRequested;
            GraphSettingsViewModel.ApplyToAllShowExpectedControlsRequested += _graphSettingsViewModel_ApplyToAllShowExpectedControlsRequested;
            GraphSettingsViewModel.ApplyToAllShowObservedControlsRequested += _graphSettingsViewModel_ApplyToAllShowObservedControlsRequested;
            GraphSettingsViewModel.ApplyToAllShowStandardsRequested += _graphSettingsViewModel_ApplyToAllShowStandardsRequested;
            GraphSettingsViewModel.ApplyToAllLogXAxisRequested += _graphSettingsViewModel_ApplyToAllLogXAxisRequested;
            GraphSettingsViewModel.ApplyToAllLogYAxisRequested += _graphSettingsViewModel_ApplyToAllLogYAxisRequested;

            TableOptionsViewModel = new TableOptionsViewModel();
            // Only ResetIncluded changes are recorded from the table options. Copy and
            // expand/collapse requests are forwarded to the aggregate list.
            TableOptionsViewModel.PropertyChanging += _tableOptionsViewModel_PropertyChanging;
            TableOptionsViewModel.CopyRowsToClipboardRequested += _tableOptionsViewModel_CopyRowsToClipboardRequested;
            TableOptionsViewModel.ExpandCollapseAllRowsRequested += _tableOptionsViewModel_ExpandCollapseAllRowsRequested;
        }

        /// <summary>
        /// Flags each aggregate's concentration CV and recovery, and each replicate's recovery,
        /// against the limits. A limit of 0 disables that check and marks everything in range.
        /// Example: percentageRecoveryLimit 20 gives the window 80 to 120, so a recovery of 119.5
        /// is in range and 121 is not. A consCVLimit of 15 keeps a CV of 15 in range and marks 15.1
        /// out. Replicates get no CV check.
        /// </summary>
        private void UpdateRangeChecks(int consCVLimit, int percentageRecoveryLimit)
        {
            int recoveryLowerLimit = 100 - percentageRecoveryLimit;
            int recoveryUpperLimit = 100 + percentageRecoveryLimit;

            AggregatePointListViewModel.AggregatePoints.ForEach(ap =>
            {
                ap.ConcCVInRange = consCVLimit == 0 || !(ap.ConcentrationCvPercent > consCVLimit);
                ap.RecoveryInRange = percentageRecoveryLimit == 0 || (ap.RecoveryPercent >= recoveryLowerLimit && ap.RecoveryPercent <= recoveryUpperLimit);
                foreach (AnalytePoint replicate in ap.Replicates)
                {
                    replicate.RecoveryInRange = percentageRecoveryLimit == 0 || (replicate.RecoveryPercent >= recoveryLowerLimit && replicate.RecoveryPercent <= recoveryUpperLimit);
                }
            });
        }

        /// <summary>
        /// Runs on every curve settings change, not only on limit changes, and acts only when both
        /// limits are chosen. The enums' integer values are passed on as the limits.
        /// </summary>
        private void CurveSettingsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is CurveSettingsViewModel vm && AggregatePointListViewModel.AggregatePoints != null)
            {
                if (vm.SelectedConcentrationCvLimit.HasValue && vm.SelectedRecoveryRange.HasValue)
                {
                    UpdateRangeChecks((int)vm.SelectedConcentrationCvLimit.Value, (int)vm.SelectedRecoveryRange.Value);
                }
            }
        }

        /// <summary>
        /// Replaces the analyte set. It detaches handlers from the old collection and seeds graph
        /// settings where none exist. It reassigns the collection to the children, takes the
        /// initial graph toggles from the first analyte's first setting, refreshes, and then
        /// selects the first Included analyte.
        /// </summary>
        protected override void OnSetAnalytes(FullyObservableCollection<AnalyteModel> oldAnalytes, FullyObservableCollection<AnalyteModel> newAnalytes)
        {
            base.OnSetAnalytes(oldAnalytes, newAnalytes);

            if (oldAnalytes != null)
            {
                foreach (var analyte in oldAnalytes)
                {
                    if (analyte.Points != null)
                        analyte.Points.CollectionChanged -= Points_CollectionChanged;
                }
                oldAnalytes.CollectionChanged -= _analytes_CollectionChanged;
                // Clearing through the setter detaches the old analyte's name handler before the
                // collection is swapped.
                SelectedAnalyte = null;
            }

            _analytes = newAnalytes;
            foreach (AnalyteModel analyte in _analytes)
            {
                // Only analytes with no graph settings at all get one GraphSetting per CurveData
                // entry here. An analyte that has settings for some assay sets gets the rest
                // lazily in RefreshViewModels.
                if (analyte.GraphSettings.Count == 0)
                {
                    analyte.CurveData.ForEach(cd =>
                    {
                        analyte.GraphSettings.Add(new GraphSetting { AssaySet = cd.AssaySet });
                    });
                }
            }

            AnalyteSelectorViewModel.Analytes = _analytes;

            // Runs after the selector holds the new collection, because the list is built from the
            // first analyte's points.
            UpdateAssaySetDropDownList();

            ConfigureViewModel.Analytes = _analytes;
            CurveSettingsViewModel.Analytes = _analytes;
            // The first analyte's first GraphSetting sets the initial toggles for the whole view.
            // RefreshViewModels then loads the selected assay set's own setting through
            // UpdateValuesFromModel.
            if (_analytes != null && _analytes.Count > 0 && _analytes[0].GraphSettings != null && _analytes[0].GraphSettings.Count > 0)
            {
                GraphSettingsViewModel.LogarithmicXAxis = _analytes[0].GraphSettings[0].LogarithmicXAxis;
                GraphSettingsViewModel.LogarithmicYAxis = _analytes[0].GraphSettings[0].LogarithmicYAxis;
                GraphSettingsViewModel.ShowUnknowns = _analytes[0].GraphSettings[0].ShowUnknowns;
                GraphSettingsViewModel.ShowObservedControls = _analytes[0].GraphSettings[0].ShowObservedControls;
                GraphSettingsViewModel.ShowExpectedControls = _analytes[0].GraphSettings[0].ShowExpectedControls;
                GraphSettingsViewModel.ShowExpectedStandards = _analytes[0].GraphSettings[0].ShowExpectedStandards;
                GraphSettingsViewModel.ShowObservedStandards = _analytes[0].GraphSettings[0].ShowObservedStandards;

                // The chart is set directly as well, because the graph settings change handler
                // forwards to the chart only when a GraphSetting for the current selection exists.
                CurveViewModel.LogarithmicXAxis = GraphSettingsViewModel.LogarithmicXAxis;
                CurveViewModel.LogarithmicYAxis = GraphSettingsViewModel.LogarithmicYAxis;
                CurveViewModel.ShowUnknowns = GraphSettingsViewModel.ShowUnknowns;
                CurveViewModel.ShowObservedControls = GraphSettingsViewModel.ShowObservedControls;
                CurveViewModel.ShowExpectedControls = GraphSettingsViewModel.ShowExpectedControls;
                CurveViewModel.ShowExpectedStandards = GraphSettingsViewModel.ShowExpectedStandards;
                CurveViewModel.ShowObservedStandards = GraphSettingsViewModel.ShowObservedStandards;
            }

            RefreshViewModels();

            if (_analytes != null)
            {
                _analytes.CollectionChanged += _analytes_CollectionChanged;
                if (_analytes.Count > 0)
                {
                    // If no analyte is Included, the selection stays as RefreshViewModels left it.
                    foreach (AnalyteModel analyte in _analytes)
                    {
                        if (analyte.Included)
                        {
                            SelectedAnalyte = analyte;
                            break;
                        }
                    }
                    // Every analyte's Points collection gets a handler that throws on any change,
                    // which keeps the point lists fixed. HistoryActionForCurveCalculation copies
                    // flags by index and depends on this.
                    foreach (AnalyteModel analyte in _analytes)
                    {
                        if (analyte.Points != null)
                            analyte.Points.CollectionChanged += Points_CollectionChanged;
                    }
                }
            }
        }

        protected override void OnSetRunData(RunData runData)
        {
            base.OnSetRunData(runData);
            if (runData != null && runData.InfoData != null)
            {
                // Updated only when the run has InfoData; otherwise the previous value stays.
                RunHasMultiplePlates = runData.InfoData.RunHasMultiplePlates;
            }
        }

        protected override void OnIsVisibleChanging(bool isBecomingVisible)
        {
            base.OnIsVisibleChanging(isBecomingVisible);

            // On becoming visible it recalculates the selected analyte, lets the selector do its
            // own tasks, rebuilds the assay set list and refreshes the children, with
            // UndoRedoHistoryPause held true. RefreshViewModels lowers the flag inside, and it is
            // lowered again at the end.
            if (isBecomingVisible)
            {
                UndoRedoHistoryPause = true;
                PerformAnalyteModelCalculations();
                AnalyteSelectorViewModel.PerformBecomingVisibleTasks();
                UpdateAssaySetDropDownList();
                RefreshViewModels();
                UndoRedoHistoryPause = false;
            }
        }

        /// <summary>
        /// Syncs the selector's assay set list with the positive AssaySet numbers in the first
        /// analyte's points. Entries that are not found are removed and missing ones are added. The
        /// list is then replaced by a sorted copy, and the selection moves to the first entry if it
        /// no longer exists. Example: points in sets 0, 2, 2 and 3 with a list of "1" and "2" give
        /// "2" and "3", and a selection of "1" becomes "2".
        /// </summary>
        private void UpdateAssaySetDropDownList()
        {
            if (_analytes == null || _analytes.Count == 0)
                return;

            // Only the first analyte's points are read; other analytes' assay sets are not
            // consulted.
            List<int> runAssaySets = _analytes[0].Points.Where(p => p.AssaySet > 0).Select(p => p.AssaySet).Distinct().OrderBy(n => n).ToList();

            List<string> distinctListRemove = new List<string>();
            foreach (string assay in AnalyteSelectorViewModel.AssaySetList)
            {
                // Each list entry must parse as an integer, since Convert.ToInt64 throws on text
                // that does not.
                if (!runAssaySets.Contains((int)Convert.ToInt64(assay)))
                {
                    distinctListRemove.Add(assay);
                }
            }

            if (distinctListRemove != null && distinctListRemove.Count > 0)
                distinctListRemove.ForEach(assaySetRemove => AnalyteSelectorViewModel.AssaySetList.Remove(assaySetRemove));

            foreach (int assaySet in runAssaySets)
            {
                if (!AnalyteSelectorViewModel.AssaySetList.Contains(assaySet.ToString()))
                    AnalyteSelectorViewModel.AssaySetList.Add(assaySet.ToString());
            }

            // A new collection is assigned rather than sorting in place, so the selector receives
            // a fresh instance.
            AnalyteSelectorViewModel.AssaySetList = new ObservableCollection<string>(AnalyteSelectorViewModel.AssaySetList.OrderBy(s => s));

            // When the list is empty, the selection is left unchanged.
            if (AnalyteSelectorViewModel.AssaySetList.Count() > 0 && !AnalyteSelectorViewModel.AssaySetList.Contains(AnalyteSelectorViewModel.SelectedAssaySet))
                AnalyteSelectorViewModel.SelectedAssaySet = AnalyteSelectorViewModel.AssaySetList.FirstOrDefault().ToString();
        }

        protected override void OnIsVisibleChanged(bool isVisible)
        {
            base.OnIsVisibleChanged(isVisible);

            // Visibility is forwarded so the aggregate list knows when it is shown.
            AggregatePointListViewModel.IsVisible = isVisible;
        }

        /// <summary>
        /// Applies one stored undo or redo state and returns what it replaced, dispatching on the
        /// state's runtime type. A string is tried, in order, as aggregate point JSON, analyte
        /// JSON, curve settings JSON and graph settings JSON. Each branch falls through when
        /// deserialization gives null or, for the first three, when no target or analytes are
        /// found, so branch order decides which reading wins. Enums, analyte lists, point lists and
        /// graph tuple lists each have their own handler, and any other type returns null.
        /// </summary>
        public override object HistoryAction(object state)
        {
            Type stateType = state.GetType();

            // Action string if User resets point inclusion from Options view
            if (stateType == typeof(string))
            {
                AnalytePoint aggyPointSelected = JsonConvert.DeserializeObject<AnalytePoint>((string)state);
                if (aggyPointSelected != null)
                {
                    // Aggregates are matched on SampleUse followed by GroupNumber as text; for
                    // example, X and 4 give X4.
                    AnalytePoint aggyPoint = AggregatePointListViewModel.AggregatePoints.FirstOrDefault(a => string.Format("{0}{1}", a.SampleUse, a.GroupNumber) == string.Format("{0}{1}", aggyPointSelected.SampleUse, aggyPointSelected.GroupNumber));
                    if (aggyPoint != null)
                    {
                        return HistoryActionForAggregatePointListViewModel(aggyPointSelected, aggyPoint);
                    }
                }
            }

            // Action string if User selects new analyte or assay set
            // Received string type because list contains multiple types
            if (stateType == typeof(string))
            {
                AnalyteModel analyteSelected = JsonConvert.DeserializeObject<AnalyteModel>((string)state);
                if (analyteSelected != null)
                {
                    // Matched by AnalyteName. The state returned is the previously selected
                    // analyte as JSON, the same shape that
                    // AnalyteSelectorViewModel_PropertyChanging pushes.
                    AnalyteModel analyte = AnalyteSelectorViewModel.Analytes.FirstOrDefault(csvm => csvm.AnalyteName == analyteSelected.AnalyteName);
                    if (analyte != null)
                    {
                        UndoRedoHistoryPause = true;

                        string analyteName = JsonConvert.SerializeObject(AnalyteSelectorViewModel.SelectedAnalyte);

                        AnalyteSelectorViewModel.SelectedAnalyte = analyte;
                        // Setting the selector's analyte can run
                        // AnalyteSelectorViewModel_PropertyChanged, which ends by lowering the
                        // pause, so the pause is raised again before the assay set is restored.
                        UndoRedoHistoryPause = true;
                        AnalyteSelectorViewModel.SelectedAssaySet = analyteSelected.SelectedAssaySet;

                        UndoRedoHistoryPause = false;

                        return analyteName;
                    }
                }
            }

            // Received string type because list contains multiple types
            if (stateType == typeof(string))
            {
                CurveSettingsViewModel curveSettingsViewModel = JsonConvert.DeserializeObject<CurveSettingsViewModel>((string)state);
                // Needs at least one analyte in the deserialized settings; a state with an empty
                // list falls on to the graph settings branch.
                if (curveSettingsViewModel != null && curveSettingsViewModel.Analytes.Count > 0)
                {
                    return HistoryActionForCurveCalculation(curveSettingsViewModel);
                }
            }

            // Received string type because list contains multiple types
            if (stateType == typeof(string))
            {
                GraphSettingsViewModel graphSettingsViewModel = JsonConvert.DeserializeObject<GraphSettingsViewModel>((string)state);
                if (graphSettingsViewModel != null)
                {
                    return HistoryActionForGraphSettings(graphSettingsViewModel);
                }
            }

            // Curve settings states arrive as boxed enums, because a boxed nullable that has a
            // value has the enum's runtime type.
            if (stateType.IsEnum)
            {
                return HistoryActionForCurveSettings(stateType, state);
            }

            if (stateType == typeof(List<AnalyteModel>))
            {
                return HistoryActionForCopyAllCurveSettings(state);
            }

            if (stateType == typeof(List<AnalytePoint>))
            {
                return HistoryActionForAggregatePointExpansion(state);
            }

            // These lists come from UpdateStack_GraphApplyToAll and from the return value of
            // HistoryActionForGraphSettingsCopyToAll.
            if (stateType == typeof(List<Tuple<string, string, int, string>>))
            {
                return HistoryActionForGraphSettingsCopyToAll(state);
            }

            return null;
        }

        protected void RedoLastAction(object obj)
        {
            // Shows a wait cursor while the base redo runs; passing null afterward restores the
            // default cursor.
            OSService.Instance.SetMouseCursor(Cursors.Wait);

            base.RedoLastAction(obj);

            OSService.Instance.SetMouseCursor(null);
        }

        protected void UndoLastAction(object obj)
        {
            // Uses the same wait-cursor bracket as RedoLastAction around the base undo.
            OSService.Instance.SetMouseCursor(Cursors.Wait);

            base.UndoLastAction(obj);

            OSService.Instance.SetMouseCursor(null);
        }

        /// <summary>
        /// Recalculates only the selected analyte, passing true to PerformCalculations, and does
        /// nothing when either the collection or the selection is missing.
        /// </summary>
        private void PerformAnalyteModelCalculations()
        {
            if ((_analytes != null) && (SelectedAnalyte != null))
            {
                SelectedAnalyte.PerformCalculations(true);
            }
        }

        /// <summary>
        /// Mirrors selector choices into this view model with the pause raised. An assay set change
        /// refreshes the children explicitly, because the SelectedAssaySet setter does not. An
        /// analyte change refreshes through the SelectedAnalyte setter. Null selections are
        /// ignored, so clearing the selector leaves the current selection here.
        /// </summary>
        private void AnalyteSelectorViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            AnalyteSelectorViewModel vm = (AnalyteSelectorViewModel)sender;
            if (vm != null)
            {
                UndoRedoHistoryPause = true;
                if (e.PropertyName == nameof(AnalyteSelectorViewModel.SelectedAssaySet) && vm.SelectedAssaySet != null)
                {
                    SelectedAssaySet = vm.SelectedAssaySet;
                    RefreshViewModels();
                }
                if (e.PropertyName == nameof(AnalyteSelectorViewModel.SelectedAnalyte) && vm.SelectedAnalyte != null)
                {
                    SelectedAnalyte = vm.SelectedAnalyte;
                }
                UndoRedoHistoryPause = false;
            }
        }

        /// <summary>
        /// Pushes the whole graph settings view model as JSON before any of its properties changes.
        /// HistoryActionForGraphSettings later restores from that JSON.
        /// </summary>
        private void _graphSettingsViewModel_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            if (sender is GraphSettingsViewModel vm)
            {
                Tuple<string, object> runHistoryStringPlusGraphSettingsString = Tuple.Create(RunName, (object)JsonConvert.SerializeObject(vm));
                UndoStackPush(runHistoryStringPlusGraphSettingsString, true);
            }
        }

        /// <summary>
        /// Forwards one changed toggle to both the chart and the GraphSetting of the selected
        /// analyte and assay set, so the choice persists per assay set. When no GraphSetting
        /// matches, nothing is forwarded, not even to the chart.
        /// </summary>
        private void _graphSettingsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            GraphSetting graphSetting = FetchGraphSettingDetail();

            if (graphSetting != null)
            {
                if (e.PropertyName == nameof(GraphSettingsViewModel.LogarithmicXAxis))
                {
                    CurveViewModel.LogarithmicXAxis = GraphSettingsViewModel.LogarithmicXAxis;
                    graphSetting.LogarithmicXAxis = GraphSettingsViewModel.LogarithmicXAxis;
                }

                else if (e.PropertyName == nameof(GraphSettingsViewModel.LogarithmicYAxis))
                {
                    CurveViewModel.LogarithmicYAxis = GraphSettingsViewModel.LogarithmicYAxis;
                    graphSetting.LogarithmicYAxis = GraphSettingsViewModel.LogarithmicYAxis;
                }

                else if (e.PropertyName == nameof(GraphSettingsViewModel.ShowUnknowns))
                {
                    CurveViewModel.ShowUnknowns = GraphSettingsViewModel.ShowUnknowns;
                    graphSetting.ShowUnknowns = GraphSettingsViewModel.ShowUnknowns;
                }

                else if (e.PropertyName == nameof(GraphSettingsViewModel.ShowExpectedControls))
                {
                    CurveViewModel.ShowExpectedControls = GraphSettingsViewModel.ShowExpectedControls;
                    graphSetting.ShowExpectedControls = GraphSettingsViewModel.ShowExpectedControls;
                }

                else if (e.PropertyName == nameof(GraphSettingsViewModel.ShowObservedControls))
                {
                    CurveViewModel.ShowObservedControls = GraphSettingsViewModel.ShowObservedControls;
                    graphSetting.ShowObservedControls = GraphSettingsViewModel.ShowObservedControls;
                }

                else if (e.PropertyName == nameof(GraphSettingsViewModel.ShowExpectedStandards))
                {
                    CurveViewModel.ShowExpectedStandards = GraphSettingsViewModel.ShowExpectedStandards;
                    graphSetting.ShowExpectedStandards = GraphSettingsViewModel.ShowExpectedStandards;
                }

                else if (e.PropertyName == nameof(GraphSettingsViewModel.ShowObservedStandards))
                {
                    CurveViewModel.ShowObservedStandards = GraphSettingsViewModel.ShowObservedStandards;
                    graphSetting.ShowObservedStandards = GraphSettingsViewModel.ShowObservedStandards;
                }
            }

        }

        private void _analytes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or replace in the analyte collection re-runs the fan-out to the
            // children.
            RefreshViewModels();
        }

        private void _graphSettingsViewModel_CopyChartImageToClipboardRequested()
        {
            CurveViewModel.CopyChartImageToClipboard();
        }

        /// <summary>
        /// Finds the GraphSetting of the selector's analyte whose AssaySet equals the selector's
        /// assay set. Returns null when any part of the selection is missing or no setting matches.
        /// </summary>
        private GraphSetting FetchGraphSettingDetail()
        {
            if (AnalyteSelectorViewModel.SelectedAnalyte == null || AnalyteSelectorViewModel.SelectedAssaySet == null || _analytes == null || _analytes.Count == 0)
                return null;

            var graphSetting = AnalyteSelectorViewModel.SelectedAnalyte.GraphSettings.Find(gs => gs.AssaySet == AnalyteSelectorViewModel.SelectedAssaySet);

            return graphSetting;
        }

        // Pushes each assay set GraphSetting list item to the list and sends Tuple to the stack
        public void UpdateStack_GraphApplyToAll(GraphSettingsHistoryAction option)
        {
            // Returns without pushing when there is no collection or no assay set.
            if (_analytes == null || AnalyteSelectorViewModel?.SelectedAssaySet == null)
                return;

            var boolAccessors = ResolveGraphSettingAccessor(option);
            var getter = boolAccessors.Getter;
            // ShowStandardsEnum has no single accessor, so it passes through with a null getter
            // and is handled through its two flags below.
            if (getter == null && option != GraphSettingsHistoryAction.ShowStandardsEnum)
                return;

            List<Tuple<string, string, int, string>> graphSettingInfo = new List<Tuple<string, string, int, string>>();
            foreach (AnalyteModel analyte in _analytes)
            {
                foreach (GraphSetting graphSetting in analyte.GraphSettings)
                {
                    if (graphSetting.AssaySet == AnalyteSelectorViewModel.SelectedAssaySet)
                    {
                        string currentValueString = string.Empty;
                        // Standards store both flags joined by a tilde, observed first; other
                        // options store one bool as text. Example: observed true and expected
                        // false give True~False.
                        if (option == GraphSettingsHistoryAction.ShowStandardsEnum)
                            currentValueString = graphSetting.ShowObservedStandards.ToString() + '~' + graphSetting.ShowExpectedStandards.ToString();
                        else
                            currentValueString = getter(graphSetting).ToString();

                        // Each entry holds the analyte name, the assay set, the option's integer
                        // value and the prior text, which is the shape
                        // HistoryActionForGraphSettingsCopyToAll reads.
                        graphSettingInfo.Add(Tuple.Create(analyte.AnalyteName, graphSetting.AssaySet, (int)option, currentValueString));
                    }
                }
            }

            // One entry is pushed for the whole apply-to-all, so a single undo restores every
            // analyte.
            UndoStackPush(Tuple.Create(RunName, (object)graphSettingInfo), true);
        }

        /// <summary>
        /// Records prior values first and then copies ShowUnknowns to every analyte's setting for
        /// the selected assay set. Reversing the order would record the new values instead.
        /// </summary>
        private void _graphSettingsViewModel_ApplyToAllShowUnknownsRequested()
        {
            UpdateStack_GraphApplyToAll(GraphSettingsHistoryAction.ShowUnknownEnum);

            _analytes.ForEach(a =>
            {
                a.GraphSettings.Where(g => g.AssaySet == AnalyteSelectorViewModel.SelectedAssaySet).ForEach(gs =>
                {
                    gs.ShowUnknowns = GraphSettingsViewModel.ShowUnknowns;
                });
            });
        }

        /// <summary>
        /// Same record-then-apply sequence, for ShowExpectedControls.
        /// </summary>
        private void _graphSettingsViewModel_ApplyToAllShowExpectedControlsRequested()
        {
            UpdateStack_GraphApplyToAll(GraphSettingsHistoryAction.ShowExpectedControlsEnum);

            _analytes.ForEach(a =>
            {
                a.GraphSettings.Where(g => g.AssaySet == AnalyteSelectorViewModel.SelectedAssaySet).ForEach(gs =>
                {
                    gs.ShowExpectedControls = GraphSettingsViewModel.ShowExpectedControls;
                });
            });
        }

        /// <summary>
        /// Same record-then-apply sequence, for ShowObservedControls.
        /// </summary>
        private void _graphSettingsViewModel_ApplyToAllShowObservedControlsRequested()
        {
            UpdateStack_GraphApplyToAll(GraphSettingsHistoryAction.ShowObservedControlsEnum);

            _analytes.ForEach(a =>
            {
                a.GraphSettings.Where(g => g.AssaySet == AnalyteSelectorViewModel.SelectedAssaySet).ForEach(gs =>
                {
                    gs.ShowObservedControls = GraphSettingsViewModel.ShowObservedControls;
                });
            });
        }

        /// <summary>
        /// Both standards flags are copied together, matching the single two-flag history entry.
        /// </summary>
        private void _graphSettingsViewModel_ApplyToAllShowStandardsRequested()
        {
            UpdateStack_GraphApplyToAll(GraphSettingsHistoryAction.ShowStandardsEnum);

            _analytes.ForEach(a =>
            {
                a.GraphSettings.Where(g => g.AssaySet == AnalyteSelectorViewModel.SelectedAssaySet).ForEach(gs =>
                {
                    gs.ShowObservedStandards = GraphSettingsViewModel.ShowObservedStandards;
                    gs.ShowExpectedStandards = GraphSettingsViewModel.ShowExpectedStandards;
                });
            });
        }

        /// <summary>
        /// Same record-then-apply sequence, for LogarithmicXAxis.
        /// </summary>
        private void _graphSettingsViewModel_ApplyToAllLogXAxisRequested()
        {
            UpdateStack_GraphApplyToAll(GraphSettingsHistoryAction.ShowLogarithmicXAxisEnum);

            _analytes.ForEach(a =>
            {
                a.GraphSettings.Where(g => g.AssaySet == AnalyteSelectorViewModel.SelectedAssaySet).ForEach(gs =>
                {
                    gs.LogarithmicXAxis = GraphSettingsViewModel.LogarithmicXAxis;
                });
            });
        }

        /// <summary>
        /// Same record-then-apply sequence, for LogarithmicYAxis.
        /// </summary>
        private void _graphSettingsViewModel_ApplyToAllLogYAxisRequested()
        {
            UpdateStack_GraphApplyToAll(GraphSettingsHistoryAction.ShowLogarithmicYAxisEnum);

            _analytes.ForEach(a =>
            {
                a.GraphSettings.Where(g => g.AssaySet == AnalyteSelectorViewModel.SelectedAssaySet).ForEach(gs =>
                {
                    gs.LogarithmicYAxis = GraphSettingsViewModel.LogarithmicYAxis;
                });
            });
        }

        private void _tableOptionsViewModel_CopyRowsToClipboardRequested(bool isReplicates)
        {
            // isReplicates is forwarded unchanged to the aggregate list.
            AggregatePointListViewModel.CopyRowsToClipboard(isReplicates);
        }

        private void _tableOptionsViewModel_ExpandCollapseAllRowsRequested(bool expand)
        {
            // Runs the list's own commands rather than setting rows directly.
            // AggregatePointListViewModel_PropertyChanging records expansion under those command
            // names.
            if (expand)
                AggregatePointListViewModel.ExpandAllRowsCommand.Execute(null);
            else
                AggregatePointListViewModel.CollapseAllRowsCommand.Execute(null);
        }


        private void _tableOptionsViewModel_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            // Before ResetIncluded changes, pushes the curve settings view model as JSON.
            // HistoryAction can restore the points' Included flags from it through
            // HistoryActionForCurveCalculation.
            if (e.PropertyName == nameof(TableOptionsViewModel.ResetIncluded) && sender is TableOptionsViewModel vm)
            {
                Tuple<string, object> runHistoryStringPlusCurveSettingsString = Tuple.Create(RunName, (object)JsonConvert.SerializeObject(CurveSettingsViewModel));
                UndoStackPush(runHistoryStringPlusCurveSettingsString, true);
            }
        }

        /// <summary>
        /// Resolves the analyte, filters its points to the selector's assay set, and gives that one
        /// collection and the assay set's CurveModel to the chart, lists, table options and
        /// parameters. When the assay set has no CurveModel or GraphSetting, it creates a default
        /// one. With no analyte or no assay set, every child is cleared instead.
        /// </summary>
        private void RefreshViewModels()
        {
            AnalyteModel analyte = null;
            if (_analytes.Count > 0)
            {
                if (_selectedAnalyte != null)
                {
                    // Resolved with ==, so a selected analyte that is not in the current
                    // collection gives null and the children are cleared.
                    analyte = _analytes.FirstOrDefault(a => a == _selectedAnalyte);
                }
                else if (_selectedAssaySet != null)
                {
                    // With an assay set but no analyte, the first analyte is taken and written to
                    // the field directly, so the setter's event wiring and notification do not
                    // run.
                    analyte = _selectedAnalyte = _analytes.FirstOrDefault();
                }
            }

            if (analyte != null && _selectedAssaySet != null)
            {
                FullyObservableCollection<AnalytePoint> assayPoints = new FullyObservableCollection<AnalytePoint>();
                // Filtering uses the selector's assay set converted to an integer, while the curve
                // and graph lookups below use _selectedAssaySet as text.
                // AnalyteSelectorViewModel_PropertyChanged keeps the two in step.
                for (int i = 0; i < analyte.Points.Count; i++)
                {
                    if (analyte.Points[i].AssaySet == (int)Convert.ToInt64(AnalyteSelectorViewModel.SelectedAssaySet))
                    {
                        assayPoints.Add(analyte.Points[i]);
                    }
                }

                // All four children share the same filtered collection instance.
                CurveViewModel.Points = assayPoints;
                PointListViewModel.Points = assayPoints;
                TableOptionsViewModel.Points = assayPoints;
                AggregatePointListViewModel.Points = assayPoints;

                CurveModel curve = analyte.CurveData.Find(a => a.AssaySet == _selectedAssaySet);
                // If curve parameters have not been defined for the assay set, create a new one
                if (curve == null)
                {
                    // The defaults are FourPL, OneOverYSquared, Twenty and CV20. The new curve is
                    // stored on the analyte, so later refreshes find it.
                    curve = new CurveModel
                    {
                        AssaySet = _selectedAssaySet,
                        CurveFit = CurveFitEnum.FourPL,
                        CurveWeighting = CurveWeightingEnum.OneOverYSquared,
                        RecoveryRange = RecoveryRangeEnum.Twenty,
                        ConcentrationCvLimit = ConcentrationCvLimitEnum.CV20,
                        Units = null
                    };
                    analyte.CurveData.Add(curve);
                }
                // Range flags are recomputed from this curve's limits on every refresh, so
                // switching assay sets re-evaluates the aggregates against that set's limits.
                UpdateRangeChecks((int)curve.ConcentrationCvLimit, (int)curve.RecoveryRange);

                CurveViewModel.Curve = curve;
                CurveViewModel.GraphTitle = analyte.AnalyteName;
                CurveViewModel.GraphSubTitle = "Assay Set: " + AnalyteSelectorViewModel.SelectedAssaySet;

                CurveParmsViewModel.Curve = curve;

                PointListViewModel.Curve = curve;
                AggregatePointListViewModel.Curve = curve;
                // Writing the analyte back to the selector can raise its change event, which the
                // equality guard in the SelectedAnalyte setter absorbs.
                AnalyteSelectorViewModel.SelectedAnalyte = analyte;
                ConfigureViewModel.SelectedAnalyte = analyte;
                CurveSettingsViewModel.SelectedAssaySet = SelectedAssaySet;
                CurveSettingsViewModel.SelectedAnalyte = analyte;
                TableOptionsViewModel.Curve = curve;

                // If graph settings have not been defined for the assay set, create a new one
                GraphSetting graphSetting = analyte.GraphSettings.Find(a => a.AssaySet == _selectedAssaySet);
                if (graphSetting == null)
                {
                    graphSetting = new GraphSetting();
                    graphSetting.AssaySet = _selectedAssaySet;
                    analyte.GraphSettings.Add(graphSetting);
                }

                // UpdateValuesFromModel is bracketed by the pause, and this lowers the flag on
                // exit whatever its state was before.
                UndoRedoHistoryPause = true;
                GraphSettingsViewModel.UpdateValuesFromModel(graphSetting);
                UndoRedoHistoryPause = false;
            }
            else
            {
                // Clearing leaves GraphSettingsViewModel and
                // CurveSettingsViewModel.SelectedAssaySet untouched.
                CurveViewModel.Points = null;
                CurveViewModel.Curve = null;
                CurveViewModel.GraphTitle = null;
                CurveViewModel.GraphSubTitle = null;

                CurveParmsViewModel.Curve = null;

                PointListViewModel.Points = null;
                PointListViewModel.Curve = null;
                AggregatePointListViewModel.Points = null;
                AggregatePointListViewModel.Curve = null;
                AnalyteSelectorViewModel.SelectedAnalyte = null;
                ConfigureViewModel.SelectedAnalyte = null;
                CurveSettingsViewModel.SelectedAnalyte = null;
                TableOptionsViewModel.Points = null;
                TableOptionsViewModel.Curve = null;
            }

        }

        private void _selectedAnalyte_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the chart title in step with a rename of the selected analyte; only the
            // selected analyte is subscribed.
            if (e.PropertyName == nameof(AnalyteModel.AnalyteName))
            {
                CurveViewModel.GraphTitle = (sender as AnalyteModel).AnalyteName;
            }
        }

        private void Points_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or reset of an analyte's Points throws, so point changes must go
            // through point properties, never through the collection.
            throw new ApplicationException("Modifying analyte points collection failed, adding or removing points is not supported.");
        }

        /// <summary>
        /// Selects the clicked point in both lists. If its aggregate row is collapsed, the
        /// aggregate is first pushed as JSON, so undo restores its Included and IsExpanded through
        /// HistoryActionForAggregatePointListViewModel.
        /// </summary>
        private void CurvePointClicked(object currentItem)
        {
            if (currentItem is AnalytePoint point)
            {
                PointListViewModel.SelectedItem = point;

                // Aggregates and points are matched by their ToString text.
                var aggyPoint = AggregatePointListViewModel.AggregatePoints.FirstOrDefault(ap => ap.ToString() == point.ToString());
                if (aggyPoint != null && aggyPoint.IsExpanded == false)
                {
                    string aggyPointString = JsonConvert.SerializeObject(aggyPoint);
                    Tuple<string, string> runHistoryStringPlusAggregatePointString = Tuple.Create(RunName, aggyPointString);
                    UndoStackPush(runHistoryStringPlusAggregatePointString, true);
                }

                AggregatePointListViewModel.SelectedItem = point;
            }
        }

        /// <summary>
        /// Records aggregate list history before it changes. Under AggregateCollection it pushes
        /// the selected item as JSON. Before expand-all or collapse-all it pushes a copy of every
        /// aggregate point. The JSON round trip yields a detached List&lt;AnalytePoint&gt;, the
        /// type that HistoryAction sends to HistoryActionForAggregatePointExpansion.
        /// </summary>
        private void AggregatePointListViewModel_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            if (e.PropertyName == "AggregateCollection")
            {
                if (sender is AggregatePointListViewModel vm)
                {
                    string aggyPointString = JsonConvert.SerializeObject(vm.SelectedItem);
                    Tuple<string, string> runHistoryStringPlusAggregatePointString = Tuple.Create(RunName, aggyPointString);
                    UndoStackPush(runHistoryStringPlusAggregatePointString, true);
                }
            }
            else if (e.PropertyName == nameof(AggregatePointListViewModel.CollapseAllRowsCommand) ||
                     e.PropertyName == nameof(AggregatePointListViewModel.ExpandAllRowsCommand))
            {
                if (sender is AggregatePointListViewModel vm)
                {
                    AggregateCollection aggyCollection = vm.AggregatePoints;
                    if (aggyCollection != null)
                    {
                        List<AnalytePoint> archiveAggregatePoints = JsonConvert.DeserializeObject<List<AnalytePoint>>(JsonConvert.SerializeObject(aggyCollection));
                        Tuple<string, object> runHistoryStringPlusArchiveAggregatePoints = Tuple.Create(RunName, (object)archiveAggregatePoints);
                        UndoStackPush(runHistoryStringPlusArchiveAggregatePoints, true);
                    }
                }
            }
        }

        private void AnalyteSelectorViewModel_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            // Nothing is pushed until both an analyte and an assay set are selected. The pushed
            // analyte JSON carries its SelectedAssaySet, so one entry restores both.
            if (sender is AnalyteSelectorViewModel vm && vm.SelectedAnalyte != null && vm.SelectedAssaySet != null)
            {
                if (e.PropertyName == nameof(AnalyteSelectorViewModel.SelectedAnalyte) ||
                    e.PropertyName == nameof(AnalyteSelectorViewModel.SelectedAssaySet))
                {
                    AnalyteModel analyte = vm.SelectedAnalyte;
                    if (analyte != null)
                    {
                        string analyteString = JsonConvert.SerializeObject(analyte);
                        Tuple<string, string> runHistoryStringPlusAnalyteString = Tuple.Create(RunName, analyteString);
                        UndoStackPush(runHistoryStringPlusAnalyteString, true);
                    }
                }
            }
        }

        private void CurveSettingsViewModel_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            // Chooses the undo state by property name. A fit, weighting or limit change stores the
            // current enum, outlier removal stores the settings as JSON, and the copy-to-all
            // actions store a copied analyte list. If PropertyChanging fires before the
            // assignment, as it conventionally does, these are the prior values. A null enum boxes
            // to null and pushes nothing.
            if (sender is CurveSettingsViewModel vm)
            {
                object newValue = null;
                switch (e.PropertyName)
                {
                    case nameof(CurveSettingsViewModel.SelectedCurveFit):
                        newValue = vm.SelectedCurveFit;
                        break;

                    case nameof(CurveSettingsViewModel.SelectedCurveWeighting):
                        newValue = vm.SelectedCurveWeighting;
                        break;

                    case nameof(CurveSettingsViewModel.SelectedConcentrationCvLimit):
                        newValue = vm.SelectedConcentrationCvLimit;
                        break;

                    case nameof(CurveSettingsViewModel.SelectedRecoveryRange):
                        newValue = vm.SelectedRecoveryRange;
                        break;

                    case nameof(CurveSettingsViewModel.RemoveOutliersCurrentCurve):
                    case nameof(CurveSettingsViewModel.RemoveOutliersAllCurves):
                        // Outlier removal is recorded only while an analyte is selected.
                        if (vm.SelectedAnalyte == null)
                            break;
                        // Send string becuase list contains multiple types
                        newValue = JsonConvert.SerializeObject(vm);
                        break;

                    case nameof(CurveSettingsViewModel.CopyCurveFitToAllCurves):
                    case nameof(CurveSettingsViewModel.CopyCurveWeightingToAllCurves):
                    case nameof(CurveSettingsViewModel.CopyRecoveryRangeToAllCurves):
                    case nameof(CurveSettingsViewModel.CopyConcentrationCvLimitToAllCurves):
                        // The serialize-and-deserialize round trip gives copies that are
                        // independent of the live analytes, so later edits do not alter the stored
                        // state.
                        newValue = JsonConvert.DeserializeObject<List<AnalyteModel>>(JsonConvert.SerializeObject(vm.Analytes));
                        break;
                }

                if (newValue != null)
                {
                    Tuple<string, object> runHistoryStringPlusCurveSettingsString = Tuple.Create(RunName, (object)newValue);
                    UndoStackPush(runHistoryStringPlusCurveSettingsString, true);
                }
            }
        }

        #region HistoryAction Methods

        /// <summary>
        /// Restores Included from a stored point, plus IsExpanded for aggregates, and returns the
        /// current state as JSON for the reverse step. Aggregates go through
        /// IncludedCheckboxClicked so the list runs its own inclusion handling. Replicates are
        /// found inside the aggregate by WellName.
        /// </summary>
        private string HistoryActionForAggregatePointListViewModel(AnalytePoint aggyPointSelected, AnalytePoint aggyPoint)
        {
            bool? aggyPointSelectedIncludeStatus = aggyPointSelected.Included;
            string aggyPointString;

            if (aggyPointSelected.IsAggregate)
            {
                UndoRedoHistoryPause = true;

                aggyPointString = JsonConvert.SerializeObject(aggyPoint);

                aggyPoint.Included = aggyPointSelectedIncludeStatus;
                AggregatePointListViewModel.IncludedCheckboxClicked(aggyPoint);
                aggyPoint.IsExpanded = aggyPointSelected.IsExpanded;

                UndoRedoHistoryPause = false;
            }
            else
            {
                // If no replicate has that well name, nothing is changed.
                var aggyReplicate = aggyPoint.Replicates.FirstOrDefault(a => a.WellName == aggyPointSelected.WellName);
                aggyPointString = JsonConvert.SerializeObject(aggyReplicate);
                if (aggyReplicate != null)
                {
                    UndoRedoHistoryPause = true;

                    aggyReplicate.Included = aggyPointSelected.Included;
                    AggregatePointListViewModel.IncludedCheckboxClicked(aggyReplicate);

                    UndoRedoHistoryPause = false;
                }
            }

            return aggyPointString;
        }

        /// <summary>
        /// Captures the live graph settings as JSON, then writes only the toggles that differ from
        /// the stored ones. Each write runs _graphSettingsViewModel_PropertyChanged, which updates
        /// the chart and the current GraphSetting.
        /// </summary>
        private Tuple<string, object> HistoryActionForGraphSettings(GraphSettingsViewModel graphSettings)
        {
            UndoRedoHistoryPause = true;

            string graphSettingsViewModelString = JsonConvert.SerializeObject(GraphSettingsViewModel);
            Tuple<string, object> runHistoryStringPlusGraphSettingsString = Tuple.Create(RunName, (object)graphSettingsViewModelString);

            if (GraphSettingsViewModel.LogarithmicXAxis != graphSettings.LogarithmicXAxis)
            {
                GraphSettingsViewModel.LogarithmicXAxis = graphSettings.LogarithmicXAxis;
            }
            if (GraphSettingsViewModel.LogarithmicYAxis != graphSettings.LogarithmicYAxis)
            {
                GraphSettingsViewModel.LogarithmicYAxis = graphSettings.LogarithmicYAxis;
            }
            if (GraphSettingsViewModel.ShowUnknowns != graphSettings.ShowUnknowns)
            {
                GraphSettingsViewModel.ShowUnknowns = graphSettings.ShowUnknowns;
            }
            if (GraphSettingsViewModel.ShowExpectedControls != graphSettings.ShowExpectedControls)
            {
                GraphSettingsViewModel.ShowExpectedControls = graphSettings.ShowExpectedControls;
            }
            if (GraphSettingsViewModel.ShowObservedControls != graphSettings.ShowObservedControls)
            {
                GraphSettingsViewModel.ShowObservedControls = graphSettings.ShowObservedControls;
            }
            if (GraphSettingsViewModel.ShowExpectedStandards != graphSettings.ShowExpectedStandards)
            {
                GraphSettingsViewModel.ShowExpectedStandards = graphSettings.ShowExpectedStandards;
            }
            if (GraphSettingsViewModel.ShowObservedStandards != graphSettings.ShowObservedStandards)
            {
                GraphSettingsViewModel.ShowObservedStandards = graphSettings.ShowObservedStandards;
            }

            UndoRedoHistoryPause = false;

            return runHistoryStringPlusGraphSettingsString;
        }

        /// <summary>
        /// For every analyte matched by BeadRegionId, restores NeedsOutlierRemoval and each point's
        /// Included flag, then forces background and curve-and-Loq recalculation. Points are copied
        /// by index, so both lists must be in the same order and the stored list must have at least
        /// as many points as the live one. The throwing Points handler keeps the live counts fixed.
        /// </summary>
        private Tuple<string, object> HistoryActionForCurveCalculation(CurveSettingsViewModel cS)
        {
            // Captured before any change, so the returned state describes what is being undone.
            string curveSettingsViewModelString = JsonConvert.SerializeObject(CurveSettingsViewModel);

            foreach (AnalyteModel analyte in CurveSettingsViewModel.Analytes)
            {
                var receivedAnalyte = cS.Analytes.FirstOrDefault(sA => sA.BeadRegionId == analyte.BeadRegionId);
                if (receivedAnalyte != null)
                {
                    UndoRedoHistoryPause = true;

                    analyte.NeedsOutlierRemoval = receivedAnalyte.NeedsOutlierRemoval;

                    for (int x = 0; x < analyte.Points.Count; x++)
                        analyte.Points[x].Included = receivedAnalyte.Points[x].Included;

                    analyte.NeedsBackgroundCalculation = true;
                    analyte.NeedsCurveAndLoqCalculation = true;
                    analyte.PerformCalculations(true);

                    UndoRedoHistoryPause = false;
                }
            }
            Tuple<string, object> runHistoryStringPlusCurveSettingsString = Tuple.Create(RunName, (object)curveSettingsViewModelString);
            return runHistoryStringPlusCurveSettingsString;
        }

        /// <summary>
        /// Sets one curve setting from a stored enum and returns the value it had, boxed with
        /// RunName. An enum type not listed here returns null.
        /// </summary>
        private Tuple<string, object> HistoryActionForCurveSettings(Type type, object state)
        {
            Tuple<string, object> runHistoryStringPlusCurveSettingsString = null;
            UndoRedoHistoryPause = true;
            if (type == typeof(ConcentrationCvLimitEnum))
            {
                ConcentrationCvLimitEnum? cvLimit = CurveSettingsViewModel.SelectedConcentrationCvLimit;
                CurveSettingsViewModel.SelectedConcentrationCvLimit = (ConcentrationCvLimitEnum)state;
                runHistoryStringPlusCurveSettingsString = Tuple.Create(RunName, (object)cvLimit);
            }
            else if (type == typeof(CurveFitEnum))
            {
                CurveFitEnum? curveFit = CurveSettingsViewModel.SelectedCurveFit;
                CurveSettingsViewModel.SelectedCurveFit = (CurveFitEnum)state;
                runHistoryStringPlusCurveSettingsString = Tuple.Create(RunName, (object)curveFit);
            }
            else if (type == typeof(CurveWeightingEnum))
            {
                CurveWeightingEnum? curveWeighting = CurveSettingsViewModel.SelectedCurveWeighting;
                CurveSettingsViewModel.SelectedCurveWeighting = (CurveWeightingEnum)state;
                runHistoryStringPlusCurveSettingsString = Tuple.Create(RunName, (object)curveWeighting);
            }
            else if (type == typeof(RecoveryRangeEnum))
            {
                RecoveryRangeEnum? recoveryRange = CurveSettingsViewModel.SelectedRecoveryRange;
                CurveSettingsViewModel.SelectedRecoveryRange = (RecoveryRangeEnum)state;
                runHistoryStringPlusCurveSettingsString = Tuple.Create(RunName, (object)recoveryRange);
            }
            UndoRedoHistoryPause = false;

            return runHistoryStringPlusCurveSettingsString;
        }

        /// <summary>
        /// Copies CurveFit, CurveWeighting, RecoveryRange and ConcentrationCvLimit from the stored
        /// analytes to the live ones, for the selected assay set only, matching analytes by
        /// BeadRegionId, and recalculates each analyte it changes. A copy of the live list, taken
        /// first, is returned for the reverse step.
        /// </summary>
        private Tuple<string, object> HistoryActionForCopyAllCurveSettings(object state)
        {
            List<AnalyteModel> receivedAnalytesList = state as List<AnalyteModel>;

            var cSVMAnalytes = CurveSettingsViewModel.Analytes;
            List<AnalyteModel> currentcSVMAnalytes = JsonConvert.DeserializeObject<List<AnalyteModel>>(JsonConvert.SerializeObject(cSVMAnalytes));

            UndoRedoHistoryPause = true;

            foreach (var analyte in receivedAnalytesList)
            {
                var selectedAnalyte = cSVMAnalytes.FirstOrDefault(a => a.BeadRegionId == analyte.BeadRegionId);
                if (selectedAnalyte != null)
                {
                    // GetCurveParameters
                    var analyteCurve = analyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);
                    var selectedAnalyteCurve = selectedAnalyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);
                    // Analytes that lack a curve for this assay set on either side are skipped.
                    if (analyteCurve != null && selectedAnalyteCurve != null)
                    {
                        selectedAnalyteCurve.AssaySet = analyteCurve.AssaySet;
                        selectedAnalyteCurve.CurveFit = analyteCurve.CurveFit;
                        selectedAnalyteCurve.CurveWeighting = analyteCurve.CurveWeighting;
                        selectedAnalyteCurve.RecoveryRange = analyteCurve.RecoveryRange;
                        selectedAnalyteCurve.ConcentrationCvLimit = analyteCurve.ConcentrationCvLimit;

                        // Do re-calculation
                        selectedAnalyte.NeedsBackgroundCalculation = true;
                        selectedAnalyte.NeedsLoqCalculation = true;
                        selectedAnalyte.NeedsCurveAndLoqCalculation = true;
                        selectedAnalyte.PerformCalculations(true);
                    }
                }
            }

            UndoRedoHistoryPause = false;

            Tuple<string, object> runHistoryStringPlusCopyAllAnalytesString = Tuple.Create(RunName, (object)currentcSVMAnalytes);
            return runHistoryStringPlusCopyAllAnalytesString;
        }

        /// <summary>
        /// Restores IsExpanded on aggregates matched by ToString, and returns a detached list of
        /// the prior state in the same shape the expand/collapse handler pushes.
        /// </summary>
        private Tuple<string, object> HistoryActionForAggregatePointExpansion(object state)
        {
            List<AnalytePoint> receivedAggyPoints = state as List<AnalytePoint>;

            AggregateCollection aggyCollection = AggregatePointListViewModel.AggregatePoints;
            string currentAggyPoints = JsonConvert.SerializeObject(aggyCollection);

            UndoRedoHistoryPause = true;

            foreach (var x in receivedAggyPoints)
            {
                var aggyPoint = aggyCollection.FirstOrDefault(ap => ap.ToString() == x.ToString());
                if (aggyPoint != null)
                {
                    aggyPoint.IsExpanded = x.IsExpanded;
                }
            }

            UndoRedoHistoryPause = false;

            List<AnalytePoint> tempAggyPoints = JsonConvert.DeserializeObject<List<AnalytePoint>>(currentAggyPoints);
            Tuple<string, object> runHistoryStringPlusArchiveAggregatePoints = Tuple.Create(RunName, (object)tempAggyPoints);
            return runHistoryStringPlusArchiveAggregatePoints;
        }


        /// <summary>
        /// Maps a single-flag option to getter and setter delegates. ShowStandardsEnum, like any
        /// unlisted value, gets nulls because standards carry two flags.
        /// </summary>
        private static (Func<GraphSetting, bool> Getter, Action<GraphSetting, bool> Setter) ResolveGraphSettingAccessor(GraphSettingsHistoryAction action)
        {
            switch (action)
            {
                case GraphSettingsHistoryAction.ShowUnknownEnum:
                    return (gs => gs.ShowUnknowns, (gs, v) => gs.ShowUnknowns = v);
                case GraphSettingsHistoryAction.ShowObservedControlsEnum:
                    return (gs => gs.ShowObservedControls, (gs, v) => gs.ShowObservedControls = v);
                case GraphSettingsHistoryAction.ShowExpectedControlsEnum:
                    return (gs => gs.ShowExpectedControls, (gs, v) => gs.ShowExpectedControls = v);
                case GraphSettingsHistoryAction.ShowLogarithmicXAxisEnum:
                    return (gs => gs.LogarithmicXAxis, (gs, v) => gs.LogarithmicXAxis = v);
                case GraphSettingsHistoryAction.ShowLogarithmicYAxisEnum:
                    return (gs => gs.LogarithmicYAxis, (gs, v) => gs.LogarithmicYAxis = v);
                default:
                    return (null, null);
            }
        }

        /// <summary>
        /// Replays an apply-to-all list. For each entry it records the setting's current text as
        /// redo info, then writes the stored text back. Entries whose analyte name or assay set no
        /// longer matches are skipped, and only the GraphSetting models change. Example: an entry
        /// (A, 1, option, False) whose setting is now True adds (A, 1, option, True) to the result
        /// and sets the setting to False.
        /// </summary>
        private Tuple<string, object> HistoryActionForGraphSettingsCopyToAll(object state)
        {
            List<Tuple<string, string, int, string>> newGraphSettingInfo = new List<Tuple<string, string, int, string>>();
            var graphSettingInfo = state as List<Tuple<string, string, int, string>>;
            if (graphSettingInfo == null || _analytes == null)
                return Tuple.Create(RunName, (object)newGraphSettingInfo);

            // The try/finally lowers the pause even if Convert.ToBoolean throws on text it cannot
            // parse.
            UndoRedoHistoryPause = true;
            try
            {
                foreach (var item in graphSettingInfo)
                {
                    var analyte = _analytes.FirstOrDefault(a => a.AnalyteName == item.Item1);
                    if (analyte == null)
                        continue;

                    var graphSetting = analyte.GraphSettings.FirstOrDefault(gs => gs.AssaySet == item.Item2);
                    if (graphSetting == null)
                        continue;

                    GraphSettingsHistoryAction action = (GraphSettingsHistoryAction)item.Item3;

                    if (action == GraphSettingsHistoryAction.ShowStandardsEnum)
                    {
                        // Redo info
                        string newStandardsInfo = graphSetting.ShowObservedStandards.ToString() + '~' + graphSetting.ShowExpectedStandards.ToString(); // "true~false"

                        newGraphSettingInfo.Add(Tuple.Create(
                            analyte.AnalyteName,
                            graphSetting.AssaySet,
                            item.Item3,
                            newStandardsInfo // Converted bool info in a string
                        ));

                        // Set bool values
                        string[] boolList = item.Item4.Split("~"); // "true~false"
                        // The split expects the observed flag before the expected one, the order
                        // UpdateStack_GraphApplyToAll writes.
                        graphSetting.ShowObservedStandards = Convert.ToBoolean(boolList[0]);
                        graphSetting.ShowExpectedStandards = Convert.ToBoolean(boolList[1]);
                    }
                    else
                    {
                        var accessors = ResolveGraphSettingAccessor(action);
                        var getter = accessors.Getter;
                        var setter = accessors.Setter;
                        if (getter == null || setter == null)
                            continue;

                        // Redo info
                        string currentValue = getter(graphSetting).ToString();
                        newGraphSettingInfo.Add(Tuple.Create(
                            analyte.AnalyteName,
                            graphSetting.AssaySet,
                            item.Item3,
                            currentValue
                        ));

                        setter(graphSetting, Convert.ToBoolean(item.Item4));
                    }
                }

                return Tuple.Create(RunName, (object)newGraphSettingInfo);
            }
            finally
            {
                UndoRedoHistoryPause = false;
            }
        }
        #endregion
    }
}
